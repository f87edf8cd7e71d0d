/*
 * Describes finance tables to MyOql, one TableRule subclass per table: the constructor passes the
 * table name, the ColumnClip fields name the columns, and the nested Entity carries a same-named
 * property for each of them. TkFKSPType, TkProviderBank and TkProviderType swap the base key list
 * for an empty one, while TkCurrency, TkDeptCost, TkHTType, TkProject and TkProvider keep what
 * TableRule supplies. dbr.Fin exposes one static readonly instance of each rule, and only
 * TkProject adds a lookup helper of its own.
 */
using System;
using MyCmn;
using MyOql;

namespace MyEnt.FinGroup
{
    public class TkCurrencyRule : TableRule<TkCurrencyRule, TkCurrencyRule.Entity>
    {
        /// <summary>
        /// Field names match the Entity properties one for one; the fields stand for columns when
        /// building queries, while the properties hold one row's values.
        /// </summary>
        public ColumnClip CurrencyCode, CurrencyName, IfSys, Iid, Rate;
        public TkCurrencyRule() : base("TkCurrency") { }

        public class Entity
        {
            public string CurrencyCode { get; set; }
            public string CurrencyName { get; set; }
            public int IfSys { get; set; }
            public long Iid { get; set; }
            /// <summary>
            /// Rate is decimal, so a rate such as 0.1 is held exactly instead of being rounded to
            /// the nearest binary floating-point value.
            /// </summary>
            public decimal Rate { get; set; }
        }
    }

    public class TkDeptCostRule : TableRule<TkDeptCostRule, TkDeptCostRule.Entity>
    {
        /// <summary>
        /// IfEndCost and IsClose come through as int flags rather than bool, so code testing them
        /// compares numbers.
        /// </summary>
        public ColumnClip Buguid, CostCode, CostName, CostShortName, IfEndCost, Iid, IsClose, ParentCode, Remarks;
        public TkDeptCostRule() : base("TkDeptCost") { }

        public class Entity
        {
            public long Buguid { get; set; }
            public string CostCode { get; set; }
            public string CostName { get; set; }
            public string CostShortName { get; set; }
            public int IfEndCost { get; set; }
            public long Iid { get; set; }
            public int IsClose { get; set; }
            public string ParentCode { get; set; }
            public string Remarks { get; set; }
        }
    }

    public class TkFKSPTypeRule : TableRule<TkFKSPTypeRule, TkFKSPTypeRule.Entity>
    {
        public ColumnClip Buid, FKSPClass, IsExpiry, ProcessID;
        public TkFKSPTypeRule() : base("TkFKSPType") { }
        /// <summary>
        /// The empty key list overrides the base, so this rule names no key column, and its entity
        /// has no Iid either.
        /// </summary>
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public long Buid { get; set; }
            public string FKSPClass { get; set; }
            public int IsExpiry { get; set; }
            public long ProcessID { get; set; }
        }
    }

    public class TkHTTypeRule : TableRule<TkHTTypeRule, TkHTTypeRule.Entity>
    {
        public ColumnClip Buid, HtTypeCode, HtTypeShortName, IfEnd, Iid, ParentCode;
        public TkHTTypeRule() : base("TkHTType") { }

        public class Entity
        {
            public long Buid { get; set; }
            public string HtTypeCode { get; set; }
            public string HtTypeShortName { get; set; }
            public int IfEnd { get; set; }
            public long Iid { get; set; }
            public string ParentCode { get; set; }
        }
    }

    public class TkProjectRule : TableRule<TkProjectRule, TkProjectRule.Entity>
    {
        public ColumnClip Bank, BankAccount, Buid, CompName, ContactPhone, IfEnd, Iid, Level, OuName, ParentCode, ProjAddress, ProjCode, ProjName, ProjShortName, ProjStatus, RegAddress, RegTel, TaxpayerNo;
        public TkProjectRule() : base("TkProject") { }
        /// <summary>
        /// this.Iid is the ColumnClip field and the bare Iid is the long parameter that shadows it;
        /// without "this." both arguments would be the number. Entity.Iid below is int, so an
        /// entity's id widens to long when passed here, e.g. 7 becomes 7L.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public string Bank { get; set; }
            public string BankAccount { get; set; }
            /// <summary>
            /// Buid and Iid are int in this entity, whereas the other rules here that have a Buid
            /// or Iid type them as long.
            /// </summary>
            public int Buid { get; set; }
            public string CompName { get; set; }
            public string ContactPhone { get; set; }
            public int IfEnd { get; set; }
            public int Iid { get; set; }
            public int Level { get; set; }
            public string OuName { get; set; }
            public string ParentCode { get; set; }
            public string ProjAddress { get; set; }
            public string ProjCode { get; set; }
            public string ProjName { get; set; }
            public string ProjShortName { get; set; }
            public string ProjStatus { get; set; }
            public string RegAddress { get; set; }
            public string RegTel { get; set; }
            public string TaxpayerNo { get; set; }
        }
    }

    public class TkProviderRule : TableRule<TkProviderRule, TkProviderRule.Entity>
    {
        public ColumnClip Iid, IsJfProvider, ProviderCode, ProviderName;
        public TkProviderRule() : base("TkProvider") { }

        public class Entity
        {
            public long Iid { get; set; }
            public int IsJfProvider { get; set; }
            public string ProviderCode { get; set; }
            public string ProviderName { get; set; }
        }
    }

    public class TkProviderBankRule : TableRule<TkProviderBankRule, TkProviderBankRule.Entity>
    {
        public ColumnClip BankAccounts, BankName, ProviderID;
        public TkProviderBankRule() : base("TkProviderBank") { }
        /// <summary>
        /// With an empty key list and no Iid, nothing in this rule identifies a single bank row.
        /// </summary>
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string BankAccounts { get; set; }
            public string BankName { get; set; }
            /// <summary>
            /// ProviderID is long, the same type as TkProvider.Entity.Iid, so the two compare
            /// without conversion.
            /// </summary>
            public long ProviderID { get; set; }
        }
    }

    public class TkProviderTypeRule : TableRule<TkProviderTypeRule, TkProviderTypeRule.Entity>
    {
        public ColumnClip Buid, ParentCode, ProviderTypeCode, ProviderTypeName;
        public TkProviderTypeRule() : base("TkProviderType") { }
        /// <summary>
        /// Declares no key column; ParentCode and ProviderTypeCode are plain strings, and the rule
        /// checks no link between them.
        /// </summary>
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public long Buid { get; set; }
            public string ParentCode { get; set; }
            public string ProviderTypeCode { get; set; }
            public string ProviderTypeName { get; set; }
        }
    }
}

namespace MyEnt
{
    public static partial class dbr
    {
        public static partial class Fin
        {
            /// <summary>
            /// These instances are built during dbr.Fin's static initialization, before first
            /// access, and every caller shares them; readonly fixes only the reference, not the
            /// state inside a rule.
            /// </summary>
            public static readonly FinGroup.TkCurrencyRule TkCurrency = new FinGroup.TkCurrencyRule();
            public static readonly FinGroup.TkDeptCostRule TkDeptCost = new FinGroup.TkDeptCostRule();
            public static readonly FinGroup.TkFKSPTypeRule TkFKSPType = new FinGroup.TkFKSPTypeRule();
            public static readonly FinGroup.TkHTTypeRule TkHTType = new FinGroup.TkHTTypeRule();
            public static readonly FinGroup.TkProjectRule TkProject = new FinGroup.TkProjectRule();
            public static readonly FinGroup.TkProviderRule TkProvider = new FinGroup.TkProviderRule();
            public static readonly FinGroup.TkProviderBankRule TkProviderBank = new FinGroup.TkProviderBankRule();
            public static readonly FinGroup.TkProviderTypeRule TkProviderType = new FinGroup.TkProviderTypeRule();
        }
    }
}
