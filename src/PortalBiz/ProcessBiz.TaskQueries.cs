using Activiti.RESTSevice.Identity;
using Newtonsoft.Json.Linq;
using System.Configuration;
using Portal.Areas.OA.Models;
using System.Collections.Generic;
using Newtonsoft.Json;
using System;
using System.Data;
using Activiti.RESTSevice.History;

using MyOql;
using MyCon;
using MyEnt;
using System.Linq;
using MyCmn;
using MyEnt.WrGroup;
using MyEnt.Enums.Wr;


using SQL.DBOperator;

namespace PortalBiz
{
    public partial class ProcessBiz
    {
        /// <summary>
        /// Returns one page of the user's open Activiti tasks as grid JSON, fetched through the
        /// REST runtime API and converted into TaskModel rows. Type narrows the result to "Task",
        /// "Inform", "InformTask" or "Notice"; "All" or any other value keeps every recognised
        /// kind. The returned total comes from TaskToDoCount only when needCount is nonzero and is
        /// 0 otherwise.
        /// </summary>
        public static string TaskToDoQuery(int page, int rows, string UserCode, string Subject="", string Type="All", int needCount=0)
        {
            // Default result, returned unchanged when login fails or any exception is thrown
            // inside the try block, so callers always get parseable JSON with an empty row list.
            string resultJson = "{\"total\":0,\"rows\":[]}";

            // Both a null and an empty UserCode fall back to the code held in the session.
            if (UserCode == null || UserCode == "")
            {
                UserCode = ValueProc.AsString(MySession.Get(MySessionKey.UserCode));
            }
            string OrgCode = ValueProc.AsString(MySession.Get(MySessionKey.OrgCode));
            // Users outside organisation "FC" are known to Activiti as "user@org", so for example
            // user "u1" in org "X" becomes "u1@X". This qualified code is used both to log in and
            // as the assignee filter.
            if (OrgCode != "FC")
            {
                UserCode = UserCode + "@"+ OrgCode;
            }

            try
            {
                // The assignee code doubles as the Activiti login name; every user shares the
                // configured default password.
                string Url = ConfigurationManager.AppSettings["ActivitiUrl"];
                string User = UserCode;
                string Password = ConfigurationManager.AppSettings["ActivitiDefaultPassword"];

                // When login returns false the method skips the query entirely and returns the
                // empty default JSON.
                if (Identity.Login(Url, User, Password))
                {


                    List<TaskModel> Datas = new List<TaskModel>();

                    string description = "";

                    // Maps Type to a LIKE pattern that is passed both to the REST query and to
                    // TaskToDoCount. "All" or an unrecognised Type leaves it empty.
                    if (Type == "Task")
                    {
                        description = "[WN]%[nk]";
                    }
                    else if (Type == "Inform")
                    {
                        description = "[CI]%[Cm]";
                    }
                    else if (Type == "InformTask")
                    {
                        description = "InformTask";
                    }
                    else if (Type == "Notice")
                    {
                        description = "Notice";
                    }

                    // Converts the 1-based page into a zero-based start offset: page 3 with rows
                    // 10 gives start 20 and size 10. Subject is wrapped in % wildcards, so an
                    // empty Subject matches every description. Results are sorted by createTime,
                    // newest first.
                    Activiti.RESTSevice.Runtime.Runtime.GetTasksResponse Response = Activiti.RESTSevice.Runtime.Runtime.QueryTasksByAssigneeAndDescription
                        (Url, User, Password, UserCode, "userTask", "%" + Subject + "%", description
                       , "createTime", (page - 1) * rows, rows, "desc");

                    // Each createTime is cut at the first "." and its "T" replaced by a space,
                    // turning an ISO timestamp into a form DateTime.Parse accepts; the fractional
                    // seconds and time-zone offset are discarded. A value without "." makes
                    // Substring throw, which ends the whole call with the default JSON.
                    for (int i = 0; i < Response.data.Count; i++)
                    {
                        //格式化时间
                        //2017-10-11T10:03:44.742+08:00
                        Response.data[i].createTime = Response.data[i].createTime.Substring(0, Response.data[i].createTime.IndexOf(".")).Replace("T", " ");

                        // Chooses a branch by process-definition prefix, and the first match wins.
                        // A task whose prefix matches no branch, or whose branch is excluded by
                        // Type, is dropped, so a page can hold fewer than rows items.
                        if ((Type == "All" || Type == "Task") &&
                            (Response.data[i].processDefinitionId.StartsWith("WorkRelation:") || Response.data[i].processDefinitionId.StartsWith("NoticeTask:")))
                        {

                            List<string> menuText = new List<string>();
                            List<string> menuUrl = new List<string>();
                            List<string> menuTarget = new List<string>();
                            menuText.Add("去办理");

                            // WorkRelation tasks open by process instance id, while NoticeTask
                            // tasks open by task id.
                            if (Response.data[i].processDefinitionId.StartsWith("WorkRelation:"))
                            {
                                menuUrl.Add("ProcessByPEId.aspx?id=" + Response.data[i].processInstanceId);
                            }
                            else if (Response.data[i].processDefinitionId.StartsWith("NoticeTask:"))
                            {
                                menuUrl.Add("NoticeByTaskId.aspx?taskId=" + Response.data[i].id);
                            }
                            

                            menuTarget.Add("Main");
                            // Descriptions are stored as "long|short": "Report|Rpt" yields
                            // "Report" and "Rpt", and text without '|' yields an empty short
                            // description. Split always returns at least one element, so the first
                            // check only matters for form.
                            string[] ss = Response.data[i].description.Split('|');
                            string tempDescription = "";
                            string tempShortDescription = "";

                            if (ss.Length > 0)
                            {
                                tempDescription = ss[0];
                            }
                            if (ss.Length > 1)
                            {
                                tempShortDescription = ss[1];
                            }

                            // Each TaskModel holds a label, the two description parts, the parsed
                            // creation time and three parallel menu lists whose entries line up by
                            // index.
                            Datas.Add(new TaskModel
                                (
                                    "待办",
                                    tempDescription,
                                    tempShortDescription,
                                    DateTime.Parse(Response.data[i].createTime),
                                    menuText,
                                    menuUrl,
                                    menuTarget
                                )
                            );

                        }
                        else if ((Type == "All" || Type == "Inform") &&
                            (Response.data[i].processDefinitionId.StartsWith("CC:") || Response.data[i].processDefinitionId.StartsWith("Inform:")))
                        {
                            // "Inform:" requires the colon directly after "Inform", so an id such
                            // as "InformTask:1:5" does not match here and falls through to the
                            // InformTask branch below.
                            List<string> menuText = new List<string>();
                            List<string> menuUrl = new List<string>();
                            List<string> menuTarget = new List<string>();

                            string[] ss = Response.data[i].description.Split('|');
                            string tempDescription = "";
                            string tempShortDescription = "";

                            if (ss.Length > 0)
                            {
                                tempDescription = ss[0];
                            }
                            if (ss.Length > 1)
                            {
                                tempShortDescription = ss[1];
                            }
                            // Copy-style tasks link to the info page with both the process
                            // instance id and the task id.
                            menuText.Add("查看");
                            menuUrl.Add("ProcessByInfoPEId.aspx?id=" + Response.data[i].processInstanceId + "&taskId=" + Response.data[i].id);
                            menuTarget.Add("main");


                            Datas.Add(new TaskModel
                                (
                                    "通知",
                                    tempDescription,
                                    tempShortDescription,
                                    DateTime.Parse(Response.data[i].createTime),
                                    menuText,
                                    menuUrl,
                                    menuTarget
                                )
                            );
                        }
                        
                        //打开InformTask通知流程的
                        else if ((Type == "All" || Type== "InformTask" )&&
                            (Response.data[i].processDefinitionId.StartsWith("InformTask:")))
                        {
                            // InformTask items are labelled as to-do rather than notification,
                            // although their link opens a view page.
                            List<string> menuText = new List<string>();
                            List<string> menuUrl = new List<string>();
                            List<string> menuTarget = new List<string>();

                            string[] ss = Response.data[i].description.Split('|');
                            string tempDescription = "";
                            string tempShortDescription = "";

                            if (ss.Length > 0)
                            {
                                tempDescription = ss[0];
                            }
                            if (ss.Length > 1)
                            {
                                tempShortDescription = ss[1];
                            }
                            
                            menuText.Add("查看");
                            menuUrl.Add("ProcessByInfoTaskPEId.aspx?id=" + Response.data[i].processInstanceId + "&taskId=" + Response.data[i].id);
                            menuTarget.Add("main");
                            

                            Datas.Add(new TaskModel
                                (
                                    "待办",
                                    tempDescription,
                                    tempShortDescription,
                                    DateTime.Parse(Response.data[i].createTime),
                                    menuText,
                                    menuUrl,
                                    menuTarget
                                )
                            );
                        }
                        else if ((Type == "All" || Type == "Notice") && Response.data[i].processDefinitionId.StartsWith("Notice:"))
                        {
                            // Only the exact "Notice:" prefix reaches this branch; "NoticeTask:"
                            // ids were already taken by the first branch when Type allows it.
                            List<string> menuText = new List<string>();
                            List<string> menuUrl = new List<string>();
                            List<string> menuTarget = new List<string>();

                            string[] ss = Response.data[i].description.Split('|');
                            string tempDescription = "";
                            string tempShortDescription = "";

                            if (ss.Length > 0)
                            {
                                tempDescription = ss[0];
                            }
                            if (ss.Length > 1)
                            {
                                tempShortDescription = ss[1];
                            }

                            menuText.Add("查看");
                            menuUrl.Add("NoticeByTaskId.aspx?taskId=" + Response.data[i].id);
                            menuTarget.Add("main");


                            Datas.Add(new TaskModel
                                (
                                    "通知",
                                    tempDescription,
                                    tempShortDescription,
                                    DateTime.Parse(Response.data[i].createTime),
                                    menuText,
                                    menuUrl,
                                    menuTarget
                                )
                            );
                        }
                    }

                    // The rows are serialized from the TaskModel list, while total is computed
                    // separately, so it does not depend on how many rows survived the prefix
                    // filtering.
                    JArray jsonData = JArray.FromObject(Datas);
                    JObject permisJson = new JObject();
                    int count = 0;
                    // TaskToDoCount receives the same qualified UserCode, Subject and description
                    // pattern, but empty start and end times, because this method does not filter
                    // by date.
                    if (needCount != 0)
                    {
                        count = TaskToDoCount(UserCode, "userTask", Subject, description, "", "");
                    }
                    permisJson.Add(new JProperty("total", count));
                    permisJson.Add(new JProperty("rows", jsonData));

                    resultJson = JsonHelper.ToJson(permisJson);
                }
            }
            catch (Exception e)
            {

            }

            return resultJson;
        }
        /// <summary>
        /// Variant of TaskToDoQuery that bypasses the REST API and reads ACT_RU_TASK directly with
        /// hand-built SQL, adding optional StartTime and EndTime bounds on creation time. The
        /// output format and the Type branches are the same, except that Type also becomes a SQL
        /// filter on the process-definition id.
        /// </summary>
        public static string TaskToDoQuery1(int page, int rows, string UserCode, string Subject = "", string Type = "All", int needCount = 0, string StartTime="", string EndTime = "")
        {
            string resultJson = "{\"total\":0,\"rows\":[]}";

            if (UserCode == null || UserCode == "")
            {
                UserCode = ValueProc.AsString(MySession.Get(MySessionKey.UserCode));
            }
            string OrgCode = ValueProc.AsString(MySession.Get(MySessionKey.OrgCode));
            if (OrgCode != "FC")
            {
                UserCode = UserCode + "@" + OrgCode;
            }

            try
            {
                // The Activiti database connection is derived from the "rt" connection string by
                // replacing "RuntimeC" with "Activiti".
                string link = ValueProc.AsString(ConfigurationManager.ConnectionStrings["rt"]).Replace("RuntimeC","Activiti");

                DbHelperSQL db = new DbHelperSQL(link);


                // The inner query numbers the user's "userTask" rows by creation time, newest
                // first, as column n, which the outer query uses for paging. UserCode is embedded
                // as a quoted literal after its single quotes are doubled.
                string sqlWhere = @"
  select
   ID_, PROC_DEF_ID_, PROC_INST_ID_, DESCRIPTION_, CREATE_TIME_, ROW_NUMBER( )     
  	OVER( order by CREATE_TIME_ desc ) as n
  from ACT_RU_TASK 
  where NAME_='userTask' and ASSIGNEE_='"+EscapeSqlText(UserCode)+"' ";
                // The subject filter is a substring match on DESCRIPTION_. Any % or _ characters
                // in Subject still act as LIKE wildcards.
                if (Subject != null && Subject != "")
                {
                    sqlWhere += " and DESCRIPTION_ like '%"+EscapeSqlText(Subject)+"%'";
                }

                string description = "";

                // The same Type-to-pattern mapping as TaskToDoQuery; here it filters PROC_DEF_ID_
                // in SQL, and it is also passed to TaskToDoCount.
                if (Type == "Task")
                {
                    description = "[WN]%[nk]";
                }
                else if (Type == "Inform")
                {
                    description = "[CI]%[Cm]";
                }
                else if (Type == "InformTask")
                {
                    description = "InformTask";
                }
                else if (Type == "Notice")
                {
                    description = "Notice";
                }

                if (description != null && description != "")
                {
                    // With ":%" appended, "[WN]%[nk]:%" matches ids that start with W or N and
                    // have an "n" or "k" before a colon, such as "WorkRelation:..." and
                    // "NoticeTask:...". Likewise "[CI]%[Cm]:%" matches "CC:..." and "Inform:...".
                    // The pattern comes only from the constants above, so it is appended without
                    // escaping.
                    sqlWhere += " and PROC_DEF_ID_ like '" + description + ":%'";
                }

                if (StartTime != null && StartTime.Length>0)
                {
                    // StartTime is compared as text that SQL Server converts to the column's
                    // datetime type; the bound is inclusive.
                    sqlWhere += " and CREATE_TIME_ >= '"+EscapeSqlText(StartTime)+"'";
                }
                if (EndTime != null && EndTime.Length > 0)
                {
                    // One day is added to EndTime, so a date-only value D includes tasks up to and
                    // including midnight at the start of the following day, which covers all of D.
                    sqlWhere += " and CREATE_TIME_ <= dateadd(day, 1,'" + EscapeSqlText(EndTime) + "')";
                }

                // The outer query keeps rows with n in (rows*(page-1), rows*page]; for example
                // page 2 with rows 10 keeps n from 11 to 20. Columns are aliased to the REST field
                // names used by the mapping code below.
                sqlWhere = @"
select ID_ as id, PROC_DEF_ID_ as processDefinitionId, PROC_INST_ID_ as processInstanceId
    , DESCRIPTION_ as description, CREATE_TIME_ as createTime
from(" + sqlWhere + ") t\r\nwhere n>" + rows.ToString()+ "*("+page.ToString()+"-1) and n<=" + rows.ToString() + "*" + page.ToString() + "\r\norder by CREATE_TIME_ desc;";



                // Any SQL or connection error here is caught below and yields the empty default
                // JSON.
                DataSet ds = db.Query(sqlWhere);

                List<TaskModel> Datas = new List<TaskModel>();

                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    DataRow row = ds.Tables[0].Rows[i];

                    // The description is split before branching because every branch needs it. A
                    // NULL DESCRIPTION_ becomes DBNull, whose ToString is empty, so it gives two
                    // empty parts instead of an exception.
                    string[] ss = row["description"].ToString().Split('|');
                    string tempDescription = "";
                    string tempShortDescription = "";

                    if (ss.Length > 0)
                    {
                        tempDescription = ss[0];
                    }
                    if (ss.Length > 1)
                    {
                        tempShortDescription = ss[1];
                    }


                    // Same prefix dispatch as TaskToDoQuery. Rows whose prefix matches no branch
                    // allowed by Type are skipped, so a page can return fewer than rows items.
                    if ((Type == "All" || Type == "Task") &&
                        (row["processDefinitionId"].ToString().StartsWith("WorkRelation:") || row["processDefinitionId"].ToString().StartsWith("NoticeTask:")))
                    {

                        List<string> menuText = new List<string>();
                        List<string> menuUrl = new List<string>();
                        List<string> menuTarget = new List<string>();
                        menuText.Add("去办理");

                        if (row["processDefinitionId"].ToString().StartsWith("WorkRelation:"))
                        {
                            menuUrl.Add("ProcessByPEId.aspx?id=" + row["processInstanceId"]);
                        }
                        else if (row["processDefinitionId"].ToString().StartsWith("NoticeTask:"))
                        {
                            menuUrl.Add("NoticeByTaskId.aspx?taskId=" + row["id"]);
                        }
                        

                        menuTarget.Add("Main");
                        

                        // createTime is cast directly from the data row, so no string trimming is
                        // needed; a NULL value would make the cast throw and end the call with the
                        // default JSON.
                        Datas.Add(new TaskModel
                            (
                                "待办",
                                tempDescription,
                                tempShortDescription,
                                (DateTime)row["createTime"],
                                menuText,
                                menuUrl,
                                menuTarget
                            )
                        );

                    }
                    else if ((Type == "All" || Type == "Inform") &&
                        (row["processDefinitionId"].ToString().StartsWith("CC:") || row["processDefinitionId"].ToString().StartsWith("Inform:")))
                    {
                        List<string> menuText = new List<string>();
                        List<string> menuUrl = new List<string>();
                        List<string> menuTarget = new List<string>();
                        
                        
                        menuText.Add("查看");
                        menuUrl.Add("ProcessByInfoPEId.aspx?id=" + row["processInstanceId"].ToString() + "&taskId=" + row["id"].ToString());
                        menuTarget.Add("main");
                        

                        Datas.Add(new TaskModel
                            (
                                "通知",
                                tempDescription,
                                tempShortDescription,
                                (DateTime)row["createTime"],
                                menuText,
                                menuUrl,
                                menuTarget
                            )
                        );
                    }
                        //打开InformTask通知流程的
                        else if ((Type == "All" || Type == "InformTask") &&
                        (row["processDefinitionId"].ToString().StartsWith("InformTask:")))
                    {
                        List<string> menuText = new List<string>();
                        List<string> menuUrl = new List<string>();
                        List<string> menuTarget = new List<string>();


                        menuText.Add("查看");
                        menuUrl.Add("ProcessByInfoTaskPEId.aspx?id=" + row["processInstanceId"].ToString() + "&taskId=" + row["id"].ToString());
                        menuTarget.Add("main");


                        Datas.Add(new TaskModel
                            (
                                "待办",
                                tempDescription,
                                tempShortDescription,
                                (DateTime)row["createTime"],
                                menuText,
                                menuUrl,
                                menuTarget
                            )
                        );
                    }
                    
                    
                    else if ((Type == "All" || Type == "Notice") && row["processDefinitionId"].ToString().StartsWith("Notice:"))
                    {
                        List<string> menuText = new List<string>();
                        List<string> menuUrl = new List<string>();
                        List<string> menuTarget = new List<string>();


                        menuText.Add("查看");
                        menuUrl.Add("NoticeByTaskId.aspx?taskId=" + row["id"].ToString());
                        menuTarget.Add("main");


                        Datas.Add(new TaskModel
                            (
                                "通知",
                                tempDescription,
                                tempShortDescription,
                                (DateTime)row["createTime"],
                                menuText,
                                menuUrl,
                                menuTarget
                            )
                        );
                    }
                }

                JArray jsonData = JArray.FromObject(Datas);
                JObject permisJson = new JObject();
                int count = 0;
                if (needCount != 0)
                {
                    // Unlike TaskToDoQuery, the count receives StartTime and EndTime so that it
                    // can reflect the date bounds.
                    count = TaskToDoCount(UserCode, "userTask", Subject, description, StartTime, EndTime);
                }
                permisJson.Add(new JProperty("total", count));
                permisJson.Add(new JProperty("rows", jsonData));

                resultJson = JsonHelper.ToJson(permisJson);
                
            }
            catch (Exception e)
            {

            }

            return resultJson;
        }
        /// <summary>
        /// Doubles single quotes so a value can sit inside a T-SQL string literal: "O'Neil" becomes
        /// "O''Neil". Null becomes the empty string.
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }
        /// <summary>
        /// Lists pending items from the local Wr task tables rather than Activiti, using MyOql to
        /// join each assignee row to its task. Labels and menu text are computed in SQL from the
        /// task's message type, and the task's stored link becomes the menu URL. The method has no
        /// try block, so database errors reach the caller. The page and rows parameters are not
        /// applied to the query.
        /// </summary>
        public static string TaskToDoQuery_Other(int page, int rows, String UserCode, string Subject="")
        {
            // UserCode is held in an anonymous object, and the session fallback below replaces it
            // with one of the same shape.
            var dictionary = new { UserCode };

            String resultJson = "{\"total\":0,\"rows\":[]}";
            if (String.IsNullOrEmpty(dictionary.UserCode))
            {
                dictionary = new { UserCode = ValueProc.AsString(MySession.Get(MySessionKey.UserCode)) };
            }

            WhereClip where = new WhereClip();
            // The subject filter is added only for a non-empty Subject; an empty WhereClip adds no
            // condition.
            if (Subject != "") {
                where &= dbr.Wr.TwrTask.Subject.Like("%" + Subject + "%");
            }
            // Selects no assignee columns and projects display fields from the task. Type 待办 maps
            // to the to-do label with the "去办理" action, type 消息 maps to the notification label
            // with the "查看" action, and any other type gets empty strings. The list filter also
            // excludes done and deleted assignments.
            List<XmlDictionary<string, object>> list = dbo.SkipPower(dbo.Select<TwrTaskAssigneeRule>(
                dbr.Wr.TwrTaskAssignee, o => new ColumnClip[] { })
                .Join<TwrTaskRule>(dbr.Wr.TwrTask, (a, b) => a.TaskId == b.Iid, o => new ColumnClip[] {
                    dbo.CaseWhen(o.Type==(int)WrMessageType.待办,new ConstColumn("待办")).WhenThen(o.Type==(int)WrMessageType.消息,new ConstColumn("通知")).ElseEnd(new ConstColumn("")).As("Type"),
                    o.Subject.As("Description"),
                    o.Subject.As("ShortDescription"),
                    o.CreateTime.As("CreatedTime"),
                    dbo.CaseWhen(o.Type==(int)WrMessageType.待办,new ConstColumn("去办理")).WhenThen(o.Type==(int)WrMessageType.消息,new ConstColumn("查看")).ElseEnd(new ConstColumn("")).As("OperationName"),
                    o.Link.As("OperationUrl"),
                    new ConstColumn("main").As("OperationTarget")
                })
                .Where(where
                & dbr.Wr.TwrTaskAssignee.UserCode == dictionary.UserCode
                & dbr.Wr.TwrTaskAssignee.IsDone.IsNull(1) == 0
                & dbr.Wr.TwrTaskAssignee.IsDeleted.IsNull(1) == 0)).ToDictList();

            List<TaskModel> Datas = new List<TaskModel>();

            foreach (XmlDictionary<string, object> item in list)
            {
                // The operation name, URL and target columns are split on ',' into parallel menu
                // lists. The constant target "main" always yields a single entry, while a stored
                // link containing commas yields several URLs.
                List<String> menuText = new List<String>(((string)item["OperationName"]).Split(','));
                List<String> menuUrl = new List<String>(((string)item["OperationUrl"]).Split(','));
                List<String> menuTarget = new List<String>(((string)item["OperationTarget"]).Split(','));

                Datas.Add(new TaskModel
                    (
                    (string)item["Type"],
                    (string)item["Description"],
                    (string)item["ShortDescription"],
                    (DateTime)item["CreatedTime"],
                    menuText,
                    menuUrl,
                    menuTarget
                    )
                );
            }

            // The total is a separate COUNT over the same join, filtered by user, done and deleted
            // flags but not by Subject. It is cast to int from the scalar result.
            int total = (int)dbo.SkipPower(dbo.Select<TwrTaskAssigneeRule>(
                dbr.Wr.TwrTaskAssignee, o => new ColumnClip[] { })
                .Join<TwrTaskRule>(dbr.Wr.TwrTask, (a, b) => a.TaskId == b.Iid, o => new ColumnClip[] {
                    o.Count().As("Total")
                })
                .Where(o =>
                    o.UserCode == dictionary.UserCode
                    && o.IsDone.IsNull(0) == 0
                    && o.IsDeleted.IsNull(0) == 0
                )).ToScalar();

            JArray jsonData = JArray.FromObject(Datas);
            JObject permisJson = new JObject();
            permisJson.Add(new JProperty("total", total));
            permisJson.Add(new JProperty("rows", jsonData));

            resultJson = JsonHelper.ToJson(permisJson);

            return resultJson;
        }
        /// <summary>
        /// Builds a combined first page: it takes up to rows items from both TaskToDoQuery, with
        /// page 1 and Type "All", and TaskToDoQuery_Other, merges them by creation time and keeps
        /// the first rows. Exceptions from TaskToDoQuery_Other propagate because that method does
        /// not catch them.
        /// </summary>
        public static string TaskToDoQuery_Mix(int rows, string UserCode)
        {
            String resultJson = "{\"total\":0,\"rows\":[]}";

            List<TaskModel> mainlist = new List<TaskModel>();
            // The result of TaskToDoQuery is always valid JSON with a "rows" array, even after a
            // failure, so the parsing below does not depend on that call succeeding.
            String tranlistjson = TaskToDoQuery(1, rows, UserCode);
            JObject joresult = JObject.Parse(tranlistjson);
            // Walks the rows array through sibling tokens and deserializes each object back into a
            // TaskModel. An empty array makes First null, so the loop does not run.
            JToken tranitem = joresult["rows"].First;
            while (tranitem != null)
            {
                TaskModel model = ((JObject)tranitem).ToObject<TaskModel>();
                mainlist.Add(model);
                tranitem = tranitem.Next;
            }

            List<TaskModel> otherlist = new List<TaskModel>();
            String otherlistjson = TaskToDoQuery_Other(1, rows, UserCode);
            JObject joresult2 = JObject.Parse(otherlistjson);
            JToken otheritem = joresult2["rows"].First;
            while (otheritem != null)
            {
                TaskModel model = ((JObject)otheritem).ToObject<TaskModel>();
                otherlist.Add(model);
                otheritem = otheritem.Next;
            }

            // Sorts the merged list with the created-time comparer and then reverses it, so the
            // order is the reverse of the comparer's. Take then keeps at most rows items: with
            // rows 10 and 7 plus 8 candidates, 10 remain.
            List<TaskModel> Datas = mainlist.Concat(otherlist).ToList();
            Datas.Sort(new SortTaskModelCamparer(TaskModelSortKind.CreatedTime));
            Datas.Reverse();
            Datas = Datas.Take(rows).ToList();


            JObject permisJson = new JObject();
            // The total reported is the requested rows value, whatever the number of items
            // actually returned.
            permisJson.Add(new JProperty("total", rows));
            permisJson.Add(new JProperty("rows", JArray.FromObject(Datas)));

            resultJson = JsonHelper.ToJson(permisJson);
            
            return resultJson;
        }
        //历史待办任务列表
        public static string TaskDoneQuery(int page, int rows, string UserCode, string Subject, string StartTime="", string EndTime="")
        {
            // Returns one page of the user's completed Activiti tasks as grid JSON of
            // HistoricTaskModel rows, ordered by end time, newest first, and optionally bounded by
            // StartTime and EndTime. Any exception, or a failed login, leaves the empty default
            // JSON.
            string resultJson = "{\"total\":0,\"rows\":[]}";

            if (UserCode == null || UserCode == "")
            {
                UserCode = ValueProc.AsString(MySession.Get(MySessionKey.UserCode));
            }
            // The same organisation suffix rule as the pending queries, so "u1" in org "X" is
            // queried as "u1@X".
            string OrgCode = ValueProc.AsString(MySession.Get(MySessionKey.OrgCode));
            if (OrgCode != "FC")
            {
                UserCode = UserCode + "@" + OrgCode;
            }

            try
            {
                string Url = ConfigurationManager.AppSettings["ActivitiUrl"];
                string User = UserCode;
                string Password = ConfigurationManager.AppSettings["ActivitiDefaultPassword"];

                // As in TaskToDoQuery, the assignee logs in with the shared default password; a
                // false result returns the default JSON.
                if (Identity.Login(Url, User, Password))
                {


                    List<HistoricTaskModel> Datas = new List<HistoricTaskModel>();

                    // The history query asks for tasks with delete reason "completed" and name
                    // "UserTask", sorted by endTime descending from offset (page-1)*rows; page 2
                    // with rows 20 starts at 20. Subject, StartTime and EndTime are passed through
                    // unchanged.
                    History.GetHistoryTasksResponse HisTasksResponse = History.GetHistoryTasksByAssigneeAndDeleteReasonAndTaskNameAndDescription
                        (Url, User, Password, UserCode, 
                        "completed", "UserTask", Subject
                        , "endTime", (page - 1) * rows, rows, "desc",StartTime,EndTime);

                    // Both start and end times are trimmed at the first "." and their "T" replaced
                    // by a space before parsing. A value without "." throws, and the exception
                    // ends the call with the default JSON.
                    for (int i = 0; i < HisTasksResponse.data.Count; i++)
                    {
                        //格式化时间
                        HisTasksResponse.data[i].startTime = HisTasksResponse.data[i].startTime.Substring(0, HisTasksResponse.data[i].startTime.IndexOf("."))
                            .Replace("T", " ");

                        HisTasksResponse.data[i].endTime = HisTasksResponse.data[i].endTime.Substring(0, HisTasksResponse.data[i].endTime.IndexOf("."))
                            .Replace("T", " ");

                        // WorkRelation tasks keep the same instance link as their pending form,
                        // but with a view action and the done label.
                        if (HisTasksResponse.data[i].processDefinitionId.StartsWith("WorkRelation:"))
                        {
                            List<string> menuText = new List<string>();
                            List<string> menuUrl = new List<string>();
                            List<string> menuTarget = new List<string>();
                            menuText.Add("查看");
                            menuUrl.Add("ProcessByPEId.aspx?id=" + HisTasksResponse.data[i].processInstanceId);
                            menuTarget.Add("Main");
                            string[] ss = HisTasksResponse.data[i].description.Split('|');
                            string tempDescription = "";
                            string tempShortDescription = "";

                            if (ss.Length > 0)
                            {
                                tempDescription = ss[0];
                            }
                            if (ss.Length > 1)
                            {
                                tempShortDescription = ss[1];
                            }

                            Datas.Add(new HistoricTaskModel
                                (
                                    "已办",
                                    tempDescription,
                                    tempShortDescription,
                                    DateTime.Parse(HisTasksResponse.data[i].startTime),
                                    DateTime.Parse(HisTasksResponse.data[i].endTime),
                                    menuText,
                                    menuUrl,
                                    menuTarget
                                )
                            );

                        }
                        else if ((HisTasksResponse.data[i].processDefinitionId.StartsWith("CC:") ||
                                    HisTasksResponse.data[i].processDefinitionId.StartsWith("Inform:")))
                        {
                            // Completed CC and Inform tasks link to the historic info page by
                            // process instance id only, without a task id.
                            List<string> menuText = new List<string>();
                            List<string> menuUrl = new List<string>();
                            List<string> menuTarget = new List<string>();

                            string[] ss = HisTasksResponse.data[i].description.Split('|');
                            string tempDescription = "";
                            string tempShortDescription = "";

                            if (ss.Length > 0)
                            {
                                tempDescription = ss[0];
                            }
                            if (ss.Length > 1)
                            {
                                tempShortDescription = ss[1];
                            }
                            menuText.Add("查看");
                            // The historic page takes only the process instance id.
                            menuUrl.Add("ProcessIdByHistoricInfoPEId.aspx?id=" + HisTasksResponse.data[i].processInstanceId);
                            menuTarget.Add("main");


                            Datas.Add(new HistoricTaskModel
                                (
                                    "通知",
                                    tempDescription,
                                    tempShortDescription,
                                    DateTime.Parse(HisTasksResponse.data[i].startTime),
                                    DateTime.Parse(HisTasksResponse.data[i].endTime),
                                    menuText,
                                    menuUrl,
                                    menuTarget
                                )
                            );
                        }
                        //打开InformTask通知流程的
                        else if
                            (HisTasksResponse.data[i].processDefinitionId.StartsWith("InformTask:"))
                        {
                            // "InformTask:" ids reach this branch because the earlier "Inform:"
                            // test needs the colon directly after "Inform". They share the
                            // historic link but are labelled as done.
                            List<string> menuText = new List<string>();
                            List<string> menuUrl = new List<string>();
                            List<string> menuTarget = new List<string>();

                            string[] ss = HisTasksResponse.data[i].description.Split('|');
                            string tempDescription = "";
                            string tempShortDescription = "";

                            if (ss.Length > 0)
                            {
                                tempDescription = ss[0];
                            }
                            if (ss.Length > 1)
                            {
                                tempShortDescription = ss[1];
                            }
                            menuText.Add("查看");
                            menuUrl.Add("ProcessIdByHistoricInfoPEId.aspx?id=" + HisTasksResponse.data[i].processInstanceId);
                            menuTarget.Add("main");


                            Datas.Add(new HistoricTaskModel
                                (
                                    "已办",
                                    tempDescription,
                                    tempShortDescription,
                                    DateTime.Parse(HisTasksResponse.data[i].startTime),
                                    DateTime.Parse(HisTasksResponse.data[i].endTime),
                                    menuText,
                                    menuUrl,
                                    menuTarget
                                )
                            );
                        }
                        else if ((HisTasksResponse.data[i].processDefinitionId.StartsWith("Notice:") || 
                            HisTasksResponse.data[i].processDefinitionId.StartsWith("NoticeTask:") ))
                        {
                            // Both Notice and NoticeTask tasks land here with the reminder label.
                            // Tasks whose prefix matches none of the four branches are dropped
                            // from the page.
                            List<string> menuText = new List<string>();
                            List<string> menuUrl = new List<string>();
                            List<string> menuTarget = new List<string>();

                            string[] ss = HisTasksResponse.data[i].description.Split('|');
                            string tempDescription = "";
                            string tempShortDescription = "";

                            if (ss.Length > 0)
                            {
                                tempDescription = ss[0];
                            }
                            if (ss.Length > 1)
                            {
                                tempShortDescription = ss[1];
                            }

                            menuText.Add("查看");
                            // Notices open by task id on the notice page, with the query key
                            // written as "taskid".
                            menuUrl.Add("NoticeByTaskId.aspx?taskid=" + HisTasksResponse.data[i].id);
                            menuTarget.Add("main");


                            Datas.Add(new HistoricTaskModel
                                (
                                    "提醒",
                                    tempDescription,
                                    tempShortDescription,
                                    DateTime.Parse(HisTasksResponse.data[i].startTime),
                                    DateTime.Parse(HisTasksResponse.data[i].endTime),
                                    menuText,
                                    menuUrl,
                                    menuTarget
                                )
                            );
                        }
                    }

                    JArray jsonData = JArray.FromObject(Datas);
                    JObject permisJson = new JObject();
                    // The total is taken from the history response, so it is independent of how
                    // many rows passed the prefix branches.
                    permisJson.Add(new JProperty("total", HisTasksResponse.total));
                    permisJson.Add(new JProperty("rows", jsonData));

                    resultJson = JsonHelper.ToJson(permisJson);
                }
            }
            catch (Exception e)
            {

            }

            return resultJson;
        }
    }
}
