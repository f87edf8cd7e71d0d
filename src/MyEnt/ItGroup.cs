/*
 * Describes the TitWeiXinAccount, TitWeiXinApp and TitWeiXinPayAccount tables, each with an entity
 * made only of string properties. All three rules replace the base key list with an empty array,
 * and dbr.It holds a shared instance of each.
 */
using System;
using MyCmn;
using MyOql;

namespace MyEnt.ItGroup
{
    public class TitWeiXinAccountRule : TableRule<TitWeiXinAccountRule, TitWeiXinAccountRule.Entity>
    {
        public ColumnClip Code, CorpId;
        public TitWeiXinAccountRule() : base("TitWeiXinAccount") { }
        /// <summary>
        /// None of these three entities carries an Iid, and with the empty key list the rule names
        /// no column that identifies a row.
        /// </summary>
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string Code { get; set; }
            public string CorpId { get; set; }
        }
    }

    public class TitWeiXinAppRule : TableRule<TitWeiXinAppRule, TitWeiXinAppRule.Entity>
    {
        public ColumnClip Account, Attr, Code, Name, Secret;
        public TitWeiXinAppRule() : base("TitWeiXinApp") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string Account { get; set; }
            public string Attr { get; set; }
            public string Code { get; set; }
            public string Name { get; set; }
            public string Secret { get; set; }
        }
    }

    public class TitWeiXinPayAccountRule : TableRule<TitWeiXinPayAccountRule, TitWeiXinPayAccountRule.Entity>
    {
        /// <summary>
        /// WXAccount and Code are plain strings; nothing in this rule ties WXAccount to a column of
        /// another rule.
        /// </summary>
        public ColumnClip Code, PayKey, WXAccount;
        public TitWeiXinPayAccountRule() : base("TitWeiXinPayAccount") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string Code { get; set; }
            public string PayKey { get; set; }
            public string WXAccount { get; set; }
        }
    }
}

namespace MyEnt
{
    public static partial class dbr
    {
        public static partial class It
        {
            /// <summary>
            /// Built once during dbr.It's static initialization and shared by all callers.
            /// </summary>
            public static readonly ItGroup.TitWeiXinAccountRule TitWeiXinAccount = new ItGroup.TitWeiXinAccountRule();
            public static readonly ItGroup.TitWeiXinAppRule TitWeiXinApp = new ItGroup.TitWeiXinAppRule();
            public static readonly ItGroup.TitWeiXinPayAccountRule TitWeiXinPayAccount = new ItGroup.TitWeiXinPayAccountRule();
        }
    }
}
