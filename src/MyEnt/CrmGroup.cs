/*
 * Maps the Tr* CRM tables to MyOql rules and publishes one shared instance of each under dbr.Crm.
 * Each rule gives its table name to the TableRule base, declares a ColumnClip per column for
 * building conditions, and nests an Entity with a property per column. Rules with an empty Keys
 * array declare no key, and TrCstAttribute names CstID as its key and turns Identity off. Many
 * rules add FindByIid, and TrCstAttribute has FindByCstID instead. CrmForms.cs extends these:
 * TrCstAttachRule is partial there, its form shapes reuse the TrBcWork and TrJobNewMx entities,
 * and dbr.Crm gains CheckChkField over TrCustomer.
 */
using System;
using MyCmn;
using MyOql;

namespace MyEnt.CrmGroup
{
    /// <summary>
    /// A rule with empty Keys over Buid, FaName and FaType; its Entity has no Iid, and Buid is an
    /// int here.
    /// </summary>
    public class TrAreaBcFaSetRule : TableRule<TrAreaBcFaSetRule, TrAreaBcFaSetRule.Entity>
    {
        public ColumnClip Buid, FaName, FaType;
        public TrAreaBcFaSetRule() : base("TrAreaBcFaSet") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public int Buid { get; set; }
            public string FaName { get; set; }
            public string FaType { get; set; }
        }
    }

    public class TrBankRule : TableRule<TrBankRule, TrBankRule.Entity>
    {
        /// <summary>
        /// Iid, Buid and ProjID are ints in this rule, whereas TrCustomer, TrOrder, TrOpportunity
        /// and others carry Buid as a long.
        /// </summary>
        public ColumnClip BankCode, BankName, Buid, Iid, ProjID;
        public TrBankRule() : base("TrBank") { }

        public class Entity
        {
            public string BankCode { get; set; }
            public string BankName { get; set; }
            public int Buid { get; set; }
            public int Iid { get; set; }
            public int ProjID { get; set; }
        }
    }

    public class TrBatchPassRule : TableRule<TrBatchPassRule, TrBatchPassRule.Entity>
    {
        /// <summary>
        /// There is no PassDate column field; PassDate exists only on the Entity, as a second name
        /// for PassOn.
        /// </summary>
        public ColumnClip Iid, PassName, PassOn, ProjID;
        public TrBatchPassRule() : base("TrBatchPass") { }
        /// <summary>
        /// FindByIid(7) passes the Iid column and the value 7 to FindBy; the long parameter accepts
        /// any int Iid of this entity.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public int Iid { get; set; }
            /// <summary>PassDate and PassOn are one column, PassOn (the day the batch was passed).</summary>
            public DateTime? PassDate { get => PassOn; set => PassOn = value; }
            public string PassName { get; set; }
            /// <summary>
            /// Nullable; PassDate reads and writes this same property, so setting PassDate to null
            /// also leaves PassOn null.
            /// </summary>
            public DateTime? PassOn { get; set; }
            public int ProjID { get; set; }
        }
    }

    public class TrBatchPass2TradeRule : TableRule<TrBatchPass2TradeRule, TrBatchPass2TradeRule.Entity>
    {
        /// <summary>
        /// Both spellings are declared so either one compiles in a condition. After construction
        /// PassID refers to the same ColumnClip object as PassId, and the Entity has only the
        /// PassId property.
        /// </summary>
        public ColumnClip Amount, ExRate, IsPass, OldAmount, PassID, PassId, TradeID;
        /// <summary>PassID and PassId are one column, PassId (a form binds names ignoring case).</summary>
        public TrBatchPass2TradeRule() : base("TrBatchPass2Trade") { PassID = PassId; }
        /// <summary>
        /// Empty Keys: no key column is declared for a pass and trade row.
        /// </summary>
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            /// <summary>
            /// Amount, OldAmount and ExRate are all non-nullable decimals, and nothing in this rule
            /// converts one into another.
            /// </summary>
            public decimal Amount { get; set; }
            public decimal ExRate { get; set; }
            public int IsPass { get; set; }
            public decimal OldAmount { get; set; }
            public int PassId { get; set; }
            public int TradeID { get; set; }
        }
    }

    public class TrBcWorkRule : TableRule<TrBcWorkRule, TrBcWorkRule.Entity>
    {
        /// <summary>
        /// The Entity below also has an Iid property with no ColumnClip counterpart in this list.
        /// FwEntityExtension.WithKey copies every property of that Entity by reflection and then
        /// tests Iid &gt; 0.
        /// </summary>
        public ColumnClip Attr1, BcDateType, Bcfa, CkBcTotal, ContractID, FsRoomBcTotal, HtBctotal, RmbBcTotal, RoomBcTotal, UserID;
        public TrBcWorkRule() : base("TrBcWork") { }
        /// <summary>
        /// Keys is emptied, so this rule declares no key column even though its Entity has an Iid.
        /// </summary>
        protected override string[] Keys => new string[] {  };

        /// <summary>
        /// SetRule.BcFaListXml carries a list of these entities as entList, so the property names
        /// here are the names that form shape uses.
        /// </summary>
        public class Entity
        {
            public string Attr1 { get; set; }
            public string BcDateType { get; set; }
            public string Bcfa { get; set; }
            /// <summary>
            /// The *BcTotal amounts are decimals, so base-10 amounts such as 0.10 are stored
            /// exactly rather than approximated.
            /// </summary>
            public decimal CkBcTotal { get; set; }
            public int ContractID { get; set; }
            public decimal FsRoomBcTotal { get; set; }
            public decimal HtBctotal { get; set; }
            public decimal RmbBcTotal { get; set; }
            public decimal RoomBcTotal { get; set; }
            public long UserID { get; set; }
            /// <summary>
            /// Iid is a long and defaults to 0; when WithKey copies a 0 here, it returns false.
            /// </summary>
            public long Iid { get; set; }
        }
    }

    public class TrBczlmxRule : TableRule<TrBczlmxRule, TrBczlmxRule.Entity>
    {
        /// <summary>
        /// Each ColumnClip here has an Entity property of the same name below.
        /// </summary>
        public ColumnClip BcAmount, BcDate, BcReason, ContractID, Iid, IsHistory;
        public TrBczlmxRule() : base("TrBczlmx") { }

        public class Entity
        {
            public decimal BcAmount { get; set; }
            /// <summary>
            /// BcDate is a non-nullable DateTime, so an unset entity holds DateTime.MinValue.
            /// </summary>
            public DateTime BcDate { get; set; }
            public string BcReason { get; set; }
            public int ContractID { get; set; }
            public int Iid { get; set; }
            /// <summary>
            /// IsHistory is an int, not a bool, so conditions compare it with whole numbers.
            /// </summary>
            public int IsHistory { get; set; }
        }
    }

    public class TrBuildProductTypeRule : TableRule<TrBuildProductTypeRule, TrBuildProductTypeRule.Entity>
    {
        /// <summary>
        /// A rule with empty Keys; IfEnd is an int stored next to the type name.
        /// </summary>
        public ColumnClip BProductTypeName, IfEnd;
        public TrBuildProductTypeRule() : base("TrBuildProductType") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string BProductTypeName { get; set; }
            public int IfEnd { get; set; }
        }
    }

    public class TrBuildingRule : TableRule<TrBuildingRule, TrBuildingRule.Entity>
    {
        /// <summary>
        /// Only BldCode and Iid are mapped for this table.
        /// </summary>
        public ColumnClip BldCode, Iid;
        public TrBuildingRule() : base("TrBuilding") { }

        public class Entity
        {
            public string BldCode { get; set; }
            public int Iid { get; set; }
        }
    }

    public class TrCityRule : TableRule<TrCityRule, TrCityRule.Entity>
    {
        /// <summary>
        /// A rule with empty Keys; CityID and ProvinceID are longs, the same type as
        /// TrProvince.ProvinceID and TrDistrict.CityID.
        /// </summary>
        public ColumnClip CityID, CityName, ProvinceID;
        public TrCityRule() : base("TrCity") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public long CityID { get; set; }
            public string CityName { get; set; }
            public long ProvinceID { get; set; }
        }
    }

    public class TrContactRule : TableRule<TrContactRule, TrContactRule.Entity>
    {
        /// <summary>
        /// CrmEntityExtension.Save forwards an Entity of this rule to dbr.Crm.TrContact.Save.
        /// </summary>
        public ColumnClip Address, ContName, CstID, CstRelation, DataID, Fax, Gender, HomeTel, Iid, IsFamily, IsPrimary, MobileTel, OfficeTel, Position;
        public TrContactRule() : base("TrContact") { }

        public class Entity
        {
            public string Address { get; set; }
            public string ContName { get; set; }
            public int CstID { get; set; }
            public string CstRelation { get; set; }
            public int DataID { get; set; }
            public string Fax { get; set; }
            public string Gender { get; set; }
            public string HomeTel { get; set; }
            /// <summary>
            /// Iid is an int and is 0 on a freshly created Entity, which the comment on
            /// CrmEntityExtension.Save describes as the new-contact case.
            /// </summary>
            public int Iid { get; set; }
            /// <summary>
            /// IsFamily is a string while IsPrimary is an int, so the two flags take different
            /// kinds of values.
            /// </summary>
            public string IsFamily { get; set; }
            public int IsPrimary { get; set; }
            public string MobileTel { get; set; }
            public string OfficeTel { get; set; }
            public string Position { get; set; }
        }
    }

    public class TrContractRule : TableRule<TrContractRule, TrContractRule.Entity>
    {
        /// <summary>
        /// The column fields are named after the Entity properties below, for example HtTotal and
        /// RmbHtTotal, so a condition on a column and the value read back use one name.
        /// </summary>
        public ColumnClip AjBank, AjDate, AjLoanNo, AjMemo, AjNextDate, AjState, AjTotal, AjYear, BDate, BRcvDate, BRcvMemo, BRcvNextDate, BRcvState, BaDate, Bank, BankGetFund, BankJbr, Bbcrkr, BcFa, BcJbDate, BcJbr, BcShDate, BcShr, BcdknsjClFinishDate, BcdknsjFpQuZfFinishDate, BcdknsjMemo, BcdknsjNotPayReason, BcdknsjReceiveDate, BcdknsjState, Bg1fygrcjsj, Bg1fygrqd, Bg1yxing, Bg2dkalr, Bg2lrgr, Bg2zsdj, Bg3budjh, Bg3lrqd, Bg3sjjfdk, Bg4sdbz, Bg4sfghfsqd, Bg4sfsjsk, Bg5fymp, Bg5lpcjsj, Bg5lpqd, Bg5rcjsj, Bg5rqd, Bg5stbh, Bg5zlsjph, Bg6lrcjsj, Bg6lrqd, Bg6qzph, Bg6rcjsj, Bg6rqd, Bg6sjzbh, Bg6stbh, Bg6zlxsph, Bg7kphth, Bg7kpskj, Bg7kpysj, BgCqztqrckqd, BgCqztqrsqd, BgDjsjHdrq, BgDjsjRcjsj, BgDjsjRqd, BgDqrcjsj, BgDqrqd, BgDqydbhtZt, BgDzjyHdrq, BgDzjyHdsj, BgDzjyZt, BgGjjdksqwsqd, BgGjjdksqwszt, BgHtdjHdrq, BgHtdjZt, BgKpZt, BgSjjfHdrq, BgSjjfZt, BgSsjdcs, BgSwzc1, BgSwzc2, BgSwzc3, BgSwzcDjsj, BgSwzcHdsj, BgSwzcRqd, BgTdq1zph, BgTdq2zph, BgTdq3zph, BgTdq4zph, BgTdq5hzph, BgTdqfj, Bh7zlph, BldArea, BldCjPrice, BqdyfkJbr, Buid, Bzyj, Bzyj2, CFilingDate, CState, CalMode, ContractNO, CreateTime, CunName, DiscntRemark, DiscntValue, DongchaCode, DongchaDate, Dzhtbah, Earnest, Fhf, Fhfsllx, FkDk, FkJj, FkSjdk, FkXj, Ghdw, Ghk, Ghksllx, Ghm, Ghzh, GjjBorrowerState, GjjDate, GjjFddbState, GjjLoanNo, GjjMemo, GjjNextDate, GjjState, HbId, HtBaNo, HtTotal, Htbh, HtdjLoandSend, HtdjMemo, HtdjReceiveDate, HtdjSpeedNextDate, HtdjState, HtdjreLoandSend, Iid, IsGjjdk, IsRevertCb, IsSendxxCb, Jkf, Jkfsllx, Jrkys, NotesYqfxgdtj, OverRate, PayBank, PayformName, Price, ProjID, PublicFunds, QSDate, Qzms, RHMemo, RHRcvDate, RHRcvNextDate, RHRcvState, Rhfhyy, RmbHtTotal, RoomID, ScBldArea, ScTnArea, Sfbcb, SjBcTotal, SjRefDeptJs, Sjfst, SjjfDate, SjjfMemo, SjjfPaymentDate, SjjfSpeedNextDate, SjjfState, SjjfXzState, SjjfXzStateDate, SjjfXzStateMemo, SjjfXzStateNextDate, SjjfZczzDate, SjjfZczzMemo, SjjfZczzNextDate, SjjfZczzState, SjjfZqDate, SjjfZqMemo, SjjfZqNextDate, SjjfZqState, Sjshk, Sqwtskzk, Sqyj, SqzAddress, Status, SuperviseBank, SuperviseNo, SwzcDate, SwzcMemo, SwzcNextDate, SwzcState, TaxCompleteDate, TaxMemo, TaxNotPayReason, TaxOver3Y2Y, TaxRaiseDate, TaxReceiveDate, TaxState, TnArea, TnCjPrice, Total, TotalCommission, TradeID, WorkFlowID, Wsfyws, Wzhfond, WzqBdcDate, WzqBdcMemo, WzqBdcNextDate, WzqBdcState, WzqBqDate, WzqBqMemo, WzqBqNextDate, WzqBqState, WzqRcvDate, WzqRcvMemo, WzqRcvNextDate, WzqRcvState, WzqSpeedDate, WzqSpeedMemo, WzqSpeedNextDate, WzqSpeedState, WzqZxdjDate, WzqZxdjMemo, WzqZxdjNextDate, WzqZxdjState, Ycsprxx, Yqfddkqfcjsj, Yqfddkqfsqd, Yqfgqsdywfllzl, Yqfgsfskcjsj, Yqfgsfskqd, Yqfxgdtjqd, Yqfxgdtjsj, Yqfxhkcjsj, Yqfxhkqd, Ywy;
        public TrContractRule() : base("TrContract") { }
        /// <summary>
        /// Looks a contract up by Iid; since Entity.Iid is an int, FindByIid(123) passes 123
        /// widened to a long.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public string AjBank { get; set; }
            /// <summary>
            /// Almost every date in this entity is a DateTime?, so an unset value stays null;
            /// QSDate and SjjfDate are the only two non-nullable dates.
            /// </summary>
            public DateTime? AjDate { get; set; }
            public string AjLoanNo { get; set; }
            public string AjMemo { get; set; }
            public DateTime? AjNextDate { get; set; }
            public string AjState { get; set; }
            /// <summary>
            /// AjTotal is a plain decimal, while BankGetFund, Jrkys, OverRate, PublicFunds, Wsfyws
            /// and Wzhfond are nullable decimals and may be null.
            /// </summary>
            public decimal AjTotal { get; set; }
            public string AjYear { get; set; }
            public DateTime? BDate { get; set; }
            public DateTime? BRcvDate { get; set; }
            public string BRcvMemo { get; set; }
            public DateTime? BRcvNextDate { get; set; }
            public string BRcvState { get; set; }
            public DateTime? BaDate { get; set; }
            public string Bank { get; set; }
            public decimal? BankGetFund { get; set; }
            public string BankJbr { get; set; }
            public string Bbcrkr { get; set; }
            public string BcFa { get; set; }
            public DateTime? BcJbDate { get; set; }
            public string BcJbr { get; set; }
            public DateTime? BcShDate { get; set; }
            public string BcShr { get; set; }
            public DateTime? BcdknsjClFinishDate { get; set; }
            public DateTime? BcdknsjFpQuZfFinishDate { get; set; }
            public string BcdknsjMemo { get; set; }
            public string BcdknsjNotPayReason { get; set; }
            public DateTime? BcdknsjReceiveDate { get; set; }
            public string BcdknsjState { get; set; }
            public DateTime? Bg1fygrcjsj { get; set; }
            public string Bg1fygrqd { get; set; }
            public DateTime? Bg1yxing { get; set; }
            public string Bg2dkalr { get; set; }
            public DateTime? Bg2lrgr { get; set; }
            public string Bg2zsdj { get; set; }
            public string Bg3budjh { get; set; }
            public DateTime? Bg3lrqd { get; set; }
            public string Bg3sjjfdk { get; set; }
            public string Bg4sdbz { get; set; }
            public string Bg4sfghfsqd { get; set; }
            public string Bg4sfsjsk { get; set; }
            public string Bg5fymp { get; set; }
            public DateTime? Bg5lpcjsj { get; set; }
            public DateTime? Bg5lpqd { get; set; }
            public DateTime? Bg5rcjsj { get; set; }
            public DateTime? Bg5rqd { get; set; }
            public string Bg5stbh { get; set; }
            public string Bg5zlsjph { get; set; }
            public DateTime? Bg6lrcjsj { get; set; }
            public DateTime? Bg6lrqd { get; set; }
            public string Bg6qzph { get; set; }
            public DateTime? Bg6rcjsj { get; set; }
            public DateTime? Bg6rqd { get; set; }
            public string Bg6sjzbh { get; set; }
            public string Bg6stbh { get; set; }
            public string Bg6zlxsph { get; set; }
            public string Bg7kphth { get; set; }
            public DateTime? Bg7kpskj { get; set; }
            public DateTime? Bg7kpysj { get; set; }
            public string BgCqztqrckqd { get; set; }
            public string BgCqztqrsqd { get; set; }
            public DateTime? BgDjsjHdrq { get; set; }
            public DateTime? BgDjsjRcjsj { get; set; }
            public string BgDjsjRqd { get; set; }
            public DateTime? BgDqrcjsj { get; set; }
            public string BgDqrqd { get; set; }
            public string BgDqydbhtZt { get; set; }
            public DateTime? BgDzjyHdrq { get; set; }
            public DateTime? BgDzjyHdsj { get; set; }
            public string BgDzjyZt { get; set; }
            public string BgGjjdksqwsqd { get; set; }
            public string BgGjjdksqwszt { get; set; }
            public DateTime? BgHtdjHdrq { get; set; }
            public string BgHtdjZt { get; set; }
            public string BgKpZt { get; set; }
            public DateTime? BgSjjfHdrq { get; set; }
            public string BgSjjfZt { get; set; }
            public string BgSsjdcs { get; set; }
            public string BgSwzc1 { get; set; }
            public string BgSwzc2 { get; set; }
            public string BgSwzc3 { get; set; }
            public DateTime? BgSwzcDjsj { get; set; }
            public DateTime? BgSwzcHdsj { get; set; }
            public string BgSwzcRqd { get; set; }
            public string BgTdq1zph { get; set; }
            public string BgTdq2zph { get; set; }
            public string BgTdq3zph { get; set; }
            public string BgTdq4zph { get; set; }
            public string BgTdq5hzph { get; set; }
            public string BgTdqfj { get; set; }
            public string Bh7zlph { get; set; }
            public decimal BldArea { get; set; }
            public decimal BldCjPrice { get; set; }
            public string BqdyfkJbr { get; set; }
            /// <summary>
            /// Buid is an int here, while TrCustomer and TrOrder hold Buid as a long.
            /// </summary>
            public int Buid { get; set; }
            public string Bzyj { get; set; }
            public string Bzyj2 { get; set; }
            public DateTime? CFilingDate { get; set; }
            public string CState { get; set; }
            public string CalMode { get; set; }
            public string ContractNO { get; set; }
            public DateTime? CreateTime { get; set; }
            public string CunName { get; set; }
            public string DiscntRemark { get; set; }
            /// <summary>
            /// DiscntValue is text, not a number, so any arithmetic on it needs a parse first.
            /// </summary>
            public string DiscntValue { get; set; }
            public string DongchaCode { get; set; }
            public DateTime? DongchaDate { get; set; }
            public DateTime? Dzhtbah { get; set; }
            public string Earnest { get; set; }
            public string Fhf { get; set; }
            public string Fhfsllx { get; set; }
            public string FkDk { get; set; }
            public string FkJj { get; set; }
            public string FkSjdk { get; set; }
            public string FkXj { get; set; }
            public string Ghdw { get; set; }
            public string Ghk { get; set; }
            public string Ghksllx { get; set; }
            public string Ghm { get; set; }
            public string Ghzh { get; set; }
            public string GjjBorrowerState { get; set; }
            public DateTime? GjjDate { get; set; }
            public string GjjFddbState { get; set; }
            public string GjjLoanNo { get; set; }
            public string GjjMemo { get; set; }
            public DateTime? GjjNextDate { get; set; }
            public string GjjState { get; set; }
            public int HbId { get; set; }
            public string HtBaNo { get; set; }
            public decimal HtTotal { get; set; }
            public string Htbh { get; set; }
            public string HtdjLoandSend { get; set; }
            public string HtdjMemo { get; set; }
            public DateTime? HtdjReceiveDate { get; set; }
            public DateTime? HtdjSpeedNextDate { get; set; }
            public string HtdjState { get; set; }
            public string HtdjreLoandSend { get; set; }
            public int Iid { get; set; }
            public string IsGjjdk { get; set; }
            public string IsRevertCb { get; set; }
            public string IsSendxxCb { get; set; }
            public string Jkf { get; set; }
            public string Jkfsllx { get; set; }
            public decimal? Jrkys { get; set; }
            public string NotesYqfxgdtj { get; set; }
            public decimal? OverRate { get; set; }
            public string PayBank { get; set; }
            public string PayformName { get; set; }
            public decimal Price { get; set; }
            public int ProjID { get; set; }
            public decimal? PublicFunds { get; set; }
            /// <summary>
            /// One of the two non-nullable dates in this entity; when unset it holds
            /// DateTime.MinValue, not null.
            /// </summary>
            public DateTime QSDate { get; set; }
            public string Qzms { get; set; }
            public string RHMemo { get; set; }
            public DateTime? RHRcvDate { get; set; }
            public DateTime? RHRcvNextDate { get; set; }
            public string RHRcvState { get; set; }
            public string Rhfhyy { get; set; }
            public decimal RmbHtTotal { get; set; }
            public int RoomID { get; set; }
            public decimal ScBldArea { get; set; }
            public decimal ScTnArea { get; set; }
            public string Sfbcb { get; set; }
            public decimal SjBcTotal { get; set; }
            public string SjRefDeptJs { get; set; }
            public string Sjfst { get; set; }
            /// <summary>
            /// The other non-nullable date, also DateTime.MinValue when unset, while the other
            /// Sjjf* dates next to it are nullable.
            /// </summary>
            public DateTime SjjfDate { get; set; }
            public string SjjfMemo { get; set; }
            public DateTime? SjjfPaymentDate { get; set; }
            public DateTime? SjjfSpeedNextDate { get; set; }
            public string SjjfState { get; set; }
            public string SjjfXzState { get; set; }
            public DateTime? SjjfXzStateDate { get; set; }
            public string SjjfXzStateMemo { get; set; }
            public DateTime? SjjfXzStateNextDate { get; set; }
            public DateTime? SjjfZczzDate { get; set; }
            public string SjjfZczzMemo { get; set; }
            public DateTime? SjjfZczzNextDate { get; set; }
            public string SjjfZczzState { get; set; }
            public DateTime? SjjfZqDate { get; set; }
            public string SjjfZqMemo { get; set; }
            public DateTime? SjjfZqNextDate { get; set; }
            public string SjjfZqState { get; set; }
            public string Sjshk { get; set; }
            public string Sqwtskzk { get; set; }
            public string Sqyj { get; set; }
            public string SqzAddress { get; set; }
            public string Status { get; set; }
            public string SuperviseBank { get; set; }
            public string SuperviseNo { get; set; }
            public DateTime? SwzcDate { get; set; }
            public string SwzcMemo { get; set; }
            public DateTime? SwzcNextDate { get; set; }
            public string SwzcState { get; set; }
            public DateTime? TaxCompleteDate { get; set; }
            public string TaxMemo { get; set; }
            public string TaxNotPayReason { get; set; }
            public string TaxOver3Y2Y { get; set; }
            public DateTime? TaxRaiseDate { get; set; }
            public DateTime? TaxReceiveDate { get; set; }
            public string TaxState { get; set; }
            public decimal TnArea { get; set; }
            public decimal TnCjPrice { get; set; }
            public decimal Total { get; set; }
            /// <summary>
            /// TotalCommission is stored as a string, unlike the decimal Total above.
            /// </summary>
            public string TotalCommission { get; set; }
            public int TradeID { get; set; }
            public int WorkFlowID { get; set; }
            public decimal? Wsfyws { get; set; }
            public decimal? Wzhfond { get; set; }
            public DateTime? WzqBdcDate { get; set; }
            public string WzqBdcMemo { get; set; }
            public DateTime? WzqBdcNextDate { get; set; }
            public string WzqBdcState { get; set; }
            public DateTime? WzqBqDate { get; set; }
            public string WzqBqMemo { get; set; }
            public DateTime? WzqBqNextDate { get; set; }
            public string WzqBqState { get; set; }
            public DateTime? WzqRcvDate { get; set; }
            public string WzqRcvMemo { get; set; }
            public DateTime? WzqRcvNextDate { get; set; }
            public string WzqRcvState { get; set; }
            public DateTime? WzqSpeedDate { get; set; }
            public string WzqSpeedMemo { get; set; }
            public DateTime? WzqSpeedNextDate { get; set; }
            public string WzqSpeedState { get; set; }
            public DateTime? WzqZxdjDate { get; set; }
            public string WzqZxdjMemo { get; set; }
            public DateTime? WzqZxdjNextDate { get; set; }
            public string WzqZxdjState { get; set; }
            public string Ycsprxx { get; set; }
            public DateTime? Yqfddkqfcjsj { get; set; }
            public DateTime? Yqfddkqfsqd { get; set; }
            public string Yqfgqsdywfllzl { get; set; }
            public DateTime? Yqfgsfskcjsj { get; set; }
            public DateTime? Yqfgsfskqd { get; set; }
            public DateTime? Yqfxgdtjqd { get; set; }
            public DateTime? Yqfxgdtjsj { get; set; }
            public DateTime? Yqfxhkcjsj { get; set; }
            public DateTime? Yqfxhkqd { get; set; }
            public string Ywy { get; set; }
        }
    }

    public partial class TrCstAttachRule : TableRule<TrCstAttachRule, TrCstAttachRule.Entity>
    {
        /// <summary>
        /// The class is partial. CrmForms.cs adds UpdXm, FindCstByIid, Ins and Upd, which build
        /// conditions from these column fields, for example Upd(o =&gt; o.IsGuid == 1, o =&gt;
        /// o.Iid == 5).
        /// </summary>
        public ColumnClip Buid, CreatedOn, CstID, Fi1, Fi2, Fi21, Fi22, Fi3, Iid, IsGuid, ProjID, UserID, Ysy;
        public TrCstAttachRule() : base("TrCstAttach") { }

        public class Entity
        {
            /// <summary>
            /// Buid is a long here, while every other id in this entity is an int.
            /// </summary>
            public long Buid { get; set; }
            /// <summary>
            /// CreatedOn is non-nullable and holds DateTime.MinValue when an entity is built
            /// without it.
            /// </summary>
            public DateTime CreatedOn { get; set; }
            public int CstID { get; set; }
            public int Fi1 { get; set; }
            public int Fi2 { get; set; }
            public int Fi21 { get; set; }
            public int Fi22 { get; set; }
            public int Fi3 { get; set; }
            public int Iid { get; set; }
            /// <summary>
            /// IsGuid is the int flag that TrCstAttachRule.UpdXm carries for each row together with
            /// its Iid.
            /// </summary>
            public int IsGuid { get; set; }
            public int ProjID { get; set; }
            public int UserID { get; set; }
            public string Ysy { get; set; }
        }
    }

    public class TrCstAttributeRule : TableRule<TrCstAttributeRule, TrCstAttributeRule.Entity>
    {
        public ColumnClip BuyHouseTimes, CorpSort, CreateDate, CstID, CstMemo, EduLevel, Family, ICRegisteredName, Industry, IsBmTz, Jyfw, JzYt, NumberOfEmployees, Principal, WebSiteUrl, Work, Znsl;
        public TrCstAttributeRule() : base("TrCstAttribute") { }
        /// <summary>
        /// Keys names CstID, and FindByCstID below looks rows up by that same column.
        /// </summary>
        protected override string[] Keys => new[] { "CstID" };
        /// <summary>
        /// Identity is off; the entity has no Iid, so CstID is its only identifying value.
        /// </summary>
        protected override bool Identity => false;
        /// <summary>
        /// this.CstID is the column field and the parameter is the value; the parameter is a long,
        /// though Entity.CstID is an int.
        /// </summary>
        public Entity FindByCstID(long CstID) => FindBy(this.CstID, CstID);

        public class Entity
        {
            public string BuyHouseTimes { get; set; }
            public string CorpSort { get; set; }
            public DateTime CreateDate { get; set; }
            public int CstID { get; set; }
            public string CstMemo { get; set; }
            public string EduLevel { get; set; }
            public string Family { get; set; }
            public string ICRegisteredName { get; set; }
            public string Industry { get; set; }
            public string IsBmTz { get; set; }
            public string Jyfw { get; set; }
            public string JzYt { get; set; }
            public string NumberOfEmployees { get; set; }
            public string Principal { get; set; }
            public string WebSiteUrl { get; set; }
            public string Work { get; set; }
            public string Znsl { get; set; }
        }
    }

    public class TrCstRelationRule : TableRule<TrCstRelationRule, TrCstRelationRule.Entity>
    {
        /// <summary>
        /// CstID, CstID1, CstID2 and OldCstID are all int columns. CrmEntityExtension.Save forwards
        /// an entity of this rule to dbr.Crm.TrCstRelation.Save.
        /// </summary>
        public ColumnClip CstID, CstID1, CstID2, Iid, Memo, OldCstID, Relation;
        public TrCstRelationRule() : base("TrCstRelation") { }

        public class Entity
        {
            public int CstID { get; set; }
            public int CstID1 { get; set; }
            public int CstID2 { get; set; }
            public int Iid { get; set; }
            public string Memo { get; set; }
            public int OldCstID { get; set; }
            public string Relation { get; set; }
        }
    }

    public class TrCustomerRule : TableRule<TrCustomerRule, TrCustomerRule.Entity>
    {
        /// <summary>
        /// dbr.Crm.CheckChkField selects CreatedBy and CreatedOn from this table where MobileTel or
        /// CardID equals the given value and is not blank. For example, a mobile number that
        /// matches no row, together with an ID card number that matches one row, yields that row's
        /// two fields.
        /// </summary>
        public ColumnClip Address, BirthDate, BizLicence, Buid, CardID, CardType, Corporation, Country, CreatedBy, CreatedOn, CstCode, CstID, CstMemo, CstName, CstShortName, CstSort, CstType, DataSource, Description, Email, Gender, GivenName, HomeTel, HomeTelQh, Iid, IsCreateCst, IsGfJcz, IsYZ, LastModiReason, MaritalStatus, MobileTel, ModifyBy, ModifyOn, Nationality, OfficeTel, OfficeTelFj, OfficeTelQh, PostCode, Preferred, ProjID, Remark, SrcUser, SrcUserName, SurName, Token, VipType;
        public TrCustomerRule() : base("TrCustomer") { }
        /// <summary>
        /// TrCstAttachRule.FindCstByIid forwards to this lookup through dbr.Crm.TrCustomer.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public string Address { get; set; }
            /// <summary>
            /// BirthDate, CreatedOn and ModifyOn are non-nullable, so an entity with no value holds
            /// DateTime.MinValue.
            /// </summary>
            public DateTime BirthDate { get; set; }
            public string BizLicence { get; set; }
            /// <summary>
            /// Buid is a long here, but an int in TrContract and TrBank.
            /// </summary>
            public long Buid { get; set; }
            public string CardID { get; set; }
            public string CardType { get; set; }
            public string Corporation { get; set; }
            public string Country { get; set; }
            /// <summary>
            /// CreatedBy is a string, and it is one of the two fields CheckChkField returns.
            /// </summary>
            public string CreatedBy { get; set; }
            public DateTime CreatedOn { get; set; }
            public string CstCode { get; set; }
            public int CstID { get; set; }
            public string CstMemo { get; set; }
            public string CstName { get; set; }
            public string CstShortName { get; set; }
            public int CstSort { get; set; }
            public string CstType { get; set; }
            public string DataSource { get; set; }
            public string Description { get; set; }
            public string Email { get; set; }
            public string Gender { get; set; }
            public string GivenName { get; set; }
            public string HomeTel { get; set; }
            public string HomeTelQh { get; set; }
            public int Iid { get; set; }
            public int IsCreateCst { get; set; }
            public int IsGfJcz { get; set; }
            public int IsYZ { get; set; }
            public string LastModiReason { get; set; }
            public string MaritalStatus { get; set; }
            public string MobileTel { get; set; }
            public string ModifyBy { get; set; }
            public DateTime ModifyOn { get; set; }
            public string Nationality { get; set; }
            public string OfficeTel { get; set; }
            public string OfficeTelFj { get; set; }
            public string OfficeTelQh { get; set; }
            public string PostCode { get; set; }
            public string Preferred { get; set; }
            public int ProjID { get; set; }
            public string Remark { get; set; }
            public string SrcUser { get; set; }
            public string SrcUserName { get; set; }
            public string SurName { get; set; }
            public string Token { get; set; }
            public string VipType { get; set; }
        }
    }

    public class TrDistrictRule : TableRule<TrDistrictRule, TrDistrictRule.Entity>
    {
        /// <summary>
        /// A rule with empty Keys; DistrictID is an int while CityID is a long.
        /// </summary>
        public ColumnClip CityID, DistrictID, DistrictName;
        public TrDistrictRule() : base("TrDistrict") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public long CityID { get; set; }
            public int DistrictID { get; set; }
            public string DistrictName { get; set; }
        }
    }

    public class TrDsfeeQkMxRule : TableRule<TrDsfeeQkMxRule, TrDsfeeQkMxRule.Entity>
    {
        /// <summary>
        /// A rule with empty Keys; DsfeeQkdID is an int, like TrDsfeeQkd.Entity.Iid.
        /// </summary>
        public ColumnClip Amount, Bz, CstAllID, CstName, DsfeeQkdID, ExRate, GetForm, ItemName, ItemType, LayOffFeeID, Result, RmbAmount, RmbYe, RoomID, RoomInfo, SaleID, SaleType;
        public TrDsfeeQkMxRule() : base("TrDsfeeQkMx") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            /// <summary>
            /// Amount is the only nullable amount in this entity, while RmbAmount and RmbYe default
            /// to 0.
            /// </summary>
            public decimal? Amount { get; set; }
            public string Bz { get; set; }
            public int CstAllID { get; set; }
            public string CstName { get; set; }
            public int DsfeeQkdID { get; set; }
            public decimal ExRate { get; set; }
            public string GetForm { get; set; }
            public string ItemName { get; set; }
            public string ItemType { get; set; }
            /// <summary>
            /// LayOffFeeID is a string here but an int in TrGetin.Entity.
            /// </summary>
            public string LayOffFeeID { get; set; }
            public int Result { get; set; }
            public decimal RmbAmount { get; set; }
            public decimal RmbYe { get; set; }
            public int RoomID { get; set; }
            public string RoomInfo { get; set; }
            public int SaleID { get; set; }
            public string SaleType { get; set; }
        }
    }

    public class TrDsfeeQkdRule : TableRule<TrDsfeeQkdRule, TrDsfeeQkdRule.Entity>
    {
        /// <summary>
        /// Amt is stored as text and RecDate is nullable; EmpID, BuID, ProjID and Iid are ints.
        /// </summary>
        public ColumnClip Amt, BankAccount, BankName, BuID, Descpt, EmpID, EmpName, Iid, IsExcutive, ProjID, QkSpStatus, RecDate, Receiver, SaleType, Service, Status;
        public TrDsfeeQkdRule() : base("TrDsfeeQkd") { }
        /// <summary>
        /// The same FindByIid pattern: this.Iid is the column and the parameter is the value.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public string Amt { get; set; }
            public string BankAccount { get; set; }
            public string BankName { get; set; }
            public int BuID { get; set; }
            public string Descpt { get; set; }
            public int EmpID { get; set; }
            public string EmpName { get; set; }
            public int Iid { get; set; }
            public int IsExcutive { get; set; }
            public int ProjID { get; set; }
            public string QkSpStatus { get; set; }
            public DateTime? RecDate { get; set; }
            public string Receiver { get; set; }
            public string SaleType { get; set; }
            public string Service { get; set; }
            public string Status { get; set; }
        }
    }

    public class TrFeeRule : TableRule<TrFeeRule, TrFeeRule.Entity>
    {
        /// <summary>
        /// This rule adds no lookup helper; GetinID, RelInfo and TradeID are int columns, and IsVou
        /// is a string.
        /// </summary>
        public ColumnClip Amount, Bz, ExRate, GetinID, Iid, IsVou, ItemName, ItemType, LastDate, LastUser, ProjID, RelInfo, RmbAmount, RmbYe, Sequence, Tag, TradeID, VouTimes;
        public TrFeeRule() : base("TrFee") { }

        public class Entity
        {
            /// <summary>
            /// Amount, ExRate, RmbAmount and RmbYe are non-nullable decimals, and nothing in this
            /// rule derives one from another.
            /// </summary>
            public decimal Amount { get; set; }
            public string Bz { get; set; }
            public decimal ExRate { get; set; }
            public int GetinID { get; set; }
            public int Iid { get; set; }
            public string IsVou { get; set; }
            public string ItemName { get; set; }
            public string ItemType { get; set; }
            /// <summary>
            /// LastDate is non-nullable, and LastUser is an int rather than a name.
            /// </summary>
            public DateTime LastDate { get; set; }
            public int LastUser { get; set; }
            public int ProjID { get; set; }
            public int RelInfo { get; set; }
            public decimal RmbAmount { get; set; }
            public decimal RmbYe { get; set; }
            public int Sequence { get; set; }
            public string Tag { get; set; }
            public int TradeID { get; set; }
            public int VouTimes { get; set; }
        }
    }

    public class TrGetinRule : TableRule<TrGetinRule, TrGetinRule.Entity>
    {
        /// <summary>
        /// BeforeYe and AfterYe, and BeforeRmbYe and AfterRmbYe, are separate stored columns;
        /// nothing in this rule derives them from Amount.
        /// </summary>
        public ColumnClip AfterRmbYe, AfterYe, Amount, AppID, BeforeRmbYe, BeforeYe, Bz, ExRate, FactDzDate, Fgroup, FsettlCode, FsettleNo, GetDate, GetForm, GetinPC, HoldBank, Iid, InSequence, InvAmount, InvCode, IsInv, ItemName, ItemType, LayOffFeeID, PosCode, PosTerminal, PreGetinID, Pzno, Remark, RmbAmount, RoomID, RzBank, SaleID, SaleType, Sequence, Status, VouchID, YhPayform, Zy;
        public TrGetinRule() : base("TrGetin") { }
        /// <summary>
        /// Looks a receipt row up by Iid with the usual split between the column field and the
        /// value.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public decimal AfterRmbYe { get; set; }
            public decimal AfterYe { get; set; }
            public decimal Amount { get; set; }
            public int AppID { get; set; }
            public decimal BeforeRmbYe { get; set; }
            public decimal BeforeYe { get; set; }
            public string Bz { get; set; }
            public decimal ExRate { get; set; }
            public DateTime FactDzDate { get; set; }
            public string Fgroup { get; set; }
            public string FsettlCode { get; set; }
            public string FsettleNo { get; set; }
            public DateTime GetDate { get; set; }
            public string GetForm { get; set; }
            public string GetinPC { get; set; }
            public string HoldBank { get; set; }
            public int Iid { get; set; }
            public int InSequence { get; set; }
            public decimal InvAmount { get; set; }
            public string InvCode { get; set; }
            public string IsInv { get; set; }
            public string ItemName { get; set; }
            public string ItemType { get; set; }
            /// <summary>
            /// LayOffFeeID is an int here, though it is a string in TrDsfeeQkMx.
            /// </summary>
            public int LayOffFeeID { get; set; }
            public string PosCode { get; set; }
            public string PosTerminal { get; set; }
            /// <summary>
            /// PreGetinID is the only nullable property of this entity; every date and amount here
            /// is non-nullable.
            /// </summary>
            public int? PreGetinID { get; set; }
            public string Pzno { get; set; }
            public string Remark { get; set; }
            public decimal RmbAmount { get; set; }
            public int RoomID { get; set; }
            public string RzBank { get; set; }
            public int SaleID { get; set; }
            public string SaleType { get; set; }
            public int Sequence { get; set; }
            public string Status { get; set; }
            public int VouchID { get; set; }
            public string YhPayform { get; set; }
            public string Zy { get; set; }
        }
    }

    public class TrHxSetRule : TableRule<TrHxSetRule, TrHxSetRule.Entity>
    {
        /// <summary>
        /// A rule with empty Keys over HuXing, Isvalue and ProjID.
        /// </summary>
        public ColumnClip HuXing, Isvalue, ProjID;
        public TrHxSetRule() : base("TrHxSet") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string HuXing { get; set; }
            public int Isvalue { get; set; }
            public int ProjID { get; set; }
        }
    }

    public class TrInvoiceDetailRule : TableRule<TrInvoiceDetailRule, TrInvoiceDetailRule.Entity>
    {
        /// <summary>
        /// Only Iid and Status are mapped, and Status is a string.
        /// </summary>
        public ColumnClip Iid, Status;
        public TrInvoiceDetailRule() : base("TrInvoiceDetail") { }

        public class Entity
        {
            public int Iid { get; set; }
            public string Status { get; set; }
        }
    }

    public class TrJobNewRule : TableRule<TrJobNewRule, TrJobNewRule.Entity>
    {
        /// <summary>
        /// ActFinDate is a non-nullable DateTime, and Buid is a long.
        /// </summary>
        public ColumnClip ActFinDate, Buid, Iid;
        public TrJobNewRule() : base("TrJobNew") { }

        public class Entity
        {
            public DateTime ActFinDate { get; set; }
            public long Buid { get; set; }
            public int Iid { get; set; }
        }
    }

    public class TrJobNewMxRule : TableRule<TrJobNewMxRule, TrJobNewMxRule.Entity>
    {
        /// <summary>
        /// CruHdfqAddRule.FqmxXml carries a list of these entities as FqmxList; JobID is an int,
        /// like TrJobNew.Entity.Iid.
        /// </summary>
        public ColumnClip ActDate, Buid, Iid, JobID;
        public TrJobNewMxRule() : base("TrJobNewMx") { }

        public class Entity
        {
            public DateTime ActDate { get; set; }
            public long Buid { get; set; }
            public int Iid { get; set; }
            public int JobID { get; set; }
        }
    }

    public class TrOpp2CstRule : TableRule<TrOpp2CstRule, TrOpp2CstRule.Entity>
    {
        /// <summary>
        /// A rule with empty Keys; all four columns are ints.
        /// </summary>
        public ColumnClip CstID, CstNum, IsValue, OppID;
        public TrOpp2CstRule() : base("TrOpp2Cst") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public int CstID { get; set; }
            public int CstNum { get; set; }
            public int IsValue { get; set; }
            public int OppID { get; set; }
        }
    }

    public class TrOpp2FpjlRule : TableRule<TrOpp2FpjlRule, TrOpp2FpjlRule.Entity>
    {
        /// <summary>
        /// A rule with empty Keys; New_UserID is a long while OppID is an int, and the underscore
        /// names stand as written.
        /// </summary>
        public ColumnClip FPDate, Fpr, IsSy, NewSaler, New_UserID, New_Ysy, OppID;
        public TrOpp2FpjlRule() : base("TrOpp2Fpjl") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public DateTime FPDate { get; set; }
            public string Fpr { get; set; }
            public int IsSy { get; set; }
            public string NewSaler { get; set; }
            public long New_UserID { get; set; }
            public string New_Ysy { get; set; }
            public int OppID { get; set; }
        }
    }

    public class TrOpp2GjRule : TableRule<TrOpp2GjRule, TrOpp2GjRule.Entity>
    {
        /// <summary>
        /// GjDate, ModifyOn and NextGjDate are non-nullable DateTimes, so an unset value reads as
        /// DateTime.MinValue.
        /// </summary>
        public ColumnClip Buid, Bz, GjDate, GjFs, GjNr, GjNrSub, GjZt, Gjr, GjzlID, Iid, IsValue, ModifyBy, ModifyOn, ModifyUserID, NextGjDate, NextGjNr, OppID, Probability, ProjID, Status;
        public TrOpp2GjRule() : base("TrOpp2Gj") { }

        public class Entity
        {
            public long Buid { get; set; }
            public string Bz { get; set; }
            public DateTime GjDate { get; set; }
            public string GjFs { get; set; }
            public string GjNr { get; set; }
            public string GjNrSub { get; set; }
            public string GjZt { get; set; }
            public string Gjr { get; set; }
            public int GjzlID { get; set; }
            public int Iid { get; set; }
            public int IsValue { get; set; }
            public string ModifyBy { get; set; }
            public DateTime ModifyOn { get; set; }
            public int ModifyUserID { get; set; }
            public DateTime NextGjDate { get; set; }
            public string NextGjNr { get; set; }
            public int OppID { get; set; }
            public string Probability { get; set; }
            public int ProjID { get; set; }
            public string Status { get; set; }
        }
    }

    public class TrOpp2XqRule : TableRule<TrOpp2XqRule, TrOpp2XqRule.Entity>
    {
        /// <summary>
        /// MasterId is a string while the other ids are numbers; XqMj is a string as well.
        /// </summary>
        public ColumnClip Buid, Iid, MasterId, OppID, ProjID, RowNum, XqHx, XqMj, XqYt;
        public TrOpp2XqRule() : base("TrOpp2Xq") { }

        public class Entity
        {
            public long Buid { get; set; }
            public int Iid { get; set; }
            public string MasterId { get; set; }
            public int OppID { get; set; }
            public int ProjID { get; set; }
            public int RowNum { get; set; }
            public string XqHx { get; set; }
            public string XqMj { get; set; }
            public string XqYt { get; set; }
        }
    }

    public class TrOpportunityRule : TableRule<TrOpportunityRule, TrOpportunityRule.Entity>
    {
        /// <summary>
        /// UserID and Buid are longs here, while CstID, Iid, ProjID and RoomID are ints.
        /// </summary>
        public ColumnClip AgentCostRatio, Attribute1, Attribute2, Attribute3, Attribute4, Attribute5, Attribute6, Buid, BuyerNum, ClosedOn, CognizeAve, Competitor, CreatedBy, CreatedOn, CstID, CstName, Description, DfNum, FailType, FpCs, FpDate, Fpr, GfYs, GfYt, Gjxw, GzJg, GzQs, HomeAreaDl, HomeAreaXl, Iid, ImportPc, IsDj, LFCount, ModifyBy, ModifyOn, ModifyUserID, MtZl, NewestDfDate, NextGjDate, NextGjNr, OldSaler, OppSort, OppSource, OppStatus, OppZt, Probability, ProjID, RoomID, StartDatetimeActive, Status, StatusReason, TJRName, TJRTel, UserID, ValidDate, WorkAreaDl, WorkAreaXl, XmGz1, XmGz2, XmGz3, XqTs, Ysy, Ywy, ZJJHDate, ZJLFDate, ZjGjNr;
        public TrOpportunityRule() : base("TrOpportunity") { }
        /// <summary>
        /// The usual Iid lookup; the long parameter takes any int Iid of this entity.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public string AgentCostRatio { get; set; }
            public string Attribute1 { get; set; }
            public string Attribute2 { get; set; }
            public string Attribute3 { get; set; }
            public string Attribute4 { get; set; }
            public string Attribute5 { get; set; }
            public string Attribute6 { get; set; }
            public long Buid { get; set; }
            public int BuyerNum { get; set; }
            /// <summary>
            /// All nine DateTime properties of this entity are non-nullable; StartDatetimeActive is
            /// a string.
            /// </summary>
            public DateTime ClosedOn { get; set; }
            public string CognizeAve { get; set; }
            public string Competitor { get; set; }
            public string CreatedBy { get; set; }
            public DateTime CreatedOn { get; set; }
            public int CstID { get; set; }
            public string CstName { get; set; }
            public string Description { get; set; }
            public int DfNum { get; set; }
            public string FailType { get; set; }
            public int FpCs { get; set; }
            public DateTime FpDate { get; set; }
            public string Fpr { get; set; }
            public string GfYs { get; set; }
            public string GfYt { get; set; }
            public string Gjxw { get; set; }
            public string GzJg { get; set; }
            public string GzQs { get; set; }
            public string HomeAreaDl { get; set; }
            public string HomeAreaXl { get; set; }
            public int Iid { get; set; }
            public string ImportPc { get; set; }
            public int IsDj { get; set; }
            public int LFCount { get; set; }
            public string ModifyBy { get; set; }
            public DateTime ModifyOn { get; set; }
            public int ModifyUserID { get; set; }
            public string MtZl { get; set; }
            public DateTime NewestDfDate { get; set; }
            public DateTime NextGjDate { get; set; }
            public string NextGjNr { get; set; }
            public string OldSaler { get; set; }
            public int OppSort { get; set; }
            public string OppSource { get; set; }
            public string OppStatus { get; set; }
            public string OppZt { get; set; }
            public string Probability { get; set; }
            public int ProjID { get; set; }
            public int RoomID { get; set; }
            public string StartDatetimeActive { get; set; }
            public string Status { get; set; }
            public string StatusReason { get; set; }
            public string TJRName { get; set; }
            public string TJRTel { get; set; }
            public long UserID { get; set; }
            public DateTime ValidDate { get; set; }
            public string WorkAreaDl { get; set; }
            public string WorkAreaXl { get; set; }
            public string XmGz1 { get; set; }
            public string XmGz2 { get; set; }
            public string XmGz3 { get; set; }
            public string XqTs { get; set; }
            public string Ysy { get; set; }
            public string Ywy { get; set; }
            public DateTime ZJJHDate { get; set; }
            public DateTime ZJLFDate { get; set; }
            public string ZjGjNr { get; set; }
        }
    }

    public class TrOrderRule : TableRule<TrOrderRule, TrOrderRule.Entity>
    {
        /// <summary>
        /// CjTotal, BldCjPrice and TnCjPrice are stored decimals; this rule computes no total from
        /// area and price.
        /// </summary>
        public ColumnClip BldArea, BldCjPrice, Buid, CalMode, CjTotal, CstAllID, DiscntRemark, Iid, OrderType, QSDate, RoomID, ScFirstCstID, TnArea, TnCjPrice, TradeID;
        public TrOrderRule() : base("TrOrder") { }

        public class Entity
        {
            public decimal BldArea { get; set; }
            public decimal BldCjPrice { get; set; }
            public long Buid { get; set; }
            public string CalMode { get; set; }
            public decimal CjTotal { get; set; }
            public int CstAllID { get; set; }
            public string DiscntRemark { get; set; }
            public int Iid { get; set; }
            public string OrderType { get; set; }
            public DateTime QSDate { get; set; }
            public int RoomID { get; set; }
            public int ScFirstCstID { get; set; }
            public decimal TnArea { get; set; }
            public decimal TnCjPrice { get; set; }
            public int TradeID { get; set; }
        }
    }

    public class TrOrderFeeTmpRule : TableRule<TrOrderFeeTmpRule, TrOrderFeeTmpRule.Entity>
    {
        public ColumnClip ItemName, OrderID, Sequence;
        public TrOrderFeeTmpRule() : base("TrOrderFeeTmp") { }
        /// <summary>
        /// A rule with empty Keys over ItemName, OrderID and Sequence.
        /// </summary>
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string ItemName { get; set; }
            public int OrderID { get; set; }
            public int Sequence { get; set; }
        }
    }

    public class TrOrderTmpRule : TableRule<TrOrderTmpRule, TrOrderTmpRule.Entity>
    {
        /// <summary>
        /// PayForm1 is a string, and ProjID and RoomID are ints.
        /// </summary>
        public ColumnClip Iid, PayForm1, ProjID, RoomID;
        public TrOrderTmpRule() : base("TrOrderTmp") { }

        public class Entity
        {
            public int Iid { get; set; }
            public string PayForm1 { get; set; }
            public int ProjID { get; set; }
            public int RoomID { get; set; }
        }
    }

    public class TrPayDetailRule : TableRule<TrPayDetailRule, TrPayDetailRule.Entity>
    {
        /// <summary>
        /// A rule with empty Keys; Rate and Amount are decimals, CalMethod is a string and
        /// PayFormID is an int, like TrPayForm.Entity.Iid.
        /// </summary>
        public ColumnClip Amount, CalMethod, FeeSort, ItemName, PayFormID, Rate;
        public TrPayDetailRule() : base("TrPayDetail") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public decimal Amount { get; set; }
            public string CalMethod { get; set; }
            public int FeeSort { get; set; }
            public string ItemName { get; set; }
            public int PayFormID { get; set; }
            public decimal Rate { get; set; }
        }
    }

    public class TrPayFormRule : TableRule<TrPayFormRule, TrPayFormRule.Entity>
    {
        /// <summary>
        /// PayFormType and PayformName are strings; note the lower-case f in PayformName, which
        /// conditions must match.
        /// </summary>
        public ColumnClip Iid, PayFormType, PayformName, ProjID;
        public TrPayFormRule() : base("TrPayForm") { }

        public class Entity
        {
            public int Iid { get; set; }
            public string PayFormType { get; set; }
            public string PayformName { get; set; }
            public int ProjID { get; set; }
        }
    }

    public class TrProvinceRule : TableRule<TrProvinceRule, TrProvinceRule.Entity>
    {
        /// <summary>
        /// A rule with empty Keys; ProvinceID is a long.
        /// </summary>
        public ColumnClip ProvinceID, ProvinceName;
        public TrProvinceRule() : base("TrProvince") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public long ProvinceID { get; set; }
            public string ProvinceName { get; set; }
        }
    }

    public class TrRgsDetailRule : TableRule<TrRgsDetailRule, TrRgsDetailRule.Entity>
    {
        /// <summary>
        /// A rule with empty Keys; Room is a string and OrderID is an int.
        /// </summary>
        public ColumnClip OrderID, Room;
        public TrRgsDetailRule() : base("TrRgsDetail") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public int OrderID { get; set; }
            public string Room { get; set; }
        }
    }

    public class TrRoomRule : TableRule<TrRoomRule, TrRoomRule.Entity>
    {
        /// <summary>
        /// Price and the three areas are decimals, while Floor, No, Room and Unit are strings.
        /// </summary>
        public ColumnClip BldArea, BldID, Floor, Iid, No, Price, ProjID, Room, RoomCode, Status, TnArea, Unit, YardArea;
        public TrRoomRule() : base("TrRoom") { }
        /// <summary>
        /// The usual Iid lookup; this.Iid is the column and the parameter is the value.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public decimal BldArea { get; set; }
            public int BldID { get; set; }
            public string Floor { get; set; }
            public int Iid { get; set; }
            public string No { get; set; }
            public decimal Price { get; set; }
            public int ProjID { get; set; }
            public string Room { get; set; }
            public string RoomCode { get; set; }
            public string Status { get; set; }
            public decimal TnArea { get; set; }
            public string Unit { get; set; }
            public decimal YardArea { get; set; }
        }
    }

    public class TrSaleModiApplyRule : TableRule<TrSaleModiApplyRule, TrSaleModiApplyRule.Entity>
    {
        /// <summary>
        /// ApplyDate and QsDate are DateTimes, but ApprDate is a string.
        /// </summary>
        public ColumnClip AftTotal, ApplyDate, ApprDate, ApprStep, AuditStation, AuditStatus, BefTotal, BgCost, BgNo, BgNr, BgRatio, BgType, CalculateBasis, CjPrice, Iid, IsBackFeiYong, IsCharge, IsClear, IsDelete, Jhuawei, JjArea, Memo, QsDate, RoomID, SaleID, SchemeNum;
        public TrSaleModiApplyRule() : base("TrSaleModiApply") { }

        public class Entity
        {
            public decimal AftTotal { get; set; }
            public DateTime ApplyDate { get; set; }
            public string ApprDate { get; set; }
            public int ApprStep { get; set; }
            public string AuditStation { get; set; }
            /// <summary>
            /// AuditStatus, BgCost, IsBackFeiYong, IsCharge and IsClear are bytes, so each holds 0
            /// to 255; IsDelete is an int.
            /// </summary>
            public byte AuditStatus { get; set; }
            public decimal BefTotal { get; set; }
            public byte BgCost { get; set; }
            public string BgNo { get; set; }
            public string BgNr { get; set; }
            /// <summary>
            /// BgRatio is a float, the only binary floating-point value in this entity; AftTotal,
            /// BefTotal, CjPrice and JjArea are decimals.
            /// </summary>
            public float BgRatio { get; set; }
            public string BgType { get; set; }
            public string CalculateBasis { get; set; }
            public decimal CjPrice { get; set; }
            public int Iid { get; set; }
            public byte IsBackFeiYong { get; set; }
            public byte IsCharge { get; set; }
            public byte IsClear { get; set; }
            public int IsDelete { get; set; }
            public string Jhuawei { get; set; }
            public decimal JjArea { get; set; }
            public string Memo { get; set; }
            public DateTime QsDate { get; set; }
            public int RoomID { get; set; }
            public int SaleID { get; set; }
            public int SchemeNum { get; set; }
        }
    }

    public class TrSaleServiceRule : TableRule<TrSaleServiceRule, TrSaleServiceRule.Entity>
    {
        /// <summary>
        /// Many of these column names also appear in TrContractRule (for example TaxState, SwzcDate
        /// and HtBaNo); this rule maps them separately and adds ContractID.
        /// </summary>
        public ColumnClip AjLoanDate, AjState, Ajft, Ajhth, Ajjezc, Ajlx, Ajnx, Ajqsffyh, Api, BDate, BRcvDate, BRcvMemo, BRcvNextDate, BRcvState, BaDate, BankGetFund, BankJbr, Bbcrkr, BcdknsjClFinishDate, BcdknsjFpQuZfFinishDate, BcdknsjMemo, BcdknsjNotPayReason, BcdknsjReceiveDate, BcdknsjState, BgnDate, BqdyfkJbr, CFilingDate, CState, CompleteDate, ContractID, Cqbdcfph, Cqblfs, Cqfflx, Cqjzh, Cqlqr, Cqqzh, Cqstbh, Cqzh, Cqzjrq, CreateBy, CreateDate, CreateID, CurrProcOrder, DataSource, Dbwzcfy, Djfj, Djhtbh, Djygt, DongchaCode, DongchaDate, Dyfqr, Dyfqrzjzl, Dytsdjjg, Dytsdzblr, Dytsdzblrzjzl, Dytsfdh, Dytsjjh, DzpzNo, DzsphzNo, Dzsphzlsh, EndDate, Fhf, Fhfsllx, Gbssj, Ghk, Ghksllx, Gsfsl, HbId, HkzzsDzpzh, HkzzsDzzzlsh, HtBaNo, Hzdjf, Iid, IsFull, IsFullFill, IsGjjdk, IsRevertCb, IsSendxxCb, Jkf, Jkfsllx, Jkfx, Jrkys, Khgz, NotRcvFile, OverRate, PayBank, ProjID, Qzms, RHMemo, RHRcvDate, RHRcvNextDate, RHRcvState, Remark, Rhfhyy, ServiceItem, ServiceMemo, ServiceName, ServiceProc, Sffh, Sfsh, Sqwtskzk, Sqyj, SqzAddress, SuperviseBank, SuperviseNo, SwsjNo, SwzcBbspzh, SwzcDate, SwzcFddbrxm, SwzcFkr, SwzcJe, SwzcMemo, SwzcNextDate, SwzcPzjejsr, SwzcPzylsr, SwzcState, TaxCompleteDate, TaxMemo, TaxNotPayReason, TaxOver3Y2Y, TaxRaiseDate, TaxReceiveDate, TaxState, WfSjr, WfSjrzjzl, Wsfyws, Wzhfond, YGDJMemo, YGDJRcvDate, YGDJRcvDate2, YGDJRcvDate3, YRcvNextDate, YRcvState, YaYrcvDate, YaYrcvMemo, YaYrcvNextDate, YaYrcvState, Yadzzj, Yajzrq, Yasl, Yawr, Yazdr, Ycsprxx, Yhbl, Yhfht, Ysqzsd, Zjsf, Zydah;
        public TrSaleServiceRule() : base("TrSaleService") { }
        /// <summary>
        /// The usual Iid lookup for a sale-service row.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public DateTime? AjLoanDate { get; set; }
            public string AjState { get; set; }
            /// <summary>
            /// Ajft, Ajjezc, Ajlx, Ajnx and Ajqsffyh are nullable ints, and Api is a nullable
            /// double.
            /// </summary>
            public int? Ajft { get; set; }
            public string Ajhth { get; set; }
            public int? Ajjezc { get; set; }
            public int? Ajlx { get; set; }
            public int? Ajnx { get; set; }
            public int? Ajqsffyh { get; set; }
            public double? Api { get; set; }
            public DateTime? BDate { get; set; }
            public DateTime? BRcvDate { get; set; }
            public string BRcvMemo { get; set; }
            public DateTime? BRcvNextDate { get; set; }
            public string BRcvState { get; set; }
            /// <summary>
            /// BaDate, BgnDate, CreateDate and EndDate are non-nullable here, whereas BaDate in
            /// TrContract is nullable.
            /// </summary>
            public DateTime BaDate { get; set; }
            public decimal? BankGetFund { get; set; }
            public string BankJbr { get; set; }
            public string Bbcrkr { get; set; }
            public DateTime? BcdknsjClFinishDate { get; set; }
            public DateTime? BcdknsjFpQuZfFinishDate { get; set; }
            public string BcdknsjMemo { get; set; }
            public string BcdknsjNotPayReason { get; set; }
            public DateTime? BcdknsjReceiveDate { get; set; }
            public string BcdknsjState { get; set; }
            public DateTime BgnDate { get; set; }
            public string BqdyfkJbr { get; set; }
            public DateTime? CFilingDate { get; set; }
            public string CState { get; set; }
            public DateTime? CompleteDate { get; set; }
            public int ContractID { get; set; }
            public string Cqbdcfph { get; set; }
            public string Cqblfs { get; set; }
            public string Cqfflx { get; set; }
            public string Cqjzh { get; set; }
            public string Cqlqr { get; set; }
            public string Cqqzh { get; set; }
            public string Cqstbh { get; set; }
            public string Cqzh { get; set; }
            public DateTime? Cqzjrq { get; set; }
            public string CreateBy { get; set; }
            public DateTime CreateDate { get; set; }
            public int CreateID { get; set; }
            /// <summary>
            /// CurrProcOrder is an int, the same type as TrSaleServiceProcSet.Entity.ProcOrder.
            /// </summary>
            public int CurrProcOrder { get; set; }
            public string DataSource { get; set; }
            public string Dbwzcfy { get; set; }
            public string Djfj { get; set; }
            public string Djhtbh { get; set; }
            public string Djygt { get; set; }
            public string DongchaCode { get; set; }
            public DateTime? DongchaDate { get; set; }
            public string Dyfqr { get; set; }
            public string Dyfqrzjzl { get; set; }
            public string Dytsdjjg { get; set; }
            public string Dytsdzblr { get; set; }
            public string Dytsdzblrzjzl { get; set; }
            public string Dytsfdh { get; set; }
            public string Dytsjjh { get; set; }
            public string DzpzNo { get; set; }
            public string DzsphzNo { get; set; }
            public string Dzsphzlsh { get; set; }
            public DateTime EndDate { get; set; }
            public string Fhf { get; set; }
            public string Fhfsllx { get; set; }
            public string Gbssj { get; set; }
            public string Ghk { get; set; }
            public string Ghksllx { get; set; }
            public DateTime? Gsfsl { get; set; }
            public int HbId { get; set; }
            public string HkzzsDzpzh { get; set; }
            public string HkzzsDzzzlsh { get; set; }
            public string HtBaNo { get; set; }
            public string Hzdjf { get; set; }
            public int Iid { get; set; }
            public int IsFull { get; set; }
            public int IsFullFill { get; set; }
            public string IsGjjdk { get; set; }
            public string IsRevertCb { get; set; }
            public string IsSendxxCb { get; set; }
            public string Jkf { get; set; }
            public string Jkfsllx { get; set; }
            public string Jkfx { get; set; }
            public decimal? Jrkys { get; set; }
            public string Khgz { get; set; }
            public string NotRcvFile { get; set; }
            public decimal? OverRate { get; set; }
            public string PayBank { get; set; }
            public int ProjID { get; set; }
            public string Qzms { get; set; }
            public string RHMemo { get; set; }
            public DateTime? RHRcvDate { get; set; }
            public DateTime? RHRcvNextDate { get; set; }
            public string RHRcvState { get; set; }
            public string Remark { get; set; }
            public string Rhfhyy { get; set; }
            public string ServiceItem { get; set; }
            public string ServiceMemo { get; set; }
            public string ServiceName { get; set; }
            public string ServiceProc { get; set; }
            public string Sffh { get; set; }
            public string Sfsh { get; set; }
            public string Sqwtskzk { get; set; }
            public string Sqyj { get; set; }
            public string SqzAddress { get; set; }
            public string SuperviseBank { get; set; }
            public string SuperviseNo { get; set; }
            public string SwsjNo { get; set; }
            public string SwzcBbspzh { get; set; }
            public DateTime? SwzcDate { get; set; }
            public string SwzcFddbrxm { get; set; }
            public string SwzcFkr { get; set; }
            public decimal? SwzcJe { get; set; }
            public string SwzcMemo { get; set; }
            public DateTime? SwzcNextDate { get; set; }
            public DateTime? SwzcPzjejsr { get; set; }
            public DateTime? SwzcPzylsr { get; set; }
            public string SwzcState { get; set; }
            public DateTime? TaxCompleteDate { get; set; }
            public string TaxMemo { get; set; }
            public string TaxNotPayReason { get; set; }
            public string TaxOver3Y2Y { get; set; }
            public DateTime? TaxRaiseDate { get; set; }
            public DateTime? TaxReceiveDate { get; set; }
            public string TaxState { get; set; }
            public string WfSjr { get; set; }
            public string WfSjrzjzl { get; set; }
            public decimal? Wsfyws { get; set; }
            public decimal? Wzhfond { get; set; }
            public string YGDJMemo { get; set; }
            public DateTime? YGDJRcvDate { get; set; }
            public DateTime? YGDJRcvDate2 { get; set; }
            public DateTime? YGDJRcvDate3 { get; set; }
            public DateTime? YRcvNextDate { get; set; }
            public string YRcvState { get; set; }
            public DateTime? YaYrcvDate { get; set; }
            public string YaYrcvMemo { get; set; }
            public DateTime? YaYrcvNextDate { get; set; }
            public string YaYrcvState { get; set; }
            public DateTime? Yadzzj { get; set; }
            public DateTime? Yajzrq { get; set; }
            public string Yasl { get; set; }
            public string Yawr { get; set; }
            public string Yazdr { get; set; }
            public string Ycsprxx { get; set; }
            public string Yhbl { get; set; }
            public DateTime? Yhfht { get; set; }
            public string Ysqzsd { get; set; }
            public string Zjsf { get; set; }
            public DateTime? Zydah { get; set; }
        }
    }

    public class TrSaleServiceProcRule : TableRule<TrSaleServiceProcRule, TrSaleServiceProcRule.Entity>
    {
        /// <summary>
        /// SaleServiceID is an int, like TrSaleService.Entity.Iid; ProcID is a string.
        /// </summary>
        public ColumnClip CompleteDate, CreateBy, CreateDate, CreateID, DataSource, Iid, Jbr, ProcID, ProcMemo, SaleServiceID, ServiceProc;
        public TrSaleServiceProcRule() : base("TrSaleServiceProc") { }
        /// <summary>
        /// The usual Iid lookup for a proc row.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            /// <summary>
            /// CompleteDate is non-nullable here, while TrSaleService.Entity.CompleteDate is
            /// nullable.
            /// </summary>
            public DateTime CompleteDate { get; set; }
            public string CreateBy { get; set; }
            public DateTime CreateDate { get; set; }
            public int CreateID { get; set; }
            public string DataSource { get; set; }
            public int Iid { get; set; }
            public string Jbr { get; set; }
            public string ProcID { get; set; }
            public string ProcMemo { get; set; }
            public int SaleServiceID { get; set; }
            public string ServiceProc { get; set; }
        }
    }

    public class TrSaleServiceProcSetRule : TableRule<TrSaleServiceProcSetRule, TrSaleServiceProcSetRule.Entity>
    {
        /// <summary>
        /// ProcDay, ProcOrder and Sequence are ints, and ProcID is a string, as in
        /// TrSaleServiceProc.
        /// </summary>
        public ColumnClip Iid, ProcDay, ProcID, ProcName, ProcOrder, Sequence, ServiceID, ServiceProc;
        public TrSaleServiceProcSetRule() : base("TrSaleServiceProcSet") { }

        public class Entity
        {
            public int Iid { get; set; }
            public int ProcDay { get; set; }
            public string ProcID { get; set; }
            public string ProcName { get; set; }
            public int ProcOrder { get; set; }
            public int Sequence { get; set; }
            public int ServiceID { get; set; }
            public string ServiceProc { get; set; }
        }
    }

    public class TrSaleServiceRecordRule : TableRule<TrSaleServiceRecordRule, TrSaleServiceRecordRule.Entity>
    {
        /// <summary>
        /// A rule with empty Keys; OprDate is a non-nullable DateTime, and UserName and UserOpr are
        /// strings.
        /// </summary>
        public ColumnClip ContractID, DataSource, OprDate, SaleServiceID, SaleServiceProc, UserName, UserOpr;
        public TrSaleServiceRecordRule() : base("TrSaleServiceRecord") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public int ContractID { get; set; }
            public string DataSource { get; set; }
            public DateTime OprDate { get; set; }
            public int SaleServiceID { get; set; }
            public string SaleServiceProc { get; set; }
            public string UserName { get; set; }
            public string UserOpr { get; set; }
        }
    }

    public class TrSaleServiceSetRule : TableRule<TrSaleServiceSetRule, TrSaleServiceSetRule.Entity>
    {
        /// <summary>
        /// BgnDay is an int while EndDay is a string.
        /// </summary>
        public ColumnClip Action, BgnDay, EndDay, Iid, ProjID, ServiceItem;
        public TrSaleServiceSetRule() : base("TrSaleServiceSet") { }

        public class Entity
        {
            public string Action { get; set; }
            public int BgnDay { get; set; }
            public string EndDay { get; set; }
            public int Iid { get; set; }
            public int ProjID { get; set; }
            public string ServiceItem { get; set; }
        }
    }

    public class TrTradeRule : TableRule<TrTradeRule, TrTradeRule.Entity>
    {
        /// <summary>
        /// CstAllName is a string, and CstID1, Iid and RoomID are ints.
        /// </summary>
        public ColumnClip CstAllName, CstID1, Iid, RoomID;
        public TrTradeRule() : base("TrTrade") { }

        public class Entity
        {
            public string CstAllName { get; set; }
            public int CstID1 { get; set; }
            public int Iid { get; set; }
            public int RoomID { get; set; }
        }
    }

    public class TrTrade2CstRule : TableRule<TrTrade2CstRule, TrTrade2CstRule.Entity>
    {
        /// <summary>
        /// A rule with empty Keys; IsMainLinkMan is an int.
        /// </summary>
        public ColumnClip CstID, IsMainLinkMan, TradeID;
        public TrTrade2CstRule() : base("TrTrade2Cst") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public int CstID { get; set; }
            public int IsMainLinkMan { get; set; }
            public int TradeID { get; set; }
        }
    }

    public class TrVoucherRule : TableRule<TrVoucherRule, TrVoucherRule.Entity>
    {
        /// <summary>
        /// Amount and RmbAmount are nullable decimals while PosAmount is not; Pzno is an int here
        /// but a string in TrGetin.
        /// </summary>
        public ColumnClip Amount, AmtProp, AppID, BatchNo, BpDate, BuID, Bz, ChequeNo, CurrencyProp, DsfeeQkdID, EntityType, ExRate, ExRateProp, FactDzDate, Fgroup, Fkpc, FsettlCode, FsettleNo, GetinID, HiddenState, IfReport, Iid, InputId, Inputman, InvoDetailID, InvoNO, Invotype, IsInApp, Jkr, KpDate, Kpr, LoanBank, MsreplTranVersion, OASpdh, OutDate, PayBank, PayBankAcct, PayBankNo, PayFormCode, PayFormName, PayMode, PosAmount, ProjID, Pzno, ReceiveBankA, ReceiveBankB, ReceiveBankC, ReceiveBankID, Remark, RmbAmount, RmbAmountProp, RoomID, RuleIid, RzBank, RzDate, SaleID, SaleType, SkManID, SkManName, SkName, SkNo, SpMemo, TradeID, VouchCode, VouchState, VouchStatus, VouchType, ZskCstID, Zy;
        public TrVoucherRule() : base("TrVoucher") { }

        public class Entity
        {
            public decimal? Amount { get; set; }
            public string AmtProp { get; set; }
            public int AppID { get; set; }
            public string BatchNo { get; set; }
            public DateTime BpDate { get; set; }
            /// <summary>
            /// BuID is a long, while the other ids in this entity are ints.
            /// </summary>
            public long BuID { get; set; }
            public string Bz { get; set; }
            public string ChequeNo { get; set; }
            public string CurrencyProp { get; set; }
            public int DsfeeQkdID { get; set; }
            public string EntityType { get; set; }
            public decimal ExRate { get; set; }
            public string ExRateProp { get; set; }
            public DateTime FactDzDate { get; set; }
            public string Fgroup { get; set; }
            public string Fkpc { get; set; }
            public string FsettlCode { get; set; }
            public string FsettleNo { get; set; }
            public int GetinID { get; set; }
            public int HiddenState { get; set; }
            public string IfReport { get; set; }
            public int Iid { get; set; }
            public int InputId { get; set; }
            public string Inputman { get; set; }
            public int InvoDetailID { get; set; }
            public string InvoNO { get; set; }
            public string Invotype { get; set; }
            public int IsInApp { get; set; }
            public string Jkr { get; set; }
            public DateTime KpDate { get; set; }
            /// <summary>
            /// Kpr is a string; Kit.AppUser.Kpr returns the signed-in user name from the session as
            /// a string.
            /// </summary>
            public string Kpr { get; set; }
            public string LoanBank { get; set; }
            public int MsreplTranVersion { get; set; }
            public string OASpdh { get; set; }
            /// <summary>
            /// OutDate is the only nullable date; BpDate, FactDzDate, KpDate and RzDate default to
            /// DateTime.MinValue.
            /// </summary>
            public DateTime? OutDate { get; set; }
            public string PayBank { get; set; }
            public string PayBankAcct { get; set; }
            public string PayBankNo { get; set; }
            public string PayFormCode { get; set; }
            public string PayFormName { get; set; }
            public string PayMode { get; set; }
            public decimal PosAmount { get; set; }
            public int ProjID { get; set; }
            public int Pzno { get; set; }
            public string ReceiveBankA { get; set; }
            public string ReceiveBankB { get; set; }
            public string ReceiveBankC { get; set; }
            public int ReceiveBankID { get; set; }
            public string Remark { get; set; }
            public decimal? RmbAmount { get; set; }
            public string RmbAmountProp { get; set; }
            public int RoomID { get; set; }
            public int RuleIid { get; set; }
            public string RzBank { get; set; }
            public DateTime RzDate { get; set; }
            public int SaleID { get; set; }
            public string SaleType { get; set; }
            public int SkManID { get; set; }
            public string SkManName { get; set; }
            public string SkName { get; set; }
            public string SkNo { get; set; }
            public string SpMemo { get; set; }
            public int TradeID { get; set; }
            public string VouchCode { get; set; }
            public int VouchState { get; set; }
            public string VouchStatus { get; set; }
            public string VouchType { get; set; }
            public int ZskCstID { get; set; }
            public string Zy { get; set; }
        }
    }

    /// <summary>
    /// Though named View, this class derives from TableRule like the others, over the name TrYjQrb.
    /// </summary>
    public class TrYjQrbView : TableRule<TrYjQrbView, TrYjQrbView.Entity>
    {
        public ColumnClip Iid, IsBuJf, IsBuJhcCpltion, IsBuTraFin;
        public TrYjQrbView() : base("TrYjQrb") { }

        public class Entity
        {
            public int Iid { get; set; }
            public int IsBuJf { get; set; }
            public int IsBuJhcCpltion { get; set; }
            public int IsBuTraFin { get; set; }
        }
    }

    public class TrYjjsRule : TableRule<TrYjjsRule, TrYjjsRule.Entity>
    {
        /// <summary>
        /// SubmitYj, SubmitYjChuan, lpYj and lpYjChuan are decimals while XcYj is a string; the lp*
        /// names start lower-case as written.
        /// </summary>
        public ColumnClip Buid, ContractID, Iid, IsFinished, IsSubmit, OppID, SubmitYj, SubmitYjChuan, XcYj, YwRefGw, lpYj, lpYjChuan;
        public TrYjjsRule() : base("TrYjjs") { }
        /// <summary>
        /// The usual Iid lookup for a commission row.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public long Buid { get; set; }
            public int ContractID { get; set; }
            public int Iid { get; set; }
            public int IsFinished { get; set; }
            public int IsSubmit { get; set; }
            public int OppID { get; set; }
            public decimal SubmitYj { get; set; }
            public decimal SubmitYjChuan { get; set; }
            public string XcYj { get; set; }
            /// <summary>
            /// YwRefGw is a long, while ContractID and OppID are ints.
            /// </summary>
            public long YwRefGw { get; set; }
            public decimal lpYj { get; set; }
            public decimal lpYjChuan { get; set; }
        }
    }

    public class TrYsAjMaterialRule : TableRule<TrYsAjMaterialRule, TrYsAjMaterialRule.Entity>
    {
        /// <summary>
        /// A rule with empty Keys; ModiDate is non-nullable and IsApprove is an int.
        /// </summary>
        public ColumnClip AjCodeList, AlterBy, AlterMessage, AlterType, IsApprove, ModiDate, No, ProjID, RoomID, Status, Ywy;
        public TrYsAjMaterialRule() : base("TrYsAjMaterial") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string AjCodeList { get; set; }
            public string AlterBy { get; set; }
            public string AlterMessage { get; set; }
            public string AlterType { get; set; }
            public int IsApprove { get; set; }
            public DateTime ModiDate { get; set; }
            public string No { get; set; }
            public int ProjID { get; set; }
            public int RoomID { get; set; }
            public string Status { get; set; }
            public string Ywy { get; set; }
        }
    }
}

namespace MyEnt
{
    public static partial class dbr
    {
        public static partial class Crm
        {
            /// <summary>
            /// One shared instance per rule. CheckChkField in CrmForms.cs reads TrCustomer through
            /// this same class, and CrmEntityExtension saves through TrContact and TrCstRelation
            /// here.
            /// </summary>
            public static readonly CrmGroup.TrAreaBcFaSetRule TrAreaBcFaSet = new CrmGroup.TrAreaBcFaSetRule();
            public static readonly CrmGroup.TrBankRule TrBank = new CrmGroup.TrBankRule();
            public static readonly CrmGroup.TrBatchPassRule TrBatchPass = new CrmGroup.TrBatchPassRule();
            public static readonly CrmGroup.TrBatchPass2TradeRule TrBatchPass2Trade = new CrmGroup.TrBatchPass2TradeRule();
            public static readonly CrmGroup.TrBcWorkRule TrBcWork = new CrmGroup.TrBcWorkRule();
            public static readonly CrmGroup.TrBczlmxRule TrBczlmx = new CrmGroup.TrBczlmxRule();
            public static readonly CrmGroup.TrBuildProductTypeRule TrBuildProductType = new CrmGroup.TrBuildProductTypeRule();
            public static readonly CrmGroup.TrBuildingRule TrBuilding = new CrmGroup.TrBuildingRule();
            public static readonly CrmGroup.TrCityRule TrCity = new CrmGroup.TrCityRule();
            public static readonly CrmGroup.TrContactRule TrContact = new CrmGroup.TrContactRule();
            public static readonly CrmGroup.TrContractRule TrContract = new CrmGroup.TrContractRule();
            /// <summary>
            /// The partial helpers of TrCstAttachRule, such as Ins and Upd, run on this instance
            /// when called as dbr.Crm.TrCstAttach.
            /// </summary>
            public static readonly CrmGroup.TrCstAttachRule TrCstAttach = new CrmGroup.TrCstAttachRule();
            public static readonly CrmGroup.TrCstAttributeRule TrCstAttribute = new CrmGroup.TrCstAttributeRule();
            public static readonly CrmGroup.TrCstRelationRule TrCstRelation = new CrmGroup.TrCstRelationRule();
            public static readonly CrmGroup.TrCustomerRule TrCustomer = new CrmGroup.TrCustomerRule();
            public static readonly CrmGroup.TrDistrictRule TrDistrict = new CrmGroup.TrDistrictRule();
            public static readonly CrmGroup.TrDsfeeQkMxRule TrDsfeeQkMx = new CrmGroup.TrDsfeeQkMxRule();
            public static readonly CrmGroup.TrDsfeeQkdRule TrDsfeeQkd = new CrmGroup.TrDsfeeQkdRule();
            public static readonly CrmGroup.TrFeeRule TrFee = new CrmGroup.TrFeeRule();
            public static readonly CrmGroup.TrGetinRule TrGetin = new CrmGroup.TrGetinRule();
            public static readonly CrmGroup.TrHxSetRule TrHxSet = new CrmGroup.TrHxSetRule();
            public static readonly CrmGroup.TrInvoiceDetailRule TrInvoiceDetail = new CrmGroup.TrInvoiceDetailRule();
            public static readonly CrmGroup.TrJobNewRule TrJobNew = new CrmGroup.TrJobNewRule();
            public static readonly CrmGroup.TrJobNewMxRule TrJobNewMx = new CrmGroup.TrJobNewMxRule();
            public static readonly CrmGroup.TrOpp2CstRule TrOpp2Cst = new CrmGroup.TrOpp2CstRule();
            public static readonly CrmGroup.TrOpp2FpjlRule TrOpp2Fpjl = new CrmGroup.TrOpp2FpjlRule();
            public static readonly CrmGroup.TrOpp2GjRule TrOpp2Gj = new CrmGroup.TrOpp2GjRule();
            public static readonly CrmGroup.TrOpp2XqRule TrOpp2Xq = new CrmGroup.TrOpp2XqRule();
            public static readonly CrmGroup.TrOpportunityRule TrOpportunity = new CrmGroup.TrOpportunityRule();
            public static readonly CrmGroup.TrOrderRule TrOrder = new CrmGroup.TrOrderRule();
            public static readonly CrmGroup.TrOrderFeeTmpRule TrOrderFeeTmp = new CrmGroup.TrOrderFeeTmpRule();
            public static readonly CrmGroup.TrOrderTmpRule TrOrderTmp = new CrmGroup.TrOrderTmpRule();
            public static readonly CrmGroup.TrPayDetailRule TrPayDetail = new CrmGroup.TrPayDetailRule();
            public static readonly CrmGroup.TrPayFormRule TrPayForm = new CrmGroup.TrPayFormRule();
            public static readonly CrmGroup.TrProvinceRule TrProvince = new CrmGroup.TrProvinceRule();
            public static readonly CrmGroup.TrRgsDetailRule TrRgsDetail = new CrmGroup.TrRgsDetailRule();
            public static readonly CrmGroup.TrRoomRule TrRoom = new CrmGroup.TrRoomRule();
            public static readonly CrmGroup.TrSaleModiApplyRule TrSaleModiApply = new CrmGroup.TrSaleModiApplyRule();
            public static readonly CrmGroup.TrSaleServiceRule TrSaleService = new CrmGroup.TrSaleServiceRule();
            public static readonly CrmGroup.TrSaleServiceProcRule TrSaleServiceProc = new CrmGroup.TrSaleServiceProcRule();
            public static readonly CrmGroup.TrSaleServiceProcSetRule TrSaleServiceProcSet = new CrmGroup.TrSaleServiceProcSetRule();
            public static readonly CrmGroup.TrSaleServiceRecordRule TrSaleServiceRecord = new CrmGroup.TrSaleServiceRecordRule();
            public static readonly CrmGroup.TrSaleServiceSetRule TrSaleServiceSet = new CrmGroup.TrSaleServiceSetRule();
            public static readonly CrmGroup.TrTradeRule TrTrade = new CrmGroup.TrTradeRule();
            public static readonly CrmGroup.TrTrade2CstRule TrTrade2Cst = new CrmGroup.TrTrade2CstRule();
            public static readonly CrmGroup.TrVoucherRule TrVoucher = new CrmGroup.TrVoucherRule();
            /// <summary>
            /// The field name drops the View suffix of its class name.
            /// </summary>
            public static readonly CrmGroup.TrYjQrbView TrYjQrb = new CrmGroup.TrYjQrbView();
            public static readonly CrmGroup.TrYjjsRule TrYjjs = new CrmGroup.TrYjjsRule();
            public static readonly CrmGroup.TrYsAjMaterialRule TrYsAjMaterial = new CrmGroup.TrYsAjMaterialRule();
        }
    }
}
