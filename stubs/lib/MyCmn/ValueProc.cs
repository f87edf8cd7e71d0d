// Stand-in for the maker's utility library MyCmn (not served by any registry): lenient value
// converters, written from their callers in src/. A null, DBNull or unparsable value gives 0 or "".
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MyCmn
{
    public static class ValueProc
    {
        static bool IsEmpty(object value) => value == null || value is DBNull || value.ToString().Trim() == "";

        public static string AsString(object value) => value == null || value is DBNull ? "" : value.ToString();

        public static decimal AsDecimal(object value)
        {
            if (IsEmpty(value)) return 0m;
            if (value is bool) return (bool)value ? 1m : 0m;
            if (value is IConvertible && !(value is string)) { try { return Convert.ToDecimal(value, CultureInfo.InvariantCulture); } catch (Exception) { return 0m; } }
            decimal d;
            return decimal.TryParse(value.ToString().Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0m;
        }

        public static long AsLong(object value) => (long)Math.Truncate(AsDecimal(value));

        public static int AsInt(object value) => (int)Math.Truncate(AsDecimal(value));

        public static double AsDouble(object value)
        {
            if (value is double || value is float) return Convert.ToDouble(value);
            double d;
            return IsEmpty(value) ? 0d : double.TryParse(value.ToString().Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : (double)AsDecimal(value);
        }

        public static float AsFloat(object value) => (float)AsDouble(value);

        public static DateTime AsDateTime(object value)
        {
            if (value is DateTime) return (DateTime)value;
            if (value is MyDate) return (DateTime)(MyDate)value;
            DateTime d;
            return !IsEmpty(value) && DateTime.TryParse(value.ToString(), out d) ? d : DateTime.MinValue;
        }

        /// <summary>Splits on the separator text, keeping empty parts; null for null input.</summary>
        public static IEnumerable<string> Split(string value, string separator) =>
            value == null ? null : value.Split(new[] { separator }, StringSplitOptions.None);
    }

    public static class ValueProcExtension
    {
        public static string AsString(this object value) => ValueProc.AsString(value);
        public static int AsInt(this object value) => ValueProc.AsInt(value);
        public static long AsLong(this object value) => ValueProc.AsLong(value);
        public static decimal AsDecimal(this object value) => ValueProc.AsDecimal(value);
        public static float AsFloat(this object value) => ValueProc.AsFloat(value);
        public static DateTime AsDateTime(this object value) => ValueProc.AsDateTime(value);
        public static string ToJson(this object value) => JsonHelper.ToJson(value);
        public static string[] Split(this string value, string separator) => value.Split(new[] { separator }, StringSplitOptions.None);
    }
}
