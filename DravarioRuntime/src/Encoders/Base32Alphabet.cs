namespace Dravario.Runtime.Encoders;

/// <summary>
/// Base32 alphabet.
/// </summary>
internal enum Base32Alphabet
{
    /// <summary>
    /// Default alphabet.
    /// A–Z, 2–7. RFC 4648 (standard).
    /// </summary>
    Default = 0,

    /// <summary>
    /// Default alphabet with lower case.
    /// Same as default, but with lower case letters 'a' - 'z'. RFC 4648 (standard).
    /// </summary>
    Lower = 1,

    /// <summary>
    /// Z-base-32 alphabet.
    /// </summary>
    Z = 2,
}
