/*
 * Reassigns a sales opportunity to another salesperson, and saves an edit of an opportunity
 * together with its customer, customer attributes and demand rows. Both methods write through the
 * class's shared dbo and dbr helpers. Each refusal sets jm.msg and returns false before anything
 * is written. Once the checks pass, the writes run one after another and true is returned without
 * looking at the row counts stored in res.
 */
using System;
using System.Collections.Generic;
using MyCmn;
using MyOql;
using System.Transactions;
using MyCon;
using Discuz.Common;
using MyEnt;
using MyEnt.CrmGroup;
using MyEnt.ViewGroup;
using System.Web.Mvc;
using MyEnt.SysGroup;
namespace PortalBiz
{
    public partial class CRMBiz
    {
        /// <summary>
        /// 强制分配
        /// </summary>
        public bool FpToXsry(TrOpportunityRule.Entity opp, TsUserRule.Entity osaler,TsUserRule.Entity nsaler) {
            // dt is read once so that NextGjDate gets today's date cut to yyyy-MM-dd, while FpDate
            // and the log's FPDate each read DateTime.Now again.
            System.DateTime dt = System.DateTime.Now;
            // The customer is found through the attach table by the opportunity's CstID; its Iid
            // is needed below to pick the old salesperson's attach rows.
            TrCustomerRule.Entity cst = dbr.Crm.TrCstAttach.FindCstByIid(opp.CstID);
            if (cst == null)
            {
                jm.msg = "未找到客户资料";
                return false;
            }
            int oppid = opp.Iid;
            // The opportunity records the handover: OldSaler keeps the previous username, UserID
            // and Ywy take the new salesperson, Fpr is the session's real name, and FpCs counts
            // assignments with null read as 0, so null becomes 1 and 2 becomes 3.
            res = dbo.Update<TrOpportunityRule>(dbr.Crm.TrOpportunity, a => 
                 a.FpDate == DateTime.Now 
                & a.OldSaler == osaler.UserName
                & a.UserID == nsaler.Iid
                & a.Ywy == nsaler.UserName
                & a.FpCs == (a.FpCs.IsNull(0) + 1)
                & a.Fpr == ValueProc.AsString(MySession.Get(MySessionKey.RealName, true)) 
                & a.NextGjDate == new MyDate(dt.ToString("yyyy-MM-dd")), 
                a => a.Iid == oppid).Execute();
            
         
            ///原业务员对应客户其他机会的客户中心不可见
            res = dbo.Update<TrCstAttachRule>(dbr.Crm.TrCstAttach, a =>  a.UserID == nsaler.Iid ,o => o.UserID == osaler.Iid
                & o.ProjID == opp.ProjID & o.CstID == cst.Iid).Execute();
            ///更新机会转交对象
            res = dbo.Insert<TrOpp2FpjlRule>(dbr.Crm.TrOpp2Fpjl, o1 => o1.OppID == oppid & o1.FPDate == System.DateTime.Now
                        & o1.NewSaler == nsaler.UserName & o1.Fpr == ValueProc.AsString(MySession.Get(MySessionKey.RealName, true)))
                            .Execute();
            // Only a missing customer gives false; the three write results are not checked.
            return true;
        }
        /// <summary>
        /// 机会修改
        /// </summary>
        public bool UpdOppMrg(XmlDictionary<string,object> entdf,VrClientOppRule.Entity frm, TrOpportunityRule.Entity opp) {
            if (frm == null || opp == null) {
                jm.msg = "信息缺失，无法操作";
                return false;
            }
            // The customer is loaded by frm.CstID, not opp.CstID, and every later customer write
            // is keyed on frm.CstID.
            TrCustomerRule.Entity cst = dbr.Crm.TrCstAttach.FindCstByIid(frm.CstID);
            // The mobile and ID-card clash check runs before the customer null check, so a clash
            // is reported even when the customer is missing; the message quotes the clashing
            // record's CreatedBy and CreatedOn values.
            var ce = dbr.Crm.CheckChkField(frm.MobileTel, frm.CardID);
            if (ce != null)
            {
                jm.msg = "该移动电话或身份证号已被" + ValueProc.AsString(ce["CreatedBy"]) + "于" + ValueProc.AsString(ce["CreatedOn"]) + "创建，不能操作";
                return false;
            }
            if (cst == null)
            {
                jm.msg = "客户信息缺失，无法操作";
                return false;
            }
            // An opportunity whose IsDj is anything but 0 is refused with the same message as a
            // missing customer.
            if (opp.IsDj != 0)
            {
                jm.msg = "客户信息缺失，无法操作";
                return false;
            }
            res = dbo.Update<TrCstAttributeRule>(dbr.Crm.TrCstAttribute, a => a.JzYt == frm.JzYt & a.Family == frm.Family
               & a.Znsl == frm.Znsl & a.BuyHouseTimes == frm.BuyHouseTimes
               & a.Work == frm.Work & a.EduLevel == frm.EduLevel
               & a.CstID == frm.CstID & a.IsBmTz == frm.IsBmTz, a => a.CstID == frm.CstID).Execute();
            // LastModiReason is cleared and ModifyOn and ModifyBy are stamped with the current
            // time and session user.
            res = dbo.Update<TrCustomerRule>(dbr.Crm.TrCustomer, a => a.SurName == frm.SurName
               & a.GivenName == frm.GivenName
               & a.CstName == frm.CstName
               & a.Gender == frm.Gender
               & a.MobileTel == frm.MobileTel
               & a.OfficeTelQh == frm.OfficeTelQh
               & a.OfficeTel == frm.OfficeTel
               & a.OfficeTelFj == frm.OfficeTelFj
               & a.HomeTel == frm.HomeTel
               & a.HomeTelQh == frm.HomeTelQh
               & a.Preferred == frm.Preferred
               & a.IsGfJcz == frm.IsGfJcz
               & a.BizLicence == frm.BizLicence
               & a.Corporation == frm.Corporation
               & a.Country == frm.Country
               & a.CstType == frm.CstType
               & a.LastModiReason == null
               & a.ModifyOn == DateTime.Now
               & a.ModifyBy == ValueProc.AsString(MySession.Get(MySessionKey.RealName, true))
               & a.Email == frm.Email
               & a.Description == frm.Description
               & a.BirthDate == frm.BirthDate
               & a.CardID == frm.CardID
               & a.Address == frm.Address
               & a.PostCode == frm.PostCode, a => a.Iid == frm.CstID).Execute();
            // Visit count and last visit date come from the entdf keys DfNum and GjDate rather
            // than from frm.
            res = dbo.Update<TrOpportunityRule>(dbr.Crm.TrOpportunity, o1 => o1.LFCount == entdf["DfNum"] & o1.ZJLFDate == entdf["GjDate"], o1 => o1.Iid == opp.Iid).Execute();
            // If the customer has no attach row for this project yet, one is created and owned by
            // the current session user.
            int count = dbr.Crm.TrCstAttach.ComCount(o => o.CstID == cst.Iid & o.ProjID == opp.ProjID);
            if (count <= 0)
            {
                dbr.Crm.TrCstAttach.Ins(o => o.Buid == opp.Buid & o.ProjID == opp.ProjID & o.CstID == cst.Iid &
                    o.UserID == MyCmn.ValueProc.AsInt(MySession.Get(MySessionKey.UserID, true)) & o.CreatedOn == DateTime.Now);
            }
            // Most fields come from the form, but ProjID, Buid, TJRName, TJRTel, ImportPc and
            // Attribute1 to Attribute6 are written back from opp, so the form cannot change them;
            // ClosedOn and ZJJHDate are set to now on every save.
            res = dbo.Update<TrOpportunityRule>(dbr.Crm.TrOpportunity, o1 => o1.CognizeAve == frm.CognizeAve
               & o1.MtZl == frm.MtZl
               & o1.GfYs == frm.GfYs
               & o1.GfYt == frm.Gfyt
               & o1.XqTs == frm.XqTs
               & o1.GzQs == frm.GzQs
               & o1.Competitor == frm.Competitor
               & o1.XmGz1 == frm.XmGz1
               & o1.XmGz2 == frm.XmGz2
               & o1.XmGz3 == frm.XmGz3
               & o1.Status == frm.Status
               & o1.OppStatus == frm.OppStatus
               & o1.NextGjDate == frm.NextGjDate
               & o1.NextGjNr == frm.NextGjNr
               & o1.ProjID == opp.ProjID
               & o1.Buid == opp.Buid
               & o1.ModifyOn == DateTime.Now
               & o1.ModifyBy == ValueProc.AsString(MySession.Get(MySessionKey.RealName, true))
               & o1.ModifyUserID == MyCmn.ValueProc.AsInt(MySession.Get(MySessionKey.UserID, true))
               & o1.ZjGjNr == frm.GjNr
               & o1.ZJJHDate == DateTime.Now
               & o1.Probability == frm.Probability
               & o1.Gjxw == frm.Gjxw
               & o1.UserID == frm.UserID
               & o1.WorkAreaDl == frm.WorkAreaDl
               & o1.WorkAreaXl == frm.WorkAreaXl
               & o1.HomeAreaDl == frm.HomeAreaDl
               & o1.HomeAreaXl == frm.HomeAreaXl
               & o1.FailType == frm.FailType
               & o1.StatusReason == frm.StatusReason
               & o1.Description == frm.Description
               & o1.ClosedOn == DateTime.Now
               & o1.TJRName == opp.TJRName
               & o1.TJRTel == opp.TJRTel
               & o1.ImportPc == opp.ImportPc
               & o1.OppSource == frm.OppSource
               & o1.Attribute1 == opp.Attribute1
               & o1.Attribute2 == opp.Attribute2
               & o1.Attribute3 == opp.Attribute3
               & o1.Attribute4 == opp.Attribute4
               & o1.Attribute5 == opp.Attribute5
               & o1.Attribute6 == opp.Attribute6
               , o1 => o1.Iid == opp.Iid).Execute();

           TrOpp2XqRule.Entity opp2xq;
           // Demand rows are replaced wholesale: every row for the opportunity is deleted, then
           // rebuilt from frm.Xq, or, when that list is null, from the single XqYt, XqHx and XqMj
           // fields on the form.
           res = dbo.Delete<TrOpp2XqRule>(dbr.Crm.TrOpp2Xq, o => o.OppID == opp.Iid).Execute();
           int i = 1;
           foreach (var fm in (frm.Xq ?? new List<TrOpp2XqRule.Entity>() {new TrOpp2XqRule.Entity {
               XqYt = frm.XqYt,
               XqHx = frm.XqHx,
               XqMj = frm.XqMj
           }})) {
               // A row with all three fields empty is skipped and uses no number, so input rows A,
               // empty, B are stored with RowNum 1 and 2.
               if (!string.IsNullOrEmpty(fm.XqYt) || !string.IsNullOrEmpty(fm.XqHx) || !string.IsNullOrEmpty(fm.XqMj)) {
                   opp2xq = new TrOpp2XqRule.Entity();
                   opp2xq.Buid = opp.Buid;
                   opp2xq.ProjID = opp.ProjID;
                   opp2xq.OppID = opp.Iid;
                   opp2xq.XqYt = fm.XqYt;
                   opp2xq.XqHx = fm.XqHx;
                   opp2xq.XqMj = fm.XqMj;
                   opp2xq.RowNum = i;
                   dbo.Insert<TrOpp2XqRule>(dbr.Crm.TrOpp2Xq, opp2xq).Execute();
                   i++;
               }
           }
           return true;




        }
    }
}
