/*
 * Handles area-difference settlement on contracts (the Bc fields), department commission
 * settlement on TrYjjs rows, and saving of jobs with their detail rows. Each method checks its
 * lookups through dbr, sets jm.msg and returns false on refusal, then writes through dbo and
 * returns true. BcCancel clears the review of a settlement that has not been executed, and
 * BcTurnRoom reverses one that has. CfgBcFa and CfgFa assign the scheme and create the TrBcWork
 * row when it is absent. ShCom marks commission rows as submitted and JfCancel reverts that; both
 * write a SysTracking audit row.
 */
using System;
using System.Linq;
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
        /// Reverses an executed settlement: it clears the contract's Bc state, books a negating
        /// detail row, clears the work date type, drops the trade's fee item and reruns the stored
        /// procedure for the trade.
        /// </summary>
        public bool BcTurnRoom(TrBcWorkRule.Entity w) {
            TrContractRule.Entity con = dbr.Crm.TrContract.FindByIid(w.ContractID);
            if (con == null) {
                jm.msg = "no found contract";
                return false;
            }
            TrRoomRule.Entity room = dbr.Crm.TrRoom.FindByIid(con.RoomID);
            if (room == null) {
                jm.msg = "no found room";
                return false;
            }
            // Only an executed settlement (BcJbDate set) can be reversed here; BcCancel covers the
            // other case.
            if (con.BcJbDate == null) {
                jm.msg = "未执行 不能取消";
                return false;
            }
            // Review and execution marks are cleared, and ScBldArea, ScTnArea and SjBcTotal go
            // back to 0.
            int res = dbo.Update<TrContractRule>(dbr.Crm.TrContract, a => a.BcShr == null & a.BcShDate == null & a.BcJbr == null & a.BcJbDate == null & a.ScBldArea == 0 & a.ScTnArea == 0 & a.SjBcTotal == 0, a => a.Iid == w.ContractID).Execute();
            // The current detail row (IsHistory 0) is copied as a reversing entry: Iid 0 makes the
            // insert add a new row and the amount is negated, so 1500.00 becomes -1500.00; with no
            // current row, a fresh entity for the contract is used.
            TrBczlmxRule.Entity bczlmx = dbo.SelectWhere<TrBczlmxRule>(dbr.Crm.TrBczlmx, o => o.ContractID == w.ContractID & o.IsHistory == 0).ToEntity(o => o._);
            if (bczlmx == null) {
                bczlmx = new TrBczlmxRule.Entity { ContractID = w.ContractID };
            }
            bczlmx.Iid = 0; bczlmx.BcDate = new MyDate(DateTime.Now.ToString("yyyy-MM-dd"));
            bczlmx.BcAmount = 0 - bczlmx.BcAmount;
            bczlmx.BcReason = "取消补差";
            bczlmx.IsHistory = 0;
            res = dbo.Insert<TrBczlmxRule>(dbr.Crm.TrBczlmx, bczlmx).Execute();
            // Rows for the contract whose Iid differs from bczlmx.Iid are flagged as history.
            res = dbo.Update<TrBczlmxRule>(dbr.Crm.TrBczlmx, a => a.IsHistory == 1,o=>o.ContractID==w.ContractID&o.Iid!=bczlmx.Iid).Execute();
            res = dbo.Update<TrBcWorkRule>(dbr.Crm.TrBcWork, a => a.BcDateType == null,o=>o.ContractID==w.ContractID).Execute();
           // The trade's fee item named 补差款 is removed before SpCaleFine runs for the trade; the
           // procedure's outcome value is not read.
           dbo.Delete<TrFeeRule>(dbr.Crm.TrFee, o => o.TradeID == con.TradeID & o.ItemName == "补差款").Execute();
            int outcome = 0;
            dbr.SpCaleFine(con.TradeID,ref outcome);
            return true;
        }
        public bool BcCancel(TrBcWorkRule.Entity w) {
            TrContractRule.Entity con = dbr.Crm.TrContract.FindByIid(w.ContractID);
            if (con == null) {
                jm.msg = "no found contract";
                return false;
            }
            if (con.BcJbDate != null) {
                jm.msg = "已执行 不能取消";
                return false;
            }
            // Only the review fields are cleared; execution fields are untouched because execution
            // was ruled out above.
            res = dbo.Update<TrContractRule>(dbr.Crm.TrContract, a => a.BcShDate == null & a.BcShr == null, o => o.Iid == w.ContractID).Execute();
            return true;
        }
        public bool CfgBcFa(SetRule.BcFaListXml frm)
        {
            // Entries are handled in order; a missing contract or room returns false at once, and
            // earlier entries stay saved.
            foreach (var w in frm.entList) {
                TrContractRule.Entity con = dbr.Crm.TrContract.FindByIid(w.ContractID);
                if (con == null) {
                    jm.msg = "no found contract";
                    return false;
                }
                TrRoomRule.Entity room = dbr.Crm.TrRoom.FindByIid(con.RoomID);
                if (room == null) {
                    jm.msg = "no found room";
                    return false;
                }
                // The scheme is matched by name within the contract's Buid; with no match, the
                // totals sent in w are kept as they are.
                TrAreaBcFaSetRule.Entity sz = dbo.SelectWhere<TrAreaBcFaSetRule>(dbr.Crm.TrAreaBcFaSet, o => o.FaName == w.Bcfa & o.Buid == con.Buid).ToEntity(o => o._);
                if (sz != null) {
                    decimal tabc=0;
                    // The difference is the area gain times the contract's unit price: TnArea 90
                    // on the contract, 90.5 on the room and RmbHtTotal 900000 give 0.5 × 10000 =
                    // 5000.00; other scheme types use BldArea the same way.
                    if (sz.FaType == "套内模式") {
                        tabc= ( room.TnArea- con.TnArea) *(con.RmbHtTotal/con.TnArea );                      
                    }
                    else
                    {
                        tabc= (room.BldArea- con.BldArea )*(con.RmbHtTotal/con.BldArea );
                    }
                    // Math.Round with two digits rounds a midpoint to the even digit, so 0.125
                    // becomes 0.12 and 0.135 becomes 0.14.
                    tabc=Math.Round(tabc,2);
                   w.RoomBcTotal=tabc;
                   w.CkBcTotal=tabc;
                   w.RmbBcTotal=tabc;
                   w.HtBctotal=tabc;
                  }
                res = dbo.Update<TrContractRule>(dbr.Crm.TrContract, a => a.BcFa == w.Bcfa, o => o.Iid == w.ContractID).Execute();
                // A missing work row is inserted first and then updated like an existing one, so
                // FsRoomBcTotal ends up as w's value rather than 0.
                TrBcWorkRule.Entity bc = dbo.SelectWhere<TrBcWorkRule>(dbr.Crm.TrBcWork, o => o.ContractID == w.ContractID).ToEntity(o => o._);
                if (bc == null) {
                    dbo.Insert<TrBcWorkRule>(dbr.Crm.TrBcWork, o => o.ContractID == w.ContractID & o.Bcfa == w.Bcfa & o.RoomBcTotal == w.RoomBcTotal & o.FsRoomBcTotal ==0 &   o.CkBcTotal == w.CkBcTotal & o.RmbBcTotal == w.RmbBcTotal & o.HtBctotal == w.HtBctotal).Execute();
                }
                res = dbo.Update<TrBcWorkRule>(dbr.Crm.TrBcWork, o => o.Bcfa == w.Bcfa & o.RoomBcTotal == w.RoomBcTotal &  o.FsRoomBcTotal == w.FsRoomBcTotal& o.CkBcTotal == w.CkBcTotal& o.RmbBcTotal == w.RmbBcTotal & o.HtBctotal == w.HtBctotal, o => o.ContractID == w.ContractID).Execute();
            }
          return true;
        }
        /// <summary>
        /// Sets the scheme without computing any difference, taking the totals from the form.
        /// </summary>
        public bool CfgFa(SetRule.BcFaListXml frm)
        {
            foreach (var w in frm.entList)
            {
                res = dbo.Update<TrContractRule>(dbr.Crm.TrContract, a => a.BcFa == w.Bcfa, o => o.Iid == w.ContractID).Execute();
                TrBcWorkRule.Entity bc = dbo.SelectWhere<TrBcWorkRule>(dbr.Crm.TrBcWork, o => o.ContractID == w.ContractID).ToEntity(o => o._);
                if (bc == null) {
                        dbo.Insert<TrBcWorkRule>(dbr.Crm.TrBcWork, o => o.ContractID == w.ContractID & o.Bcfa == w.Bcfa & o.RoomBcTotal == 0 &   o.FsRoomBcTotal ==0 & o.CkBcTotal == 0 & o.RmbBcTotal == 0 & o.HtBctotal == 0).Execute();
                }
                // Only Bcfa, RmbBcTotal and HtBctotal are updated, so a new row keeps RoomBcTotal
                // and CkBcTotal at 0 and an existing row keeps its own.
                res = dbo.Update<TrBcWorkRule>(dbr.Crm.TrBcWork, o => o.Bcfa == w.Bcfa &  o.RmbBcTotal == w.RmbBcTotal & o.HtBctotal == w.HtBctotal, o => o.ContractID == w.ContractID).Execute();
            }
          return true;
        }
        public bool ShCom(SetRule.ShComXml frm1,SetRule.KhBkXml frm2,SetRule.JfApXml frm3) {
            // Every selected commission row gets the same frm3.Sum and frm3.Chuan amounts.
            var yjmxs = dbo.SelectWhere<TrYjjsRule>(dbr.Crm.TrYjjs, o =>frm3.Iid.Contains(o.Iid)).ToList(o => o._);
            foreach (var yjmx in yjmxs) {               
                           yjmx.SubmitYj=frm3.Sum;
                           yjmx.SubmitYjChuan=frm3.Chuan;
                           // When IsTwo is 1, lpYj is set from frm1.Yj and its split amount from
                           // frm3.Chuan.
                           if (frm1.IsTwo == 1) {
                               yjmx.lpYj =frm1.Yj;
                               yjmx.lpYjChuan=frm3.Chuan;
                           }
                           TrContractRule.Entity ywJl = dbr.Crm.TrContract.FindByIid(yjmx.ContractID);
                           // XcYj copies the contract's TotalCommission at the moment of
                           // submission.
                           yjmx.XcYj = ywJl.TotalCommission;
                           yjmx.IsSubmit = 1;
                res = dbo.Update<TrYjjsRule>(dbr.Crm.TrYjjs, yjmx).Execute();
                          // One audit row is written per commission row, keyed on the contract's
                          // Iid and stamped with the session user.
                          SysTrackingRule.Entity track = new SysTrackingRule.Entity();
                          track.Buid = yjmx.Buid;
                          track.BillIid = ywJl.Iid;
                          track.BillId = "TrRoomRule";
                          track.ActionId = "部门结算合同";
                          track.Remark = "合同:" + ywJl.Htbh + "部门结算佣金:" + yjmx.SubmitYj+"部门分摊结算佣金:"+yjmx.SubmitYjChuan;
                          track.CreatedOn = DateTime.Now;
                          track.CreatedBy = MyCmn.ValueProc.AsString(MySession.Get(MySessionKey.RealName, true));
                          track.CreatedUserID = MyCmn.ValueProc.AsInt(MySession.Get(MySessionKey.UserID, true));
                res = dbo.Insert<SysTrackingRule>(dbr.Sys.SysTracking, track).Execute();           
}
            // The department reference is set on every contract listed in frm3.Conid, after the
            // loop.
            res= dbo.Update<TrContractRule>(dbr.Crm.TrContract, a =>new{SjRefDeptJs=frm1.RefDept},o=>frm3.Conid.Contains(o.Iid)).Execute();
            return true;
        }
        public bool CheckAd(SetRule.KhBkXml frm2, SetRule.JfApXml frm1)
        {
            // One commission row matching frm1.Iid is read, and its YwRefGw picks the TsPrjCqgl
            // record.
            TrYjjsRule.Entity a=       dbo.SelectWhere<TrYjjsRule>(dbr.Crm.TrYjjs, o => frm1.Iid.Contains(o.Iid)).ToEntity(o=>o._);
            TsPrjCqglRule.Entity user2=dbr.Sys.TsPrjCqgl.FindByIid(a.YwRefGw);
            if (user2 == null) {
                jm.msg = "invaild worker";
                return false;
            }
          // IsDzhyGu is set to y only when the record's RefKey differs from its linked user's
          // UserName.
          if(  user2.RefKey!=user2.TsUser.UserName)
          {
              dbo.Update<TsPrjCqglRule>(dbr.Sys.TsPrjCqgl, u =>new{IsDzhyGu= YesNo.y}, o => o.Iid == user2.Iid).Execute();
          }
            return true;
        }
        public bool JfCancel(TrYjjsRule.Entity frm, UserSvr.dto d) {
            // jm.success stays false on every early return and is set true only after the audit
            // row is written.
            jm.success = false;
            TrYjjsRule.Entity mx = dbr.Crm.TrYjjs.FindByIid(frm.Iid);
            if (mx == null) {
                jm.msg = "no found item";
                return false;
            }
            if (mx.IsSubmit == 0) {
                jm.msg = "未结算 不能取消";
                return false;
            }
            if (mx.IsFinished == 1) {
                jm.msg = "已发放 不能取消";
                return false;
            }
           // IsSubmit is reset before the opportunity, contract and room lookups, so a later false
           // return leaves the row reset with no audit entry.
           res = dbo.Update<TrYjjsRule>(dbr.Crm.TrYjjs, a => a.IsSubmit == 0,o=>o.Iid==mx.Iid).Execute();
            SysTrackingRule.Entity track = new SysTrackingRule.Entity();
            track.Buid = mx.Buid;
            TrOpportunityRule.Entity opp = dbr.Crm.TrOpportunity.FindByIid(frm.OppID);
            if (opp == null) {
                jm.msg = "no found opp";
                return false;
            }
            TrContractRule.Entity con = dbr.Crm.TrContract.FindByIid(frm.ContractID);
            if (con == null) {
                jm.msg = "no found con";
                return false;
            }
            TrRoomRule.Entity room = dbr.Crm.TrRoom.FindByIid(opp.RoomID);
            if (room == null) {
                jm.msg = "no found room";
                return false;
            }
            track.BillIid = room.Iid;
            track.BillId = "TrRoomRule";
            track.ActionId = "带看佣金取消结算";
            
                    // The remark quotes the amounts carried in frm, not those stored in mx, and
                    // the creator comes from d rather than the session.
                    track.Remark = ("合同:" + con.Htbh + ",客户:" +opp.CstName  + ",取消部门结算:" + frm.SubmitYj+ ",部门分摊结算金额：" + frm.SubmitYjChuan);
            track.CreatedOn = System.DateTime.Now;
            track.CreatedBy = d.UserName;
            track.CreatedUserID = d.Iid;
            res = dbo.Insert<SysTrackingRule>(dbr.Sys.SysTracking, track).Execute();
            jm.success = true;
            return true;
        }
        public bool AddFrom(TrJobNewRule.Entity frm,CruHdfqAddRule.FqmxXml fm) {
            if (fm.FqmxList == null || fm.FqmxList.Count == 0) {
                jm.msg = "还未添加明细项";
                return false;
            }
            // ActFinDate is set to SysMagic.DateTimeMax on the job and ActDate on each detail.
            frm.ActFinDate = SysMagic.DateTimeMax;
            int res = dbo.Insert<TrJobNewRule>(dbr.Crm.TrJobNew, frm).Execute();
            // The largest Iid in TrJobNew is read after the insert and used as the new job's key
            // for its details.
            int lastIid = dbr.Max<TrJobNewRule>(dbr.Crm.TrJobNew, o=>o.Iid);
            foreach (var mx in fm.FqmxList) {
                mx.Buid = frm.Buid;
                mx.JobID = lastIid;
                mx.ActDate = SysMagic.DateTimeMax;
                res = dbo.Insert<TrJobNewMxRule>(dbr.Crm.TrJobNewMx, mx).Execute();
            }
            return true;
        }
        public bool ModiFrom(TrJobNewRule.Entity frm, CruHdfqAddRule.FqmxXml fm)
        {
            if (fm.FqmxList == null || fm.FqmxList.Count == 0)
            {
                jm.msg = "还未添加明细项";
                return false;
            }
            frm.ActFinDate =SysMagic.DateTimeMax;


            int res = dbo.Update<TrJobNewRule>(dbr.Crm.TrJobNew,frm,a=>a.Iid==frm.Iid).Execute();

            foreach (var mx in fm.FqmxList)
            {
                mx.Buid = frm.Buid;

                // Details with a positive Iid are updated in place; the rest are inserted under
                // frm.Iid. Stored details missing from the list are neither updated nor removed.
                if (mx.Iid > 0)
                {
                  res = dbo.Update<TrJobNewMxRule>(dbr.Crm.TrJobNewMx, mx, a => a.Iid == mx.Iid).Execute();
                }
                else
                {
                    mx.ActDate =SysMagic.DateTimeMax;
                    mx.JobID = frm.Iid;
                    mx.Buid = frm.Buid;
                    res = dbo.Insert<TrJobNewMxRule>(dbr.Crm.TrJobNewMx, mx).Execute();
                }
            }
            return true;
        }
        public bool SaveCstAttr(TrCstAttachRule.UpdXm xm) {
            // Only IsGuid is written, on the attach row picked by Iid; the result is not checked.
            res = dbr.Crm.TrCstAttach.Upd(o=>o.IsGuid==xm.IsGuid,o=>o.Iid==xm.Iid);
            return true;
        }
        public bool BuJf(int isGuid,int jhcId,int traId) {
          // A non-positive id skips its update, and the first update only applies while the row's
          // IsBuJf is 0.
          if (jhcId>0)
          {    
            res= dbo.Update<TrYjQrbView>(dbr.Crm.TrYjQrb,a=>a.IsBuJhcCpltion==1,o=>o.IsBuJf==0&&o.Iid==jhcId).Execute();   
          }
          if (traId > 0) {
              res = dbo.Update<TrYjQrbView>(dbr.Crm.TrYjQrb, a => a.IsBuTraFin == 1, o => o.Iid == traId).Execute();
          }
     
            return true;
        }
    }
}
