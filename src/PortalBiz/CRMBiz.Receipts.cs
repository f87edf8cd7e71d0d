/*
 * Reads and writes CRM finance data for batch receipt/payment adjustments, withholding receipts
 * and sale-service steps, and returns the data as JSON strings or JsonMsg objects. The read
 * methods run MyOql queries under dbo.SkipPower, turn the rows into XmlDictionary lists, reformat
 * date columns as yyyy-MM-dd, and serialize the result with JArray and JsonHelper. SaveDKGetIn is
 * the only writer. It checks the user's project rights and existing fee links first, then saves
 * receipts, vouchers and offsetting fee rows in matching order. The methods share no state; each
 * one reads the session or its arguments as it needs them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using MyCmn;
using MyOql;
using MyEnt;
using static MyEnt.dbr;
using MyCon;
using System.Transactions;
using Discuz.Common.Generic;
using System.Web.Mvc;
using Newtonsoft.Json.Linq;
using PortalBiz;

namespace PortalBiz
{
    public partial class CRMBiz
    {

        /// <summary>
        ///获得批量收付款 交易
        /// </summary>
        public static string GetBatchDsfLst(int id)
        {
            // Returns one row per trade in batch pass id whose link has IsPass 1, joined to the
            // batch's PassOn and name. DiffAmount is OldAmount minus Amount, so an old amount of
            // 1000 and a new one of 800 give 200.
            List<XmlDictionary<string, object>> BatchDsfLst = dbo.SkipPower(View.VesBatchDsfLh
                .Select(a => new ColumnClip[] 
                { 
                    new ConstColumn(0).As("isReadOnly"),
                    a.RoomInfo, a.CstName, a.QSDate, 
                    a.CjTotal.IsNull(0), 
                    a.SjBcTotal.IsNull(0), 
                    a.AjTotal.IsNull(0), 
                    a.GjjTotal.IsNull(0), 
                    a.ContractNo,
                    a.RoomYsBldArea, a.RoomScBldArea,
                    a.RmbCjTotal, 
                    a.AjYear, a.SaleID,a.RoomID,a.BldCjPrice,a.TnCjPrice,a.CalMode,
                    a.BldArea, a.CstAllID,a.Saletype,a.BProductTypeCode,
                    a.RoomYsTnArea,a.RoomScTnArea,
                    a.RoomBldArea,a.RoomTnArea,
                })
                .Join(Crm.TrBatchPass2Trade
                    , (a, b) => a.TradeID == b.TradeID
                    , o => new ColumnClip[] { o.PassID, o.TradeID, o.Amount, o.OldAmount, (o.OldAmount - o.Amount).As("DiffAmount"), o.IsPass, o.ExRate }
                )
                    .Join(Crm.TrBatchPass, (a, b) => Crm.TrBatchPass2Trade.PassID == Crm.TrBatchPass.Iid
                        , o => new ColumnClip[] { o.PassOn, o.PassName.As("ItemName") }
                    )
                .Where(Crm.TrBatchPass2Trade.PassID == id & Crm.TrBatchPass2Trade.IsPass == 1)
                ).ToDictList();


            // If nothing matched, the empty JSON array is returned at once and the date loop below
            // never runs.
            if (BatchDsfLst.Count == 0) return "[]";
            // All is used only to visit every row, because the lambda always returns true.
            BatchDsfLst.All(o =>
            {
                if (o["QSDate"].ToString() != "") o["QSDate"] = System.DateTime.Parse(o["QSDate"].ToString()).ToString("yyyy-MM-dd");
                // A row whose batch already has a PassOn date is flagged isReadOnly = 1. Rows
                // without that date keep the constant 0 from the select.
                if (o["PassOn"].ToString() != "") { o["PassOn"] = System.DateTime.Parse(o["PassOn"].ToString()).ToString("yyyy-MM-dd"); o["isReadOnly"] = 1; }
                return true;
            });

            // The list is turned into a JArray and then serialized, so the caller gets a JSON
            // array string.
            JArray jArr = JArray.FromObject(BatchDsfLst);
            return JsonHelper.ToJson(jArr);
        }

        /// <summary>
        /// 获得 一张 批量收付款调整
        /// </summary>
        /// <param name="id">0 是 新增,</param>
        /// <returns></returns>
        public static JsonMsg GetBatchPassForEdit(int id, int projid = 0)
        {
            JsonMsg jm = new JsonMsg();
            int ouid = 0;
            // For an existing batch, the project comes from the stored record and the projid
            // argument is replaced. With id 0, the caller's projid is kept.
            if (id > 0)
            {
                MyEnt.CrmGroup.TrBatchPassRule.Entity ent1 = Crm.TrBatchPass.FindByIid(id);

                if (ent1 == null) { jm.msg = "没找到批量调整"; return jm; }
                projid = ent1.ProjID;
            }
            // The project's Buid becomes the OU filter, so a batch that belongs to another OU does
            // not match the join.
            var ent = Fin.TkProject.FindByIid(projid);
            if (ent == null) { jm.msg = "没找到项目"; return jm; }
            ouid = ent.Buid;

            // The left join is made from Dual, so when no batch matches (for example id 0), a
            // dictionary is still returned and its batch columns are empty.
            XmlDictionary<string, object> xd = dbo.SkipPower(Dual
                .Select(o => new ColumnClip[] { })
                .LeftJoin(View.VesBatchPass, (a, b) => a.Dummy == "X" & b.BatchPassID == id & b.OUID == ouid
                    , o => new ColumnClip[] { o.BatchPassID, o.OUName, o.ProjName, o.CreatorName, o.CreatedOn, o.Casher, o.PassOn, o.Remark.IsNull(""), o.ProjID, o.CreatedOn, o.PassOn }
                )).ToDictionary();

            // Only non-empty values are parsed, so a missing date stays as it is instead of
            // failing in DateTime.Parse.
            if (xd["CreatedOn"].ToString() != "") xd["CreatedOn"] = System.DateTime.Parse(xd["CreatedOn"].ToString()).ToString("yyyy-MM-dd");
            if (xd["PassOn"].ToString() != "") xd["PassOn"] = System.DateTime.Parse(xd["PassOn"].ToString()).ToString("yyyy-MM-dd");

            jm.data = xd;
            return jm;
        }

        /// <summary>
        /// 保存 代扣 收款
        /// </summary>
        /// <param name="vouch"></param>
        /// <param name="getin"></param>
        /// <returns></returns>
        public static JsonMsg SaveDKGetIn(List<MyEnt.CrmGroup.TrVoucherRule.Entity> vouch, List<MyEnt.CrmGroup.TrGetinRule.Entity> getin)
        {
            JsonMsg jm = new JsonMsg();
            // The user id is read from the session with its second argument set to true. It is
            // used for the rights check and is stored as LastUser on each fee row.
            int uc = MyCmn.ValueProc.AsInt(MyCon.MySession.Get(MyCon.MySessionKey.UserId, true));


            // Every project named by the vouchers needs the CrmFinance right for the current
            // user, otherwise nothing is saved.
            if (vouch.Select(o => o.ProjID).Distinct().Any(p => !AdminBiz.HasProjPower(uc, p, (int)EGrant.CrmFinance)))
            {
                jm.msg = "不是财务收支，不能操作"; return jm;
            }


            // 检查 是否有 关联的 其它费用交易单
            int i = 0;
            // The scan stops at the first voucher that already has a TrFee row pointing at its
            // GetinID in the same project, and jm.msg records that case.
            vouch.All(o =>
            {
                if (Crm.TrFee.Exists(Crm.TrFee.GetinID == o.Iid & Crm.TrFee.ProjID == o.ProjID)) { jm.msg = "收款单已经有 员工佣金交易，不能修改"; return false; }

                i++;
                return true;
            });

            // Any message set by the loop above ends the call before any write is made.
            if (jm.msg != "") return jm;


            // One timestamp, counted in milliseconds from 1970-1-1, is taken once and reused as
            // LastDate on every fee row in this save.
            DateTime[] tks = { DateTime.Parse("1970-1-1").AddMilliseconds(AdminBiz.GetTimeTickets()) };

            i = 0;
            // Vouchers and receipts are paired by position: vouch[i] goes with getin[i], so getin
            // must have at least as many entries as vouch.
            vouch.All(o =>
            {
                int k = 0;
                // Only the null entries of getin are walked here. When the voucher's Iid equals
                // the running counter k, the receipt is loaded by the voucher's GetinID and put at
                // position i.
                getin.Where(a => a == null).ToList().All(b =>
                {

                    if (o.Iid == k)
                    {
                        MyEnt.CrmGroup.TrGetinRule.Entity ent = Crm.TrGetin.FindByIid(o.GetinID);
                        if (ent == null) { jm.msg = "找到收款交易"; return false; }
                        getin[i] = ent;
                    }
                    k++;
                    return true;
                });

                //判断是否已经开票
                if (o.IfReport == "是") { Crm.TrGetin.Update(Crm.TrGetin.Iid == o.GetinID, new { IsInv = "是", InvAmount = o.Amount, InvCode = o.VouchCode }); }

                // When no ProcUser is in the session, the string "0" is used, so the save receives
                // 0.
                int _procUid = ValueProc.AsInt(MyCon.MySession.Get(MyCon.MySessionKey.ProcUser) ?? "0");

                // The receipt is saved before the voucher and the fee row. The fee row reads
                // getin[i].Iid below.
                Crm.TrGetin.Save(getin[i], _procUid, null);


                Crm.TrVoucher.Save(o);

                // Each voucher gets one TrFee row that offsets the withholding receipt. RelInfo
                // links it to the voucher and GetinID links it to the receipt.
                MyEnt.CrmGroup.TrFeeRule.Entity ent2 = new MyEnt.CrmGroup.TrFeeRule.Entity();
                ent2.ItemType = "款项";
                ent2.ItemName = "代扣收款";
                // Math.Abs followed by negation always stores a negative value, so both 500 and
                // -500 become -500, and a null amount becomes 0.
                ent2.Amount = -Math.Abs(o.Amount ?? 0);
                ent2.Bz = o.Bz;
                ent2.ExRate = o.ExRate;
                ent2.RmbAmount = -Math.Abs(o.RmbAmount ?? 0);
                ent2.ProjID = o.ProjID;
                ent2.LastDate = tks[0];
                ent2.IsVou = "否";
                ent2.VouTimes = 0;
                ent2.TradeID = o.TradeID;
                ent2.LastUser = uc;
                ent2.Tag = "关联";
                ent2.RelInfo = o.Iid;
                ent2.GetinID = getin[i].Iid;
                Crm.TrFee.Save(ent2);

                i++;
                return true;
            });

            return jm;
        }

        /// <summary>
        /// 获得 其它 费用交易
        /// </summary>
        /// <returns></returns>
        public static string GetDKGetInForEdit(string ids = "")
        {
            // The left join matches Getin Iid 0, and IsNull supplies default values for a new
            // withholding receipt. The result is one template row of blank or default fields.
            XmlDictionary<string, object> ent = dbo.SkipPower(Dual
                .Select(o => new ColumnClip[] { new ConstColumn("").As("CstName") })
                .LeftJoin(Crm.TrGetin, (a, b) => a.Dummy == "X" & b.Iid == 0
                    , o => new ColumnClip[] 
                    {
                        o.Iid.IsNull(0).As("GetinID"),o.SaleID.IsNull(0),o.SaleType.IsNull("交易"),o.VouchID.IsNull(0),
                        o.ItemType,o.ItemName,
                        o.Bz.IsNull("人民币"),o.Amount.IsNull(0),o.ExRate.IsNull(1),o.RmbAmount.IsNull(0),
                        o.GetForm.IsNull("银行"),o.GetDate.IsNull(DateTime.Now),o.BeforeYe,o.BeforeRmbYe,new ConstColumn(1).As("entity"),o.PreGetinID.IsNull(0),o.YhPayform,
                        o.PosTerminal.IsNull(""),o.PosCode.IsNull(""),o.HoldBank.IsNull(""),o.Remark,
                        o.FsettlCode.IsNull("按揭"),o.FsettleNo.IsNull(""),o.Fgroup,o.Pzno,o.RzBank.IsNull(""),
                        o.FactDzDate,
                        o.Zy,
                        new ConstColumn(0).As("RoomID"),new ConstColumn("").As("RoomCode"),
                    }
                )).ToDictionary();

            // Dates are parsed only when present. This keeps a null FactDzDate from failing in
            // DateTime.Parse.
            if (ent["GetDate"].ToString() != "") ent["GetDate"] = System.DateTime.Parse(ent["GetDate"].ToString()).ToString("yyyy-MM-dd");
            if (ent["FactDzDate"].ToString() != "") ent["FactDzDate"] = System.DateTime.Parse(ent["FactDzDate"].ToString()).ToString("yyyy-MM-dd");

            // ids is a comma-separated list of TrFee Iids, and only fees whose Iid is in that list
            // are loaded.
            IEnumerable<string> idList = MyCmn.ValueProc.Split(ids, ",");
            string[] _ids = idList.ToArray();
            // Each fee is joined through its trade to the customer name, and through the trade's
            // room to RoomCode.
            List<XmlDictionary<string, object>> fee = dbo.SkipPower(Crm.TrFee
                .Select(a => new ColumnClip[]
                {
                    a.ItemType, a.ItemName, a.LastDate, a.RmbYe, a.Amount, a.RmbAmount, a.TradeID,
                })
                .LeftJoin(Crm.TrTrade, (a, b) => a.TradeID == b.Iid
                    , o => new ColumnClip[]
                    {
                        o.CstAllName.As("CstName"),o.RoomID
                    }
                )
                .LeftJoin(Crm.TrRoom, (a, b) => Crm.TrTrade.RoomID == Crm.TrRoom.Iid
                    , o => new ColumnClip[]
                    {
                        o.RoomCode
                    }
                )
                .Where(Crm.TrFee.Iid.In(_ids))).ToDictList();

            List<XmlDictionary<string, object>> lst = new List<XmlDictionary<string, object>>();
            // Each output row starts as a copy of the template, and the fee's columns are then
            // written over it. An empty ids list gives an empty array.
            fee.All(o =>
            {
                XmlDictionary<string, object> row = new XmlDictionary<string, object>();
                foreach (var kv in ent) row[kv.Key] = kv.Value;
                // Fee values replace template values that have the same key. For example, the
                // template's CstName "" and RoomID 0 become the trade's customer name and room.
                foreach (var kv in o) row[kv.Key] = kv.Value;
                lst.Add(row);
                return true;
            });

            JArray jArrInfo = JArray.FromObject(lst);
            return JsonHelper.ToJson(jArrInfo);
        }

        /// <summary>
        /// 获得 销售服务办理 服务事项
        /// </summary>
        /// <param name="serviceid"></param>
        /// <param name="serviceitem"></param>
        /// <returns></returns>
        public static string GetSaleServiceProcSet(int serviceid, string serviceitem)
        {
            // An unknown service id returns the empty JSON array.
            MyEnt.CrmGroup.TrSaleServiceRule.Entity ent = Crm.TrSaleService.FindByIid(serviceid);
            if (ent == null) return "[]";

            WhereClip wh = new WhereClip();
            wh &= Crm.TrSaleServiceSet.ProjID == ent.ProjID & Crm.TrSaleServiceSet.ServiceItem == serviceitem;
            // For the service item "按揭贷款", the steps "下贷" and "部分下贷" are left out of the list.
            if (serviceitem == "按揭贷款") wh &= Crm.TrSaleServiceProcSet.ServiceProc != "下贷" & Crm.TrSaleServiceProcSet.ServiceProc != "部分下贷";

            // Steps come from the service setup for the service's project and item, sorted by
            // Sequence in ascending order.
            List<XmlDictionary<string, object>> lst = dbo.SkipPower(Crm.TrSaleServiceProcSet
                .Select(o => new ColumnClip[] { o.Sequence, o.ServiceProc })
                .Join(Crm.TrSaleServiceSet, (a, b) => a.ServiceID == b.Iid
                    , o => new ColumnClip[] { })
                .Where(wh).OrderBy(Crm.TrSaleServiceProcSet.Sequence.Asc)).ToDictList();
            // When no steps are configured, the empty JSON array is returned.
            if (lst.Count == 0) return "[]";


            JArray jArr = JArray.FromObject(lst);
            return JsonHelper.ToJson(jArr);
        }

        /// <summary>
        /// 获得 销售服务 办理情况
        /// </summary>
        /// <param name="saleserviceid"></param>
        /// <returns></returns>
        public static string GetSaleServiceProc(int saleserviceid)
        {
            // Returns the recorded steps of one sale service with its ServiceItem, in CompleteDate
            // order.
            List<XmlDictionary<string, object>> lst = dbo.SkipPower(Crm.TrSaleServiceProc
                .Select(o => new ColumnClip[]
                {
                    o.Iid, o.SaleServiceID, o.ServiceProc, o.CompleteDate,o.Jbr,o.ProcMemo
                })
                .Join(Crm.TrSaleService, (a, b) => a.SaleServiceID == b.Iid
                    , o => new ColumnClip[]
                    {
                        o.ServiceItem
                    }
                )
                .Where(Crm.TrSaleServiceProc.SaleServiceID == saleserviceid).OrderBy(Crm.TrSaleServiceProc.CompleteDate.Asc)).ToDictList();

            // A non-empty CompleteDate is shortened to yyyy-MM-dd, and an empty one is left as it
            // is.
            lst.All(o =>
            {
                if (o["CompleteDate"].ToString() != "") o["CompleteDate"] = System.DateTime.Parse(o["CompleteDate"].ToString()).ToString("yyyy-MM-dd");
                return true;
            });

            JArray jArr = JArray.FromObject(lst);
            return JsonHelper.ToJson(jArr);
        }
    }
}
