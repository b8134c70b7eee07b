using System;
using System.Globalization;

namespace App.Motion
{
    internal static class QPrefixParser
    {
        /// <summary>
        /// Parses the Q word (StringTable.CachedText332, either case) and its number into the number.
        /// </summary>
        public static bool TryParseQNumber(string text, out int number)
        {
            number = 0;
            var q = App.Localization.StringTable.CachedText332();
            if (string.IsNullOrEmpty(text) || text.Length <= q.Length || !text.StartsWith(q, StringComparison.OrdinalIgnoreCase))
                return false;
            return int.TryParse(text.AsSpan(q.Length), NumberStyles.None, CultureInfo.InvariantCulture, out number);
        }

        /// <summary>
        /// Parses "QR&lt;number&gt;" (either case) into its number.
        /// </summary>
        public static bool TryParseQrNumber(string text, out int number)
        {
            number = 0;
            if (string.IsNullOrEmpty(text) || text.Length < 3
                || (text[0] != 'Q' && text[0] != 'q') || (text[1] != 'R' && text[1] != 'r'))
                return false;
            return int.TryParse(text.AsSpan(2), NumberStyles.None, CultureInfo.InvariantCulture, out number);
        }
    }
}
