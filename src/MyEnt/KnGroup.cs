/*
 * Describes knowledge, property, operation-record, rating and tag tables to MyOql. Each rule pairs
 * its ColumnClip fields with same-named Entity properties and registers a shared instance under
 * dbr.Kn. TknKnowledge2Property, TlgOprRecordExtend and TtgBusiness2Tag declare empty key lists;
 * the rest keep TableRule's own Keys, and TknKnowledge and TknProperty add FindByIid lookups on
 * their Iid column. TlgOprRecord, TrtRating and TtgBusiness2Tag share a BusinessId plus
 * BusinessType pair, a long id together with a string.
 */
using System;
using MyCmn;
using MyOql;

namespace MyEnt.KnGroup
{
    public class TknKnowledgeRule : TableRule<TknKnowledgeRule, TknKnowledgeRule.Entity>
    {
        public ColumnClip ApproveState, CreatedDate, Creator, Desc, Flex1, Flex2, Iid, IsDiabled, ModifiedDate, Modifier, Title, WorkflowID, WorkflowName;
        public TknKnowledgeRule() : base("TknKnowledge") { }
        /// <summary>
        /// this.Iid is the column field and the bare Iid is the long argument that shadows it, so
        /// FindBy gets the column first and the value second.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public string ApproveState { get; set; }
            public DateTime CreatedDate { get; set; }
            /// <summary>
            /// Creator is a long but Modifier is a string, so code reading both must handle two
            /// types.
            /// </summary>
            public long Creator { get; set; }
            public string Desc { get; set; }
            public string Flex1 { get; set; }
            /// <summary>
            /// Flex2 is long here but string in TlgOprRecord, so the same column name carries
            /// different types across these rules.
            /// </summary>
            public long Flex2 { get; set; }
            public long Iid { get; set; }
            public int IsDiabled { get; set; }
            public DateTime ModifiedDate { get; set; }
            public string Modifier { get; set; }
            public string Title { get; set; }
            public int WorkflowID { get; set; }
            public string WorkflowName { get; set; }
        }
    }

    public class TknKnowledge2PropertyRule : TableRule<TknKnowledge2PropertyRule, TknKnowledge2PropertyRule.Entity>
    {
        /// <summary>
        /// Holds only two long ids, the same type as TknKnowledge.Iid and TknProperty.Iid; with no
        /// key declared, nothing in this rule marks a pair as unique.
        /// </summary>
        public ColumnClip KnowledgeId, PropertyId;
        public TknKnowledge2PropertyRule() : base("TknKnowledge2Property") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public long KnowledgeId { get; set; }
            public long PropertyId { get; set; }
        }
    }

    public class TknPropertyRule : TableRule<TknPropertyRule, TknPropertyRule.Entity>
    {
        public ColumnClip Iid, Name;
        public TknPropertyRule() : base("TknProperty") { }
        /// <summary>
        /// Works like TknKnowledge.FindByIid: this.Iid selects the column and the shadowing
        /// parameter supplies the value.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public long Iid { get; set; }
            public string Name { get; set; }
        }
    }

    public class TlgOprRecordRule : TableRule<TlgOprRecordRule, TlgOprRecordRule.Entity>
    {
        public ColumnClip BusinessId, BusinessType, Comment, CreatedDate, Creator, Flex1, Flex2, Iid, IsNewest, OprCode, Status;
        public TlgOprRecordRule() : base("TlgOprRecord") { }

        public class Entity
        {
            public long BusinessId { get; set; }
            public string BusinessType { get; set; }
            public string Comment { get; set; }
            public DateTime CreatedDate { get; set; }
            public long Creator { get; set; }
            public string Flex1 { get; set; }
            public string Flex2 { get; set; }
            public long Iid { get; set; }
            /// <summary>
            /// IsNewest is an int flag, as in TrtRating; no code in these rules sets or clears it.
            /// </summary>
            public int IsNewest { get; set; }
            public string OprCode { get; set; }
            public string Status { get; set; }
        }
    }

    public class TlgOprRecordExtendRule : TableRule<TlgOprRecordExtendRule, TlgOprRecordExtendRule.Entity>
    {
        /// <summary>
        /// ORId is long like TlgOprRecord.Iid; each row is a Key and Value string pair with its own
        /// CreatedDate, and the empty key list declares no row identity.
        /// </summary>
        public ColumnClip CreatedDate, Key, ORId, Value;
        public TlgOprRecordExtendRule() : base("TlgOprRecordExtend") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public DateTime CreatedDate { get; set; }
            public string Key { get; set; }
            public long ORId { get; set; }
            public string Value { get; set; }
        }
    }

    public class TrtRatingRule : TableRule<TrtRatingRule, TrtRatingRule.Entity>
    {
        public ColumnClip BusinessId, BusinessType, ClassCode, Comment, CreatedDate, Creator, Iid, IsNewest, Score;
        public TrtRatingRule() : base("TrtRating") { }

        public class Entity
        {
            public long BusinessId { get; set; }
            public string BusinessType { get; set; }
            public string ClassCode { get; set; }
            public string Comment { get; set; }
            public DateTime CreatedDate { get; set; }
            public long Creator { get; set; }
            public long Iid { get; set; }
            public int IsNewest { get; set; }
            /// <summary>
            /// Score is a plain int; the rule checks no range on it.
            /// </summary>
            public int Score { get; set; }
        }
    }

    public class TtgBusiness2TagRule : TableRule<TtgBusiness2TagRule, TtgBusiness2TagRule.Entity>
    {
        /// <summary>
        /// TagId is long, the type of TtgTag.Iid, and BusinessId with BusinessType mirrors the pair
        /// in TlgOprRecord and TrtRating.
        /// </summary>
        public ColumnClip BusinessId, BusinessType, TagId;
        public TtgBusiness2TagRule() : base("TtgBusiness2Tag") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public long BusinessId { get; set; }
            public string BusinessType { get; set; }
            public long TagId { get; set; }
        }
    }

    public class TtgTagRule : TableRule<TtgTagRule, TtgTagRule.Entity>
    {
        public ColumnClip BusinessType, Code, CreatedDate, Creator, GroupId, Iid, Name;
        public TtgTagRule() : base("TtgTag") { }

        public class Entity
        {
            public string BusinessType { get; set; }
            public string Code { get; set; }
            public DateTime CreatedDate { get; set; }
            public long Creator { get; set; }
            /// <summary>
            /// GroupId is long, the type of TtgTagGroup.Iid; BusinessType and Code also appear in
            /// TtgTagGroup.
            /// </summary>
            public long GroupId { get; set; }
            public long Iid { get; set; }
            public string Name { get; set; }
        }
    }

    public class TtgTagGroupRule : TableRule<TtgTagGroupRule, TtgTagGroupRule.Entity>
    {
        public ColumnClip BusinessType, Code, Iid;
        public TtgTagGroupRule() : base("TtgTagGroup") { }

        public class Entity
        {
            public string BusinessType { get; set; }
            public string Code { get; set; }
            public long Iid { get; set; }
        }
    }
}

namespace MyEnt
{
    public static partial class dbr
    {
        public static partial class Kn
        {
            /// <summary>
            /// Shared instances created during dbr.Kn's static initialization; readonly keeps the
            /// references fixed.
            /// </summary>
            public static readonly KnGroup.TknKnowledgeRule TknKnowledge = new KnGroup.TknKnowledgeRule();
            public static readonly KnGroup.TknKnowledge2PropertyRule TknKnowledge2Property = new KnGroup.TknKnowledge2PropertyRule();
            public static readonly KnGroup.TknPropertyRule TknProperty = new KnGroup.TknPropertyRule();
            public static readonly KnGroup.TlgOprRecordRule TlgOprRecord = new KnGroup.TlgOprRecordRule();
            public static readonly KnGroup.TlgOprRecordExtendRule TlgOprRecordExtend = new KnGroup.TlgOprRecordExtendRule();
            public static readonly KnGroup.TrtRatingRule TrtRating = new KnGroup.TrtRatingRule();
            public static readonly KnGroup.TtgBusiness2TagRule TtgBusiness2Tag = new KnGroup.TtgBusiness2TagRule();
            public static readonly KnGroup.TtgTagRule TtgTag = new KnGroup.TtgTagRule();
            public static readonly KnGroup.TtgTagGroupRule TtgTagGroup = new KnGroup.TtgTagGroupRule();
        }
    }
}
