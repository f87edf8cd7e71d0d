/*
 * Builds the JSON payloads for a process center: pages of completed tasks, pages of process
 * instances for a chosen category, and a menu of category titles with counts. Each public method
 * resolves the user from the session when the caller gives none. It then queries either the
 * workflow engine's history tables through raw SQL or the application's own task tables and views
 * through MyOql. The rows are shaped into HistoricTaskModel lists or dictionaries and wrapped as
 * {"total": n, "rows": [...]}. The try/catch methods return an empty-result JSON string when any
 * step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MyOql;
using MyCmn;
using MyCon;
using MyEnt;
using MyEnt.WrGroup;
using MyEnt.ViewGroup;
using MyEnt.Enums.Wr;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

using Portal.Areas.OA.Models;
using Portal.Models;

namespace PortalBiz
{
    /// <summary>
    /// 流程中心
    /// </summary>
    public partial class ProcessBiz
    {
        #region 已办任务
        /// <summary>
        /// 已办任务查询（工作流历史活动）
        /// </summary>
        public static string TaskDoneQuery1(int page, int rows, string UserCode, string Subject = "", string StartTime = "", string EndTime = "", int needCount = 1)
        {
            // Default answer, returned unchanged if anything below throws.
            string ret = "{\"total\":0,\"rows\":[]}";
            // A null or empty UserCode means "current user", taken from the session.
            if (UserCode == null || UserCode == "")
            {
                UserCode = MySession.Get(MySessionKey.UserCode).AsString();
            }
            string CompanyCode = MySession.Get(MySessionKey.CompanyCode).AsString();
            // Engine assignees are stored as "code@company" for every company except "FC", so the
            // lookup key must carry the same suffix. For example, user "u1" in company "X2" is
            // matched as "u1@X2". The suffixed value is also what gets passed to TaskDoneCount
            // further down.
            if (CompanyCode != "FC")
            {
                UserCode += "@" + CompanyCode;
            }
            try
            {
                // The connection string is derived from the "rt" entry by replacing the substring
                // "RuntimeC" with "Activiti". The history tables are then read through a separate
                // SQL helper rather than through MyOql.
                string connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["rt"].AsString().Replace("RuntimeC", "Activiti");
                SQL.DBOperator.DbHelperSQL helper = new SQL.DBOperator.DbHelperSQL(connectionString);
                // The inner query keeps only completed UserTask rows for this assignee. It numbers
                // them newest-first by END_TIME_, so the outer query can page on that number.
                string sql = @"
    select 
      ID_, PROC_DEF_ID_, PROC_INST_ID_, DESCRIPTION_, ASSIGNEE_
      , NAME_, START_TIME_, END_TIME_, DURATION_, DELETE_REASON_, ROW_NUMBER( )     
  	    OVER( order by END_TIME_ desc ) as n
    from ACT_HI_TASKINST
    where DELETE_REASON_='completed' and NAME_='UserTask' and ASSIGNEE_='" + EscapeSqlLiteral(UserCode) + @"' ";
                if (Subject != null && Subject != "")
                {
                    // Subject is matched anywhere in DESCRIPTION_. That column holds both
                    // description parts joined by '|', so either part can match.
                    sql += @" and DESCRIPTION_ like '%" + EscapeSqlLiteral(Subject) + @"%'";
                }
                if (StartTime != null && StartTime.Length > 0)
                {
                    // StartTime bounds the task's end time from below, not its start time.
                    sql += @" and END_TIME_ >= '" + EscapeSqlLiteral(StartTime) + @"'";
                }
                if (EndTime != null && EndTime.Length > 0)
                {
                    // EndTime bounds the start time, and one day is added so the whole named day
                    // is included. A task that starts at any hour of that day still passes.
                    sql += @" and START_TIME_ <= dateadd(day, 1,'" + EscapeSqlLiteral(EndTime) + @"')";
                }
                // The outer query keeps row numbers in (rows*(page-1), rows*page]. For example,
                // page=2 and rows=10 give n>10 and n<=20, which is the eleventh through twentieth
                // newest task. page=1 gives rows 1 to 10.
                sql = @"
select ID_ as id, PROC_DEF_ID_ as processDefinitionId, PROC_INST_ID_ as processInstanceId
    , DESCRIPTION_ as description, START_TIME_ as startTime, END_TIME_ as endTime
from(" + sql + @") t
where n>" + @rows.ToString() + @"*(" + @page.ToString() + @"-1) and n<=" + @rows.ToString() + @"*" + @page.ToString() + @"
order by END_TIME_ desc;";

                System.Data.DataSet ds = helper.Query(sql);
                List<HistoricTaskModel> ht = new List<HistoricTaskModel>();
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    System.Data.DataRow dr = ds.Tables[0].Rows[i];

                    // The description is stored as "full|short". For "Leave request|Leave",
                    // Description is "Leave request" and ShortDescription is "Leave". Text with no
                    // '|' leaves ShortDescription empty, and anything after a second '|' is
                    // ignored.
                    string[] parts = dr["description"].ToString().Split('|');
                    string Description = "";
                    string ShortDescription = "";
                    if (parts.Length > 0)
                    {
                        Description = parts[0];
                    }
                    if (parts.Length > 1)
                    {
                        ShortDescription = parts[1];
                    }
                    // These direct casts expect both times to be non-null. Otherwise the cast
                    // throws and the method returns the empty default.
                    DateTime startTime = (DateTime)dr["startTime"];
                    DateTime endTime = (DateTime)dr["endTime"];
                    string processType = "";
                    // The category comes from the process definition id prefix. "WorkRelation:"
                    // and "InformTask:" map to 已办, "CC:" and "Inform:" map to 通知, and "Notice:"
                    // and "NoticeTask:" map to 提醒.
                    if (dr["processDefinitionId"].ToString().StartsWith("WorkRelation:") || dr["processDefinitionId"].ToString().StartsWith("InformTask:"))
                    {
                        processType = "已办";
                    }
                    else if (dr["processDefinitionId"].ToString().StartsWith("CC:") || dr["processDefinitionId"].ToString().StartsWith("Inform:"))
                    {
                        processType = "通知";
                    }
                    else if (dr["processDefinitionId"].ToString().StartsWith("Notice:") || dr["processDefinitionId"].ToString().StartsWith("NoticeTask:"))
                    {
                        processType = "提醒";
                    }
                    // Rows whose definition id matches none of the prefixes are left out of this
                    // page. They still count toward row numbering, so a page can hold fewer than
                    // rows entries.
                    if (processType != "")
                    {
                        // The three operation lists are parallel: entry i of each describes one
                        // action. Here there is always a single 查看 action opened in the "Main"
                        // target.
                        List<string> OperationName = new List<string>();
                        List<string> OperationUrl = new List<string>();
                        List<string> OperationTarget = new List<string>();
                        OperationName.Add("查看");
                        if (processType == "已办" || processType == "通知")
                        {
                            // Completed and notice-type tasks link to the process instance history
                            // page. Reminders link to the task itself by task id.
                            OperationUrl.Add("ProcessIdByHistoricInfoPEId.aspx?id=" + (string)dr["processInstanceId"]);
                        }
                        else if (processType == "提醒")
                        {
                            OperationUrl.Add("NoticeByTaskId.aspx?taskid=" + (string)dr["id"]);
                        }
                        OperationTarget.Add("Main");
                        ht.Add(new HistoricTaskModel(processType, Description, ShortDescription, startTime, endTime, OperationName, OperationUrl, OperationTarget));
                    }
                }
                JArray aht = JArray.FromObject(ht);
                JObject jo = new JObject();
                int DoneCount = 0;
                // Passing needCount = 0 skips the count query, and total is reported as 0. This
                // suits callers that only need the rows.
                if (needCount != 0)
                {
                    DoneCount = TaskDoneCount(UserCode, "userTask", Subject, StartTime, EndTime);
                }
                jo.Add(new JProperty("total", DoneCount));
                jo.Add(new JProperty("rows", aht));
                ret = JsonHelper.ToJson(jo);
            }
            catch (Exception ex)
            {
            }
            return ret;
        }

        /// <summary>
        /// Doubles every single quote so the value cannot end the surrounding T-SQL string literal
        /// early. For example, O'Brien becomes O''Brien. A null input becomes an empty string.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// 已办任务查询（写入数据库的历史）
        /// </summary>
        public static string TaskDoneQuery_Other(int page, int rows, string UserCode, string Subject)
        {
            // Unlike TaskDoneQuery1, there is no try/catch here, so query failures reach the
            // caller. The default string is always replaced before returning.
            string ret = "{\"total\":0,\"rows\":[]}";
            if (UserCode == null || UserCode == "")
            {
                UserCode = MySession.Get(MySessionKey.UserCode).AsString();
            }
            WhereClip wc = new WhereClip();
            if (Subject != null && Subject != "")
            {
                // Subject is put into the LIKE pattern as given, so any % or _ it contains act as
                // wildcards.
                wc &= dbr.Wr.TwrTask.Subject.Like("%" + Subject + "%");
            }
            // Selects this user's assignments that are done and not deleted. A null IsDone counts
            // as not done (0), and a null IsDeleted counts as deleted (1). Rows with either flag
            // unset are therefore excluded.
            wc &= dbr.Wr.TwrTaskAssignee.UserCode == UserCode & dbr.Wr.TwrTaskAssignee.IsDone.IsNull(0) == 1 & dbr.Wr.TwrTaskAssignee.IsDeleted.IsNull(1) == 0;
            // Returns the columns under the same names the HistoricTaskModel constructor needs.
            // Assignment DoneTime becomes EndTime and task CreateTime becomes StartTime. Task type
            // 待办 is shown as 已办, 消息 as 通知, and any other type as an empty string.
            List<XmlDictionary<string, object>> result = dbo.Select<TwrTaskAssigneeRule>(dbr.Wr.TwrTaskAssignee,
                o => new ColumnClip[] { o.DoneTime.As("EndTime") }
                ).Join<TwrTaskRule>(dbr.Wr.TwrTask, (a, b) => a.TaskId == b.Iid, o =>
                    new ColumnClip[] {
                        dbo.CaseWhen(o.Type == (int)WrMessageType.待办, new ConstColumn("已办"))
            .WhenThen(o.Type == (int)WrMessageType.消息, new ConstColumn("通知"))
            .ElseEnd(new ConstColumn(""))
            .As("Type"),
                        o.Subject.As("Description"), o.Subject.As("ShortDescription"), o.CreateTime.As("StartTime"),
                        new ConstColumn("查看").As("OperationName"), o.Link.As("OperationUrl"), new ConstColumn("main").As("OperationTarget")
                    }
                ).Where(wc)
            .OrderBy(o => o.DoneTime.Desc)
            .Skip((page - 1) * rows)
            .Take(rows)
            .SkipPower()
            .ToDictList();

            // The operation columns may hold comma-separated lists that map position by position.
            // The constant "查看" and "main" give one-element lists, and OperationUrl is split to
            // match.
            List<HistoricTaskModel> ht = new List<HistoricTaskModel>();
            foreach (var rs in result)
            {
                List<string> OperationName = new List<string>(((string)rs["OperationName"]).Split(','));
                List<string> OperationUrl = new List<string>(((string)rs["OperationUrl"]).Split(','));
                List<string> OperationTarget = new List<string>(((string)rs["OperationTarget"]).Split(','));
                ht.Add(new HistoricTaskModel(
                    (string)rs["Type"], (string)rs["Description"], (string)rs["ShortDescription"], (DateTime)rs["StartTime"], (DateTime)rs["EndTime"], OperationName, OperationUrl, OperationTarget
                ));
            }

            // The total reuses the same join and filter without paging. With page=3 and rows=20
            // the page skips 40 rows, and total still reports every matching assignment.
            int total = (int)dbo.Select<TwrTaskAssigneeRule>(dbr.Wr.TwrTaskAssignee,
                o => new ColumnClip[] { }
                ).Join<TwrTaskRule>(dbr.Wr.TwrTask, (a, b) => a.TaskId == b.Iid, o =>
                    new ColumnClip[] { (o as RuleBase).Count().As("Total") }
                ).Where(wc)
                .SkipPower()
                .ToScalar();
            JArray aht = JArray.FromObject(ht);
            JObject jo = new JObject();
            jo.Add(new JProperty("total", total));
            jo.Add(new JProperty("rows", aht));
            ret = JsonHelper.ToJson(jo);
            return ret;
        }
        #endregion

        #region 流程查询
        /// <summary>
        /// Type chooses the process category: ProcessStarted, ProcessInvolved, ProcessRejected,
        /// ProcessWithdrawed, ProcessDraft or ProcessAll. An unrecognised Type, or ProcessAll for a
        /// non-admin, returns total 0 with no rows.
        /// </summary>
        public static string ProcessQuery(int page, int rows, long UserId, string Type, string QueryString)
        {
            string ret = "{\"total\":0,\"rows\":[]}";
            // Any non-positive UserId means "current user", read from the session.
            if (UserId <= 0)
            {
                UserId = MySession.Get(MySessionKey.UserId).AsLong();
            }
            WhereClip wc = new WhereClip();
            if (QueryString != null && QueryString != "")
            {
                // The free-text search is ORed across form data, type, status name and creator
                // name. That whole group is then ANDed with the category condition added in the
                // branch below.
                wc &= dbr.View.VWRInstFull.FormData.Like("%" + QueryString + "%") | dbr.View.VWRInstFull.Type.Like("%" + QueryString + "%") | dbr.View.VWRInstFull.StatusName.Like("%" + QueryString + "%") | dbr.View.VWRInstFull.CreatorName.Like("%" + QueryString + "%");
            }
           try
            {
                List<XmlDictionary<string, object>> result = new List<XmlDictionary<string, object>>();
                int total = 0;
                if (Type == "ProcessStarted")
                {
                    // Started means created by the user with a status from 1 through 5 inclusive.
                    wc &= dbr.View.VWRInstFull.Creator == UserId & dbr.View.VWRInstFull.Status <= 5 & dbr.View.VWRInstFull.Status > 0;
                    result = dbo.Select<VWRInstFullRule>(dbr.View.VWRInstFull
                        , o => ColumnClip.List(o.FormData, o.StartTime, o.ModifiedDate, o.StepStartTime, o.Now, o.Iid
                            , o.Type, o.StatusName.As("Status"), o.CreatorName.As("Creator"), o.StepName, o.Assignees)
                    ).Where(wc)
                    .SkipPower()
                    .OrderBy(dbr.View.VWRInstFull.StartTime.Desc)
                    .Take(rows)
                    .Skip((page - 1) * rows)
                    .ToDictList();
                    total = (int)dbo.Select<VWRInstFullRule>(dbr.View.VWRInstFull
                        , o => o.Iid.CountDistinct()
                    ).Where(wc)
                    .SkipPower()
                    .ToScalar();
                }
                else if (Type == "ProcessInvolved")
                {
                    // Involved means the user appears in VWRAssigneeByNow for the instance. The
                    // join excludes assignee rows that belong to the creator, so a user's own
                    // processes are not listed here.
                    wc &= dbr.View.VWRAssigneeByNow.UserId == UserId & dbr.View.VWRInstFull.Status > 0;
                    result = dbo.Select<VWRInstFullRule>(dbr.View.VWRInstFull
                        , o => ColumnClip.List(o.FormData, o.StartTime, o.ModifiedDate, o.StepStartTime, o.Now, o.Iid
                            , o.Type, o.StatusName.As("Status"), o.CreatorName.As("Creator"), o.StepName, o.Assignees)
                    ).Join<VWRAssigneeByNowRule>(dbr.View.VWRAssigneeByNow, (a, b) => a.Iid == b.InstId & (b.UserId != a.Creator)
                    ).Where(wc)
                    .SkipPower()
                    .OrderBy(dbr.View.VWRInstFull.StartTime.Desc)
                    .Take(rows)
                    .Skip((page - 1) * rows)
                    .ToDictList();
                    // Counting distinct Iid keeps an instance with several matching assignee rows
                    // from being counted more than once.
                    total = (int)dbo.Select<VWRInstFullRule>(dbr.View.VWRInstFull
                        , o => o.Iid.CountDistinct()
                    ).Join<VWRAssigneeByNowRule>(dbr.View.VWRAssigneeByNow, (a, b) => a.Iid == b.InstId & (b.UserId != a.Creator)
                    ).Where(wc)
                    .SkipPower()
                    .ToScalar();
                }
                else if (Type == "ProcessRejected")
                {
                    // Rejected, withdrawn and draft lists use the same query shape as Started.
                    // Only the single status value they match differs.
                    wc &= dbr.View.VWRInstFull.Creator == UserId & dbr.View.VWRInstFull.Status == (int)StatusWithApproval.已驳回;
                    result = dbo.Select<VWRInstFullRule>(dbr.View.VWRInstFull
                        , o => ColumnClip.List(o.FormData, o.StartTime, o.ModifiedDate, o.StepStartTime, o.Now, o.Iid
                            , o.Type, o.StatusName.As("Status"), o.CreatorName.As("Creator"), o.StepName, o.Assignees)
                    ).Where(wc)
                    .SkipPower()
                    .OrderBy(dbr.View.VWRInstFull.StartTime.Desc)
                    .Take(rows)
                    .Skip((page - 1) * rows)
                    .ToDictList();
                    total = (int)dbo.Select<VWRInstFullRule>(dbr.View.VWRInstFull
                        , o => o.Iid.CountDistinct()
                    ).Where(wc)
                    .SkipPower()
                    .ToScalar();
                }
                else if (Type == "ProcessWithdrawed")
                {
                    wc &= dbr.View.VWRInstFull.Creator == UserId & dbr.View.VWRInstFull.Status == (int)StatusWithApproval.已撤回;
                    result = dbo.Select<VWRInstFullRule>(dbr.View.VWRInstFull
                        , o => ColumnClip.List(o.FormData, o.StartTime, o.ModifiedDate, o.StepStartTime, o.Now, o.Iid
                            , o.Type, o.StatusName.As("Status"), o.CreatorName.As("Creator"), o.StepName, o.Assignees)
                    ).Where(wc)
                    .SkipPower()
                    .OrderBy(dbr.View.VWRInstFull.StartTime.Desc)
                    .Take(rows)
                    .Skip((page - 1) * rows)
                    .ToDictList();
                    total = (int)dbo.Select<VWRInstFullRule>(dbr.View.VWRInstFull
                        , o => o.Iid.CountDistinct()
                    ).Where(wc)
                    .SkipPower()
                    .ToScalar();
                }
                else if (Type == "ProcessDraft")
                {
                    wc &= dbr.View.VWRInstFull.Creator == UserId & dbr.View.VWRInstFull.Status == (int)StatusWithApproval.未发起;
                    result = dbo.Select<VWRInstFullRule>(dbr.View.VWRInstFull
                        , o => ColumnClip.List(o.FormData, o.StartTime, o.ModifiedDate, o.StepStartTime, o.Now, o.Iid
                            , o.Type, o.StatusName.As("Status"), o.CreatorName.As("Creator"), o.StepName, o.Assignees)
                    ).Where(wc)
                    .SkipPower()
                    .OrderBy(dbr.View.VWRInstFull.StartTime.Desc)
                    .Take(rows)
                    .Skip((page - 1) * rows)
                    .ToDictList();
                    total = (int)dbo.Select<VWRInstFullRule>(dbr.View.VWRInstFull
                        , o => o.Iid.CountDistinct()
                    ).Where(wc)
                    .SkipPower()
                    .ToScalar();
                }
                else if (Type == "ProcessAll")
                {
                    // ProcessAll is shown only to system administrators and pages in two steps. It
                    // first pages instance ids from VWRInst newest-created first, then loads the
                    // full rows for just those ids.
                    if (MySession.IsSysAdmin())
                    {
                        WhereClip wc2 = new WhereClip();
                        // This filter requires a positive status and matches the search text only
                        // against FormData. The other search columns are not used in this branch.
                        wc2 &= dbr.View.VWRInst.Status > 0;
                        if (QueryString != null && QueryString != "")
                        {
                            wc2 &= dbr.View.VWRInst.FormData.Like("%" + QueryString + "%");
                        }
                        List<long> ll = null;
                        ll = dbo.Select<VWRInstRule>(dbr.View.VWRInst
                            , o => ColumnClip.List(o.Iid)
                        ).Where(wc2).SkipPower().OrderBy(dbr.View.VWRInst.CreatedDate.Desc).Take(rows).Skip((page - 1) * rows).ToEntityList<long>();

                        // The second query has no Skip or Take, because the id list already limits
                        // it to one page. It re-sorts those rows by StartTime.
                        result = dbo.Select<VWRInstFullRule>(dbr.View.VWRInstFull
                            , o => ColumnClip.List(o.FormData, o.StartTime, o.ModifiedDate, o.StepStartTime, o.Now, o.Iid
                                , o.Type, o.StatusName.As("Status"), o.CreatorName.As("Creator"), o.StepName, o.Assignees)
                        ).Where(dbr.View.VWRInstFull.Iid.In(ll.ToArray())
                        ).SkipPower().OrderBy(dbr.View.VWRInstFull.StartTime.Desc).ToDictList();

                        // The total uses wc, which holds only the free-text condition in this
                        // branch. It therefore counts every matching instance in VWRInstFull,
                        // whatever its status.
                        total = (int)dbo.Select<VWRInstFullRule>(dbr.View.VWRInstFull
                            , o => o.Iid.CountDistinct()
                        ).Where(wc)
                        .SkipPower()
                        .ToScalar();
                    }
                }
                // Result rows are serialised as-is, keeping the aliased names such as Status and
                // Creator.
                JArray apr = JArray.FromObject(result);
                JObject jo = new JObject();
                jo.Add(new JProperty("total", total));
                jo.Add(new JProperty("rows", apr));
                ret = JsonHelper.ToJson(jo);
            }
            catch (Exception ex)
            {
            }
            return ret;
        }
        #endregion

        #region 统计数量
        /// <summary>
        /// 统计数量
        /// </summary>
        public static string Count()
        {
        
                // Returns menu entries, each a Title that embeds a count and a Url carrying the
                // BType used by ProcessQuery. The session user code is passed as is, with no
                // company suffix.
                string ret = "{\"total\":0,\"rows\":[]}";
                string SUserCode = MySession.Get(MySessionKey.UserCode).AsString();

                try
                {
                    JArray ja = new JArray();
                    int TodoCount = 0;
                    // The to-do and done figures each add an engine-side count and a database-side
                    // count through the out-parameter overloads. For example, 4 engine to-dos plus
                    // 2 stored ones show as 待办任务(6).
                    TaskToDoCount(SUserCode, out TodoCount);
                    int other = 0;
                    TaskToDoCount_Other(SUserCode, out other);
                    JObject jTodo = new JObject();
                    jTodo.Add(new JProperty("Title", "待办任务(" + (TodoCount + other).ToString() + ")"));
                    jTodo.Add(new JProperty("Url", "/portal/oa/process/processcenter.aspx?BType=TaskToDo"));
                    ja.Add(jTodo);
                    int DoneCount = 0;
                    TaskDoneCount(SUserCode, out DoneCount);
                    int other2 = 0;
                    TaskDoneCount_Other(SUserCode, out other2);
                    JObject jDone = new JObject();
                    jDone.Add(new JProperty("Title", "已办任务(" + (DoneCount + other2).ToString() + ")"));
                    jDone.Add(new JProperty("Url", "/portal/oa/process/processcenter.aspx?BType=TaskDone"));
                    ja.Add(jDone);
                    // ProcessCount is expected to return keys Uncompleted, Started, Rejected,
                    // Withdrawed and Draft. The Started title shows "uncompleted/started", so 3
                    // unfinished out of 10 started reads 发起流程(3/10).
                    XmlDictionary<string, object> xd = ProcessCount(SUserCode, "ProcessCreated");
                    JObject jStarted;
                    // When ProcessCount returns null, all four process entries below are left out
                    // together. Only the two task entries remain, plus the admin entry if it
                    // applies.
                    if (xd != null)
                    {
                        jStarted = new JObject();
                        jStarted.Add(new JProperty("Title", "发起流程(" + xd["Uncompleted"].ToString() + "/" + xd["Started"].ToString() + ")"));
                        jStarted.Add(new JProperty("Url", "/portal/oa/process/processcenter.aspx?BType=ProcessStarted"));
                        ja.Add(jStarted);
                    }
                    if (xd != null)
                    {
                        JObject jRejected = new JObject();
                        jRejected.Add(new JProperty("Title", "驳回流程(" + xd["Rejected"].ToString() + ")"));
                        jRejected.Add(new JProperty("Url", "/portal/oa/process/processcenter.aspx?BType=ProcessRejected"));
                        ja.Add(jRejected);
                    }
                    if (xd != null)
                    {
                        JObject jWithdrawed = new JObject();
                        jWithdrawed.Add(new JProperty("Title", "撤回流程(" + xd["Withdrawed"].ToString() + ")"));
                        jWithdrawed.Add(new JProperty("Url", "/portal/oa/process/processcenter.aspx?BType=ProcessWithdrawed"));
                        ja.Add(jWithdrawed);
                    }
                    if (xd != null)
                    {
                        JObject jDraft = new JObject();
                        jDraft.Add(new JProperty("Title", "未发起流程(" + xd["Draft"].ToString() + ")"));
                        jDraft.Add(new JProperty("Url", "/portal/oa/process/processcenter.aspx?BType=ProcessDraft"));
                        ja.Add(jDraft);
                    }
                    if (MySession.IsSysAdmin())
                    {
                        // Administrators get a further entry built from ProcessCount's
                        // "ProcessAll" result under the key Total. This entry is added without a
                        // null check.
                        xd = ProcessCount(SUserCode, "ProcessAll");
                        JObject jAll = new JObject();
                        jAll.Add(new JProperty("Title", "所有流程(" + xd["Total"].ToString() + ")"));
                        jAll.Add(new JProperty("Url", "/portal/oa/process/processcenter.aspx?BType=ProcessAll"));
                        ja.Add(jAll);
                    }
                    JObject jo = new JObject();
                    // total is the number of menu entries: 6 for a normal user with process
                    // counts, 7 for an administrator, or 2 when ProcessCount returned null.
                    jo.Add(new JProperty("total", ja.Count));
                    jo.Add(new JProperty("rows", ja));
                    ret = JsonHelper.ToJson(jo);
                }
                catch (Exception ex)
                {
                 }
                return ret;
         }

        #endregion
    }
}
