/*
 * Gathers shared pieces of the entity layer: small enums, a far-future date constant, and two
 * rules whose FROM text is built in code. One rule is a constant one-row select; the other calls a
 * table function with bound parameters. The dbr static partial class wraps stored procedures
 * through DbProc. Query returns a whole DataSet, while Call returns an array whose slots the
 * wrappers copy into out or ref parameters by position. Because dbr is partial, the Wr table
 * instances declared with the WrGroup rules belong to the same class.
 */
using System;
using System.Data;
using MyCmn;
using MyOql;

namespace MyEnt
{
    public enum YesNo { n = 0, y = 1 }

    /// <summary>Right bits of a project (bit positions).</summary>
    public enum EGrant { CrmSale = 5, CrmFinance = 6 }

    /// <summary>
    /// Values are not contiguous (0, 1, 5, 6, 7), so casting an int outside that set yields an
    /// unnamed enum value rather than an error.
    /// </summary>
    public enum StatusWithApproval { 未发起 = 0, 审批中 = 1, 已通过 = 5, 已撤回 = 6, 已驳回 = 7 }

    /// <summary>
    /// Starts at 1, so default(StepStatus), which is 0, has no name.
    /// </summary>
    public enum StepStatus { WaitingAssignee = 1, ToApproval = 2, Approved = 3 }

    /// <summary>
    /// Cast to int before it is sent to SpCrtBillSigns, so the number, not the name, reaches the
    /// procedure. The same holds for OperateType below.
    /// </summary>
    public enum ObjectType { btCrmSaleMoniApply = 1 }

    public enum OperateType { Add = 1 }

    /// <summary>
    /// DateTimeMax is the start of the last day the constructor accepts with Kind Unspecified, not
    /// DateTime.MaxValue, so comparing a value against MaxValue will not match it.
    /// </summary>
    public static class SysMagic
    {
        /// <summary>The date that stands for "not yet".</summary>
        public static readonly DateTime DateTimeMax = new DateTime(9999, 12, 31);
    }

    /// <summary>
    /// JoinStr here is a plain static method, not an extension, so it is called as
    /// MyEnt_Extend.JoinStr(col), and it forwards to the column's own JoinStr.
    /// </summary>
    public static class MyEnt_Extend
    {
        public static ColumnClip JoinStr(ColumnClip column) => column.JoinStr();
    }

    /// <summary>The one-row table: select … from Dual.</summary>
    public class DualRule : TableRule<DualRule, DualRule.Entity>
    {
        public ColumnClip Dummy;
        public DualRule() : base("Dual") { }
        protected override string[] Keys => new string[0];
        public override bool IsDual => true;
        /// <summary>
        /// With no alias set, this gives "(SELECT 'X' AS &lt;quoted Dummy&gt;) AS &lt;quoted
        /// Dual&gt;", a one-row derived table needing no real table. The empty Keys and the IsDual
        /// override mark it as such to the base rule.
        /// </summary>
        public override string FromSql(SqlContext c) => "(SELECT 'X' AS " + Db.Quote("Dummy") + ") AS " + Db.Quote(AliasOrName);

        public class Entity
        {
            public string Dummy { get; set; }
        }
    }

    /// <summary>The stations and units of a user, from the table function of that name.</summary>
    public class FnSStationAndBUByUserIdRule : TableRule<FnSStationAndBUByUserIdRule, FnSStationAndBUByUserIdRule.Entity>
    {
        public ColumnClip Iid, SUName, Seq, IsDefault;
        /// <summary>
        /// Defaults to an empty array, so a rule built with plain new renders as "&lt;name&gt;() AS
        /// &lt;alias&gt;". dbr.FnSStationAndBUByUserId fills it with four values.
        /// </summary>
        internal object[] Args = new object[0];
        public FnSStationAndBUByUserIdRule() : base("FnSStationAndBUByUserId") { }
        /// <summary>
        /// Sets Args on the clone to this instance's array, so an aliased copy calls the function
        /// with the same arguments.
        /// </summary>
        public override object Clone() { var r = (FnSStationAndBUByUserIdRule)base.Clone(); r.Args = Args; return r; }
        /// <summary>
        /// Each argument becomes a bound parameter through c.Param, joined with ", ". Four
        /// arguments therefore give "&lt;quoted name&gt;(p, p, p, p) AS &lt;alias&gt;", with the
        /// values never spliced into the text.
        /// </summary>
        public override string FromSql(SqlContext c) => Db.Quote(Name) + "(" + string.Join(", ", Array.ConvertAll(Args, a => c.Param(a))) + ") AS " + Db.Quote(AliasOrName);

        public class Entity
        {
            public long Iid { get; set; }
            public string SUName { get; set; }
            public int Seq { get; set; }
            public int IsDefault { get; set; }
        }
    }

    public static partial class dbr
    {
        public static partial class View
        {
            /// <summary>The forum user rule as ForumBiz names it, through its group.</summary>
            public class VFRMUserRule : ViewGroup.VFRMUserRule { }
        }

        public static readonly DualRule Dual = new DualRule();

        /// <summary>
        /// Builds a new rule per call, so each query carries its own arguments. The order userId,
        /// ouId, deptId, type is the order the function receives.
        /// </summary>
        public static FnSStationAndBUByUserIdRule FnSStationAndBUByUserId(long userId, long ouId, long deptId, int type) =>
            new FnSStationAndBUByUserIdRule { Args = new object[] { userId, ouId, deptId, type } };

        /// <summary>
        /// Selects the aggregate Max of the chosen column and reads the single scalar through
        /// AsInt, so the result is an int even for a long column.
        /// </summary>
        public static int Max<R>(R table, Func<R, ColumnClip> column) where R : RuleBase =>
            dbo.Select(table, o => column(o).Max()).ToScalar().AsInt();

        // Stored procedures
        public static DataSet SpGetPowerLst(long userId, long buId, string app, string fun, string act) => DbProc.Query("SpGetPowerLst", userId, buId, app, fun, act);
        /// <summary>
        /// Each wrapper passes its arguments to the procedure in the order written, so parameter
        /// order here must match the procedure's own.
        /// </summary>
        public static DataSet SpArGetSignRecord(string startDate, string endDate, string key, long ouId, long deptId) => DbProc.Query("SpArGetSignRecord", startDate, endDate, key, ouId, deptId);
        public static DataSet SpAmeStepSurplus(long planDetailId) => DbProc.Query("SpAmeStepSurplus", planDetailId);
        public static DataSet SpAmeStatisticsFixAsset(long planDetailId) => DbProc.Query("SpAmeStatisticsFixAsset", planDetailId);
        public static DataSet SpAmeStatisticsPlanComplete(long planId) => DbProc.Query("SpAmeStatisticsPlanComplete", planId);
        public static DataSet SpAmeJxWeekPlan(int planId) => DbProc.Query("SpAmeJxWeekPlan", planId);
        /// <summary>Table 0 the page of plan lines, table 1 their number ("total"), from a second function.</summary>
        public static DataSet SpAmePlanDetailList(long mesPlanId, string key, string condition, string productionDate, int page, int rows)
        {
            DataSet ds = DbProc.Query("SpAmePlanDetailList", mesPlanId, key, condition, productionDate, page, rows);
            // The count query gets the same filters but not page or rows, so it totals every
            // matching line, not just one page.
            DataTable count = DbProc.Query("SpAmePlanDetailListCount", mesPlanId, key, condition, productionDate).Tables[0];
            // A DataTable can belong to only one DataSet, and Tables.Add throws if it still has
            // one, so it is detached first.
            count.DataSet.Tables.Remove(count);
            // Renaming avoids a clash when both queries return their first table under the same
            // default name, which Tables.Add would reject.
            count.TableName = "Count";
            // Appended after the page's tables, so it is table 1 only when the page query returns
            // a single table.
            ds.Tables.Add(count);
            return ds;
        }
        public static DataSet SpAmePlanDetailReport(long planDetailId) => DbProc.Query("SpAmePlanDetailReport", planDetailId);
        public static DataSet SpAmeCopyRouting(long itemId, long planDetailId) => DbProc.Query("SpAmeCopyRouting", itemId, planDetailId);
        public static DataSet SpAmeMoveToFirstStep(long planId) => DbProc.Query("SpAmeMoveToFirstStep", planId);
        public static DataSet SpTjbgXmhkReportDataDetail(string projIds, string buCode, string projCode, DateTime bgnDate, DateTime endDate, int isHj, int type) => DbProc.Query("SpTjbgXmhkReportDataDetail", projIds, buCode, projCode, bgnDate, endDate, isHj, type);
        public static DataSet SpTjbgSCTReportData(long projId, long bldId) => DbProc.Query("SpTjbgSCTReportData", projId, bldId);
        public static DataSet SpTjbgXmhkReportData(string projId, DateTime bgnDate, DateTime endDate) => DbProc.Query("SpTjbgXmhkReportData", projId, bgnDate, endDate);
        public static DataSet SpTjbgCrmSzrbReportData(string projId, DateTime bgnDate, DateTime endDate) => DbProc.Query("SpTjbgCrmSzrbReportData", projId, bgnDate, endDate);
        public static DataSet SpTjbgQyTjReportData(string projId, DateTime bgnDate, DateTime endDate) => DbProc.Query("SpTjbgQyTjReportData", projId, bgnDate, endDate);
        public static DataSet SpTjbgRgTjReportData(string projId, DateTime bgnDate, DateTime endDate) => DbProc.Query("SpTjbgRgTjReportData", projId, bgnDate, endDate);
        public static DataSet SpTjbgSzrbReportData(string projId, DateTime bgnDate, DateTime endDate) => DbProc.Query("SpTjbgSzrbReportData", projId, bgnDate, endDate);
        public static DataSet SpTjbgFkSzrbReportData(string projId, DateTime bgnDate, DateTime endDate) => DbProc.Query("SpTjbgFkSzrbReportData", projId, bgnDate, endDate);
        public static DataSet SpTjbgDsSzrbReportData(string projId, DateTime bgnDate, DateTime endDate) => DbProc.Query("SpTjbgDsSzrbReportData", projId, bgnDate, endDate);
        public static DataSet SpCrmTjbgRgTjReportData(string projId, DateTime bgnDate, DateTime endDate) => DbProc.Query("SpCrmTjbgRgTjReportData", projId, bgnDate, endDate);
        public static DataSet SpCrmTjbgQyTjReportData(string projId, DateTime bgnDate, DateTime endDate) => DbProc.Query("SpCrmTjbgQyTjReportData", projId, bgnDate, endDate);
        public static DataSet SpCrmTjbgFkSzrbReportData(string projId, DateTime bgnDate, DateTime endDate) => DbProc.Query("SpCrmTjbgFkSzrbReportData", projId, bgnDate, endDate);
        public static DataSet SpTjbgSaleServiceProcReportData(string projId) => DbProc.Query("SpTjbgSaleServiceProcReportData", projId);
        public static DataSet SpTjbgZtzjReportData(string projId) => DbProc.Query("SpTjbgZtzjReportData", projId);
        /// <summary>
        /// Procedure output comes back by position: slot 0 is the value, and slot 1 is the message.
        /// </summary>
        public static void SpProfileGetValue(string name, int userId, int orgId, out string value, out string msg) { var r = DbProc.Call("SpProfileGetValue", name, userId, orgId); value = r[0].AsString(); msg = r[1].AsString(); }
        public static void SpProfileGetUser(string name, int userId, out string value, out string msg) { var r = DbProc.Call("SpProfileGetUser", name, userId); value = r[0].AsString(); msg = r[1].AsString(); }
        public static void SpProfileSaveUser(string name, string value, int userId, out string msg) => msg = DbProc.Call("SpProfileSaveUser", name, value, userId)[0].AsString();
        public static void SpWrAddOrUpdateInst(string type, long businessId, string formData, long defId, long userId, int status, long ouId, ref long instId, ref Guid guid)
        {
            // The current instId and guid go in as inputs. Slot 0 returns the id, and slot 1 the
            // Guid, which is cast directly, so a non-Guid result throws InvalidCastException.
            var r = DbProc.Call("SpWrAddOrUpdateInst", type, businessId, formData, defId, userId, status, ouId, instId, guid);
            instId = r[0].AsLong(); guid = (Guid)r[1];
        }
        public static void SpCrtBillSigns(ObjectType objectType, OperateType operateType, string prefix, long buId, ref string no) =>
            no = DbProc.Call("SpCrtBillSigns", (int)objectType, (int)operateType, prefix, buId, no ?? "")[0].AsString();
        /// <summary>
        /// result goes in as an argument and is overwritten with slot 0 read as int.
        /// </summary>
        public static void SpCaleFine(long id, ref int result) => result = DbProc.Call("SpCaleFine", id, result)[0].AsInt();
        public static void SpItCreateWeiXin(string ts, string url, string title, string desc, string account, string app, string touser, string toparty, string totag, string source, long creator, string type, ref int code) =>
            code = DbProc.Call("SpItCreateWeiXin", ts, url, title, desc, account, app, touser, toparty, totag, source, creator, type, code)[0].AsInt();
        public static void CheckCst2Trade(long cstId, string cstName, string mobile, string tel, string cardId, ref string err) =>
            err = DbProc.Call("CheckCst2Trade", cstId, cstName ?? "", mobile ?? "", tel ?? "", cardId ?? "", err ?? "")[0].AsString();
        /// <summary>
        /// The int overload with out widens userId to long and calls the same procedure as the ref
        /// overload below. Which one runs depends on whether the caller writes out or ref.
        /// </summary>
        public static void SpIsAdmin(int userId, long buId, out string isAdmin) => isAdmin = DbProc.Call("SpIsAdmin", (long)userId, buId)[0].AsString();
        public static void SpIsAdmin(long userId, long buId, ref string isAdmin) => isAdmin = DbProc.Call("SpIsAdmin", userId, buId)[0].AsString();
    }
}

namespace MyEnt.Enums.Wr
{
    /// <summary>The kind of a workflow task row (TwrTask.Type).</summary>
    public enum WrMessageType { 待办 = 1, 消息 = 2 }
}
