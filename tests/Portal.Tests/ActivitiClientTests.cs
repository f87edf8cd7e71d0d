/*
 * Drives the BPM REST client against the engine whose URL, default password and Inform process key
 * come from the portal's Web.config. Users are named with an @T1 suffix and a part taken from
 * DateTime.Now.Ticks, which keeps repeated runs apart. The longest test starts an Inform instance
 * for two assignees, finds each task, counts one in the engine's own task table, completes one and
 * reads the variables and history left behind.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using Activiti.RESTSevice.Common;
using Activiti.RESTSevice.Form;
using Activiti.RESTSevice.History;
using Activiti.RESTSevice.Identity;
using Activiti.RESTSevice.Repository;
using Activiti.RESTSevice.Runtime;
using SQL.DBOperator;
using Xunit;

namespace Portal.Tests
{
    /// <summary>The BPM client as ProcessBiz calls it, against the engine's stand-in that start.sh runs.</summary>
    [Collection("portal")]
    public class ActivitiClientTests
    {
        /// <summary>
        /// Web.config is opened as a mapped exe config, so the test process reads the web app's
        /// settings and connection strings from the path under PortalHost.Root.
        /// </summary>
        static readonly Configuration config = ConfigurationManager.OpenMappedExeConfiguration(
            new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(PortalHost.Root, "src/Portal/Web.config") }, ConfigurationUserLevel.None);
        static readonly string url = config.AppSettings.Settings["ActivitiUrl"].Value;
        static readonly string password = config.AppSettings.Settings["ActivitiDefaultPassword"].Value;

        [Fact]
        public void Sign_in_is_refused_with_a_wrong_password()
        {
            // A password with one extra character must fail before the right one passes, so a
            // login that accepted anything would not get through.
            Assert.False(Identity.Login(url, "zhang@T1", password + "x"));
            Assert.True(Identity.Login(url, "zhang@T1", password));
        }

        [Fact]
        public void Inform_opens_a_task_per_assignee_and_completing_one_leaves_the_other()
        {
            // Ticks make a, b and the description unique to this run, so the "%run%" description
            // filter and the assignee queries match only this run's instance.
            string run = DateTime.Now.Ticks.ToString(), a = "a" + run + "@T1", b = "b" + run + "@T1";
            ProcessDefinition pd = Repository.GetNewestProcessDefinitionByKey(url, a, password, config.AppSettings.Settings["InformProcessDefinitionKey"].Value);
            ProcessInstance pi = Form.SubmitFormDataToStartProcess(url, a, password, pd.id, new List<FormProperty2> {
                new FormProperty2("processToken", "KN." + run), new FormProperty2("description", "通知 " + run + "|短"),
                new FormProperty2("assignees", a + "," + b), new FormProperty2("tenantCode", "T1") });
            Assert.StartsWith("Inform:", pi.processDefinitionId);

            // As TaskToDoQuery asks for the to-do list, and Reassign for the task of one person.
            Runtime.GetTasksResponse todo = Runtime.QueryTasksByAssigneeAndDescription(url, a, password, a, "userTask", "%" + run + "%", "All", "createTime", 0, 10, "desc");
            Task task = Assert.Single(todo.data);
            Assert.Equal(pi.id, task.processInstanceId);
            Assert.Equal("通知 " + run + "|短", task.description);
            // Each assignee gets a task of their own: b's task on the same instance is found while
            // a's is still open.
            Assert.Single(Runtime.QueryTasksByInstanceAndAssignee(url, b, password, pi.id, b, "UserTask", "id", 0, 1000, "asc"));

            // The to-do counter of ProcessBiz.CountsAndInforms reads the engine's database.
            var db = new DbHelperSQL(config.ConnectionStrings.ConnectionStrings["rt"].ConnectionString.Replace("RuntimeC", "Activiti"));
            DataSet ds = db.Query("select count(1) from ACT_RU_TASK where ASSIGNEE_=N'" + a + "' and NAME_='usertask'");
            Assert.Equal(1, (int)ds.Tables[0].Rows[0][0]);

            // Completing a's task with condition OK empties a's list on this instance, while
            // processToken stays readable as a process variable by b and the condition is kept in
            // history.
            Assert.True(Form.SubmitFormDataForTask(url, a, password, task.id, new List<FormProperty2> { new FormProperty2("condition", "OK"), new FormProperty2("opinion", "同意") }));
            Assert.Empty(Runtime.QueryTasksByInstanceAndAssignee(url, a, password, pi.id, a, "UserTask", "id", 0, 1000, "asc"));
            Assert.Equal("KN." + run, Runtime.GetProcessVariable(url, b, password, pi.id, "processToken").value);
            Assert.Equal("OK", History.GetHistoryVariable(url, a, password, pi.id, "condition").value);
            // The history search by assignee, completed reason, task name and run text must return
            // exactly the task that a completed.
            History.GetHistoryTasksResponse done = History.GetHistoryTasksByAssigneeAndDeleteReasonAndTaskNameAndDescription(url, a, password, a, "completed", "UserTask", run, "endTime", 0, 10, "desc");
            Assert.Equal(task.id, Assert.Single(done.data).id);
        }

        /// <summary>
        /// Starts an Inform instance with one assignee and a fixed token and description, looking
        /// up the newest definition of the configured key on each call.
        /// </summary>
        static ProcessInstance StartInform(string assignee) => Form.SubmitFormDataToStartProcess(url, assignee, password,
            Repository.GetNewestProcessDefinitionByKey(url, assignee, password, config.AppSettings.Settings["InformProcessDefinitionKey"].Value).id,
            new List<FormProperty2> { new FormProperty2("processToken", "KN.i33b"), new FormProperty2("description", "i33b"), new FormProperty2("assignees", assignee) });

        [Fact]
        public void A_started_instance_carries_its_current_activity()
        {
            // A freshly started instance reports UserTask as its activitiId, the node where it
            // waits.
            Assert.Equal("UserTask", StartInform("i33b" + DateTime.Now.Ticks + "@T1").activitiId);
        }

        [Fact]
        public void Done_tasks_up_to_an_end_day_are_found_where_the_short_date_is_not_ISO()
        {
            string a = "i33b" + DateTime.Now.Ticks + "@T1";
            Task task = Assert.Single(Runtime.QueryTasksByInstanceAndAssignee(url, a, password, StartInform(a).id, a, "UserTask", "id", 0, 1000, "asc"));
            Assert.True(Form.SubmitFormDataForTask(url, a, password, task.id, new List<FormProperty2> { new FormProperty2("condition", "OK") }));
            // The thread culture becomes de-DE, whose short date is not yyyy-MM-dd, and the
            // end-day filter must still find today's completed task; finally restores the old
            // culture so later tests run unchanged.
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                History.GetHistoryTasksResponse done = History.GetHistoryTasksByAssigneeAndDeleteReasonAndTaskNameAndDescription(url, a, password, a, "completed", "UserTask", "", "endTime", 0, 10, "desc", "", DateTime.Today.ToString("yyyy-MM-dd"));
                Assert.Equal(task.id, Assert.Single(done.data).id);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Properties_keep_an_apostrophe_through_their_stored_form()
        {
            // The description and a property value each carry an apostrophe; toStr and the
            // Properties(string) constructor must give both back unchanged.
            var p = new Properties { description = "i33b's note" };
            p.properties.Add(new KeyValue("i33b", "it's"));
            var back = new Properties(p.toStr());
            Assert.Equal("i33b's note", back.description);
            Assert.Equal("it's", back.get("i33b"));
        }
    }
}
