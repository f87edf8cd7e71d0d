/*
 * Reads workflow instance data and returns it as strings, mostly JSON built with Newtonsoft from
 * rows returned by the MyOql query builder. Each method is static and shares no state, so calls
 * can come in any order. Each runs one or two independent queries with SkipPower, keyed by an
 * instance, definition class or step. Several single-row lookups return "" or "{}" when nothing
 * matches. The step lists page through views ordered by Seq and pair each page with a total count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using MyCmn;
using MyOql;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MyEnt;
using MyEnt.ViewGroup;
using MyEnt.WrGroup;
using MyEnt.SysGroup;

namespace PortalBiz
{
    public partial class ProcessBiz
    {
        public static string GetFormUrl(long processId)
        {
            // Stays "" when the instance row is not found, so callers get an empty URL rather than
            // null.
            string url = "";
            // The left joins keep the instance row even without a definition, class or business
            // record. IsNull then gives "" for FormUrl and Type, and 0 for BusinessId, in place of
            // database nulls.
            var row = dbo.From(dbr.Wr.TwrInst)
                        .LeftJoin(dbr.Wr.TwrDef).On(dbr.Wr.TwrInst.DefId == dbr.Wr.TwrDef.Iid)
                        .LeftJoin(dbr.Wr.TwrDefCls).On(dbr.Wr.TwrDef.ClsId == dbr.Wr.TwrDefCls.Iid)
                        .Select(dbr.Wr.TwrDefCls.FormUrl.As("FormUrl").IsNull(""), dbr.Wr.TwrBusiness.BusinessId.IsNull(0), dbr.Wr.TwrBusiness.Type.IsNull(""))
                        .LeftJoin(dbr.Wr.TwrBusiness).On(dbr.Wr.TwrInst.BusinessGUID == dbr.Wr.TwrBusiness.BusinessGUID)
                        .Where(dbr.Wr.TwrInst.Iid == processId)
                        .SkipPower()
                        .ToDictionary();
            if (row != null)
            {
                url = row["FormUrl"].AsString();
                // For the business types "FY" and "FYHTFKApply", the class FormUrl is only a
                // default. A TsLookup row in channel "FormType" whose Flex2 equals the type
                // supplies the URL instead.
                if ("FY".Equals(row["Type"]))
                {
                    object value = dbo.From(dbr.Sys.TsLookup).Select(dbr.Sys.TsLookup.Value)
                                .Where(dbr.Sys.TsLookup.Flex2 == "FY" & dbr.Sys.TsLookup.Channel == "FormType")
                                .Take(1)
                                .ToScalar();
                    // If no lookup row exists, the class FormUrl read above is kept.
                    if (null != value)
                    {
                        url = value.AsString();
                    }
                }
                else if ("FYHTFKApply".Equals(row["Type"]))
                {
                    // Same lookup as the "FY" branch, keyed on "FYHTFKApply"; only the first
                    // matching Value is used.
                    object value = dbo.From(dbr.Sys.TsLookup).Select(dbr.Sys.TsLookup.Value)
                                .Where(dbr.Sys.TsLookup.Flex2 == "FYHTFKApply" & dbr.Sys.TsLookup.Channel == "FormType")
                                .Take(1)
                                .ToScalar();
                    if (null != value)
                    {
                        url = value.AsString();
                    }
                }
            }
            return url;
        }
        public static string GetProcessModule(long defId)
        {
            // Finds annexes linked to a definition class through TsBusinessAnnex rows of Type
            // "WRDef". It combines their Ids via JoinStr into the single AnnexIds value. The defId
            // argument is compared with TwrDefCls.Iid. The scalar is cast directly to string.
            return (string)dbo.From(dbr.Wr.TwrDefCls)
             .Join(dbr.Sys.TsBusinessAnnex).On(dbr.Wr.TwrDefCls.Iid == dbr.Sys.TsBusinessAnnex.BusinessId & dbr.Sys.TsBusinessAnnex.Type == "WRDef")
             .Join(dbr.Annex).On(dbr.Sys.TsBusinessAnnex.AnnexId == dbr.Annex.Id)
             .Select(dbr.Annex.Id.JoinStr().As("AnnexIds"))
             .Where(dbr.Wr.TwrDefCls.Iid == defId)
             .SkipPower()
             .ToScalar();
        }
        
        public static string GetProcess(long processId)
        {
            // Remains "" when no instance matches, so the caller gets an empty string instead of a
            // JSON object.
            string result = "";
            // The definition name is suffixed with "v" and the version cast to text. For example,
            // name "Leave" with version 3 gives DefName "Leave" + "v" + "3", i.e. "Leavev3" style
            // concatenation of name, "v" and version. The status code is also translated to its
            // display name.
            XmlDictionary<string, object> row = (XmlDictionary<string, object>)dbo.From<TwrInstRule>(dbr.Wr.TwrInst)
                        .LeftJoin(dbr.Wr.TwrDef).On(dbr.Wr.TwrInst.DefId == dbr.Wr.TwrDef.Iid)
                        .Select(new ColumnClip[] { (dbr.Wr.TwrDef.Name + "v" + dbr.Wr.TwrDef.Version.Cast(DbType.AnsiString)).As("DefName") })
                        .LeftJoin(dbr.Wr.TwrInstStatus).On(dbr.Wr.TwrInst.Status == dbr.Wr.TwrInstStatus.Code)
                        .Select(dbr.Wr.TwrInstStatus.Name.As("StatusName"))
                        .Where(dbr.Wr.TwrInst.Iid == processId)
                        .SkipPower()
                        .ToDictionary();
            if (row != null)
            {
                // The row is serialized whole, so the JSON keys are the column aliases such as
                // DefName and StatusName.
                JObject jo = JObject.FromObject(row);
                result = jo.ToJson();
            }
            return result;
        }
        public static string GetBusiness(long processId)
        {
            // Starts as "{}" rather than "", so a missing instance still yields parseable JSON.
            string result = "{}";
            // The business type is joined to TsLookup in channel "BusinessType" for its display
            // text. Category is the constant "ContactHaveTemplate" when the lookup's Flex1 is
            // "Contact" but its Value is not. Otherwise it is the Value itself: Flex1 "Contact"
            // with Value "Contact" gives "Contact", while Value "X" with Flex1 "Contact" gives
            // "ContactHaveTemplate".
            XmlDictionary<string, object> row = (XmlDictionary<string, object>)dbo.From(dbr.Wr.TwrInst)
                      .LeftJoin(dbr.Wr.TwrBusiness).On(dbr.Wr.TwrInst.BusinessGUID == dbr.Wr.TwrBusiness.BusinessGUID)
                      .Select(dbr.Wr.TwrBusiness.Type.As("BusinessType"), dbr.Wr.TwrBusiness.BusinessId)
                      .LeftJoin(dbr.Sys.TsLookup).On(dbr.Wr.TwrBusiness.Type == dbr.Sys.TsLookup.Value & dbr.Sys.TsLookup.Channel == "BusinessType")
                      .Select(dbr.Sys.TsLookup.Text.As("BusinessTypeName"), 
                          dbo.CaseWhen(dbr.Sys.TsLookup.Flex1 == "Contact" & dbr.Sys.TsLookup.Value != "Contact",new ConstColumn("ContactHaveTemplate")).ElseEnd(dbr.Sys.TsLookup.Value).As("Category"))
                      .Where(dbr.Wr.TwrInst.Iid == processId)
                      .SkipPower()
                      .ToDictionary();
            if (row != null)
            {
                JObject jo = JObject.FromObject(row);
                result = jo.ToJson();
            }
            return result;
        }

        public static string GetProcessApplyDeptID(long processId)
        {
            // A null ApplyDeptID in the view is read as -1. Take(1) keeps only the first row for
            // the instance. The scalar is cast straight to string.
            return (string)(dbo.From(dbr.View.VWRApplyDeptID)
                      .Select(dbr.View.VWRApplyDeptID.ApplyDeptID.IsNull(-1).As("ApplyDeptID"))
                      .Where(e => e.InstId == processId)
                      .SkipPower()
                      .Take(1)
                      .ToScalar());
        }
        public static string GetProcessCreator(long processId)
        {
            string result = "";
            // The row filter is on the joined instance. The Take(1) guards against more than one
            // matching row.
            XmlDictionary<string, object> row = (XmlDictionary<string, object>)dbo.From(dbr.Sys.TsUser)
                      .Select(dbr.Sys.TsUser.Iid, dbr.Sys.TsUser.UserCode, dbr.Sys.TsUser.UserName)
                      .Join(dbr.Wr.TwrInst).On(dbr.Sys.TsUser.Iid == dbr.Wr.TwrInst.Creator)
                      .Where(e => dbr.Wr.TwrInst.Iid == processId)
                      .SkipPower()
                      .Take(1)
                      .ToDictionary();
            if (row != null)
            {
                // The JSON carries the creator's Iid, UserCode and UserName from TsUser.
                JObject jo = JObject.FromObject(row);
                result = jo.ToJson();
            }
            return result;
        }

        public static string GetProcessStationAndBU(long processId)
        {
            // BU2 is the level-1 business unit whose hierarchy code prefixes that of the station's
            // unit, so the text reads "station----top-level unit"; null when the instance is
            // missing.
            object value = dbo.From(dbr.Wr.TwrInst)
                    .Select((dbr.Sys.TsStation.StationName + "----" + dbr.Sys.TsBusinessUnit.BUName.FromTable("BU2")).As("StationAndBUName"))
                    .LeftJoin(dbr.Sys.TsStationUser).On(dbr.Wr.TwrInst.StationAndBUId == dbr.Sys.TsStationUser.Iid)
                    .LeftJoin(dbr.Sys.TsStation).On(dbr.Sys.TsStationUser.StationID == dbr.Sys.TsStation.Iid)
                    .LeftJoin(dbr.Sys.TsBusinessUnit).On(dbr.Sys.TsStationUser.Buid == dbr.Sys.TsBusinessUnit.Iid)
                    .LeftJoin(dbr.Sys.TsBusinessUnit.As("BU2")).On(dbr.Sys.TsBusinessUnit.HierarchyCode.Like(dbr.Sys.TsBusinessUnit.HierarchyCode.FromTable("BU2")+"%") & dbr.Sys.TsBusinessUnit.Level.FromTable("BU2") == 1)
                    .Where(e => dbr.Wr.TwrInst.Iid == processId)
                    .SkipPower()
                    .Take(1)
                    .ToScalar();
            return value?.ToString();
        }
        public static string GetProcessStationAndBU2(long processId)
        {
            // Same query as GetProcessStationAndBU under the alias StationAndOUName. Here both a
            // null scalar and DBNull are turned into "".
            object value = dbo.From(dbr.Wr.TwrInst)
                    .Select((dbr.Sys.TsStation.StationName + "----" + dbr.Sys.TsBusinessUnit.BUName.FromTable("BU2")).As("StationAndOUName"))
                    .LeftJoin(dbr.Sys.TsStationUser).On(dbr.Wr.TwrInst.StationAndBUId == dbr.Sys.TsStationUser.Iid)
                    .LeftJoin(dbr.Sys.TsStation).On(dbr.Sys.TsStationUser.StationID == dbr.Sys.TsStation.Iid)
                    .LeftJoin(dbr.Sys.TsBusinessUnit).On(dbr.Sys.TsStationUser.Buid == dbr.Sys.TsBusinessUnit.Iid)
                    .LeftJoin(dbr.Sys.TsBusinessUnit.As("BU2")).On(dbr.Sys.TsBusinessUnit.HierarchyCode.Like(dbr.Sys.TsBusinessUnit.HierarchyCode.FromTable("BU2") + "%") & dbr.Sys.TsBusinessUnit.Level.FromTable("BU2") == 1)
                    .Where(e => dbr.Wr.TwrInst.Iid == processId)
                    .SkipPower()
                    .Take(1)
                    .ToScalar();
            if (value != null && value!=DBNull.Value)
            {
                return value.AsString();
            }
            return "";
        }
        public static string GetProcessSteps(int page = 1, int rows = 20, long Id = -1)
        {
            // Filters only on the instance; Id defaults to -1 when the caller passes none.
            WhereClip where = new WhereClip();

            where &= dbr.View.VWRInstStepFull3Seq.InstId == Id;

            // Rows are ordered by Seq and paged with Skip((page - 1) * rows) and Take(rows). For
            // example, page 3 with rows 20 skips 40 rows and returns rows 41 to 60. A null
            // IsEmptyAllowed is read as 0.
            var records = dbo.From(dbr.View.VWRInstStepFull3Seq)
                    .Select(
                        dbr.View.VWRInstStepFull3Seq.Name.As("Name"),
                        dbr.View.VWRInstStepFull3Seq.Description.As("Description"),
                        dbr.View.VWRInstStepFull3Seq.TypeCode.As("TypeCode"),
                        dbr.View.VWRInstStepFull3Seq.StatusCode.As("StatusCode"),
                        dbr.View.VWRInstStepFull3Seq.Duration.As("Duration"),
                        dbr.View.VWRInstStepFull3Seq.Step.As("Step"),
                        dbr.View.VWRInstStepFull3Seq.Seq.As("Seq"),
                        dbr.View.VWRInstStepFull3Seq.TypeName.As("Type"),
                        dbr.View.VWRInstStepFull3Seq.StatusName.As("Status"),
                        dbr.View.VWRInstStepFull3Seq.IsEmptyAllowed.IsNull(0).As("IsEmptyAllowed"),
                        dbr.View.VWRInstStepFull3Seq.Assignees.As("Assignees")
                        )
                    .Where(where)
                    .OrderBy(o => o.Seq.Asc)
                    .Skip((page - 1) * rows)
                    .Take(rows)
                    .SkipPower()
                    .ToDictList();

            JArray jarr = JArray.FromObject(records);



            // The total comes from VWRInstStep for the same instance, with no paging. It gives the
            // full count while rows holds only the current page.
            int total = dbo.From(dbr.View.VWRInstStep)
                .Select(o => o.Count())
                .Where(dbr.View.VWRInstStep.InstId == Id)
                .ToScalar()
                .AsInt();

            // The result has the shape {"total": n, "rows": [...]}.
            JObject json = new JObject();
            json.Add(new JProperty("total", total));
            json.Add(new JProperty("rows", jarr));
            return json.ToJson();
        }
        public static string GetProcessStepsAndApprovals(int page = 1, int rows = 20, long Id = -1)
        {
            WhereClip where = new WhereClip();

            where &= dbr.View.VWRInstStepFullSeq.InstId == Id;

            // Each assignee becomes one text built as
            // UserCode|UserName|Condition|Opinion|OperateDate|GroupId|JoinType. IsNull("") on
            // Condition, Opinion and OperateDate keeps a missing value from nulling the whole
            // concatenation. Commas and pipes inside the opinion are swapped for the full-width
            // "，" and "、", so the pipe stays a field separator. AutoGroup and JoinStr gather a
            // step's assignee texts into Assignees.
            var records = dbo.From(dbr.View.VWRInstStepFullSeq)
                    .Select(
                        dbr.View.VWRInstStepFullSeq.Name.As("Name"),
                        dbr.View.VWRInstStepFullSeq.Description.As("Description"),
                        dbr.View.VWRInstStepFullSeq.Type.As("TypeCode"),
                        dbr.View.VWRInstStepFullSeq.Status.As("StatusCode"),
                        dbr.View.VWRInstStepFullSeq.Duration.As("Duration"),
                        dbr.View.VWRInstStepFullSeq.Step.As("Step"),
                        dbr.View.VWRInstStepFullSeq.Seq.As("Seq"),
                        dbr.View.VWRInstStepFullSeq.TypeName.As("Type"),
                        dbr.View.VWRInstStepFullSeq.StatusName.As("Status"),
                        dbr.View.VWRInstStepFullSeq.IsEmptyAllowed,
                        (dbr.View.VWRInstStepFullSeq.UserCode + "|" + dbr.View.VWRInstStepFullSeq.UserName + "|" + dbr.View.VWRInstStepFullSeq.Condition.IsNull("") + "|" + dbr.Wr.TwrInstStepApproval.Opinion.IsNull("").Replace(",", "，").Replace("|", "、")
                        + "|" + dbr.Wr.TwrInstStepApproval.OperateDate.Cast(DbType.String).IsNull("") + "|" + dbr.View.VWRInstStepFullSeq.GroupId.Cast(DbType.String) + "|" + dbr.View.VWRInstStepFullSeq.JoinType.Cast(DbType.String)).JoinStr().As("Assignees")
                        )
                    .LeftJoin(dbr.Wr.TwrInstStepApproval).On(dbr.View.VWRInstStepFullSeq.InstStepId == dbr.Wr.TwrInstStepApproval.InstStepId & dbr.View.VWRInstStepFullSeq.UserId == dbr.Wr.TwrInstStepApproval.AssigneeId)
                    .Where(where)
                    .AutoGroup()
                    .OrderBy(o => o.Seq.Asc)
                    .Skip((page - 1) * rows)
                    .Take(rows)
                    .SkipPower()
                    .ToDictList();

            JArray jarr = JArray.FromObject(records);


            // As in GetProcessSteps, the total is counted over VWRInstStep for the instance,
            // independent of the page.
            int total = dbo.From(dbr.View.VWRInstStep)
                .Select(o => o.Count())
                .Where(dbr.View.VWRInstStep.InstId == Id)
                .ToScalar()
                .AsInt();

            JObject json = new JObject();
            json.Add(new JProperty("total", total));
            json.Add(new JProperty("rows", jarr));
            return json.ToJson();
        }

        /// <summary>
        /// Returns the assignees added to one step as a JSON array of AssigneeId. The type argument
        /// is compared with the Type the entries were saved with (0 extra assignees, 1 reviewers).
        /// </summary>
        public static string GetProcessStepAssigneeAdded(long id, int step, int type = 0)
        {
            // Only entries matching all three keys are returned, each as an object with
            // AssigneeId; the array is empty when none match.
            List<XmlDictionary<string, object>> records = dbo.From(dbr.Wr.TwrInstStepAssigneeAdded)
                .Select(dbr.Wr.TwrInstStepAssigneeAdded.UserId.As("AssigneeId"))
                .Where(e => e.InstId == id & e.Step == step & e.Type == type)
                .SkipPower()
                 .ToDictList();

            JArray jarr = JArray.FromObject(records);
            return jarr.ToJson();
        }

        public static string GetProcessStepAssigneeAdded(long id)
        {
            // Covers every step of the instance, with no filter on Type, so both kinds of added
            // entries appear together. The inner join to TsUser drops entries whose UserId has no
            // user row. Each entry carries Step, UserId, UserCode and UserName.
            List<XmlDictionary<string, object>> records = dbo.From(dbr.Wr.TwrInstStepAssigneeAdded)
                .Select(dbr.Wr.TwrInstStepAssigneeAdded.Step, dbr.Wr.TwrInstStepAssigneeAdded.UserId)
                .Join(dbr.Sys.TsUser).On(dbr.Wr.TwrInstStepAssigneeAdded.UserId == dbr.Sys.TsUser.Iid)
                .Select(dbr.Sys.TsUser.UserCode, dbr.Sys.TsUser.UserName)
                .Where(e => e.InstId == id)
                .SkipPower()
                 .ToDictList();

            JArray jarr = JArray.FromObject(records);
            return jarr.ToJson();
        }
    }
}
