// Stand-in for the maker's ORM MyOql, written from its callers in src/: INSERT, UPDATE, DELETE and
// the static entry points.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace MyOql
{
    public abstract class ExecuteClip
    {
        protected RuleBase rule;
        public abstract int Execute();
        public virtual ScalarValue ToScalar() => new ScalarValue(Execute());

        protected static string SetList(SqlContext c, IEnumerable<SetItem> items) =>
            string.Join(", ", items.Select(i => Db.Quote(i.Column.Name) + " = " + ColumnClip.Operand(c, i.Value, i.Column.DbType)));
    }

    public class InsertClip : ExecuteClip
    {
        readonly List<SetItem> items; readonly object entity;

        public InsertClip(RuleBase rule, List<SetItem> items, object entity = null) { this.rule = rule; this.items = items; this.entity = entity; }

        public InsertClip SkipPower() => this;

        /// <summary>Inserts the row; the new identity is written back into the entity.</summary>
        public override int Execute() { ToScalar(); return 1; }

        public override ScalarValue ToScalar()
        {
            var c = new SqlContext();
            var identity = rule.GetAutoIncreKey();
            string sql = "INSERT INTO " + Db.Quote(rule.Name)
                + (items.Count == 0 ? " DEFAULT VALUES" : " (" + string.Join(", ", items.Select(i => Db.Quote(i.Column.Name))) + ") VALUES ("
                + string.Join(", ", items.Select(i => ColumnClip.Operand(c, i.Value, i.Column.DbType))) + ")")
                + (!ReferenceEquals(identity, null) ? " RETURNING " + Db.Quote(identity.Name) : "");
            if (ReferenceEquals(identity, null)) { Db.Execute(sql, c); return new ScalarValue(1); }
            object id = Db.Scalar(sql, c);
            var p = entity?.GetType().GetProperty(identity.Name);
            if (p != null && p.CanWrite) p.SetValue(entity, Db.ToProperty(id, p.PropertyType));
            return new ScalarValue(id);
        }
    }

    public class UpdateClip : ExecuteClip
    {
        readonly List<SetItem> items; readonly WhereClip where;

        public UpdateClip(RuleBase rule, List<SetItem> items, WhereClip where) { this.rule = rule; this.items = items; this.where = where; }

        public UpdateClip SkipPower() => this;

        public override int Execute()
        {
            if (items.Count == 0) return 0;
            var c = new SqlContext();
            string sql = "UPDATE " + Db.Quote(rule.Name) + " AS " + Db.Quote(rule.AliasOrName) + " SET " + SetList(c, items)
                + (where.IsEmpty ? "" : " WHERE " + where.ToSql(c));
            return Db.Execute(sql, c);
        }
    }

    public class DeleteClip : ExecuteClip
    {
        readonly WhereClip where;

        public DeleteClip(RuleBase rule, WhereClip where) { this.rule = rule; this.where = where; }

        public DeleteClip SkipPower() => this;

        public override int Execute()
        {
            var c = new SqlContext();
            return Db.Execute("DELETE FROM " + Db.Quote(rule.Name) + " AS " + Db.Quote(rule.AliasOrName) + (where.IsEmpty ? "" : " WHERE " + where.ToSql(c)), c);
        }
    }

    public static class dbo
    {
        static R Fresh<R>(R t) where R : RuleBase => (R)t.Clone();

        public static SelectClip<R> Select<R>(R t) where R : RuleBase => new SelectClip<R>(t, null);
        public static SelectClip<R> Select<R>(R t, Func<R, ColumnClip[]> columns) where R : RuleBase => new SelectClip<R>(t, columns(t));
        public static SelectClip<R> Select<R>(R t, Func<R, ColumnClip> column, params Func<R, ColumnClip>[] more) where R : RuleBase =>
            new SelectClip<R>(t, new[] { column(t) }.Concat(more.Select(m => m(t))));
        public static SelectClip<R> SelectWhere<R>(R t, Func<R, WhereClip> where) where R : RuleBase => Select(t).Where(where);
        public static SelectClip<R> From<R>(R t) where R : RuleBase => new SelectClip<R>(t, null);
        public static R As<R>(R t, string alias) where R : RuleBase { var r = Fresh(t); r.Alias = alias; return r; }

        public static T SkipPower<T>(T clip) => clip;

        public static CaseWhenClip CaseWhen(WhereClip when, ColumnClip then) => new CaseWhenClip(when, then);

        public static int Count<R>(R t, Func<R, WhereClip> where) where R : RuleBase => Select(t).Where(where).Execute();
        public static SelectClip<R> SelectCount<R>(R t, ColumnClip[] columns, WhereClip where) where R : RuleBase => Select(t).Where(where);

        // INSERT
        public static InsertClip Insert(RuleBase t, object entity) => new InsertClip(t, Mapper.Values(t, entity, false), entity);
        public static InsertClip InsertEx(RuleBase t, object entity) => Insert(t, entity);
        public static InsertClip Insert<R>(R t, object entity) where R : RuleBase => Insert((RuleBase)t, entity);
        public static InsertClip Insert<R>(R t, SetItem[] items) where R : RuleBase => new InsertClip(t, items.ToList());
        public static InsertClip Insert<R>(R t, Func<R, WhereClip> values) where R : RuleBase => new InsertClip(t, values(Fresh(t)).SetItems());
        public static InsertClip Insert<R>(R t, Func<R, R> values) where R : RuleBase => new InsertClip(t, values(Fresh(t)).PendingSets);
        public static InsertClip Insert<R>(R t, Expression<Func<R, object>> values) where R : RuleBase => new InsertClip(t, Sets(t, values));

        // UPDATE
        public static UpdateClip Update(RuleBase t, object entity)
        {
            var keys = t.GetPrimaryKeys();
            // An update with no key to filter on would write every row.
            if (keys.Length == 0) throw new InvalidOperationException(t.Name + " has no key: an entity update needs one.");
            var all = Mapper.Values(t, entity, true);
            return new UpdateClip(t, all.Where(i => !keys.Contains(i.Column)).ToList(),
                all.Where(i => keys.Contains(i.Column)).Select(i => i.Column == i.Value).Aggregate(new WhereClip(), (a, b) => a & b));
        }
        public static UpdateClip Update<R>(R t, object entity) where R : RuleBase => Update((RuleBase)t, entity);
        public static UpdateClip Update<R>(R t, object entity, Func<R, WhereClip> where) where R : RuleBase =>
            new UpdateClip(t, Mapper.Values(t, entity, false), where(t));
        public static UpdateClip Update<R>(R t, Func<R, R> set, Func<R, WhereClip> where) where R : RuleBase => new UpdateClip(t, set(Fresh(t)).PendingSets, where(t));
        public static UpdateClip Update<R>(R t, Func<R, WhereClip> set, Func<R, WhereClip> where) where R : RuleBase => new UpdateClip(t, set(Fresh(t)).SetItems(), where(t));
        public static UpdateClip Update<R>(R t, Func<R, WhereClip> set, WhereClip where) where R : RuleBase => new UpdateClip(t, set(Fresh(t)).SetItems(), where);
        public static UpdateClip Update<R>(R t, Expression<Func<R, object>> set, Func<R, WhereClip> where) where R : RuleBase => new UpdateClip(t, Sets(t, set), where(t));

        // DELETE
        public static DeleteClip Delete(RuleBase t, WhereClip where) => new DeleteClip(t, where);
        public static DeleteClip Delete<R>(R t, WhereClip where) where R : RuleBase => new DeleteClip(t, where);
        public static DeleteClip Delete<R>(R t, Func<R, WhereClip> where) where R : RuleBase => new DeleteClip(t, where(t));
        public static DeleteClip Delete<R>(R t, Func<R, R> where) where R : RuleBase => new DeleteClip(t, where(Fresh(t)).PendingWhere);

        /// <summary>
        /// SET items from a lambda: "a == v &amp; b == w", new { A = v }, new R.Entity { A = v } (only the
        /// members it assigns), or o._(col ^ v).
        /// </summary>
        static List<SetItem> Sets<R>(R t, Expression<Func<R, object>> lambda) where R : RuleBase
        {
            var fresh = Fresh(t);
            Expression body = lambda.Body is UnaryExpression && lambda.Body.NodeType == ExpressionType.Convert ? ((UnaryExpression)lambda.Body).Operand : lambda.Body;
            object result = lambda.Compile()(fresh);
            if (result is WhereClip) return ((WhereClip)result).SetItems();
            if (fresh.PendingSets.Count > 0) return fresh.PendingSets;
            IEnumerable<string> names = body is MemberInitExpression
                ? ((MemberInitExpression)body).Bindings.Select(b => b.Member.Name)
                : result.GetType().GetProperties().Select(p => p.Name);
            return names.Select(n => new SetItem(t.GetColumn(n), result.GetType().GetProperty(n).GetValue(result)))
                .Where(i => !ReferenceEquals(i.Column, null)).ToList();
        }
    }
}
