/*
 * Builds the data behind the payment request (请款单) screens and moves a request through review. The
 * read methods list a request's detail lines or the receipt lines under its payment voucher, load
 * the request header for execution, and list a project's payment forms and the fee rows that can
 * be added to a request. The list methods serialize rows to a JSON array string and return "[]"
 * when nothing matches. SubmitDsQkd sets an empty status to "审核中", and ApproveDsQkd sets it to
 * "已审核" or clears it. GetDsQkdForExec refuses any request whose status is not "已审核".
 */
using MyCmn;
using MyCon;
using MyEnt;
using MyEnt.CrmGroup;
using MyEnt.ViewGroup;
using MyOql;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Transactions;


namespace PortalBiz
{
    public partial class CRMBiz
    {
        /// <summary>
        /// 执行请款单目标
        /// </summary>
        /// <param name="qkdid"></param>
        /// <returns></returns>
        public static string GetDsQkdMxForExec(int qkdid)
        {
            // A voucher of type "付款单" tied to this request decides where the lines come from.
            // Without one, the lines are built from the request detail. With one, they come from
            // the receipts already written under that voucher.
            var payVoucher = dbr.Crm.TrVoucher.SelectWhere(o => o.EntityType == "付款单" & o.RuleIid == qkdid).ToEntity(o => o._);
            if (payVoucher == null) //未生成付款单
            {
                // The constant columns (Iid 0, VouchID 0, GetDate now, zero balances) give detail
                // rows the same keys as the receipt rows in the other branch. entity is 0 here and
                // 1 there, which marks the source of each row. GetinRmbAmount and OutRmbAmount
                // both hold RmbAmount minus RmbYe, so a 1000 line with a balance of 200 yields
                // 800. Only active contracts are joined, so ContractNO is empty for a sale without
                // one.
                var dst = dbr.Crm.TrDsfeeQkMx.Select(o => new[] { 
                new ConstColumn(0).As("Iid"),
                new ConstColumn(0).As("VouchID"),
                o.SaleID ,  
                o.SaleType ,
                o.LayOffFeeID ,
                o.ItemType ,
                o.ItemName ,
                o.Amount ,
                o.Bz ,
                o.ExRate ,
                o.RmbAmount ,
                o.GetForm ,
                new ConstColumn(DateTime.Now).As("GetDate"),
                new ConstColumn(0).As("BeforeYe"),
                new ConstColumn(0).As("BeforeRmbYe"),
                new ConstColumn(0).As("entity"),
                o.RoomID ,  
                o.RoomInfo ,  
                o.CstName ,  
                o.CstAllID  ,
                (o.RmbAmount-o.RmbYe).As("GetinRmbAmount"),
                (o.RmbAmount-o.RmbYe).As("OutRmbAmount"),
                o.RmbYe
              })
             .LeftJoin(dbr.Crm.TrContract, (a, b) => a.SaleID == b.TradeID & b.Status == "激活", (o) =>

                     new[] { o.ContractNO })
              .Where(dbr.Crm.TrDsfeeQkMx.DsfeeQkdID == qkdid)
              .OrderBy(dbr.Crm.TrContract.ContractNO.Asc & dbr.Crm.TrDsfeeQkMx.ItemName.Asc)
              .SkipPower()
              .ToDictList();
                // An empty result is returned as the literal "[]" instead of serializing an empty
                // list.
                return dst.Count == 0 ? "[]" : JsonHelper.ToJson(JArray.FromObject(dst));
                //ContractNO从交易合同中取数，当资金单据是交易类型时
            }

            else//付款单已生成
            {
                // Amount, RmbAmount and both Getin/Out columns are negated, so a stored RmbAmount
                // of -500 is shown as 500. The contract number comes from the active trade's
                // PotocolNo under the key ContractNO, matching the other branch. Room info comes
                // from VrRoom, and the customer comes from the trade.
                var dst = dbr.Crm.TrGetin.Select(o => new[] {
              o.Iid ,
              o.VouchID ,
              o.SaleID ,
              o.SaleType ,
              o.LayOffFeeID ,
              o.ItemType ,
              o.ItemName ,
              (-1*o.Amount).As("Amount") ,
              o.Bz ,
              o.ExRate ,
              (-1*o.RmbAmount).As("RmbAmount") ,
              o.GetForm ,
              o.GetDate ,
              o.BeforeYe ,
              o.BeforeRmbYe ,
              new ConstColumn(1).As("entity") ,
              o.RoomID ,  
              (-1*o.RmbAmount).As("GetinRmbAmount"), 
              (-1*o.RmbAmount).As("OutRmbAmount")  
              })
               .LeftJoin(dbr.View.VrRoom, (a, b) => a.RoomID == b.RoomID, (o) => new[] { o.RoomInfo })
               .LeftJoin(dbr.View.VrTrade, (a, b) => a.SaleID == b.TradeID & b.Status == "激活", (o) => new[] { o.PotocolNo.As("ContractNO"), o.CstName, o.CstallID.As("CstAllID") })
              .Where(dbr.Crm.TrGetin.VouchID == payVoucher.Iid)
              .OrderBy(dbr.View.VrTrade.PotocolNo.Asc & dbr.Crm.TrGetin.ItemName.Asc)
              .SkipPower()
              .ToDictList();
                // This branch returns the same JSON shape as the no-voucher branch, but with real
                // Iid and VouchID values.
                return dst.Count == 0 ? "[]" : JsonHelper.ToJson(JArray.FromObject(dst));
            }

        }
        /// <summary>
        /// Loads a request header for the execution form and returns it in a JsonMsg. The guards
        /// run in order, and the first one that fails sets msg and returns with data unset.
        /// </summary>
        public static JsonMsg GetDsQkdForExec(int qkdid)
        {
            var jm = new JsonMsg();
            var qkd = dbr.Crm.TrDsfeeQkd.FindByIid(qkdid);
            if (qkd == null) { jm.msg = "没找到请款单"; return jm; }
            if (qkd.QkSpStatus != "已审核") { jm.msg = "请款单未审核"; return jm; }
            var proj = dbr.Fin.TkProject.FindByIid(qkd.ProjID);
            if (proj == null) { jm.msg = "没找到项目"; return jm; }

            // This is the sum of the original-currency Amount over the request's detail lines. It
            // is sent back as both Amount and PayAmount.
            var amt = dbr.Crm.TrDsfeeQkMx.Select(o => new[] { o.Amount.Sum() })
                .Where(dbr.Crm.TrDsfeeQkMx.DsfeeQkdID == qkdid)
                .SkipPower()
                .ToScalar();
            // Selecting from Dual with a left join to the request's payment voucher produces one
            // row whether or not a voucher exists. The voucher fields then carry the saved payment
            // details, and the request and project values are added as constant columns. AllAmount
            // is the constant 1.
            var obj = dbr.Dual.Select(o => new ColumnClip[0])
             .LeftJoin(dbr.Crm.TrVoucher, (a, b) => b.EntityType == "付款单" & b.RuleIid == qkdid,
               o => new[] {
                (o.AmtProp+"").As("VouchAmount")
                ,(o.CurrencyProp+"").As("VouchCurrency")
                ,(o.ExRateProp+"").As("VouchExRate")
                ,(o.RmbAmountProp+"").As("VouchRmbAmount")
                ,(o.ReceiveBankID+"").As("ReceiveBankID")
                ,
                  (o.ReceiveBankA+"").As("收款账户"),
                   (o.ReceiveBankB+"").As("收款银行"),
                    (o.ReceiveBankC+"").As("收款账户行号"),
                  (o.PayBank+"").As("PayBank"),
                   (o.PayBankAcct+"").As("PayBankAcct"),
                    (o.PayBankNo+"").As("PayBankNo"),

                (o.SkName+"").As("SkName")
                ,(o.SkNo+"").As("SkNo")
                ,(o.KpDate).As("KpDate")
                ,(o.BpDate).As("BpDate")
                ,(o.ChequeNo+"").As("ChequeNo")
                ,(o.PayMode+"").As("PayMode")
                ,(o.PayFormCode).As("PayFormCode")
                ,(o.PayFormName).As("PayFormName")
                ,(o.SkManID+"").As("SkManID")
                ,(o.SkManName+"").As("SkManName")
                ,(o.InputId+"").As("InputId")
                ,(o.Inputman+"").As("Inputman")
                ,(o.SpMemo).As("SpMemo")
                ,new ConstColumn(amt).As("Amount")
                ,new ConstColumn(amt).As("PayAmount")
                ,new ConstColumn(1).As("AllAmount")
                ,new ConstColumn(qkd.IsExcutive).As("IsExcutive")
                ,new ConstColumn(qkd.EmpID).As("EmpID")
                ,new ConstColumn(qkd.EmpName+"").As("EmpName")
                ,new ConstColumn(proj.CompName+"").As("CompName")
                ,new ConstColumn(proj.Buid).As("BuID")
              })
              .SkipPower()
              .ToDictionary();
            // KpDate is trimmed to yyyy-MM-dd when it is non-empty, but BpDate is passed through
            // unchanged. DateTime.Parse throws if the text is not a date.
            if (obj["KpDate"].ToString() != "") obj["KpDate"] = DateTime.Parse(obj["KpDate"].ToString()).ToString("yyyy-MM-dd");
            jm.data = obj;
            return jm;
        }

        /// <summary>
        /// 收款单明细
        /// </summary>
        /// <param name="vouchid"></param>
        /// <returns></returns>
        public static string GetGetinForDsQkdMx(int vouchid)
        {
            // Reads the receipt lines of one voucher with the same negation and joins as the
            // voucher branch of GetDsQkdForExecMx. Here the contract number is aliased as
            // ContractNo, which differs in case from the ContractNO key used elsewhere in this
            // class.
            WhereClip wc = new WhereClip();
            wc &= dbr.Crm.TrGetin.VouchID == vouchid;
            var dst = dbr.Crm.TrGetin.Select(o => new[] {
              o.Iid ,
              o.VouchID ,
              o.SaleID ,
              o.SaleType ,
              o.LayOffFeeID ,
              o.ItemType ,
              o.ItemName ,
              o.Bz ,
              (-1*o.Amount).As("Amount") ,
              o.ExRate ,
              (-1*o.RmbAmount).As("RmbAmount") ,
              o.GetForm ,
              o.GetDate ,
              o.BeforeYe ,
              o.BeforeRmbYe ,
              new ConstColumn(1).As("entity") ,
              o.RoomID ,  
               (-1*o.RmbAmount).As("GetinRmbAmount"), 
              (-1*o.RmbAmount).As("OutRmbAmount")  
              })
              .LeftJoin(dbr.View.VrRoom, (a, b) => a.RoomID == b.RoomID, (o) => new[] { o.RoomInfo })
              .LeftJoin(dbr.View.VrTrade, (a, b) => a.SaleID == b.TradeID & b.Status == "激活", (o) => new[] { o.PotocolNo.As("ContractNo"), o.CstName, o.CstallID.As("CstAllID") })
              .Where(wc)
              .OrderBy(dbr.View.VrTrade.PotocolNo.Asc & dbr.Crm.TrGetin.ItemName.Asc)
              .SkipPower()
              .ToDictList();
            // No receipts under the voucher yields "[]".
            if (dst.Count == 0) return "[]";
            var json = JArray.FromObject(dst);
            return JsonHelper.ToJson(json);
        }
        /// <summary>
        /// 请款单明细
        /// </summary>
        /// <param name="qkdid"></param>
        /// <returns></returns>
        public static string GetDsQkdForExecMx(int qkdid)
        {
            // Reads the same detail-line projection as the no-voucher branch of GetDsQkdForExecMx,
            // but without the Iid and VouchID columns.
            WhereClip wc = new WhereClip();
            wc &= dbr.Crm.TrDsfeeQkMx.DsfeeQkdID == qkdid;
            var dst = dbr.Crm.TrDsfeeQkMx.Select(o => new[] {
              o.SaleID ,  
              o.SaleType ,
              o.LayOffFeeID ,
              o.ItemType ,
              o.ItemName ,
              o.Amount ,
              o.Bz ,
              o.ExRate ,
              o.RmbAmount ,
              o.GetForm ,
                new ConstColumn(DateTime.Now).As("GetDate"),
                new ConstColumn(0).As("BeforeYe"),
                new ConstColumn(0).As("BeforeRmbYe"),
              new ConstColumn(0).As("entity") ,
              o.RoomID ,  
               o.RoomInfo ,  
               o.CstName ,  
               o.CstAllID  ,
                 (o.RmbAmount-o.RmbYe).As("GetinRmbAmount"),
              (o.RmbAmount-o.RmbYe).As("OutRmbAmount") ,
              o.RmbYe
              })
               .LeftJoin(dbr.Crm.TrContract, (a, b) => a.SaleID == b.TradeID & b.Status == "激活", (o) => new[] { o.ContractNO })
              .Where(wc)
              .OrderBy(dbr.Crm.TrContract.ContractNO.Asc & dbr.Crm.TrDsfeeQkMx.ItemName.Asc)
              .SkipPower()
              .ToDictList();
            // No detail lines yields "[]".
            if (dst.Count == 0) return "[]";
            var json = JArray.FromObject(dst);
            return JsonHelper.ToJson(json);
        }

        // <summary>
        // 查询项目收款方式
        // @ProjID int=null
        // </summary>
        public static string GetProjPayFormLst(int projid)
        {
            // PayformName is returned under both PayFormID and PayFormName, so the ID a caller
            // gets back is the name itself. Rows are sorted by that name.
            WhereClip wc = new WhereClip();
            wc &= dbr.Crm.TrPayForm.ProjID == projid;
            var dst = dbr.Crm.TrPayForm.Select(o => new[] {
              o.Iid ,
              o.PayformName.As("PayFormID"),
              o.PayformName.As("PayFormName")
              })
              .Where(wc)
              .OrderBy(dbr.Crm.TrPayForm.PayformName.Asc)
              .SkipPower()
              .ToDictList();
            // A project without payment forms yields "[]".
            if (dst.Count == 0) return "[]";
            var json = JArray.FromObject(dst);
            return JsonHelper.ToJson(json);
        }

        // <summary>
        // 查询项目应付款列表
        // @ProjID int
        // ,@ItemsID Varchar(200)=null --跟fee进行==判断，用逗号分隔
        // ,@FeeIDs Varchar(500)=null --明细ID字符串，用逗号分隔,对明细进行in判断
        // ,@PayFormName Varchar(20)=null
        // ,@KeyName AS Varchar(30)=null --关键字模糊查询，1房源 2客户 3合同号
        // ,@KeyValue AS Varchar(50)=null
        // </summary>
        public static string GetDsfeesLst(int projid, string items, string fees, string payform = "", string keyname = "", string keyvalue = "")
        {
            // Only fees of the project whose RmbYe is 0 are offered.
            WhereClip wc = new WhereClip();
            wc &= dbr.View.VrDsfeeQk.ProjID == projid & dbr.View.VrDsfeeQk.RmbYe == 0 ;
            // items is a comma-separated list of item names that the results must match through
            // IN.
            var itemlst = items.Split(",");
            var itemarr = itemlst.ToArray();
            if (itemarr.Length > 0) wc &= dbr.View.VrDsfeeQk.ItemName.In(itemarr);

            // fees is a comma-separated list of fee IDs to leave out through NOT IN, such as fees
            // already on the request.
            var feelst = fees.Split(",");
            var feearr = feelst.ToArray();
            if (feearr.Length > 0) wc &= dbr.View.VrDsfeeQk.FeeID.NotIn(feearr);

            // An empty payform adds no filter. Otherwise the payment form name must match exactly.
            if (payform != "")
            {
                wc &= dbr.View.VrDsfeeQk.PayformName == payform;
            }

            // The keyword filter applies only when both keyname and keyvalue are non-empty.
            // keyname chooses the column, and a value other than the three handled names adds no
            // filter. The match is a substring match, so "A1" finds "B-A1-101".
            if (keyname != "" && keyvalue != "")
            {
                if (keyname == "RoomInfo") { wc &= dbr.View.VrDsfeeQk.RoomInfo.Like("%" + keyvalue + "%"); }
                if (keyname == "CstName") { wc &= dbr.View.VrDsfeeQk.CstName.Like("%" + keyvalue + "%"); }
                if (keyname == "ContractNO") { wc &= dbr.View.VrDsfeeQk.ContractNO.Like("%" + keyvalue + "%"); }
            }
            // Because of the RmbYe == 0 filter, GetinRmbAmount and OutRmbAmount equal RmbAmount
            // here, e.g. 1000 − 0 = 1000. Rows are sorted by contract and room ascending, then by
            // item name descending.
            var dst = dbr.View.VrDsfeeQk.Select(o => new[] {
              o.ContractID ,
              o.FeeID ,
              o.CstName,
              o.ItemName ,
              o.Amount ,  
              o.RmbAmount ,
              o.RoomInfo ,
              o.RmbYe ,
              (o.RmbAmount - o.RmbYe).As("GetinRmbAmount"),
              (o.RmbAmount - o.RmbYe).As("OutRmbAmount"),
              o.ContractNO ,
              o.RoomBcTotal ,
              o.QsDate ,
              o.HtTotal ,
              o.AjTotal ,
              o.YsBldArea ,
              o.ScBldArea 
              })

              .Where(wc)
              .OrderBy(dbr.View.VrDsfeeQk.ContractNO.Asc & dbr.View.VrDsfeeQk.RoomInfo.Asc & dbr.View.VrDsfeeQk.ItemName.Desc)
              .SkipPower()
              .ToDictList();
            if (dst.Count == 0) return "[]";
            // All serves as a loop here. The lambda returns true, so every row is visited, and
            // each non-empty QsDate is rewritten as yyyy-MM-dd.
            dst.All(o =>
              {
                  if (o["QsDate"].ToString() != "") o["QsDate"] = DateTime.Parse(o["QsDate"].ToString()).ToString("yyyy-MM-dd");
                  return true;
              });
            var json = JArray.FromObject(dst);
            return JsonHelper.ToJson(json);
        }

        // <summary>
        // 查询项目应付款明细列表
        // </summary>
        public static string GetDsfeeQkMxLst(long id)
        {
            // Lists fee rows for one request by joining each fee to the detail line whose
            // LayOffFeeID equals its FeeID. The join adds no columns, and a fee without a matching
            // detail line drops out. Unlike GetDsfeesLst, no RmbYe filter applies, so the
            // Getin/Out difference can be non-zero.
            WhereClip wc = new WhereClip();
            wc &= dbr.Crm.TrDsfeeQkMx.DsfeeQkdID == id;
            var dst = dbr.View.VrDsfeeQk.Select(o => new[] {
              o.FeeID ,
              o.CstName,
              o.ItemName ,
              o.Amount ,  
              o.RmbAmount ,
              o.RoomInfo ,
              (o.RmbAmount - o.RmbYe).As("GetinRmbAmount"),//应收款差额体现到实收款项上
              (o.RmbAmount - o.RmbYe).As("OutRmbAmount"),//应收款差额体现到实收款项上
              o.ContractNO ,
              o.RoomBcTotal ,
              o.QsDate ,
              o.HtTotal ,
              o.AjTotal ,
              o.YsBldArea ,
              o.ScBldArea 
              })
              .Join(dbr.Crm.TrDsfeeQkMx, (a, b) => a.FeeID == b.LayOffFeeID, (o) => new ColumnClip[0])
              .Where(wc)
              .OrderBy(dbr.View.VrDsfeeQk.RoomInfo.Asc & dbr.View.VrDsfeeQk.ItemName.Asc)
              .SkipPower()
              .ToDictList();
            if (dst.Count == 0) return "[]";
            // QsDate is reformatted the same way as in GetDsfeesLst.
            dst.All(o =>
              {
                  if (o["QsDate"].ToString() != "") o["QsDate"] = DateTime.Parse(o["QsDate"].ToString()).ToString("yyyy-MM-dd");
                  return true;
              });
            var json = JArray.FromObject(dst);
            return JsonHelper.ToJson(json);
        }

        /// <summary>
        /// 审核请款单
        /// </summary>
        /// <param name="qkdid"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static ActionResult ApproveDsQkd(int qkdid, string result)
        {
            // Approves ("OK") or cancels approval ("NG") of a request. The checks run before any
            // write, and the first one that fails returns its message.
            var jm = new JsonMsg();

            var qkd = dbr.Crm.TrDsfeeQkd.FindByIid(qkdid);
            if (qkd == null) { jm.msg = "没找到请款单"; return jm; }
            // An executed request (IsExcutive 1) can be neither approved nor unapproved.
            if (qkd.IsExcutive == 1) { jm.msg = "已执行的请款单"; return jm; }
            if (result == "OK" & qkd.QkSpStatus != "审核中") { jm.msg = "没找到可审核的请款单"; return jm; }
            if (result == "NG" & qkd.QkSpStatus != "已审核") { jm.msg = "没找到可取消审核的请款单"; return jm; }
            // Only an admin of the request's BuID may review it, and the employee ID is taken from
            // the session.
            if (!AdminBiz.IsAdmin(ValueProc.AsInt(MySession.Get(MySessionKey.EmpID, true)), qkd.BuID)) { jm.msg = "不是管理员，不能操作"; return jm; }
            // RequiresNew opens a fresh transaction even inside an ambient one, and the timeout is
            // 10 minutes.
            using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew, new TransactionOptions() { Timeout = new TimeSpan(0, 10, 00) }))
            {

                if (result == "OK")
                {
                    // The status guard in the where clause makes a repeated approval update no
                    // row.
                    var res = dbr.Crm.TrDsfeeQkd.Update(o1 => o1.QkSpStatus == "已审核", o =>
                        o.Iid == qkdid & o.QkSpStatus != "已审核")
                        .Execute();
                }
                else
                {
                    // Clearing the status to null returns the request to the state that
                    // SubmitDsQkd accepts for resubmission.
                    var res = dbr.Crm.TrDsfeeQkd.Update(o1 => o1.QkSpStatus == null, o =>
                        o.Iid == qkdid & o.QkSpStatus != null)
        .Execute();
                }
                var list = dbr.Crm.TrDsfeeQkMx.Select(o => new[] {
                  o.LayOffFeeID
              })
              .Where(dbr.Crm.TrDsfeeQkMx.DsfeeQkdID==qkdid).ToDictList().All(o =>
              {
                  return true;
              });

                // Without Complete, disposing the scope rolls the status change back.
                scope.Complete();
            }
            // The refreshed request is read after the scope closes, so it reflects the committed
            // status.
            jm.data = GetDsQkdForEdit(qkdid, 0).data;
            return jm;

        }

        /// <summary>
        /// 提交请款单为审核中
        /// </summary>
        /// <param name="qkdid"></param>
        /// <returns></returns>
        public static ActionResult SubmitDsQkd(int qkdid)
        {
            // Submits a draft request for review, which requires an empty status and project
            // rights.
            var jm = new JsonMsg();

            var qkd = dbr.Crm.TrDsfeeQkd.FindByIid(qkdid);
            // A status of null or "" counts as a draft, and any other status is rejected.
            if (qkd == null || (qkd.QkSpStatus != null & qkd.QkSpStatus != "")) { jm.msg = "没找到可以提交的请款单"; return jm; }
            // The employee from the session needs the listed project rights. The message names the
            // 权证管理 right.
            if (!AdminBiz.HaveProjPower(qkd.ProjID, "收入管理", "收支管理", "权证管理", ValueProc.AsInt(MySession.Get(MySessionKey.EmpID, true)))) { jm.msg = "需要权证管理权限"; return jm; }
            using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew, new TransactionOptions() { Timeout = new TimeSpan(0, 10, 00) }))
            {
         
              // IsNull("") == "" matches both null and empty status in SQL, which mirrors the
              // check above. A request whose status changed since it was read is not updated.
              var  qkdid_res = dbr.Crm.TrDsfeeQkd.Update(o1 => o1.QkSpStatus == "审核中", o =>
                            o.Iid == qkdid & o.QkSpStatus.IsNull("") == "")
                .Execute();
                scope.Complete();
            }
            // Returns the request as reloaded after commit.
            jm.data = GetDsQkdForEdit(qkdid, 0).data;
            return jm;

        }

    }
}
