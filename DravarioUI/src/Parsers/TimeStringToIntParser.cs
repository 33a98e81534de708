/*
 * Converts a duration written with d, h, m and s parts, or a bare number of seconds, into a total
 * number of seconds. The public ParseTimeString removes spaces and optionally maps "ever" to 0. It
 * then drops every character other than digits and those four letters and hands the rest to the
 * private overload. That overload reads the digits just before each unit letter through
 * ExtractNumber.
 */
using System;
using System.Text;

namespace Dravario.UI.Parsers
{
    public class TimeStringToIntParser
    {
        /// <summary>
        /// Letters of longer words are dropped, so "1day" becomes "1d" and parses as 86400.
        /// </summary>
        private static string FilterCharacters(string input)
        {
            var filteredInput = new StringBuilder();
            foreach (var c in input)
            {
                if (char.IsDigit(c) || c == 'd' || c == 'h' || c == 'm' || c == 's')
                {
                    filteredInput.Append(c);
                }
            }
            return filteredInput.ToString();
        }

        private static long ParseTimeString(string input)
        {
            long days = 0;
            long hours = 0;
            long minutes = 0;
            long seconds = 0;
            bool parsedWithSubparts = false;

            // Each IndexOf takes only the first occurrence of its letter, so the order of parts
            // does not matter: "3m1h" gives 3600 + 180 = 3780.
            int dIndex = input.IndexOf('d');
            if (dIndex != -1)
            {
                days = ExtractNumber(input, dIndex);
                parsedWithSubparts = true;
            }

            int hIndex = input.IndexOf('h');
            if (hIndex != -1)
            {
                hours = ExtractNumber(input, hIndex);
                parsedWithSubparts = true;
            }

            int mIndex = input.IndexOf('m');
            if (mIndex != -1)
            {
                minutes = ExtractNumber(input, mIndex);
                parsedWithSubparts = true;
            }

            int sIndex = input.IndexOf('s');
            if (sIndex != -1)
            {
                seconds = ExtractNumber(input, sIndex);
                parsedWithSubparts = true;
            }

            if (!parsedWithSubparts)
            {
                seconds = Convert.ToInt64(input); // input is in seconds with no subparts
            }
            // Example: "1d2h3m4s" gives 86400 + 7200 + 180 + 4 = 93784.
            return days * 24 * 60 * 60 + hours * 60 * 60 + minutes * 60 + seconds;
        }

        /// <summary>
        /// Walks left from the unit letter over consecutive digits. A letter with no digit just
        /// before it yields an empty substring, which long.Parse rejects with a FormatException.
        /// </summary>
        private static long ExtractNumber(string input, int endIndex)
        {
            int startIndex = endIndex;
            while (startIndex > 0 && char.IsDigit(input[startIndex - 1]))
            {
                startIndex--;
            }
            return long.Parse(input.Substring(startIndex, endIndex - startIndex));
        }

        public static long ParseTimeString(string str, bool acceptEverAsZero = false)
        {
            str = str.Replace(" ", "");

            if (acceptEverAsZero)
            {
                // The check is exact and case-sensitive and runs after space removal, so " ever "
                // also returns 0.
                if (str == "ever")
                {
                    return 0;
                }
            }
            
            str = FilterCharacters(str);

            // Resolves to the private single-argument overload, since that one matches without
            // needing the optional parameter.
            return ParseTimeString(str);
        }
    }
}
