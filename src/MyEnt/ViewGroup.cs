/*
 * Declares twenty-two view rules, each a TableRule subclass that passes itself and its nested
 * Entity as type arguments, hands a name string to the base constructor and lists its columns as
 * public ColumnClip fields, mostly mirrored one to one by Entity properties. Seventeen of them
 * override Keys with an empty array. The five that do not (VSStation, VWRInst, VWRInstFull,
 * VknProperty and VrClientOpp) keep the base class's virtual Keys. Three add a FindBy helper that
 * pairs one ColumnClip field with a caller's value. The partial dbr.View class at the end holds
 * one static instance of each rule, so callers going through it share those instances.
 */
using System;
using MyCmn;
using MyOql;

namespace MyEnt.ViewGroup
{
    /// <summary>
    /// Nine columns mapped under the VFRMTopic name. Replies, Views and Lastpost are typed as
    /// strings in Entity, so code that sorts them numerically or adds them must convert first.
    /// ForumId is an int and Tid is a long.
    /// </summary>
    public class VFRMTopicRule : TableRule<VFRMTopicRule, VFRMTopicRule.Entity>
    {
        public ColumnClip ForumId, ForumName, Lastpost, Lastposter, Poster, Replies, Tid, Title, Views;
        public VFRMTopicRule() : base("VFRMTopic") { }
        /// <summary>
        /// Each read allocates a new zero-length array, so no key column names are listed; every
        /// other empty Keys override in this group follows the same pattern.
        /// </summary>
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public int ForumId { get; set; }
            public string ForumName { get; set; }
            public string Lastpost { get; set; }
            public string Lastposter { get; set; }
            public string Poster { get; set; }
            public string Replies { get; set; }
            public long Tid { get; set; }
            public string Title { get; set; }
            public string Views { get; set; }
        }
    }

    /// <summary>
    /// Three string columns. Uid is a string here, while most other rules type their id columns as
    /// int or long, so a comparison against those ids needs a conversion.
    /// </summary>
    public class VFRMUserRule : TableRule<VFRMUserRule, VFRMUserRule.Entity>
    {
        public ColumnClip Password, Uid, Usercode;
        public VFRMUserRule() : base("VFRMUser") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string Password { get; set; }
            public string Uid { get; set; }
            public string Usercode { get; set; }
        }
    }

    /// <summary>
    /// There is no Keys override here, so the base class's virtual Keys applies. Iid is a long but
    /// ParentStationID is an int, so a parent value held in Entity is limited to int range even
    /// though Iid is not.
    /// </summary>
    public class VSStationRule : TableRule<VSStationRule, VSStationRule.Entity>
    {
        public ColumnClip HierarchyOrder, Iid, ParentStationID, StationName, StationType;
        public VSStationRule() : base("VSStation") { }

        public class Entity
        {
            public int HierarchyOrder { get; set; }
            public long Iid { get; set; }
            public int ParentStationID { get; set; }
            public string StationName { get; set; }
            public int StationType { get; set; }
        }
    }

    /// <summary>
    /// Two columns, a long InstId and a string ApplyDeptID, mirrored one to one by the Entity
    /// properties.
    /// </summary>
    public class VWRApplyDeptIDRule : TableRule<VWRApplyDeptIDRule, VWRApplyDeptIDRule.Entity>
    {
        public ColumnClip ApplyDeptID, InstId;
        public VWRApplyDeptIDRule() : base("VWRApplyDeptID") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string ApplyDeptID { get; set; }
            public long InstId { get; set; }
        }
    }

    /// <summary>
    /// Two long columns; each Entity instance holds a single InstId and UserId pair.
    /// </summary>
    public class VWRAssigneeByNowRule : TableRule<VWRAssigneeByNowRule, VWRAssigneeByNowRule.Entity>
    {
        public ColumnClip InstId, UserId;
        public VWRAssigneeByNowRule() : base("VWRAssigneeByNow") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public long InstId { get; set; }
            public long UserId { get; set; }
        }
    }

    /// <summary>
    /// Like VSStation, it keeps the base Keys. Status is an int here, whereas VWRInstStepFull and
    /// VWRInstStepFullSeq type their Status as a string.
    /// </summary>
    public class VWRInstRule : TableRule<VWRInstRule, VWRInstRule.Entity>
    {
        public ColumnClip CreatedDate, FormData, Iid, Status;
        public VWRInstRule() : base("VWRInst") { }

        public class Entity
        {
            /// <summary>
            /// DateTime is a non-nullable value type, so a new Entity holds DateTime.MinValue here
            /// until it is set.
            /// </summary>
            public DateTime CreatedDate { get; set; }
            public string FormData { get; set; }
            public long Iid { get; set; }
            public int Status { get; set; }
        }
    }

    /// <summary>
    /// Thirteen columns with the base Keys. Creator is a long id held next to the text column
    /// CreatorName, and Status is an int paired with StatusName.
    /// </summary>
    public class VWRInstFullRule : TableRule<VWRInstFullRule, VWRInstFullRule.Entity>
    {
        public ColumnClip Assignees, Creator, CreatorName, FormData, Iid, ModifiedDate, Now, StartTime, Status, StatusName, StepName, StepStartTime, Type;
        public VWRInstFullRule() : base("VWRInstFull") { }

        public class Entity
        {
            public string Assignees { get; set; }
            public long Creator { get; set; }
            public string CreatorName { get; set; }
            public string FormData { get; set; }
            public long Iid { get; set; }
            public DateTime ModifiedDate { get; set; }
            /// <summary>
            /// Now is typed as a string, unlike the three DateTime properties beside it, so nothing
            /// in this class treats it as a date.
            /// </summary>
            public string Now { get; set; }
            public DateTime StartTime { get; set; }
            public int Status { get; set; }
            public string StatusName { get; set; }
            public string StepName { get; set; }
            public DateTime StepStartTime { get; set; }
            public string Type { get; set; }
        }
    }

    /// <summary>
    /// A single InstId column with an empty key list; its Entity holds only that long value.
    /// </summary>
    public class VWRInstStepRule : TableRule<VWRInstStepRule, VWRInstStepRule.Entity>
    {
        public ColumnClip InstId;
        public VWRInstStepRule() : base("VWRInstStep") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public long InstId { get; set; }
        }
    }

    /// <summary>
    /// Fourteen columns. Status and Type are strings here, and each is paired with a StatusName or
    /// TypeName text column; UserId is a long next to the string UserCode and UserName.
    /// </summary>
    public class VWRInstStepFullRule : TableRule<VWRInstStepFullRule, VWRInstStepFullRule.Entity>
    {
        public ColumnClip Description, Duration, InstId, IsEmptyAllowed, Name, Seq, Status, StatusName, Step, Type, TypeName, UserCode, UserId, UserName;
        public VWRInstStepFullRule() : base("VWRInstStepFull") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string Description { get; set; }
            public string Duration { get; set; }
            public long InstId { get; set; }
            /// <summary>
            /// IsEmptyAllowed is an int rather than a bool, so callers test it against numbers; the
            /// three Seq variants below type it the same way.
            /// </summary>
            public int IsEmptyAllowed { get; set; }
            public string Name { get; set; }
            public int Seq { get; set; }
            public string Status { get; set; }
            public string StatusName { get; set; }
            public int Step { get; set; }
            public string Type { get; set; }
            public string TypeName { get; set; }
            public string UserCode { get; set; }
            public long UserId { get; set; }
            public string UserName { get; set; }
        }
    }

    /// <summary>
    /// Twelve columns. Compared with VWRInstStepFull it adds InstStepId and drops Status, Type and
    /// UserCode, keeping only their name columns StatusName and TypeName.
    /// </summary>
    public class VWRInstStepFull2SeqRule : TableRule<VWRInstStepFull2SeqRule, VWRInstStepFull2SeqRule.Entity>
    {
        public ColumnClip Description, Duration, InstId, InstStepId, IsEmptyAllowed, Name, Seq, StatusName, Step, TypeName, UserId, UserName;
        public VWRInstStepFull2SeqRule() : base("VWRInstStepFull2Seq") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string Description { get; set; }
            public string Duration { get; set; }
            public long InstId { get; set; }
            public long InstStepId { get; set; }
            public int IsEmptyAllowed { get; set; }
            public string Name { get; set; }
            public int Seq { get; set; }
            public string StatusName { get; set; }
            public int Step { get; set; }
            public string TypeName { get; set; }
            public long UserId { get; set; }
            public string UserName { get; set; }
        }
    }

    /// <summary>
    /// Twelve columns with no per-user UserId, UserCode or UserName. Assignees is a single string
    /// column, and the codes are named StatusCode and TypeCode, both strings, instead of Status and
    /// Type.
    /// </summary>
    public class VWRInstStepFull3SeqRule : TableRule<VWRInstStepFull3SeqRule, VWRInstStepFull3SeqRule.Entity>
    {
        public ColumnClip Assignees, Description, Duration, InstId, IsEmptyAllowed, Name, Seq, StatusCode, StatusName, Step, TypeCode, TypeName;
        public VWRInstStepFull3SeqRule() : base("VWRInstStepFull3Seq") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string Assignees { get; set; }
            public string Description { get; set; }
            public string Duration { get; set; }
            public long InstId { get; set; }
            public int IsEmptyAllowed { get; set; }
            public string Name { get; set; }
            public int Seq { get; set; }
            public string StatusCode { get; set; }
            public string StatusName { get; set; }
            public int Step { get; set; }
            public string TypeCode { get; set; }
            public string TypeName { get; set; }
        }
    }

    /// <summary>
    /// The same fourteen columns as VWRInstStepFull, plus Condition, GroupId, InstStepId and
    /// JoinType, for eighteen in all.
    /// </summary>
    public class VWRInstStepFullSeqRule : TableRule<VWRInstStepFullSeqRule, VWRInstStepFullSeqRule.Entity>
    {
        public ColumnClip Condition, Description, Duration, GroupId, InstId, InstStepId, IsEmptyAllowed, JoinType, Name, Seq, Status, StatusName, Step, Type, TypeName, UserCode, UserId, UserName;
        public VWRInstStepFullSeqRule() : base("VWRInstStepFullSeq") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string Condition { get; set; }
            public string Description { get; set; }
            public string Duration { get; set; }
            /// <summary>
            /// GroupId and InstStepId are long like InstId, while Seq and Step stay int.
            /// </summary>
            public long GroupId { get; set; }
            public long InstId { get; set; }
            public long InstStepId { get; set; }
            public int IsEmptyAllowed { get; set; }
            public string JoinType { get; set; }
            public string Name { get; set; }
            public int Seq { get; set; }
            public string Status { get; set; }
            public string StatusName { get; set; }
            public int Step { get; set; }
            public string Type { get; set; }
            public string TypeName { get; set; }
            public string UserCode { get; set; }
            public long UserId { get; set; }
            public string UserName { get; set; }
        }
    }

    /// <summary>
    /// Twenty-six columns. Amounts, areas and prices are decimal, which stores base-10 fractions
    /// exactly: 0.1 plus 0.2 gives exactly 0.3, where double would not. Ids such as RoomID, SaleID
    /// and TradeID are int, and AjYear is a string.
    /// </summary>
    public class VesBatchDsfLhRule : TableRule<VesBatchDsfLhRule, VesBatchDsfLhRule.Entity>
    {
        public ColumnClip AjTotal, AjYear, BProductTypeCode, BldArea, BldCjPrice, CalMode, CjTotal, ContractNo, CstAllID, CstName, GjjTotal, QSDate, RmbCjTotal, RoomBldArea, RoomID, RoomInfo, RoomScBldArea, RoomScTnArea, RoomTnArea, RoomYsBldArea, RoomYsTnArea, SaleID, Saletype, SjBcTotal, TnCjPrice, TradeID;
        public VesBatchDsfLhRule() : base("VesBatchDsfLh") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public decimal AjTotal { get; set; }
            public string AjYear { get; set; }
            public string BProductTypeCode { get; set; }
            public decimal BldArea { get; set; }
            public decimal BldCjPrice { get; set; }
            public string CalMode { get; set; }
            public decimal CjTotal { get; set; }
            public string ContractNo { get; set; }
            public int CstAllID { get; set; }
            public string CstName { get; set; }
            public decimal GjjTotal { get; set; }
            public DateTime QSDate { get; set; }
            public decimal RmbCjTotal { get; set; }
            public decimal RoomBldArea { get; set; }
            public int RoomID { get; set; }
            public string RoomInfo { get; set; }
            public decimal RoomScBldArea { get; set; }
            public decimal RoomScTnArea { get; set; }
            public decimal RoomTnArea { get; set; }
            public decimal RoomYsBldArea { get; set; }
            public decimal RoomYsTnArea { get; set; }
            public int SaleID { get; set; }
            public string Saletype { get; set; }
            public decimal SjBcTotal { get; set; }
            public decimal TnCjPrice { get; set; }
            public int TradeID { get; set; }
        }
    }

    /// <summary>
    /// Ten columns. OUID with OUName and ProjID with ProjName come as int-id and text-name pairs,
    /// and CreatedOn and PassOn are the two DateTime values.
    /// </summary>
    public class VesBatchPassRule : TableRule<VesBatchPassRule, VesBatchPassRule.Entity>
    {
        public ColumnClip BatchPassID, Casher, CreatedOn, CreatorName, OUID, OUName, PassOn, ProjID, ProjName, Remark;
        public VesBatchPassRule() : base("VesBatchPass") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public int BatchPassID { get; set; }
            public string Casher { get; set; }
            public DateTime CreatedOn { get; set; }
            public string CreatorName { get; set; }
            public int OUID { get; set; }
            public string OUName { get; set; }
            public DateTime PassOn { get; set; }
            public int ProjID { get; set; }
            public string ProjName { get; set; }
            public string Remark { get; set; }
        }
    }

    /// <summary>
    /// Fifty columns. This is the only rule in the group whose FindBy helper keys on SaleServiceID.
    /// </summary>
    public class VesSaleServiceRule : TableRule<VesSaleServiceRule, VesSaleServiceRule.Entity>
    {
        public ColumnClip AjBank, AjTotal, AjYear, Amount, BaDate, BankJbr, BgnDate, BldArea, Bz, CompleteDate, ContractID, ContractNO, Cqbdcfph, Cqblfs, Cqfflx, Cqjzh, Cqlqr, Cqqzh, Cqstbh, Cqzjrq, CstName, CstTel, EndDate, FcInfo, GjjBank, GjjTotal, GjjYear, Gsfsl, HtBaNo, HtTotal, IsFull, JFDate, Khgz, NotRcvFile, PayformName, ProjID, QSDate, SaleServiceID, Saler, ServiceItem, ServiceMemo, ServiceProc, SjjfDate, SjjfScDate, SjjfShState, TnArea, TradeID, Ye, Yhbl, Yhfht;
        public VesSaleServiceRule() : base("VesSaleService") { }
        protected override string[] Keys => new string[] {  };
        /// <summary>
        /// Inside this expression the parameter shadows the field, so this.SaleServiceID is needed
        /// to pick the ColumnClip column; the bare name is the long value handed to FindBy.
        /// </summary>
        public Entity FindBySaleServiceID(long SaleServiceID) => FindBy(this.SaleServiceID, SaleServiceID);

        /// <summary>
        /// Eleven properties are DateTime, so each starts at DateTime.MinValue in a new instance.
        /// ContractID is a string here, whereas VrDsfeeQk types it as int.
        /// </summary>
        public class Entity
        {
            public string AjBank { get; set; }
            public decimal AjTotal { get; set; }
            public string AjYear { get; set; }
            public decimal Amount { get; set; }
            public DateTime BaDate { get; set; }
            public string BankJbr { get; set; }
            public DateTime BgnDate { get; set; }
            public decimal BldArea { get; set; }
            public string Bz { get; set; }
            public DateTime CompleteDate { get; set; }
            public string ContractID { get; set; }
            public string ContractNO { get; set; }
            public string Cqbdcfph { get; set; }
            public string Cqblfs { get; set; }
            public string Cqfflx { get; set; }
            public string Cqjzh { get; set; }
            public string Cqlqr { get; set; }
            public string Cqqzh { get; set; }
            public string Cqstbh { get; set; }
            public DateTime Cqzjrq { get; set; }
            public string CstName { get; set; }
            public string CstTel { get; set; }
            public DateTime EndDate { get; set; }
            public string FcInfo { get; set; }
            public string GjjBank { get; set; }
            public decimal GjjTotal { get; set; }
            public string GjjYear { get; set; }
            public DateTime Gsfsl { get; set; }
            public string HtBaNo { get; set; }
            public decimal HtTotal { get; set; }
            public int IsFull { get; set; }
            public DateTime JFDate { get; set; }
            public string Khgz { get; set; }
            public string NotRcvFile { get; set; }
            public string PayformName { get; set; }
            public int ProjID { get; set; }
            public DateTime QSDate { get; set; }
            public int SaleServiceID { get; set; }
            public string Saler { get; set; }
            public string ServiceItem { get; set; }
            public string ServiceMemo { get; set; }
            public string ServiceProc { get; set; }
            public DateTime SjjfDate { get; set; }
            public DateTime SjjfScDate { get; set; }
            public string SjjfShState { get; set; }
            public decimal TnArea { get; set; }
            public int TradeID { get; set; }
            public decimal Ye { get; set; }
            public string Yhbl { get; set; }
            public DateTime Yhfht { get; set; }
        }
    }

    /// <summary>
    /// Seven columns with the base Keys. PId has the same long type as Iid; Hierarchy and
    /// HierarchyOrderCode are strings, and IsEnd is an int.
    /// </summary>
    public class VknPropertyRule : TableRule<VknPropertyRule, VknPropertyRule.Entity>
    {
        public ColumnClip ClassCode, Hierarchy, HierarchyOrderCode, Iid, IsEnd, Name, PId;
        public VknPropertyRule() : base("VknProperty") { }
        /// <summary>
        /// This uses the same shadowing as FindBySaleServiceID: this.Iid names the column, and the
        /// bare Iid is the long argument.
        /// </summary>
        public Entity FindByIid(long Iid) => FindBy(this.Iid, Iid);

        public class Entity
        {
            public string ClassCode { get; set; }
            public string Hierarchy { get; set; }
            public string HierarchyOrderCode { get; set; }
            public long Iid { get; set; }
            public int IsEnd { get; set; }
            public string Name { get; set; }
            public long PId { get; set; }
        }
    }

    /// <summary>
    /// No Keys override, so the base list applies. Most columns are strings; CstID, Iid, IsGfJcz,
    /// OppID and OppSort are int, UserID is a long, and BirthDate and NextGjDate are the only
    /// DateTime columns.
    /// </summary>
    public class VrClientOppRule : TableRule<VrClientOppRule, VrClientOppRule.Entity>
    {
        public ColumnClip Address, BankCardFile, BirthDate, BizLicence, BuyHouseTimes, CStatus, CardBackfile, CardID, CognizeAve, Competitor, Corporation, Country, CstID, CstName, CstType, Description, EduLevel, Email, FailType, Family, Gender, GfYs, Gfyt, GivenName, GjDate, GjFs, GjNr, GjNrSub, Gjxw, GzJg, GzQs, HomeArea, HomeAreaDl, HomeAreaXl, HomeTel, HomeTelQh, IdCardfile, Iid, IntentRatio, IsBmTz, IsGfJcz, JzYt, MaritalStatus, Memo, MobileTel, MtZl, Nationality, NextGjDate, NextGjNr, OfficeTel, OfficeTelFj, OfficeTelQh, OppID, OppSort, OppSource, OppStatus, Photofile, PostCode, Preferred, Probability, Remark, SignFile, StartDatetimeActive, Status, StatusReason, SurName, UserID, VipType, Work, WorkArea, WorkAreaDl, WorkAreaXl, XmGz1, XmGz2, XmGz3, XqHx, XqMj, XqTs, XqYt, Znsl;
        public VrClientOppRule() : base("VrClientOpp") { }

        public class Entity
        {
            public string Address { get; set; }
            public string BankCardFile { get; set; }
            public DateTime BirthDate { get; set; }
            public string BizLicence { get; set; }
            public string BuyHouseTimes { get; set; }
            public string CStatus { get; set; }
            public string CardBackfile { get; set; }
            public string CardID { get; set; }
            public string CognizeAve { get; set; }
            public string Competitor { get; set; }
            public string Corporation { get; set; }
            public string Country { get; set; }
            public int CstID { get; set; }
            public string CstName { get; set; }
            public string CstType { get; set; }
            public string Description { get; set; }
            public string EduLevel { get; set; }
            public string Email { get; set; }
            public string FailType { get; set; }
            public string Family { get; set; }
            public string Gender { get; set; }
            public string GfYs { get; set; }
            public string Gfyt { get; set; }
            public string GivenName { get; set; }
            /// <summary>
            /// GjDate is a string, while the similarly named NextGjDate is a DateTime, so the two
            /// need different handling when compared.
            /// </summary>
            public string GjDate { get; set; }
            public string GjFs { get; set; }
            public string GjNr { get; set; }
            public string GjNrSub { get; set; }
            public string Gjxw { get; set; }
            public string GzJg { get; set; }
            public string GzQs { get; set; }
            public string HomeArea { get; set; }
            public string HomeAreaDl { get; set; }
            public string HomeAreaXl { get; set; }
            public string HomeTel { get; set; }
            public string HomeTelQh { get; set; }
            public string IdCardfile { get; set; }
            /// <summary>
            /// Iid is an int here, unlike the long Iid of VSStation, VWRInst, VWRInstFull and
            /// VknProperty.
            /// </summary>
            public int Iid { get; set; }
            public string IntentRatio { get; set; }
            public string IsBmTz { get; set; }
            public int IsGfJcz { get; set; }
            public string JzYt { get; set; }
            public string MaritalStatus { get; set; }
            public string Memo { get; set; }
            public string MobileTel { get; set; }
            public string MtZl { get; set; }
            public string Nationality { get; set; }
            public DateTime NextGjDate { get; set; }
            public string NextGjNr { get; set; }
            public string OfficeTel { get; set; }
            public string OfficeTelFj { get; set; }
            public string OfficeTelQh { get; set; }
            public int OppID { get; set; }
            public int OppSort { get; set; }
            public string OppSource { get; set; }
            public string OppStatus { get; set; }
            public string Photofile { get; set; }
            public string PostCode { get; set; }
            public string Preferred { get; set; }
            public string Probability { get; set; }
            public string Remark { get; set; }
            public string SignFile { get; set; }
            public string StartDatetimeActive { get; set; }
            public string Status { get; set; }
            public string StatusReason { get; set; }
            public string SurName { get; set; }
            public long UserID { get; set; }
            public string VipType { get; set; }
            public string Work { get; set; }
            public string WorkArea { get; set; }
            public string WorkAreaDl { get; set; }
            public string WorkAreaXl { get; set; }
            public string XmGz1 { get; set; }
            public string XmGz2 { get; set; }
            public string XmGz3 { get; set; }
            /// <summary>
            /// Xq has no ColumnClip field, so it is not one of this rule's columns. It is a
            /// reference-type list of entities from CrmGroup.TrOpp2XqRule and stays null until some
            /// code assigns it.
            /// </summary>
            public System.Collections.Generic.List<MyEnt.CrmGroup.TrOpp2XqRule.Entity> Xq { get; set; }
            public string XqHx { get; set; }
            public string XqMj { get; set; }
            public string XqTs { get; set; }
            public string XqYt { get; set; }
            public string Znsl { get; set; }
        }
    }

    /// <summary>
    /// Twenty-three columns. ExRate, Amount, RmbAmount, RmbYe and the area and total columns are
    /// decimal; ContractID, CstallID, FeeID, ProjID, RoomID and TradeID are int.
    /// </summary>
    public class VrDsfeeQkRule : TableRule<VrDsfeeQkRule, VrDsfeeQkRule.Entity>
    {
        public ColumnClip AjTotal, Amount, Bz, ContractID, ContractNO, CstName, CstallID, ExRate, FeeID, HtTotal, ItemName, ItemType, PayformName, ProjID, QsDate, RmbAmount, RmbYe, RoomBcTotal, RoomID, RoomInfo, ScBldArea, TradeID, YsBldArea;
        public VrDsfeeQkRule() : base("VrDsfeeQk") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public decimal AjTotal { get; set; }
            public decimal Amount { get; set; }
            public string Bz { get; set; }
            public int ContractID { get; set; }
            public string ContractNO { get; set; }
            public string CstName { get; set; }
            public int CstallID { get; set; }
            public decimal ExRate { get; set; }
            public int FeeID { get; set; }
            public decimal HtTotal { get; set; }
            public string ItemName { get; set; }
            public string ItemType { get; set; }
            public string PayformName { get; set; }
            public int ProjID { get; set; }
            public DateTime QsDate { get; set; }
            public decimal RmbAmount { get; set; }
            public decimal RmbYe { get; set; }
            public decimal RoomBcTotal { get; set; }
            public int RoomID { get; set; }
            public string RoomInfo { get; set; }
            public decimal ScBldArea { get; set; }
            public int TradeID { get; set; }
            public decimal YsBldArea { get; set; }
        }
    }

    /// <summary>
    /// Three int id columns under an empty key list; each Entity holds one CompanyID, StationID and
    /// UserID triple.
    /// </summary>
    public class VrMyStationToNewModeRule : TableRule<VrMyStationToNewModeRule, VrMyStationToNewModeRule.Entity>
    {
        public ColumnClip CompanyID, StationID, UserID;
        public VrMyStationToNewModeRule() : base("VrMyStationToNewMode") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public int CompanyID { get; set; }
            public int StationID { get; set; }
            public int UserID { get; set; }
        }
    }

    /// <summary>
    /// RoomID and Roomid are two distinct ColumnClip fields and two distinct Entity properties. C#
    /// names are case-sensitive, so both can coexist.
    /// </summary>
    public class VrRoomRule : TableRule<VrRoomRule, VrRoomRule.Entity>
    {
        public ColumnClip Buid, IsDelete, RoomID, RoomInfo, Roomid, Status;
        public VrRoomRule() : base("VrRoom") { }
        protected override string[] Keys => new string[] {  };
        /// <summary>
        /// this.RoomID refers to the upper-case ColumnClip, not Roomid; the long argument is the
        /// value FindBy matches against.
        /// </summary>
        public Entity FindByRoomID(long RoomID) => FindBy(this.RoomID, RoomID);

        public class Entity
        {
            public long Buid { get; set; }
            public int IsDelete { get; set; }
            public int RoomID { get; set; }
            public string RoomInfo { get; set; }
            public int Roomid { get; set; }
            public string Status { get; set; }
        }
    }

    /// <summary>
    /// Five columns; CstallID and TradeID are int, while PotocolNo and Status are strings.
    /// </summary>
    public class VrTradeRule : TableRule<VrTradeRule, VrTradeRule.Entity>
    {
        public ColumnClip CstName, CstallID, PotocolNo, Status, TradeID;
        public VrTradeRule() : base("VrTrade") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string CstName { get; set; }
            public int CstallID { get; set; }
            public string PotocolNo { get; set; }
            public string Status { get; set; }
            public int TradeID { get; set; }
        }
    }

    /// <summary>
    /// Fifteen columns. CstIDList is a single string column rather than a collection, so any list
    /// it carries is held as text. Buid is a long, ProjID, OppID and XsdID are int, and Total is
    /// decimal.
    /// </summary>
    public class VrXsdClientOppRule : TableRule<VrXsdClientOppRule, VrXsdClientOppRule.Entity>
    {
        public ColumnClip BUName, Buid, Bz, CstIDList, CstName, OppID, OrderType, ProjID, ProjName, QSDate, Roominfo, Status, Total, XsdID, Ywy;
        public VrXsdClientOppRule() : base("VrXsdClientOpp") { }
        protected override string[] Keys => new string[] {  };

        public class Entity
        {
            public string BUName { get; set; }
            public long Buid { get; set; }
            public string Bz { get; set; }
            public string CstIDList { get; set; }
            public string CstName { get; set; }
            public int OppID { get; set; }
            public string OrderType { get; set; }
            public int ProjID { get; set; }
            public string ProjName { get; set; }
            public DateTime QSDate { get; set; }
            public string Roominfo { get; set; }
            public string Status { get; set; }
            public decimal Total { get; set; }
            public int XsdID { get; set; }
            public string Ywy { get; set; }
        }
    }
}

namespace MyEnt
{
    public static partial class dbr
    {
        public static partial class View
        {
            /// <summary>
            /// Static readonly fields are set by this class's static field initializers in textual
            /// order. Each rule is therefore built once and shared by every caller. readonly fixes
            /// only which instance a field refers to; the rule's public ColumnClip fields are not
            /// readonly.
            /// </summary>
            public static readonly ViewGroup.VFRMTopicRule VFRMTopic = new ViewGroup.VFRMTopicRule();
            public static readonly ViewGroup.VFRMUserRule VFRMUser = new ViewGroup.VFRMUserRule();
            public static readonly ViewGroup.VSStationRule VSStation = new ViewGroup.VSStationRule();
            public static readonly ViewGroup.VWRApplyDeptIDRule VWRApplyDeptID = new ViewGroup.VWRApplyDeptIDRule();
            public static readonly ViewGroup.VWRAssigneeByNowRule VWRAssigneeByNow = new ViewGroup.VWRAssigneeByNowRule();
            public static readonly ViewGroup.VWRInstRule VWRInst = new ViewGroup.VWRInstRule();
            public static readonly ViewGroup.VWRInstFullRule VWRInstFull = new ViewGroup.VWRInstFullRule();
            public static readonly ViewGroup.VWRInstStepRule VWRInstStep = new ViewGroup.VWRInstStepRule();
            public static readonly ViewGroup.VWRInstStepFullRule VWRInstStepFull = new ViewGroup.VWRInstStepFullRule();
            public static readonly ViewGroup.VWRInstStepFull2SeqRule VWRInstStepFull2Seq = new ViewGroup.VWRInstStepFull2SeqRule();
            public static readonly ViewGroup.VWRInstStepFull3SeqRule VWRInstStepFull3Seq = new ViewGroup.VWRInstStepFull3SeqRule();
            public static readonly ViewGroup.VWRInstStepFullSeqRule VWRInstStepFullSeq = new ViewGroup.VWRInstStepFullSeqRule();
            public static readonly ViewGroup.VesBatchDsfLhRule VesBatchDsfLh = new ViewGroup.VesBatchDsfLhRule();
            public static readonly ViewGroup.VesBatchPassRule VesBatchPass = new ViewGroup.VesBatchPassRule();
            public static readonly ViewGroup.VesSaleServiceRule VesSaleService = new ViewGroup.VesSaleServiceRule();
            public static readonly ViewGroup.VknPropertyRule VknProperty = new ViewGroup.VknPropertyRule();
            public static readonly ViewGroup.VrClientOppRule VrClientOpp = new ViewGroup.VrClientOppRule();
            public static readonly ViewGroup.VrDsfeeQkRule VrDsfeeQk = new ViewGroup.VrDsfeeQkRule();
            public static readonly ViewGroup.VrMyStationToNewModeRule VrMyStationToNewMode = new ViewGroup.VrMyStationToNewModeRule();
            public static readonly ViewGroup.VrRoomRule VrRoom = new ViewGroup.VrRoomRule();
            public static readonly ViewGroup.VrTradeRule VrTrade = new ViewGroup.VrTradeRule();
            public static readonly ViewGroup.VrXsdClientOppRule VrXsdClientOpp = new ViewGroup.VrXsdClientOppRule();
        }
    }
}
