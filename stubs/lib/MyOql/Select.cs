// Stand-in for the maker's ORM MyOql, written from its callers in src/: SELECT queries.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MyCmn;

namespace MyOql
{
    /// <summary>A SELECT under construction; calls may come in any order.</summary>
    public abstract class SelectClip
    {
        protected class JoinPart { public string Kind; public RuleBase Rule; public WhereClip On; public ColumnClip[] Columns; }

        protected RuleBase from;
        protected List<ColumnClip> columns;
        protected readonly List<JoinPart> joins = new List<JoinPart>();
        protected readonly List<SelectClip> unions = new List<SelectClip>();
        protected WhereClip where = new WhereClip();
        protected OrderByClip orderBy;
        protected ColumnClip[] groupBy;
        protected bool autoGroup, distinct;
        protected int skip, take;

        List<ColumnClip> Projection()
        {
            var all = new List<ColumnClip>();
            if (columns != null) all.AddRange(columns);
            else if (!from.IsDual) all.AddRange(from.GetColumns());
            foreach (var j in joins) if (j.Columns != null) all.AddRange(j.Columns);
            if (all.Count == 0 && !from.IsDual) all.AddRange(from.GetColumns());
            return all;
        }

        public string ToSql(SqlContext c)
        {
            var cols = Projection();
            var sql = "SELECT " + (distinct ? "DISTINCT " : "")
                + (cols.Count == 0 ? "1 AS " + Db.Quote("_") : string.Join(", ", cols.Select(x => x.ToSql(c) + " AS " + Db.Quote(x.Key))))
                + " FROM " + from.FromSql(c);
            foreach (var j in joins) sql += " " + j.Kind + " " + j.Rule.FromSql(c) + " ON " + j.On.ToSql(c);
            if (!where.IsEmpty) sql += " WHERE " + where.ToSql(c);
            var group = groupBy ?? (autoGroup ? cols.Where(x => !x.IsAggregate && !x.IsConst).ToArray() : null);
            // Auto-grouped columns by their place in the select list: an expression holding a value
            // would otherwise be a second, different parameter there.
            if (group != null && group.Length > 0) sql += " GROUP BY " + string.Join(", ", group.Select(x => groupBy == null ? (cols.IndexOf(x) + 1).ToString() : x.ToSql(c)));
            // UNION removes duplicate rows; a row comes in the place of the first part that selects it
            // (the pickers' blank row heads the list).
            if (unions.Count > 0)
            {
                string names = string.Join(", ", cols.Select(x => Db.Quote(x.Key)));
                var parts = new[] { sql }.Concat(unions.Select(u => u.ToSql(c)))
                    .Select((part, i) => "SELECT *, " + i + " AS \"_part\" FROM (" + part + ") AS \"_u" + i + "\"");
                sql = "SELECT " + names + " FROM (SELECT " + names + ", MIN(\"_part\") AS \"_part\" FROM ("
                    + string.Join(" UNION ALL ", parts) + ") AS \"_all\" GROUP BY " + names + ") AS \"_union\" ORDER BY \"_part\"";
            }
            var order = orderBy;
            // Paging needs a stable order: without one, rows are taken in key order.
            if (order == null && skip > 0 && group == null && !distinct && unions.Count == 0 && from.GetPrimaryKeys().Length > 0)
                order = from.GetPrimaryKeys().Select(k => k.Asc).Aggregate((a, b) => a & b);
            // Under GROUP BY, a column selected only as an aggregate orders by that aggregate.
            if (order != null) sql += (unions.Count > 0 ? ", " : " ORDER BY ") + order.ToSql(c, group == null ? new ColumnClip[0] :
                cols.Where(a => a.IsAggregate && !group.Any(g => g.Name == a.Name)).ToArray());
            if (take > 0) sql += " LIMIT " + take;
            if (skip > 0) sql += " OFFSET " + skip;
            return sql;
        }

        public SelectClip OrderBy(OrderByClip order) { orderBy = order; return this; }

        public List<XmlDictionary<string, object>> ToDictList()
        {
            var c = new SqlContext();
            return Db.Rows(ToSql(c), c);
        }

        public XmlDictionary<string, object> ToDictionary() => ToDictList().FirstOrDefault();

        public DataSet ToDataSet()
        {
            var c = new SqlContext();
            return Db.DataSet(ToSql(c), c);
        }

        /// <summary>The first value of the first row; null when there is no row, DBNull for SQL NULL.</summary>
        public ScalarValue ToScalar()
        {
            var row = ToDictList().FirstOrDefault();
            return row == null ? null : new ScalarValue(row.Values.FirstOrDefault());
        }

        public T ToEntity<T>() => (T)Mapper.Map(ToDictionary(), typeof(T));
        public T ToEntity<T>(EntityMaker<T> maker) => ToEntity<T>();

        public List<T> ToEntityList<T>()
        {
            var rows = ToDictList();
            if (typeof(T) == typeof(string) || typeof(T).IsValueType)
                return rows.Select(r => (T)Db.ToProperty(r.Values.First(), typeof(T))).ToList();
            return rows.Select(r => (T)Mapper.Map(r, typeof(T))).ToList();
        }

        public List<T> ToEntityList<T>(T sample) => ToEntityList<T>();
        public List<T> ToEntityList<T>(EntityMaker<T> maker) => ToEntityList<T>();

        /// <summary>The number of rows the conditions match.</summary>
        public int Execute()
        {
            var c = new SqlContext();
            return Convert.ToInt32(Db.Scalar("SELECT CAST(COUNT(*) AS integer) FROM " + from.FromSql(c) + (where.IsEmpty ? "" : " WHERE " + where.ToSql(c)), c));
        }
    }

    public class SelectClip<R> : SelectClip where R : RuleBase
    {
        protected R Rule => (R)from;

        public SelectClip(R rule, IEnumerable<ColumnClip> columns)
        {
            from = rule;
            this.columns = columns?.ToList();
        }

        public SelectClip<R> Select(params ColumnClip[] more) { (columns = columns ?? new List<ColumnClip>()).AddRange(more); return this; }
        public SelectClip<R> Select(Func<R, ColumnClip> more) => Select(more(Rule));
        public SelectClip<R> Select(Func<R, ColumnClip[]> more) => Select(more(Rule));

        public SelectClip<R> Where(WhereClip w) { where = w ?? new WhereClip(); return this; }
        public SelectClip<R> Where(Func<R, WhereClip> w) => Where(w(Rule));

        SelectClip<R> AddJoin<R2>(string kind, R2 rule, Func<R, R2, WhereClip> on, ColumnClip[] cols) where R2 : RuleBase
        {
            joins.Add(new JoinPart { Kind = kind, Rule = rule, On = on(Rule, rule), Columns = cols });
            return this;
        }

        public SelectClip<R> Join<R2>(R2 rule, Func<R, R2, WhereClip> on) where R2 : RuleBase => AddJoin("JOIN", rule, on, null);
        public SelectClip<R> Join<R2>(R2 rule, Func<R, R2, WhereClip> on, Func<R2, ColumnClip[]> cols) where R2 : RuleBase => AddJoin("JOIN", rule, on, cols(rule));
        public SelectClip<R> Join<R2>(R2 rule, Func<R, R2, WhereClip> on, Func<R2, ColumnClip> col) where R2 : RuleBase => AddJoin("JOIN", rule, on, new[] { col(rule) });
        public SelectClip<R> LeftJoin<R2>(R2 rule, Func<R, R2, WhereClip> on) where R2 : RuleBase => AddJoin("LEFT JOIN", rule, on, null);
        public SelectClip<R> LeftJoin<R2>(R2 rule, Func<R, R2, WhereClip> on, Func<R2, ColumnClip[]> cols) where R2 : RuleBase => AddJoin("LEFT JOIN", rule, on, cols(rule));
        public SelectClip<R> LeftJoin<R2>(R2 rule, Func<R, R2, WhereClip> on, Func<R2, ColumnClip> col) where R2 : RuleBase => AddJoin("LEFT JOIN", rule, on, new[] { col(rule) });

        /// <summary>From-style join: .Join(t).On(condition).</summary>
        public JoinOn Join(RuleBase rule) => new JoinOn(this, "JOIN", rule);
        public JoinOn LeftJoin(RuleBase rule) => new JoinOn(this, "LEFT JOIN", rule);

        public class JoinOn
        {
            readonly SelectClip<R> clip; readonly string kind; readonly RuleBase rule;
            internal JoinOn(SelectClip<R> clip, string kind, RuleBase rule) { this.clip = clip; this.kind = kind; this.rule = rule; }
            public SelectClip<R> On(WhereClip on) { clip.joins.Add(new JoinPart { Kind = kind, Rule = rule, On = on }); return clip; }
        }

        public new SelectClip<R> OrderBy(OrderByClip order) { orderBy = order; return this; }
        public SelectClip<R> OrderBy(Func<R, OrderByClip> order) => OrderBy(order(Rule));
        public SelectClip<R> GroupBy(params ColumnClip[] cols) { groupBy = cols; return this; }
        public SelectClip<R> GroupBy(Func<R, ColumnClip[]> cols) => GroupBy(cols(Rule));
        public SelectClip<R> AutoGroup() { autoGroup = true; return this; }
        public SelectClip<R> Distinct() { distinct = true; return this; }
        public SelectClip<R> Skip(int n) { skip = n; return this; }
        public SelectClip<R> Take(int n) { take = n; return this; }
        /// <summary>Row-level power filtering is not rebuilt; there is nothing to skip.</summary>
        public SelectClip<R> SkipPower() => this;
        public SelectClip<R> Union(SelectClip other) { unions.Add(other); return this; }

        public List<T> ToList<T>(Func<R, EntityMaker<T>> maker) => ToEntityList<T>();
        /// <summary>The first row as the rule's own entity, or null.</summary>
        public dynamic ToEntity() => Mapper.Map(ToDictionary(), typeof(R).GetNestedType("Entity"));
        public T ToEntity<T>(Func<R, EntityMaker<T>> maker) => ToEntity<T>();
        public List<T> ToEntityList<T>(Func<R, EntityMaker<T>> maker) => ToEntityList<T>();
    }

    /// <summary>A scalar result: converts to the types its callers take it as, and is a JSON value (new JProperty("total", x)).</summary>
    [Newtonsoft.Json.JsonConverter(typeof(ScalarValueJsonConverter))]
    public class ScalarValue : Newtonsoft.Json.Linq.JValue, IConvertible
    {
        public new readonly object Value;
        public ScalarValue(object value) : base(JsonValue(value)) { Value = value; }

        static object JsonValue(object v)
        {
            try { return new Newtonsoft.Json.Linq.JValue(v).Value; } catch (ArgumentException) { return v?.ToString(); }
        }

        public override string ToString() => ValueProc.AsString(Value);
        public override bool Equals(object obj) => Equals(Value, obj is ScalarValue ? ((ScalarValue)obj).Value : obj);
        public override int GetHashCode() => Value?.GetHashCode() ?? 0;

        public static implicit operator int(ScalarValue v) => v == null || v.Value is DBNull ? 0 : Convert.ToInt32(v.Value);
        public static implicit operator long(ScalarValue v) => v == null || v.Value is DBNull ? 0 : Convert.ToInt64(v.Value);
        public static implicit operator decimal(ScalarValue v) => Convert.ToDecimal(v.Value);
        public static implicit operator double(ScalarValue v) => Convert.ToDouble(v.Value);
        public static implicit operator DateTime(ScalarValue v) => Convert.ToDateTime(v.Value);
        public static implicit operator string(ScalarValue v) => v == null || v.Value is DBNull ? null : ValueProc.AsString(v.Value);
        public static implicit operator int?(ScalarValue v) => v == null || v.Value is DBNull ? (int?)null : Convert.ToInt32(v.Value);
        public static implicit operator long?(ScalarValue v) => v == null || v.Value is DBNull ? (long?)null : Convert.ToInt64(v.Value);

        TypeCode IConvertible.GetTypeCode() => Convert.GetTypeCode(Value);
        bool IConvertible.ToBoolean(IFormatProvider p) => Convert.ToBoolean(Value, p);
        byte IConvertible.ToByte(IFormatProvider p) => Convert.ToByte(Value, p);
        char IConvertible.ToChar(IFormatProvider p) => Convert.ToChar(Value, p);
        DateTime IConvertible.ToDateTime(IFormatProvider p) => Convert.ToDateTime(Value, p);
        decimal IConvertible.ToDecimal(IFormatProvider p) => Convert.ToDecimal(Value, p);
        double IConvertible.ToDouble(IFormatProvider p) => Convert.ToDouble(Value, p);
        short IConvertible.ToInt16(IFormatProvider p) => Convert.ToInt16(Value, p);
        int IConvertible.ToInt32(IFormatProvider p) => Convert.ToInt32(Value, p);
        long IConvertible.ToInt64(IFormatProvider p) => Convert.ToInt64(Value, p);
        sbyte IConvertible.ToSByte(IFormatProvider p) => Convert.ToSByte(Value, p);
        float IConvertible.ToSingle(IFormatProvider p) => Convert.ToSingle(Value, p);
        string IConvertible.ToString(IFormatProvider p) => Convert.ToString(Value, p);
        object IConvertible.ToType(Type t, IFormatProvider p) => Convert.ChangeType(Value, t, p);
        ushort IConvertible.ToUInt16(IFormatProvider p) => Convert.ToUInt16(Value, p);
        uint IConvertible.ToUInt32(IFormatProvider p) => Convert.ToUInt32(Value, p);
        ulong IConvertible.ToUInt64(IFormatProvider p) => Convert.ToUInt64(Value, p);
    }

    public class ScalarValueJsonConverter : Newtonsoft.Json.JsonConverter
    {
        public override bool CanConvert(Type t) => t == typeof(ScalarValue);
        public override void WriteJson(Newtonsoft.Json.JsonWriter w, object v, Newtonsoft.Json.JsonSerializer s) => s.Serialize(w, ((ScalarValue)v).Value);
        public override object ReadJson(Newtonsoft.Json.JsonReader r, Type t, object e, Newtonsoft.Json.JsonSerializer s) => throw new NotSupportedException();
    }
}
