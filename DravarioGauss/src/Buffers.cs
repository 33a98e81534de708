namespace Dravario.Gauss;

/// <summary>Work arrays that only grow.</summary>
internal static class Buffers
{
    /// <summary>Replaces <paramref name="buffer"/> by a fresh array where it is shorter than <paramref name="length"/>.</summary>
    public static void Grow<T>(ref T[] buffer, int length)
    {
        if (buffer.Length < length) buffer = new T[length];
    }
}
