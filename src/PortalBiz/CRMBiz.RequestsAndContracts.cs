/*
 * Saves a fee-request sheet and its detail lines in one transaction, and reads request sheets,
 * order templates, orders and contracts as JSON-ready data. SaveDsQkd checks project permission,
 * rejects an empty fee list or an already submitted sheet, inserts or updates the header, and
 * rebuilds the detail rows from the view for the chosen fee ids. It then returns the sheet as
 * GetDsQkdForEdit loads it. The read methods build left-join queries wrapped in dbo.SkipPower and
 * serialize the results through Newtonsoft.Json and JsonHelper; GetContract merges three queries
 * into one object.
 */
using System;
using System.Linq;
using MyCmn;
using MyEnt;
using MyEnt.CrmGroup;
using MyEnt.FinGroup;
using MyEnt.ViewGroup;
using MyOql;
using NPOI;
using NPOI.SS;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

using MyOql.Common;

using System.Linq.Expressions;


using System.Transactions; // For TransactionScope //

using MyCon;
using WebNative;

using System.Web;
using System.Web.Mvc;

using System.Xml.XPath;

using MyBooks;

namespace PortalBiz
{
    public partial class CRMBiz
    {
        public static ActionResult SaveDsQkd(TrDsfeeQkdRule.Entity qkd, string fees)
        {
            var json = new JsonMsg();
            // The user id comes from the session, and the user needs at least one of the listed
            // rights on the sheet's project. Without it only msg is set and nothing is written.
            if (!AdminBiz.HaveProjPower(qkd.ProjID, "收入管理", "收支管理", "权证管理", ValueProc.AsInt(MySession.Get(MySessionKey.UserId, true))))
            {
                json.msg = "需要权证管理权限";
                return json;
            }
            if (fees == null || fees == "")
            {
                json.msg = "没有费用明细";
                return json;
            }
            // Counts rows with this Iid whose QkSpStatus, with null read as empty, is non-empty.
            // Any such row means the sheet was already submitted and must not be changed.
            var r = dbo.Select<TrDsfeeQkdRule>(dbr.Crm.TrDsfeeQkd,
                o => new[] { o.Count() })
                .Where(dbr.Crm.TrDsfeeQkd.Iid == qkd.Iid & dbr.Crm.TrDsfeeQkd.QkSpStatus.IsNull("") != "")
                .ToScalar();
            if (int.Parse(r.ToString()) > 0)
            {
                // data is set to -1 so the caller can tell this case from a permission or input
                // failure, where data stays unset.
                json.data = -1;
                json.msg = "已提交,不能保存.";
                return json;
            }
            var options = new TransactionOptions();
            options.Timeout = new TimeSpan(0, 10, 0);
            // RequiresNew runs the writes in a transaction of their own, with a 10-minute timeout.
            // If an exception happens before Complete, the header and detail changes are rolled
            // back together.
            using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew, options))
            {
                // An existing row decides between update and insert, so saving the same Iid again
                // does not duplicate the header.
                var qkEnt = dbr.Crm.TrDsfeeQkd.FindByIid(qkd.Iid);
                if (qkEnt == null)
                {
                    var res = dbo.Insert<TrDsfeeQkdRule>(dbr.Crm.TrDsfeeQkd, qkd).Execute();
                }
                else
                {
                    var res = dbo.Update<TrDsfeeQkdRule>(dbr.Crm.TrDsfeeQkd, qkd).Execute();
                }
                var qk = dbo.Select<TrDsfeeQkMxRule>(dbr.Crm.TrDsfeeQkMx,  o => new[] { o.LayOffFeeID })
                    .Where(dbr.Crm.TrDsfeeQkMx.DsfeeQkdID == qkd.Iid).ToDictList();
                // All stops at the first false result, so if InsertQkMx returns false the
                // remaining existing rows are not passed to it.
                qk.All(InsertQkMx);
                // Every detail row of the sheet is removed, so the rows built next fully replace
                // the old set rather than adding to it.
                dbo.Delete<TrDsfeeQkMxRule>(dbr.Crm.TrDsfeeQkMx, o => dbr.Crm.TrDsfeeQkMx.DsfeeQkdID == qkd.Iid).Execute();
                // fees holds comma-separated fee ids, for example "12,15" gives the ids 12 and 15
                // for the In filter.
                var arr = fees.Split(",");
                var ids = arr.ToArray();
                // View columns are aliased to the detail column names. SaleType is fixed to "交易",
                // GetForm is empty and DsfeeQkdID is the sheet's Iid, so each row links to this
                // sheet. Rows are ordered by room and then item name.
                var fs = dbo
                   .SkipPower(dbo.Select<VrDsfeeQkRule>(dbr.View.VrDsfeeQk,
                        o => new[] { o.TradeID.As("SaleID"), new ConstColumn("交易").As("SaleType"),
                            o.FeeID.As("LayOffFeeID"), o.ItemType, o.ItemName, o.Amount, o.Bz, o.ExRate, o.RmbAmount, new ConstColumn("").As("GetForm"),
                            o.CstName, o.CstallID.As("CstAllID" ), o.RoomInfo, o.RoomID ,o.RmbYe, new ConstColumn(qkd.Iid).As("DsfeeQkdID") })
                    .Where(dbr.View.VrDsfeeQk.FeeID.In(ids))
                    .OrderBy(dbr.View.VrDsfeeQk.RoomInfo.Asc & dbr.View.VrDsfeeQk.ItemName.Asc))
                    .ToDictList();
                fs.All(InsertQkMx);
                scope.Complete();
            }

            // Runs after the scope is disposed, so the reload reads the committed state.
            json.data = GetDsQkdForEdit(qkd.Iid).data;
            return json;
        }

        /// <summary>
        /// For an existing sheet, id &gt; 0 and the sheet's own ProjID replaces projid. For a new
        /// sheet, id is 0 and the caller's projid picks the project.
        /// </summary>
        public static JsonMsg GetDsQkdForEdit(int id,int projid=0)
        {
            var json = new JsonMsg();
            if (id > 0)
            {
                var ent = dbr.Crm.TrDsfeeQkd.FindByIid(id);
                if (ent == null) { json.msg = "没找到请款单"; return json; }
                projid = ent.ProjID;
            }
            var proj = dbr.Fin.TkProject.FindByIid(projid);
            if (proj == null) { json.msg = "没找到项目"; return json; }
            int ouid = 0;
            if (proj != null) ouid = proj.Buid;
            // Selecting from Dual gives a row even when no sheet matches id. The sheet fields are
            // left-joined on id, with a null RecDate shown as 1900-1-1, and the project fields
            // come from the TkProject row whose Iid is the current project's Buid.
            var ret = dbo
                .SkipPower(
                dbo.Select<DualRule>(dbr.Dual,o=>new ColumnClip[] {})
                .LeftJoin(dbr.Crm.TrDsfeeQkd, (a, b) => b.Iid == id, o => new[]
                {o.Service , o.Iid,  o.ProjID.As("TkProjectID"), o.Amt,o.Descpt,o.Status, o.Receiver, o.BankName,o.SaleType,
                 o.BankAccount, new FuncColumn(SqlFunction.IfNull, o.RecDate, new ConstColumn("1900-1-1")).As("RecDate")})
                .LeftJoin(dbr.Fin.TkProject, (a, b) => b.Iid == ouid,o => new []{o.OuName,o.ProjShortName,o.CompName,o.RegTel,o.RegAddress,o.TaxpayerNo,o.Bank,o.BankAccount.As("ProjBankNo" )})
            ).ToDictionary();
            json.data = ret;
            return json;
        }

        /// <summary>
        /// Returns one order-template row with project and room data. SdArea adds BldArea and
        /// YardArea with nulls counted as 0, so 90 and null give 90.
        /// </summary>
        public static string GetOrderTmp(int id)
        {
            var ret = dbo.SkipPower(dbo.Select<TrOrderTmpRule>(dbr.Crm.TrOrderTmp).LeftJoin<TkProjectRule>(dbr.Fin.TkProject, (a, b) => a.ProjID == b.Iid,
                o => new[] { o.ProjShortName, o.ContactPhone,}).LeftJoin<TrRoomRule>(dbr.Crm.TrRoom, (a, b) => a.RoomID == b.Iid,
                o => new[] { o.RoomCode ,o.Price,(o.BldArea.IsNull(0) +o.YardArea.IsNull(0)).As("SdArea") })
                .Where(dbr.Crm.TrOrderTmp.Iid == id).Take(1)).ToDictionary();
            var jsonObject = Newtonsoft.Json.Linq.JObject.FromObject(ret); // 将 C#对象，先转换Json 类型,和数组不同
            return MyCmn.JsonHelper.ToJson(jsonObject);
        }

        /// <summary>
        /// Pay-detail amounts are matched through the pay form named by the template's PayForm1 in
        /// the same project, joined by item name. Items named "楼款" never match, so their detail
        /// columns stay empty. Rows come out in descending Sequence.
        /// </summary>
        public static string GetOrderTmpFee(int id)
        {
            var ret = dbo.SkipPower(dbo.Select<TrOrderFeeTmpRule>(dbr.Crm.TrOrderFeeTmp)
                .LeftJoin<TrOrderTmpRule>(dbr.Crm.TrOrderTmp, (a, b) => a.OrderID == b.Iid, o => new ColumnClip[]{ })
                .LeftJoin<TrPayFormRule>(dbr.Crm.TrPayForm, (a, b) => dbr.Crm.TrOrderTmp.ProjID == b.ProjID & dbr.Crm.TrOrderTmp.PayForm1== b.PayformName,o =>  new ColumnClip[] { })
                .LeftJoin<TrPayDetailRule>(dbr.Crm.TrPayDetail, (a, b) => dbr.Crm.TrPayForm.Iid== b.PayFormID & a.ItemName == b.ItemName & b.ItemName!="楼款",
                 o => new[] { o.Amount.As("PayDetailAmount") , o.Rate.As("PayDetailRate"),o.CalMethod })
                 .Where(dbr.Crm.TrOrderFeeTmp.OrderID == id).OrderBy(dbr.Crm.TrOrderFeeTmp.Sequence.Desc)).ToDictList();
            var jsonObject = Newtonsoft.Json.Linq.JArray.FromObject(ret); // 将 C#对象，先转换Json 类型,和数组不同
            return MyCmn.JsonHelper.ToJson(jsonObject);
        }

        /// <summary>
        /// The room is matched on its Room field rather than on an id, and the building is found
        /// through that room's BldID. Take(1) keeps only the first registration detail of the
        /// order.
        /// </summary>
        public static string GetOrder(int id)
        {
            var ret = dbo.SkipPower(dbo.Select<TrRgsDetailRule>(dbr.Crm.TrRgsDetail).LeftJoin<TrRoomRule>(dbr.Crm.TrRoom, (a, b) => a.Room == b.Room,
                o => new[] { o.Unit,o.Floor,o.No,o.Price,o.Iid.As("RoomID"),o.ProjID }).LeftJoin<TrBuildingRule>(dbr.Crm.TrBuilding, (a, b) => dbr.Crm.TrRoom.BldID == b.Iid,
                o => new[] { o.BldCode}).LeftJoin<TrOrderRule>(dbr.Crm.TrOrder, (a, b) => a.OrderID == b.Iid,
                o => new[] { o.DiscntRemark ,o.ScFirstCstID.As(""),o.CstAllID,o.CjTotal})
                .Where(dbr.Crm.TrRgsDetail.OrderID == id).Take(1)).ToDictionary();
            var jsonObject = Newtonsoft.Json.Linq.JObject.FromObject(ret); // 将 C#对象，先转换Json 类型,和数组不同
            return MyCmn.JsonHelper.ToJson(jsonObject);
        }
        public static string GetContract(int id)
        {
            var ret = dbo.SkipPower(dbo.Select<TrContractRule>(dbr.Crm.TrContract,
                o => new[] {o.BldArea ,o.Price,o.Total,o.BldCjPrice,o.TnCjPrice,o.HtTotal,o.PayformName,
                 o.DiscntRemark,o.DiscntValue,o.Earnest  })
                .LeftJoin<TrRoomRule>(dbr.Crm.TrRoom, (a, b) => a.RoomID == b.Iid,
                o => new[] { o.RoomCode,o.Iid.As("RoomID"),o.ProjID })
                .LeftJoin<TrPayFormRule>(dbr.Crm.TrPayForm,(a,b)=>a.PayformName==b.PayformName &a.ProjID==b.ProjID,o=>new[] { o.PayFormType })
                .Where(dbr.Crm.TrContract.Iid == id).Take(1)  
                ).ToDictionary();
            // When the contract query gives no row, null is returned and the customer and fee
            // queries are not run.
            if (ret == null) return null;
            // 读取交易信息
            var csts =
            dbo.SkipPower(dbo.Select<TrContractRule>(dbr.Crm.TrContract, o => new ColumnClip[] { })
                .LeftJoin<TrTradeRule>(dbr.Crm.TrTrade, (a, b) => a.TradeID == b.Iid, o => new ColumnClip[] {  })
                .LeftJoin<TrTrade2CstRule>(dbr.Crm.TrTrade2Cst, (a, b) => dbr.Crm.TrTrade.Iid == b.TradeID, o => new[] { o.IsMainLinkMan })
                .LeftJoin<TrCustomerRule>(dbr.Crm.TrCustomer, (a, b) =>dbr.Crm.TrTrade2Cst.CstID== b.Iid, 
                o => new[] { o.Iid.As(""), o.CstName, o.CardID, o.MobileTel,o.Address })
                .Where(dbr.Crm.TrContract.Iid == id).OrderBy(dbr.Crm.TrTrade2Cst.IsMainLinkMan.Desc)
                ).ToDictList();

            // Fees of the contract's trade are joined to the pay-form details by item name, with
            // "楼款" excluded as in GetOrderTmpFee, and ordered by descending Sequence.
            var funds = 
             dbo.SkipPower(dbo.Select<TrContractRule>(dbr.Crm.TrContract, o => new ColumnClip[] { }).LeftJoin<TrFeeRule>(dbr.Crm.TrFee, (a, b) => a.TradeID == b.TradeID,
             o => new [] {o.ItemType, o.ItemName, o.Amount,o.LastDate,o.Sequence })
             .LeftJoin<TrPayFormRule>(dbr.Crm.TrPayForm, (a, b) => a.PayformName == b.PayformName&a.ProjID == b.ProjID,
             o => new ColumnClip[] { })
             .LeftJoin<TrPayDetailRule>(dbr.Crm.TrPayDetail, (a, b) => dbr.Crm.TrPayForm.Iid== b.PayFormID & dbr.Crm.TrFee.ItemName == b.ItemName & b.ItemName!="楼款",
             o => new [] { o.FeeSort,o.Amount.As("PayDetailAmount"),o.Rate,o.CalMethod  })
            .Where(dbr.Crm.TrContract.Iid == id).OrderBy(dbr.Crm.TrFee.Sequence.Desc)).ToDictList();
            var j0obj = Newtonsoft.Json.Linq.JObject.FromObject(ret); // 将 C#对象，先转换Json 类型,和数组不同
            var j1obj = Newtonsoft.Json.Linq.JArray.FromObject(csts);
            var j2obj = Newtonsoft.Json.Linq.JArray.FromObject(funds);
            // The customer and fee arrays are attached to the contract object as Csts and Pfms, so
            // the caller gets a single JSON document.
            j0obj.Add(new Newtonsoft.Json.Linq.JProperty("Csts", j1obj));
            j0obj.Add(new Newtonsoft.Json.Linq.JProperty("Pfms", j2obj));
            return MyCmn.JsonHelper.ToJson(j0obj);
        }
    }
}
