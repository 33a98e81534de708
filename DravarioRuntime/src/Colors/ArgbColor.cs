using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Dravario.Runtime.Colors;

/// <summary>
/// Represents a 32-bit ARGB color, one byte per channel, alpha in the top byte.
/// </summary>
public readonly struct ArgbColor : IEquatable<ArgbColor>
{
	/// <summary>Gets the packed 0xAARRGGBB value.</summary>
	public uint Value { get; }

	/// <summary>
	/// Initializes an opaque color. Channels are taken modulo 256.
	/// </summary>
	public ArgbColor(int r, int g, int b) : this(255, r, g, b) { }

	public ArgbColor(int a, int r, int g, int b)
	{
		Value = (uint)(byte)a << 24 | (uint)(byte)r << 16 | (uint)(byte)g << 8 | (byte)b;
	}

	private ArgbColor(uint value) => Value = value;

	public int Alpha => (int)(Value >> 24);

	public int Red => (int)(Value >> 16) & 0xFF;

	public int Green => (int)(Value >> 8) & 0xFF;

	public int Blue => (int)Value & 0xFF;

	/// <summary>
	/// Converts this color to RGB format (0-1 values); alpha is dropped.
	/// </summary>
	public RgbColorF ToRgbColorF() => new(Red / 255.0, Green / 255.0, Blue / 255.0);

	/// <summary>
	/// Parses "#RGB", "#ARGB", "#RRGGBB" or "#AARRGGBB"; the forms without alpha are opaque.
	/// </summary>
	public static ArgbColor Parse(string text)
		=> TryParse(text, out var color) ? color : throw new FormatException($"'{text}' is not a #RRGGBB color.");

	public static bool TryParse([NotNullWhen(true)] string? text, out ArgbColor color)
	{
		color = default;
		if (text is not ['#', .. var hex] || hex.Length is not (3 or 4 or 6 or 8)
			|| !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
			return false;

		if (hex.Length <= 4)
		{
			// Each short digit stands doubled: #F80 is #FF8800.
			uint wide = 0;
			for (int shift = 4 * (hex.Length - 1); shift >= 0; shift -= 4)
				wide = wide << 8 | ((value >> shift) & 0xF) * 0x11;
			value = wide;
		}

		color = new ArgbColor(hex.Length is 3 or 6 ? value | 0xFF000000 : value);
		return true;
	}

	public static explicit operator ArgbColor(string text) => Parse(text);

	/// <summary>
	/// "#RRGGBB" for an opaque color, else "#AARRGGBB".
	/// </summary>
	public static explicit operator string(ArgbColor color) => color.ToString();

	public static explicit operator uint(ArgbColor color) => color.Value;

	public static bool operator ==(ArgbColor left, ArgbColor right) => left.Value == right.Value;

	public static bool operator !=(ArgbColor left, ArgbColor right) => left.Value != right.Value;

	public bool Equals(ArgbColor other) => Value == other.Value;

	public override bool Equals(object? obj) => obj is ArgbColor other && Equals(other);

	public override int GetHashCode() => (int)Value;

	public override string ToString()
		=> Alpha == 255 ? $"#{Value & 0xFFFFFF:X6}" : $"#{Value:X8}";
}
