using System;
using MyCmn;
using MyOql;

namespace MyEnt.FwGroup
{
    /// <summary>TrBcWork as the daily work sheet writes it: the Crm columns keyed by Iid.</summary>
    public class TrBcWorkRule : TableRule<TrBcWorkRule, TrBcWorkRule.Entity>
    {
        public ColumnClip Attr1, BcDateType, Bcfa, CkBcTotal, ContractID, FsRoomBcTotal, HtBctotal, Iid, RmbBcTotal, RoomBcTotal, UserID;
        public TrBcWorkRule() : base("TrBcWork") { }

        public class Entity : CrmGroup.TrBcWorkRule.Entity
        {
        }
    }
}

namespace MyEnt
{
    public static partial class dbr
    {
        public static partial class Fw
        {
            public static readonly FwGroup.TrBcWorkRule TrBcWork = new FwGroup.TrBcWorkRule();
        }
    }
}
