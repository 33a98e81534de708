/*
 * Parses a number with an optional SI prefix and unit letters into a double scaled by that prefix.
 * The parser removes spaces and thin spaces, uses a regex to find the prefix and unit, and checks
 * the unit against the expected one. It then strips both from the text, parses the rest with the
 * current culture and multiplies by the factor from PrefixesSI.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Dravario.UI.Parsers
{
    public class SIPrefixUnitStringToDouble
    {
        private static char GetDecimalSeparator()
        {
            return CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];
        }

        public static string GetThousandSeparator()
        {
            return CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator;
        }

        // the prefixes are "y (yokto), "z" (zepto), "a" (atto), "f" (femto), 
        // "p" (pico), "n" (nano), "u" and "µ" (micro), "m" (milli), "" (empty), "k" (kilo), "M" (mega), "G" (giga), "T" (tera), "P" (peta), "E" (exa), "Z" (zetta), and "Y" (yotta
        static readonly Dictionary<string, double> PrefixesSI = new Dictionary<string, double>
        {
            { "y", 1E-24 }, { "z", 1E-21 }, { "a", 1E-18 }, { "f", 1E-15 }, { "p", 1E-12 },
            { "n", 1E-9 }, { "µ", 1E-6 }, { "u", 1E-6 }, { "m", 1E-3 }, { "", 1 }, { "k", 1E3 },
            { "M", 1E6 }, { "G", 1E9 }, { "T", 1E12 }, { "P", 1E15 }, { "E", 1E18 }, { "Z", 1E21 }, { "Y", 1E24 }
        };

        /// <summary>
        /// Throws KeyNotFoundException for any string not in PrefixesSI; the empty string gives 1.
        /// </summary>
        public static double GetPreFactorFromChar(string Prefactorstring)
        {
            return PrefixesSI[Prefactorstring];
        }

        public static double ParseSIPrefixUnitStringToDouble(string s, string expectedUnit = "")
        {
            const string SIPrefix = "yzafpnuµm kMGTPEZY";

            // A letter is no prefix where it begins the expected unit itself, as in "5 Pa" or "5 m".
            string unprefixed = expectedUnit == "" ? "" : "(?!" + Regex.Escape(expectedUnit) + "(?![A-Za-z]))";
            // Group 1 is the number: sign, digits, optional three-digit groups, and an optional
            // '.' or ',' fraction held in group 2. Group 3 is the single prefix character and
            // group 4 the unit letters. The match is unanchored, so it starts at the first digit
            // anywhere in the text.
            string pattern = @"([-+]?\d{1,20}(?:[\s\u2009]?[\d]{3})*([\.,]\d+)?)[\s\u2009]*(?:" + unprefixed + "([" + SIPrefix + @"]))?([A-Za-z]*)";

            // Spaces and thin spaces are removed before matching, so "1 000 kV" is matched as
            // "1000kV".
            string sWithoutThousandSeparators = s
                .Replace("\u2009", "")
                .Replace(" ", "");
            
            string sWithoutAnyThousandSeparators = sWithoutThousandSeparators
                .Replace(SIPrefixUnitStringToDouble.GetThousandSeparator(), "");

            Match match = Regex.Match(sWithoutThousandSeparators, pattern);

            if (match.Success)
            {
                // The unit comparison is exact and case-sensitive; with no expected unit, any
                // letters or none are accepted.
                if (expectedUnit != "" && match.Groups[4].Value != expectedUnit)
                {
                    throw new ArgumentException("Expected unit was not found in input!: " + expectedUnit);
                }

                // An unmatched group 3 has the value "", which maps to factor 1.
                double powerOf10 = SIPrefixUnitStringToDouble.PrefixesSI[match.Groups[3].Value];
                // The number comes from the whole text with prefix and unit removed: for "25kV"
                // with expected unit "V", "k" and "V" are removed, leaving "25", and the result is
                // 25 × 1E3 = 25000.
                string numberValue = sWithoutAnyThousandSeparators;
                if (match.Groups[3].Value != "")
                {
                    numberValue = numberValue.Replace(match.Groups[3].Value, "");
                }
                if (match.Groups[4].Value != "")
                {
                    numberValue = numberValue.Replace(match.Groups[4].Value, "");
                }
                return double.Parse(numberValue) * powerOf10;
            }

            // Reached when the text holds no digit at all.
            throw new ArgumentException("Invalid SI unit string format", nameof(s));
        }
    }
}
