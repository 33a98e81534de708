namespace Dravario.Runtime.Numerics;

/// <summary>
/// Specifies the size of the result returned from the convolution method.
/// Assume that the xs array is of size N and the ys array is of size M.
/// https://docs.scipy.org/doc/scipy/reference/generated/scipy.signal.convolve.html
/// </summary>
public enum ConvolutionMode
{
    /// <summary>
    /// Output is the full convolution. The output is of size M + N - 1.
    /// The boundary effects are still visible.
    /// </summary>
    Full = 0,

    /// <summary>
    /// Output is the same size as the larger of the two inputs.
    /// When M is larger than N the output array will be of size M.
    /// The boundary effects are still visible.
    /// </summary>
    Same = 1,

    /// <summary>
    /// Output consists only of those elements that do not rely
    /// on the zero-padding. The output is of size M - N + 1.
    /// </summary>
    Valid = 2
}
