using System;
using MyCmn;
using MyOql;

namespace MyEnt.FwGroup
{
    public class TrBcWorkRule : TableRule<TrBcWorkRule, TrBcWorkRule.Entity>
    {
        public TrBcWorkRule() : base("TrBcWork") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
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
