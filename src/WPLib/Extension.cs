/*
 * Extension methods that parse server or user text culture-invariantly, so a value such as "1.5"
 * parses the same under any phone locale.
 */
using System;
using System.Globalization;

namespace Lantero.Mobile.WindowsPhone
{
    /// <summary>
    /// Lenient string conversions: null or text that is not a number gives 0.
    /// </summary>
    public static class Extension
    {
        public static int ToInteger(this string s)
        {
            int result;
            // Integer allows surrounding spaces and a leading sign; "12.0", "1,000" or anything
            // beyond the int range gives 0.
            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }
            return 0;
        }

        public static double ToDouble(this string s)
        {
            double result;
            // Float accepts a decimal point and an exponent but no thousands separator, so "1e3"
            // gives 1000 and "1,5" gives 0.
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }
            return 0;
        }
    }
}
