/*
 * Keeps versioned proofreading text, reassigns and closes workflow tasks, and lists a workflow
 * instance's pending assignees and notices, using the local database and a remote Activiti REST
 * engine. Reassign reads the instance's current sequence position and resolves the step row
 * through getInstStepId. It refuses once any approval exists for that step. Otherwise it moves the
 * original user's engine tasks to the new assignee, logs each moved task through SaveReassignLog
 * and rewrites the step assignee rows. Engine-facing methods build the engine login by appending
 * "@" plus the session tenant unless the tenant is "FC". They return a serialized MessageModel
 * whose Code reports the outcome.
 */
using Activiti.RESTSevice.Form;
using Activiti.RESTSevice.Identity;
using Activiti.RESTSevice.Models;
using Activiti.RESTSevice.Runtime;
using MyCmn;
using MyCon;
using MyEnt;
using MyEnt.WrGroup;
using MyEnt.SysGroup;
using MyEnt.KnGroup;
using Discuz.Common;
using MyOql;
using MyOql.Extensions;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Portal.Areas.OA.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;


namespace PortalBiz
{
    public partial class ProcessBiz
    {
        /// <summary>
        /// Finds the instance's newest proofreading record and then that record's newest detail
        /// row. msg.msg is set only when either lookup fails, so an empty message means the text
        /// was saved or was already unchanged.
        /// </summary>
        public static JsonMsg SaveProofreading(long id, string data)
        {
            JsonMsg msg = new JsonMsg();
            // IsNull(0) turns a missing record into 0, which the prid > 0 test below rejects.
            long prid = dbo.SkipPower(dbo.Select<TwrProofReadRule>(dbr.Wr.TwrProofRead,
            o => new ColumnClip(o.Iid.IsNull(0))).Where(o => o.InstId == id & o.IsNewest == 1).Take(1)).ToScalar();
            if (!(prid > 0))
            {
                msg.msg = "未查找到校稿记录！";
                return msg;
            }
            var entProofReadDetail = dbo.SkipPower(dbo.Select<TwrProofReadDetailRule>(dbr.Wr.TwrProofReadDetail)
                .Where(o => o.ProofReadId == prid & o.IsNewest == 1).Take(1)).ToEntity<TwrProofReadDetailRule.Entity>();
            if (entProofReadDetail == null)
            {
                msg.msg = "未查找到校稿详情！";
                return msg;
            }
            // Version is stored as text. int.Parse throws on a non-numeric value, and this method
            // does not catch the exception.
            int version = int.Parse(entProofReadDetail.Version);
            string previousData = entProofReadDetail.Data;
            if (previousData.Equals(data))//数据没变化，不更新校稿详情表
            {
            }
            else//数据有变化，先更新校稿详情表
            {
                // The new row gets the next version and keeps the old text as PreviousData. For
                // example, stored Version "3" gives a new row with Version "4".
                version = version + 1;
                var _ps = new TwrProofReadDetailRule.Entity
                {
                    ProofReadId = prid,
                    Version = version.ToString(),
                    CreatedTime = DateTime.Now,
                    PreviousData = previousData,
                    Data = data,
                    IsNewest = 1
                };
                var insert = dbo.Insert<TwrProofReadDetailRule>(dbr.Wr.TwrProofReadDetail, _ps).Execute();
                // Runs after the insert so the new row keeps IsNewest = 1. Every other detail row
                // of the same record whose version text differs is cleared to 0.
                var ret = dbo.Update<TwrProofReadDetailRule>(dbr.Wr.TwrProofReadDetail, o => o.IsNewest == 0,
                    o => o.ProofReadId == prid & o.Version != version.ToString()).Execute();
                // Copies the latest text into the instance's SearchText under a fixed language
                // tag.
                var retp = dbo.Update<TwrInstRule>(dbr.Wr.TwrInst, o => new TwrInstRule.Entity()
                {
                    SearchTextLanguage = "zh-CN.UTF-8@zh",
                    SearchText = data
                }, o => o.Iid == id).Execute();
            }
            return msg;
        }
        public static string ExitProofreading(long id)
        {
            // Moves the instance's status-1 proofreading records to status 2, then returns
            // whatever GetProofreadingInfo produces for the same id.
            int ret = dbo.Update<TwrProofReadRule>(dbr.Wr.TwrProofRead, o => o.Status == 2, o => o.InstId == id & o.Status == 1).Execute();
            return GetProofreadingInfo(id);
        }

        /// <summary>
        /// 改派流程当前步骤的任务
        /// </summary>
        /// <param name="id">流程ID</param>
        /// <param name="userId">原责任人ID</param>
        /// <param name="assigneeId">改派责任人ID</param>
        /// <returns></returns>
        public static string Reassign(long id, long userId, long assigneeId)
        {
            MessageModel msg = new MessageModel();
            try
            {
                //从实例信息Step获取
                int seq = dbo.SkipPower(dbo.Select<TwrInstRule>(dbr.Wr.TwrInst, o => o.SeqPos)
                    .Where(o => o.Iid == id)).ToScalar();
                //获取流程步骤ID
                int step = 0;
                // Returns -1 when no step row matches or the lookup throws. The out value step is
                // the step number used below to count approvals.
                long stepId = getInstStepId(id, seq, out step);
                if (stepId < 0)
                {
                    msg.Code = 4;
                    msg.Message = "获取流程步骤失败";
                }
                else
                {
                    //流程步骤审批
                    int approvalCount = dbo.SkipPower(dbo.Select<TwrInstStepApprovalRule>(dbr.Wr.TwrInstStepApproval,
                        o => o.Count()).
                        Join<TwrInstStepRule>(dbr.Wr.TwrInstStep, (a, b) => a.InstStepId == b.Iid).
                        Where(o => o.InstId == id & o.Step == step)).ToScalar();
                    // Any approval row joined to this instance and step number blocks reassignment
                    // with Code 1, before the engine is contacted.
                    if (approvalCount > 0)
                    {
                        //已处理数量大于0，不允许改派
                        msg.Code = 1;
                        msg.Message = "不允许改派";
                    }
                    else
                    {
                        string ActivitiUrl = System.Configuration.ConfigurationManager.AppSettings["ActivitiUrl"];
                        TsUserRule.Entity entUser = dbr.Sys.TsUser.FindByIid(userId);
                        string TenantID = ValueProc.AsString(MySession.Get(MySessionKey.TenantID, true));
                        // Builds the engine login from the user code. For example, user code "abc"
                        // with tenant "T1" becomes "abc@T1", and with tenant "FC" it stays "abc".
                        string userCode = entUser.UserCode + (TenantID != "FC" ? "@" + TenantID : "");
                        string password = System.Configuration.ConfigurationManager.AppSettings["ActivitiDefaultPassword"];
                        // Logs in as the original assignee with the shared default password from
                        // configuration. The same credentials are passed again to each engine call
                        // below.
                        if (Activiti.RESTSevice.Identity.Identity.Login(ActivitiUrl, userCode, password))
                        {
                            TwrInstRule.Entity entTwrInst = dbr.Wr.TwrInst.FindByIid(id);
                            TsUserRule.Entity entAssignee = dbr.Sys.TsUser.FindByIid(assigneeId);
                            string assigneeCode = entAssignee.UserCode + (TenantID != "FC" ? "@" + TenantID : "");
                            //从主人变成从属，修改task
                            List<Task> lstTask = new List<Task>();
                            // Asks for tasks of type UserTask in the engine process instance PEId
                            // that are assigned to the original user. It passes 0 and 1000 as
                            // paging arguments and sorts by id ascending.
                            lstTask = Runtime.QueryTasksByInstanceAndAssignee(ActivitiUrl, userCode, password, entTwrInst.PEId,
                                userCode, "UserTask", "id", 0, 1000, "asc");
                            // With no tasks found, nothing is changed in the engine or the
                            // database.
                            if (lstTask.Count <= 0)
                            {
                                msg.Code = 1;
                                msg.Message = "不允许改派";
                            }
                            else
                            {
                                foreach (Task tk in lstTask)
                                {
                                    //改派任务
                                    Task newTask = Runtime.UpdateTask(ActivitiUrl, userCode, password, tk.id, assigneeCode);
                                    // A log entry is written only when the task returned by the
                                    // engine carries the new assignee code. Other tasks are
                                    // skipped and the loop continues.
                                    if (newTask.assignee == assigneeCode)//需要添加转派日志
                                    {
                                        int add = SaveReassignLog(id, newTask.id, userId, assigneeId);
                                    }
                                }
                                //修改流程表
                                //从实例步骤责任人里获取,改派后，数据库中的责任人应该去掉
                                int upd = dbo.Update<TwrInstStepAssigneeRule>(dbr.Wr.TwrInstStepAssignee,
                                    o => new TwrInstStepAssigneeRule.Entity { UserId = assigneeId },
                                    o => o.InstStepId == stepId & o.UserId == userId).Execute();
                                //从实例步骤附加责任人里获取
                                int upd2 = dbo.Update<TwrInstStepAssigneeAddedRule>(dbr.Wr.TwrInstStepAssigneeAdded,
                                    o => new TwrInstStepAssigneeAddedRule.Entity { UserId = assigneeId },
                                    o => o.InstStepId == stepId & o.UserId == userId).Execute();
                                // Both assignee tables are updated whatever the engine returned
                                // for each task. Success needs at least one changed row across the
                                // two tables. For example, a user listed only as an added assignee
                                // gives upd 0 and upd2 1, which still yields Code 0.
                                if (upd + upd2 <= 0)
                                {
                                    //数据库表修改失败
                                    msg.Code = 5;
                                    msg.Message = "修改责任人失败";
                                }
                                else
                                {
                                    msg.Code = 0;
                                    msg.Message = "改派成功";
                                }
                            }
                        }
                        else
                        {
                            msg.Code = 1;
                            msg.Message = "流程引擎登录失败";
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // Any exception thrown in the steps above, including from the engine calls, is
                // reported as Code -1 with its message.
                msg.Code = -1;
                msg.Message = err.Message;
            }
            return JsonHelper.ToJson(JObject.FromObject(msg));
        }

        /// <summary>
        /// 改派日志
        /// </summary>
        /// <param name="id">流程ID</param>
        /// <param name="taskId">任务ID</param>
        /// <param name="userId">原责任人ID</param>
        /// <param name="assigneeId">改派责任人ID</param>
        /// <returns></returns>
        private static int SaveReassignLog(long id, string taskId, long userId, long assigneeId)
        {
            // Returns the row count of the main operation-record insert. The detail row is added
            // only when that count is positive.
            int ret = 0;
            //1.插入操作记录
            var entOprRecord = new TlgOprRecordRule.Entity
            {
                BusinessType = "Process",
                BusinessId = id,
                OprCode = "Reassign",
                Creator = userId,
                CreatedDate = DateTime.Now
            };
            ret = dbo.Insert<TlgOprRecordRule>(dbr.Kn.TlgOprRecord, entOprRecord).Execute();
            //2.插入操作记录详情
            if (ret > 0)
            {
                // Uses entOprRecord.Iid after the insert as the parent id of the detail row.
                var entOprRecordExtend = new TlgOprRecordExtendRule.Entity
                {
                    ORId = entOprRecord.Iid,
                    Key = "Detail",
                    Value = "{\"TaskId\":" + taskId + ",\"UserId\":" + userId.ToString() + ",\"AssigneeId\":" + assigneeId.ToString() + "}",
                    CreatedDate = DateTime.Now
                };
                int add = dbo.Insert<TlgOprRecordExtendRule>(dbr.Kn.TlgOprRecordExtend, entOprRecordExtend).Execute();
            }
            // The detail insert's result is not reflected in the return value.
            return ret;
        }

        /// <summary>
        /// 获取流程步骤的责任人信息From StepAssignee
        /// </summary>
        /// <param name="id">流程ID</param>
        /// <returns></returns>
        public static string GetProcessActiveAssignee(long id)
        {
            // Unions two queries, one over the main step assignees and one over the added step
            // assignees. In both, the step must match the instance's SeqPos and the instance
            // status must lie between 1 and 4. The left join to approvals with IsNull(-1) == -1
            // keeps only users who have no approval row yet. Each row yields the user id as Id and
            // the user name as Text.
            var retp = dbo.SkipPower(dbo.Select<TwrInstStepAssigneeRule>(dbr.Wr.TwrInstStepAssignee,
                o => o.UserId.As("Id")).
                Join<TwrInstStepRule>(dbr.Wr.TwrInstStep, (a, b) => a.InstStepId == b.Iid).
                Join<TwrInstRule>(dbr.Wr.TwrInst, (a, b) => dbr.Wr.TwrInstStep.InstId == b.Iid & dbr.Wr.TwrInstStep.Seq == b.SeqPos).
                Join<TsUserRule>(dbr.Sys.TsUser, (a, b) => a.UserId == b.Iid, o => o.UserName.As("Text")).
                LeftJoin<TwrInstStepApprovalRule>(dbr.Wr.TwrInstStepApproval, (a, b) => dbr.Wr.TwrInstStep.Iid == b.InstStepId & b.AssigneeId == a.UserId).
                Where(dbr.Wr.TwrInst.Iid == id & dbr.Wr.TwrInst.Status.Between(1, 4) &
                dbr.Wr.TwrInstStepApproval.Iid.IsNull(-1) == -1).
                Union(dbo.Select<TwrInstStepAssigneeAddedRule>(dbr.Wr.TwrInstStepAssigneeAdded,
                o => o.UserId.As("Id")).
                Join<TwrInstRule>(dbr.Wr.TwrInst, (a, b) => a.InstId == b.Iid & a.Step == b.SeqPos).
                Join<TsUserRule>(dbr.Sys.TsUser, (a, b) => a.UserId == b.Iid, o => o.UserName.As("Text")).
                LeftJoin<TwrInstStepApprovalRule>(dbr.Wr.TwrInstStepApproval, (a, b) => b.InstId == a.InstId & b.Seq == a.Step & b.AssigneeId == a.UserId).
                Where(dbr.Wr.TwrInst.Iid == id & dbr.Wr.TwrInst.Status.Between(1, 4) &
                dbr.Wr.TwrInstStepApproval.Iid.IsNull(-1) == -1)))
                .ToDictList();

            string retStr = JsonHelper.ToJson(JArray.FromObject(retp));
            // Renames the keys by text replacement on the serialized JSON, giving entries such as
            // {"id":7,"text":"name"}.
            retStr = retStr.Replace(@"""Id""", @"""id""");
            retStr = retStr.Replace(@"""Text""", @"""text""");
            return retStr;
        }

        /// <summary>
        /// 强制关闭任务
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="condition">流程修改条件，如14006.DEF</param>
        /// <returns></returns>
        public static string CloseTask(long taskId, string condition, long oprId = -10000L)
        {
            MessageModel msg = new MessageModel();
            try
            {
                string url = System.Configuration.ConfigurationManager.AppSettings["ActivitiUrl"];
                string userCode = "";
                // A negative oprId, including the default -10000, uses the session's user code.
                // Any other value looks the user up by id.
                if (oprId < 0)
                {
                    userCode = ValueProc.AsString(MySession.Get(MySessionKey.UserCode, true));
                }
                else
                {
                    userCode = dbr.Sys.TsUser.FindByIid(oprId).UserCode;
                }
                string TenantID = ValueProc.AsString(MySession.Get(MySessionKey.TenantID, true));
                // Applies the same tenant suffix rule as Reassign.
                if (TenantID != "FC") userCode = userCode + "@" + TenantID;
                string password = System.Configuration.ConfigurationManager.AppSettings["ActivitiDefaultPassword"];
                if (Activiti.RESTSevice.Identity.Identity.Login(url, userCode, password))
                {
                    //提交表单，需提前获取条件
                    Console.WriteLine("关闭任务");
                    List<FormProperty2> lstFormProperty = new List<FormProperty2>();
                    // The condition string is passed unchanged as the single form property named
                    // "condition".
                    lstFormProperty.Add(new FormProperty2("condition", condition));
                    // Submits the form for the task under the logged-in user. Code 0 with an empty
                    // message means success, 3 means the submission failed and 1 means the login
                    // failed.
                    if (Form.SubmitFormDataForTask(url, userCode, password, taskId.ToString(), lstFormProperty))
                    {
                        Console.WriteLine("成功关闭");
                        //后续处理
                        msg.Code = 0;//成功
                        msg.Message = "";
                    }
                    else
                    {
                        msg.Code = 3;
                        msg.Message = "关闭失败";
                    }
                }
                else
                {
                    msg.Code = 1;
                    msg.Message = "流程引擎登录失败";
                }
            }
            catch (Exception err)
            {
                msg.Code = -1;
                msg.Message = err.Message;
            }
            return JsonHelper.ToJson(JObject.FromObject(msg));
        }
        public static string GetNotice(long noticeId)
        {
            // Stays empty when no notice row matches noticeId. Otherwise it becomes the row
            // serialized as a JSON object.
            string retStr = "";

            var ret = dbo.SkipPower(dbo.Select<TwrTaskWakeRule>(dbr.Wr.TwrTaskWake).
                Where(o => o.Iid == noticeId)).ToDictionary();
            if (ret != null)
            {
                JObject ccs = JObject.FromObject(ret);
                retStr = JsonHelper.ToJson(ccs);
            }
            return retStr;
        }

        /// <summary>
        /// Looks up the first step row whose InstId and Seq match. IsNull(0) turns null Iid or Step
        /// columns into 0.
        /// </summary>
        private static long getInstStepId(long id, int seq, out int step)
        {
            long stepId = -1;
            step = 0;
            try
            {
                var retpStep = dbo.SkipPower(dbo.Select<TwrInstStepRule>(dbr.Wr.TwrInstStep, o => o.Iid.IsNull(0), o => o.Step.IsNull(0)).
                    Where(o => o.InstId == id & o.Seq == seq).Take(1)).ToDictionary();
                if (retpStep != null)
                {
                    // Both casts unbox the stored values. If either value has another type, the
                    // cast throws and the catch resets stepId to -1, even when stepId was already
                    // assigned.
                    stepId = (long)retpStep["Iid"];
                    step = (int)retpStep["Step"];
                }
            }
            catch (Exception) { stepId = -1; }
            // A matching row whose Iid is null returns 0. Reassign accepts that value because it
            // only rejects results below zero.
            return stepId;
        }
    }
}
