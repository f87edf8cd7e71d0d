/*
 * Declares two TableRule subclasses, each with a name string passed to its base constructor,
 * ColumnClip column fields and a nested Entity, and keeps one shared instance of each in dbr.Uom.
 */
using System;
using MyCmn;
using MyOql;

namespace MyEnt.UomGroup
{
    public class UomClassesVlRule : TableRule<UomClassesVlRule, UomClassesVlRule.Entity>
    {
        public ColumnClip UomClass, Description;
        public UomClassesVlRule() : base("UomClassesVl") { }
        /// <summary>
        /// This is expression-bodied, so every read allocates a new zero-length array and no key
        /// column is named.
        /// </summary>
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
        }
    }

    public class UomUnitsOfMeasureVlRule : TableRule<UomUnitsOfMeasureVlRule, UomUnitsOfMeasureVlRule.Entity>
    {
        public ColumnClip UomCode, UnitOfMeasure, UomClass, Description;
        public UomUnitsOfMeasureVlRule() : base("UomUnitsOfMeasureVl") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            /// <summary>
            /// UomClass is the only property, although the rule declares four ColumnClip fields.
            /// </summary>
            public string UomClass { get; set; }
        }
    }
}

namespace MyEnt
{
    public static partial class dbr
    {
        public static partial class Uom
        {
            public static readonly UomGroup.UomClassesVlRule UomClassesVl = new UomGroup.UomClassesVlRule();
            public static readonly UomGroup.UomUnitsOfMeasureVlRule UomUnitsOfMeasureVl = new UomGroup.UomUnitsOfMeasureVlRule();
        }
    }
}
