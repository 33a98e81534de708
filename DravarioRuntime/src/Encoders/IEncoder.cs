namespace Dravario.Runtime.Encoders;

/// <summary>
/// A generic encoder instance.
/// </summary>
public interface IEncoder
{
    /// <summary>
    /// Encodes the bytes into the base32 (or base64) string.
    /// </summary>
    /// <param name="input">Input bytes.</param>
    /// <param name="output">Preallocated output characters.</param>
    /// <returns>Length of the output span to read.</returns>
    int Encode(
        ReadOnlySpan<byte> input,
        Span<char> output);

    /// <summary>
    /// Computes the length of the output given the length of the input.
    /// </summary>
    /// <param name="inputLength">Length of the input.</param>
    /// <returns>Length of the output span.</returns>
    int GetOutputLength(int inputLength);
}
