/*
 * Conversion helpers for bools, strings and dates: Y/N flags, integer and date parsing with
 * fallbacks, right-hand substrings, a fixed short date-time format, and clamping dates to the OLE
 * Automation zero date.
 */
using System;

namespace PaymentProcessing.Extensions
{
    public static class BaseExtensions
    {
        public static string ToYN(this bool a)
        {
            return a ? "Y" : "N";
        }

        public static bool YNToBool(this string s)
        {
            // Only an exact Y or y counts as true; null, empty or any other text gives false.
            return s == "Y" || s == "y";
        }

        /// <summary>
        /// length must lie between 0 and s.Length, or Substring throws.
        /// </summary>
        public static string Right(this string s, int length)
        {
            return s.Substring(s.Length - length);
        }

        public static string ToShortDateTimeString(this DateTime d)
        {
            return String.Format("{0:MM/dd/yy H:mm:ss}", d);
        }

        public static DateTime ToDateTime(this string s)
        {
            DateTime date = DateTime.MinValue;
            // A string TryParse rejects yields the current local time rather than the MinValue the
            // variable starts with.
            if (DateTime.TryParse(s, out date))
            {
                return date;
            }

            return DateTime.Now;
        }

        public static int ToIntOrZero(this string s)
        {
            if (s.IsNullOrEmpty())
            {
                return 0;
            }

            int iValue = 0;
            // Non-numeric text such as 12a and values outside the Int32 range both make TryParse
            // fail, so they give 0.
            if (Int32.TryParse(s, out iValue))
            {
                return iValue;
            }

            return 0;
        }

        public static bool CaselessCompare(this string o, string s)
        {
            return o.Equals(s, StringComparison.CurrentCultureIgnoreCase);
        }

        internal static readonly DateTime OAZeroDate = DateTime.FromOADate(0);
        public static DateTime MinDate(this DateTime d)
        {
            // Dates earlier than the OLE Automation zero date are raised to it; later ones pass
            // through unchanged.
            return d >= OAZeroDate ? d : OAZeroDate;
        }
    }

}
