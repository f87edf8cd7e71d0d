/*
 * Builds a JSON receipt for an approval id. It reads one voucher row, with columns joined from
 * customer, trade, a second customer, room and project tables, then adds every getin row for the
 * same approval as a "GetIns" array.
 */
using System.Linq;
using System.Data;
using MyCmn;
using MyOql;
using MyCon;
using MyEnt;
using MyEnt.BsGroup;
using MyEnt.ViewGroup;
using MyEnt.CrmGroup;
using MyEnt.HrGroup;
using MyEnt.OabGroup;
using MyEnt.PimGroup;
using MyEnt.FinGroup;
using MyEnt.DesGroup;
using MyEnt.LandGroup;
using MyEnt.BldGroup;
using MyEnt.SaleGroup;
using MyEnt.FitGroup;
using CommBase;
using Newtonsoft.Json.Linq;

using Aliyun.Acs.Core.Exceptions;
using Aliyun.Acs.Core.Http;
using Aliyun.Acs.Core.Profile;
using Aliyun.Acs.Dysmsapi.Model.V20170525;
using System.Security.Cryptography;



namespace PortalBiz
{
    public partial class CRMBiz
    {



        /// <summary>
        /// 根据审批id获取收据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string GetRecept(int id)
        {
            // The third join aliases the customer table as "customer" and matches it to the
            // trade's CstID1, so that customer's CardID comes back as "Identity" next to the first
            // customer's CardID. Take(1) keeps at most one voucher when several match the filter.
            var voucher = dbo.Select<TrVoucherRule>(
                dbr.Crm.TrVoucher,
                o => new ColumnClip[] 
                { 
                    o.VouchType, 
                    o.Invotype,
                    o.InvoNO,
                    o.Jkr, 
                    o.Zy, 
                    o.Kpr, 
                    o.KpDate, 
                    o.ProjID 
                })
                .SkipPower()
                .LeftJoin<TrCustomerRule>(dbr.Crm.TrCustomer, (a, b) => a.ZskCstID == b.Iid, o => new ColumnClip[] { o.CardID })
                .LeftJoin<TrTradeRule>(dbr.Crm.TrTrade, (a, b) => a.SaleID == b.Iid, o => new ColumnClip[] { o.Iid.As("SaleID") })
                .LeftJoin<TrCustomerRule>(dbr.Crm.TrCustomer.As("customer"), (a, b) => dbr.Crm.TrTrade.CstID1 == dbr.Crm.TrCustomer.Iid.FromTable("customer"), o => new ColumnClip[] { o.CardID.FromTable("customer").As("Identity") })
                    .LeftJoin<TrRoomRule>(dbr.Crm.TrRoom, (a, b) => a.RoomID == b.Iid, o => new ColumnClip[] { o.Room })
                    .LeftJoin<TkProjectRule>(dbr.Fin.TkProject, (a, b) => a.ProjID == b.Iid, o => new ColumnClip[] { o.ProjName })

                    .Where(o => o.IsInApp == 8 & o.AppID == id & o.HiddenState == 0 & o.VouchState != 10)

                .Take(1)
                .ToDictionary();

            // With no matching voucher the result is the string "[]", an array, while a found
            // voucher yields an object; callers must handle both shapes.
            if (voucher == null) return "[]";

            var json = JObject.FromObject(voucher);

            // Getin rows are filtered only by AppID, not by the voucher's hidden or state
            // conditions, and BeforeRmbYe is returned under the name "Je".
            var getins = dbo.Select<TrGetinRule>(
                dbr.Crm.TrGetin,
                o => new ColumnClip[] { o.BeforeRmbYe.As("Je"), o.FsettlCode, o.ItemName })
                .SkipPower()
                .Where(o => o.AppID == id)
                .ToDictList();

            // If no getin rows exist, "GetIns" is still added, as an empty array.
            json.Add(new JProperty("GetIns", JArray.FromObject(getins)));

            return json.ToJson();
        }




    }
}
