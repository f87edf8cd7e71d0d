/*
 * Each public method turns one report's stored-procedure result into a JSON string for the caller.
 * Date-bounded reports first widen the given start and end to whole days, from midnight of the
 * start day through 23:59:59 of the end day. The methods then call the matching dbr procedure,
 * read only the first result table into a sequence of dictionaries, and serialize it. Some methods
 * post-process rows in place before serializing, adding ratio or percentage columns or
 * reformatting date text. Output is either a bare JSON array or an object with a row count in
 * "total" and the array in "rows".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using MyOql;
using MyEnt;
using MyCmn;
using MyCmn.Log;
using Discuz.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Web;
using System.Web.Security;
using System.Security.Cryptography;

namespace PortalBiz
{
    /// <summary>
    /// 报表相关的存储过程调用类 包括住建委系统报表 协同系统报表 等
    /// </summary>
    public class ReportBiz
    {
        /// <summary>
        /// ProjIDList, BuCode, ProjCode, IsHj and Type go to the procedure unchanged; only the two
        /// dates are normalized here.
        /// </summary>
        public static string GetXmhkDetailLst(string ProjIDList, string BuCode, string ProjCode, DateTime BgnDate, DateTime EndDate, int IsHj,int Type)
        {
            // Formatting to "yyyy-MM-dd" and parsing back drops the time of day, so a start of
            // 14:30 on some day becomes 00:00:00 of that day.
            DateTime inBgnDate = DateTime.Parse(BgnDate.ToString("yyyy-MM-dd"));
            DateTime inEndDate = DateTime.Parse(EndDate.ToString("yyyy-MM-dd"));
            // Adding one day and then subtracting one second turns the end day's midnight into
            // 23:59:59 of that same day, so rows stamped at any time on the end day fall inside
            // the range.
            inEndDate = inEndDate.AddDays(1);
            inEndDate = inEndDate.AddSeconds(-1);

            // Only Tables[0] of the returned DataSet is read; indexing it throws if the procedure
            // returns no result set.
            DataSet ds = dbr.SpTjbgXmhkReportDataDetail(ProjIDList, BuCode, ProjCode, inBgnDate, inEndDate, IsHj,Type);
            // Each DataTable row becomes one dictionary keyed by column name, and the JSON keys
            // follow those column names.
            IEnumerable<XmlDictionary<string, object>> dataList = new MyOqlSet().Load(ds.Tables[0]).ToDictArray();

            // Serialization happens only after every row has its final values, so in-place edits
            // made before this point reach the output.
            JArray jsonArray = JArray.FromObject(dataList);
            return JsonHelper.ToJson(jsonArray);
        }

        /// <summary>
        /// Rows come back with a status column, and the row whose status is "合计" holds the column
        /// totals. Two passes follow: the first finds those totals, and the second uses them for
        /// each detail row's percentage share.
        /// </summary>
        public static string GetSCTReportData(long projID, long bldID)
        {
            // Unlike the date-bounded reports, this one is filtered only by project and building
            // IDs.
            DataSet ds = dbr.SpTjbgSCTReportData(projID, bldID);
            IEnumerable<XmlDictionary<string, object>> dataList = new MyOqlSet().Load(ds.Tables[0]).ToDictArray();
            // These totals stay 0 unless a "合计" row is found, and a zero total suppresses the
            // matching percentage column in the second pass.
            decimal ts_sum = 0;
            decimal ysjm_sum = 0;
            decimal ystm_sum = 0;
            decimal Total_sum = 0;
            List<XmlDictionary<string, object>> res = new List<XmlDictionary<string, object>>();
            // All is used as a loop here, and the lambda returns true so every row is visited;
            // returning false would stop enumeration at that row.
            dataList.All(
                o =>
                {
                    // If several rows carry this status, the last one read wins, because each
                    // match overwrites the four totals.
                    if (ValueProc.AsString(o["status"]) == "合计")
                    {
                        ts_sum = ValueProc.AsInt(o["ts"]);
                        ysjm_sum = ValueProc.AsDecimal(o["ysjm"]);
                        ystm_sum = ValueProc.AsDecimal(o["ystm"]);
                        Total_sum = ValueProc.AsDecimal(o["Total"]);
                    }
                    // Contract unit price is HtTotal divided by HtBldArea, and the area check
                    // avoids division by zero; for example 1,500,000 over 100 gives 15000.
                    if (ValueProc.AsDecimal(o["HtBldArea"]) > 0)
                        o["htjmjj"] = ValueProc.AsDecimal(o["HtTotal"]) / ValueProc.AsDecimal(o["HtBldArea"]);
                    if (ValueProc.AsDecimal(o["HtTnArea"]) > 0)
                        o["httmjj"] = ValueProc.AsDecimal(o["HtTotal"]) / ValueProc.AsDecimal(o["HtTnArea"]);
                    return true;
                }
                );
            // This pass must run after the first, since the percentages divide by totals that only
            // the first pass sets.
            dataList.All(
                o =>
                {
                    // The totals row itself gets no share columns but still gets the unit prices
                    // below and is still added to the result.
                    if (ValueProc.AsString(o["status"]) != "合计")
                    {
                        // ts is read as an int, but dividing it by the decimal total keeps the
                        // division in decimal; a ts of 50 against a total of 200 gives "25.00%".
                        if (ts_sum > 0)
                            o["tsPer"] = (ValueProc.AsInt(o["ts"]) / ts_sum * 100).ToString("f2") + "%";
                        if (ysjm_sum > 0)
                            o["ysjmPer"] = (ValueProc.AsDecimal(o["ysjm"]) / ysjm_sum * 100).ToString("f2") + "%";
                        if (ystm_sum > 0)
                            o["ystmPer"] = (ValueProc.AsDecimal(o["ystm"]) / ystm_sum * 100).ToString("f2") + "%";
                        if (Total_sum > 0)
                            o["TotalPer"] = (ValueProc.AsDecimal(o["Total"]) / Total_sum * 100).ToString("f2") + "%";
                    }
                    // These two values repeat the first pass's calculation on the same rows, so
                    // the result is the same either way.
                    if (ValueProc.AsDecimal(o["HtBldArea"]) > 0)
                        o["htjmjj"] = ValueProc.AsDecimal(o["HtTotal"]) / ValueProc.AsDecimal(o["HtBldArea"]);
                    if (ValueProc.AsDecimal(o["HtTnArea"]) > 0)
                        o["httmjj"] = ValueProc.AsDecimal(o["HtTotal"]) / ValueProc.AsDecimal(o["HtTnArea"]);
                    // The cj unit prices use CtTotal over the cj areas, and each is written only
                    // when its area is positive, so rows with zero area lack these keys.
                    if (ValueProc.AsDecimal(o["CjBldArea"]) > 0)
                        o["cjjmjj"] = ValueProc.AsDecimal(o["CtTotal"]) / ValueProc.AsDecimal(o["CjBldArea"]);
                    if (ValueProc.AsDecimal(o["CjTnArea"]) > 0)
                        o["cjtmjj"] = ValueProc.AsDecimal(o["CtTotal"]) / ValueProc.AsDecimal(o["CjTnArea"]);
                    // res keeps the input order, so the totals row stays wherever the procedure
                    // placed it.
                    res.Add(o);
                    return true;
                }
                );

            // The result is a bare array, without the total/rows wrapper used by several other
            // methods here.
            JArray jsonArray = JArray.FromObject(res);
            return JsonHelper.ToJson(jsonArray);
        }


        /// <summary>
        /// 项目回款报表
        /// </summary>
        /// <param name="projID">项目ID</param>
        /// <param name="startTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <returns></returns>
        public static string GetXmhk(long projID, DateTime startTime, DateTime endTime)
        {
            //查询时间范围
            DateTime inBgnDate =DateTime.Parse(startTime.ToString("yyyy-MM-dd"));
            // The end bound is made inclusive of the whole end day, so an end time of 09:15
            // becomes 23:59:59 of that day.
            DateTime inEndDate = DateTime.Parse(endTime.ToString("yyyy-MM-dd"));
            inEndDate = inEndDate.AddDays(1);
            inEndDate=inEndDate.AddSeconds(-1);
            
            // The project ID is passed as text, matching the procedure's string parameter.
            DataSet ds = dbr.SpTjbgXmhkReportData(projID.ToString(),inBgnDate,inEndDate);
            IEnumerable<XmlDictionary<string, object>> dataList = new MyOqlSet().Load(ds.Tables[0]).ToDictArray();

            JArray jsonArray = JArray.FromObject(dataList);
            return JsonHelper.ToJson(jsonArray);
        }

        /// <summary>
        /// 销售业绩日报
        /// </summary>
        /// <param name="projID">项目ID</param>
        /// <param name="startTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <returns></returns>
        public static string GetTjbgCrmSzrb(long projID, DateTime startTime, DateTime endTime)
        {
            //查询时间范围
            DateTime inBgnDate = DateTime.Parse(startTime.ToString("yyyy-MM-dd"));
            DateTime inEndDate = DateTime.Parse(endTime.ToString("yyyy-MM-dd"));
            inEndDate = inEndDate.AddDays(1);
            inEndDate = inEndDate.AddSeconds(-1);

            DataSet ds = dbr.SpTjbgCrmSzrbReportData(projID.ToString(), inBgnDate, inEndDate);
            IEnumerable<XmlDictionary<string, object>> dataList = new MyOqlSet().Load(ds.Tables[0]).ToDictArray();

            // The rows are copied into a list so they can be edited in place and counted for
            // "total".
            List<XmlDictionary<string, object>> resultList = dataList.ToList();
            decimal total = 0;
            resultList.All(
                o =>
                {
                   total += ValueProc.AsDecimal(o["xj"]);
                   // Empty values and the "合计" label are left as they are; any other value is
                   // parsed and rewritten as date only. A value that DateTime.Parse cannot read
                   // throws and ends the whole call.
                   if (o["KpDate"].ToString() != "" && o["KpDate"].ToString() != "合计")
                   {
                       o["KpDate"] = DateTime.Parse(o["KpDate"].ToString()).ToString("yyyy-MM-dd");
                   }
                    return true;
                }
                );
            // The array is built after the loop so it carries the reformatted KpDate values.
            JArray jsonArray = JArray.FromObject(resultList);

            JObject objMain = new JObject();
            // "total" is the number of rows returned, including any totals row, not a sum of
            // amounts.
            objMain.Add(new JProperty("total", resultList.Count));
            objMain.Add(new JProperty("rows", jsonArray));

            return JsonHelper.ToJson(objMain);
        }

        /// <summary>
        /// 企业统计表
        /// </summary>
        /// <param name="projID">项目ID</param>
        /// <param name="startTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <returns></returns>
        public static string GetQyTj(long projID, DateTime startTime, DateTime endTime)
        {
            //查询时间范围
            DateTime inBgnDate = DateTime.Parse(startTime.ToString("yyyy-MM-dd"));
            DateTime inEndDate = DateTime.Parse(endTime.ToString("yyyy-MM-dd"));
            inEndDate = inEndDate.AddDays(1);
            inEndDate = inEndDate.AddSeconds(-1);

            // This one follows the plain pattern: normalized range, first table, bare JSON array
            // with no per-row changes.
            DataSet ds = dbr.SpTjbgQyTjReportData(projID.ToString(), inBgnDate, inEndDate);
            IEnumerable<XmlDictionary<string, object>> dataList = new MyOqlSet().Load(ds.Tables[0]).ToDictArray();

            JArray jsonArray = JArray.FromObject(dataList);
            return JsonHelper.ToJson(jsonArray);
        }

        /// <summary>
        /// 认购统计表
        /// </summary>
        /// <param name="projID">项目ID</param>
        /// <param name="startTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <returns></returns>
        public static string GetRgTj(long projID, DateTime startTime, DateTime endTime)
        {
            //查询时间范围
            DateTime inBgnDate = DateTime.Parse(startTime.ToString("yyyy-MM-dd"));
            DateTime inEndDate = DateTime.Parse(endTime.ToString("yyyy-MM-dd"));
            inEndDate = inEndDate.AddDays(1);
            inEndDate = inEndDate.AddSeconds(-1);

            // Same plain pattern as the enterprise report, with no per-row changes before
            // serializing.
            DataSet ds = dbr.SpTjbgRgTjReportData(projID.ToString(), inBgnDate, inEndDate);
            IEnumerable<XmlDictionary<string, object>> dataList = new MyOqlSet().Load(ds.Tables[0]).ToDictArray();

            JArray jsonArray = JArray.FromObject(dataList);
            return JsonHelper.ToJson(jsonArray);
        }

        /// <summary>
        /// 销售日报
        /// </summary>
        /// <param name="projID">项目ID</param>
        /// <param name="startTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <returns></returns>
        public static string GetCrmSzrb(long projID, DateTime startTime, DateTime endTime)
        {
            //查询时间范围
            DateTime inBgnDate = DateTime.Parse(startTime.ToString("yyyy-MM-dd"));
            DateTime inEndDate = DateTime.Parse(endTime.ToString("yyyy-MM-dd"));
            inEndDate = inEndDate.AddDays(1);
            inEndDate = inEndDate.AddSeconds(-1);

            // This daily report returns a bare array, while the sales-performance daily report
            // above returns the total/rows object.
            DataSet ds = dbr.SpTjbgSzrbReportData(projID.ToString(), inBgnDate, inEndDate);
            IEnumerable<XmlDictionary<string, object>> dataList = new MyOqlSet().Load(ds.Tables[0]).ToDictArray();

            JArray jsonArray = JArray.FromObject(dataList);
            return JsonHelper.ToJson(jsonArray);
        }

        /// <summary>
        /// 房款收入日报
        /// </summary>
        /// <param name="projID">项目ID</param>
        /// <param name="startTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <returns></returns>
        public static string GetFkSzrb(long projID, DateTime startTime, DateTime endTime)
        {
            //查询时间范围
            DateTime inBgnDate = DateTime.Parse(startTime.ToString("yyyy-MM-dd"));
            DateTime inEndDate = DateTime.Parse(endTime.ToString("yyyy-MM-dd"));
            inEndDate = inEndDate.AddDays(1);
            inEndDate = inEndDate.AddSeconds(-1);

            // Rows are reshaped below so that QsDate reaches the client without a time part.
            DataSet ds = dbr.SpTjbgFkSzrbReportData(projID.ToString(), inBgnDate, inEndDate);
            IEnumerable<XmlDictionary<string, object>> dataList = new MyOqlSet().Load(ds.Tables[0]).ToDictArray();

            List<XmlDictionary<string, object>> resultList = dataList.ToList();
            decimal total = 0;
            resultList.All(
                o =>
                {
                    total += ValueProc.AsDecimal(o["xj"]);
                    // Only an empty QsDate is skipped here; any other text, including a label,
                    // must parse as a date or DateTime.Parse throws.
                    if (o["QsDate"].ToString() != "")
                    {
                        o["QsDate"] = DateTime.Parse(o["QsDate"].ToString()).ToString("yyyy-MM-dd");
                    }
                    return true;
                }
                );
            JArray jsonArray = JArray.FromObject(resultList);

            // The output uses the same total/rows shape as the other daily reports that reformat
            // dates.
            JObject objMain = new JObject();
            objMain.Add(new JProperty("total", resultList.Count));
            objMain.Add(new JProperty("rows", jsonArray));

            return JsonHelper.ToJson(objMain);
        }

        /// <summary>
        /// 贷款收入日报
        /// </summary>
        /// <param name="projID">项目ID</param>
        /// <param name="startTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <returns></returns>
        public static string GetDsSzrb(long projID, DateTime startTime, DateTime endTime)
        {
            //查询时间范围
            DateTime inBgnDate = DateTime.Parse(startTime.ToString("yyyy-MM-dd"));
            DateTime inEndDate = DateTime.Parse(endTime.ToString("yyyy-MM-dd"));
            inEndDate = inEndDate.AddDays(1);
            inEndDate = inEndDate.AddSeconds(-1);

            // The loan-income report is handled exactly like the house-payment report, including
            // the QsDate reformatting.
            DataSet ds = dbr.SpTjbgDsSzrbReportData(projID.ToString(), inBgnDate, inEndDate);
            IEnumerable<XmlDictionary<string, object>> dataList = new MyOqlSet().Load(ds.Tables[0]).ToDictArray();

            List<XmlDictionary<string, object>> resultList = dataList.ToList();
            decimal total = 0;
            resultList.All(
                o =>
                {
                    total += ValueProc.AsDecimal(o["xj"]);
                    // As above, every non-empty QsDate must be parseable as a date.
                    if (o["QsDate"].ToString() != "")
                    {
                        o["QsDate"] = DateTime.Parse(o["QsDate"].ToString()).ToString("yyyy-MM-dd");
                    }
                    return true;
                }
                );
            JArray jsonArray = JArray.FromObject(resultList);

            JObject objMain = new JObject();
            objMain.Add(new JProperty("total", resultList.Count));
            objMain.Add(new JProperty("rows", jsonArray));

            return JsonHelper.ToJson(objMain);
        }

        /// <summary>
        /// 安居销售服务过程统计表
        /// </summary>
        /// <param name="projID">项目ID</param>
        /// <returns></returns>
        public static string GetAjSaleServiceProc(long projID)
        {
            // No date range is passed; the procedure is filtered only by project ID.
            DataSet ds = dbr.SpTjbgSaleServiceProcReportData(projID.ToString());
            IEnumerable<XmlDictionary<string, object>> dataList = new MyOqlSet().Load(ds.Tables[0]).ToDictArray();

            List<XmlDictionary<string, object>> resultList = dataList.ToList();
            resultList.All(

                o =>
                {

                    return true;
                }
                );
            // Rows are serialized exactly as the procedure returned them.
            JArray jsonArray = JArray.FromObject(resultList);

            JObject objMain = new JObject();
            objMain.Add(new JProperty("total", resultList.Count));
            objMain.Add(new JProperty("rows", jsonArray));

            return JsonHelper.ToJson(objMain);
        }

        /// <summary>
        /// 资金周报
        /// </summary>
        /// <param name="projID">项目ID</param>
        /// <returns></returns>
        public static string GetZtzj(long projID)
        {
            // This report also takes no date range, and its rows are wrapped in the total/rows
            // object.
            DataSet ds = dbr.SpTjbgZtzjReportData(projID.ToString());
            IEnumerable<XmlDictionary<string, object>> dataList = new MyOqlSet().Load(ds.Tables[0]).ToDictArray();

            List<XmlDictionary<string, object>> resultList = dataList.ToList();
            resultList.All(

                o =>
                {

                    return true;
                }
                );
            JArray jsonArray = JArray.FromObject(resultList);

            JObject objMain = new JObject();
            objMain.Add(new JProperty("total", resultList.Count));
            objMain.Add(new JProperty("rows", jsonArray));

            return JsonHelper.ToJson(objMain);
        }
        #region CRM基础统计报表
        /// <summary>
        /// CRM认购统计
        /// </summary>
        /// <param name="projID"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        public static string Get_CRM_RgTj(long projID, DateTime startTime, DateTime endTime)
        {
            //查询时间范围
            DateTime inBgnDate = DateTime.Parse(startTime.ToString("yyyy-MM-dd"));
            DateTime inEndDate = DateTime.Parse(endTime.ToString("yyyy-MM-dd"));
            inEndDate = inEndDate.AddDays(1);
            inEndDate = inEndDate.AddSeconds(-1);

            // The CRM reports reuse the same day-widening of the range and call their own CRM
            // procedures.
            DataSet ds = dbr.SpCrmTjbgRgTjReportData(projID.ToString(), inBgnDate, inEndDate);
            IEnumerable<XmlDictionary<string, object>> dataList = new MyOqlSet().Load(ds.Tables[0]).ToDictArray();

            JArray jsonArray = JArray.FromObject(dataList);
            return JsonHelper.ToJson(jsonArray);
        }

        /// <summary>
        /// CRM企业认购统计
        /// </summary>
        /// <param name="projID"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        public static string Get_CRM_QyTj(long projID, DateTime startTime, DateTime endTime)
        {
            //查询时间范围
            DateTime inBgnDate = DateTime.Parse(startTime.ToString("yyyy-MM-dd"));
            DateTime inEndDate = DateTime.Parse(endTime.ToString("yyyy-MM-dd"));
            inEndDate = inEndDate.AddDays(1);
            inEndDate = inEndDate.AddSeconds(-1);

            // Returns a bare array of the first result table, with no per-row changes.
            DataSet ds = dbr.SpCrmTjbgQyTjReportData(projID.ToString(), inBgnDate, inEndDate);
            IEnumerable<XmlDictionary<string, object>> dataList = new MyOqlSet().Load(ds.Tables[0]).ToDictArray();

            JArray jsonArray = JArray.FromObject(dataList);
            return JsonHelper.ToJson(jsonArray);
        }

        /// <summary>
        /// CRM房款收入日报
        /// </summary>
        /// <param name="projID"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        public static string Get_CRM_FkSzrb(long projID, DateTime startTime, DateTime endTime)
        {
            //查询时间范围
            DateTime inBgnDate = DateTime.Parse(startTime.ToString("yyyy-MM-dd"));
            DateTime inEndDate = DateTime.Parse(endTime.ToString("yyyy-MM-dd"));
            inEndDate = inEndDate.AddDays(1);
            inEndDate = inEndDate.AddSeconds(-1);

            // Unlike GetFkSzrb, this CRM variant leaves QsDate and the other values unchanged and
            // returns a bare array.
            DataSet ds = dbr.SpCrmTjbgFkSzrbReportData(projID.ToString(), inBgnDate, inEndDate);
            IEnumerable<XmlDictionary<string, object>> dataList = new MyOqlSet().Load(ds.Tables[0]).ToDictArray();

            JArray jsonArray = JArray.FromObject(dataList);
            return JsonHelper.ToJson(jsonArray);
        }
        #endregion
    }

}
