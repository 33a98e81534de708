namespace Dravario.Runtime.Encoders;

/// <summary>
/// A generic decoder instance.
/// </summary>
public interface IDecoder
{
    /// <summary>
    /// Decodes the input from the base32 (or base64) into the output.
    /// </summary>
    /// <param name="input">Input characters.</param>
    /// <param name="output">Preallocated output bytes.</param>
    /// <returns>Length of the output span to read.</returns>
    int Decode(ReadOnlySpan<char> input, Span<byte> output);

    /// <summary>
    /// Computes the length of the output given the input.
    /// </summary>
    /// <param name="input">Input characters.</param>
    /// <returns>Length of the output span.</returns>
    int GetOutputLength(ReadOnlySpan<char> input);
}
