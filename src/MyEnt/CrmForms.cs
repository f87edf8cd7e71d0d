using System.Collections.Generic;
using MyOql;

namespace MyEnt.CrmGroup
{
    /// <summary>Form shapes the settlement screens post (CRMBiz.Settlements.cs); no table of their own.</summary>
    public class SetRule
    {
        /// <summary>Contracts to give a settlement scheme.</summary>
        public class BcFaListXml
        {
            public List<TrBcWorkRule.Entity> entList { get; set; }
        }

        /// <summary>The department commission submitted.</summary>
        public class ShComXml
        {
            public byte IsTwo { get; set; }
            public decimal Yj { get; set; }
            public string RefDept { get; set; }
        }

        public class KhBkXml
        {
        }

        /// <summary>The commission rows (Iid) and their contracts (Conid) with the amounts.</summary>
        public class JfApXml
        {
            public List<int> Iid { get; set; }
            public decimal Sum { get; set; }
            public decimal Chuan { get; set; }
            public List<int> Conid { get; set; }
        }
    }

    /// <summary>Form shape of the job plan screen: its detail lines.</summary>
    public class CruHdfqAddRule
    {
        public class FqmxXml
        {
            public List<TrJobNewMxRule.Entity> FqmxList { get; set; }
        }
    }

    /// <summary>The operator a screen posts.</summary>
    public class UserSvr
    {
        public class dto
        {
            public int Iid { get; set; }
            public string UserName { get; set; }
        }
    }

    public static class IdListExtension
    {
        /// <summary>ids.Contains(column): the column's value is one of the ids.</summary>
        public static WhereClip Contains(this List<int> ids, ColumnClip column) => column.In(ids ?? new List<int>());
    }
}

namespace MyEnt.CrmGroup
{
    public partial class TrCstAttachRule
    {
        /// <summary>The attachment flag a screen posts for one row.</summary>
        public class UpdXm
        {
            public int Iid { get; set; }
            public int IsGuid { get; set; }
        }

        /// <summary>The customer of a customer id.</summary>
        public TrCustomerRule.Entity FindCstByIid(long cstId) => dbr.Crm.TrCustomer.FindByIid(cstId);

        /// <summary>Inserts a row from "a == x &amp; b == y".</summary>
        public int Ins(System.Func<TrCstAttachRule, WhereClip> values) => dbo.Insert(this, values).Execute();

        /// <summary>Sets "a == x" on the rows matching the condition.</summary>
        public int Upd(System.Func<TrCstAttachRule, WhereClip> set, System.Func<TrCstAttachRule, WhereClip> where) => dbo.Update(this, set, where).Execute();
    }
}

namespace MyEnt
{
    public static class CrmEntityExtension
    {
        /// <summary>Inserts the contact when new (Iid 0), else updates it.</summary>
        public static int Save(this CrmGroup.TrContactRule.Entity e) => dbr.Crm.TrContact.Save(e);

        public static int Save(this CrmGroup.TrCstRelationRule.Entity e) => dbr.Crm.TrCstRelation.Save(e);
    }
}

namespace MyEnt
{
    public static partial class dbr
    {
        public static partial class Crm
        {
            /// <summary>The first customer with this mobile number or ID card number, null when none.</summary>
            public static MyCmn.XmlDictionary<string, object> CheckChkField(string mobileTel, string cardId) =>
                dbo.Select(Crm.TrCustomer, o => new[] { o.CreatedBy, o.CreatedOn })
                    .Where(o => (o.MobileTel == mobileTel & o.MobileTel != "") | (o.CardID == cardId & o.CardID != ""))
                    .ToDictionary();
        }
    }
}

namespace MyEnt
{
    public static class FwEntityExtension
    {
        /// <summary>Copies the work row's values in; true when it has a key, i.e. the row exists.</summary>
        public static bool WithKey(this FwGroup.TrBcWorkRule.Entity t, CrmGroup.TrBcWorkRule.Entity o)
        {
            foreach (var p in typeof(CrmGroup.TrBcWorkRule.Entity).GetProperties()) p.SetValue(t, p.GetValue(o));
            return t.Iid > 0;
        }
    }
}
