/*
 * Describes five tables whose rules sit directly in MyEnt and are exposed as fields of dbr itself,
 * not of a nested group class. Every rule here overrides Keys: Annex and TarPunchDetail name "Id",
 * while Log, Menu and TarPunchAnchor name none. Only Annex adds a lookup helper, and only
 * TarPunchDetail overrides Identity.
 */
using System;
using MyCmn;
using MyOql;

namespace MyEnt
{
    public class AnnexRule : TableRule<AnnexRule, AnnexRule.Entity>
    {
        public ColumnClip AddTime, Ext, FullName, Id, Name, Size, UserID;
        public AnnexRule() : base("Annex") { }
        /// <summary>
        /// The key is named by the string "Id", spelled the same as the ColumnClip field and the
        /// entity property; the compiler does not check this string against them.
        /// </summary>
        protected override string[] Keys => new string[] { "Id" };
        /// <summary>
        /// this.Id passes the column, since the long parameter Id shadows the field.
        /// </summary>
        public Entity FindById(long Id) => FindBy(this.Id, Id);

        public class Entity
        {
            public DateTime AddTime { get; set; }
            public string Ext { get; set; }
            public string FullName { get; set; }
            public long Id { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Size is a string, so sizes compare as text: "900" sorts after "1200".
            /// </summary>
            public string Size { get; set; }
            public long UserID { get; set; }
        }
    }

    public class LogRule : TableRule<LogRule, LogRule.Entity>
    {
        public ColumnClip AddTime, Msg, Remark, Type, Url, UserName, Value;
        public LogRule() : base("Log") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public DateTime AddTime { get; set; }
            public string Msg { get; set; }
            public string Remark { get; set; }
            public string Type { get; set; }
            public string Url { get; set; }
            public string UserName { get; set; }
            public long Value { get; set; }
        }
    }

    public class MenuRule : TableRule<MenuRule, MenuRule.Entity>
    {
        public ColumnClip Code, IfEnd, Url;
        public MenuRule() : base("Menu") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string Code { get; set; }
            public int IfEnd { get; set; }
            public string Url { get; set; }
        }
    }

    public class TarPunchAnchorRule : TableRule<TarPunchAnchorRule, TarPunchAnchorRule.Entity>
    {
        /// <summary>
        /// LatLng keeps both coordinates in one string and Distance is an int; the rule parses
        /// neither.
        /// </summary>
        public ColumnClip Name, LatLng, Distance;
        public TarPunchAnchorRule() : base("TarPunchAnchor") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string Name { get; set; }
            public string LatLng { get; set; }
            public int Distance { get; set; }
        }
    }

    public class TarPunchDetailRule : TableRule<TarPunchDetailRule, TarPunchDetailRule.Entity>
    {
        public ColumnClip ActivityStatus, ApplicationCode, CreatedBy, CreationDate, Describe, HeaderId, Id, IndexOrder, LastUpdateDate, LastUpdatedAppcode, LastUpdatedBy, LastUpdatedLogin, Ou, PositionMap, PositionName, PositionX, PositionY, PunchStatus, PunchTime, PunchType, RecordDate, Remark, Tenant, UserCode, UserId;
        public TarPunchDetailRule() : base("TarPunchDetail") { }
        /// <summary>
        /// Id here is a string, unlike Annex's long Id, and Identity is set to false only in this
        /// rule.
        /// </summary>
        protected override string[] Keys => new string[] { "Id" };
        protected override bool Identity => false;

        public class Entity
        {
            public string ActivityStatus { get; set; }
            public string ApplicationCode { get; set; }
            public string CreatedBy { get; set; }
            public DateTime CreationDate { get; set; }
            public string Describe { get; set; }
            public string HeaderId { get; set; }
            public string Id { get; set; }
            public int IndexOrder { get; set; }
            public DateTime LastUpdateDate { get; set; }
            public string LastUpdatedAppcode { get; set; }
            public string LastUpdatedBy { get; set; }
            public string LastUpdatedLogin { get; set; }
            public string Ou { get; set; }
            public string PositionMap { get; set; }
            public string PositionName { get; set; }
            /// <summary>
            /// PositionX and PositionY are float, so they keep about seven significant digits.
            /// </summary>
            public float PositionX { get; set; }
            public float PositionY { get; set; }
            public string PunchStatus { get; set; }
            public DateTime PunchTime { get; set; }
            public string PunchType { get; set; }
            /// <summary>
            /// RecordDate is the only nullable date here; CreationDate, LastUpdateDate and
            /// PunchTime are plain DateTime and hold DateTime.MinValue on a new entity until set.
            /// </summary>
            public DateTime? RecordDate { get; set; }
            public string Remark { get; set; }
            public string Tenant { get; set; }
            public string UserCode { get; set; }
            public string UserId { get; set; }
        }
    }
}

namespace MyEnt
{
    public static partial class dbr
    {
        /// <summary>
        /// Reached as dbr.Annex, dbr.Log and so on; the instances come from dbr's static
        /// initialization and are shared.
        /// </summary>
        public static readonly AnnexRule Annex = new AnnexRule();
        public static readonly LogRule Log = new LogRule();
        public static readonly MenuRule Menu = new MenuRule();
        public static readonly TarPunchAnchorRule TarPunchAnchor = new TarPunchAnchorRule();
        public static readonly TarPunchDetailRule TarPunchDetail = new TarPunchDetailRule();
    }
}
