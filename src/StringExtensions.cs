/*
 * Reduces text to plain ASCII for SimConnect. It decomposes the text, maps one UTF-16 code unit to
 * a dash, drops combining marks and every other non-ASCII character, then recomposes the result.
 */
namespace SimFlightPath
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    public static class StringExtensions
    {
        public static String FormatForSimConnect(this String text)
        {
            // A high surrogate code unit becomes '-'. The low surrogate that follows it is not
            // below 128, so it is dropped.
            var mapping = new Dictionary<char, char>()
            {
                { '\uD83E', '-' }
            };
            // FormD splits accented letters into a base letter and a combining mark, so 'é' yields
            // 'e' followed by a mark that the filter below discards. A null text throws here.
            String stFormD = text.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();

            foreach (char ch in stFormD)
            {
                if (!mapping.TryGetValue(ch, out char suc))
                {
                    suc = ch;
                }

                if (suc < 128 && CharUnicodeInfo.GetUnicodeCategory(suc) != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(suc);
                }
            }

            // Recomposes whatever is left, which is ASCII only.
            return (sb.ToString().Normalize(NormalizationForm.FormC));
        }
    }
}
