/*
 * Maps fourteen Ta* tables to MyOql rules and publishes one shared instance of each under dbr.Cls.
 * Each rule passes its table name to the TableRule base, declares a ColumnClip per column and
 * nests an Entity whose properties carry the row values. Key handling varies: TaCPUDetail and
 * TaStructuresB override Keys with an empty array, and TaView names Clsid and ViewName as its
 * keys. TaResources and TaView override Identity to false, and the other rules keep the base
 * behaviour. TaClass and TaObject add FindByIid lookups.
 */
using System;
using MyCmn;
using MyOql;

namespace MyEnt.ClsGroup
{
    public class TaCPUDetailRule : TableRule<TaCPUDetailRule, TaCPUDetailRule.Entity>
    {
        /// <summary>
        /// CPUFormID is a long, the same type as TaCPUForm.Iid; because Keys is emptied, no key
        /// column is declared for these rows.
        /// </summary>
        public ColumnClip CPUFormID, CostCode;
        public TaCPUDetailRule() : base("TaCPUDetail") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public long CPUFormID { get; set; }
            public string CostCode { get; set; }
        }
    }

    public class TaCPUFormRule : TableRule<TaCPUFormRule, TaCPUFormRule.Entity>
    {
        public ColumnClip Iid;
        public TaCPUFormRule() : base("TaCPUForm") { }

        public class Entity
        {
            public long Iid { get; set; }
        }
    }

    public class TaClassRule : TableRule<TaClassRule, TaClassRule.Entity>
    {
        /// <summary>
        /// Besides Iid, a class row holds Pid and the Constructor, RefName and RefType strings;
        /// EnableFlag is a string here, not a number.
        /// </summary>
        public ColumnClip ClassName, ClassType, Constructor, Description, EnableFlag, Iid, Pid, RefName, RefType;
        public TaClassRule() : base("TaClass") { }
        /// <summary>
        /// Shadowing: this.Iid names the column field and the parameter Iid is the value passed to
        /// FindBy, for example FindByIid(3) for the row whose Iid is 3.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public string ClassName { get; set; }
            public string ClassType { get; set; }
            public string Constructor { get; set; }
            public string Description { get; set; }
            public string EnableFlag { get; set; }
            public long Iid { get; set; }
            public long Pid { get; set; }
            public string RefName { get; set; }
            public string RefType { get; set; }
        }
    }

    public class TaComponentsBRule : TableRule<TaComponentsBRule, TaComponentsBRule.Entity>
    {
        /// <summary>
        /// Attribute1 to Attribute3 are strings while Attribute4 is a long, as the Entity below
        /// shows; conditions must compare each with a value of the matching kind.
        /// </summary>
        public ColumnClip Attribute1, Attribute2, Attribute3, Attribute4, BillSequenceId, ComponentItemId, ComponentQuantity, CreatedBy, CreationDatetime, Iid, LastUpdatetimeDatetime, LastUpdatetimedBy, OperationSeqNum;
        public TaComponentsBRule() : base("TaComponentsB") { }

        public class Entity
        {
            public string Attribute1 { get; set; }
            public string Attribute2 { get; set; }
            public string Attribute3 { get; set; }
            public long Attribute4 { get; set; }
            public long BillSequenceId { get; set; }
            public long ComponentItemId { get; set; }
            /// <summary>
            /// ComponentQuantity is a long, so quantities here are whole numbers.
            /// </summary>
            public long ComponentQuantity { get; set; }
            public long CreatedBy { get; set; }
            public DateTime CreationDatetime { get; set; }
            public long Iid { get; set; }
            public DateTime LastUpdatetimeDatetime { get; set; }
            public long LastUpdatetimedBy { get; set; }
            /// <summary>
            /// OperationSeqNum is the only nullable property of this entity, so a component row may
            /// lack it; TaOperationSequences.Entity.OperationSeqNum, by contrast, is a non-nullable
            /// long.
            /// </summary>
            public long? OperationSeqNum { get; set; }
        }
    }

    public class TaFixAssetRule : TableRule<TaFixAssetRule, TaFixAssetRule.Entity>
    {
        public ColumnClip Category, Code, DeptID, Iid, Name, ParentID, UserID;
        public TaFixAssetRule() : base("TaFixAsset") { }

        public class Entity
        {
            public string Category { get; set; }
            public string Code { get; set; }
            public long DeptID { get; set; }
            public long Iid { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// ParentID is a string although DeptID and UserID are longs.
            /// </summary>
            public string ParentID { get; set; }
            public long UserID { get; set; }
        }
    }

    public class TaFixAssetResourcesRule : TableRule<TaFixAssetResourcesRule, TaFixAssetResourcesRule.Entity>
    {
        public ColumnClip FaId, Iid, ResourceId;
        public TaFixAssetResourcesRule() : base("TaFixAssetResources") { }

        public class Entity
        {
            public long FaId { get; set; }
            public long Iid { get; set; }
            /// <summary>
            /// ResourceId is a string, the same type as TaResources.Entity.Iid, rather than the
            /// long used for the other ids in this rule.
            /// </summary>
            public string ResourceId { get; set; }
        }
    }

    public class TaObjectRule : TableRule<TaObjectRule, TaObjectRule.Entity>
    {
        public ColumnClip BusinessID, BusinessType, Clsid, Content, Iid, ObjectName, Pid;
        public TaObjectRule() : base("TaObject") { }
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public long BusinessID { get; set; }
            public string BusinessType { get; set; }
            public long Clsid { get; set; }
            public string Content { get; set; }
            public long Iid { get; set; }
            public string ObjectName { get; set; }
            public long Pid { get; set; }
        }
    }

    public class TaOperationResourcesRule : TableRule<TaOperationResourcesRule, TaOperationResourcesRule.Entity>
    {
        public ColumnClip Iid, OperationSequenceId, ResourceId;
        public TaOperationResourcesRule() : base("TaOperationResources") { }

        public class Entity
        {
            public long Iid { get; set; }
            public long OperationSequenceId { get; set; }
            /// <summary>
            /// OperationSequenceId is a long like TaOperationSequences.Iid, while ResourceId is
            /// again a string.
            /// </summary>
            public string ResourceId { get; set; }
        }
    }

    public class TaOperationSequencesRule : TableRule<TaOperationSequencesRule, TaOperationSequencesRule.Entity>
    {
        public ColumnClip CreatedBy, CreationDate, DepartmentId, Iid, LastUpdateDate, LastUpdatedBy, OperationDescription, OperationSeqNum, RoutingSequenceId;
        public TaOperationSequencesRule() : base("TaOperationSequences") { }

        public class Entity
        {
            public long CreatedBy { get; set; }
            public DateTime CreationDate { get; set; }
            public long DepartmentId { get; set; }
            public long Iid { get; set; }
            public DateTime LastUpdateDate { get; set; }
            public long LastUpdatedBy { get; set; }
            public string OperationDescription { get; set; }
            public long OperationSeqNum { get; set; }
            public long RoutingSequenceId { get; set; }
        }
    }

    public class TaOperationalRoutingsRule : TableRule<TaOperationalRoutingsRule, TaOperationalRoutingsRule.Entity>
    {
        public ColumnClip AlternateRoutingDesignator, AssemblyItemId, Iid;
        public TaOperationalRoutingsRule() : base("TaOperationalRoutings") { }

        public class Entity
        {
            public string AlternateRoutingDesignator { get; set; }
            public long AssemblyItemId { get; set; }
            public long Iid { get; set; }
        }
    }

    public class TaResourcesRule : TableRule<TaResourcesRule, TaResourcesRule.Entity>
    {
        public ColumnClip Description, Iid, ResourceCode, ResourceType;
        public TaResourcesRule() : base("TaResources") { }
        /// <summary>
        /// Identity is overridden to false for this rule.
        /// </summary>
        protected override bool Identity => false;

        public class Entity
        {
            public string Description { get; set; }
            /// <summary>
            /// Iid is a string here, unlike the long Iid of the other rules in this file.
            /// </summary>
            public string Iid { get; set; }
            public string ResourceCode { get; set; }
            public string ResourceType { get; set; }
        }
    }

    public class TaStructuresBRule : TableRule<TaStructuresBRule, TaStructuresBRule.Entity>
    {
        /// <summary>
        /// There is no Iid column, and because Keys is emptied this rule declares no key at all.
        /// </summary>
        public ColumnClip AlternateBomDesignator, AssemblyItemId, BillSequenceId, CreatedBy, CreationDatetime, OrganizationId;
        public TaStructuresBRule() : base("TaStructuresB") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string AlternateBomDesignator { get; set; }
            public long AssemblyItemId { get; set; }
            public long BillSequenceId { get; set; }
            public long CreatedBy { get; set; }
            public DateTime CreationDatetime { get; set; }
            public long OrganizationId { get; set; }
        }
    }

    public class TaSystemItemsBRule : TableRule<TaSystemItemsBRule, TaSystemItemsBRule.Entity>
    {
        public ColumnClip Attribute1, Attribute21, Description, Iid, ItemCatalogGroupId, OrganizationId, Segment1;
        public TaSystemItemsBRule() : base("TaSystemItemsB") { }

        public class Entity
        {
            public string Attribute1 { get; set; }
            /// <summary>
            /// Attribute21 is a long while Attribute1 is a string.
            /// </summary>
            public long Attribute21 { get; set; }
            public string Description { get; set; }
            public long Iid { get; set; }
            public long ItemCatalogGroupId { get; set; }
            public long OrganizationId { get; set; }
            public string Segment1 { get; set; }
        }
    }

    public class TaViewRule : TableRule<TaViewRule, TaViewRule.Entity>
    {
        public ColumnClip Clsid, Content, IsDefault, ViewName;
        public TaViewRule() : base("TaView") { }
        /// <summary>
        /// The key is the pair Clsid and ViewName; this is the only rule in this file that names
        /// its key columns explicitly.
        /// </summary>
        protected override string[] Keys => new string[] { "Clsid", "ViewName" };
        /// <summary>
        /// Identity is off as well; the entity has no Iid, so the two key columns are its only
        /// identifying values.
        /// </summary>
        protected override bool Identity => false;

        public class Entity
        {
            public long Clsid { get; set; }
            public string Content { get; set; }
            public int IsDefault { get; set; }
            public string ViewName { get; set; }
        }
    }
}

namespace MyEnt
{
    public static partial class dbr
    {
        public static partial class Cls
        {
            /// <summary>
            /// Static readonly instances shared by all callers, created once when dbr.Cls is first
            /// initialised.
            /// </summary>
            public static readonly ClsGroup.TaCPUDetailRule TaCPUDetail = new ClsGroup.TaCPUDetailRule();
            public static readonly ClsGroup.TaCPUFormRule TaCPUForm = new ClsGroup.TaCPUFormRule();
            public static readonly ClsGroup.TaClassRule TaClass = new ClsGroup.TaClassRule();
            public static readonly ClsGroup.TaComponentsBRule TaComponentsB = new ClsGroup.TaComponentsBRule();
            public static readonly ClsGroup.TaFixAssetRule TaFixAsset = new ClsGroup.TaFixAssetRule();
            public static readonly ClsGroup.TaFixAssetResourcesRule TaFixAssetResources = new ClsGroup.TaFixAssetResourcesRule();
            public static readonly ClsGroup.TaObjectRule TaObject = new ClsGroup.TaObjectRule();
            public static readonly ClsGroup.TaOperationResourcesRule TaOperationResources = new ClsGroup.TaOperationResourcesRule();
            public static readonly ClsGroup.TaOperationSequencesRule TaOperationSequences = new ClsGroup.TaOperationSequencesRule();
            public static readonly ClsGroup.TaOperationalRoutingsRule TaOperationalRoutings = new ClsGroup.TaOperationalRoutingsRule();
            public static readonly ClsGroup.TaResourcesRule TaResources = new ClsGroup.TaResourcesRule();
            public static readonly ClsGroup.TaStructuresBRule TaStructuresB = new ClsGroup.TaStructuresBRule();
            public static readonly ClsGroup.TaSystemItemsBRule TaSystemItemsB = new ClsGroup.TaSystemItemsBRule();
            public static readonly ClsGroup.TaViewRule TaView = new ClsGroup.TaViewRule();
        }
    }
}
