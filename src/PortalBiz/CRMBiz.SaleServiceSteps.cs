/*
 * Manages a contract's sale services and the step rows under each service, keeping each service's
 * current step and completion date in line with its steps. Each write method first checks that the
 * session contact holds a project or business-unit right. It then runs all its database changes in
 * one new ten-minute transaction scope, so they commit together or roll back together. The edit
 * readers start from the dual table and left-join the records, returning one row of fields even
 * for a new record, and reformat dates as yyyy-MM-dd strings. Generation rebuilds a contract's
 * unhandled services from the project's service settings, and the last method issues a transfer
 * voucher for a fee request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Transactions;
using System.Data.Common;

using MyEnt;
using MyEnt.CrmGroup;
using MyCmn;
using MyOql;
using MyCon;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.UserModel;

namespace PortalBiz
{
    public partial class CRMBiz
    {
        /// <summary>
        /// Deletes one step, then sets the parent service's step and completion date from the
        /// remaining step with the latest completion date, and writes a "删除" audit record. On
        /// success it returns an empty message.
        /// </summary>
        public static ActionResult RemoveSaleServiceProc(int saleserviceprocid)
        {
            var res = 0;
            var msg = new JsonMsg();
            var ent = dbr.Crm.TrSaleServiceProc.FindByIid(saleserviceprocid);
            if (ent == null)
            {
                msg.msg = "no found TrSaleServiceProc";
                return msg;
            }

            var service = dbr.Crm.TrSaleService.FindByIid(ent.SaleServiceID);
            if (service == null)
            {
                msg.msg = "no found TrSaleService";
                return msg;
            }
            // Proceeds only when the session contact holds the CrmSale grant on the project of the
            // parent service, not on any project tied to the step itself.
            if (AdminBiz.HasProjPower(ValueProc.AsInt(MySession.Get(MyBC.SERVICE_CONTACTID)), ValueProc.AsInt(service.ProjID), (int)EGrant.CrmSale) == false)
            {
                msg.msg = "不是销支，不能删除服务";
                return msg;
            }

            // RequiresNew opens a transaction independent of any ambient one, with a ten-minute
            // timeout. If anything throws before Complete, the delete, the parent update and the
            // audit insert are all undone.
            using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew,
               new TransactionOptions { Timeout = new TimeSpan(0, 10, 0) }))
            {
                res = dbo.Delete(dbr.Crm.TrSaleServiceProc, o => o.Iid == saleserviceprocid).Execute();
                // This runs after the delete, so the removed step is not included. Descending
                // CompleteDate order makes First() the latest remaining step: with steps completed
                // on day 3 and day 9 left, the day-9 step's name and date go onto the service.
                var ent1 = dbo.Select(dbr.Crm.TrSaleServiceProc, o => new ColumnClip[] { o.ServiceProc, o.CompleteDate })
                    .Where(dbr.Crm.TrSaleServiceProc.SaleServiceID == ent.SaleServiceID)
                    .OrderBy(dbr.Crm.TrSaleServiceProc.CompleteDate.Desc).ToDictList();
                if (ent1.Count > 0)
                {
                    res = dbo.Update(dbr.Crm.TrSaleService, o1 => new TrSaleServiceRule.Entity
                        {
                            ServiceProc = (string)ent1.First()["ServiceProc"],
                            CompleteDate = ValueProc.AsDateTime(ent1.First()["CompleteDate"]),
                        }, o => o.Iid == ent.SaleServiceID
                    ).Execute();
                }
                else
                {
                    // When no steps remain, the service's ServiceProc and CompleteDate are cleared
                    // rather than left pointing at the deleted step.
                    res = dbo.Update(dbr.Crm.TrSaleService,
                        o1 => o1.ServiceProc == null & o1.CompleteDate == null, o => o.Iid == ent.SaleServiceID
                    ).Execute();
                }
                // The audit fields come from ent, which was read before the delete, because the
                // step row no longer exists at this point.
                var r = new TrSaleServiceRecordRule.Entity
                {
                    SaleServiceID = ent.SaleServiceID,
                    OprDate = DateTime.Now,
                    UserOpr = "删除",
                    ContractID = service.ContractID,
                    //事务 [配置流程],用来刻画 TrSaleServiceProc.ServiceProc
                    SaleServiceProc = ent.ServiceProc,
                    DataSource = ent.DataSource,
                    UserName = ValueProc.AsString(MySession.Get(MySessionKey.UserName, true)),
                };
                dbo.Insert(dbr.Crm.TrSaleServiceRecord, r).Execute();
                scope.Complete();
            }
            return msg;
        }

        /// <summary>
        /// Inserts the step when frm.Iid matches no existing row and updates it otherwise. It then
        /// copies the step's name, completion date and data source onto the parent service and
        /// returns the edit data for frm.Iid.
        /// </summary>
        public static ActionResult SaveSaleServiceProc(TrSaleServiceProcRule.Entity frm)
        {
            var res = 0;
            var msg = new JsonMsg();

            var sales_ent1 = dbr.Crm.TrSaleService.FindByIid(frm.SaleServiceID);
            if (sales_ent1 == null)
            {
                msg.msg = "没找到服务";
                return msg;
            }
            // Uses the same CrmSale project check as the removal methods, taking the project from
            // the parent service named by frm.SaleServiceID.
            if (AdminBiz.HasProjPower(ValueProc.AsInt(MySession.Get(MyBC.SERVICE_CONTACTID)), ValueProc.AsInt(sales_ent1.ProjID), (int)EGrant.CrmSale) == false)
            {
                msg.msg = "不是销支，不能删除服务";
                return msg;
            }

            // Read before the scope opens; its only role is to choose between insert and update.
            var ent = dbr.Crm.TrSaleServiceProc.FindByIid(frm.Iid);
            using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew,
                new TransactionOptions { Timeout = new TimeSpan(0, 10, 0) }))
            {
             if (ent == null)
                {
                    frm.CreateDate = DateTime.Now;
                    res = dbo.Insert(dbr.Crm.TrSaleServiceProc, frm).Execute();
                }
                else
                {
                    // CreateDate is reset to now on update as well as on insert.
                    frm.CreateDate = DateTime.Now;
                    res = dbo.Update(dbr.Crm.TrSaleServiceProc, frm).Execute();
                }
                // Runs on every save, so the service takes this step's values whatever the
                // completion dates of its other steps.
                res = dbo.Update(dbr.Crm.TrSaleService, o1 => new TrSaleServiceRule.Entity
                {
                    ServiceProc = frm.ServiceProc,
                    CompleteDate = frm.CompleteDate,
                    DataSource = frm.DataSource,
                }, o2 => o2.Iid == frm.SaleServiceID
                ).Execute();
                scope.Complete();
            }

            msg = GetSaleServiceProcForEdit(frm.Iid);
            return msg;
        }

        /// <summary>
        /// Builds the form data for one step. When saleserviceid &gt; 0, that service must exist,
        /// and its ServiceItem replaces the value from the join; with 0, the joined service's item
        /// is kept.
        /// </summary>
        public static JsonMsg GetSaleServiceProcForEdit(int saleserviceprocid, int saleserviceid = 0)
        {
            JsonMsg msg = new JsonMsg();
            string serviceitem = "";
            if (saleserviceid > 0)
            {
                var ent = dbr.Crm.TrSaleService.FindByIid(saleserviceid);
                if (ent == null)
                {
                    msg.msg = "没找到服务";
                    return msg;
                }
                serviceitem = ent.ServiceItem;
            }
            XmlDictionary<string, Object> dr;
            // Left joins from the dual table give one row even when saleserviceprocid matches no
            // step, so the form can open blank for a new step. The service join hangs off the
            // step's SaleServiceID.
            dr = dbo.SkipPower(dbo.Select(dbr.Dual, o => new ColumnClip[0]).LeftJoin(dbr.Crm.TrSaleServiceProc,
                (a, b) => dbr.Crm.TrSaleServiceProc.Iid == saleserviceprocid,
                o1 => new ColumnClip[]
                {
                    o1.Iid,
                    o1.SaleServiceID,
                    o1.ServiceProc,
                    o1.CompleteDate,
                    o1.CreateDate,
                    o1.DataSource,
                    o1.CreateBy,
                    o1.CreateID
                }
            ).LeftJoin(dbr.Crm.TrSaleService, (a, b) => dbr.Crm.TrSaleService.Iid == dbr.Crm.TrSaleServiceProc.SaleServiceID, o1 => new ColumnClip[]
            {
                o1.Iid,
                o1.ContractID,
                o1.ServiceItem,
                o1.BgnDate,
                o1.EndDate
            }
            )).ToDictionary();

            // Only a non-empty item from the looked-up service overrides the joined value.
            if (serviceitem != "")
                dr["ServiceItem"] = serviceitem;
            // Trims the completion date to its day, for example a stored date with a time becomes
            // just yyyy-MM-dd; an empty value is left as it is.
            if (dr["CompleteDate"].ToString() != "")
                dr["CompleteDate"] = DateTime.Parse(dr["CompleteDate"].ToString()).ToString("yyyy-MM-dd");
            msg.data = dr;
            return msg;
        }

        /// <summary>
        /// Builds the form data for a service. When saleserviceid &gt; 0, the contract id is taken
        /// from that service and the parameter is ignored. In every case the contract must exist,
        /// or an error message is returned.
        /// </summary>
        public static JsonMsg GetSaleServiceForEdit(int saleserviceid, int contractid = 0)
        {
            JsonMsg msg = new JsonMsg();
            int buid = 0;
            if (saleserviceid > 0)
            {
                var ent = dbr.Crm.TrSaleService.FindByIid(saleserviceid);
                if (ent == null)
                {
                    msg.msg = "没找到服务";
                    return msg;
                }
                contractid = ent.ContractID;
            }
            var con = dbr.Crm.TrContract.FindByIid(contractid);
            if (con == null)
            {
                msg.msg = "没找到合同";
                return msg;
            }
            buid = con.Buid;
            var projID = con.ProjID;
            XmlDictionary<string, Object> dr;
            // With saleserviceid 0, the left join from dual returns one row of empty service
            // fields for the new-service form.
            dr = dbo.SkipPower(dbo.Select(dbr.Dual, o => new ColumnClip[0]).LeftJoin(dbr.Crm.TrSaleService,
                (a, b) => dbr.Crm.TrSaleService.Iid == saleserviceid,
                o1 => new ColumnClip[]
                {
                    o1.Iid,
                    o1.ContractID,
                    o1.ProjID,
                    o1.ServiceItem,
                    o1.BgnDate,
                    o1.EndDate,
                    o1.ServiceProc,
                    o1.CompleteDate,
                    o1.DataSource,
                    o1.CreateDate,
                    o1.CreateBy,
                    o1.CreateID
                }
            )).ToDictionary();
            // The begin and end dates are each cut to yyyy-MM-dd only when they are present.
            if (dr["BgnDate"].ToString() != "")
                dr["BgnDate"] = DateTime.Parse(dr["BgnDate"].ToString()).ToString("yyyy-MM-dd");
            if (dr["EndDate"].ToString() != "")
                dr["EndDate"] = DateTime.Parse(dr["EndDate"].ToString()).ToString("yyyy-MM-dd");
            msg.data = dr;
            return msg;
        }

        /// <summary>
        /// Removes a service together with all its steps after the same CrmSale project check as
        /// step removal.
        /// </summary>
        public static ActionResult RemoveSaleService(int saleserviceid)
        {
            var res = 0;
            var msg = new JsonMsg();
            var sales_ent1 = dbr.Crm.TrSaleService.FindByIid(saleserviceid);
            if (sales_ent1 == null)
            {
                msg.msg = "没找到服务";
                return msg;
            }
            if (AdminBiz.HasProjPower(ValueProc.AsInt(MySession.Get(MyBC.SERVICE_CONTACTID)), ValueProc.AsInt(sales_ent1.ProjID), (int)EGrant.CrmSale) == false)
            {
                msg.msg = "不是销支，不能删除服务";
                return msg;
            }

            using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew,
               new TransactionOptions { Timeout = new TimeSpan(0, 10, 0) }))
            {
                // Steps are deleted before their parent, so none are left pointing at a deleted
                // service; both deletes share one transaction.
                res = dbo.Delete(dbr.Crm.TrSaleServiceProc, o => o.SaleServiceID == saleserviceid).Execute();
                res = dbo.Delete(dbr.Crm.TrSaleService, o => o.Iid == saleserviceid).Execute();
                scope.Complete();
            }
            return msg;
        }


        /// <summary>
        /// Rebuilds a contract's services from the project's service settings. It requires the
        /// "收入管理/销售支持/管理" right on the contract's project.
        /// </summary>
        public static ActionResult GenSaleService(int contractid)
        {
            var msg = new JsonMsg();
            var con = dbr.Crm.TrContract.FindByIid(contractid);
            if (con == null)
            {
                msg.msg = "没找到合同";
                return msg;
            }
            if (AdminBiz.HaveProjPower(con.ProjID, "收入管理", "销售支持", "管理", ValueProc.AsInt(MySession.Get(MyBC.SERVICE_CONTACTID))) == false)
            {
                msg.msg = "需要收入管理/销售支持/管理";
                return msg;
            }

            // Only services still at step "未办理" are selected. They and their steps are deleted
            // below, while services that have moved on are kept and new ones are still added for
            // every setting.
            var salesrvs = dbo.SkipPower(dbo.Select(dbr.Crm.TrSaleService
                    , o => new ColumnClip[] { o.Iid, o.ContractID, o.ServiceItem, o.BgnDate, o.EndDate, o.ServiceProc, o.CompleteDate })
                .Where(dbr.Crm.TrSaleService.ContractID == contractid & dbr.Crm.TrSaleService.ServiceProc == "未办理")
                .OrderBy(dbr.Crm.TrSaleService.Iid.Asc)
                ).ToDictList();

            using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew,
               new TransactionOptions { Timeout = new TimeSpan(0, 10, 0) }))
            {
                salesrvs.All(o =>
                {
                    dbo.Delete(dbr.Crm.TrSaleServiceProc, fk => fk.SaleServiceID == ValueProc.AsInt(o["Iid"])).Execute();
                    dbo.Delete(dbr.Crm.TrSaleService, ss => ss.Iid == ValueProc.AsInt(o["Iid"])).Execute();
                    return true;
                });

                // The base date is QSDate from the trade's "认购" order, or the contract's own
                // QSDate when no such order value exists.
                var orderDate = dbo.SkipPower(dbo.Select(dbr.Crm.TrOrder, o => new ColumnClip[] { o.QSDate }
                     )
                    .Where(dbr.Crm.TrOrder.TradeID == con.TradeID & dbr.Crm.TrOrder.OrderType == "认购"))
                    .ToScalar();
                DateTime fDate;
                if (orderDate == null)
                    fDate = ValueProc.AsDateTime(con.QSDate);
                else
                    fDate = ValueProc.AsDateTime(orderDate);

                // Each project setting is joined to its Sequence 1 step setting, whose ServiceProc
                // becomes the new service's first step. A setting without one gives a null step
                // name.
                var salesrvsets = dbo.SkipPower(dbo.Select(dbr.Crm.TrSaleServiceSet
                    , o => new ColumnClip[] { o.Iid, o.ServiceItem, o.Action, o.BgnDay, o.EndDay })
                    .LeftJoin(dbr.Crm.TrSaleServiceProcSet
                        , (a, b) => a.Iid == b.ServiceID & b.Sequence == 1
                        , o => new ColumnClip[] { o.ServiceProc }
                    )
                    .Where(dbr.Crm.TrSaleServiceSet.ProjID == con.ProjID)
                    .OrderBy(dbr.Crm.TrSaleServiceSet.Iid.Asc)).ToDictList();
                salesrvsets.All(o =>
                {
                    // For BgnDate, Action "BgnDate" offsets the base date by BgnDay, "Today"
                    // offsets the current time, and any other action gives DateTime.MaxValue. For
                    // example, Action "BgnDate" with BgnDay 15 starts 15 days after the base date.
                    // EndDate is always MaxValue.
                    var r = new TrSaleServiceRule.Entity
                    {
                        ContractID = contractid,
                        ProjID = con.ProjID,
                        ServiceItem = (string)o["ServiceItem"],
                        ServiceProc = (string)o["ServiceProc"],
                        DataSource = "自动生成",
                        BgnDate = (string)o["Action"] == "BgnDate" ? fDate.AddDays((int)o["BgnDay"]) : (((string)o["Action"] == "Today") ? DateTime.Now.AddDays((int)o["BgnDay"]) : DateTime.MaxValue),
                        EndDate = DateTime.MaxValue,
                        Remark = "",
                        CreateDate = DateTime.Now,
                        CreateID = ValueProc.AsInt(MySession.Get(MyBC.SERVICE_CONTACTID))
                    };
                    // The scalar result of the insert is read as the new service id and used as
                    // the key for its first step.
                    var i = ValueProc.AsInt(dbo.SkipPower(dbo.Insert(dbr.Crm.TrSaleService, r)).ToScalar());
                    // Clears any steps already stored under the new id, so the service starts with
                    // exactly the one step inserted next.
                    dbo.Delete(dbr.Crm.TrSaleServiceProc, k => k.SaleServiceID == i).Execute();
                    var ppc = new TrSaleServiceProcRule.Entity
                    {
                        SaleServiceID = i,
                        ServiceProc = (string)o["ServiceProc"],
                        CompleteDate = DateTime.MaxValue,
                        DataSource = "自动生成",
                        CreateDate = DateTime.Now,
                        CreateID = ValueProc.AsInt(MySession.Get(MyBC.SERVICE_CONTACTID))
                    };
                    dbo.Insert(dbr.Crm.TrSaleServiceProc, ppc).Execute();
                    return true;
                });
                scope.Complete();
            }
            return msg;
        }

        /// <summary>
        /// Lists a contract's services in id order, rewrites their three date fields in place as
        /// yyyy-MM-dd, and serializes the rows as a JSON array string.
        /// </summary>
        public static string GetSaleServiceLst(int contractid)
        {
            var where = new WhereClip();
            where &= dbr.Crm.TrSaleService.ContractID == contractid;
            var dr = dbo.SkipPower(dbo.Select(dbr.Crm.TrSaleService
                , o => new ColumnClip[] { o.Iid, o.ContractID, o.ServiceItem, o.BgnDate, o.EndDate, o.ServiceProc, o.CompleteDate }).Where(where)
                .OrderBy(dbr.Crm.TrSaleService.Iid.Asc)).ToDictList();

            dr.All(o =>
            {
                if (o["BgnDate"].ToString() != "")
                    o["BgnDate"] = DateTime.Parse(o["BgnDate"].ToString()).ToString("yyyy-MM-dd");
                if (o["EndDate"].ToString() != "")
                    o["EndDate"] = DateTime.Parse(o["EndDate"].ToString()).ToString("yyyy-MM-dd");
                if (o["CompleteDate"].ToString() != "")
                    o["CompleteDate"] = DateTime.Parse(o["CompleteDate"].ToString()).ToString("yyyy-MM-dd");
                return true;
            });

            JArray jr = JArray.FromObject(dr);
            return JsonHelper.ToJson(jr);
        }

        /// <summary>
        /// Only an admin of frm.BuID may run it, and the fee request must exist. It inserts a "划拨单"
        /// voucher, sets its PosAmount, marks the request executed and returns the request's
        /// execution data.
        /// </summary>
        public static JsonMsg SaveDsQkdExec(TrVoucherRule.Entity frm, List<TrDsfeeQkMxRule.Entity> mx)
        {
            var msg = new JsonMsg();

            if (AdminBiz.IsAdmin(MyCmn.ValueProc.AsInt(MySession.Get(MyBC.SERVICE_CONTACTID)), frm.BuID) == false)
            {
                msg.msg = "不是管理员，不能操作";
                return msg;
            }

            var ent = dbr.Crm.TrDsfeeQkd.FindByIid(frm.DsfeeQkdID);
            if (ent == null)
            {
                msg.msg = "没找到请款单";
                return msg;
            }

            using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew,
               new TransactionOptions { Timeout = new TimeSpan(0, 10, 0) }))
            {
                int res;
                var v = new TrVoucherRule.Entity
                {
                    VouchStatus = "",
                    VouchType = "划拨单",
                    BuID = frm.BuID,
                    ProjID = frm.ProjID,
                    RzDate = new MyDate(DateTime.Now.ToString("yyyy-MM-dd")),
                    DsfeeQkdID = frm.DsfeeQkdID,
                    Jkr = frm.Jkr,
                    Kpr = frm.Kpr,
                    KpDate = frm.KpDate,
                    PosAmount = 0,
                    OASpdh = frm.OASpdh,
                    Fgroup = "",
                    Pzno = 0,
                    FsettleNo = frm.FsettleNo,
                    FsettlCode = frm.FsettlCode,
                    RzBank = frm.RzBank,
                    OutDate = null,
                };
                // PosAmount is inserted as 0 and filled in by the update below, which finds the
                // voucher by v.Iid as it stands after this insert.
                res = dbo.Insert(dbr.Crm.TrVoucher, v).Execute();

                decimal posAmount = 0;
                // Sums the amounts of detail rows whose Result is -1, counting a null amount as 0.
                // Rows at -1 with 100 and null, plus a row at 0 with 50, give a total of 100.
                mx.All(o =>
                {
                    if (o.Result == -1)
                        posAmount += o.Amount??0;
                    return true;
                });

                res = dbo.Update(dbr.Crm.TrVoucher, o => new TrVoucherRule.Entity { PosAmount = posAmount },
                    vo => vo.Iid == v.Iid
                ).Execute();

                // Setting IsExcutive to 1 on the request happens in the same transaction as the
                // voucher, so the two commit together or not at all.
                res = dbo.Update(dbr.Crm.TrDsfeeQkd, o1 => o1.IsExcutive == 1,
                    o2 => o2.Iid == frm.DsfeeQkdID
                ).Execute();

                scope.Complete();
            }

            // Called after the scope is disposed, so the returned data reads the committed voucher
            // and request state.
            return GetDsQkdForExec(frm.DsfeeQkdID);
        }
    }
}
