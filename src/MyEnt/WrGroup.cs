/*
 * Describes the Twr tables for the MyOql layer. Each rule class derives from TableRule with itself
 * and its nested Entity as type arguments, and passes its table name to the base constructor. It
 * exposes one ColumnClip field per column and nests an Entity whose properties carry the same
 * names, which ToEntity can fill from a query. The dbr.Wr partial class at the end holds one
 * shared static instance of each rule, and queries such as GetTwrDefStep pass that instance to
 * dbo. Rules whose table has an Iid column keep the inherited key list, and every rule without one
 * overrides Keys with an empty array.
 */
using System;
using MyCmn;
using MyOql;

namespace MyEnt.WrGroup
{
    /// <summary>
    /// Rule for TwrBusiness: it declares no FindByIid helper, so lookups on it are built with dbo
    /// queries against dbr.Wr.TwrBusiness, like the one in TwrInstStepExtend.
    /// </summary>
    public class TwrBusinessRule : TableRule<TwrBusinessRule, TwrBusinessRule.Entity>
    {
        /// <summary>
        /// Column handles, named one for one after the Entity properties below. The same pairing
        /// holds in every rule in this file, so a column added to a table needs both a field here
        /// and a property in its Entity.
        /// </summary>
        public ColumnClip BusinessCate, BusinessGUID, BusinessId, Iid, OuId, Type;
        /// <summary>
        /// The string given to the base constructor is the table name this rule stands for. The
        /// same pattern repeats for every rule below.
        /// </summary>
        public TwrBusinessRule() : base("TwrBusiness") { }

        /// <summary>
        /// Row shape of TwrBusiness: BusinessId and Iid are long, OuId is int, and BusinessGUID is
        /// kept as a string rather than a Guid.
        /// </summary>
        public class Entity
        {
            public string BusinessCate { get; set; }
            public string BusinessGUID { get; set; }
            public long BusinessId { get; set; }
            public long Iid { get; set; }
            public int OuId { get; set; }
            public string Type { get; set; }
        }
    }

    /// <summary>
    /// Rule for TwrContact: thirteen columns, with dates as non-nullable DateTime, and IsEnabled
    /// and Status as int.
    /// </summary>
    public class TwrContactRule : TableRule<TwrContactRule, TwrContactRule.Entity>
    {
        public ColumnClip Advice, BUId, Content, CreatedDate, Creator, DefId, Iid, IsEnabled, ModifiedDate, Modifier, Status, Subject, Type;
        public TwrContactRule() : base("TwrContact") { }
        /// <summary>
        /// The parameter shares its name with the Iid column field, so this.Iid is what selects the
        /// column while the bare Iid is the value sought. Dropping the this. would hand the long to
        /// FindBy in place of the column.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public string Advice { get; set; }
            public long BUId { get; set; }
            public string Content { get; set; }
            public DateTime CreatedDate { get; set; }
            public long Creator { get; set; }
            public long DefId { get; set; }
            public long Iid { get; set; }
            public int IsEnabled { get; set; }
            public DateTime ModifiedDate { get; set; }
            public long Modifier { get; set; }
            public int Status { get; set; }
            public string Subject { get; set; }
            public string Type { get; set; }
        }
    }

    /// <summary>
    /// Lookup table of int Code and Name pairs with no Iid column.
    /// </summary>
    public class TwrContactStatusRule : TableRule<TwrContactStatusRule, TwrContactStatusRule.Entity>
    {
        public ColumnClip Code, Name;
        public TwrContactStatusRule() : base("TwrContactStatus") { }
        /// <summary>
        /// Declares an empty key list in place of the inherited one. Every rule in this file whose
        /// table lacks an Iid column does the same, and none of them declares FindByIid.
        /// </summary>
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public int Code { get; set; }
            public string Name { get; set; }
        }
    }

    /// <summary>
    /// Rule for TwrDef: ClsId is long and Version is a string.
    /// </summary>
    public class TwrDefRule : TableRule<TwrDefRule, TwrDefRule.Entity>
    {
        public ColumnClip ClsId, Iid, Name, Version;
        public TwrDefRule() : base("TwrDef") { }

        public class Entity
        {
            public long ClsId { get; set; }
            /// <summary>
            /// Iid is an int in this entity, unlike the long Iid of the other entities in this
            /// file, so code that moves ids between them converts types.
            /// </summary>
            public int Iid { get; set; }
            public string Name { get; set; }
            public string Version { get; set; }
        }
    }

    /// <summary>
    /// Rule for TwrDefCls, sixteen columns. Version here is an int, while TwrDef keeps its Version
    /// as a string. The Is… flags are int columns, and the Full… columns are strings.
    /// </summary>
    public class TwrDefClsRule : TableRule<TwrDefClsRule, TwrDefClsRule.Entity>
    {
        public ColumnClip BUId, Fid, Flex1, FormUrl, FullOrderCode, FullPath, FullPathName, Iid, IsDeployable, IsEnabled, IsEnd, IsMirror, IsVisible, Name, OrderCode, Version;
        public TwrDefClsRule() : base("TwrDefCls") { }
        /// <summary>
        /// Same lookup as TwrContactRule.FindByIid, run against this table's Iid column.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public long BUId { get; set; }
            public long Fid { get; set; }
            public string Flex1 { get; set; }
            public string FormUrl { get; set; }
            public string FullOrderCode { get; set; }
            public string FullPath { get; set; }
            public string FullPathName { get; set; }
            public long Iid { get; set; }
            public int IsDeployable { get; set; }
            public int IsEnabled { get; set; }
            public int IsEnd { get; set; }
            public int IsMirror { get; set; }
            public int IsVisible { get; set; }
            public string Name { get; set; }
            public string OrderCode { get; set; }
            public int Version { get; set; }
        }
    }

    /// <summary>
    /// Single-column table holding only a long DefId, with no key of its own.
    /// </summary>
    public class TwrDefHookClsRule : TableRule<TwrDefHookClsRule, TwrDefHookClsRule.Entity>
    {
        public ColumnClip DefId;
        public TwrDefHookClsRule() : base("TwrDefHookCls") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public long DefId { get; set; }
        }
    }

    /// <summary>
    /// The table that GetTwrDefStep reads: its long Iid is what an instance step's Tid is matched
    /// against.
    /// </summary>
    public class TwrDefStepRule : TableRule<TwrDefStepRule, TwrDefStepRule.Entity>
    {
        public ColumnClip Description, Iid, Name;
        public TwrDefStepRule() : base("TwrDefStep") { }

        public class Entity
        {
            public string Description { get; set; }
            public long Iid { get; set; }
            public string Name { get; set; }
        }
    }

    /// <summary>
    /// Extension holder for TwrInstStepRule.Entity. GetTwrDefStep selects from the shared
    /// dbr.Wr.TwrDefStep instance; o is that rule, so o.Iid is its column, and comparing it to
    /// step.Tid forms the where condition. If ToEntity yields null, the ?? returns a fresh Entity
    /// with Iid 0 and null Name and Description. Callers therefore never get null, but cannot tell
    /// a missing definition step from a blank one without checking Iid.
    /// </summary>
    public static class TwrInstStepExtend
    {
        /// <summary>The definition step of an instance step: Tid is the TwrDefStep id it was made from.</summary>
        public static TwrDefStepRule.Entity GetTwrDefStep(this TwrInstStepRule.Entity step) =>
            dbo.SelectWhere(dbr.Wr.TwrDefStep, o => o.Iid == step.Tid).ToEntity<TwrDefStepRule.Entity>() ?? new TwrDefStepRule.Entity();
    }

    /// <summary>
    /// Rule for TwrDefStepAssigneeCls. StationId is an int while the other ids are long, Condition
    /// is free text, and the three Is… columns are int.
    /// </summary>
    public class TwrDefStepAssigneeClsRule : TableRule<TwrDefStepAssigneeClsRule, TwrDefStepAssigneeClsRule.Entity>
    {
        public ColumnClip BUId, Condition, DefStepId, Iid, IsSelfIncluded, IsSkipAllowed, IsSkipSpread, StationId;
        public TwrDefStepAssigneeClsRule() : base("TwrDefStepAssigneeCls") { }

        public class Entity
        {
            public long BUId { get; set; }
            public string Condition { get; set; }
            public long DefStepId { get; set; }
            public long Iid { get; set; }
            public int IsSelfIncluded { get; set; }
            public int IsSkipAllowed { get; set; }
            public int IsSkipSpread { get; set; }
            public int StationId { get; set; }
        }
    }

    /// <summary>
    /// Rule for TwrDefStepCls: Step is an int position, while Type is held as a long.
    /// </summary>
    public class TwrDefStepClsRule : TableRule<TwrDefStepClsRule, TwrDefStepClsRule.Entity>
    {
        public ColumnClip DefId, Iid, Name, Step, Type;
        public TwrDefStepClsRule() : base("TwrDefStepCls") { }
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public long DefId { get; set; }
            public long Iid { get; set; }
            public string Name { get; set; }
            public int Step { get; set; }
            public long Type { get; set; }
        }
    }

    /// <summary>
    /// Rule for TwrDefStepGotoCls: two long step ids plus StepId, with both Condition and
    /// ConditionProcedure kept as strings.
    /// </summary>
    public class TwrDefStepGotoClsRule : TableRule<TwrDefStepGotoClsRule, TwrDefStepGotoClsRule.Entity>
    {
        public ColumnClip Condition, ConditionProcedure, DestDefStepId, Iid, SourceDefStepId, StepId;
        public TwrDefStepGotoClsRule() : base("TwrDefStepGotoCls") { }

        public class Entity
        {
            public string Condition { get; set; }
            public string ConditionProcedure { get; set; }
            public long DestDefStepId { get; set; }
            public long Iid { get; set; }
            public long SourceDefStepId { get; set; }
            public long StepId { get; set; }
        }
    }

    /// <summary>
    /// Lookup table whose Code is a string, unlike the int Code of TwrContactStatus and
    /// TwrInstStatus.
    /// </summary>
    public class TwrDefStepTypeRule : TableRule<TwrDefStepTypeRule, TwrDefStepTypeRule.Entity>
    {
        public ColumnClip Code, Name;
        public TwrDefStepTypeRule() : base("TwrDefStepType") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string Code { get; set; }
            public string Name { get; set; }
        }
    }

    /// <summary>
    /// Rule for TwrInst, nineteen columns plus one alias. FindByIid below follows the same pattern
    /// as TwrContactRule.
    /// </summary>
    public class TwrInstRule : TableRule<TwrInstRule, TwrInstRule.Entity>
    {
        public ColumnClip BusinessGUID, CreatedDate, Creator, DefId, FormData, Iid, InstId, IsEnabled, IsNewest, ModelId, ModifiedDate, OuId, PEId, SUId, SearchText, SearchTextLanguage, SeqPos, Status, Version;
        /// <summary>The post (TsStationUser) the instance is filed under: SaveProcessSU's SUId by the name its readers use.</summary>
        public ColumnClip StationAndBUId => SUId;
        /// <summary>
        /// The StationAndBUId alias above returns the SUId field itself, so it has no column or
        /// Entity property of its own, and it follows whatever SUId holds on this instance.
        /// </summary>
        public TwrInstRule() : base("TwrInst") { }
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public string BusinessGUID { get; set; }
            public DateTime CreatedDate { get; set; }
            public long Creator { get; set; }
            public long DefId { get; set; }
            public string FormData { get; set; }
            public long Iid { get; set; }
            public long InstId { get; set; }
            public int IsEnabled { get; set; }
            public int IsNewest { get; set; }
            public int ModelId { get; set; }
            public DateTime ModifiedDate { get; set; }
            public int OuId { get; set; }
            public string PEId { get; set; }
            public long SUId { get; set; }
            public string SearchText { get; set; }
            public string SearchTextLanguage { get; set; }
            public int SeqPos { get; set; }
            public int Status { get; set; }
            public string Version { get; set; }
        }
    }

    /// <summary>
    /// Lookup table of int Code and Name pairs with no key of its own.
    /// </summary>
    public class TwrInstStatusRule : TableRule<TwrInstStatusRule, TwrInstStatusRule.Entity>
    {
        public ColumnClip Code, Name;
        public TwrInstStatusRule() : base("TwrInstStatus") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public int Code { get; set; }
            public string Name { get; set; }
        }
    }

    /// <summary>
    /// Rule for TwrInstStep. Its Tid column holds the value that GetTwrDefStep matches against
    /// TwrDefStep's Iid.
    /// </summary>
    public class TwrInstStepRule : TableRule<TwrInstStepRule, TwrInstStepRule.Entity>
    {
        public ColumnClip Creator, Description, Iid, InstId, IsO2mTrans, Name, PassCount, Seq, SeqPos, Status, Step, Tid;
        public TwrInstStepRule() : base("TwrInstStep") { }
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public long Creator { get; set; }
            public string Description { get; set; }
            public long Iid { get; set; }
            public long InstId { get; set; }
            public int IsO2mTrans { get; set; }
            public string Name { get; set; }
            public int PassCount { get; set; }
            public int Seq { get; set; }
            public int SeqPos { get; set; }
            public int Status { get; set; }
            public int Step { get; set; }
            public long Tid { get; set; }
        }
    }

    /// <summary>
    /// Rule for TwrInstStepApproval: AssigneeId, OperatorId and the instance and step ids are long,
    /// Seq and Step are int, and Opinion and Condition are text.
    /// </summary>
    public class TwrInstStepApprovalRule : TableRule<TwrInstStepApprovalRule, TwrInstStepApprovalRule.Entity>
    {
        public ColumnClip AssigneeId, Condition, Iid, InstId, InstStepId, OperateDate, OperatorId, Opinion, Seq, Step;
        public TwrInstStepApprovalRule() : base("TwrInstStepApproval") { }

        public class Entity
        {
            public long AssigneeId { get; set; }
            public string Condition { get; set; }
            public long Iid { get; set; }
            public long InstId { get; set; }
            public long InstStepId { get; set; }
            public DateTime OperateDate { get; set; }
            public long OperatorId { get; set; }
            public string Opinion { get; set; }
            public int Seq { get; set; }
            public int Step { get; set; }
        }
    }

    /// <summary>
    /// Three long columns with no key of their own, so this rule has no single-row lookup.
    /// </summary>
    public class TwrInstStepAssigneeRule : TableRule<TwrInstStepAssigneeRule, TwrInstStepAssigneeRule.Entity>
    {
        public ColumnClip GroupId, InstStepId, UserId;
        public TwrInstStepAssigneeRule() : base("TwrInstStepAssignee") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public long GroupId { get; set; }
            public long InstStepId { get; set; }
            public long UserId { get; set; }
        }
    }

    /// <summary>
    /// Rule for TwrInstStepAssigneeAdded, with no key. OriginStepId, Step and Type are int, while
    /// InstId, InstStepId, UserId and Creator are long.
    /// </summary>
    public class TwrInstStepAssigneeAddedRule : TableRule<TwrInstStepAssigneeAddedRule, TwrInstStepAssigneeAddedRule.Entity>
    {
        public ColumnClip CreatedDate, Creator, InstId, InstStepId, IsCompleted, OriginStepId, Step, Type, UserId;
        public TwrInstStepAssigneeAddedRule() : base("TwrInstStepAssigneeAdded") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public DateTime CreatedDate { get; set; }
            public long Creator { get; set; }
            public long InstId { get; set; }
            public long InstStepId { get; set; }
            public int IsCompleted { get; set; }
            public int OriginStepId { get; set; }
            public int Step { get; set; }
            public int Type { get; set; }
            public long UserId { get; set; }
        }
    }

    /// <summary>
    /// Rule for TwrInstStepNegotiation, thirteen columns. The three assignee ids are long, and
    /// CreatedDate and EndDate are non-nullable DateTime.
    /// </summary>
    public class TwrInstStepNegotiationRule : TableRule<TwrInstStepNegotiationRule, TwrInstStepNegotiationRule.Entity>
    {
        public ColumnClip AssigneeId, Content, CreatedDate, DestAssigneeId, EndDate, Iid, InstId, InstStepId, IsAllowPR, Seq, SrcAssigneeId, Status, Step;
        public TwrInstStepNegotiationRule() : base("TwrInstStepNegotiation") { }

        public class Entity
        {
            public long AssigneeId { get; set; }
            public string Content { get; set; }
            public DateTime CreatedDate { get; set; }
            public long DestAssigneeId { get; set; }
            public DateTime EndDate { get; set; }
            public long Iid { get; set; }
            public long InstId { get; set; }
            public long InstStepId { get; set; }
            public int IsAllowPR { get; set; }
            public int Seq { get; set; }
            public long SrcAssigneeId { get; set; }
            public int Status { get; set; }
            public int Step { get; set; }
        }
    }

    /// <summary>
    /// Rule for TwrProofRead: its long Iid has the same type as the ProofReadId column of
    /// TwrProofReadDetail.
    /// </summary>
    public class TwrProofReadRule : TableRule<TwrProofReadRule, TwrProofReadRule.Entity>
    {
        public ColumnClip Iid, InstId, InstStepId, IsNewest, ProcessId, ProofReaderId, StartTime, Status, Version;
        public TwrProofReadRule() : base("TwrProofRead") { }

        public class Entity
        {
            public long Iid { get; set; }
            public long InstId { get; set; }
            public long InstStepId { get; set; }
            public int IsNewest { get; set; }
            public long ProcessId { get; set; }
            public long ProofReaderId { get; set; }
            public DateTime StartTime { get; set; }
            public int Status { get; set; }
            public string Version { get; set; }
        }
    }

    /// <summary>
    /// Rule for TwrProofReadDetail, with no key. Data and PreviousData are strings, and Version is
    /// a string as in TwrProofRead.
    /// </summary>
    public class TwrProofReadDetailRule : TableRule<TwrProofReadDetailRule, TwrProofReadDetailRule.Entity>
    {
        public ColumnClip CreatedTime, Data, IsNewest, PreviousData, ProofReadId, Version;
        public TwrProofReadDetailRule() : base("TwrProofReadDetail") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public DateTime CreatedTime { get; set; }
            public string Data { get; set; }
            public int IsNewest { get; set; }
            public string PreviousData { get; set; }
            public long ProofReadId { get; set; }
            public string Version { get; set; }
        }
    }

    /// <summary>
    /// Rule for TwrTask. Type is a plain int; WrMessageType in dbr.cs is the enum whose summary
    /// names this column, with codes 1 and 2, so code using that enum casts to and from int.
    /// </summary>
    public class TwrTaskRule : TableRule<TwrTaskRule, TwrTaskRule.Entity>
    {
        public ColumnClip CreateTime, Iid, Link, Subject, Type;
        public TwrTaskRule() : base("TwrTask") { }

        public class Entity
        {
            public DateTime CreateTime { get; set; }
            public long Iid { get; set; }
            public string Link { get; set; }
            public string Subject { get; set; }
            public int Type { get; set; }
        }
    }

    /// <summary>
    /// Rule for TwrTaskAssignee, with no key. The assignee is a string UserCode rather than a long
    /// id, IsDone and IsDeleted are int, and DoneTime is a non-nullable DateTime.
    /// </summary>
    public class TwrTaskAssigneeRule : TableRule<TwrTaskAssigneeRule, TwrTaskAssigneeRule.Entity>
    {
        public ColumnClip DoneTime, IsDeleted, IsDone, TaskId, UserCode;
        public TwrTaskAssigneeRule() : base("TwrTaskAssignee") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public DateTime DoneTime { get; set; }
            public int IsDeleted { get; set; }
            public int IsDone { get; set; }
            public long TaskId { get; set; }
            public string UserCode { get; set; }
        }
    }

    /// <summary>
    /// Rule for TwrTaskWake: only a long Iid and a long TaskId.
    /// </summary>
    public class TwrTaskWakeRule : TableRule<TwrTaskWakeRule, TwrTaskWakeRule.Entity>
    {
        public ColumnClip Iid, TaskId;
        public TwrTaskWakeRule() : base("TwrTaskWake") { }

        public class Entity
        {
            public long Iid { get; set; }
            public long TaskId { get; set; }
        }
    }
}

namespace MyEnt
{
    public static partial class dbr
    {
        public static partial class Wr
        {
            /// <summary>
            /// One shared static instance per rule class above, twenty-three in all, created when
            /// dbr.Wr is first initialized. The WrGroup. prefix resolves because MyEnt.WrGroup sits
            /// inside MyEnt, and dbr is partial, so these fields join the members declared in
            /// dbr.cs.
            /// </summary>
            public static readonly WrGroup.TwrBusinessRule TwrBusiness = new WrGroup.TwrBusinessRule();
            public static readonly WrGroup.TwrContactRule TwrContact = new WrGroup.TwrContactRule();
            public static readonly WrGroup.TwrContactStatusRule TwrContactStatus = new WrGroup.TwrContactStatusRule();
            public static readonly WrGroup.TwrDefRule TwrDef = new WrGroup.TwrDefRule();
            public static readonly WrGroup.TwrDefClsRule TwrDefCls = new WrGroup.TwrDefClsRule();
            public static readonly WrGroup.TwrDefHookClsRule TwrDefHookCls = new WrGroup.TwrDefHookClsRule();
            public static readonly WrGroup.TwrDefStepRule TwrDefStep = new WrGroup.TwrDefStepRule();
            public static readonly WrGroup.TwrDefStepAssigneeClsRule TwrDefStepAssigneeCls = new WrGroup.TwrDefStepAssigneeClsRule();
            public static readonly WrGroup.TwrDefStepClsRule TwrDefStepCls = new WrGroup.TwrDefStepClsRule();
            public static readonly WrGroup.TwrDefStepGotoClsRule TwrDefStepGotoCls = new WrGroup.TwrDefStepGotoClsRule();
            public static readonly WrGroup.TwrDefStepTypeRule TwrDefStepType = new WrGroup.TwrDefStepTypeRule();
            public static readonly WrGroup.TwrInstRule TwrInst = new WrGroup.TwrInstRule();
            public static readonly WrGroup.TwrInstStatusRule TwrInstStatus = new WrGroup.TwrInstStatusRule();
            public static readonly WrGroup.TwrInstStepRule TwrInstStep = new WrGroup.TwrInstStepRule();
            public static readonly WrGroup.TwrInstStepApprovalRule TwrInstStepApproval = new WrGroup.TwrInstStepApprovalRule();
            public static readonly WrGroup.TwrInstStepAssigneeRule TwrInstStepAssignee = new WrGroup.TwrInstStepAssigneeRule();
            public static readonly WrGroup.TwrInstStepAssigneeAddedRule TwrInstStepAssigneeAdded = new WrGroup.TwrInstStepAssigneeAddedRule();
            public static readonly WrGroup.TwrInstStepNegotiationRule TwrInstStepNegotiation = new WrGroup.TwrInstStepNegotiationRule();
            public static readonly WrGroup.TwrProofReadRule TwrProofRead = new WrGroup.TwrProofReadRule();
            public static readonly WrGroup.TwrProofReadDetailRule TwrProofReadDetail = new WrGroup.TwrProofReadDetailRule();
            public static readonly WrGroup.TwrTaskRule TwrTask = new WrGroup.TwrTaskRule();
            public static readonly WrGroup.TwrTaskAssigneeRule TwrTaskAssignee = new WrGroup.TwrTaskAssigneeRule();
            public static readonly WrGroup.TwrTaskWakeRule TwrTaskWake = new WrGroup.TwrTaskWakeRule();
        }
    }
}
