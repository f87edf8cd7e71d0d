// Stand-in for the maker's utility library MyCmn: a date value that entity date columns hold.
// It converts to and from DateTime, reads "yyyy-MM-dd" text, takes DBNull as null, and is
// written to JSON and bound from form text like a DateTime.
using System;
using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json;

namespace MyCmn
{
    [JsonConverter(typeof(MyDateJsonConverter))]
    [TypeConverter(typeof(MyDateTypeConverter))]
    public class MyDate : IComparable
    {
        public DateTime Value { get; }

        public MyDate(DateTime value) { Value = value; }
        public MyDate(string text) { Value = DateTime.Parse(text, CultureInfo.InvariantCulture); }

        public static implicit operator MyDate(DateTime value) => new MyDate(value);
        public static implicit operator DateTime(MyDate value) => value == null ? DateTime.MinValue : value.Value;
        public static implicit operator MyDate(DBNull value) => null;

        public static bool operator ==(MyDate a, MyDate b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : !ReferenceEquals(b, null) && a.Value == b.Value;
        public static bool operator !=(MyDate a, MyDate b) => !(a == b);
        public override bool Equals(object obj) => obj is MyDate && this == (MyDate)obj;
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(object obj) => Value.CompareTo(ValueProc.AsDateTime(obj));
        public override string ToString() => Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    public class MyDateJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(MyDate);
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(((MyDate)value).Value);
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) =>
            reader.Value == null || reader.Value.ToString() == "" ? null : new MyDate(ValueProc.AsDateTime(reader.Value));
    }

    public class MyDateTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string) || sourceType == typeof(DateTime);
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) =>
            value is DateTime ? new MyDate((DateTime)value) : string.IsNullOrWhiteSpace((string)value) ? null : new MyDate((string)value);
    }
}
