/*
 * Describes the TameGroupDetail table through one rule whose four ColumnClip fields match the
 * Entity's property names, with a shared instance at dbr.Dorvolio.TameGroupDetail.
 */
using System;
using MyCmn;
using MyOql;

namespace MyEnt.DorvolioGroup
{
    public class TameGroupDetailRule : TableRule<TameGroupDetailRule, TameGroupDetailRule.Entity>
    {
        public ColumnClip EndTime, GroupId, StartTime, WorkDate;
        public TameGroupDetailRule() : base("TameGroupDetail") { }
        /// <summary>
        /// Replaces the base key list with an empty array, so no key column is named, and the
        /// entity has no Iid either.
        /// </summary>
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public DateTime EndTime { get; set; }
            public long GroupId { get; set; }
            public DateTime StartTime { get; set; }
            public DateTime WorkDate { get; set; }
        }
    }
}

namespace MyEnt
{
    public static partial class dbr
    {
        public static partial class Dorvolio
        {
            public static readonly DorvolioGroup.TameGroupDetailRule TameGroupDetail = new DorvolioGroup.TameGroupDetailRule();
        }
    }
}
