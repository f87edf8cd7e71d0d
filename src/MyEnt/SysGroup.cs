/*
 * Describes the system tables registered under dbr.Sys. Each rule names its table in the
 * constructor, lists columns as ColumnClip fields and nests a matching Entity, and dbr.Sys carries
 * one shared static instance per rule. Some rules declare an empty key list, TsBizParamOption
 * names "Id", and the rest keep TableRule's own Keys. Several rules add FindByIid, and TsPrjCqgl's
 * entity calls dbr.Sys.TsUser.FindByIid to reach a user row, the only cross-rule call in the file.
 * Many id columns are int while the Iid columns are long.
 */
using System;
using MyCmn;
using MyOql;

namespace MyEnt.SysGroup
{
    public class SysTrackingRule : TableRule<SysTrackingRule, SysTrackingRule.Entity>
    {
        public ColumnClip ActionId, BillId, BillIid, Buid, CreatedBy, CreatedOn, CreatedUserID, Remark;
        public SysTrackingRule() : base("SysTracking") { }
        /// <summary>
        /// No key column is declared and the entity has no Iid; BillId (string) sits beside BillIid
        /// (int), and CreatedBy (string) beside CreatedUserID (int).
        /// </summary>
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string ActionId { get; set; }
            public string BillId { get; set; }
            public int BillIid { get; set; }
            public long Buid { get; set; }
            public string CreatedBy { get; set; }
            public DateTime CreatedOn { get; set; }
            public int CreatedUserID { get; set; }
            public string Remark { get; set; }
        }
    }

    public class TrUser2OrgRule : TableRule<TrUser2OrgRule, TrUser2OrgRule.Entity>
    {
        /// <summary>
        /// BuID, Iid and UserID are all long here, while TsStationUser types its UserID as int.
        /// </summary>
        public ColumnClip BuID, Iid, UserID;
        public TrUser2OrgRule() : base("TrUser2Org") { }

        public class Entity
        {
            public long BuID { get; set; }
            public long Iid { get; set; }
            public long UserID { get; set; }
        }
    }

    public class TsActionRule : TableRule<TsActionRule, TsActionRule.Entity>
    {
        /// <summary>
        /// FunctionID is int although TsFunction.Iid is long: an int widens to long implicitly, but
        /// storing a long Iid here needs an explicit cast, and values above int.MaxValue
        /// (2147483647) do not fit.
        /// </summary>
        public ColumnClip ActionName, FunctionID, Iid;
        public TsActionRule() : base("TsAction") { }

        public class Entity
        {
            public string ActionName { get; set; }
            public int FunctionID { get; set; }
            public long Iid { get; set; }
        }
    }

    public class TsApplicationRule : TableRule<TsApplicationRule, TsApplicationRule.Entity>
    {
        /// <summary>
        /// ApplicationName and Iid are the only columns; TsFunction.Applicationid holds an int
        /// against this long Iid.
        /// </summary>
        public ColumnClip ApplicationName, Iid;
        public TsApplicationRule() : base("TsApplication") { }

        public class Entity
        {
            public string ApplicationName { get; set; }
            public long Iid { get; set; }
        }
    }

    public class TsBizParamOptionRule : TableRule<TsBizParamOptionRule, TsBizParamOptionRule.Entity>
    {
        public ColumnClip Bzts, Id, Isvalue, ParamCode, ParamID, ParamLevel, ParamName, ParamValue, Parentname, ScopeID;
        public TsBizParamOptionRule() : base("TsBizParamOption") { }
        /// <summary>
        /// Names "Id" as key, but unlike Annex this rule adds no FindById helper; ParamID,
        /// ParamLevel and ScopeID are int while Id is long.
        /// </summary>
        protected override string[] Keys => new string[] { "Id" };

        public class Entity
        {
            public int Bzts { get; set; }
            public long Id { get; set; }
            public int Isvalue { get; set; }
            public string ParamCode { get; set; }
            public int ParamID { get; set; }
            public int ParamLevel { get; set; }
            public string ParamName { get; set; }
            public string ParamValue { get; set; }
            public string Parentname { get; set; }
            public int ScopeID { get; set; }
        }
    }

    public class TsBusinessAnnexRule : TableRule<TsBusinessAnnexRule, TsBusinessAnnexRule.Entity>
    {
        public ColumnClip AnnexId, AnnexType, BusinessId, Iid, Status, Type, Version;
        public TsBusinessAnnexRule() : base("TsBusinessAnnex") { }
        /// <summary>
        /// this.Iid is the column field; the long parameter Iid shadows it and supplies the value.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            /// <summary>
            /// AnnexId is long, the same type as Annex.Entity.Id, and Version is an int.
            /// </summary>
            public long AnnexId { get; set; }
            public string AnnexType { get; set; }
            public long BusinessId { get; set; }
            public long Iid { get; set; }
            public string Status { get; set; }
            public string Type { get; set; }
            public int Version { get; set; }
        }
    }

    public class TsBusinessUnitRule : TableRule<TsBusinessUnitRule, TsBusinessUnitRule.Entity>
    {
        public ColumnClip BUCode, BUFullName, BUName, BUType, ChargeCode, CompanyID, HierarchyCode, Iid, IsCompany, IsDisable, IsEndCompany, IsFyys, IsFyysEnd, IsProceeding, Level, OrderHierarchyCode, ParentID, ProjGUID;
        public TsBusinessUnitRule() : base("TsBusinessUnit") { }
        /// <summary>
        /// ParentID and CompanyID are long like Iid, so a row's ParentID can be passed straight to
        /// FindByIid without conversion; the default 0 on a new entity would look up Iid 0.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public string BUCode { get; set; }
            public string BUFullName { get; set; }
            public string BUName { get; set; }
            public int BUType { get; set; }
            public int ChargeCode { get; set; }
            public long CompanyID { get; set; }
            /// <summary>
            /// HierarchyCode and OrderHierarchyCode are strings, so any ordering by them compares
            /// characters, not numbers.
            /// </summary>
            public string HierarchyCode { get; set; }
            public long Iid { get; set; }
            public int IsCompany { get; set; }
            public int IsDisable { get; set; }
            public int IsEndCompany { get; set; }
            public int IsFyys { get; set; }
            public int IsFyysEnd { get; set; }
            public int IsProceeding { get; set; }
            public int Level { get; set; }
            public string OrderHierarchyCode { get; set; }
            public long ParentID { get; set; }
            public int ProjGUID { get; set; }
        }
    }

    public class TsBusinessWorkflowRule : TableRule<TsBusinessWorkflowRule, TsBusinessWorkflowRule.Entity>
    {
        public ColumnClip BusinessId, ProcessId, Type;
        public TsBusinessWorkflowRule() : base("TsBusinessWorkflow") { }
        /// <summary>
        /// No key is declared; BusinessId and ProcessId are long and Type is a string.
        /// </summary>
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public long BusinessId { get; set; }
            public long ProcessId { get; set; }
            public string Type { get; set; }
        }
    }

    public class TsConfigRule : TableRule<TsConfigRule, TsConfigRule.Entity>
    {
        public ColumnClip Category, Key, Value;
        public TsConfigRule() : base("TsConfig") { }
        /// <summary>
        /// Category, Key and Value are all strings with no key declared, so numeric or boolean
        /// settings reach callers as text, e.g. "30", and must be parsed there.
        /// </summary>
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string Category { get; set; }
            public string Key { get; set; }
            public string Value { get; set; }
        }
    }

    public class TsExcelCellRule : TableRule<TsExcelCellRule, TsExcelCellRule.Entity>
    {
        public ColumnClip CellType, Name, ObjProperty, OrderIndex, SheetId;
        public TsExcelCellRule() : base("TsExcelCell") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string CellType { get; set; }
            public string Name { get; set; }
            public string ObjProperty { get; set; }
            /// <summary>
            /// OrderIndex is a string, so text ordering puts "10" before "9"; a numeric order needs
            /// parsing first.
            /// </summary>
            public string OrderIndex { get; set; }
            /// <summary>
            /// SheetId is long, the type of TsExcelSheet.Iid.
            /// </summary>
            public long SheetId { get; set; }
        }
    }

    public class TsExcelSheetRule : TableRule<TsExcelSheetRule, TsExcelSheetRule.Entity>
    {
        public ColumnClip HeadIndex, Iid, Meaning, Name, TemplateId;
        public TsExcelSheetRule() : base("TsExcelSheet") { }
        /// <summary>
        /// Same pattern as the other FindByIid helpers: this.Iid is the column, the parameter the
        /// value.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public int HeadIndex { get; set; }
            public long Iid { get; set; }
            public string Meaning { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// TemplateId is int while TsExcelTemplate.Iid is long, so a long template id needs an
            /// explicit cast to be stored here.
            /// </summary>
            public int TemplateId { get; set; }
        }
    }

    public class TsExcelTemplateRule : TableRule<TsExcelTemplateRule, TsExcelTemplateRule.Entity>
    {
        public ColumnClip Iid, Name, Type;
        public TsExcelTemplateRule() : base("TsExcelTemplate") { }

        public class Entity
        {
            public long Iid { get; set; }
            public string Name { get; set; }
            public string Type { get; set; }
        }
    }

    public class TsFunctionRule : TableRule<TsFunctionRule, TsFunctionRule.Entity>
    {
        public ColumnClip Applicationid, FunctionName, Iid;
        public TsFunctionRule() : base("TsFunction") { }

        public class Entity
        {
            public int Applicationid { get; set; }
            public string FunctionName { get; set; }
            public long Iid { get; set; }
        }
    }

    public class TsLookupRule : TableRule<TsLookupRule, TsLookupRule.Entity>
    {
        /// <summary>
        /// Name, Text and Value are all strings, Orgid is an int, and the rule keeps TableRule's
        /// own Keys.
        /// </summary>
        public ColumnClip Channel, Flex1, Flex2, Iid, LookupCode, LookupKind, Name, Orgid, Text, Value;
        public TsLookupRule() : base("TsLookup") { }

        public class Entity
        {
            public string Channel { get; set; }
            public string Flex1 { get; set; }
            public string Flex2 { get; set; }
            public long Iid { get; set; }
            public string LookupCode { get; set; }
            public string LookupKind { get; set; }
            public string Name { get; set; }
            public int Orgid { get; set; }
            public string Text { get; set; }
            public string Value { get; set; }
        }
    }

    public class TsPrjCqglRule : TableRule<TsPrjCqglRule, TsPrjCqglRule.Entity>
    {
        public ColumnClip Iid, IsDzhyGu, RefKey, UserID;
        public TsPrjCqglRule() : base("TsPrjCqgl") { }
        /// <summary>
        /// this.Iid picks the column while the long parameter shadows the field name.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public long Iid { get; set; }
            /// <summary>
            /// IsDzhyGu is typed YesNo, unlike the int flags elsewhere in this file.
            /// </summary>
            public YesNo IsDzhyGu { get; set; }
            public string RefKey { get; set; }
            /// <summary>
            /// UserID feeds the TsUser property below, whose expression body calls
            /// dbr.Sys.TsUser.FindByIid on every read and caches nothing; because the call runs at
            /// read time, the order of dbr.Sys initializers does not matter, and on a new entity it
            /// looks up Iid 0.
            /// </summary>
            public long UserID { get; set; }
            /// <summary>The user this worker row belongs to.</summary>
            public TsUserRule.Entity TsUser => dbr.Sys.TsUser.FindByIid(UserID);
        }
    }

    public class TsStationRule : TableRule<TsStationRule, TsStationRule.Entity>
    {
        public ColumnClip Iid, IsDisabled, Memo, OrderHierarchyCode, ParentStationID, Power, StationCode, StationName, StationType;
        public TsStationRule() : base("TsStation") { }

        public class Entity
        {
            public long Iid { get; set; }
            public int IsDisabled { get; set; }
            public string Memo { get; set; }
            public string OrderHierarchyCode { get; set; }
            /// <summary>
            /// ParentStationID is int while Iid is long, so passing it on as a long id widens it
            /// implicitly.
            /// </summary>
            public int ParentStationID { get; set; }
            public string Power { get; set; }
            public string StationCode { get; set; }
            public string StationName { get; set; }
            public int StationType { get; set; }
        }
    }

    public class TsStationUserRule : TableRule<TsStationUserRule, TsStationUserRule.Entity>
    {
        public ColumnClip Buid, Iid, IsDefault, IsDisabled, Power, StationID, UserID;
        public TsStationUserRule() : base("TsStationUser") { }

        public class Entity
        {
            public long Buid { get; set; }
            public long Iid { get; set; }
            /// <summary>
            /// IsDefault and IsDisabled are int flags; StationID and UserID are int though
            /// TsStation.Iid and TsUser.Iid are long.
            /// </summary>
            public int IsDefault { get; set; }
            public int IsDisabled { get; set; }
            public string Power { get; set; }
            public int StationID { get; set; }
            public int UserID { get; set; }
        }
    }

    public class TsSysPowerClickRule : TableRule<TsSysPowerClickRule, TsSysPowerClickRule.Entity>
    {
        public ColumnClip ClickCount, MenuCode, UserCode;
        public TsSysPowerClickRule() : base("TsSysPowerClick") { }
        /// <summary>
        /// No key is declared; ClickCount is an int and MenuCode and UserCode are strings.
        /// </summary>
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public int ClickCount { get; set; }
            public string MenuCode { get; set; }
            public string UserCode { get; set; }
        }
    }

    public class TsUserRule : TableRule<TsUserRule, TsUserRule.Entity>
    {
        public ColumnClip DepartmentID, Email, HomePhone, Iid, InstId, IsAdmin, IsDisabeld, IsSystem, MobilePhone, OfficePhone, PLevel, UserCode, UserName;
        public TsUserRule() : base("TsUser") { }
        /// <summary>
        /// Besides direct callers, TsPrjCqgl's entity reaches users through this method via
        /// dbr.Sys.TsUser.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public long DepartmentID { get; set; }
            public string Email { get; set; }
            public string HomePhone { get; set; }
            public long Iid { get; set; }
            public long InstId { get; set; }
            public int IsAdmin { get; set; }
            /// <summary>
            /// IsAdmin, IsDisabeld and IsSystem are int flags, so tests on them compare integers.
            /// </summary>
            public int IsDisabeld { get; set; }
            public int IsSystem { get; set; }
            public string MobilePhone { get; set; }
            public string OfficePhone { get; set; }
            public int PLevel { get; set; }
            public string UserCode { get; set; }
            public string UserName { get; set; }
        }
    }

    public class TsUserConfigRule : TableRule<TsUserConfigRule, TsUserConfigRule.Entity>
    {
        public ColumnClip Key, UserId, Value;
        public TsUserConfigRule() : base("TsUserConfig") { }
        /// <summary>
        /// No key is declared; UserId is long, the type of TsUser.Iid.
        /// </summary>
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string Key { get; set; }
            public long UserId { get; set; }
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
            /// <summary>
            /// Created during dbr.Sys's static initialization in textual order and shared by all
            /// callers; TsPrjCqgl's entity reads TsUser only when its property is accessed, so
            /// TsUser being declared later is harmless.
            /// </summary>
            public static readonly SysGroup.SysTrackingRule SysTracking = new SysGroup.SysTrackingRule();
            public static readonly SysGroup.TrUser2OrgRule TrUser2Org = new SysGroup.TrUser2OrgRule();
            public static readonly SysGroup.TsActionRule TsAction = new SysGroup.TsActionRule();
            public static readonly SysGroup.TsApplicationRule TsApplication = new SysGroup.TsApplicationRule();
            public static readonly SysGroup.TsBizParamOptionRule TsBizParamOption = new SysGroup.TsBizParamOptionRule();
            public static readonly SysGroup.TsBusinessAnnexRule TsBusinessAnnex = new SysGroup.TsBusinessAnnexRule();
            public static readonly SysGroup.TsBusinessUnitRule TsBusinessUnit = new SysGroup.TsBusinessUnitRule();
            public static readonly SysGroup.TsBusinessWorkflowRule TsBusinessWorkflow = new SysGroup.TsBusinessWorkflowRule();
            public static readonly SysGroup.TsConfigRule TsConfig = new SysGroup.TsConfigRule();
            public static readonly SysGroup.TsExcelCellRule TsExcelCell = new SysGroup.TsExcelCellRule();
            public static readonly SysGroup.TsExcelSheetRule TsExcelSheet = new SysGroup.TsExcelSheetRule();
            public static readonly SysGroup.TsExcelTemplateRule TsExcelTemplate = new SysGroup.TsExcelTemplateRule();
            public static readonly SysGroup.TsFunctionRule TsFunction = new SysGroup.TsFunctionRule();
            public static readonly SysGroup.TsLookupRule TsLookup = new SysGroup.TsLookupRule();
            public static readonly SysGroup.TsPrjCqglRule TsPrjCqgl = new SysGroup.TsPrjCqglRule();
            public static readonly SysGroup.TsStationRule TsStation = new SysGroup.TsStationRule();
            public static readonly SysGroup.TsStationUserRule TsStationUser = new SysGroup.TsStationUserRule();
            public static readonly SysGroup.TsSysPowerClickRule TsSysPowerClick = new SysGroup.TsSysPowerClickRule();
            public static readonly SysGroup.TsUserRule TsUser = new SysGroup.TsUserRule();
            public static readonly SysGroup.TsUserConfigRule TsUserConfig = new SysGroup.TsUserConfigRule();
        }
    }
}
