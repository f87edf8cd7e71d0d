// Stand-in for the maker's ORM MyOql, written from its callers in src/: table rules (one object per
// table or view, its columns as ColumnClip fields) and their entities.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using MyCmn;

namespace MyOql
{
    public interface ITableRule { }

    public enum ReConfigEnum { None = 0, NotLicence = 1 }

    public class RuleRuntimeConfig : ICloneable
    {
        public object Clone() => MemberwiseClone();
    }

    /// <summary>
    /// Switches configuration for a block. Row-level power (licence) filtering is not rebuilt, so
    /// the scope changes nothing.
    /// </summary>
    public class MyOqlConfigScope : IDisposable
    {
        public MyOqlConfigScope(ReConfigEnum config) { }
        public void Dispose() { }
    }

    public abstract class RuleBase : ICloneable
    {
        public string Name { get; set; }
        public RuleRuntimeConfig _Config_ { get; set; }
        public ReConfigEnum ReConfig { get; set; }
        /// <summary>The alias the table is written with in a query, null for its name.</summary>
        public string Alias { get; set; }
        internal List<SetItem> PendingSets = new List<SetItem>();
        internal WhereClip PendingWhere = new WhereClip();

        protected RuleBase(string name) { Name = name; }

        public string AliasOrName => Alias ?? Name;

        /// <summary>True for the one-row table Dual, which adds no columns to a query.</summary>
        public virtual bool IsDual => false;

        public abstract ColumnClip[] GetColumns();
        public abstract ColumnClip[] GetPrimaryKeys();
        public abstract ColumnClip[] GetComputeKeys();
        public abstract ColumnClip GetAutoIncreKey();
        public abstract ColumnClip GetUniqueKey();
        public abstract string GetDbName();
        public abstract object Clone();

        /// <summary>The FROM source: the table, or a query standing for it.</summary>
        public virtual string FromSql(SqlContext c) => Db.Quote(Name) + " AS " + Db.Quote(AliasOrName);

        /// <summary>COUNT(*) as an int.</summary>
        public ColumnClip Count() => ColumnClip.Expr("Count", DbType.Int32, c => "CAST(COUNT(*) AS integer)", true);

        public ColumnClip GetColumn(string name) => GetColumns().FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Makes an entity from a row; invoked with SET items inside an Update it sets them.</summary>
    public delegate TEntity EntityMaker<TEntity>(params SetItem[] sets);

    /// <summary>
    /// Base of the generated table rules: the public ColumnClip fields of the rule are its columns,
    /// typed by the entity's properties of the same names. The key is Iid unless the rule says otherwise.
    /// </summary>
    public abstract class TableRule<TRule, TEntity> : RuleBase, ITableRule
        where TRule : TableRule<TRule, TEntity>, new()
        where TEntity : class, new()
    {
        static readonly FieldInfo[] columnFields = typeof(TRule).GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => f.FieldType == typeof(ColumnClip)).ToArray();
        ColumnClip[] columns;

        protected TableRule(string name) : base(name)
        {
            columns = columnFields.Select(f =>
            {
                var p = typeof(TEntity).GetProperty(f.Name);
                var c = new ColumnClip(this, f.Name, p == null ? DbType.String : Db.TypeOf(p.PropertyType));
                f.SetValue(this, c);
                return c;
            }).ToArray();
        }

        /// <summary>Names of the key columns; the first is the identity when Identity is true.</summary>
        protected virtual string[] Keys => new[] { "Iid" };
        protected virtual bool Identity => true;

        public override ColumnClip[] GetColumns() => columns;
        public override ColumnClip[] GetPrimaryKeys() => Keys.Select(GetColumn).Where(c => !ReferenceEquals(c, null)).ToArray();
        public override ColumnClip[] GetComputeKeys() => new ColumnClip[0];
        public override ColumnClip GetAutoIncreKey() => Identity ? GetPrimaryKeys().FirstOrDefault() : null;
        public override ColumnClip GetUniqueKey() => null;
        public override string GetDbName() => "RuntimeC";

        public override object Clone()
        {
            var r = new TRule();
            if (_Config_ != null) r._Config_ = _Config_.Clone() as RuleRuntimeConfig;
            r.Name = Name; r.ReConfig = ReConfig; r.Alias = Alias;
            return r;
        }

        internal TRule Fresh() => (TRule)Clone();

        public TRule As(string alias) { var r = Fresh(); r.Alias = alias; return r; }

        public EntityMaker<TEntity> _ => sets => { PendingSets.AddRange(sets); return null; };

        // Fluent SET and WHERE lists: each call adds to this rule object, which a query makes fresh.
        public TRule Set(ColumnClip column, object value) { PendingSets.Add(new SetItem(column, value)); return (TRule)this; }
        public TRule Y(bool apply, TRule added) { if (!apply && PendingSets.Count > 0) PendingSets.RemoveAt(PendingSets.Count - 1); return (TRule)this; }
        public TRule Cond(bool apply, TRule added) => Y(apply, added);
        public TRule Cond(bool apply, WhereClip where) { if (apply) PendingWhere &= where; return (TRule)this; }
        public WhereClip Cond(WhereClip where) => where;

        public TEntity NewEntity() => new TEntity();

        public SelectClip<TRule> Select() => dbo.Select((TRule)this);
        public SelectClip<TRule> Select(Func<TRule, ColumnClip[]> columns) => dbo.Select((TRule)this, columns);
        public SelectClip<TRule> Select(Func<TRule, ColumnClip> column) => dbo.Select((TRule)this, column);
        public SelectClip<TRule> SelectWhere(Func<TRule, WhereClip> where) => dbo.SelectWhere((TRule)this, where);

        protected TEntity FindBy(ColumnClip column, object value) => dbo.SkipPower(dbo.Select((TRule)this).Where(column == value)).ToEntity<TEntity>();

        public int DeleteByIid(object id) => dbo.Delete((TRule)this, GetPrimaryKeys()[0] == id).Execute();
        public bool Exists(WhereClip where) => dbo.Select((TRule)this, o => o.Count()).Where(where).ToScalar().AsInt() > 0;
        public int ComCount(Func<TRule, WhereClip> where) => dbo.Count((TRule)this, where);
        public int Update(TEntity entity) => dbo.Update((TRule)this, entity).Execute();
        public UpdateClip Update(Expression<Func<TRule, object>> set, Func<TRule, WhereClip> where) => dbo.Update((TRule)this, set, where);
        /// <summary>Sets the members of an object (new { A = v }) on the rows matching the condition.</summary>
        public int Update(WhereClip where, object set) =>
            new UpdateClip(this, set.GetType().GetProperties().Select(p => new SetItem(GetColumn(p.Name), p.GetValue(set))).Where(i => !ReferenceEquals(i.Column, null)).ToList(), where).Execute();
        /// <summary>Inserts the entity when its key is unset (0), else updates its row; the operator and options are not used.</summary>
        public int Save(TEntity entity, int procUser = 0, object options = null)
        {
            var key = GetPrimaryKeys().FirstOrDefault();
            var value = ReferenceEquals(key, null) ? null : typeof(TEntity).GetProperty(key.Name)?.GetValue(entity);
            return value == null || Convert.ToInt64(value) == 0 ? dbo.Insert(this, entity).Execute() : Update(entity);
        }

        /// <summary>Maps a row or another object onto a new entity by property name.</summary>
        public static TEntity ToEntity(IDictionary<string, object> row) => (TEntity)Mapper.Map(row, typeof(TEntity));
    }

    public static class Mapper
    {
        public static object Map(IDictionary<string, object> row, Type type)
        {
            if (row == null) return null;
            var e = Activator.CreateInstance(type);
            foreach (var kv in row)
            {
                // The exact name first: an entity may hold two columns that differ only in case (BuID, Buid).
                var p = type.GetProperty(kv.Key, BindingFlags.Public | BindingFlags.Instance) ?? type.GetProperty(kv.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (p != null && p.CanWrite) p.SetValue(e, Db.ToProperty(kv.Value, p.PropertyType));
            }
            return e;
        }

        /// <summary>The entity's values of the rule's columns, by property name.</summary>
        public static List<SetItem> Values(RuleBase rule, object entity, bool withIdentity)
        {
            var identity = rule.GetAutoIncreKey();
            var items = new List<SetItem>();
            foreach (var col in rule.GetColumns())
            {
                var p = entity.GetType().GetProperty(col.Name);
                if (p == null || (!withIdentity && !ReferenceEquals(identity, null) && col.Name == identity.Name)) continue;
                items.Add(new SetItem(col, p.GetValue(entity)));
            }
            return items;
        }
    }
}

namespace MyCmn
{
    public static class EntityExtension
    {
        public static void SetPropertyValue(this object entity, string name, object value)
        {
            var p = entity.GetType().GetProperty(name);
            p.SetValue(entity, MyOql.Db.ToProperty(value, p.PropertyType));
        }
    }
}
