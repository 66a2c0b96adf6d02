/*
 * Typed readers over IDataRecord columns, addressed by name through GetOrdinal or by ordinal, that
 * turn a NULL into a default: default(T), empty string, false, null or a caller-supplied value. A
 * non-null value is unboxed with a direct cast, so the column's runtime type must match the
 * requested type exactly; reading an int column as decimal throws InvalidCastException. An unknown
 * column name makes GetOrdinal throw rather than return a default.
 */
using System;
using System.Data;

namespace PaymentProcessing.Extensions
{
    internal static class DataExtentions
    {
        public static T Get<T>(this IDataRecord dr, string name)
        {
            var i = dr.GetOrdinal(name);
            if (dr.IsDBNull(i))
            {
                // For a value type T a NULL gives its default, so Get<int> returns 0 and
                // Get<DateTime> returns DateTime.MinValue.
                return default(T);
            }

            return (T) dr.GetValue(i);
        }

        public static T Get<T>(this IDataRecord dr, int i)
        {
            if (dr.IsDBNull(i))
            {
                return default(T);
            }

            return (T) dr.GetValue(i);
        }

        public static string GetFormatted(this IDataRecord dr, string name, string format)
        {
            var i = dr.GetOrdinal(name);
            if (dr.IsDBNull(i))
            {
                return string.Empty;
            }

            // The format is spliced into a composite format item, so format C turns into {0:C} and
            // 12.5 prints as the culture's currency text; a NULL column gives an empty string and
            // is never formatted.
            return string.Format("{0:" + format + "}", dr.GetValue(i));
        }

        public static string GetFormatted(this IDataRecord dr, int i, string format)
        {
            if (dr.IsDBNull(i))
            {
                return string.Empty;
            }

            return string.Format("{0:" + format + "}", dr.GetValue(i));
        }

        public static string Nz(this IDataRecord dr, string name)
        {
            var i = dr.GetOrdinal(name);
            if (dr.IsDBNull(i))
            {
                return string.Empty;
            }

            return dr.GetValue(i).ToString();
        }

        public static string Nz(this IDataRecord dr, int i)
        {
            if (dr.IsDBNull(i))
            {
                return string.Empty;
            }

            return dr.GetValue(i).ToString();
        }

        public static bool GetYN(this IDataRecord dr, int i)
        {
            if (dr.IsDBNull(i))
            {
                return false;
            }

            // Only an exact uppercase Y is true; unlike YNToBool, a lowercase y reads as false
            // here.
            return dr.GetValue(i).ToString() == "Y";
        }

        public static bool GetYN(this IDataRecord dr, string name)
        {
            int i = dr.GetOrdinal(name);
            if (dr.IsDBNull(i))
            {
                return false;
            }

            return dr.GetValue(i).ToString() == "Y";
        }

        /// <summary>
        /// These nullable readers keep NULL distinct from zero or false, unlike Get&lt;T&gt;, which
        /// collapses it to default.
        /// </summary>
        public static bool? ReadBool(this IDataRecord dr, string name)
        {
            int i = dr.GetOrdinal(name);
            if (dr.IsDBNull(i))
            {
                return null;
            }

            return (bool) dr.GetValue(i);
        }

        public static DateTime? ReadDate(this IDataRecord dr, string name)
        {
            int i = dr.GetOrdinal(name);
            if (dr.IsDBNull(i))
            {
                return null;
            }

            return (DateTime) dr.GetValue(i);
        }

        public static decimal? ReadDecimal(this IDataRecord dr, string name)
        {
            int i = dr.GetOrdinal(name);
            if (dr.IsDBNull(i))
            {
                return null;
            }

            return (decimal) dr.GetValue(i);
        }

        public static double? ReadDouble(this IDataRecord dr, string name)
        {
            int i = dr.GetOrdinal(name);
            if (dr.IsDBNull(i))
            {
                return null;
            }

            return (double) dr.GetValue(i);
        }

        public static int? ReadInt(this IDataRecord dr, string name)
        {
            int i = dr.GetOrdinal(name);
            if (dr.IsDBNull(i))
            {
                return null;
            }

            return (int) dr.GetValue(i);
        }

        public static string ReadString(this IDataRecord dr, string name, string defaultValue = null)
        {
            int i = dr.GetOrdinal(name);
            if (dr.IsDBNull(i))
            {
                // defaultValue is returned only for NULL; a column holding an empty string comes
                // back empty.
                return defaultValue;
            }

            return (string) dr.GetValue(i);
        }
    }
}
