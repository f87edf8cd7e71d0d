/*
 * Describes the ToDirectory table to MyOql: ToDirectoryRule names the Iid, Name and Pid columns as
 * ColumnClip fields beside a same-named Entity row class, and dbr.Doc.ToDirectory holds a shared
 * instance.
 */
using System;
using MyCmn;
using MyOql;

namespace MyEnt.DocGroup
{
    public class ToDirectoryRule : TableRule<ToDirectoryRule, ToDirectoryRule.Entity>
    {
        public ColumnClip Iid, Name, Pid;
        public ToDirectoryRule() : base("ToDirectory") { }

        public class Entity
        {
            public long Iid { get; set; }
            public string Name { get; set; }
            public long Pid { get; set; }
        }
    }
}

namespace MyEnt
{
    public static partial class dbr
    {
        public static partial class Doc
        {
            public static readonly DocGroup.ToDirectoryRule ToDirectory = new DocGroup.ToDirectoryRule();
        }
    }
}
