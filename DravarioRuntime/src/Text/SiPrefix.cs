namespace Dravario.Runtime.Text;

/// <summary>SI prefixes; the value is the base-10 exponent the prefix stands for.</summary>
public enum SiPrefix
{
    /// <summary>
    /// Values are exponents, so (int)prefix can be used directly for scaling; only multiples of 3
    /// are defined.
    /// </summary>
    Femto = -15,
    Pico = -12,
    Nano = -9,
    Micro = -6,
    Milli = -3,
    /// <summary>1 — no prefix.</summary>
    None = 0,
    Kilo = 3,
    Mega = 6,
    Giga = 9,
    Tera = 12,
}
