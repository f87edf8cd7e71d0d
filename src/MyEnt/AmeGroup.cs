/*
 * Maps the Tame* tables to MyOql rules and publishes one shared instance of each under dbr.Ame.
 * Each rule class passes its table name to the TableRule base constructor. It declares one
 * ColumnClip field per column for building conditions, and it nests an Entity class whose
 * properties, named like those fields, carry row values. Four rules override Keys with an empty
 * array, and two add a FindByIid helper that hands a column and a value to the base FindBy.
 * Callers reach the tables through the dbr.Ame fields at the end and do not construct rules
 * themselves.
 */
using System;
using MyCmn;
using MyOql;

namespace MyEnt.AmeGroup
{
    /// <summary>
    /// The generic arguments are the rule itself and its nested Entity, and the table name is the
    /// only constructor argument; every rule in this file has that shape.
    /// </summary>
    public class TameAirConditioningTypeRule : TableRule<TameAirConditioningTypeRule, TameAirConditioningTypeRule.Entity>
    {
        /// <summary>
        /// The field names match the Entity property names (CardId, Model), so a column and the
        /// value for it go by the same name.
        /// </summary>
        public ColumnClip CardId, Model;
        public TameAirConditioningTypeRule() : base("TameAirConditioningType") { }
        /// <summary>
        /// Overrides Keys with an empty array, so this rule lists no key column, unlike the rules
        /// here that keep the base Keys.
        /// </summary>
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public long CardId { get; set; }
            public string Model { get; set; }
        }
    }

    public class TameFixAssetRule : TableRule<TameFixAssetRule, TameFixAssetRule.Entity>
    {
        /// <summary>
        /// Overrides neither Keys nor Identity, so both keep the base behaviour; FixAssertId is
        /// spelled as it stands and must be used that way in conditions.
        /// </summary>
        public ColumnClip AmeOperSeqId, FixAssertId, Iid, Name, ResourceType;
        public TameFixAssetRule() : base("TameFixAsset") { }

        public class Entity
        {
            public long AmeOperSeqId { get; set; }
            public int FixAssertId { get; set; }
            public long Iid { get; set; }
            public string Name { get; set; }
            public int ResourceType { get; set; }
        }
    }

    public class TameManuFixAssetRule : TableRule<TameManuFixAssetRule, TameManuFixAssetRule.Entity>
    {
        public ColumnClip FixAssetId, ManuId, ResourceType;
        public TameManuFixAssetRule() : base("TameManuFixAsset") { }
        /// <summary>
        /// Another rule with empty Keys: rows made of FixAssetId, ManuId and ResourceType declare
        /// no key column.
        /// </summary>
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public long FixAssetId { get; set; }
            public long ManuId { get; set; }
            public int ResourceType { get; set; }
        }
    }

    public class TameManufactureRule : TableRule<TameManufactureRule, TameManufactureRule.Entity>
    {
        public ColumnClip CommitDate, CreateBy, Iid, ManuType, PlanDetailId, StepId, TGroup, ToStepId;
        public TameManufactureRule() : base("TameManufacture") { }
        /// <summary>
        /// The parameter Iid shadows the column field, so this.Iid is the ColumnClip and the bare
        /// Iid is the value. For example, FindByIid(42) passes the Iid column and 42 to FindBy.
        /// Renaming either one would break that split.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            /// <summary>
            /// CommitDate is a non-nullable DateTime, so an entity built without a value holds
            /// DateTime.MinValue rather than null.
            /// </summary>
            public DateTime CommitDate { get; set; }
            public long CreateBy { get; set; }
            public long Iid { get; set; }
            public string ManuType { get; set; }
            public long PlanDetailId { get; set; }
            public long StepId { get; set; }
            public long TGroup { get; set; }
            public long ToStepId { get; set; }
        }
    }

    public class TameMesPlanRule : TableRule<TameMesPlanRule, TameMesPlanRule.Entity>
    {
        public ColumnClip CreateDate, Iid, Name, TGroup;
        public TameMesPlanRule() : base("TameMesPlan") { }

        public class Entity
        {
            public DateTime CreateDate { get; set; }
            public long Iid { get; set; }
            public string Name { get; set; }
            public long TGroup { get; set; }
        }
    }

    public class TameOperationSequenceRule : TableRule<TameOperationSequenceRule, TameOperationSequenceRule.Entity>
    {
        public ColumnClip Iid, OperSeqId, OperationDescription, OperationSeqNum, PlanDetailId;
        public TameOperationSequenceRule() : base("TameOperationSequence") { }

        public class Entity
        {
            public long Iid { get; set; }
            public long OperSeqId { get; set; }
            public string OperationDescription { get; set; }
            public long OperationSeqNum { get; set; }
            public long PlanDetailId { get; set; }
        }
    }

    public class TamePlanRule : TableRule<TamePlanRule, TamePlanRule.Entity>
    {
        public ColumnClip Iid, Name, StartDate;
        public TamePlanRule() : base("TamePlan") { }
        /// <summary>
        /// Same lookup pattern as TameManufactureRule.FindByIid; the parameter is a long while
        /// Entity.Iid below is an int, so any int id passes in without a cast.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public int Iid { get; set; }
            public string Name { get; set; }
            public DateTime StartDate { get; set; }
        }
    }

    public class TamePlanDetailRule : TableRule<TamePlanDetailRule, TamePlanDetailRule.Entity>
    {
        public ColumnClip Iid, LineNumber, PlanId, ProductionTime;
        public TamePlanDetailRule() : base("TamePlanDetail") { }

        public class Entity
        {
            public long Iid { get; set; }
            public string LineNumber { get; set; }
            public int PlanId { get; set; }
            public DateTime ProductionTime { get; set; }
        }
    }

    public class TamePlanRelationRule : TableRule<TamePlanRelationRule, TamePlanRelationRule.Entity>
    {
        public ColumnClip SourceId, Target;
        public TamePlanRelationRule() : base("TamePlanRelation") { }
        /// <summary>
        /// Empty Keys again; SourceId is an int while Target is a long, so the two sides of a row
        /// differ in width.
        /// </summary>
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public int SourceId { get; set; }
            public long Target { get; set; }
        }
    }

    public class TameProcessCardRule : TableRule<TameProcessCardRule, TameProcessCardRule.Entity>
    {
        public ColumnClip Iid;
        public TameProcessCardRule() : base("TameProcessCard") { }

        public class Entity
        {
            public long Iid { get; set; }
        }
    }
}

namespace MyEnt
{
    public static partial class dbr
    {
        public static partial class Ame
        {
            /// <summary>
            /// Static readonly: each rule is built once when dbr.Ame is first initialised, every
            /// caller shares that instance, and the reference cannot be replaced.
            /// </summary>
            public static readonly AmeGroup.TameAirConditioningTypeRule TameAirConditioningType = new AmeGroup.TameAirConditioningTypeRule();
            public static readonly AmeGroup.TameFixAssetRule TameFixAsset = new AmeGroup.TameFixAssetRule();
            public static readonly AmeGroup.TameManuFixAssetRule TameManuFixAsset = new AmeGroup.TameManuFixAssetRule();
            public static readonly AmeGroup.TameManufactureRule TameManufacture = new AmeGroup.TameManufactureRule();
            public static readonly AmeGroup.TameMesPlanRule TameMesPlan = new AmeGroup.TameMesPlanRule();
            public static readonly AmeGroup.TameOperationSequenceRule TameOperationSequence = new AmeGroup.TameOperationSequenceRule();
            public static readonly AmeGroup.TamePlanRule TamePlan = new AmeGroup.TamePlanRule();
            public static readonly AmeGroup.TamePlanDetailRule TamePlanDetail = new AmeGroup.TamePlanDetailRule();
            public static readonly AmeGroup.TamePlanRelationRule TamePlanRelation = new AmeGroup.TamePlanRelationRule();
            public static readonly AmeGroup.TameProcessCardRule TameProcessCard = new AmeGroup.TameProcessCardRule();
        }
    }
}
