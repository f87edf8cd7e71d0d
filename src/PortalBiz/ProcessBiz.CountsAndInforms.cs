/*
 * Counts a user's pending and completed workflow tasks and tallies process instances by status.
 * The counts come either from raw SQL against the Activiti tables ACT_RU_TASK and ACT_HI_TASKINST,
 * or from the query builder over the TwrTask tables. The file also starts notification processes
 * through the Activiti REST client, then finds those notification tasks and completes them. Most
 * engine-facing methods read the user and tenant from the session and, for any tenant other than
 * "FC", append "@tenant" to every user code, so "u1" with tenant "T1" becomes "u1@T1". InformTask
 * writes process variables that QueryInformTask and QueryInformTaskByAssignee later match as exact
 * strings, and EndInformTasks chains those queries into CloseTaskInfo.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using MyCmn;
using SQL.DBOperator;
using System.Data;
using Portal.Areas.OA.Models;
using MyCon;
using MyEnt;
using MyOql;
using MyEnt.WrGroup;
using MyEnt.SysGroup;
using MyEnt.ViewGroup;
using PortalBiz;
using Activiti.RESTSevice.Identity;
using System.Web;
using Activiti.RESTSevice.Common;
using Activiti.RESTSevice.Repository;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Web.SessionState;
using Activiti.RESTSevice.Runtime;

namespace PortalBiz
{
    public partial class ProcessBiz
    {
        /// <summary>
        /// 待办任务
        /// </summary>
        /// <param name="UserCode"></param>
        /// <param name="total"></param>
        static void TaskToDoCount(string UserCode, out int total)
        {
            // The out parameter must be assigned on every path. Because the catch below swallows
            // every error, a failed connection, query or cast reports 0.
            total = 0;
            //判断租户情况
            string tenant = MyCmn.ValueProc.AsString(MyCon.MySession.Get(MyCon.MySessionKey.tenantCode));
            // Engine assignees are stored as "code@tenant" for every tenant except "FC". The count
            // only finds tasks if this suffix matches the one used when the tasks were assigned.
            if (tenant != "FC")
            {
                UserCode = UserCode + "@" + tenant;
            }
            //活动库
            string strConn = MyCmn.ValueProc.AsString(ConfigurationManager.ConnectionStrings["rt"]).Replace("RuntimeC", "Activiti");
            SQL.DBOperator.DbHelperSQL dbHelper = new SQL.DBOperator.DbHelperSQL(strConn);

            // Single quotes are doubled, so O'Neil is embedded as O''Neil. The N prefix keeps the
            // literal Unicode. NAME_ is compared to 'usertask', while the overloads below default
            // to 'userTask' and 'UserTask', so whether these agree depends on the column
            // collation.
            string sql = "select count(1) from ACT_RU_TASK where ASSIGNEE_=N'" + (UserCode ?? "").Replace("'", "''") + "' and NAME_='usertask'";
            try
            {
                DataSet ds = dbHelper.Query(sql);
                // count(1) without GROUP BY always yields exactly one row, so Rows[0][0] exists
                // whenever the query itself succeeds.
                total = (int)ds.Tables[0].Rows[0][0];
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// 查待办任务
        /// </summary>
        /// <param name="UserCode"></param>
        static int TaskToDoCount(string UserCode, string TaskName = "userTask", string Subject = "",string PDKeyLike="", string StartTime = "", string EndTime = "")
        {

            // Unlike the out overload, this one uses UserCode exactly as given. Callers must pass
            // the engine form, including any "@tenant" suffix.
            int total = 0;

            //活动库
            string strConn = MyCmn.ValueProc.AsString(ConfigurationManager.ConnectionStrings["rt"]).Replace("RuntimeC", "Activiti");
            SQL.DBOperator.DbHelperSQL dbHelper = new SQL.DBOperator.DbHelperSQL(strConn);

            string sql = @"select count(1) from ACT_RU_TASK where ASSIGNEE_='" + (UserCode ?? "").Replace("'", "''") + @"' 
                and NAME_='" + (TaskName ?? "").Replace("'", "''") + @"' ";
            // Each optional filter is appended only when it is non-empty. Only quotes are escaped,
            // so any % or _ in Subject still acts as a LIKE wildcard in the DESCRIPTION_ substring
            // match.
            if (Subject != null && Subject != "")
            {
                sql += "and DESCRIPTION_ like '%" + Subject.Replace("'", "''") + "%' ";
            }
            if (PDKeyLike != null && PDKeyLike != "")
            {
                // Activiti definition ids look like key:version:id, so a PDKeyLike of "leave"
                // matches "leave:3:2504" but not "leaveExt:1:10". The colon anchors the match to
                // the whole key.
                sql += "and PROC_DEF_ID_ like '" + PDKeyLike.Replace("'", "''") + ":%' ";
            }
            if (StartTime != null && StartTime.Length > 0)
            {
                sql += " and CREATE_TIME_ >= '" + StartTime.Replace("'", "''") + "'";
            }
            if (EndTime != null && EndTime.Length > 0)
            {
                // Adding one day makes EndTime inclusive of its whole day. An EndTime of day D
                // admits tasks created up to midnight at the start of D+1.
                sql += " and CREATE_TIME_ <= dateadd(day, 1,'" + EndTime.Replace("'", "''") + "')";
            }
            try
            {
                DataSet ds = dbHelper.Query(sql);
                total = (int)ds.Tables[0].Rows[0][0];
            }
            catch (Exception ex) { }
            // Zero is returned both for no tasks and for any query failure.
            return total;
        }

        /// <summary>
        /// 待办任务数 - 基于通用任务表
        /// </summary>
        /// <param name="UserCode"></param>
        /// <param name="total"></param>
        static void TaskToDoCount_Other(string UserCode, out int total)
        {
            // Assignee rows are joined to their task and counted. A null IsDone counts as 0, so
            // the row is treated as pending. A null IsDeleted counts as 1, so the row is excluded.
            var q = dbr.Wr.TwrTaskAssignee.Select(o => new ColumnClip[0])
                .Join<TwrTaskRule>(dbr.Wr.TwrTask, (a, b) => a.TaskId == b.Iid, o => new ColumnClip[] { o.Count().As("Total") })
                .Where(o => ( o.UserCode == UserCode && o.IsDone.IsNull(0) == 0 && o.IsDeleted.IsNull(1) == 0));
            // There is no try/catch here, so query errors propagate to the caller, unlike the
            // SQL-based counts.
            total = (int)q.SkipPower().ToScalar();

        }


        /// <summary>
        /// 已办任务
        /// </summary>
        /// <param name="UserCode"></param>
        /// <param name="total"></param>
        static void TaskDoneCount(string UserCode, out int total)
        {
            // Same tenant handling and failure-to-zero behaviour as the pending-task count above,
            // but the query runs against the history table.
            total = 0;
            //判断租户情况
            string tenant = MyCmn.ValueProc.AsString(MyCon.MySession.Get(MyCon.MySessionKey.tenantCode));
            if (tenant != "FC")
            {
                UserCode = UserCode + "@" + tenant;
            }
            //活动库
            string strConn = MyCmn.ValueProc.AsString(ConfigurationManager.ConnectionStrings["rt"]).Replace("RuntimeC", "Activiti");
            SQL.DBOperator.DbHelperSQL dbHelper = new SQL.DBOperator.DbHelperSQL(strConn);

            // Only history rows whose DELETE_REASON_ is 'completed' count, so tasks ended in any
            // other way are left out.
            string sql = @"select count(1) from ACT_HI_TASKINST where ASSIGNEE_=N'" + (UserCode ?? "").Replace("'", "''") + @"' and NAME_='usertask'
                and DELETE_REASON_='completed'";
            try
            {
                DataSet ds = dbHelper.Query(sql);
                total = (int)ds.Tables[0].Rows[0][0];
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// 查已办任务
        /// </summary>
        /// <param name="UserCode"></param>
        static int TaskDoneCount(string UserCode, string TaskName = "userTask", string Subject = "", string StartTime = "", string EndTime = "")
        {
            // UserCode is used as given, without the tenant suffix.
            int total = 0;

            //活动库
            string strConn = MyCmn.ValueProc.AsString(ConfigurationManager.ConnectionStrings["rt"]).Replace("RuntimeC", "Activiti");
            SQL.DBOperator.DbHelperSQL dbHelper = new SQL.DBOperator.DbHelperSQL(strConn);

            string sql = @"
    select count(1)
    from ACT_HI_TASKINST
    where DELETE_REASON_='completed' and NAME_='UserTask' and ASSIGNEE_='" + (UserCode ?? "").Replace("'", "''") + @"' ";
            if (Subject != null && Subject != "")
            {
                sql += " and DESCRIPTION_ like '%" + Subject.Replace("'", "''") + "%'";
            }
            if (StartTime != null && StartTime.Length > 0)
            {
                // The window is tested against opposite ends of each task. StartTime is compared
                // with END_TIME_ and EndTime with START_TIME_, so a task counts when its lifetime
                // overlaps the window. For example, a task begun before StartTime but finished
                // inside the window is included.
                sql += " and END_TIME_ >= '" + StartTime.Replace("'", "''") + "'";
            }
            if (EndTime != null && EndTime.Length > 0)
            {
                // As with the pending count, the extra day makes EndTime cover its whole day.
                sql += " and START_TIME_ <= dateadd(day, 1,'" + EndTime.Replace("'", "''") + "')";
            }
            try
            {
                DataSet ds = dbHelper.Query(sql);
                total = (int)ds.Tables[0].Rows[0][0];
            }
            catch (Exception ex) { }

            return total;
        }

        /// <summary>
        /// 已办任务数 - 通用任务表
        /// </summary>
        /// <param name="UserCode"></param>
        /// <param name="total"></param>
        static void TaskDoneCount_Other(string UserCode, out int total)
        {
            // The filters are the same as the pending count except IsDone must equal 1, with null
            // IsDone treated as 0 and therefore not done. The conditions are combined with & on
            // column expressions instead of a lambda.
            var q = dbr.Wr.TwrTaskAssignee.Select(o => new ColumnClip[0])
                .Join<TwrTaskRule>(dbr.Wr.TwrTask, (a, b) => a.TaskId == b.Iid, o => new ColumnClip[] { o.Count().As("Total") })
                .Where(dbr.Wr.TwrTaskAssignee.UserCode == UserCode & dbr.Wr.TwrTaskAssignee.IsDone.IsNull(0) == 1 & dbr.Wr.TwrTaskAssignee.IsDeleted.IsNull(1) == 0);
            total = (int)q.SkipPower().ToScalar();


        }

        /// <summary>
        /// 获取流程数
        /// </summary>
        /// <param name="UserCode"></param>
        /// <param name="Type"></param>
        /// <returns></returns>
        static XmlDictionary<string, object> ProcessCount(string UserCode, string Type)
        {
            // An empty dictionary is returned when the user is not found or Type matches none of
            // the three branches.
            XmlDictionary<string, object> drProcess = new XmlDictionary<string, object>();
            //取系用户id（本次查询，已办、我参与的需要使用）
            long UserId = 0;
            // UserCode here is matched against TsUser.UserCode, so it must be the plain code
            // without any "@tenant" suffix.
            object userId = dbr.Sys.TsUser.Select(o => o.Iid).Where(b => b.UserCode == UserCode).SkipPower().ToScalar();
            if (userId == null) return drProcess;
            else
                UserId = userId.AsLong();

            if (Type == "ProcessCreated")//我发起的
            {
                // Each CASE adds 1 for every matching row, restricted to the newest rows created
                // by the user. Statuses {2, 5, 0} give Started 2 (from 2 and 5) and Uncompleted 1
                // (from 2 only), so Started minus Uncompleted equals the number of status-5 rows.
                drProcess =dbr.Wr.TwrInst.Select(o => new ColumnClip[] {
                    dbo.CaseWhen(o.Status>0&o.Status<=5,new ConstColumn(1)).ElseEnd(new ConstColumn(0)).Sum().As("Started"),
                    dbo.CaseWhen(o.Status>0&o.Status<=4,new ConstColumn(1)).ElseEnd(new ConstColumn(0)).Sum().As("Uncompleted"),
                    dbo.CaseWhen(o.Status==(int)StatusWithApproval.已驳回,new ConstColumn(1)).ElseEnd(new ConstColumn(0)).Sum().As("Rejected"),
                    dbo.CaseWhen(o.Status==(int)StatusWithApproval.已撤回,new ConstColumn(1)).ElseEnd(new ConstColumn(0)).Sum().As("Withdrawed"),
                    dbo.CaseWhen(o.Status==(int)StatusWithApproval.未发起,new ConstColumn(1)).ElseEnd(new ConstColumn(0)).Sum().As("Draft")
                }).Where(o => o.Creator == UserId && o.IsNewest == 1).SkipPower().ToDictionary();
            }
            else if (Type == "ProcessInvolved")//我参与
            {
                // Joins to the current assignees and drops rows where the assignee is the creator,
                // so one's own requests are excluded. Only the rows of UserId are counted.
                drProcess =dbr.Wr.TwrInst.Select(o => new ColumnClip[] {
                    dbo.CaseWhen(o.Status>0&o.Status<=5,new ConstColumn(1)).ElseEnd(new ConstColumn(0)).Sum().As("Total"),
                    dbo.CaseWhen(o.Status>0&o.Status<=4,new ConstColumn(1)).ElseEnd(new ConstColumn(0)).Sum().As("Uncompleted")
                }).Join<VWRAssigneeByNowRule>(dbr.View.VWRAssigneeByNow, (a, b) => a.Iid == b.InstId & b.UserId != a.Creator)
                .Where(o => o.ModelId == 0 && o.IsNewest == 1 && o.IsEnabled != 9 && dbr.View.VWRAssigneeByNow.UserId == UserId).SkipPower().ToDictionary();
            }
            else if (Type == "ProcessAll")
            {
                // This branch ignores the user once the user has been found, and counts every
                // enabled newest instance. The aggregate already yields a single row, so Take(1)
                // does not change the result.
                drProcess = dbr.Wr.TwrInst.Select(o => new ColumnClip[] {
                    o.Iid.Count().As("Total") }).Where(o => o.IsEnabled == 1 & o.IsNewest == 1)
                    .Take(1).SkipPower().ToDictionary();
            }

            return drProcess;
        }

        /// <summary>
        /// 关闭stepId指定的任务
        /// </summary>
        /// <param name="id">taskid</param>
        /// <param name="oprid">指定虚拟人的id，为-1时以session中取到的Identity登录</param>
        /// <returns></returns>
        public static MessageModel CloseTaskInfo(long id, long oprid = -1)
        {
            // Result codes are 0 for closed, 1 for engine login failure, 2 when completion returns
            // false, and -1 for an exception, with its message returned.
            MessageModel retnMsg = new MessageModel();
            string activitiUrl = ConfigurationManager.AppSettings["ActivitiUrl"];
            string userCode = "";
            // Any positive oprid acts as that user's identity. Every other value, not only -1,
            // falls back to the session user.
            if (oprid > 0)
            {//以虚拟人的获取userCode
                userCode = dbr.Sys.TsUser.FindByIid(oprid).UserCode;
            }
            else//以实际当前操作人的userCode
            {
                userCode = MyCmn.ValueProc.AsString(MyCon.MySession.Get(MyCon.MySessionKey.UserCode));
            }
                // The tenant always comes from the session, even when acting as the user given by
                // oprid.
                string tenant = MyCmn.ValueProc.AsString(MyCon.MySession.Get(MyCon.MySessionKey.tenantCode));
                if (tenant != "FC")
                {
                    userCode = userCode + "@" + tenant;
                }
            // Every engine identity logs in with the shared default password from app settings.
            string pwd = ConfigurationManager.AppSettings["ActivitiDefaultPassword"];
            try
            {
                
                    
                if (Identity.Login(activitiUrl, userCode, pwd))
                {
                    Console.WriteLine("关闭通知任务");
                    // The task is completed with the same credentials that were just checked by
                    // Login. The id is sent as its decimal string.
                    bool rst = Activiti.RESTSevice.Runtime.Runtime.CompleteTask(activitiUrl, userCode, pwd,id.ToString());
                    if (rst)
                    {
                        retnMsg.Code = 0;
                        retnMsg.Message = "关闭成功";
                    }
                    else
                    {
                        retnMsg.Code = 2;
                        retnMsg.Message = "关闭失败";
                    }
                }
                else
                {
                    retnMsg.Code = 1;
                    retnMsg.Message = "流程引擎登录失败";
                }
            }
            catch (Exception ex)
            {
                retnMsg.Code = -1;
                retnMsg.Message = ex.Message;
            }


            return retnMsg;
        }

        /// <summary>
        /// 根据流程Id取得岗位---业务单元名称
        /// </summary>
        /// <param name="processId"></param>
        /// <returns></returns>
        public static string GetSUInfo(long processId)
        {
            // An empty string is returned when no value comes back for the instance.
            string rst = "";
            // Station and business unit are reached through the TsStationUser row named by the
            // instance's StationAndBUId. The left joins keep the instance row even when those
            // links are missing. The text has the form "StationName---BUName".
            var dr = dbr.Wr.TwrInst.Select(o => new ColumnClip[] { (dbr.Sys.TsStation.StationName + "---" + dbr.Sys.TsBusinessUnit.BUName).As("text") })
                .LeftJoin<TsStationUserRule>(dbr.Sys.TsStationUser, (a, b) => a.StationAndBUId == b.Iid)
                .LeftJoin<TsStationRule>(dbr.Sys.TsStation, (a, b) => dbr.Sys.TsStationUser.StationID == b.Iid)
                .LeftJoin<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit, (a, b) => dbr.Sys.TsStationUser.Buid == b.Iid)
                .Where(dbr.Wr.TwrInst.Iid == processId).Take(1).SkipPower().ToScalar();
            if (dr != null)
            {
                rst = (string)dr;
            }

            return rst;
        }
        /// <summary>
        /// Starts one instance of the process defined by InformProcessDefinitionKey, acting as the
        /// session user. It returns the MessageModel as JSON. Code 0 carries the new instance id, 1
        /// means engine login failed, 3 means no definition was found, 2 means the start returned
        /// no id, and -1 carries the exception message.
        /// </summary>
        public static string Inform(long processToken, string desc, string shortDesc, string userCodes,string BusinessType="")
        {
            MessageModel retnMsg = new MessageModel();
            string activitiUrl = ConfigurationManager.AppSettings["ActivitiUrl"];
            string userCode = MyCmn.ValueProc.AsString(MyCon.MySession.Get(MyCon.MySessionKey.UserCode));
            //判断租户情况
            string tenant = MyCmn.ValueProc.AsString(MyCon.MySession.Get(MyCon.MySessionKey.tenantCode));
            if (tenant != "FC")
            {
                userCode = userCode + "@" + tenant;
            }
            
            //判断多任务

            string strTasks = "";

            // Codes are split on commas without trimming, so "a, b" yields " b". Each code gets
            // the tenant suffix, so "a,b" with tenant T1 becomes "a@T1,b@T1". A null userCodes
            // throws here, before the try block.
            string[] codes = userCodes.Split(',');
            for (int i = 0; i < codes.Length; i++)
            {
                string taskUser = codes[i];
                if (tenant != "FC")
                {
                    taskUser = taskUser + "@" + tenant;

                }
                if (i > 0)
                {
                    strTasks += ",";
                }
                strTasks += taskUser;

            }
            string pwd = ConfigurationManager.AppSettings["ActivitiDefaultPassword"];
            string PDKey = ConfigurationManager.AppSettings["InformProcessDefinitionKey"];
            //创建流程实例
            try
            {
                if (Identity.Login(activitiUrl, userCode, pwd))
                {

                    ProcessDefinition pd = Repository.GetNewestProcessDefinitionByKey(activitiUrl, userCode, pwd, PDKey);
                    // Nothing is started unless the newest definition for the key has a non-empty
                    // id.
                    if (pd.id != null && pd.id != "")
                    {
                        Console.WriteLine("启动流程实例");
                        List<Activiti.RESTSevice.Form.FormProperty2> lstFPs = new List<Activiti.RESTSevice.Form.FormProperty2>();
                        string strPToken = processToken.ToString();
                        // A business type prefixes the token, so "Leave" with token 42 sends
                        // "Leave.42".
                        if (BusinessType != "")
                        {
                            strPToken = BusinessType + "." + strPToken;
                        }
                        lstFPs.Add(new Activiti.RESTSevice.Form.FormProperty2("processToken", strPToken));
                        // The description and short description travel as one variable, joined by
                        // "|".
                        lstFPs.Add(new Activiti.RESTSevice.Form.FormProperty2("description", desc+"|"+shortDesc));
                        lstFPs.Add(new Activiti.RESTSevice.Form.FormProperty2("assignees", strTasks));
                        // The tenant is stored as a process variable so that task queries can
                        // filter on it.
                        lstFPs.Add(new Activiti.RESTSevice.Form.FormProperty2("tenantCode", tenant));
                        ProcessInstance pi = Activiti.RESTSevice.Form.Form.SubmitFormDataToStartProcess(activitiUrl, userCode, pwd, pd.id, lstFPs);
                        if (pi.id != null && pi.id != "")
                        {
                            Console.WriteLine("流程实例" + pi.id + "已启动！");
                            retnMsg.Code = 0;
                            retnMsg.Message = pi.id;
                        }
                        else
                        {
                            retnMsg.Code = 2;
                            retnMsg.Message = "发起失败";
                        }

                    }
                    else
                    {
                        retnMsg.Code = 3;
                        retnMsg.Message = "未找到流程定义";
                    }

                }
                else
                {
                    retnMsg.Code = 1;
                    retnMsg.Message = "流程引擎登录失败";

                }

            }
            catch (Exception ex)
            {
                retnMsg.Code = -1;
                retnMsg.Message = ex.Message;
            }


            // The serialized result is returned on every path, including failures.
            return MyCmn.JsonHelper.ToJson(Newtonsoft.Json.Linq.JObject.FromObject(retnMsg));
        }

        /// <summary>
        /// 新会签/代录入通知
        /// </summary>
        /// <param name="processToken"></param>
        /// <param name="desc"></param>
        /// <param name="shortDesc"></param>
        /// <param name="userCodes"></param>
        /// <param name="stepId"></param>
        /// <param name="srcAssigneeId"></param>
        /// <param name="step">通知的步骤（-1：会签，大于0的数字为当前步骤）</param>
        /// <returns></returns>
        public static string InformTask(long processToken, string desc, string shortDesc, string userCodes,long stepId=-10001,long srcAssigneeId = -10001,int step=-1)
        {
            // When only stepId is given, the step number is read from that step row.
            if (stepId > 0 && step < 0)//传递步骤进来时，根据步骤查询
            {
                step = dbr.Wr.TwrInstStep.FindByIid(stepId).Step;
            }
            // When only the step number is given, the first matching step row of the instance
            // supplies stepId. If several rows share that step number, only one of them is used.
            if(step>0 && stepId<0)
            {//当传递stepId为小于0的情况，如3类.3类可能会存在流程回退的情况，此时单取一个stepId其实不是一个任务
                stepId = (long)dbr.Wr.TwrInstStep.Select(o => o.Iid).Where(o => o.InstId == processToken && o.Step == step).Take(1).ToScalar();
            }
            MessageModel retnMsg = new MessageModel();
            string activitiUrl = ConfigurationManager.AppSettings["ActivitiUrl"];
            string userCode = MyCmn.ValueProc.AsString(MyCon.MySession.Get(MyCon.MySessionKey.UserCode));
            //判断租户情况
            string tenant = MyCmn.ValueProc.AsString(MyCon.MySession.Get(MyCon.MySessionKey.tenantCode));
            if (tenant != "FC")
            {
                userCode = userCode + "@" + tenant;
            }

            //判断多任务

            string strTasks = "";

            string[] codes = userCodes.Split(',');
            for (int i = 0; i < codes.Length; i++)
            {
                string taskUser = codes[i];
                if (tenant != "FC")
                {
                    taskUser = taskUser + "@" + tenant;

                }
                if (i > 0)
                {
                    strTasks += ",";
                }
                strTasks += taskUser;

            }
            string pwd = ConfigurationManager.AppSettings["ActivitiDefaultPassword"];
            // This definition key is the same one that QueryInformTask and
            // QueryInformTaskByAssignee search, so only instances started here can later be found
            // and closed by EndInformTasks.
            string PDKey = ConfigurationManager.AppSettings["InformTaskProcessDefinitionKey"];
            //创建流程实例
            try
            {
                if (Identity.Login(activitiUrl, userCode, pwd))
                {

                    ProcessDefinition pd = Repository.GetNewestProcessDefinitionByKey(activitiUrl, userCode, pwd, PDKey);
                    if (pd.id != null && pd.id != "")
                    {
                        Console.WriteLine("启动流程实例");
                        List<Activiti.RESTSevice.Form.FormProperty2> lstFPs = new List<Activiti.RESTSevice.Form.FormProperty2>();
                        lstFPs.Add(new Activiti.RESTSevice.Form.FormProperty2("processToken", processToken.ToString()));
                        lstFPs.Add(new Activiti.RESTSevice.Form.FormProperty2("description", desc + "|" + shortDesc));
                        lstFPs.Add(new Activiti.RESTSevice.Form.FormProperty2("assignees", strTasks));
                        lstFPs.Add(new Activiti.RESTSevice.Form.FormProperty2("tenantCode", tenant));
                        // stepId, srcAssignee and step are written as decimal strings, because the
                        // queries below compare them with "equals" on string values. With the
                        // defaults left in place, "-10001" is written for both ids and "-1" for
                        // step.
                        lstFPs.Add(new Activiti.RESTSevice.Form.FormProperty2("stepId", stepId.ToString()));
                        lstFPs.Add(new Activiti.RESTSevice.Form.FormProperty2("srcAssignee", srcAssigneeId.ToString()));
                        lstFPs.Add(new Activiti.RESTSevice.Form.FormProperty2("step", step.ToString()));
                        ProcessInstance pi = Activiti.RESTSevice.Form.Form.SubmitFormDataToStartProcess(activitiUrl, userCode, pwd, pd.id, lstFPs);
                        if (pi.id != null && pi.id != "")
                        {
                            Console.WriteLine("流程实例" + pi.id + "已启动！");
                            retnMsg.Code = 0;
                            retnMsg.Message = pi.id;
                        }
                        else
                        {
                            retnMsg.Code = 2;
                            retnMsg.Message = "发起失败";
                        }

                    }
                    else
                    {
                        retnMsg.Code = 3;
                        retnMsg.Message = "未找到流程定义";
                    }

                }
                else
                {
                    retnMsg.Code = 1;
                    retnMsg.Message = "流程引擎登录失败";

                }

            }
            catch (Exception ex)
            {
                retnMsg.Code = -1;
                retnMsg.Message = ex.Message;
            }


            return MyCmn.JsonHelper.ToJson(Newtonsoft.Json.Linq.JObject.FromObject(retnMsg));
        }

        /// <summary>
        /// 关闭节点任务
        /// </summary>
        /// <param name="id">流程或任务主键</param>
        /// <returns></returns>
        public static int EndInformTasks(long id,long assigneeId)
        {
            // Closes the notification tasks tied to the current step of instance id that involve
            // assigneeId, completing each one while logged in as assigneeId. It returns 0.
            var processInst = dbr.Wr.TwrInst.FindByIid(id);
            // Reads the id of the current step row (Seq == SeqPos) of the instance id. A null or
            // non-positive result skips all closing.
            var stepId = dbr.Wr.TwrInstStep.Select(o => o.Iid).Join<TwrInstRule>(dbr.Wr.TwrInst, (a, b) => a.InstId == b.Iid).Where(o => dbr.Wr.TwrInst.Iid == id & o.Seq == dbr.Wr.TwrInst.SeqPos).Take(1).ToScalar();
            if ((long)stepId > 0)
            {
                // The first pass finds tasks assigned to assigneeId's engine identity for this
                // instance and step, whoever sent them.
                var lstTasks = QueryInformTaskByAssignee(id,  assigneeId, (long)stepId);
                foreach (var task in lstTasks)
                {
                    // Task ids are parsed as long because CloseTaskInfo takes a numeric id.
                    // Passing assigneeId makes CloseTaskInfo log in as that user instead of the
                    // session user.
                    CloseTaskInfo(long.Parse(task.id), assigneeId);
                }
                //会签
                var lstCountersign = QueryInformTask(id, -1, assigneeId, (long)stepId);
                foreach (var task in lstCountersign)
                {
                    CloseTaskInfo(long.Parse(task.id), assigneeId);

                }
            }

            return 0;
        }

        /// <summary>
        /// 查通知任务
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static List<Activiti.RESTSevice.Runtime.Task> QueryInformTask(long id, long destAssigneeId, long srcAssigneeId, long stepId)
        {
            // An empty list is returned when any step throws, so a failure looks the same as
            // finding no tasks.
            List<Activiti.RESTSevice.Runtime.Task> list = new List<Activiti.RESTSevice.Runtime.Task>();
            try
            {
                string activitiUrl = ConfigurationManager.AppSettings["ActivitiUrl"];
                string userCode = MyCmn.ValueProc.AsString(MyCon.MySession.Get(MyCon.MySessionKey.UserCode));
                string tenant = MyCmn.ValueProc.AsString(MyCon.MySession.Get(MyCon.MySessionKey.tenantCode));
                if (tenant != "FC")
                {
                    userCode = userCode + "@" + tenant;

                }
                string pwd = ConfigurationManager.AppSettings["ActivitiDefaultPassword"];
                string PDKey = ConfigurationManager.AppSettings["InformTaskProcessDefinitionKey"];

                //左右边界可以是两个不同的符号(大于：gt,大于等于：ge,等于：eq,小于等于：le，小于：lt，传以上参数时，left的leftValue，right的RightValue必须是字符串)

                List<QueryVariable> lstQVs = new List<QueryVariable>();
                // Only the bare numeric token is matched here, so tokens written with a
                // business-type prefix would not match.
                lstQVs.Add(new QueryVariable("processToken", id.ToString(), "equals", "string"));
                lstQVs.Add(new QueryVariable("tenantCode", tenant, "equals", "string"));
                // The assignees filter is an exact string match against a single code. A task
                // started with several assignees, such as "a@T1,b@T1", is not found by searching
                // for "a@T1".
                if (destAssigneeId > 0)
                {
                    var assigneeUser = dbr.Sys.TsUser.FindByIid(destAssigneeId);
                    string strAssignee = assigneeUser.UserCode;
                    if (tenant != "FC")
                    {
                        strAssignee = strAssignee + "@" + tenant;

                    }
                    lstQVs.Add(new QueryVariable("assignees", strAssignee, "equals", "string"));//由业务方保证不是"UserGroup"
                }
                // The source assignee is compared as text, so the default -10001 written by
                // InformTask matches only "-10001".
                lstQVs.Add(new QueryVariable("srcAssignee", srcAssigneeId.ToString(), "equals", "string"));//按任务发起者控制
                lstQVs.Add(new QueryVariable("stepId", stepId.ToString(), "equals", "string"));

                // The query runs under the session user's engine identity and is limited to the
                // notification-task definition key.
                list = Activiti.RESTSevice.Runtime.Runtime.QueryTasksByProcessDefinitionKeyAndVariables(activitiUrl, userCode, pwd, PDKey, lstQVs);
            }
            catch (Exception ex) { }






            return list;
        }
        /// <summary>
        /// 查通知任务
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static List<Activiti.RESTSevice.Runtime.Task> QueryInformTaskByAssignee(long id,  long AssigneeId,long stepId)
        {
            // Failures are swallowed and leave the list empty.
            List<Activiti.RESTSevice.Runtime.Task> list = new List<Activiti.RESTSevice.Runtime.Task>();
            try
            {
                string activitiUrl = ConfigurationManager.AppSettings["ActivitiUrl"];
                // The assignee's own code, with the tenant suffix added below, serves both as the
                // login identity and as the assignee filter.
                string userCode = dbr.Sys.TsUser.FindByIid(AssigneeId).UserCode;
                string tenant = MyCmn.ValueProc.AsString(MyCon.MySession.Get(MyCon.MySessionKey.tenantCode));
                if (tenant != "FC")
                {
                    userCode = userCode + "@" + tenant;

                }
                string pwd = ConfigurationManager.AppSettings["ActivitiDefaultPassword"];
                string PDKey = ConfigurationManager.AppSettings["InformTaskProcessDefinitionKey"];

                //左右边界可以是两个不同的符号(大于：gt,大于等于：ge,等于：eq,小于等于：le，小于：lt，传以上参数时，left的leftValue，right的RightValue必须是字符串)

                List<QueryVariable> lstQVs = new List<QueryVariable>();
                lstQVs.Add(new QueryVariable("processToken", id.ToString(), "equals", "string"));
                lstQVs.Add(new QueryVariable("tenantCode", tenant, "equals", "string"));
                // No srcAssignee filter is applied, so tasks from every sender at this step are
                // returned.
                lstQVs.Add(new QueryVariable("stepId", stepId.ToString(), "equals", "string"));

                // Tasks are restricted to the definition key, to the assignee identity and to the
                // three variables built above.
                list = Activiti.RESTSevice.Runtime.Runtime.QueryTasksByProcessDefinitionKey_AssigneeAndVariables(activitiUrl, userCode, pwd, PDKey, userCode, lstQVs);


            }
            catch (Exception ex) { }


            return list;
        }
    }
}
