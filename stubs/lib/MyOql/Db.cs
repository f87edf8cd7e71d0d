// Stand-in for the maker's ORM MyOql (not served by any registry), written from its callers in src/:
// the database side. PostgreSQL through Npgsql on the connection string "rt"; every value is a
// parameter; one connection per ambient transaction.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.Transactions;
using MyCmn;
using Npgsql;

namespace MyOql
{
    /// <summary>SQL text under construction with its parameters.</summary>
    public class SqlContext
    {
        public readonly List<NpgsqlParameter> Parameters = new List<NpgsqlParameter>();

        public string Param(object value, DbType? type = null)
        {
            var p = new NpgsqlParameter("p" + Parameters.Count, type.HasValue ? Db.Convert(value, type.Value) : Db.Plain(value));
            if (type.HasValue && p.Value != DBNull.Value) p.DbType = type.Value == DbType.AnsiString ? DbType.String : type.Value;
            Parameters.Add(p);
            return "@" + p.ParameterName;
        }
    }

    public static class Db
    {
        static readonly Dictionary<string, NpgsqlConnection> byTransaction = new Dictionary<string, NpgsqlConnection>();

        public static string ConnectionString => ConfigurationManager.ConnectionStrings["rt"].ConnectionString;

        public static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        /// <summary>Runs work on the ambient transaction's connection, or on a connection of its own.</summary>
        public static T Run<T>(Func<NpgsqlConnection, T> work)
        {
            Transaction tx = Transaction.Current;
            if (tx == null)
            {
                using (var own = new NpgsqlConnection(ConnectionString))
                {
                    own.Open();
                    return work(own);
                }
            }
            NpgsqlConnection conn;
            string id = tx.TransactionInformation.LocalIdentifier;
            lock (byTransaction)
            {
                if (!byTransaction.TryGetValue(id, out conn))
                {
                    conn = new NpgsqlConnection(ConnectionString);
                    conn.Open();
                    byTransaction[id] = conn;
                    tx.TransactionCompleted += (s, e) => { lock (byTransaction) byTransaction.Remove(id); conn.Dispose(); };
                }
            }
            return work(conn);
        }

        static NpgsqlCommand Command(NpgsqlConnection conn, string sql, SqlContext ctx)
        {
            var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddRange(ctx.Parameters.ToArray());
            return cmd;
        }

        public static int Execute(string sql, SqlContext ctx) => Run(conn => { using (var cmd = Command(conn, sql, ctx)) return cmd.ExecuteNonQuery(); });

        public static object Scalar(string sql, SqlContext ctx) => Run(conn => { using (var cmd = Command(conn, sql, ctx)) return cmd.ExecuteScalar(); });

        public static DataSet DataSet(string sql, SqlContext ctx) => Run(conn =>
        {
            var ds = new DataSet();
            using (var cmd = Command(conn, sql, ctx))
            using (var reader = cmd.ExecuteReader())
            {
                do
                {
                    var table = new DataTable();
                    for (int i = 0; i < reader.FieldCount; i++) table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        table.Rows.Add(values);
                    }
                    ds.Tables.Add(table);
                } while (reader.NextResult());
            }
            return ds;
        });

        public static List<XmlDictionary<string, object>> Rows(string sql, SqlContext ctx) => Run(conn =>
        {
            var rows = new List<XmlDictionary<string, object>>();
            using (var cmd = Command(conn, sql, ctx))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new XmlDictionary<string, object>();
                    // Of two columns of one name, the first is meant (the code selects its own table's first).
                    for (int i = 0; i < reader.FieldCount; i++) if (!row.ContainsKey(reader.GetName(i))) row[reader.GetName(i)] = reader.GetValue(i);
                    rows.Add(row);
                }
            }
            return rows;
        });

        public static DbType TypeOf(Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            if (t.IsEnum) return DbType.Int32;
            if (t == typeof(long)) return DbType.Int64;
            if (t == typeof(int)) return DbType.Int32;
            if (t == typeof(short)) return DbType.Int16;
            if (t == typeof(byte)) return DbType.Byte;
            if (t == typeof(decimal)) return DbType.Decimal;
            if (t == typeof(double)) return DbType.Double;
            if (t == typeof(float)) return DbType.Single;
            if (t == typeof(bool)) return DbType.Boolean;
            if (t == typeof(DateTime) || t == typeof(MyDate)) return DbType.DateTime;
            if (t == typeof(Guid)) return DbType.Guid;
            return DbType.String;
        }

        public static bool IsNumeric(DbType t) => t == DbType.Int64 || t == DbType.Int32 || t == DbType.Int16 || t == DbType.Byte
            || t == DbType.Decimal || t == DbType.Double || t == DbType.Single;

        public static bool IsText(DbType t) => t == DbType.String || t == DbType.AnsiString;

        public static string SqlType(DbType t)
        {
            switch (t)
            {
                case DbType.Int64: return "bigint";
                case DbType.Int32: return "integer";
                case DbType.Int16: case DbType.Byte: return "smallint";
                case DbType.Decimal: return "numeric";
                case DbType.Double: return "double precision";
                case DbType.Single: return "real";
                case DbType.Boolean: return "boolean";
                case DbType.DateTime: return "timestamp";
                case DbType.Guid: return "uuid";
                default: return "text";
            }
        }

        /// <summary>A value as a parameter takes it when no column type is known.</summary>
        public static object Plain(object value)
        {
            if (value == null || value is DBNull) return DBNull.Value;
            if (value is MyDate) return ((MyDate)value).Value;
            if (value is Enum) return System.Convert.ToInt32(value);
            if (value is ScalarValue) return Plain(((ScalarValue)value).Value);
            return value;
        }

        /// <summary>Converts a value to a column's type, as SQL Server converts on comparison ("" is 0 for numbers).</summary>
        public static object Convert(object value, DbType type)
        {
            value = Plain(value);
            if (value == DBNull.Value) return value;
            var inv = CultureInfo.InvariantCulture;
            string text = value as string;
            switch (type)
            {
                case DbType.Int64: return text != null ? (text.Trim() == "" ? 0L : (long)decimal.Parse(text, inv)) : System.Convert.ToInt64(value is bool ? ((bool)value ? 1 : 0) : value, inv);
                case DbType.Int32: return text != null ? (text.Trim() == "" ? 0 : (int)decimal.Parse(text, inv)) : System.Convert.ToInt32(value is bool ? ((bool)value ? 1 : 0) : value, inv);
                case DbType.Int16: case DbType.Byte: return text != null ? (text.Trim() == "" ? (short)0 : (short)decimal.Parse(text, inv)) : System.Convert.ToInt16(value, inv);
                case DbType.Decimal: return text != null ? (text.Trim() == "" ? 0m : decimal.Parse(text, NumberStyles.Any, inv)) : System.Convert.ToDecimal(value, inv);
                case DbType.Double: return text != null ? (text.Trim() == "" ? 0d : double.Parse(text, inv)) : System.Convert.ToDouble(value, inv);
                case DbType.Single: return text != null ? (text.Trim() == "" ? 0f : float.Parse(text, inv)) : System.Convert.ToSingle(value, inv);
                case DbType.Boolean: return text != null ? (text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase)) : System.Convert.ToBoolean(value, inv);
                case DbType.DateTime: return text != null ? (text.Trim() == "" ? new DateTime(1900, 1, 1) : DateTime.Parse(text, inv)) : System.Convert.ToDateTime(value, inv);
                case DbType.Guid: return text != null ? Guid.Parse(text) : value;
                default:
                    if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", inv);
                    return System.Convert.ToString(value, inv);
            }
        }

        /// <summary>Converts a value read from the database to a property's type.</summary>
        public static object ToProperty(object value, Type t)
        {
            if (value == null || value is DBNull) return t.IsValueType && Nullable.GetUnderlyingType(t) == null ? Activator.CreateInstance(t) : null;
            Type u = Nullable.GetUnderlyingType(t) ?? t;
            if (u.IsInstanceOfType(value)) return value;
            if (u == typeof(MyDate)) return new MyDate(ValueProc.AsDateTime(value));
            if (u == typeof(string)) return value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") : value.ToString();
            if (u.IsEnum) return Enum.ToObject(u, System.Convert.ToInt32(value));
            return Convert(value, TypeOf(u));
        }
    }
}
