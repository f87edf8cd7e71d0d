/*
 * Records bank loan disbursements and after-sale service progress for property sales through the
 * MyOql query builder. GenAjLines turns each open loan fee of a sale into a draft receipt line
 * cloned from a template, and keeps the fee rows and the Tks value on the instance. GenSignFinance
 * posts each disbursement as a loan material log row, a voucher and a receipt row, then moves the
 * sale's mortgage-loan service to fully or partly disbursed. SaveSetProc and SaveSetFee write
 * edited service fields, choosing the columns by service item or by the configured step.
 * SaveSetProcComplete stamps a service step as done, may mark the whole service complete, and
 * advances the service's current step order unless the step is behind it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using MyCmn;
using System.Data;
using MyOql;
using MyEnt;
using MyCon;
using MyCmn.Ofc;
using Discuz.Common;
using NPOI.SS;
using System.Transactions;

namespace PortalBiz
{
    /// <summary>
    /// CRM相关的逻辑.
    /// </summary>
    public partial class CRMBiz
    {
        /// <summary>
        /// Handles the entries of transaction in order, each in its own RequiresNew scope with a
        /// ten-minute timeout. Entry n is paired with getin[n], so getin must hold at least as many
        /// items in the same order. All stops at the first entry that returns false. Scopes of
        /// earlier entries have already been completed, and the failing entry's scope is disposed
        /// without Complete. Returns true only when every entry gets through; on failure jm.msg
        /// names the missing contract or room.
        /// </summary>
        public bool GenSignFinance(System.Web.Mvc.JsonMsg jm, List<CrmGroup.TrVoucherRule.Entity> transaction, List<CrmGroup.TrGetinRule.Entity> getin, string tks)
        {
            // Position of the current entry in transaction, used to pick its getin item; it
            // advances only after an entry's scope has completed.
            int i = 0;
            return transaction.All(o =>
            {
                TransactionOptions transactionOption = new TransactionOptions();
                transactionOption.Timeout = new TimeSpan(0, 10, 0);
                using (TransactionScope tx = new TransactionScope(TransactionScopeOption.RequiresNew, transactionOption))
                {
                    // Reads the level-2 options named s_NotRcvFile_Aj for the entry's business
                    // unit (BuID); their values become the material code list on the loan material
                    // row.
                    var dt = dbo.Select<SysGroup.TsBizParamOptionRule>(dbr.Sys.TsBizParamOption, o1 => new ColumnClip[] { o1.ParamCode, o1.ParamValue })
                        .Where(dbr.Sys.TsBizParamOption.ParamName == "s_NotRcvFile_Aj" & dbr.Sys.TsBizParamOption.ScopeID == o.BuID & dbr.Sys.TsBizParamOption.ParamLevel == 2).SkipPower().ToDictList();
                    string s = "";
                    // Joins the values with commas and no leading comma: values A, B and C give
                    // "A,B,C". With no options, s stays empty.
                    dt.All(o1 =>
                    {
                        if (s == "") s += o1["ParamValue"].AsString();
                        else s += "," + o1["ParamValue"].AsString();
                        return true;
                    });
                    // The sale needs an active contract whose WorkFlowID is null or 0; without one
                    // the entry fails before any write.
                    var con = dbo.SelectWhere<CrmGroup.TrContractRule>(dbr.Crm.TrContract, o1 => o1.TradeID == o.SaleID & o1.Status == "激活" & o1.WorkFlowID.IsNull(0) == 0).SkipPower().ToEntity(o1 => o1._);
                    if (con == null) { jm.msg = "没找到合同."; return false; }
                    // Marks the contract's mortgage-loan services as having all files and clears
                    // their not-received list. This runs before the room lookup, so a missing room
                    // fails the entry after this update, inside the scope that is never completed.
                    dbo.Update<CrmGroup.TrSaleServiceRule>(dbr.Crm.TrSaleService, o1 => o1.IsFull == 1 & o1.NotRcvFile == "", o1 => o1.ServiceItem == "按揭贷款" & o1.ContractID == con.Iid).Execute();
                    var room = dbr.Crm.TrRoom.FindByIid(o.RoomID);
                    if (room == null) { jm.msg = "没找到房间."; return false; }
                    // Logs the disbursement against the room with its current status and the
                    // material code list, with the session user as the changer.
                    dbo.Insert<CrmGroup.TrYsAjMaterialRule>(dbr.Crm.TrYsAjMaterial, o1 =>
                        o1.ProjID == o.ProjID &
                        o1.No == room.No &
                        o1.RoomID == room.Iid &
                        o1.Status == room.Status &
                        o1.AjCodeList == s &
                        o1.IsApprove == 1 &
                        o1.AlterType == "银行放款" &
                        o1.Ywy == con.Ywy &
                        o1.ModiDate == DateTime.Now &
                        o1.AlterBy == MySession.Get(MySessionKey.userID).AsString() &
                        o1.AlterMessage == "银行放款"
                    ).Execute();
                    // Inserts the disbursement voucher of type 放款单 with the entry's invoice, bank
                    // and sale fields and MsreplTranVersion 1.
                    dbo.Insert<CrmGroup.TrVoucherRule>(dbr.Crm.TrVoucher, o1 =>
                        o1.VouchType == "放款单" &
                        o1.InvoDetailID == o.InvoDetailID &
                        o1.Invotype == o.Invotype &
                        o1.BatchNo == o.BatchNo &
                        o1.InvoNO == o.InvoNO &
                        o1.Jkr == o.Jkr &
                        o1.Kpr == o.Kpr &
                        o1.KpDate == o.KpDate &
                        o1.SaleID == o.SaleID &
                        o1.SaleType == o.SaleType &
                        o1.RoomID == o.RoomID &
                        o1.BuID == o.BuID &
                        o1.ProjID == o.ProjID &
                        o1.Zy == o.Zy &
                        o1.Remark == o.Remark &
                        o1.LoanBank == o.LoanBank &
                        o1.RzBank == o.RzBank &
                        o1.Fkpc == o.Fkpc &
                        o1.FactDzDate == o.FactDzDate &
                        o1.MsreplTranVersion == 1
                    ).Execute();
                    // The receipt row takes its VouchID and sale fields from this read-back, so
                    // the voucher just inserted must be findable by invoice detail, batch and
                    // invoice number.
                    var vch = dbo.SelectWhere<CrmGroup.TrVoucherRule>(dbr.Crm.TrVoucher, o1 => o1.InvoDetailID == o.InvoDetailID & o1.BatchNo == o.BatchNo & o1.InvoNO == o.InvoNO).SkipPower().ToEntity(o1 => o1._);
                    // Receipt row for this entry's getin item. GetDate is today as yyyy-MM-dd, the
                    // after balances are 0, and the batch code comes from tks.
                    dbo.Insert<CrmGroup.TrGetinRule>(dbr.Crm.TrGetin, o1 =>
                        o1.VouchID == vch.Iid &
                        o1.SaleID == vch.SaleID &
                        o1.SaleType == vch.SaleType &
                        o1.GetDate == DateTime.Now.ToString("yyyy-MM-dd") &
                        o1.Sequence == 0 &
                        o1.ItemType == getin[i].ItemType &
                        o1.ItemName == getin[i].ItemName &
                        o1.Amount == getin[i].Amount &
                        o1.Bz == getin[i].Bz &
                        o1.ExRate == getin[i].ExRate &
                        o1.RmbAmount == getin[i].RmbAmount &
                        o1.PreGetinID == (int?)null &
                        o1.FsettlCode == getin[i].FsettlCode &
                        o1.FsettleNo == getin[i].FsettleNo &
                        o1.GetForm == getin[i].GetForm &
                        o1.BeforeYe == getin[i].BeforeYe &
                        o1.BeforeRmbYe == getin[i].BeforeRmbYe &
                        o1.AfterYe == 0 &
                        o1.AfterRmbYe == 0 &
                        o1.Remark == getin[i].Remark &
                        o1.InSequence == 1 &
                        o1.RoomID == o.RoomID &
                        o1.GetinPC == tks &
                        o1.FactDzDate == getin[i].FactDzDate
                    ).Execute();
                    // Marks the entry's invoice detail as issued (已开).
                    dbo.Update<CrmGroup.TrInvoiceDetailRule>(dbr.Crm.TrInvoiceDetail, o1 => o1.Status == "已开", o1 => o1.Iid == o.InvoDetailID).Execute();
                    int comcal = 0;
                    // Runs SpCaleFine for the voucher's sale inside the same scope.
                    dbr.SpCaleFine(vch.SaleID, ref comcal);
                    // Sums the remaining RMB balance (RmbYe) of the sale's 贷款类房款 fees per
                    // mortgage-loan service of its active contract. The result is read as one row
                    // holding Iid and the sum under RmbYe.
                    var svr = dbo.Select(dbr.Crm.TrSaleService, o1 => new ColumnClip[] { o1.Iid })
                        .Join(dbr.Crm.TrContract, (a, b) => a.ContractID == b.Iid & a.ServiceItem == "按揭贷款" & b.Status == "激活" & b.TradeID == o.SaleID, o1 => new ColumnClip[0])
                        .Join(dbr.Crm.TrFee, (a, b) => dbr.Crm.TrContract.TradeID == b.TradeID & b.ItemType == "贷款类房款", o1 => new ColumnClip[] { o1.RmbYe.Sum() })
                        .GroupBy(dbr.Crm.TrSaleService.Iid).SkipPower().ToDictionary();
                    string sta = "";
                    // A zero remaining balance means the loan is fully paid out. Fees with RmbYe
                    // 200000 and 0 sum to 200000 and give 部分下贷, while all-zero balances give 下贷.
                    if (svr["RmbYe"].AsDecimal() == 0) sta = "下贷";
                    else sta = "部分下贷";
                    // CompleteDate is stored as today's date string in yyyy-MM-dd form.
                    dbo.Update<CrmGroup.TrSaleServiceRule>(dbr.Crm.TrSaleService, o1 => o1.ServiceProc == sta & o1.CompleteDate == DateTime.Parse(DateTime.Now.ToString()).ToString("yyyy-MM-dd"), o1 => o1.Iid == svr["Iid"].AsLong()).Execute();
                    // Only an existing 下贷 step row is updated. When there is none, a new row named
                    // by sta is inserted, so a 部分下贷 result adds a step row unless a 下贷 row already
                    // exists.
                    var ent = dbo.SelectWhere(dbr.Crm.TrSaleServiceProc, o1 => o1.ServiceProc == "下贷" & o1.SaleServiceID == svr["Iid"].AsLong()).ToEntity(o1 => o1._);
                    if (ent != null)
                    {
                        ent.CompleteDate = DateTime.Now;
                        ent.Jbr = o.Kpr;
                        dbo.Update(dbr.Crm.TrSaleServiceProc, ent).Execute();
                    }
                    else
                    {
                        dbo.Insert<CrmGroup.TrSaleServiceProcRule>(dbr.Crm.TrSaleServiceProc, o3 =>
                            o3.SaleServiceID == svr["Iid"].AsLong() &
                            o3.ServiceProc == sta &
                            o3.CompleteDate == DateTime.Parse(DateTime.Now.ToString()).ToString("yyyy-MM-dd") &
                            o3.Jbr == o.Kpr &
                            o3.CreateDate == DateTime.Now
                        ).Execute();
                    }
                    // Completing the scope commits this entry's writes on their own, apart from
                    // the entries before and after it.
                    tx.Complete();
                }
                i++;
                return true;
            });
        }

        /// <summary>
        /// 点击起草回款台账时,生成对应的银行抵押数据
        /// </summary>
        public void GenAjLines(System.Web.Mvc.JsonMsg jm, MyCmn.XmlDictionary<string, object> ent)
        {
            var lst = new List<MyCmn.XmlDictionary<string, object>>();
            // One receipt line is built per loan item (an open loan fee of the template's sale),
            // each from a fresh clone of the template, so the lines do not share values.
            getin = LoanFees(ent);
            getin.All(o =>
            {
                var ent1 = (MyCmn.XmlDictionary<string, object>)ent.Clone();
                ent1["ItemType"] = o["ItemType"].AsString();
                ent1["ItemName"] = o["ItemName"].AsString();
                // GetDate takes the fee's LastDate as yyyy-MM-dd; a missing or unparseable
                // LastDate throws before any line reaches jm.
                ent1["GetDate"] = DateTime.Parse(o["LastDate"].ToString()).ToString("yyyy-MM-dd");
                ent1["Amount"] = o["Amount"].AsDecimal();
                ent1["RmbAmount"] = o["RmbAmount"].AsDecimal();
                // The balances before payment start at the full fee, so BeforeYe equals Amount and
                // BeforeRmbYe equals RmbAmount.
                ent1["BeforeYe"] = o["Amount"].AsDecimal();
                ent1["BeforeRmbYe"] = o["RmbAmount"].AsDecimal();
                ent1["CstName"] = o["CstName"].AsString();
                ent1["SaleID"] = o["TradeID"].AsString();
                ent1["SaleType"] = "交易";
                ent1["RoomID"] = o["RoomID"].AsInt();
                ent1["RoomCode"] = o["RoomCode"].AsString();
                // Builds the summary text: for customer C and room R101 it reads 收CR101银行按揭.
                ent1["Zy"] = "收" + o["CstName"].AsString() + o["RoomCode"].AsString() + "银行按揭";
                lst.Add(ent1);
                return true;
            });
            // Adds every built line to jm in one call; a sale with no open loan fees adds an empty
            // list.
            new MyCmn.TableConvert2(jm).AddRecs(lst);
            // Keeps the template's Tks value on the instance, next to the getin rows stored above.
            tks = ent["Tks"].AsString();
        }

        /// <summary>
        /// 保存物业出证
        /// </summary>
        public void SaveSetProc(System.Web.Mvc.JsonMsg jm, MyEnt.ViewGroup.VesSaleServiceRule.Entity ent, MyEnt.ViewGroup.VesSaleServiceRule.Entity frm)
        {
            // The contract updates below match ent.ContractID as a single id, so a comma-separated
            // list of contracts is rejected with an exception before any write.
            if (ent.ContractID.Contains(","))
                throw new Exception("过户时一个服务记录不能关联多个合同.");
            // Each branch writes the shared service fields (dates, files, completeness, memo) for
            // frm.SaleServiceID plus its own columns. 按揭银行 adds the bank handling fields and
            // writes the bank, handler, years and total to the contract.
            if (ent.ServiceItem == "按揭银行")
            {
                dbo.Update<CrmGroup.TrSaleServiceRule>(dbr.Crm.TrSaleService, o1 =>
                    o1.BgnDate == frm.BgnDate & o1.EndDate == frm.EndDate & o1.NotRcvFile == frm.NotRcvFile & o1.IsFull == frm.IsFull &
                    o1.Yhbl == frm.Yhbl & o1.Khgz == frm.Khgz & o1.Yhfht == frm.Yhfht & o1.Gsfsl == frm.Gsfsl & o1.ServiceMemo == frm.ServiceMemo,
                o1 => o1.Iid == frm.SaleServiceID).Execute();
                dbo.Update<CrmGroup.TrContractRule>(dbr.Crm.TrContract, o1 =>
                    o1.AjBank == frm.AjBank & o1.BankJbr == frm.BankJbr & o1.AjYear == frm.AjYear &
                    o1.AjTotal == frm.AjTotal,
                o1 => o1.Iid == ent.ContractID).Execute();
            }
            else if (ent.ServiceItem == "按揭贷款")
            {
                // 按揭贷款 writes only the bank and the loan years to the contract.
                dbo.Update<CrmGroup.TrSaleServiceRule>(dbr.Crm.TrSaleService, o1 =>
                    o1.BgnDate == frm.BgnDate & o1.EndDate == frm.EndDate & o1.NotRcvFile == frm.NotRcvFile & o1.IsFull == frm.IsFull & o1.ServiceMemo == frm.ServiceMemo,
                o1 => o1.Iid == frm.SaleServiceID).Execute();
                dbo.Update<CrmGroup.TrContractRule>(dbr.Crm.TrContract, o1 =>
                    o1.AjBank == frm.AjBank & o1.AjYear == frm.AjYear,
                o1 => o1.Iid == ent.ContractID).Execute();
            }
            else if (ent.ServiceItem == "抵押证出证" || ent.ServiceItem == "回执单")
            {
                // The mortgage certificate and receipt items copy the filing number and date to
                // both the service and the contract.
                dbo.Update<CrmGroup.TrSaleServiceRule>(dbr.Crm.TrSaleService, o1 =>
                    o1.BgnDate == frm.BgnDate & o1.EndDate == frm.EndDate & o1.NotRcvFile == frm.NotRcvFile & o1.IsFull == frm.IsFull & o1.ServiceMemo == frm.ServiceMemo &
                    o1.HtBaNo == frm.HtBaNo & o1.BaDate == frm.BaDate,
                o1 => o1.Iid == frm.SaleServiceID).Execute();
                dbo.Update<CrmGroup.TrContractRule>(dbr.Crm.TrContract, o1 =>
                    o1.HtBaNo == frm.HtBaNo & o1.BaDate == frm.BaDate,
                o1 => o1.Iid == ent.ContractID).Execute();
            }
            else if (ent.ServiceItem == "收件缴费")
            {
                // 收件缴费 copies the fee date SjjfDate to the contract.
                dbo.Update<CrmGroup.TrSaleServiceRule>(dbr.Crm.TrSaleService, o1 =>
                    o1.BgnDate == frm.BgnDate &
                    o1.EndDate == frm.EndDate & o1.NotRcvFile == frm.NotRcvFile &
                    o1.IsFull == frm.IsFull &
                    o1.ServiceMemo == frm.ServiceMemo,
                o1 => o1.Iid == frm.SaleServiceID).Execute();
                dbo.Update<CrmGroup.TrContractRule>(dbr.Crm.TrContract, o1 =>
                    o1.SjjfDate == frm.SjjfDate,
                o1 => o1.Iid == ent.ContractID).Execute();
            }
            else if (ent.ServiceItem == "合同备案")
            {
                // 合同备案 keeps the filing number and date on the service only; the contract is not
                // touched.
                dbo.Update<CrmGroup.TrSaleServiceRule>(dbr.Crm.TrSaleService, o1 =>
                    o1.BgnDate == frm.BgnDate & o1.EndDate == frm.EndDate & o1.NotRcvFile == frm.NotRcvFile & o1.IsFull == frm.IsFull & o1.ServiceMemo == frm.ServiceMemo &
                    o1.HtBaNo == frm.HtBaNo & o1.BaDate == frm.BaDate,
                o1 => o1.Iid == frm.SaleServiceID).Execute();
            }
            else if (ent.ServiceItem == "产权初始登记")
            {
                // 产权初始登记 writes the property certificate columns on the service only. Any service
                // item not listed here leaves both tables unchanged.
                dbo.Update<CrmGroup.TrSaleServiceRule>(dbr.Crm.TrSaleService, o1 =>
                    o1.BgnDate == frm.BgnDate & o1.EndDate == frm.EndDate & o1.NotRcvFile == frm.NotRcvFile & o1.IsFull == frm.IsFull & o1.ServiceMemo == frm.ServiceMemo &
                    o1.Cqblfs == frm.Cqblfs & o1.Cqjzh == frm.Cqjzh & o1.Cqqzh == frm.Cqqzh & o1.Cqbdcfph == frm.Cqbdcfph & o1.Cqzjrq == frm.Cqzjrq &
                    o1.Cqfflx == frm.Cqfflx & o1.Cqlqr == frm.Cqlqr & o1.Cqstbh == frm.Cqstbh,
                o1 => o1.Iid == frm.SaleServiceID).Execute();
            }
        }

        /// <summary>
        /// 保存收件缴费
        /// </summary>
        public void SaveSetFee(System.Web.Mvc.JsonMsg jm, MyEnt.CrmGroup.TrSaleServiceRule.Entity frm)
        {
            // Takes the process setting of the posted service. The step named in that
            // setting decides whether the service moves to paid or to finished.
            var ent = dbo.Select(dbr.Crm.TrSaleServiceProcSet)
                .Join(dbr.Crm.TrSaleService, (a, b) => a.ServiceID == b.Iid & b.Iid == frm.Iid, o1 => new ColumnClip[0])
                .SkipPower().ToEntity(o1 => o1._);
            if (ent != null)
            {
                // The whole posted frm is written back with ServiceProc set to 缴费, so every column
                // it carries is saved.
                if (ent.ProcID == "缴费")
                {
                    frm.ServiceProc = "缴费";
                    dbo.Update(dbr.Crm.TrSaleService, frm).SkipPower().Execute();
                    jm.msg = "已完成缴费.";
                }
                else if (ent.ProcID == "领证")
                {
                    // A 領证 setting finishes the service by setting ServiceProc to 完成. Any other
                    // ProcID, or no setting, writes nothing and leaves jm.msg unchanged.
                    frm.ServiceProc = "完成";
                    dbo.Update(dbr.Crm.TrSaleService, frm).SkipPower().Execute();
                    jm.msg = "已完成领证.";
                }
            }
        }

        /// <summary>
        /// 保存流程
        /// </summary>
        public void SaveSetProcComplete(System.Web.Mvc.JsonMsg jm, MyEnt.CrmGroup.TrSaleServiceProcRule.Entity ent)
        {
            var saleserviceprocid = ent.Iid;
            // ent0 is the stored step row for the posted Iid; without it nothing is saved and jm
            // is left unchanged.
            var ent0 = dbo.SelectWhere(dbr.Crm.TrSaleServiceProc, o1 => o1.Iid == saleserviceprocid).SkipPower().ToEntity(o1 => o1._);
            if (ent0 == null) return;
            //判断此服务是否已全部流程都办结
            var ent1 = dbo.SelectWhere(dbr.Crm.TrSaleService, o1 => o1.Iid == ent.SaleServiceID).SkipPower().ToEntity(o1 => o1._);
            var procSets = dbo.Select<CrmGroup.TrSaleServiceProcSetRule>(dbr.Crm.TrSaleServiceProcSet).SkipPower().Where(dbr.Crm.TrSaleServiceProcSet.ServiceID == ent1.Iid).OrderBy(dbr.Crm.TrSaleServiceProcSet.ProcOrder.Desc).ToDictList();
            if (procSets == null || procSets.Count == 0)
            {
                jm.msg = "没有在服务设置中设置服务";
                return;
            }
            var proc = dbo.Select<CrmGroup.TrSaleServiceProcRule>(dbr.Crm.TrSaleServiceProc).SkipPower().Where(dbr.Crm.TrSaleServiceProc.SaleServiceID == ent1.Iid).ToDictList().ToList();
            // Left-joins the step settings to the recorded steps on ProcID. State holds the
            // recorded row's Iid as text, or "0" when the step has no row yet.
            var q = (from a in procSets
                     join b in proc
                     on a["ProcID"].AsString() equals b["ProcID"].AsString()
                     into c
                     from d in c.DefaultIfEmpty()
                     select new XmlDictionary<string, object>
                       {
                            {"ID",a["Iid"]},
								{"ProcName", a["ProcName"]},
							    {"ProcState",a["ProcID"]},
							    {"State", d == null ? "0" : d["Iid"].AsString()},// 未进行=0,
                                {"ProcOrder",a["ProcOrder"]}
                       }).ToList();
            // o["State"] is typed object, so == "0" compares references; it matches the literal
            // "0" stored above. When at most one step has no row (for example three of four
            // settings are recorded), the service is set complete with IsFullFill 1. That update
            // stays even if a check below returns early.
            if (q.Count(o => o["State"] == "0") <= 1)
            {
                dbo.Update<CrmGroup.TrSaleServiceRule>(dbr.Crm.TrSaleService, o1 => o1.IsFullFill == 1 & o1.ServiceProc == "完成", o1 => o1.Iid == ent.SaleServiceID).SkipPower().Execute();
            }

            // ent2 and ent3 come from ent0's own service and step name. A missing service, or a
            // step name with no setting, returns without saving ent0.
            var ent2 = dbo.Select(dbr.Crm.TrSaleService).Where(dbr.Crm.TrSaleService.Iid == ent0.SaleServiceID).SkipPower().ToEntity(o1 => o1._);
            if (ent2 == null) return;
            var ent3 = dbo.Select(dbr.Crm.TrSaleServiceProcSet).SkipPower().Where(dbr.Crm.TrSaleServiceProcSet.ServiceID == ent2.Iid & dbr.Crm.TrSaleServiceProcSet.ProcID == ent0.ServiceProc).ToEntity(o1 => o1._);
            if (ent3 == null) return;
            ent0.CompleteDate = DateTime.Now;
            ent0.Jbr = Kit.AppUser.Kpr;
            // A step ordered below the service's current order is only re-stamped. With
            // CurrProcOrder 3, a step of order 2 passes (2 <= 2) and saves ent0 alone; order 3 or
            // above goes on to advance the service.
            if (ent3.ProcOrder <= ent2.CurrProcOrder -1)
            {
                jm.msg = "已保存..";
                dbo.Update<CrmGroup.TrSaleServiceProcRule>(dbr.Crm.TrSaleServiceProc, ent0).SkipPower().Execute();
                return;
            }
            // Saves the step and moves CurrProcOrder to its order in one scope, so both are
            // committed together or not at all.
            using (TransactionScope tx = new TransactionScope())
            {
                dbo.Update<CrmGroup.TrSaleServiceProcRule>(dbr.Crm.TrSaleServiceProc, ent0).SkipPower().Execute();
                var ent4 = dbo.Select(MyEnt.dbr.Crm.TrSaleService)
                    .Where(MyEnt.dbr.Crm.TrSaleService.Iid == ent0.SaleServiceID).SkipPower().ToEntity(o1 => o1._);
                if (ent4 != null)
                {
                    // Reads the same setting as ent3 again inside the scope. Its ProcOrder becomes
                    // the service's current order, so completing a step of order 3 sets
                    // CurrProcOrder to 3.
                    var ent5 = dbo.Select(MyEnt.dbr.Crm.TrSaleServiceProcSet)
                        .Where(MyEnt.dbr.Crm.TrSaleServiceProcSet.ServiceID == ent4.Iid & MyEnt.dbr.Crm.TrSaleServiceProcSet.ProcID == ent0.ServiceProc).SkipPower().ToEntity(o1 => o1._);
                    ent4.CurrProcOrder = ent5.ProcOrder;
                    dbo.Update(MyEnt.dbr.Crm.TrSaleService, ent4).SkipPower().Execute();
                }
                tx.Complete();
            }
            // The message names the completed step; other step names leave jm.msg unset. jm.row is
            // filled only on this path, and it uses the posted ent's ServiceProc and CompleteDate,
            // not the time just given to ent0.
            if (ent0.ServiceProc == "收件")
            {
               jm.msg = "正在完成收件..";
            }
            else if (ent0.ServiceProc == "缴费")
            {
                jm.msg = "正在完成缴费..";
            }
            else if (ent0.ServiceProc == "取证")
            {
                jm.msg = "正在完成出证..";
            }
            else if (ent0.ServiceProc == "领证")
            {
                jm.msg = "正在完成领证..";
            }
            // procSets is sorted by ProcOrder descending, so its last entry is the lowest ordered
            // step. ArriveDate adds that step's ProcDay minus one to the completion date, so 5
            // days gives a date 4 days later.
            jm.row = new XmlDictionary<string, object>
                {
                    {"ProcName",ent.ServiceProc},
                    {"LastDate",ent.CompleteDate.AsDateTime().ToString("yyyy-MM-dd")},
                    {"ArriveDate",ent.CompleteDate.AsDateTime().AddDays(procSets[procSets.Count()-1]["ProcDay"].AsInt()-1).ToString("yyyy-MM-dd")},
                }; 
        }
    }
}
