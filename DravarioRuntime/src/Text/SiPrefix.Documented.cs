namespace Dravario.Runtime.Text;

/// <summary>
/// SI prefix of magnitude.
/// </summary>
public enum SiPrefix
{
    /// <summary>
    ///  Femto 1E-15
    /// </summary>
    Femto = -15,

    /// <summary>
    /// Pico 1E-12.
    /// </summary>
    Pico = -12,

    /// <summary>
    /// Nano 1E-9.
    /// </summary>
    Nano = -9,

    /// <summary>
    /// Micro 1E-6.
    /// </summary>
    Micro = -6,

    /// <summary>
    /// Milli 1E-3.
    /// </summary>
    Milli = -3,

    /// <summary>
    /// No prefix (1).
    /// </summary>
    None = 0,

    /// <summary>
    /// Kilo 1E+3.
    /// </summary>
    Kilo = 3,

    /// <summary>
    /// Mega 1E+6.
    /// </summary>
    Mega = 6,

    /// <summary>
    /// Giga 1E+9.
    /// </summary>
    Giga = 9,

    /// <summary>
    /// Tera 1E+12.
    /// </summary>
    Tera = 12
}
