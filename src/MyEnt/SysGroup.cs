using MyCmn;
using MyOql;

namespace MyEnt.SysGroup
{
    public class TsUserRule : TableRule<TsUserRule, TsUserRule.Entity>
    {
        public ColumnClip Iid, UserCode, UserName, DepartmentID, Email, HomePhone, InstId, IsAdmin, IsDisabeld, IsSystem, MobilePhone, OfficePhone, PLevel;
        public TsUserRule() : base("TsUser") { }
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public long Iid { get; set; }
            public string UserCode { get; set; }
            public string UserName { get; set; }
            public long DepartmentID { get; set; }
            public string Email { get; set; }
            public string HomePhone { get; set; }
            public long InstId { get; set; }
            public int IsAdmin { get; set; }
            public int IsDisabeld { get; set; }
            public int IsSystem { get; set; }
            public string MobilePhone { get; set; }
            public string OfficePhone { get; set; }
            public int PLevel { get; set; }
        }
    }

    public class TsBusinessUnitRule : TableRule<TsBusinessUnitRule, TsBusinessUnitRule.Entity>
    {
        public ColumnClip Iid, BUCode, BUName, BUFullName, BUType, ChargeCode, CompanyID, HierarchyCode, OrderHierarchyCode, IsCompany, IsDisable, IsEndCompany, IsFyys, IsFyysEnd, IsProceeding, Level, ParentID, ProjGUID;
        public TsBusinessUnitRule() : base("TsBusinessUnit") { }
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public long Iid { get; set; }
            public string BUCode { get; set; }
            public string BUName { get; set; }
            public string BUFullName { get; set; }
            public int BUType { get; set; }
            public int ChargeCode { get; set; }
            public long CompanyID { get; set; }
            public string HierarchyCode { get; set; }
            public string OrderHierarchyCode { get; set; }
            public int IsCompany { get; set; }
            public int IsDisable { get; set; }
            public int IsEndCompany { get; set; }
            public int IsFyys { get; set; }
            public int IsFyysEnd { get; set; }
            public int IsProceeding { get; set; }
            public int Level { get; set; }
            public long? ParentID { get; set; }
            public int ProjGUID { get; set; }
        }
    }

    public class TsStationRule : TableRule<TsStationRule, TsStationRule.Entity>
    {
        public ColumnClip Iid, StationCode, StationName, StationType, IsDisabled, Memo, OrderHierarchyCode, ParentStationID, Power;
        public TsStationRule() : base("TsStation") { }

        public class Entity
        {
            public long Iid { get; set; }
            public string StationCode { get; set; }
            public string StationName { get; set; }
            public int StationType { get; set; }
            public int IsDisabled { get; set; }
            public string Memo { get; set; }
            public string OrderHierarchyCode { get; set; }
            public int ParentStationID { get; set; }
            public string Power { get; set; }
        }
    }

    public class TsStationUserRule : TableRule<TsStationUserRule, TsStationUserRule.Entity>
    {
        public ColumnClip Iid, UserID, StationID, Buid, IsDefault, IsDisabled, Power;
        public TsStationUserRule() : base("TsStationUser") { }

        public class Entity
        {
            public long Iid { get; set; }
            public int UserID { get; set; }
            public int StationID { get; set; }
            public long Buid { get; set; }
            public int IsDefault { get; set; }
            public int IsDisabled { get; set; }
            public string Power { get; set; }
        }
    }

    public class TsConfigRule : TableRule<TsConfigRule, TsConfigRule.Entity>
    {
        public ColumnClip Iid, Category, Key, Value;
        public TsConfigRule() : base("TsConfig") { }

        public class Entity
        {
            public long Iid { get; set; }
            public string Category { get; set; }
            public string Key { get; set; }
            public string Value { get; set; }
        }
    }
}

namespace MyEnt
{
    public static partial class dbr
    {
        public static partial class Sys
        {
            public static readonly SysGroup.TsUserRule TsUser = new SysGroup.TsUserRule();
            public static readonly SysGroup.TsBusinessUnitRule TsBusinessUnit = new SysGroup.TsBusinessUnitRule();
            public static readonly SysGroup.TsStationRule TsStation = new SysGroup.TsStationRule();
            public static readonly SysGroup.TsStationUserRule TsStationUser = new SysGroup.TsStationUserRule();
            public static readonly SysGroup.TsConfigRule TsConfig = new SysGroup.TsConfigRule();
        }
    }
}
