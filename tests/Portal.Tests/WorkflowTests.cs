/*
 * Tests of the ProcessBiz workflow endpoints, each working on its own block of ids (79000, 79100,
 * … 79950, 9733000) so that users, definitions and instances of one test are never found by
 * another. Setup seeds three users and a definition, Draft creates an instance and adds step
 * assignees, and Approve posts a decision and returns its numeric Code. The tests follow instances
 * through start, to-do and done lists, approval, reassignment, rejection, withdrawal, negotiation,
 * proofreading and history. Several checks change timestamps or statuses directly in the database
 * to reach states the endpoints would need real time for. One test also reads the engine's own
 * runtime table through a second connection.
 */
using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Portal.Tests
{
    [Collection("portal")]
    public class WorkflowTests
    {
        readonly PortalHost host;
        public WorkflowTests(PortalHost host) { this.host = host; }

        /// <summary>Users base+1..base+3 (codes wf{base}a..c) and a definition base of the given steps; returns its id.</summary>
        static long Setup(long b, int steps = 1)
        {
            // @p0 is the base b and @p1 the number of steps. For b=79100 this makes users 79101 to
            // 79103 with codes wf79100a to wf79100c, all in department 1 and none admin, plus
            // definition 79100 with one step row per number from 1 to steps.
            PortalHost.Sql(@"INSERT INTO ""TsUser"" (""Iid"",""UserCode"",""UserName"",""DepartmentID"",""IsAdmin"",""IsDisabeld"")
                VALUES (@p0+1,'wf'||@p0||'a','甲',1,0,0),(@p0+2,'wf'||@p0||'b','乙',1,0,0),(@p0+3,'wf'||@p0||'c','丙',1,0,0);
                INSERT INTO ""TwrDef"" (""Iid"",""ClsId"",""Name"",""Version"") VALUES (@p0,@p0,'请假','1');
                INSERT INTO ""TwrDefStep"" (""DefId"",""Step"",""Name"",""Description"") SELECT @p0,s,'审核','部门审核' FROM generate_series(1,@p1) s", b, steps);
            // The definition id equals the base, so callers use the returned value as the
            // definition id.
            return b;
        }

        /// <summary>Drafts an instance with the assignees added to step 1 (and to step 2 when given).</summary>
        long Draft(long def, string subject, string assignees, string type = "Leave", string step2 = null)
        {
            // The business id lies between def*10 and def*10+8; for def 79100 that is 791000 to
            // 791008. The reply text is the new instance id.
            long id = long.Parse(host.GetText($"ProcessBiz/CreateProcess?type={type}&businessId={def * 10 + new Random().Next(9)}&defId={def}"
                + "&formData=" + Uri.EscapeDataString("{\"Subject\":\"" + subject + "\"}")));
            // A null assignees list adds no one, and a null step2 stops the loop after step 1.
            // Every add must return "1"; for example, the arguments "79101,79102" and null add
            // both users to step 1 only.
            string[] steps = { assignees, step2 };
            for (int i = 0; i < 2 && steps[i] != null; i++)
                Assert.Equal("1", host.GetText($"ProcessBiz/SaveProcessStepAssigneeAdded?id={id}&step={i + 1}&assigneeIds={steps[i]}"));
            return id;
        }

        /// <summary>
        /// The Code of the reply: 0 on success, and other values for refusals, as the tests below
        /// show.
        /// </summary>
        int Approve(long id, long assignee, string condition = "OK", string opinion = "同意") =>
            (int)J(host.GetText($"ProcessBiz/Approve?id={id}&assigneeId={assignee}&condition={condition}&opinion={opinion}"))["Code"];

        static JObject J(string s) => JObject.Parse(s);

        [Fact]
        public void Flow_draft_start_todo_reassign_approve_done_history()
        {
            // Two steps, with users a and b added to both.
            long def = Setup(79100, 2);
            host.Login();
            long id = Draft(def, "请假单79100", "79101,79102", "Leave", "79101,79102");
            // Code 0: the instance is started and tasks exist for the step-1 assignees.
            Assert.Equal(0, (int)J(host.GetText($"ProcessBiz/Start?id={id}"))["Code"]);
            // Each assignee sees it: REST and SQL to-do lists
            var todo = J(host.GetText("ProcessBiz/TaskToDoQuery?page=1&rows=10&UserCode=wf79100a&needCount=1"));
            Assert.Equal("请假单79100", (string)todo["rows"][0]["Description"]);
            Assert.Equal(1, (int)todo["total"]);
            // TaskToDoQuery1 is the SQL-based list; it must find the same instance for b.
            var todo1 = J(host.GetText("ProcessBiz/TaskToDoQuery1?page=1&rows=10&UserCode=wf79100b&needCount=1"));
            Assert.Equal("请假单79100", (string)todo1["rows"][0]["Description"]);
            // Count shows the to-do count of the user who is logged in, so the test logs in as a
            // and then back to the default user.
            host.Login("wf79100a");
            Assert.Contains("待办任务(1)", host.GetText("ProcessBiz/Count"));
            host.Login();
            // ProcessInvolved lists the instances in which the given user takes part.
            Assert.Contains("请假单79100", host.GetText("ProcessBiz/ProcessQuery?page=1&rows=10&UserId=79101&Type=ProcessInvolved&QueryString="));
            // Reassign b's step to c before anyone approves, then a and c approve
            Assert.Equal(0, (int)J(host.GetText($"ProcessBiz/Reassign?id={id}&userId=79102&assigneeId=79103"))["Code"]);
            Assert.Empty(J(host.GetText("ProcessBiz/TaskToDoQuery?page=1&rows=10&UserCode=wf79100b"))["rows"]);
            Assert.Equal(0, Approve(id, 79101));
            // an hour on, the half-approved step is still one step
            PortalHost.Sql(@"UPDATE ""TwrInst"" SET ""ModifiedDate""=now()-interval '1 hour' WHERE ""Iid""=@p0", id);
            Assert.Equal(0, (int)J(host.GetText($"ProcessBiz/CheckProcessSteps?Id={id}"))["Code"]);
            host.Login("wf79100c");  // c approves its own task
            Assert.Equal(0, Approve(id, 79103, "OK", "可以"));
            host.Login();
            // step 2: both its assignees see the task (REST and SQL) and approve
            Assert.Equal("请假单79100", (string)J(host.GetText("ProcessBiz/TaskToDoQuery?page=1&rows=10&UserCode=wf79100a"))["rows"][0]["Description"]);
            Assert.Contains("请假单79100", host.GetText("ProcessBiz/TaskToDoQuery1?page=1&rows=10&UserCode=wf79100b"));
            // At step 2 a and b both approve, which completes the instance.
            Assert.Equal(0, Approve(id, 79101));
            Assert.Equal(0, Approve(id, 79102));
            // Done lists (REST and SQL), history and the header
            Assert.Equal("请假单79100", (string)J(host.GetText("ProcessBiz/TaskDoneQuery?page=1&rows=10&UserCode=wf79100c&Subject="))["rows"][0]["Description"]);
            Assert.Contains("请假单79100", host.GetText("ProcessBiz/TaskDoneQuery1?page=1&rows=10&UserCode=wf79100a"));
            var history = host.GetText($"ProcessBiz/GetProcessStepsAndApprovals?Id={id}");
            Assert.Contains("同意", history);
            Assert.Contains("可以", history);
            Assert.Contains("已通过", host.GetText($"ProcessBiz/GetProcess?processId={id}"));
            // Four approvals: a and c at step 1, then a and b at step 2.
            Assert.Equal(4, (int)J(host.GetText($"ProcessBiz/GetProcessApprovals?Id={id}"))["total"]);
            Assert.Contains("可以", host.GetText($"ProcessBiz/GetProcessStepAndApproval?Id={id}"));
            // The instance had two steps.
            Assert.Equal(2, (int)J(host.GetText($"ProcessBiz/GetProcessSteps?Id={id}"))["total"]);
        }

        [Fact]
        public void Start_and_approve_and_reassign_refusals()
        {
            long def = Setup(79200);
            host.Login();
            // An unknown instance gives Code 4, both to Start and to Approve.
            Assert.Equal(4, (int)J(host.GetText("ProcessBiz/Start?id=99999999"))["Code"]);
            Assert.Equal(4, (int)J(host.GetText("ProcessBiz/Approve?id=99999999&assigneeId=79201&condition=OK&opinion=x"))["Code"]);
            long id = Draft(def, "单79200", "79201,79202");
            host.GetText("Account/Logout");  // the engine takes no account without a user code
            Assert.Equal("流程引擎登录失败", (string)J(host.GetText($"ProcessBiz/Start?id={id}"))["Message"]);
            host.Login();
            Assert.Equal(0, (int)J(host.GetText($"ProcessBiz/Start?id={id}"))["Code"]);
            // Starting an instance a second time gives Code 5.
            Assert.Equal(5, (int)J(host.GetText($"ProcessBiz/Start?id={id}"))["Code"]);
            // c has no task on this process
            Assert.Equal("没有需要您审批的任务", (string)J(host.GetText($"ProcessBiz/Approve?id={id}&assigneeId=79203&condition=OK&opinion=x"))["Message"]);
            Assert.Equal(0, Approve(id, 79201));
            // once a step has an approval its other assignees can no longer be reassigned
            Assert.Equal("不允许改派", (string)J(host.GetText($"ProcessBiz/Reassign?id={id}&userId=79202&assigneeId=79203"))["Message"]);
            // Reassignment was refused, so b is still listed as an active assignee.
            Assert.Contains("\"text\":\"乙\"", host.GetText($"ProcessBiz/GetProcessActiveAssignee?id={id}"));
            // the creator withdraws it
            Assert.Equal("1", host.GetText("ProcessBiz/Abandon?id=99999999&opinion=x"));
            Assert.Equal("0", host.GetText($"ProcessBiz/Abandon?id={id}&opinion=撤回"));
            Assert.Contains("单79200", host.GetText("ProcessBiz/ProcessQuery?page=1&rows=10&UserId=1&Type=ProcessWithdrawed&QueryString=79200"));
            Assert.Empty(J(host.GetText("ProcessBiz/TaskToDoQuery?page=1&rows=10&UserCode=wf79200b"))["rows"]);
            // another is rejected at step 1: it ends with the other assignee's task
            id = Draft(def, "驳回79200", "79201,79202", "Trip");
            host.GetText($"ProcessBiz/Start?id={id}");
            Assert.Equal(0, Approve(id, 79202, "Rejected"));
            Assert.Contains("驳回79200", host.GetText("ProcessBiz/ProcessQuery?page=1&rows=10&UserId=1&Type=ProcessRejected&QueryString=79200"));
            // Count now shows one rejected process for the logged-in creator, and a's task on the
            // rejected instance has been removed.
            Assert.Contains("驳回流程(1)", host.GetText("ProcessBiz/Count"));
            Assert.Empty(J(host.GetText("ProcessBiz/TaskToDoQuery?page=1&rows=10&UserCode=wf79200a"))["rows"]);
        }

        [Fact]
        public void Draft_again_business_lookup_added_assignees_and_step_check()
        {
            Setup(79300);
            host.Login();
            // reviewerIds lists 79301, 79302 and user 2; the body is an empty form.
            string create = "ProcessBiz/CreateProcess?type=Trip&businessId=93001&formData=%7B%7D&defId=79300&reviewerIds=79301,79302,2";
            long id = long.Parse(host.GetText(create));
            Assert.Equal(id, long.Parse(host.GetText(create)));  // a draft is updated, not added again
            Assert.Equal(id, long.Parse(host.GetText("ProcessBiz/GetProcessIdByBusiness?type=Trip&businessId=93001")));
            // An unknown business gives "-1".
            Assert.Equal("-1", host.GetText("ProcessBiz/GetProcessIdByBusiness?type=Trip&businessId=93002"));
            // reviewers go to step 2; the disabled user 2 is skipped
            string added = host.GetText($"ProcessBiz/GetProcessStepAssigneeAdded?id={id}&step=2&type=1");
            Assert.Contains("79301", added);
            // No entry may end in the value 2, so user 2 is not among the assignees.
            Assert.DoesNotContain(":2}", added);
            // Code 0 from CheckProcessSteps for the draft.
            Assert.Equal(0, (int)J(host.GetText($"ProcessBiz/CheckProcessSteps?Id={id}"))["Code"]);
            // a finished instance is drafted again as a new version
            PortalHost.Sql(@"UPDATE ""TwrInst"" SET ""Status""=5 WHERE ""Iid""=@p0", id);
            long id2 = long.Parse(host.GetText(create));
            Assert.NotEqual(id, id2);
            // The new instance lists exactly one older version.
            Assert.Equal(1, (int)J(host.GetText($"ProcessBiz/GetOldVersions?Id={id2}"))["total"]);
        }

        [Fact]
        public void Header_control_and_engine_id_of_a_started_process()
        {
            long def = Setup(79400);
            // the definition's step goes to the post 经理, which user 1 holds
            PortalHost.Sql(@"INSERT INTO ""TsStation"" (""Iid"",""StationName"") VALUES (79400,'经理');
                INSERT INTO ""TsStationUser"" (""Iid"",""StationID"",""Buid"",""UserID"") VALUES (79400,79400,1,1);
                INSERT INTO ""TwrDefStepCls"" (""Iid"",""DefId"",""Step"",""Name"") VALUES (79400,79400,1,'审核');
                INSERT INTO ""TwrDefStepAssigneeCls"" (""DefStepId"",""StationId"",""BUId"") VALUES (79400,79400,1)");
            host.Login();
            long id = Draft(def, "单79400", "79401");
            // Before Start the flag is the string "0"; after Start it is 1, because the post
            // holder (user 1, who is logged in) has a task.
            Assert.Equal("0", (string)J(host.GetText($"ProcessBiz/GetControlInfo?id={id}"))["IsApproveAllowed"]);
            host.GetText($"ProcessBiz/Start?id={id}");
            Assert.Equal(1, (int)J(host.GetText($"ProcessBiz/GetControlInfo?id={id}"))["IsApproveAllowed"]);
            // The current assignee is user 1, who holds the post set on the step.
            Assert.Contains("\"AssigneeId\":1", host.GetText($"ProcessBiz/GetCurrentAssignee?id={id}"));
            Assert.Equal("Leave", (string)J(host.GetText($"ProcessBiz/GetBusiness?processId={id}"))["BusinessType"]);
            Assert.Equal("admin", (string)J(host.GetText($"ProcessBiz/GetProcessCreator?processId={id}"))["UserCode"]);
            // The applying department is 1, the department of the creator.
            Assert.Equal("1", host.GetText($"ProcessBiz/GetProcessApplyDeptID?processId={id}"));
            Assert.Equal("审批中", (string)J(host.GetText($"ProcessBiz/GetBasicInfo?id={id}"))["ProcessData"]["StatusName"]);
            // PEId is the engine's instance id; both lookups must map it back to this instance,
            // and an unknown PEId gives "-1".
            string peId = (string)PortalHost.Sql(@"SELECT ""PEId"" FROM ""TwrInst"" WHERE ""Iid""=@p0", id);
            Assert.Equal(id.ToString(), host.GetText("ProcessBiz/GetProcessIdByPEId?PEId=" + peId));
            Assert.Equal(id.ToString(), (string)J(host.GetText("ProcessBiz/GetProcessIdByHistoricInfoPEId?PEId=" + peId))["Message"]);
            Assert.Equal("-1", host.GetText("ProcessBiz/GetProcessIdByPEId?PEId=99999999"));
            // The business URL is the process page with the instance id.
            Assert.Equal("/portal/oa/process/process.aspx?id=" + id, host.GetText($"ProcessBiz/GetBusinessUrl?id={id}"));
            Assert.Contains("单79400", host.GetText("ProcessBiz/ProcessQuery?page=1&rows=10&UserId=1&Type=ProcessStarted&QueryString=79400"));
            Assert.Contains("单79400", host.GetText("ProcessBiz/ProcessQuery?page=1&rows=50&UserId=1&Type=ProcessAll&QueryString="));
            // SUId is the TsStationUser row 79400, which links the post to unit 1.
            Assert.Equal("1", host.GetText($"ProcessBiz/SaveProcessSU?id={id}&SUId=79400"));
            // GetSUInfo joins post and unit with three dashes; GetProcessStationAndBU and
            // GetBasicInfo join them with four.
            Assert.Equal("经理---总公司", host.GetText($"ProcessBiz/GetSUInfo?processId={id}"));
            Assert.Equal("经理----总公司", host.GetText($"ProcessBiz/GetProcessStationAndBU?processId={id}"));
            Assert.Equal("经理----总公司", (string)J(host.GetText($"ProcessBiz/GetBasicInfo?id={id}"))["StationAndBU"]);
            // the added assignee approves: the post's holder is passed over
            Assert.Equal(0, Approve(id, 79401));
            Assert.Contains("admin|管理员|Jumped|", host.GetText($"ProcessBiz/GetProcessStepsAndApprovals?Id={id}"));
        }

        [Fact]
        public void One_approval_passes_a_step_for_its_post_holders_on_the_engine_too()
        {
            long def = Setup(79000, 2);
            // step 1 goes to the post 组长 (a and b), step 2 to the posts 主管 (c) and 经理 (a)
            PortalHost.Sql(@"INSERT INTO ""TsStation"" (""Iid"",""StationName"") VALUES (79000,'组长'),(79001,'主管'),(79002,'经理');
                INSERT INTO ""TsStationUser"" (""Iid"",""StationID"",""Buid"",""UserID"") VALUES (79000,79000,1,79001),(79001,79000,1,79002),(79002,79001,1,79003),(79003,79002,1,79001);
                INSERT INTO ""TwrDefStepCls"" (""Iid"",""DefId"",""Step"",""Name"") VALUES (79000,79000,1,'审核'),(79001,79000,2,'审批');
                INSERT INTO ""TwrDefStepAssigneeCls"" (""DefStepId"",""StationId"",""BUId"") VALUES (79000,79000,1),(79001,79001,1),(79001,79002,1)");
            host.Login();
            // No assignees are added, so only the post holders of each step get tasks.
            long id = Draft(def, "组79000", null);
            host.GetText($"ProcessBiz/Start?id={id}");
            // a approves step 1 for the post, which closes b's task and opens step 2.
            Assert.Equal(0, Approve(id, 79001));
            // b was passed over with a: b's task is gone, the step-2 holders have theirs
            Assert.Empty(J(host.GetText("ProcessBiz/TaskToDoQuery?page=1&rows=10&UserCode=wf79000b"))["rows"]);
            Assert.Contains("组79000", host.GetText("ProcessBiz/TaskToDoQuery1?page=1&rows=10&UserCode=wf79000c"));
            // c approves step 2 alone, even though a holds the second post of that step, and the
            // instance is done.
            Assert.Equal(0, Approve(id, 79003));
            Assert.Contains("已通过", host.GetText($"ProcessBiz/GetProcess?processId={id}"));
            // The engine database lives on the same server as the "rt" connection, under a
            // database name with "Activiti" in place of "RuntimeC".
            string bpm = System.Configuration.ConfigurationManager.ConnectionStrings["rt"].ConnectionString.Replace("RuntimeC", "Activiti");
            using (var conn = new Npgsql.NpgsqlConnection(bpm))
            using (var cmd = new Npgsql.NpgsqlCommand("SELECT count(*) FROM ACT_RU_TASK WHERE PROC_INST_ID_ = @p0", conn))
            {
                conn.Open();
                cmd.Parameters.AddWithValue("p0", PortalHost.Sql(@"SELECT ""PEId"" FROM ""TwrInst"" WHERE ""Iid""=@p0", id));
                // No runtime task is left for the instance in the engine.
                Assert.Equal(0L, (long)cmd.ExecuteScalar());
            }
            // each step is timed from its own start: an hour each, once step 1 is moved an hour back
            PortalHost.Sql(@"UPDATE ""TwrInstStepApproval"" SET ""OperateDate""=""OperateDate""-interval '1 hour' WHERE ""InstId""=@p0 AND ""Seq""=1;
                UPDATE ""TwrInst"" SET ""CreatedDate""=""CreatedDate""-interval '2 hours 1 minute' WHERE ""Iid""=@p0", id);
            var steps = J(host.GetText($"ProcessBiz/GetProcessSteps?Id={id}"))["rows"];
            // Duration is formatted as days, then hours:minutes.
            Assert.Equal(new[] { "00 01:00", "00 01:00" }, new[] { (string)steps[0]["Duration"], (string)steps[1]["Duration"] });
        }

        [Fact]
        public void Inform_reaches_the_to_do_list_and_closes()
        {
            Setup(79500);
            host.Login();
            // processToken is any number; the inform task goes to the listed user codes.
            Assert.Equal(0, (int)J(host.GetText("ProcessBiz/Inform?processToken=79500&desc=会议通知79500&shortDesc=会议&userCodes=wf79500a"))["Code"]);
            var todo = J(host.GetText("ProcessBiz/TaskToDoQuery?page=1&rows=10&UserCode=wf79500a&Type=Inform"));
            Assert.Equal("会议通知79500", (string)todo["rows"][0]["Description"]);
            string url = (string)todo["rows"][0]["OperationUrl"][0];
            // The task id is everything after "taskId=" (7 characters) in the first operation URL.
            string taskId = url.Substring(url.IndexOf("taskId=") + 7);
            // CloseTaskInfo closes the task, after which the Inform list is empty.
            Assert.Equal(0, (int)J(host.GetText("ProcessBiz/CloseTaskInfo?id=" + taskId))["Code"]);
            Assert.Empty(J(host.GetText("ProcessBiz/TaskToDoQuery?page=1&rows=10&UserCode=wf79500a&Type=Inform"))["rows"]);
            // a task is also force-closed with a condition
            host.GetText("ProcessBiz/Inform?processToken=79501&desc=第二次79501&shortDesc=二&userCodes=wf79500b");
            url = (string)J(host.GetText("ProcessBiz/TaskToDoQuery?page=1&rows=10&UserCode=wf79500b&Type=Inform"))["rows"][0]["OperationUrl"][0];
            Assert.Equal(0, (int)J(host.GetText("ProcessBiz/CloseTask?condition=OK&taskId=" + url.Substring(url.IndexOf("taskId=") + 7)))["Code"]);
            // An unknown task gives Code 3.
            Assert.Equal(3, (int)J(host.GetText("ProcessBiz/CloseTask?condition=OK&taskId=99999999"))["Code"]);
        }

        [Fact]
        public void Negotiate_saves_and_sends_an_inform_task()
        {
            long def = Setup(79600, 2);
            host.Login();
            // a is the assignee of both steps; the first approval moves the instance to step 2.
            long id = Draft(def, "单79600", "79601", "Leave", "79601");
            host.GetText($"ProcessBiz/Start?id={id}");
            Assert.Equal(0, Approve(id, 79601));  // negotiated at step 2
            // a asks b for advice; b gets an InformTask whose text names a, and the opinion is
            // kept with the negotiations.
            var r = J(host.GetText($"ProcessBiz/Negotiate?id={id}&_step=2&assigneeId=79601&srcAssigneeId=79601&destAssigneeId=79602&opinion=请看看"));
            Assert.Equal(0, (int)r["Code"]);
            Assert.Contains("收到甲的协商意见", host.GetText("ProcessBiz/TaskToDoQuery?page=1&rows=10&UserCode=wf79600b&Type=InformTask"));
            Assert.Contains("请看看", host.GetText($"ProcessBiz/GetProcessNegotiations?Id={id}"));
            // EndNegotiation answers as plain text with "1".
            Assert.Equal("1", host.GetText($"ProcessBiz/EndNegotiation?id={id}&assigneeId=79602"));
            // the inform tasks of the step are closed for the assignee
            Assert.Equal("0", host.GetText($"ProcessBiz/EndInformTasks?id={id}&assigneeId=79602"));
            Assert.DoesNotContain("收到甲的协商意见", host.GetText("ProcessBiz/TaskToDoQuery?page=1&rows=10&UserCode=wf79600b&Type=InformTask"));
        }

        [Fact]
        public void Definition_catalogue_steps_and_routes()
        {
            // Seeds a category (IsEnd 0) with one leaf definition class that has a form URL, a
            // template annex, two steps of Type 1, definition 79700 on that class and one newest
            // instance of it.
            PortalHost.Sql(@"INSERT INTO ""TwrDefCls"" (""Iid"",""Fid"",""Name"",""IsEnd"",""IsEnabled"",""FullPath"",""OrderCode"",""BUId"",""FormUrl"") VALUES
                (79700,0,'目录',0,1,'79700','1',1,NULL),(79701,79700,'报销79701',1,1,'79700->79701','2',1,'/form/bx.aspx');
                INSERT INTO ""Annex"" (""Id"",""Name"") VALUES (79701,'模板');
                INSERT INTO ""TsBusinessAnnex"" (""Type"",""BusinessId"",""AnnexId"") VALUES ('WRDef',79701,79701);
                INSERT INTO ""TwrDefStepCls"" (""Iid"",""DefId"",""Step"",""Name"",""Type"") VALUES (79701,79701,1,'填写',1),(79702,79701,2,'审核',1);
                INSERT INTO ""TwrDef"" (""Iid"",""ClsId"",""Name"",""Version"") VALUES (79700,79701,'报销','1');
                INSERT INTO ""TwrInst"" (""Iid"",""DefId"",""Status"",""IsNewest"") VALUES (79700,79700,1,1)");
            host.Login();
            // The category holds one definition; a keyValue that matches nothing returns "[]"
            // instead of an object with a total.
            Assert.Equal(1, (int)J(host.GetText("ProcessBiz/findProcessDefList?fid=79700"))["total"]);
            Assert.Equal("[]", host.GetText("ProcessBiz/findProcessDefList?fid=79700&keyValue=nothing"));
            Assert.Contains("报销79701", host.GetText("ProcessBiz/findProcessDefdetail?processDefId=79701"));
            // An unknown definition class gives a reply that contains "no found".
            Assert.Contains("no found", host.GetText("ProcessBiz/findProcessDefdetail?processDefId=1"));
            Assert.Contains("审核", host.GetText("ProcessBiz/findProcessDefSteps?processDefId=79701"));
            // a step type without configured outlets gets no default routes
            Assert.Equal("[]", host.GetText("ProcessBiz/findProcessDefStepsRouter?sourceStepId=79702"));
            // An empty msg means success; after the default routes and one added route, step 79701
            // has two outgoing routes.
            Assert.Contains("\"msg\":\"\"", host.GetText("ProcessBiz/setDefaultStepRouter?defId=79701"));
            Assert.Contains("\"msg\":\"\"", host.GetText("ProcessBiz/addStepRouter?sourceid=79701&steps=2"));
            Assert.Equal(2L, PortalHost.Sql(@"SELECT count(*) FROM ""TwrDefStepGotoCls"" WHERE ""SourceDefStepId""=79701"));
            Assert.Contains("目录", host.GetText("ProcessBiz/findProcessDefByBuidAndIsEnd?buid=1"));
            // The form URL comes from the instance's definition class, and the module is that
            // class's id.
            Assert.Equal("/form/bx.aspx", host.GetText("ProcessBiz/GetFormUrl?processId=79700"));
            Assert.Equal("79701", host.GetText("ProcessBiz/GetProcessModule?defId=79701"));
            Assert.Contains("填写", host.GetText("ProcessBiz/findProcessDefStep?stepId=79701"));
            // The step has no assignees yet, so the list is "[]".
            Assert.Equal("[]", host.GetText("ProcessBiz/findStepAssignees?stepId=79701"));
            // Adds one route from step 79702, then updates it to lead back to step 79701 under the
            // condition OK.
            host.GetText("ProcessBiz/addStepRouter?sourceid=79702&steps=1");
            long route = (long)PortalHost.Sql(@"SELECT ""Iid"" FROM ""TwrDefStepGotoCls"" WHERE ""SourceDefStepId""=79702");
            host.PostJson("ProcessBiz/UpdataStepRouter", "{\"stepGotos\":[{\"Iid\":" + route
                + ",\"SourceDefStepId\":79702,\"DestDefStepId\":79701,\"Condition\":\"OK\",\"ConditionProcedure\":\"null\"}]}");
            Assert.Contains("\"Name\":\"填写\"", host.GetText("ProcessBiz/findProcessDefStepsRouter?sourceStepId=79702"));
            // a step goes with its routes
            Assert.Contains("\"msg\":\"\"", host.GetText("ProcessBiz/deleteStep?stepId=79701"));
            // Deleting step 79701 also removes its routes.
            Assert.Equal(0L, PortalHost.Sql(@"SELECT count(*) FROM ""TwrDefStepGotoCls"" WHERE ""SourceDefStepId""=79701"));
            // Deleting the definition class is refused with a message.
            Assert.Contains("不能删除", host.GetText("ProcessBiz/deleteProcessDef?defId=79701"));
        }

        [Fact]
        public void Proofreading_of_an_HR_process()
        {
            long def = Setup(79800);
            host.Login();
            // The business type HR79800 has no lookup yet, so proofreading is not allowed.
            long id = Draft(def, "单79800", "79801", "HR79800");
            Assert.False((bool)J(host.GetText($"ProcessBiz/GetProofreadingInfo?id={id}"))["IsProofreadingAllowed"]);
            // Adding the lookup and marking the steps with IsO2mTrans and a PassCount of 1 makes
            // proofreading allowed.
            PortalHost.Sql(@"INSERT INTO ""TsLookup"" (""Channel"",""Value"",""Name"") VALUES ('BusinessType','HR79800','HR');
                UPDATE ""TwrInstStep"" SET ""IsO2mTrans""=1, ""PassCount""=1 WHERE ""InstId""=@p0;
                SELECT setval(pg_get_serial_sequence('""TwrProofRead""','Iid'), 79800)", id);  // run ids apart from instance ids
            Assert.True((bool)J(host.GetText($"ProcessBiz/GetProofreadingInfo?id={id}"))["IsProofreadingAllowed"]);
            for (int i = 0; i < 2; i++)  // a second try joins the run under way
                Assert.True((bool)J(host.GetText($"ProcessBiz/TryProofreading?id={id}"))["IsProofreading"]);
            // Two tries made one run.
            Assert.Equal(1L, PortalHost.Sql(@"SELECT count(*) FROM ""TwrProofRead"" WHERE ""InstId""=@p0", id));
            // exiting ends the run; the next try opens version 2, where saving writes
            Assert.False((bool)J(host.GetText($"ProcessBiz/ExitProofreading?id={id}"))["IsProofreading"]);
            host.GetText($"ProcessBiz/TryProofreading?id={id}");
            Assert.Contains("\"msg\":\"\"", host.PostText("ProcessBiz/SaveProofreading", new System.Collections.Generic.Dictionary<string, string> { ["id"] = id.ToString(), ["data"] = "校后" }));
            // Saving writes the data into the instance's SearchText and into a detail of the
            // version-2 run.
            Assert.Equal("校后", PortalHost.Sql(@"SELECT ""SearchText"" FROM ""TwrInst"" WHERE ""Iid""=@p0", id));
            Assert.Equal("2", PortalHost.Sql(@"SELECT r.""Version"" FROM ""TwrProofReadDetail"" d JOIN ""TwrProofRead"" r ON r.""Iid""=d.""ProofReadId"" WHERE r.""InstId""=@p0 AND d.""Data""='校后'", id));
            host.GetText($"ProcessBiz/CancelProofreading?id={id}");
            // Cancelling sets Status 0 on the newest run.
            Assert.Equal(0, PortalHost.Sql(@"SELECT ""Status"" FROM ""TwrProofRead"" WHERE ""InstId""=@p0 AND ""IsNewest""=1", id));
            // An unknown instance gets a message instead of a save.
            Assert.Contains("未查找到校稿记录", host.GetText("ProcessBiz/SaveProofreading?id=99999999&data=x"));
        }

        [Fact]
        public void Attachments_and_linked_processes_of_a_business()
        {
            long def = Setup(79900);
            host.Login();
            // Created directly, without Draft, because no assignees are needed here.
            long id = long.Parse(host.GetText("ProcessBiz/CreateProcess?type=Buy&businessId=99001&defId=79900&formData=" + Uri.EscapeDataString("{\"Subject\":\"采购79900\"}")));
            // No instance is linked yet, so the reply is "[]"; after saveRelationProcess the
            // instance is linked to its own business.
            Assert.Equal("[]", host.GetText($"ProcessBiz/GetProcessWorkflowsById5?id={id}"));
            host.PostJson("ProcessBiz/saveRelationProcess", "{\"businessId\":99001,\"type\":\"Buy\",\"WkfDtl\":[{\"ProcessId\":" + id + "}]}");
            var linked = JArray.Parse(host.GetText($"ProcessBiz/GetProcessWorkflowsById5?id={id}"));
            Assert.Equal("采购79900", (string)linked[0]["Subject"]);
            PortalHost.Sql(@"INSERT INTO ""Annex"" (""Id"",""Name"",""Ext"",""Size"") VALUES (79900,'合同','.pdf','12');
                INSERT INTO ""TsBusinessAnnex"" (""Type"",""BusinessId"",""AnnexId"") VALUES ('Buy',99001,79900)");
            var annexes = JArray.Parse(host.GetText($"ProcessBiz/GetProcessAnnexesById5?id={id}"));
            // The name comes back with its extension added.
            Assert.Equal("合同.pdf", (string)annexes[0]["name"]);
            // An unknown instance gives an empty body.
            Assert.Equal("", host.GetText("ProcessBiz/GetProcessAnnexesById5?id=99999999"));
        }

        [Fact]
        public void Portal_tasks_in_the_to_do_and_done_lists()
        {
            // A local task row with one open assignee; these lists read TwrTask, not the engine.
            PortalHost.Sql(@"INSERT INTO ""TwrTask"" (""Iid"",""Type"",""Subject"",""Link"",""CreateTime"") VALUES (79950,1,'本地待办79950','/x?id=1',now());
                INSERT INTO ""TwrTaskAssignee"" (""TaskId"",""UserCode"",""IsDone"",""IsDeleted"") VALUES (79950,'wf79950',0,0)");
            host.Login();
            var todo = J(host.GetText("ProcessBiz/TaskToDoQuery_Other?page=1&rows=10&UserCode=wf79950"));
            Assert.Equal(1, (int)todo["total"]);
            // The Type column comes back as display text.
            Assert.Equal("待办", (string)todo["rows"][0]["Type"]);
            Assert.Contains("本地待办79950", host.GetText("ProcessBiz/TaskToDoQuery_Mix?rows=10&UserCode=wf79950"));
            // Marking the assignee done moves the task from the to-do count to the done list.
            PortalHost.Sql(@"UPDATE ""TwrTaskAssignee"" SET ""IsDone""=1, ""DoneTime""=now() WHERE ""TaskId""=79950");
            Assert.Equal(0, (int)J(host.GetText("ProcessBiz/TaskToDoQuery_Other?page=1&rows=10&UserCode=wf79950"))["total"]);
            Assert.Contains("本地待办79950", host.GetText("ProcessBiz/TaskDoneQuery_Other?page=1&rows=10&UserCode=wf79950&Subject="));
            // The wake row maps task 99501 to notice 79950; an unknown task gives "-1".
            PortalHost.Sql(@"INSERT INTO ""TwrTaskWake"" (""Iid"",""TaskId"") VALUES (79950,99501)");
            Assert.Equal("79950", host.GetText("ProcessBiz/GetNoticeIdByTaskId?taskId=99501"));
            Assert.Equal("-1", host.GetText("ProcessBiz/GetNoticeIdByTaskId?taskId=1"));
            Assert.Contains("99501", host.GetText("ProcessBiz/GetNotice?noticeId=79950"));
        }

        [Fact]
        public void Approval_kept_only_when_its_task_is_submitted()
        {
            // step 1 goes to the post 组长, held by a, b and c
            PortalHost.Sql(@"INSERT INTO ""TsUser"" (""Iid"",""UserCode"",""UserName"",""DepartmentID"",""IsAdmin"",""IsDisabeld"")
                SELECT 9733000+n,'i33'||n,'员'||n,1,0,0 FROM generate_series(1,3) n;
                INSERT INTO ""TwrDef"" (""Iid"",""ClsId"",""Name"",""Version"") VALUES (9733000,9733000,'请假','1');
                INSERT INTO ""TwrDefStep"" (""DefId"",""Step"",""Name"") VALUES (9733000,1,'审核');
                INSERT INTO ""TsStation"" (""Iid"",""StationName"") VALUES (9733000,'组长');
                INSERT INTO ""TsStationUser"" (""Iid"",""StationID"",""Buid"",""UserID"") SELECT 9733000+n,9733000,1,9733000+n FROM generate_series(1,3) n;
                INSERT INTO ""TwrDefStepCls"" (""Iid"",""DefId"",""Step"",""Name"") VALUES (9733000,9733000,1,'审核');
                INSERT INTO ""TwrDefStepAssigneeCls"" (""DefStepId"",""StationId"",""BUId"") VALUES (9733000,9733000,1)");
            host.Login();
            long id = Draft(9733000, "单i33", null);
            // Before Start no post or unit is saved, so the reply is empty.
            Assert.Equal("", host.GetText($"ProcessBiz/GetProcessStationAndBU?processId={id}"));
            host.GetText($"ProcessBiz/Start?id={id}");
            // admin holds no task here: nothing is recorded
            Assert.Equal(1, Approve(id, 1));
            Assert.Equal(0, (int)J(host.GetText($"ProcessBiz/GetProcessApprovals?Id={id}"))["total"]);
            // b's task goes to a, whose second submission fails: the co-signers' records go too
            id = Draft(9733000, "单i33b", null, "Trip");
            host.GetText($"ProcessBiz/Start?id={id}");
            // b's task goes to a, so a now holds two tasks on the instance.
            host.GetText($"ProcessBiz/Reassign?id={id}&userId=9733002&assigneeId=9733001");
            // Code 3, and every approval of the instance is gone.
            Assert.Equal(3, Approve(id, 9733001));
            Assert.Equal(0L, PortalHost.Sql(@"SELECT count(*) FROM ""TwrInstStepApproval"" WHERE ""InstId""=@p0", id));
        }

        [Fact]
        public void Missing_rows_and_paged_done_list()
        {
            PortalHost.Sql(@"INSERT INTO ""TwrTask"" (""Iid"",""Type"",""Subject"",""Link"",""CreateTime"") SELECT 9733100+n,1,'已办i33','/x',now() FROM generate_series(1,2) n;
                INSERT INTO ""TwrTaskAssignee"" (""TaskId"",""UserCode"",""IsDone"",""IsDeleted"",""DoneTime"") SELECT 9733100+n,'i33d',1,0,now() FROM generate_series(1,2) n");
            host.Login();
            // Page 2 with one row per page: the total is still 2, and one row is returned.
            var done = J(host.GetText("ProcessBiz/TaskDoneQuery_Other?page=2&rows=1&UserCode=i33d&Subject="));
            Assert.Equal(2, (int)done["total"]);
            Assert.Single(done["rows"]);
            // The URL is built from the id alone, even for an instance that does not exist.
            Assert.Equal("/portal/oa/process/process.aspx?id=9733199", host.GetText("ProcessBiz/GetBusinessUrl?id=9733199"));
            // Reassigning on an unknown instance gives Code 4.
            Assert.Equal(4, (int)J(host.GetText("ProcessBiz/Reassign?id=9733199&userId=1&assigneeId=1"))["Code"]);
        }
    }
}
