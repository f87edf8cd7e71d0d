/*
 * Links portal workflow records (instances, steps, approvals, negotiations) to an Activiti process
 * engine reached through REST wrappers. Each engine call first logs in as the session user, whose
 * code gets an "@tenant" suffix unless the tenant code is "FC", using one configured password. The
 * two sides point at each other. TwrInst.PEId holds the engine instance id. The engine variable
 * "processToken" holds the local instance id. The engine variable "step" holds the step counter.
 * Approval rows are written locally before the engine task form is submitted and are deleted again
 * if that submission fails. Start and Approve return a serialized MessageModel in which Code 0
 * means success.
 */
using Activiti.RESTSevice.Common;
using Activiti.RESTSevice.Form;
using MyCmn;
using MyCon;
using MyEnt;
using MyOql;
using Newtonsoft.Json.Linq;
using Portal.Areas.OA.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Transactions;

namespace PortalBiz
{

    /// <summary>
    /// 流程业务
    /// </summary>
    public partial class ProcessBiz
    {

        /// <summary>
        /// 通过业务标识获取流程实例标识,如果没有，则判断是否存在
        /// </summary>
        /// <param name="PEId"></param>
        /// <returns></returns>
        public static long GetProcessIdByPEId(long PEId)
        {
            // -1 is what callers get when neither the local table nor the engine yields an
            // instance id.
            long instId = -1;
            long foundId;
            foundId = ValueProc.AsLong(dbo.Select(dbr.Wr.TwrInst, o => o.Iid)
                                            .Where(dbr.Wr.TwrInst.PEId == PEId)
                                            .SkipPower()
                                            .Take(1)
                                            .ToScalar());
            // Any non-positive scalar counts as "not found" here, so a missing row and an empty
            // PEId column both fall through to the engine lookup.
            if (foundId > 0)
            {
                instId = foundId;
            }
            // As a fallback, the engine's processToken variable is used, which maps back to the
            // local id. Only Code 0 (a plain numeric token) is accepted, so a "KN."-prefixed token
            // (Code 10001) still leaves -1. Example: PEId 5001 whose token is "42" gives Code 0
            // and Message "42". Row 42 then has PEId set to "5001" so later calls find it locally,
            // and the method returns 42.
            if (instId<=0) {
                MessageModel msg = GetProcessIdByInfoPEId(PEId);
                if (msg.Code == 0)
                {
                    instId = long.Parse(msg.Message);
                    //需要更新PEId
                    dbo.Update(dbr.Wr.TwrInst, a => new TwrInstRule.Entity() { PEId = PEId.ToString() }, a => a.Iid == instId).Execute();
                }
            }
            return instId;
        }

        /// <summary>
        /// 通过任务获取关联通知标识
        /// </summary>
        /// <param name="taskId"></param>
        /// <returns></returns>
        public static long GetNoticeIdByTaskId(long taskId)
        {
            // Returns the Iid of the first TwrTaskWake row that references the task, or -1 when no
            // row matches or the value is not positive.
            long noticeId = -1;
            long iid = ValueProc.AsLong(dbo.Select(dbr.Wr.TwrTaskWake, o => o.Iid)
                                            .Where(a => a.TaskId == taskId)
                                            .SkipPower()
                                            .Take(1)
                                            .ToScalar());
            if(iid > 0)
            {
                noticeId = iid;
            }
            return noticeId;
        }

        /// <summary>
        /// 通过业务标识获取流程实例标识
        /// </summary>
        /// <param name="PEId"></param>
        /// <returns></returns>
        public static MessageModel GetProcessIdByInfoPEId(long PEId)
        {

            // Result codes are 0 for a numeric token, 10001 for a "KN."-prefixed token, 2 when the
            // variable is absent, 1 when engine login fails, and -1 for any exception, with its
            // message.
            MessageModel msg = new MessageModel();

            string ActivitiUrl = System.Configuration.ConfigurationManager.AppSettings["ActivitiUrl"];
            // The engine account is built the same way as in the other engine calls here. For
            // example, user "u01" in tenant "T2" logs in as "u01@T2", while tenant "FC" keeps the
            // bare "u01".
            string UserAccount = ValueProc.AsString(MySession.Get(MySessionKey.UserCode, true));
            string TenantCode = ValueProc.AsString(MySession.Get(MySessionKey.TenantCode, true));
            if(TenantCode!="FC")
            {
                UserAccount = UserAccount + "@" + TenantCode;
            }

            //流程引擎普通用户密码
            string ActivitiDefaultPassword = System.Configuration.ConfigurationManager.AppSettings["ActivitiDefaultPassword"];

            try
            {
                if (Activiti.RESTSevice.Identity.Identity.Login(ActivitiUrl, UserAccount, ActivitiDefaultPassword))
                {
                    // Reads runtime variable "processToken" of engine instance PEId. Start sets
                    // this variable to the local TwrInst id when it launches the process.
                    Variable var = Activiti.RESTSevice.Runtime.Runtime.GetProcessVariable(ActivitiUrl, UserAccount, ActivitiDefaultPassword, PEId.ToString(), "processToken");
                    // An empty variable name is how this lookup reports that the variable was not
                    // found.
                    if (var.name != "")
                    {
                        // The three-character prefix is stripped before parsing, so "KN.42" gives
                        // 42 with Code 10001. Callers can then tell it apart from a plain "42",
                        // which gives Code 0.
                        if (var.value.StartsWith("KN."))
                        {
                            long InstId = long.Parse(var.value.Substring(3));
                            msg.Code = 10001;
                            msg.Message = InstId.ToString();
                        }
                        else
                        {
                            // A token that is not numeric throws here, and the catch below turns
                            // that into Code -1.
                            long InstId = long.Parse(var.value);
                            msg.Code = 0;
                            msg.Message = InstId.ToString();
                        }                        
                    }
                    else
                    {
                        msg.Code = 2;
                        msg.Message = "该流程不存在";
                    }

                }
                else
                {
                    msg.Code = 1;
                    msg.Message = "流程引擎登录失败";
                }
            }
            catch (Exception ex)
            {
                msg.Code = -1;
                msg.Message = ex.Message;
            }

            return msg;
        }

        /// <summary>
        /// 通过业务标识获取流程实例标识
        /// </summary>
        /// <param name="PEId"></param>
        /// <returns></returns>
        public static MessageModel GetProcessIdByHistoricInfoPEId(long PEId)
        {

            // Same flow and result codes as GetProcessIdByInfoPEId, but the processToken variable
            // is read through the engine's history API instead of the runtime API.
            MessageModel msg = new MessageModel();

            string ActivitiUrl = System.Configuration.ConfigurationManager.AppSettings["ActivitiUrl"];
            string UserAccount = ValueProc.AsString(MySession.Get(MySessionKey.UserCode, true));
            string TenantCode = ValueProc.AsString(MySession.Get(MySessionKey.TenantCode, true));
            if (TenantCode != "FC")
            {
                UserAccount = UserAccount + "@" + TenantCode;
            }

            //流程引擎普通用户密码
            string ActivitiDefaultPassword = System.Configuration.ConfigurationManager.AppSettings["ActivitiDefaultPassword"];

            try
            {
                if (Activiti.RESTSevice.Identity.Identity.Login(ActivitiUrl, UserAccount, ActivitiDefaultPassword))
                {
                    Variable var = Activiti.RESTSevice.History.History.GetHistoryVariable(ActivitiUrl, UserAccount, ActivitiDefaultPassword, PEId.ToString(), "processToken");
                    if (var.name != "")
                    {
                        if (var.value.StartsWith("KN."))
                        {
                            long InstId = long.Parse(var.value.Substring(3));
                            msg.Code = 10001;
                            msg.Message = InstId.ToString();
                        }
                        else
                        {
                            long InstId = long.Parse(var.value);
                            msg.Code = 0;
                            msg.Message = InstId.ToString();
                        }
                    }
                    else
                    {
                        msg.Code = 2;
                        msg.Message = "该流程不存在";
                    }

                }
                else
                {
                    msg.Code = 1;
                    msg.Message = "流程引擎登录失败";
                }
            }
            catch (Exception ex)
            {
                msg.Code = -1;
                msg.Message = ex.Message;
            }

            return msg;
        }

        /// <summary>
        /// 获取业务界面url,如果没有找到，则默认OA流程通用界面直接
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string GetBusinessUrl(long id)
        {
            // The business row is found by joining TwrBusiness to the instance on BusinessGUID and
            // filtering on the instance Iid.
            string result;
            result = "";
            BusinessModel business;
            //先检查是否OA通用的业务流程
            business = dbo.Select(dbr.Wr.TwrBusiness)
                          .Join(dbr.Wr.TwrInst, (a, b) => a.BusinessGUID == b.BusinessGUID, o => o.OuId)
                          .Where(dbr.Wr.TwrInst.Iid == id)
                          .SkipPower()
                          .Take(1).ToEntity<BusinessModel>();
            // The URL template is the Flex2 column of the TsLookup entry whose kind is "WrCate"
            // and whose code equals the business category. The result is null when no business row
            // joined.
            result = business == null ? null : (string)dbo.Select(dbr.Sys.TsLookup, o => new ColumnClip[] { o.Flex2 }).Where(a => a.LookupKind == "WrCate" && a.LookupCode == business.BusinessCate).Take(1).SkipPower().ToScalar();
            if (result != null && result != "") {
                // Placeholders are substituted from the business row. Example: the template
                // "/biz/edit?id=$id$&ou=$ouid$" with BusinessId 7 and OuId 3 becomes
                // "/biz/edit?id=7&ou=3". $type$ is replaced with the Type column.
                result = result.Replace("$id$", business.BusinessId.ToString()).Replace("$ouid$", business.OuId.ToString()).Replace("$type$", business.Type);
            }
            else
            {
                // Used when there is no business row or the lookup gives no template, so every
                // instance still gets a page URL.
                result = "/portal/oa/process/process.aspx?id="+id.ToString();
            }
            return result;
        }

        /// <summary>
        /// 发起流程
        /// </summary>
        /// <param name="id">流程实例ID</param>
        /// <returns></returns>
        public static string Start(long id)
        {
            // Local checks run before any engine call: Code 4 if the instance is missing, Code 5
            // if its status is not 未发起.
            MessageModel msg = new MessageModel();

            TwrInstRule.Entity inst = dbr.Wr.TwrInst.FindByIid(id);
            if (inst == null)
            {
                msg.Code = 4;
                msg.Message = "流程不存在";
                return JObject.FromObject(msg).ToJson();
            }
            if (inst.Status != (int)StatusWithApproval.未发起)
            {
                msg.Code = 5;
                msg.Message = "流程不是未发起状态";
                return JObject.FromObject(msg).ToJson();
            }

            string ActivitiUrl = System.Configuration.ConfigurationManager.AppSettings["ActivitiUrl"];
            string UserAccount = ValueProc.AsString(MySession.Get(MySessionKey.UserCode, true));
            string TenantCode =  ValueProc.AsString(MySession.Get(MySessionKey.TenantCode, true));
            if (TenantCode != "FC")
            {
                UserAccount =  UserAccount+"@"+ TenantCode;
            }

            //流程引擎的默认密码设置
            //目前采取 统一的配置方式
            string ActivitiDefaultPassword = System.Configuration.ConfigurationManager.AppSettings["ActivitiDefaultPassword"];

            //流程定义
            string ProcessDefinitionKey = System.Configuration.ConfigurationManager.AppSettings["ProcessDefinitionKey"];

            try
            {
                //初始化Activiti引擎，调阅设置接口。

                if (Activiti.RESTSevice.Identity.Identity.Login(ActivitiUrl, UserAccount, ActivitiDefaultPassword))
                {
                    // The newest deployed definition for the configured ProcessDefinitionKey is
                    // used. An empty id means none exists, which gives Code 3.
                    Activiti.RESTSevice.Repository.ProcessDefinition processDefinition = Activiti.RESTSevice.Repository.Repository.GetNewestProcessDefinitionByKey(ActivitiUrl, UserAccount, ActivitiDefaultPassword, ProcessDefinitionKey);
                    if (processDefinition.id != null && processDefinition.id != "")
                    {
                        Console.WriteLine("启动流程实例");
                        // These form values become process variables. processToken carries the
                        // local id that GetProcessIdByInfoPEId reads back, and step "1" is the
                        // counter that Approve reads. tenantCode carries the caller's tenant.
                        List<FormProperty2> properties = new List<FormProperty2>();
                        properties.Add(new FormProperty2("processToken", id.ToString()));
                        //第一步
                        properties.Add(new FormProperty2("step", "1"));
                        properties.Add(new FormProperty2("condition", "Started"));
                        properties.Add(new FormProperty2("tenantCode", TenantCode));
                        //processInstance
                        Activiti.RESTSevice.Runtime.ProcessInstance processInstance = Activiti.RESTSevice.Form.Form.SubmitFormDataToStartProcess(ActivitiUrl, UserAccount, ActivitiDefaultPassword, processDefinition.id, properties, "");
                        // A non-empty engine instance id is the success signal. That id is then
                        // passed with the local id to SaveProcessPEId, and Code 0 is set.
                        if (processInstance.id != null && processInstance.id != "")
                        {
                            //修改流程业务关联表状态
                            int ret = 0;
                                ret = SaveProcessPEId(id, processInstance.id);
                                msg.Code = 0;
                                msg.Message = "发起成功";
                            Console.WriteLine("流程实例" + processInstance.id + "已启动！");
                        }
                        else
                        {
                            msg.Code = 2;
                            msg.Message = "发起失败";
                        }
                    }
                    else
                    {
                        msg.Code = 3;
                        msg.Message = "未找到流程定义";
                    }
                }
                else
                {
                    msg.Code = 1;
                    msg.Message = "流程引擎登录失败";
                }
            }
            catch (Exception ex)
            {
                // Any exception from configuration, login or the REST calls is reported as Code -1
                // with the exception message.
                msg.Code = -1;
                msg.Message = ex.Message;
            }
            return JObject.FromObject(msg).ToJson();
        }

        /// <summary>
        /// 审批流程
        /// </summary>
        /// <param name="id">流程实例ID</param>
        /// <param name="assigneeId">审批人ID</param>
        /// <param name="condition">审批动作</param>
        /// <param name="opinion">审批意见</param>
        /// <returns></returns>
        public static string Approve(long id, long assigneeId, string condition, string opinion,long oprId=-10000L)
        {
            // Approve reports codes 0 (submitted), 1 (no task or login failed), 2 (approval row
            // not saved), 3 (engine submit failed), 4 (no instance), 5 (no PEId) and -1
            // (exception).
            MessageModel msg = new MessageModel();

            try
            {
                string ActivitiUrl = System.Configuration.ConfigurationManager.AppSettings["ActivitiUrl"];
                string UserAccount = "";
                //如果amend没有传值，则应该是审批人操作
                if (oprId<0)
                {
                    UserAccount = ValueProc.AsString(MySession.Get(MySessionKey.UserCode, true));
                }
                else
                {
                    UserAccount = dbr.Sys.TsUser.FindByIid(oprId).UserCode;
                }
                
                // The tenant always comes from the session, even when the operator is taken from
                // oprId.
                string TenantCode = ValueProc.AsString(MySession.Get(MySessionKey.TenantCode, true));
                if (TenantCode != "FC")
                {
                    UserAccount = UserAccount + "@" + TenantCode;
                }

                //流程引擎的默认密码设置
                //目前采取 统一的配置方式
                string ActivitiDefaultPassword = System.Configuration.ConfigurationManager.AppSettings["ActivitiDefaultPassword"];

                if (Activiti.RESTSevice.Identity.Identity.Login(ActivitiUrl, UserAccount, ActivitiDefaultPassword))
                {
                    Console.WriteLine("任务审批");

                    TwrInstRule.Entity inst = dbr.Wr.TwrInst.FindByIid(id);
                    if (inst == null)
                    {
                        msg.Code = 4;
                        msg.Message = "流程实例不存在";
                        return JObject.FromObject(msg).ToJson();
                    }
                    // PEId must parse to a positive number. A non-numeric PEId throws, and the
                    // outer catch turns that into Code -1.
                    if (inst.PEId == null || long.Parse(inst.PEId) <= 0)
                    {
                        msg.Code = 5;
                        msg.Message = "流程引擎实例(PEId)不存在";
                        return JObject.FromObject(msg).ToJson();
                    }

                    // loginName is the assignee whose tasks are searched, while UserAccount only
                    // authenticates the REST calls. The two differ when someone acts on another
                    // person's behalf.
                    TsUserRule.Entity user = dbr.Sys.TsUser.FindByIid(assigneeId);
                    string loginName = user.UserCode;

                    if (TenantCode != "FC")
                    {
                        loginName = loginName + "@" + TenantCode;
                    }

                    //2.获取当前步骤计数
                    Variable iStep = Activiti.RESTSevice.Runtime.Runtime.GetProcessVariable(ActivitiUrl, UserAccount, ActivitiDefaultPassword, inst.PEId, "step");
                    // The step comes from the engine's "step" variable. If that variable is
                    // missing or unparsable, inst.SeqPos is used. Example: a value of " 3 " trims
                    // and parses to 3.
                    int step = 0;
                    try {
                        step = int.Parse(iStep.value.Trim());
                    }
                    catch (Exception) { step = inst.SeqPos; }

                    //3.开始查询对应任务节点(userTask or cancelTask 二选一)
                    List<Activiti.RESTSevice.Runtime.Task> tasks = new List<Activiti.RESTSevice.Runtime.Task>();
                    // Cancel and abandon actions look for the assignee's "CancelTask" tasks, and
                    // every other action looks for "UserTask" ones. Up to 1000 tasks are returned
                    // in ascending id order.
                    if (condition=="Canceled" || condition=="Abandoned")
                    {
                        //象征性取消外层流程
                        tasks = Activiti.RESTSevice.Runtime.Runtime.QueryTasksByInstanceAndAssignee(ActivitiUrl, UserAccount, ActivitiDefaultPassword, inst.PEId, loginName, "CancelTask", "id", 0, 1000, "asc");
                    }
                    else
                    {
                        tasks = Activiti.RESTSevice.Runtime.Runtime.QueryTasksByInstanceAndAssignee(ActivitiUrl, UserAccount, ActivitiDefaultPassword, inst.PEId, loginName, "UserTask", "id", 0, 1000, "asc");
                    }
                    
                    int affectRows = 0;
                    // Only the SaveApproval call depends on this check. The Code 1 message below
                    // is set in every case and stays as the result when no task was found.
                    if (tasks.Count > 0)
                        affectRows = SaveApproval(id, step, assigneeId, condition, opinion);
                        msg.Code = 1;
                        msg.Message = "没有需要您审批的任务";
                        // Each matching task is submitted with the same condition and opinion, and
                        // the last task's outcome decides msg. Each failed submission calls
                        // DeleteApproval, which removes the local approval row and, for "ok", the
                        // step's Jumped rows.
                        if (affectRows > 0)
                        {
                            foreach (Activiti.RESTSevice.Runtime.Task task in tasks)
                            {
                                List<FormProperty2> properties = new List<FormProperty2>();
                                properties.Add(new FormProperty2("condition", condition));
                                properties.Add(new FormProperty2("opinion", opinion));
                                if (Activiti.RESTSevice.Form.Form.SubmitFormDataForTask(ActivitiUrl, UserAccount, ActivitiDefaultPassword, task.id, properties))
                                {
                                    Console.WriteLine("审批已成功");
                                    msg.Code = 0;
                                    msg.Message = "审批成功";
                                }
                                else
                                {
                                    msg.Code = 3;
                                    msg.Message = "审批失败";
                                    //出现异常要回滚审批记录
                                    DeleteApproval(id, step, assigneeId, condition, opinion);
                                }
                            }
                        }else if (tasks.Count > 0){
                            msg.Code = 2;
                            msg.Message = "审批意见保存失败";
                        }
                }
                else
                {
                    msg.Code = 1;
                    msg.Message = "流程引擎登录失败";
                }
            }
            catch (Exception ex)
            {
                msg.Code = -1;
                msg.Message = ex.Message;
            }
            return JObject.FromObject(msg).ToJson();
        }

        /// <summary>
        /// 中止
        /// </summary>
        /// <param name="id"></param>
        /// <param name="opinion"></param>
        /// <returns></returns>
        public static int Abandon(long id, string opinion)
        {
            // Returns 1 only when the instance does not exist. Otherwise it returns 0 and discards
            // Approve's JSON result.
            int affectRows = 0;
            //先检查流程实例信息
            TwrInstRule.Entity inst = dbr.Wr.TwrInst.FindByIid(id);
            if (inst == null)
            {
                affectRows = 1;
            }
            else
            {
                // The creator is passed both as assignee and as operator, and "Abandoned" makes
                // Approve search the creator's CancelTask tasks.
                ProcessBiz.Approve(id, inst.Creator, "Abandoned", opinion, inst.Creator);
            }
            return affectRows;
        }
        /// <summary>
        /// 记载流程审批日志
        /// </summary>
        /// <param name="id">实例</param>
        /// <param name="seq">步骤</param>
        /// <param name="assigneeId">审批人</param>
        /// <param name="condition">条件</param>
        /// <param name="opinion">意见</param>
        /// <returns></returns>
        public static int SaveApproval(long id, int seq, long assigneeId, string condition, string opinion)
        {
            // getInstStepId maps the sequence position to the step row id and gives the step
            // number through its out parameter. Both are stored on the approval row.
            int affectRows = 0;
            int step = 0;
            long InstStepId = getInstStepId(id, seq,out step);
            TwrInstStepApprovalRule.Entity approval = new TwrInstStepApprovalRule.Entity()
            {
                InstId = id,
                Seq = seq,
                Step = step,
                AssigneeId = assigneeId,
                Condition = condition,
                Opinion = opinion,
                OperatorId = ValueProc.AsLong(MySession.Get(MySessionKey.UserId, true)),
                OperateDate = DateTime.Now.AddSeconds(-5),
                InstStepId = InstStepId
            };

            // The returned count covers only this row. The extra rows added by AddGroupApproval
            // are not counted.
            affectRows = dbo.Insert(dbr.Wr.TwrInstStepApproval, approval).Execute();
            AddGroupApproval(id, seq, assigneeId, condition);
            return affectRows;
        }
        //添加加签的记录，每个加签的人都要有记录。
        private static int AddGroupApproval(long id, int seq, long assigneeId,string condition)
        {
            // For a case-insensitive "ok", every other assignee of the step who shares one of its
            // groups and has no approval row yet gets a "Jumped" row with an empty opinion.
            // Example: group G holds A, B and C, and A approves. B and C get Jumped rows unless
            // they already approved.
            int affectRows = 0;
            int step = 0;
            long stepId = getInstStepId(id, seq, out step);
            //如果是正常审批
            if (condition.ToLower().Equals("ok"))
            {
                //1.查出加签人
                var assignees = dbo.Select(dbr.Wr.TwrInstStepAssignee, o => new ColumnClip[] { o.GroupId })
                                    .Join(dbr.Wr.TwrInstStep,(a,b)=>a.InstStepId==b.Iid)
                                    .Where(a => a.InstStepId == stepId)
                                    .Distinct().SkipPower().ToDictList();
                // i starts at -1 and is incremented before each write, so the group ids fill slots
                // 0 to n-1.
                string[] groupIds = new string[assignees.Count];
                int i = -1;
                foreach (var ass in assignees)
                {
                    i++;
                    groupIds[i] = ass["GroupId"].ToString();
                }
                // The group filter uses every group assigned to the step, not only the approver's
                // group. The left join with IsNull(-1) == -1 keeps only users with no approval row
                // for this step.
                var assigneesOfGroup = dbo.Select(dbr.Wr.TwrInstStepAssignee, o => new ColumnClip[] { o.UserId })
                                    .Join(dbr.Wr.TwrInstStep, (a, b) => a.InstStepId == b.Iid)
                                    .LeftJoin(dbr.Wr.TwrInstStepApproval, (a, b) => dbr.Wr.TwrInstStep.Iid == b.InstStepId & a.UserId == b.AssigneeId)
                                    .Where(a => a.InstStepId == stepId && a.UserId != assigneeId && a.GroupId.In(groupIds) && dbr.Wr.TwrInstStepApproval.Iid.IsNull(-1) == -1)
                                    .Distinct().SkipPower().ToDictList();

                //2.循环加签
                foreach (var ass in assigneesOfGroup)
                {
                    //3.保存加签记录
                    TwrInstStepApprovalRule.Entity approval = new TwrInstStepApprovalRule.Entity()
                    {
                        InstId = id,
                        Seq = seq,
                        Step = step,
                        AssigneeId = (long)ass["UserId"],
                        Condition = "Jumped",
                        Opinion = "",
                        OperatorId = ValueProc.AsLong(MySession.Get(MySessionKey.UserId, true)),
                        OperateDate = DateTime.Now.AddSeconds(-5),
                        InstStepId = stepId
                    };
                    affectRows = dbo.Insert(dbr.Wr.TwrInstStepApproval, approval).Execute();
                }
            }
            

            // This is the count from the last insert only, and 0 when the condition is not "ok" or
            // nobody qualified.
            return affectRows;
        }
        //删除审批记录
        public static int DeleteApproval(long id, int seq, long assigneeId, string condition,string opinion)
        {
            // Deletes the assignee's row for this step and condition, which undoes SaveApproval.
            // The opinion does not affect which rows match.
            int affectRows = 0;
            int step = 0;
            long stepId = getInstStepId(id, seq, out step);
            affectRows = dbo.Delete(dbr.Wr.TwrInstStepApproval, a => a.InstStepId == stepId && a.AssigneeId == assigneeId && a.Condition == condition).Execute();
            //正常审批时一并删除加签记录
            if (condition.ToLower().Equals("ok"))
            {
                // For "ok", this also removes every Jumped row of the step, which undoes
                // AddGroupApproval.
                affectRows += dbo.Delete(dbr.Wr.TwrInstStepApproval, a => a.InstStepId == stepId && a.Condition == "Jumped").Execute();
            }
            return affectRows;
        }

        /// <summary>
        /// 处理气泡从TASK协商的流程
        /// </summary>
        /// <param name="id"></param>
        /// <param name="_step"></param>
        /// <param name="assigneeId"></param>
        /// <param name="srcAssigneeId"></param>
        /// <param name="destAssigneeId"></param>
        /// <param name="opinion"></param>
        /// <param name="AnnexIds"></param>
        /// <param name="AllowPR"></param>
        /// <returns></returns>
        public static string Negotiate(long id, int _step, long assigneeId, long srcAssigneeId, long destAssigneeId, string opinion, string AnnexIds = "",string AllowPR="")
        {
            MessageModel msg = new MessageModel();
            try
            {
                TwrInstRule.Entity inst = dbr.Wr.TwrInst.FindByIid(id);
                // A non-positive _step means "the instance's current step".
                if (_step <= 0)
                {
                    _step = inst.SeqPos;
                }

                //确保请求不会重复，只有当步骤一致时才允许做协商
                if (_step != inst.SeqPos)
                {
                    msg.Code = 2;
                    msg.Message = "协商请求已过期";
                    return JObject.FromObject(msg).ToJson();
                }

                //发起人的发起协商时才允许选择允许重新拟稿
                if (inst.Creator != destAssigneeId)
                {
                    AllowPR = "";
                }

                // SaveNegotiation returns 1 only when the insert produced an Iid. Any other result
                // gives Code 1.
                int ret = SaveNegotiation(id, _step, assigneeId, srcAssigneeId, destAssigneeId, opinion, AnnexIds, AllowPR);
                if (ret == 1)
                {
                    TsUserRule.Entity srcUser = dbr.Sys.TsUser.FindByIid(srcAssigneeId);
                    TsUserRule.Entity destUser = dbr.Sys.TsUser.FindByIid(destAssigneeId);
                    TwrInstStepRule.Entity step = dbo.SelectWhere(dbr.Wr.TwrInstStep, a => a.InstId == id && a.Seq == _step).ToEntity<TwrInstStepRule.Entity>();
                    TwrDefStepRule.Entity defstep = step.GetTwrDefStep();
                    //关闭原有的提示任务
                    List<Activiti.RESTSevice.Runtime.Task> informTasks = QueryInformTask(id, srcAssigneeId, destAssigneeId, step.Iid);
                    foreach (Activiti.RESTSevice.Runtime.Task informTask in informTasks)
                    {
                        CloseTaskInfo(long.Parse(informTask.id.Trim()), -1);
                    }

                    // FormData must be JSON with a Subject field. The step is named by its
                    // Description, or by its Name when the Description is empty.
                    JObject formObj = JObject.Parse(inst.FormData);
                    string subject = (string)formObj["Subject"];
                    //'【流程名称】的【步骤名称】步骤收到【审核人姓名】的协商意见，请处理。'
                    string content = "流程【" + subject + "】";
                    if (defstep.Description != null && defstep.Description != "")
                    {
                        content = content + "的【" + defstep.Description + "】步骤";
                    }
                    else
                    {
                        content = content + "的【" + defstep.Name + "】步骤";
                    }
                    content = content + "收到" + srcUser.UserName + "的协商意见，请处理。";
                    string refTitle = "流程【" + subject + "】收到协商。";
                    // On success the method returns InformTask's string directly instead of a
                    // MessageModel built here.
                    return InformTask(id, content, refTitle, destUser.UserCode, step.Iid, srcAssigneeId,_step);
                }
                else
                {
                    msg.Code = 1;
                    msg.Message = "协商意见保存失败";
                }
            }
            catch (Exception ex)
            {
                msg.Code = -1;
                msg.Message = ex.Message;
            }
            return JObject.FromObject(msg).ToJson();
        }

        /// <summary>
        /// 保存协商意见
        /// </summary>
        /// <param name="id">流程实例ID</param>
        /// <param name="seq">协商步骤</param>
        /// <param name="assigneeId">协商发信者ID</param>
        /// <param name="destAssigneeId">协商接收者ID</param>
        /// <param name="opinion">内容</param>
        /// <returns></returns>
        public static int SaveNegotiation(long id, int seq, long assigneeId, long srcAssigneeId, long destAssigneeId, string opinion, string annexIds="",string allowPR="")
        {
            int affectRows = 0;
            int step = 0;
            long InstStepId = getInstStepId(id, seq, out step);
            // IsAllowPR is 1 only for the exact string "1". Any other value, including the empty
            // default, stores 0.
            int _allowPR = 0;
            if (allowPR == "1")
            {
                _allowPR = 1;
            }
            TwrInstStepNegotiationRule.Entity negotiation = new TwrInstStepNegotiationRule.Entity()
            {
                InstId = id,
                Seq = seq,
                Step = step,
                AssigneeId = assigneeId,
                SrcAssigneeId = srcAssigneeId,
                DestAssigneeId = destAssigneeId,
                Content = opinion,
                Status = 0,
                CreatedDate = DateTime.Now,
                IsAllowPR = _allowPR,
                InstStepId=InstStepId
            };

            // Success is judged by negotiation.Iid being filled after the insert, not by the
            // affected row count. Status 0 marks the negotiation as open.
            dbo.Insert(dbr.Wr.TwrInstStepNegotiation, negotiation).Execute();
            if (negotiation.Iid > 0)
            {
                affectRows = 1;
                //保存关联附件
                if (annexIds != "")
                {
                    // Attachment ids are comma-separated, and each one is parsed and linked
                    // separately. Example: "12,x,15" links 12 and 15 with type "WRNgt" and skips
                    // "x".
                    string[] ids = annexIds.Split(',');
                    for (int i = 0; i < ids.Length; i++)
                    {
                        try
                        {
                            long annexId = long.Parse(ids[i]);
                            TsBusinessAnnexRule.Entity businessAnnex = new TsBusinessAnnexRule.Entity()
                            {
                                Type = "WRNgt",
                                BusinessId = negotiation.Iid,
                                AnnexId = annexId
                            };
                            dbo.Insert(dbr.Sys.TsBusinessAnnex, businessAnnex).Execute();
                        }catch(Exception){

                        }
                    }
                }
            }
            return affectRows;
        }

        //结束气泡从TASK协商的流程
        public static int EndNegotiation(long id,long assigneeId)
        {
            // Closes (Status 1, EndDate now) the open negotiations addressed to the assignee at
            // the instance's current step. Returns the number of rows updated.
            int affectRows = 0;

            TwrInstRule.Entity inst = dbr.Wr.TwrInst.FindByIid(id);

            affectRows = dbo.Update(dbr.Wr.TwrInstStepNegotiation, a => a.Status == 1 & a.EndDate == DateTime.Now,
                                           a => a.InstId == id && a.DestAssigneeId == assigneeId && a.Step == inst.SeqPos && a.Status == 0).Execute();
            
            return affectRows;
        }

        /// <summary>
        /// 获取流程当前办理人，支持会签和或签多办理人，返回PEIdentity中办理人样式的Json串
        /// </summary>
        /// <param name="id">流程实例ID</param>
        /// <returns></returns>
        public static string GetCurrentAssignee(long id)
        {
            // Selects steps of the instance that are ToApproval or WaitingAssignee. They are
            // joined to their assignees and left-joined to approvals by the same step and user.
            // Keeping only IsNull(-1) == -1 drops assignees who already approved.
            WhereClip where = new WhereClip();
            where &= dbr.Wr.TwrInstStep.InstId == id & (dbr.Wr.TwrInstStep.Status == (int)StepStatus.ToApproval | dbr.Wr.TwrInstStep.Status == (int)StepStatus.WaitingAssignee);
            where &= dbr.Wr.TwrInstStepApproval.Iid.IsNull(-1) == -1;
            // Each row holds the step Iid and AssigneeId, which is -1 when UserId is null.
            // Example: a step with assignees A and B, where A has approved, returns only B's row.
            var assignees = dbo.Select(dbr.Wr.TwrInstStep, o => o.Iid)
                              .Join(dbr.Wr.TwrInstStepAssignee, (a, b) => a.Iid == b.InstStepId, o => new ColumnClip[] { o.UserId.IsNull(-1).As("AssigneeId") })
                              .LeftJoin(dbr.Wr.TwrInstStepApproval, (a, b) => a.Iid == b.InstStepId & dbr.Wr.TwrInstStepAssignee.UserId == b.AssigneeId)
                              .Where(where)
                              .SkipPower()
                              .ToDictList();
            JArray jarr = JArray.FromObject(assignees);
            return jarr.ToJson();
        }
    }
}
