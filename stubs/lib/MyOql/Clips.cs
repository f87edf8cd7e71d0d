// Stand-in for the maker's ORM MyOql, written from its callers in src/: columns, conditions and
// orderings as PostgreSQL expressions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MyOql
{
    public enum DatePart { Year, Month, Day, Hour, Minute, Second }

    public enum SqlFunction { IfNull }

    /// <summary>A column or an expression over columns and values.</summary>
    public class ColumnClip
    {
        /// <summary>The key of the value in a result row: the C# name of the column it stems from.</summary>
        public string Name;
        public string AliasName;
        public DbType DbType = DbType.String;
        public bool IsAggregate;
        public bool IsConst;
        /// <summary>For a table column: its table and the qualifier it is written with.</summary>
        public RuleBase Rule;
        public string Qualifier;
        protected Func<SqlContext, string> sql;

        public ColumnClip() { }
        public ColumnClip(ColumnClip other) { CopyFrom(other); }

        internal ColumnClip(RuleBase rule, string name, DbType type)
        {
            Rule = rule; Name = name; DbType = type;
            sql = c => Db.Quote(Qualifier ?? rule.AliasOrName) + "." + Db.Quote(name);
        }

        internal static ColumnClip Expr(string name, DbType type, Func<SqlContext, string> sql, bool aggregate = false) =>
            new ColumnClip { Name = name, DbType = type, sql = sql, IsAggregate = aggregate };

        void CopyFrom(ColumnClip o)
        {
            Name = o.Name; AliasName = o.AliasName; DbType = o.DbType; IsAggregate = o.IsAggregate; IsConst = o.IsConst;
            Rule = o.Rule; Qualifier = o.Qualifier; sql = o.sql;
        }

        ColumnClip Copy() => new ColumnClip(this);

        public virtual string ToSql(SqlContext c) => sql(c);

        /// <summary>The key under which a selected value is returned.</summary>
        public string Key => string.IsNullOrEmpty(AliasName) ? Name : char.ToUpperInvariant(AliasName[0]) + AliasName.Substring(1);

        public static ColumnClip[] List(params ColumnClip[] columns) => columns;

        public ColumnClip As(string alias) { var c = Copy(); c.AliasName = alias; return c; }

        public ColumnClip FromTable(string alias)
        {
            var c = Copy(); c.Qualifier = alias;
            if (Rule != null) { string n = Name; c.sql = x => Db.Quote(alias) + "." + Db.Quote(n); }
            return c;
        }

        ColumnClip Wrap(Func<SqlContext, string, string> f, DbType? type = null, bool? aggregate = null)
        {
            var inner = this; var c = Copy();
            c.Rule = null; c.IsConst = false;
            c.DbType = type ?? DbType; c.IsAggregate = aggregate ?? IsAggregate;
            c.sql = x => f(x, inner.ToSql(x));
            return c;
        }

        internal static string Operand(SqlContext c, object value, DbType type) =>
            value is ColumnClip ? ((ColumnClip)value).ToSql(c) : c.Param(value, type);

        public ColumnClip IsNull(object value)
        {
            var col = value as ColumnClip;
            DbType t = DbType;
            return Wrap((c, s) => "COALESCE(" + s + ", " + (!ReferenceEquals(col, null) ? "CAST(" + col.ToSql(c) + " AS " + Db.SqlType(t) + ")" : c.Param(value, t)) + ")");
        }

        public ColumnClip IsNull<T>(T value) => IsNull((object)value);

        public ColumnClip Sum() => Wrap((c, s) => "CAST(SUM(" + s + ") AS " + Db.SqlType(DbType) + ")", null, true);
        public ColumnClip Max() => Wrap((c, s) => "MAX(" + s + ")", null, true);
        public ColumnClip Min() => Wrap((c, s) => "MIN(" + s + ")", null, true);
        public ColumnClip Avg() => Wrap((c, s) => "AVG(" + s + ")", DbType.Decimal, true);
        public ColumnClip Count() => Wrap((c, s) => "CAST(COUNT(" + s + ") AS integer)", DbType.Int32, true);
        public ColumnClip CountDistinct() => Wrap((c, s) => "CAST(COUNT(DISTINCT " + s + ") AS integer)", DbType.Int32, true);
        public ColumnClip JoinStr() => Wrap((c, s) => "STRING_AGG(CAST(" + s + " AS text), ',')", DbType.String, true);
        public ColumnClip Cast(DbType type) => Wrap((c, s) => "CAST(" + s + " AS " + Db.SqlType(type) + ")", type);
        public ColumnClip Replace(string from, string to) => Wrap((c, s) => "REPLACE(" + s + ", " + c.Param(from) + ", " + c.Param(to) + ")", DbType.String);
        /// <summary>1-based position of the text in the column, 0 when absent.</summary>
        public ColumnClip StringIndex(object text) => Wrap((c, s) => "POSITION(" + Operand(c, text, DbType.String) + " IN " + s + ")", DbType.Int32);

        static string Unit(DatePart part) => part.ToString().ToLowerInvariant();

        public ColumnClip DateAdd(DatePart part, object n) =>
            Wrap((c, s) => "(" + (Db.IsText(DbType) ? "CAST(" + s + " AS timestamp)" : s) + " + " + Operand(c, n, DbType.Int32) + " * INTERVAL '1 " + Unit(part) + "')", DbType.DateTime);

        /// <summary>Boundaries of the unit crossed from this date to the other, as SQL Server counts them.</summary>
        public ColumnClip DateDiff(DatePart part, ColumnClip other) => Wrap((c, s) => part == DatePart.Day
            ? "(CAST(" + other.ToSql(c) + " AS date) - CAST(" + s + " AS date))"
            : "CAST(EXTRACT(EPOCH FROM DATE_TRUNC('" + Unit(part) + "', " + other.ToSql(c) + ") - DATE_TRUNC('" + Unit(part) + "', " + s + ")) / EXTRACT(EPOCH FROM INTERVAL '1 " + Unit(part) + "') AS integer)", DbType.Int32);

        public OrderByClip Asc => new OrderByClip(this, false);
        public OrderByClip Desc => new OrderByClip(this, true);

        public SetItem GetBy(object value) => new SetItem(this, value);
        public static SetItem operator ^(ColumnClip column, object value) => new SetItem(column, value);

        // Conditions
        static WhereClip Compare(ColumnClip a, string op, object b)
        {
            if ((b == null || b is DBNull) && (op == "=" || op == "<>"))
                return new WhereClip(c => a.ToSql(c) + (op == "=" ? " IS NULL" : " IS NOT NULL")) { Left = a, Op = op, Right = null };
            var bc = b as ColumnClip;
            return new WhereClip(c =>
            {
                string l = a.ToSql(c), r = Operand(c, b, a.DbType);
                // Text against a number or a date compares as text, as the columns' values read.
                if (!ReferenceEquals(bc, null) && Db.IsText(a.DbType) != Db.IsText(bc.DbType)) { l = "CAST(" + l + " AS text)"; r = "CAST(" + r + " AS text)"; }
                return l + " " + op + " " + r;
            }) { Left = a, Op = op, Right = b };
        }

        public static WhereClip operator ==(ColumnClip a, ColumnClip b) => Compare(a, "=", b);
        public static WhereClip operator !=(ColumnClip a, ColumnClip b) => Compare(a, "<>", b);
        public static WhereClip operator ==(ColumnClip a, object b) => Compare(a, "=", b);
        public static WhereClip operator !=(ColumnClip a, object b) => Compare(a, "<>", b);
        public static WhereClip operator <(ColumnClip a, object b) => Compare(a, "<", b);
        public static WhereClip operator >(ColumnClip a, object b) => Compare(a, ">", b);
        public static WhereClip operator <=(ColumnClip a, object b) => Compare(a, "<=", b);
        public static WhereClip operator >=(ColumnClip a, object b) => Compare(a, ">=", b);
        public static WhereClip operator ==(object a, ColumnClip b) => Compare(b, "=", a);
        public static WhereClip operator !=(object a, ColumnClip b) => Compare(b, "<>", a);

        public override bool Equals(object obj) => ReferenceEquals(this, obj);
        public override int GetHashCode() => base.GetHashCode();

        public WhereClip Like(object pattern) => new WhereClip(c => "CAST(" + ToSql(c) + " AS text) LIKE " + Operand(c, pattern, DbType.String));
        public WhereClip Contains(string text) => Like("%" + text + "%");
        public WhereClip Between(object low, object high) =>
            new WhereClip(c => ToSql(c) + " BETWEEN " + Operand(c, low, DbType) + " AND " + Operand(c, high, DbType));

        WhereClip InList(object values, bool not)
        {
            if (values is SelectClip)
            {
                var sub = (SelectClip)values;
                return new WhereClip(c => ToSql(c) + (not ? " NOT IN (" : " IN (") + sub.ToSql(c) + ")");
            }
            var list = values is string || !(values is IEnumerable) ? new List<object> { values } : ((IEnumerable)values).Cast<object>().ToList();
            if (list.Count == 0) return new WhereClip(c => not ? "1 = 1" : "1 = 0");
            return new WhereClip(c => ToSql(c) + (not ? " NOT IN (" : " IN (") + string.Join(", ", list.Select(v => c.Param(v, DbType))) + ")");
        }

        public WhereClip In(object values) => InList(values, false);
        public WhereClip NotIn(object values) => InList(values, true);

        // Arithmetic and concatenation
        static ColumnClip Binary(object a, string op, object b)
        {
            var ac = a as ColumnClip; var bc = b as ColumnClip;
            DbType t = !ReferenceEquals(ac, null) ? ac.DbType : bc.DbType;
            bool text = op == "+" && ((!ReferenceEquals(ac, null) && Db.IsText(ac.DbType)) || (!ReferenceEquals(bc, null) && Db.IsText(bc.DbType)) || a is string || b is string);
            var first = ac ?? bc;
            Func<SqlContext, object, string> part = (c, v) => text
                ? (v is ColumnClip ? "CAST(" + ((ColumnClip)v).ToSql(c) + " AS text)" : c.Param(v, DbType.String))
                : Operand(c, v, t);
            var r = Expr(first.Name, text ? DbType.String : t, c => "(" + part(c, a) + (text ? " || " : " " + op + " ") + part(c, b) + ")",
                (!ReferenceEquals(ac, null) && ac.IsAggregate) || (!ReferenceEquals(bc, null) && bc.IsAggregate));
            return r;
        }

        public static ColumnClip operator +(ColumnClip a, object b) => Binary(a, "+", b);
        public static ColumnClip operator +(object a, ColumnClip b) => Binary(a, "+", b);
        public static ColumnClip operator +(ColumnClip a, ColumnClip b) => Binary(a, "+", b);
        public static ColumnClip operator -(ColumnClip a, object b) => Binary(a, "-", b);
        public static ColumnClip operator -(ColumnClip a, ColumnClip b) => Binary(a, "-", b);
        public static ColumnClip operator *(ColumnClip a, object b) => Binary(a, "*", b);
        public static ColumnClip operator *(object a, ColumnClip b) => Binary(a, "*", b);
    }

    /// <summary>A value written into the SQL as a parameter.</summary>
    public class ConstColumn : ColumnClip
    {
        public ConstColumn(object value)
        {
            object v = Db.Plain(value);
            Name = ""; IsConst = true;
            DbType = v == DBNull.Value ? DbType.String : Db.TypeOf(v.GetType());
            var t = DbType;
            sql = c => v == DBNull.Value ? "NULL" : "CAST(" + c.Param(v, t) + " AS " + Db.SqlType(t) + ")";
        }
    }

    public class FuncColumn : ColumnClip
    {
        public FuncColumn(SqlFunction function, ColumnClip column, ColumnClip value) : base(column.IsNull(value)) { }
    }

    /// <summary>CASE WHEN … THEN … ELSE … END.</summary>
    public class CaseWhenClip
    {
        readonly List<KeyValuePair<WhereClip, ColumnClip>> whens = new List<KeyValuePair<WhereClip, ColumnClip>>();

        public CaseWhenClip(WhereClip when, ColumnClip then) { WhenThen(when, then); }

        public CaseWhenClip WhenThen(WhereClip when, ColumnClip then) { whens.Add(new KeyValuePair<WhereClip, ColumnClip>(when, then)); return this; }

        public ColumnClip ElseEnd(ColumnClip otherwise)
        {
            var first = whens[0].Value;
            return ColumnClip.Expr(first.Name, first.DbType,
                c => "(CASE " + string.Concat(whens.Select(w => "WHEN " + w.Key.ToSql(c) + " THEN " + w.Value.ToSql(c) + " ")) + "ELSE " + otherwise.ToSql(c) + " END)",
                whens.Any(w => w.Value.IsAggregate));
        }
    }

    /// <summary>A condition; an empty one holds for every row.</summary>
    public class WhereClip
    {
        readonly Func<SqlContext, string> sql;
        internal ColumnClip Left;
        internal string Op;
        internal object Right;
        internal List<WhereClip> All;

        public WhereClip() { }
        public WhereClip(WhereClip other) { sql = other?.sql; Left = other?.Left; Op = other?.Op; Right = other?.Right; All = other?.All; }
        internal WhereClip(Func<SqlContext, string> sql) { this.sql = sql; }

        public bool IsEmpty => sql == null;

        public string ToSql(SqlContext c) => sql == null ? "1 = 1" : sql(c);

        public static implicit operator WhereClip(bool value) => new WhereClip(c => value ? "1 = 1" : "1 = 0");

        public static WhereClip operator &(WhereClip a, WhereClip b)
        {
            if (a == null || a.IsEmpty) return b ?? new WhereClip();
            if (b == null || b.IsEmpty) return a;
            return new WhereClip(c => "(" + a.ToSql(c) + " AND " + b.ToSql(c) + ")") { All = a.Terms().Concat(b.Terms()).ToList() };
        }

        public static WhereClip operator |(WhereClip a, WhereClip b)
        {
            if (a == null || a.IsEmpty || b == null || b.IsEmpty) return new WhereClip();
            return new WhereClip(c => "(" + a.ToSql(c) + " OR " + b.ToSql(c) + ")");
        }

        public static bool operator true(WhereClip w) => false;
        public static bool operator false(WhereClip w) => false;

        /// <summary>The terms joined by AND, each "column = value" one of them a SET item.</summary>
        internal IEnumerable<WhereClip> Terms() => All ?? (IsEmpty ? Enumerable.Empty<WhereClip>() : new[] { this });

        internal List<SetItem> SetItems() => Terms().Where(t => !ReferenceEquals(t.Left, null) && t.Op == "=").Select(t => new SetItem(t.Left, t.Right)).ToList();

        public WhereClip Cond(bool apply, WhereClip where) => apply ? this & where : this;
    }

    /// <summary>"column = value" for an INSERT or UPDATE.</summary>
    public class SetItem
    {
        public readonly ColumnClip Column;
        public readonly object Value;
        public SetItem(ColumnClip column, object value) { Column = column; Value = value; }
    }

    public class OrderByClip
    {
        internal readonly List<KeyValuePair<ColumnClip, bool>> Items = new List<KeyValuePair<ColumnClip, bool>>();

        public OrderByClip(ColumnClip column, bool desc) { Items.Add(new KeyValuePair<ColumnClip, bool>(column, desc)); }
        OrderByClip() { }

        public static OrderByClip operator &(OrderByClip a, OrderByClip b)
        {
            var r = new OrderByClip();
            r.Items.AddRange(a.Items); r.Items.AddRange(b.Items);
            return r;
        }

        public string ToSql(SqlContext c) => ToSql(c, new ColumnClip[0]);

        public string ToSql(SqlContext c, ColumnClip[] aggregates) => string.Join(", ", Items.Select(i =>
            (i.Key.Rule == null ? i.Key : aggregates.FirstOrDefault(a => a.Name == i.Key.Name) ?? i.Key).ToSql(c) + (i.Value ? " DESC" : " ASC")));
    }

    public static class ClipExtension
    {
        /// <summary>A plain value as a named constant column.</summary>
        public static ColumnClip As(this object value, string alias) => new ConstColumn(value).As(alias);
    }
}
