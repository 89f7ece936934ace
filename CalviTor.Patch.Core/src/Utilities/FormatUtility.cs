using System.Globalization;

namespace CalviTor.Patch.Core.Utilities
{
    public static class FormatUtility
    {
        private static readonly string[] Units = { "B", "kB", "MB", "GB", "TB" };

        /// <summary>
        /// Formats a byte count in decimal units, for example 1500 with 2 decimals gives "1.50 kB".
        /// </summary>
        public static string FormatSizeDecimal(long bytes, int decimals)
        {
            double size = bytes;
            var unit = 0;
            while (Math.Abs(size) >= 1000 && unit < Units.Length - 1)
            {
                size /= 1000;
                unit++;
            }

            return size.ToString("F" + (unit == 0 ? 0 : decimals), CultureInfo.InvariantCulture) + " " + Units[unit];
        }
    }
}
