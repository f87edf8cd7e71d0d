/*
 * Maps six Tcd* tables to MyOql rules and exposes a shared instance of each under dbr.Cd. Each
 * rule gives its table name to the TableRule base, declares a ColumnClip per column, and nests an
 * Entity with properties of the same names. TcdGroupDir, TcdGroupRole and TcdGroupUser override
 * Keys with an empty array. TcdDir and TcdGroup add a FindByIid lookup.
 */
using System;
using MyCmn;
using MyOql;

namespace MyEnt.CdGroup
{
    public class TcdDirRule : TableRule<TcdDirRule, TcdDirRule.Entity>
    {
        /// <summary>
        /// Besides its own Iid, a TcdDir row carries Pid and the Full* path columns as stored
        /// values; nothing in this rule derives them from Pid or Name.
        /// </summary>
        public ColumnClip CreatedDate, Creator, DirDate, FullFatherPath, FullFatherPathName, FullOrderCode, FullPath, FullPathName, Iid, IsEnabled, Level, ModifiedDate, Modifier, Name, OrderCode, Pid;
        public TcdDirRule() : base("TcdDir") { }
        /// <summary>
        /// As in the other FindByIid helpers, this.Iid is the column field and the bare Iid is the
        /// value handed to FindBy.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public DateTime CreatedDate { get; set; }
            public long Creator { get; set; }
            /// <summary>
            /// DirDate is nullable, so a row may have no date, while CreatedDate and ModifiedDate
            /// default to DateTime.MinValue when unset.
            /// </summary>
            public DateTime? DirDate { get; set; }
            public string FullFatherPath { get; set; }
            public string FullFatherPathName { get; set; }
            public string FullOrderCode { get; set; }
            public string FullPath { get; set; }
            public string FullPathName { get; set; }
            public long Iid { get; set; }
            public int IsEnabled { get; set; }
            public int Level { get; set; }
            public DateTime ModifiedDate { get; set; }
            public long Modifier { get; set; }
            public string Name { get; set; }
            public string OrderCode { get; set; }
            public long Pid { get; set; }
        }
    }

    public class TcdFileRule : TableRule<TcdFileRule, TcdFileRule.Entity>
    {
        /// <summary>
        /// FileDate is the only nullable value in this rule; DirId and FileId are longs, the same
        /// type as TcdDir.Iid.
        /// </summary>
        public ColumnClip DirId, FileDate, FileId, Iid, IsEnabled;
        public TcdFileRule() : base("TcdFile") { }

        public class Entity
        {
            public long DirId { get; set; }
            public DateTime? FileDate { get; set; }
            public long FileId { get; set; }
            public long Iid { get; set; }
            public int IsEnabled { get; set; }
        }
    }

    public class TcdGroupRule : TableRule<TcdGroupRule, TcdGroupRule.Entity>
    {
        public ColumnClip CreatedDate, Creator, Description, Iid, IsEnabled, Name;
        public TcdGroupRule() : base("TcdGroup") { }
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public DateTime CreatedDate { get; set; }
            public long Creator { get; set; }
            public string Description { get; set; }
            public long Iid { get; set; }
            public int IsEnabled { get; set; }
            public string Name { get; set; }
        }
    }

    public class TcdGroupDirRule : TableRule<TcdGroupDirRule, TcdGroupDirRule.Entity>
    {
        public ColumnClip DirId, GroupId;
        public TcdGroupDirRule() : base("TcdGroupDir") { }
        /// <summary>
        /// Empty Keys: no key column is declared for a DirId and GroupId pair.
        /// </summary>
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public long DirId { get; set; }
            public long GroupId { get; set; }
        }
    }

    public class TcdGroupRoleRule : TableRule<TcdGroupRoleRule, TcdGroupRoleRule.Entity>
    {
        /// <summary>
        /// The four *Power columns are plain strings here; nothing in this rule parses or combines
        /// them.
        /// </summary>
        public ColumnClip Code, DirPower, FilePower, GroupPower, IconClass, MemberPower;
        public TcdGroupRoleRule() : base("TcdGroupRole") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string Code { get; set; }
            public string DirPower { get; set; }
            public string FilePower { get; set; }
            public string GroupPower { get; set; }
            public string IconClass { get; set; }
            public string MemberPower { get; set; }
        }
    }

    public class TcdGroupUserRule : TableRule<TcdGroupUserRule, TcdGroupUserRule.Entity>
    {
        /// <summary>
        /// Role is a string, the same type as TcdGroupRole.Code; like the other two rules here with
        /// empty Keys, this rule declares no key.
        /// </summary>
        public ColumnClip GroupId, Role, UserId;
        public TcdGroupUserRule() : base("TcdGroupUser") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public long GroupId { get; set; }
            public string Role { get; set; }
            public long UserId { get; set; }
        }
    }
}

namespace MyEnt
{
    public static partial class dbr
    {
        public static partial class Cd
        {
            /// <summary>
            /// One shared instance per rule, created when dbr.Cd is first initialised and reused by
            /// every caller.
            /// </summary>
            public static readonly CdGroup.TcdDirRule TcdDir = new CdGroup.TcdDirRule();
            public static readonly CdGroup.TcdFileRule TcdFile = new CdGroup.TcdFileRule();
            public static readonly CdGroup.TcdGroupRule TcdGroup = new CdGroup.TcdGroupRule();
            public static readonly CdGroup.TcdGroupDirRule TcdGroupDir = new CdGroup.TcdGroupDirRule();
            public static readonly CdGroup.TcdGroupRoleRule TcdGroupRole = new CdGroup.TcdGroupRoleRule();
            public static readonly CdGroup.TcdGroupUserRule TcdGroupUser = new CdGroup.TcdGroupUserRule();
        }
    }
}
