/*
 * Loads data for the CRM edit forms and saves a customer's contacts and relations, using the MyOql
 * query builder (dbo, dbr). The form loaders start from Dual and left-join the target record, so a
 * row comes back even when nothing matches; IsNull defaults then fill in values for a new record.
 * Each loader returns a JsonMsg: early failures set only msg.msg, and success sets msg.data to a
 * field dictionary with dates cut to yyyy-MM-dd. When id is 0, a loader calls SpCrtBillSigns to
 * get a new number. The save methods delete and re-insert a customer's rows inside a new
 * transaction scope, which rolls back if any save fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Web.Mvc;
using MyCmn;
using MyCon;
using MyEnt;
using MyOql;

namespace PortalBiz
{
    public partial class CRMBiz
    {
        /// <summary>
        /// Reads the option rows for parameter s_ReasonSort in scope ouid, sorted by ParamCode, and
        /// returns them as a JSON array string. ParamValue is selected three times, once plain and
        /// once each under the aliases id and text, so each object carries the value under all
        /// three keys.
        /// </summary>
        public static string GetReasonSortLst(int ouid) {
            var w = new WhereClip();
            // Both conditions must hold: the option's ScopeID equals ouid and its ParamName is
            // exactly s_ReasonSort.
            w &= dbr.Sys.TsBizParamOption.ScopeID == ouid & dbr.Sys.TsBizParamOption.ParamName == "s_ReasonSort";

            List<XmlDictionary<string, object>> cs = dbo.Select<SysGroup.TsBizParamOptionRule> (
                dbr.Sys.TsBizParamOption
                , o => new ColumnClip[] { 
                    o.ParamID, o.ParamCode, o.ParamValue
                    , o.ParamValue.As("id")
                    , o.ParamValue.As("text")
                }
            ).Where(w).OrderBy(dbr.Sys.TsBizParamOption.ParamCode.Asc).SkipPower().ToDictList();
                

            // No matching options gives the literal text [] without going through the serializer.
            if (cs.Count == 0) return "[]";
            else
            {
                JArray jarr = JArray.FromObject(cs);
                string txt = JsonHelper.ToJson(jarr);
                // The key renaming works on the serialized text, so it rewrites every occurrence
                // of the quoted tokens Id, Text and State, wherever they appear in the string.
                txt = txt.Replace("\"Id\"", "\"id\"")
                    .Replace("\"Text\"", "\"text\"")
                    .Replace("\"State\"", "\"state\"")
                    ;
                return txt;
            }
        }
        /// <summary>
        /// 格式化字段，以便edit可以赋值
        /// </summary>
        public static JsonMsg GetAgreementModiApplyForEdit(int id, int contractid=0, string apptype="其它变更")
        {
            // Each early return below sets only msg.msg and leaves msg.data unset.
            JsonMsg msg = new JsonMsg();

            // The contract is looked up by contractid. The id parameter refers to the
            // modification-apply record, not to the contract.
            CrmGroup.TrContractRule.Entity c
                = dbo.SelectWhere(dbr.Crm.TrContract, o => o.Iid == contractid)
                .ToEntity(o => o._);
            // A contract that does not exist, or that has BaDate or BcJbDate set, stops here with
            // a message.
            if (c == null) { msg.msg = "没找到销售合同"; return msg; }
            else if (c.BaDate != null || c.BcJbDate != null)
            { msg.msg = "销售合同已补差"; return msg; }

            // The contract's room must exist in VrRoom before the form is built.
            var room = dbr.View.VrRoom.FindByRoomID(c.RoomID);
            if (room == null) { msg.msg = "没找到房间"; return msg; }

            // This is the current session user's StationID within the contract's company (Buid).
            // The query below uses it as the AuditStation default when the apply row has none.
            object stationid = dbo.Select<ViewGroup.VrMyStationToNewModeRule>(
                dbr.View.VrMyStationToNewMode
                , o => new ColumnClip[] { o.StationID }
            ).Where(dbr.View.VrMyStationToNewMode.UserID == ValueProc.AsInt(MySession.Get(MySessionKey.CurrentUserID, true))
                & dbr.View.VrMyStationToNewMode.CompanyID == c.Buid).SkipPower().ToScalar();

            // Sums BeforeRmbYe over the getin rows whose SaleType is 交易 and whose SaleID points at
            // the contract's trade. Rows with status 作废 are left out; a null status counts as an
            // empty string, so those rows are kept.
            object beforeRmbYe = dbo.Select<CrmGroup.TrGetinRule>(dbr.Crm.TrGetin
                , o => new ColumnClip[] { 
                    o.BeforeRmbYe.Sum()
                }
            ).Join<CrmGroup.TrTradeRule>(dbr.Crm.TrTrade
                , (a, b) => a.SaleID == b.Iid & a.SaleType == "交易"
                , o => new ColumnClip[0]
            ).Where(dbr.Crm.TrTrade.Iid== c.TradeID & dbr.Crm.TrGetin.Status.IsNull("") != "作废"
            ).SkipPower().ToScalar();

            // bgh stays empty when editing an existing record. For a new one (id 0),
            // SpCrtBillSigns fills it through ref, using "SM" and the contract's company, and it
            // becomes the BgNo default.
            string bgh = "";
            if(id==0)
                 dbr.SpCrtBillSigns(ObjectType.btCrmSaleMoniApply
                    , OperateType.Add, "SM", c.Buid, ref bgh);

            // The join condition ignores l and r. It matches only the non-deleted TrSaleModiApply
            // row with Iid equal to id, so for id 0 every IsNull default applies. For example,
            // with CalMode 按套内面积, JjArea and CjPrice take the contract's TnArea and TnCjPrice, and
            // otherwise BldArea and BldCjPrice. The second left join adds the room's Status.
            var data = dbo.Select<DualRule>(
                dbr.Dual
                , o => new ColumnClip[0]
            ).LeftJoin<CrmGroup.TrSaleModiApplyRule>(dbr.Crm.TrSaleModiApply
                , (l, r) => dbr.Crm.TrSaleModiApply.IsDelete == 0 & dbr.Crm.TrSaleModiApply.Iid == id
                , o => new ColumnClip[] {
                    o.Iid
                    , o.BgType.IsNull(apptype)
                    , o.BgNr.IsNull("合同协议变更(跟客户、产权部沟通后确定)")
                    , o.JjArea.IsNull(
                        (
                        c.CalMode == "按套内面积"?
                        c.TnArea.As("JjArea")
                        :c.BldArea.As("JjArea")
                        )
                    )
                    , o.CjPrice.IsNull(
                        (
                        c.CalMode == "按套内面积"?
                        c.TnCjPrice.As("CjPrice")
                        :c.BldCjPrice.As("CjPrice")
                        )
                    )
                    , o.QsDate.IsNull(DateTime.MinValue.As("QsDate"))
                    , o.Jhuawei.IsNull("")
                    , o.IsCharge.IsNull((byte)1)
                    , o.IsBackFeiYong.IsNull((byte)0)
                    , o.BefTotal.As("BefTotal")
                    , o.AftTotal.As("AftTotal")
                    , o.Memo.IsNull("")
                    , o.BgCost.IsNull((byte)0)
                    , o.BgRatio.IsNull((float)0)
                    , o.CalculateBasis.IsNull("")
                    , o.SchemeNum.IsNull(0)
                    , o.ApprDate.IsNull("")
                    , o.ApprStep.IsNull(0)
                    , o.IsDelete.IsNull((byte)0)
                    , o.AuditStatus.IsNull((byte)0)
                    , o.IsClear.IsNull((byte)0)
                    , dbr.Crm.TrSaleModiApply.ApplyDate.IsNull(DateTime.Now.ToString("yyyy-MM-dd").As("ApplyDate"))
                    , o.BgNo.IsNull(bgh)
                    , o.SaleID.IsNull(c.Iid)
                    , o.RoomID.IsNull(c.RoomID)
                    , o.AuditStation.IsNull(stationid)
                })
            .LeftJoin<ViewGroup.VrRoomRule>(dbr.View.VrRoom
                , (l, r) => dbr.View.VrRoom.IsDelete == 0 & dbr.View.VrRoom.Roomid == c.RoomID
                , o => new ColumnClip[] { o.Status }
            )
                .SkipPower().ToDictionary();

            // This is a second fallback in C#: if JjArea still came back null or as an empty
            // string, it is filled from the contract using the same CalMode rule as the query.
            if (data["JjArea"] == null || MyCmn.ValueProc.AsString(data["JjArea"]) == "")
            {
                if(c.CalMode=="按套内面积") data["JjArea"] = c.TnArea;
                else data["JjArea"] = c.BldArea;
            }
            // CjPrice gets the same fallback: the inner-area price for 按套内面积, and the
            // building-area price otherwise.
            if (data["CjPrice"] == null || MyCmn.ValueProc.AsString(data["CjPrice"]) == "")
            {
                if (c.CalMode == "按套内面积") data["CjPrice"] = c.TnCjPrice;
                else data["CjPrice"] = c.BldCjPrice;
            }
            // ApplyDate comes back non-null because of its IsNull default in the query. It is
            // parsed and cut to yyyy-MM-dd so the edit form can assign it directly.
            if (data["ApplyDate"].ToString() != "")
                data["ApplyDate"]
                    = DateTime.Parse(data["ApplyDate"].ToString()).ToString("yyyy-MM-dd");

            // QsDate defaults to DateTime.MinValue in the query for a new record, and it is cut to
            // yyyy-MM-dd in the same way.
            if (data["QsDate"].ToString() != "")
                data["QsDate"]
                    = DateTime.Parse(data["QsDate"].ToString()).ToString("yyyy-MM-dd");

            // c was already checked for null above, so every path that reaches this point attaches
            // data.
            if (c != null)
            {
                msg.data = data;
            }
            return msg;
        }
        /// <summary>
        /// 格式化字段，以便edit可以赋值
        /// </summary>
        public static JsonMsg GetOrderModiApplyForEdit(int id, int orderid = 0, string apptype = "其它变更")
        {
            // Works like GetAgreementModiApplyForEdit but starts from a sales order. It skips the
            // 补差 check and instead requires at least one getin record on the order's trade.
            JsonMsg msg = new JsonMsg();

            // The order is looked up by orderid. id identifies the modification-apply record.
            CrmGroup.TrOrderRule.Entity c
                = dbo.SelectWhere(dbr.Crm.TrOrder, o => o.Iid == orderid)
                .ToEntity(o => o._);
            // A missing order returns only a message.
            if (c == null) { msg.msg = "没找到销售定单"; return msg; }

            // room is used below, for the company passed to SpCrtBillSigns, as well as for this
            // existence check.
            var room = dbr.View.VrRoom.FindByRoomID(c.RoomID);
            if (room == null) { msg.msg = "没找到房间"; return msg; }

            // Counts every getin row joined to the order's trade with SaleType 交易. Unlike the sum
            // below, this count does not filter out 作废 rows.
            object getinCount = dbo.Select<CrmGroup.TrGetinRule>(dbr.Crm.TrGetin
                , o => new ColumnClip[] { 
                    o.Count()
                }
            ).Join<CrmGroup.TrTradeRule>(dbr.Crm.TrTrade
                , (a, b) => a.SaleID == b.Iid & a.SaleType == "交易"
                , o => new ColumnClip[0]
            ).Where(dbr.Crm.TrTrade.Iid == c.TradeID
            ).SkipPower().ToScalar();

            // A null or zero count stops here with a message pointing the user to the void
            // function instead.
            if (getinCount == null || ValueProc.AsInt(getinCount)==0)
            {
                msg.msg = "没找到实收记录，请用作废功能"; return msg;
            }

            // Gets the current user's StationID in the order's company, which becomes the
            // AuditStation default.
            object stationid = dbo.Select<ViewGroup.VrMyStationToNewModeRule>(
                dbr.View.VrMyStationToNewMode
                , o => new ColumnClip[] { o.StationID }
            ).Where(dbr.View.VrMyStationToNewMode.UserID == ValueProc.AsInt(MySession.Get(MySessionKey.CurrentUserID, true))
                & dbr.View.VrMyStationToNewMode.CompanyID == c.Buid).SkipPower().ToScalar();

            // The same non-voided BeforeRmbYe sum as in the contract loader, taken over the
            // order's trade.
            object beforeRmbYe = dbo.Select<CrmGroup.TrGetinRule>(dbr.Crm.TrGetin
                , o => new ColumnClip[] { 
                    o.BeforeRmbYe.Sum()
                }
            ).Join<CrmGroup.TrTradeRule>(dbr.Crm.TrTrade
                , (a, b) => a.SaleID == b.Iid & a.SaleType == "交易"
                , o => new ColumnClip[0]
            ).Where(dbr.Crm.TrTrade.Iid == c.TradeID & dbr.Crm.TrGetin.Status.IsNull("") != "作废"
            ).SkipPower().ToScalar();

            string bgh = "";
            // For a new record, the number is generated with "SM" for room.Buid, the room's
            // company. The contract loader uses the contract's Buid instead.
            if (id == 0) dbr.SpCrtBillSigns(ObjectType.btCrmSaleMoniApply
                    , OperateType.Add, "SM", room.Buid, ref bgh);

            // This is the same Dual-based left join as the contract loader. With id 0 or a deleted
            // apply row, the defaults come from the order fields c.CalMode, TnArea, BldArea,
            // TnCjPrice, BldCjPrice, Iid and RoomID.
            var data = dbo.Select<DualRule>(
                dbr.Dual
                , o => new ColumnClip[0]
            ).LeftJoin<CrmGroup.TrSaleModiApplyRule>(dbr.Crm.TrSaleModiApply
                , (l, r) => dbr.Crm.TrSaleModiApply.IsDelete == 0 & dbr.Crm.TrSaleModiApply.Iid == id
                , o => new ColumnClip[] {
                    o.Iid
                    ,o.BgType.IsNull(apptype)
                    ,o.BgNr.IsNull("合同协议变更(跟客户、产权部沟通后确定)")
                    , o.JjArea.IsNull(
                        (
                        c.CalMode=="按套内面积"?
                        c.TnArea.As("JjArea")
                        :c.BldArea.As("JjArea")
                        )
                    )
                    , o.CjPrice.IsNull(
                        (
                        c.CalMode=="按套内面积"?
                        c.TnCjPrice.As("CjPrice")
                        :c.BldCjPrice.As("CjPrice")
                        )
                    )
                    , o.QsDate.IsNull(DateTime.MinValue.As("QsDate"))
                    , o.Jhuawei.IsNull("")
                    , o.IsCharge.IsNull((Byte)1)
                    , o.IsBackFeiYong.IsNull((Byte)0)
                    , o.BefTotal.As("BefTotal")
                    , o.AftTotal.As("AftTotal")
                    , o.Memo.IsNull("")
                    , o.BgCost.IsNull((Byte)0)
                    , o.BgRatio.IsNull((float)0)
                    , o.CalculateBasis.IsNull("")
                    , o.SchemeNum.IsNull(0)
                    , o.ApprDate.IsNull("")
                    , o.ApprStep.IsNull(0)
                    , o.IsDelete.IsNull((Byte)0)
                    , o.AuditStatus.IsNull((Byte)0)
                    , o.IsClear.IsNull((Byte)0)
                    , dbr.Crm.TrSaleModiApply.ApplyDate.IsNull(DateTime.Now.ToString("yyyy-MM-dd").As("ApplyDate"))
                    , o.BgNo.IsNull(bgh)
                    , o.SaleID.IsNull(c.Iid)
                    , o.RoomID.IsNull(c.RoomID)
                    , o.AuditStation.IsNull(stationid)
                })
            .LeftJoin<ViewGroup.VrRoomRule>(dbr.View.VrRoom
                , (l, r) => dbr.View.VrRoom.IsDelete == 0 & dbr.View.VrRoom.Roomid == c.RoomID
                , o => new ColumnClip[] { o.Status }
            )
                .SkipPower().ToDictionary();

            // Repeats the CalMode fallback for an empty JjArea, using the order's areas.
            if (data["JjArea"] == null || MyCmn.ValueProc.AsString(data["JjArea"]) == "")
            {
                if (c.CalMode == "按套内面积") data["JjArea"] = c.TnArea;
                else data["JjArea"] = c.BldArea;
            }
            // Repeats the CalMode fallback for an empty CjPrice, using the order's prices.
            if (data["CjPrice"] == null || MyCmn.ValueProc.AsString(data["CjPrice"]) == "")
            {
                if (c.CalMode == "按套内面积") data["CjPrice"] = c.TnCjPrice;
                else data["CjPrice"] = c.BldCjPrice;
            }
            // ApplyDate is parsed and cut to yyyy-MM-dd.
            if (data["ApplyDate"].ToString() != "")
                data["ApplyDate"]
                    = DateTime.Parse(data["ApplyDate"].ToString()).ToString("yyyy-MM-dd");

            // QsDate is parsed and cut to yyyy-MM-dd, just as for ApplyDate.
            if (data["QsDate"].ToString() != "")
                data["QsDate"]
                    = DateTime.Parse(data["QsDate"].ToString()).ToString("yyyy-MM-dd");

            // c cannot be null here because of the earlier return, so data is always attached.
            if (c != null)
            {
                msg.data = data;
            }
            return msg;
        }

        /// <summary>
        /// 格式化字段，以便edit可以赋值
        /// </summary>
        public static JsonMsg GetBargainOpportunityForEdit(int id, int projid = 0, int cstid = 0)
        {
            // Builds the edit form for a sales opportunity. For an existing opportunity, the
            // project and customer are taken from the database instead of from the arguments.
            JsonMsg msg = new JsonMsg();

            Dictionary<string, object> o = null;
            // When id is positive, the stored opportunity's ProjID and its customer with CstNum 1
            // replace the projid and cstid arguments. The join is inner, so an opportunity without
            // a CstNum 1 link gives no row.
            if (id > 0)
            {
                o = dbo.Select<CrmGroup.TrOpportunityRule>(dbr.Crm.TrOpportunity
                    , o2 => new ColumnClip[] { o2.ProjID })
                    .Join<CrmGroup.TrOpp2CstRule>(dbr.Crm.TrOpp2Cst
                        , (a, b) => a.Iid == b.OppID & b.CstNum == 1
                        , o2 => new ColumnClip[] { o2.CstID })
                    .Where(dbr.Crm.TrOpportunity.Iid == id).SkipPower().ToDictionary();
                // No matching opportunity and primary-customer row returns only a message.
                if (o == null) { msg.msg = "没找到销售机会"; return msg; }

                projid = ValueProc.AsInt(o["ProjID"]);
                cstid = ValueProc.AsInt(o["CstID"]);
            }

            int ouid = 0;
            // The project must exist whether projid was passed in or read from the opportunity.
            // Its Buid is the company used for the number below.
            var prj = dbr.Fin.TkProject.FindByIid(projid);
            if (prj == null) { msg.msg = "没找到项目"; return msg; }
            ouid = prj.Buid;

            string khh = "";
            // For a new opportunity, khh is filled through ref using "KH" and the project's
            // company.
            if (id == 0)
                 dbr.SpCrtBillSigns(ObjectType.btCrmSaleMoniApply
                    , OperateType.Add, "KH", ouid, ref khh);

            // Loads the customer chosen by cstid together with its attribute row. The left joins
            // from Dual give a row of nulls when there is no such customer. In the code below,
            // only CreateDate is read from this dictionary.
            var cst = dbo.Select<DualRule>(dbr.Dual
                , o2 => new ColumnClip[0])
                .LeftJoin<CrmGroup.TrCustomerRule>(dbr.Crm.TrCustomer
                    , (l, r) => dbr.Crm.TrCustomer.Iid == cstid
                    , o2 => new ColumnClip[] { 
                        o2.Iid
                        , o2.CstID
                        , o2.CstSort
                        , o2.SrcUser
                        , o2.SrcUserName
                        , o2.CstShortName
                        , o2.CstMemo.IsNull("")
                        , o2.IsCreateCst.IsNull<int>(0)
                        , o2.Address.IsNull("")
                        })
                .LeftJoin<CrmGroup.TrCstAttributeRule>(dbr.Crm.TrCstAttribute
                    , (a, b) => dbr.Crm.TrCstAttribute.CstID == dbr.Crm.TrCustomer.Iid
                    , o2 => new ColumnClip[]
                    {
                        o2.WebSiteUrl.IsNull("")
                        , o2.Industry.IsNull("")
                        , o2.NumberOfEmployees.IsNull("")
                        , o2.CorpSort.IsNull("")
                        , o2.CreateDate
                        , o2.ICRegisteredName.IsNull("")
                        , o2.Principal.IsNull("")
                        , o2.Jyfw.IsNull("")
                        , o2.CstMemo.IsNull("")
                    })
                .SkipPower().ToDictionary();

            // This dictionary is what gets returned. It joins the client-opportunity view row for
            // id with the opportunity, the customer (CstID aliased to Iid) and its attributes.
            // When no view row matches, the columns come back null.
            Dictionary<string, object> agt
                = dbo.Select<DualRule>(dbr.Dual
                , o2 => new ColumnClip[0])
                .LeftJoin<ViewGroup.VrClientOppRule>(dbr.View.VrClientOpp
                , (l, r) => dbr.View.VrClientOpp.OppID == id
                , o2 => new ColumnClip[]{
                o2.OppID
                , o2.OppSort
                , o2.CstID
                , o2.CStatus
                , o2.Memo
                , o2.IntentRatio
                , o2.NextGjDate
                , o2.NextGjNr
                })
                .LeftJoin<CrmGroup.TrOpportunityRule>(dbr.Crm.TrOpportunity
                , (a, b) => dbr.View.VrClientOpp.OppID == dbr.Crm.TrOpportunity.Iid
                , o2 => new ColumnClip[] { 
                    o2.CstID
                    , o2.BuyerNum
                    , o2.AgentCostRatio
                    , o2.OppSort
                    , o2.Iid, o2.CreatedOn
                })
                .LeftJoin<CrmGroup.TrCustomerRule>(dbr.Crm.TrCustomer
                , (a, b) => dbr.View.VrClientOpp.CstID == b.Iid
                , o2 => new ColumnClip[] { 
                    o2.CstID.As("Iid")
                    , o2.CstSort
                    , o2.Address
                    })
                .LeftJoin<CrmGroup.TrCstAttributeRule>(dbr.Crm.TrCstAttribute
                , (a, b) => dbr.View.VrClientOpp.CstID == b.CstID
                    , o2 => new ColumnClip[] 
                    {
                        dbr.Crm.TrCstAttribute.WebSiteUrl.IsNull("")
                        ,dbr.Crm.TrCstAttribute.Industry.IsNull("")
                        ,dbr.Crm.TrCstAttribute.NumberOfEmployees.IsNull("")
                        ,dbr.Crm.TrCstAttribute.CorpSort.IsNull("")
                        ,dbr.Crm.TrCstAttribute.CreateDate
                        ,dbr.Crm.TrCstAttribute.ICRegisteredName.IsNull("")
                        ,dbr.Crm.TrCstAttribute.Principal.IsNull("")
                        ,dbr.Crm.TrCstAttribute.Jyfw.IsNull("")
                        }
                )
                .SkipPower().ToDictionary();

            // CreateDate is taken from the cstid customer's attributes, not from the opportunity
            // join, and replaces agt's own CreateDate only when it is non-empty.
            if (cst["CreateDate"] != null && cst["CreateDate"].ToString() != "")
                agt["CreateDate"]
                    = DateTime.Parse(cst["CreateDate"].ToString()).ToString("yyyy-MM-dd");
            // CreatedOn is cut to yyyy-MM-dd for the form.
            if (agt["CreatedOn"].ToString() != "")
                agt["CreatedOn"]
                    = DateTime.Parse(agt["CreatedOn"].ToString()).ToString("yyyy-MM-dd");
            if (agt["NextGjDate"].ToString() != "")
                agt["NextGjDate"]
                    = DateTime.Parse(agt["NextGjDate"].ToString()).ToString("yyyy-MM-dd");

            // The stored next follow-up text moves into GjNr. The next follow-up content and date
            // are then cleared, so the form opens with both blank.
            agt["GjNr"] = agt["NextGjNr"];
            agt["NextGjNr"] = "";
            agt["NextGjDate"] = null;

            // Unlike the modification-apply loaders, data is attached here with no further check.
            msg.data = agt;

            return msg;
        }
        /// <summary>
        /// 保存关键联系人
        /// </summary>
        public static ActionResult SaveBargainContact(int cstid, List<CrmGroup.TrContactRule.Entity> contacts)
        {
            // On success the returned msg carries no message text.
            JsonMsg msg = new JsonMsg();

            // The customer must exist before any contact rows are touched.
            var cst = MyEnt.dbr.Crm.TrCustomer.FindByIid(cstid);
            if (cst == null) { msg.msg = "没有客户"; return msg; }

            // RequiresNew runs this work in its own transaction, separate from any surrounding
            // one, with a ten-minute timeout. Leaving the using block without Complete rolls
            // everything back.
            using (var trans = new System.Transactions.TransactionScope(
                System.Transactions.TransactionScopeOption.RequiresNew
                , new System.Transactions.TransactionOptions
                {
                    Timeout = new TimeSpan(0, 10, 0)
                }
            ))
            {
                // All contacts of the customer are deleted first, so the list passed in becomes
                // the full set. A null or empty list commits with no contacts left.
                dbo.Delete(dbr.Crm.TrContact
                    , o => o.CstID == cstid
                    ).Execute();
                // All() stops at the first contact whose Save() returns 0 or less, so later
                // contacts in the list are not saved. The scope is then left without Complete,
                // which rolls the delete and the contacts saved before that point back.
                if(contacts!=null && !
                    contacts.All(
                        o =>
                        {
                            // Iid and DataID are set to 0 and CstID to cstid on every incoming
                            // entity. This overwrites whatever ids or customer the caller supplied
                            // before Save.
                            o.Iid = 0;
                            o.CstID = cstid;
                            o.DataID = 0;
                            return o.Save() > 0;
                        }
                    ))
                { msg.msg = "保存联系人失败"; return msg; }

                // This is reached only when the list is null, or when every Save returned a
                // positive count.
                trans.Complete();
            }

            return msg;
        }

        /// <summary>
        /// 保存关联关系
        /// </summary>
        public static ActionResult SaveCstRelation(int cstid, List<CrmGroup.TrCstRelationRule.Entity> rels)
        {
            // Mirrors SaveBargainContact, but replaces the customer's TrCstRelation rows.
            JsonMsg msg = new JsonMsg();

            // A missing customer returns a message before any relations are deleted.
            var cst = MyEnt.dbr.Crm.TrCustomer.FindByIid(cstid);
            if (cst == null) { msg.msg = "没有客户"; return msg; }

            // This is a separate RequiresNew transaction with a ten-minute timeout. Returning
            // before Complete undoes the delete below.
            using (var trans = new System.Transactions.TransactionScope(
                System.Transactions.TransactionScopeOption.RequiresNew
                , new System.Transactions.TransactionOptions
                {
                    Timeout = new TimeSpan(0, 10, 0)
                }
            ))
            {
                // Relations are fully replaced. A null or empty list leaves the customer with no
                // relations after commit; a relation that fails to save rolls all of it back.
                dbo.Delete(dbr.Crm.TrCstRelation , o => o.CstID == cstid)
                    .Execute();
                // All stops at the first relation whose Save returns 0 or less. The relations
                // after it are never processed.
                if (rels != null && !
                    rels.All(
                        r =>
                        {
                            // Iid is set to 0, and both CstID and OldCstID are set to cstid, so
                            // each saved relation carries this customer in both fields.
                            r.Iid = 0;
                            r.CstID = cstid;
                            r.OldCstID = cstid;
                            return r.Save() > 0;
                        }
                    ))
                { msg.msg = "保存关联关系失败"; return msg; }

                // Committing keeps the delete and every relation saved in the loop.
                trans.Complete();
            }

            return msg;
        }
    }
}
