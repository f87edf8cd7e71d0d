// Stand-in for the BPM engine's (Activiti's) REST API: its state, kept in the ACT_* tables of the
// Activiti database (db/activiti.sql) that the portal's given SQL also reads.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Npgsql;

namespace ActivitiServer
{
    /// <summary>Conditions of a query on table alias t, each value a parameter ({0}, {1} in the text).</summary>
    class Filter
    {
        public readonly List<string> Conditions = new List<string>();
        public readonly List<object> Values = new List<object>();

        public void Add(string condition, params object[] values)
        {
            var names = values.Select(v => { Values.Add(v); return (object)("@p" + (Values.Count - 1)); }).ToArray();
            Conditions.Add(string.Format(condition, names));
        }

        public string Where => Conditions.Count == 0 ? "" : " where " + string.Join(" and ", Conditions);
    }

    class Paging
    {
        public string Sort, Order;
        public int Start, Size;
    }

    /// <summary>
    /// Process instances whose tasks are one "UserTask" per code in the variable assignees, described
    /// by the variable description. Completing a task writes it to history with delete reason
    /// "completed"; the instance ends when none of its tasks is left open.
    /// A WorkRelation instance (the definition key ProcessDefinitionKey) runs the portal instance of
    /// its variable processToken step by step instead: a "CancelTask" for the starter, and one
    /// UserTask per assignee of the current step, read from the portal's database; it moves on when
    /// the portal has approved the step.
    /// </summary>
    class Engine
    {
        static readonly Dictionary<string, string> taskSorts = new Dictionary<string, string> { ["id"] = "cast(t.ID_ as bigint)", ["createTime"] = "t.CREATE_TIME_" };
        static readonly Dictionary<string, string> historicSorts = new Dictionary<string, string> { ["id"] = "cast(t.ID_ as bigint)", ["startTime"] = "t.START_TIME_", ["endTime"] = "t.END_TIME_" };
        readonly string connectionString, portal, root, workKey;

        public Engine(string connectionString, string portal, string root, string workKey)
        {
            this.connectionString = connectionString;
            this.portal = portal;
            this.root = root;
            this.workKey = workKey;
        }

        NpgsqlConnection Open()
        {
            var connection = new NpgsqlConnection(connectionString);
            connection.Open();
            return connection;
        }

        static NpgsqlCommand Command(NpgsqlConnection connection, string sql, params object[] values)
        {
            var command = new NpgsqlCommand(sql, connection);
            for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
            return command;
        }

        static string Time(object value) => value is DateTime t ? t.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture) : null;

        /// <summary>
        /// Gives at most the newest version of the key and ignores paging, whereas Activiti's
        /// process-definitions list gives every version of a key unless latest=true is asked;
        /// suspended and startFormDefined are fixed here, not read from the definition.
        /// </summary>
        public JObject NewestProcessDefinition(string key)
        {
            var data = new JArray();
            using (var c = Open())
            using (var r = Command(c, "select ID_, KEY_, VERSION_, NAME_ from ACT_RE_PROCDEF where KEY_ = @p0 order by VERSION_ desc limit 1", key).ExecuteReader())
            {
                while (r.Read())
                {
                    data.Add(new JObject
                    {
                        ["id"] = r.GetString(0), ["url"] = root + "repository/process-definitions/" + r.GetString(0), ["key"] = r.GetString(1),
                        ["version"] = r.GetInt32(2), ["name"] = r[3] as string, ["suspended"] = false, ["startFormDefined"] = true,
                    });
                }
            }
            return new JObject { ["data"] = data, ["total"] = data.Count, ["start"] = 0, ["sort"] = "version", ["order"] = "desc", ["size"] = data.Count };
        }

        /// <summary>
        /// No BPMN model is run: the tasks come from the variable assignees or from the portal's
        /// steps, and the answer's activityId and empty variables are fixed, where Activiti runs
        /// the diagram and reports the instance's actual activity.
        /// </summary>
        public JObject Start(string definitionId, string businessKey, string user, List<KeyValuePair<string, string>> variables)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                if (Command(c, "select 1 from ACT_RE_PROCDEF where ID_ = @p0", definitionId).ExecuteScalar() == null) throw new Status(404, "No process definition " + definitionId);
                string id = (string)Command(c, "select nextval('act_id_seq')::text").ExecuteScalar();
                DateTime now = DateTime.Now;
                Command(c, "insert into ACT_HI_PROCINST (ID_, PROC_INST_ID_, PROC_DEF_ID_, BUSINESS_KEY_, START_USER_ID_, START_TIME_) values (@p0, @p0, @p1, @p2, @p3, @p4)",
                    id, definitionId, businessKey, user, now).ExecuteNonQuery();
                SetVariables(c, id, variables);
                if (IsWork(c, definitionId))
                {
                    OpenTask(c, definitionId, id, "CancelTask", null, user, now);
                    OpenStep(c, definitionId, id, 1, now);
                }
                else
                {
                    string description = variables.LastOrDefault(v => v.Key == "description").Value;
                    string assignees = variables.LastOrDefault(v => v.Key == "assignees").Value ?? "";
                    foreach (string code in assignees.Split(',').Select(a => a.Trim()).Where(a => a != ""))
                        OpenTask(c, definitionId, id, "UserTask", description, code, now);
                }
                tx.Commit();
                return new JObject
                {
                    ["id"] = id, ["url"] = root + "runtime/process-instances/" + id, ["businessKey"] = businessKey, ["suspended"] = false,
                    ["ended"] = false, ["completed"] = false, ["processDefinitionId"] = definitionId, ["activityId"] = "UserTask",
                    ["processDefinitionUrl"] = root + "repository/process-definitions/" + definitionId, ["tenantId"] = "", ["variables"] = new JArray(),
                };
            }
        }

        bool IsWork(NpgsqlConnection c, string definitionId) =>
            Command(c, "select 1 from ACT_RE_PROCDEF where ID_ = @p0 and KEY_ = @p1", definitionId, workKey).ExecuteScalar() != null;

        static void OpenTask(NpgsqlConnection c, string definitionId, string instance, string name, string description, string assignee, DateTime now)
        {
            Command(c, @"with t as (insert into ACT_RU_TASK (ID_, PROC_DEF_ID_, PROC_INST_ID_, NAME_, DESCRIPTION_, ASSIGNEE_, CREATE_TIME_)
                values (nextval('act_id_seq')::text, @p0, @p1, @p2, @p3, @p4, @p5) returning *)
                insert into ACT_HI_TASKINST (ID_, PROC_DEF_ID_, PROC_INST_ID_, NAME_, DESCRIPTION_, ASSIGNEE_, START_TIME_)
                select ID_, PROC_DEF_ID_, PROC_INST_ID_, NAME_, DESCRIPTION_, ASSIGNEE_, CREATE_TIME_ from t",
                definitionId, instance, name, description, assignee, now).ExecuteNonQuery();
        }

        static string Text(NpgsqlConnection c, string instance, string name) =>
            Command(c, "select TEXT_ from ACT_RU_VARIABLE where PROC_INST_ID_ = @p0 and NAME_ = @p1", instance, name).ExecuteScalar() as string;

        /// <summary>
        /// Opens one UserTask per assignee of step seq of the portal instance (processToken), each code
        /// with "@tenant" unless the tenant is FC, described "subject|subject" from its FormData, and
        /// sets the variable step; false when the portal instance has no such step.
        /// </summary>
        bool OpenStep(NpgsqlConnection c, string definitionId, string instance, int seq, DateTime now)
        {
            long token = long.Parse(Text(c, instance, "processToken"));
            string tenant = Text(c, instance, "tenantCode"), formData;
            var codes = new List<string>();
            using (var p = new NpgsqlConnection(portal))
            {
                p.Open();
                if (Command(p, @"select 1 from ""TwrInstStep"" where ""InstId"" = @p0 and ""Seq"" = @p1", token, seq).ExecuteScalar() == null) return false;
                using (var r = Command(p, @"select distinct ""UserCode"" from ""VWRInstStepFull"" where ""InstId"" = @p0 and ""Seq"" = @p1 and ""UserCode"" is not null", token, seq).ExecuteReader())
                {
                    while (r.Read()) codes.Add(r.GetString(0));
                }
                formData = Command(p, @"select ""FormData"" from ""TwrInst"" where ""Iid"" = @p0", token).ExecuteScalar() as string;
            }
            string subject = formData != null && formData.StartsWith("{") ? (string)JObject.Parse(formData)["Subject"] : formData;
            foreach (string code in codes) OpenTask(c, definitionId, instance, "UserTask", subject + "|" + subject, tenant == "FC" ? code : code + "@" + tenant, now);
            SetVariables(c, instance, new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("step", seq.ToString()) });
            return true;
        }

        static void SetVariables(NpgsqlConnection c, string instance, List<KeyValuePair<string, string>> variables)
        {
            foreach (var v in variables)
            {
                Command(c, @"insert into ACT_RU_VARIABLE (ID_, PROC_INST_ID_, NAME_, TEXT_) values (nextval('act_id_seq')::text, @p0, @p1, @p2)
                        on conflict (PROC_INST_ID_, NAME_) do update set TEXT_ = excluded.TEXT_;
                    insert into ACT_HI_VARINST (ID_, PROC_INST_ID_, NAME_, TEXT_) values (nextval('act_id_seq')::text, @p0, @p1, @p2)
                        on conflict (PROC_INST_ID_, NAME_) do update set TEXT_ = excluded.TEXT_", instance, v.Key, v.Value).ExecuteNonQuery();
            }
        }

        /// <summary>Whether the current step (the variable step) of the portal instance (processToken) is approved.</summary>
        bool StepApproved(NpgsqlConnection c, string instance)
        {
            using (var p = new NpgsqlConnection(portal))
            {
                p.Open();
                return Command(p, @"select 1 from ""TwrInstStep"" where ""InstId"" = @p0 and ""Seq"" = @p1 and ""Status"" = 3",
                    long.Parse(Text(c, instance, "processToken")), int.Parse(Text(c, instance, "step"))).ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Completes an open task after setting the given variables on its instance. In a WorkRelation
        /// instance the CancelTask or the condition "Rejected" ends the instance and its open tasks, and
        /// a UserTask completed with condition "OK" once the portal has approved the current step ends
        /// the step's other UserTasks and opens the next step, or ends the instance after the last.
        /// </summary>
        public void Complete(string taskId, List<KeyValuePair<string, string>> variables)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                string instance, name, definitionId;
                using (var r = Command(c, "select PROC_INST_ID_, NAME_, PROC_DEF_ID_ from ACT_RU_TASK where ID_ = @p0", taskId).ExecuteReader())
                {
                    if (!r.Read()) throw new Status(404, "No task " + taskId);
                    instance = r.GetString(0); name = r[1] as string; definitionId = r.GetString(2);
                }
                SetVariables(c, instance, variables);
                DateTime now = DateTime.Now;
                const string end = "update ACT_HI_TASKINST set END_TIME_ = @p1, DURATION_ = cast(extract(epoch from (@p1 - START_TIME_)) * 1000 as bigint), DELETE_REASON_ = ";
                Command(c, @"delete from ACT_RU_TASK where ID_ = @p0;
                    " + end + "'completed' where ID_ = @p0;", taskId, now).ExecuteNonQuery();
                string condition = variables.LastOrDefault(v => v.Key == "condition").Value;
                // Ends the instance's open tasks (those matching the extra condition) as "deleted".
                void EndOpen(string only) => Command(c, end + @"'deleted' where ID_ in (select ID_ from ACT_RU_TASK where PROC_INST_ID_ = @p0" + only + @");
                        delete from ACT_RU_TASK where PROC_INST_ID_ = @p0" + only + ";", instance, now).ExecuteNonQuery();
                bool work = IsWork(c, definitionId), approved = work && condition == "OK" && StepApproved(c, instance);
                if (approved) EndOpen(" and NAME_ = 'UserTask'");
                if (work && (name == "CancelTask" || condition == "Rejected"
                    || approved && !OpenStep(c, definitionId, instance, int.Parse(Text(c, instance, "step")) + 1, now)))
                    EndOpen("");
                Command(c, @"update ACT_HI_PROCINST set END_TIME_ = @p1 where ID_ = @p0 and not exists (select 1 from ACT_RU_TASK where PROC_INST_ID_ = @p0);
                    delete from ACT_RU_VARIABLE where PROC_INST_ID_ = @p0 and not exists (select 1 from ACT_RU_TASK where PROC_INST_ID_ = @p0);",
                    instance, now).ExecuteNonQuery();
                tx.Commit();
            }
        }

        public JObject Reassign(string taskId, string assignee)
        {
            using (var c = Open())
            {
                if (Command(c, "update ACT_RU_TASK set ASSIGNEE_ = @p1 where ID_ = @p0; update ACT_HI_TASKINST set ASSIGNEE_ = @p1 where ID_ = @p0", taskId, assignee).ExecuteNonQuery() == 0)
                    throw new Status(404, "No task " + taskId);
            }
            var filter = new Filter();
            filter.Add("t.ID_ = {0}", taskId);
            return (JObject)Tasks(filter, new Paging { Sort = "id", Order = "asc", Size = 1 })["data"][0];
        }

        /// <summary>
        /// Every variable is reported with type string and scope global, since only TEXT_ is kept;
        /// Activiti reports each variable with its own type, such as integer, boolean or date.
        /// </summary>
        static JObject Variable(string name, object value) => new JObject { ["name"] = name, ["type"] = "string", ["value"] = value as string, ["scope"] = "global" };

        public JObject Variable(string instance, string name)
        {
            using (var c = Open())
            using (var r = Command(c, "select TEXT_ from ACT_RU_VARIABLE where PROC_INST_ID_ = @p0 and NAME_ = @p1", instance, name).ExecuteReader())
            {
                if (!r.Read()) throw new Status(404, "No variable " + name + " in a running instance " + instance);
                return Variable(name, r[0]);
            }
        }

        public JObject HistoricVariables(string instance, string name, Paging paging)
        {
            var filter = new Filter();
            filter.Add("t.PROC_INST_ID_ = {0}", instance);
            if (name != null) filter.Add("t.NAME_ = {0}", name);
            paging.Sort = "variableName";
            return Page("ACT_HI_VARINST", filter, "t.NAME_", paging, r => new JObject
            {
                ["id"] = (string)r["id_"], ["processInstanceId"] = (string)r["proc_inst_id_"], ["processInstanceUrl"] = root + "history/historic-process-instances/" + r["proc_inst_id_"],
                ["variable"] = Variable((string)r["name_"], r["text_"]),
            });
        }

        /// <summary>
        /// priority is always 50 and taskDefinitionKey always UserTask, where Activiti reports each
        /// task's own priority (50 only by default) and its activity id from the process model.
        /// </summary>
        public JObject Tasks(Filter filter, Paging paging) =>
            Page("ACT_RU_TASK", filter, Sort(taskSorts, paging), paging, r => new JObject
            {
                ["id"] = (string)r["id_"], ["url"] = root + "runtime/tasks/" + r["id_"], ["assignee"] = r["assignee_"] as string, ["name"] = r["name_"] as string,
                ["description"] = r["description_"] as string, ["createTime"] = Time(r["create_time_"]), ["priority"] = 50, ["suspended"] = false,
                ["taskDefinitionKey"] = "UserTask", ["tenantId"] = "", ["executionId"] = (string)r["proc_inst_id_"],
                ["processInstanceId"] = (string)r["proc_inst_id_"], ["processInstanceUrl"] = root + "runtime/process-instances/" + r["proc_inst_id_"],
                ["processDefinitionId"] = (string)r["proc_def_id_"], ["processDefinitionUrl"] = root + "repository/process-definitions/" + r["proc_def_id_"],
                ["variables"] = new JArray(),
            });

        public JObject HistoricTasks(Filter filter, Paging paging) =>
            Page("ACT_HI_TASKINST", filter, Sort(historicSorts, paging), paging, r => new JObject
            {
                ["id"] = (string)r["id_"], ["url"] = root + "history/historic-task-instances/" + r["id_"], ["assignee"] = r["assignee_"] as string,
                ["name"] = r["name_"] as string, ["description"] = r["description_"] as string, ["deleteReason"] = r["delete_reason_"] as string,
                ["startTime"] = Time(r["start_time_"]), ["endTime"] = Time(r["end_time_"]),
                ["durationInMillis"] = r["duration_"] is long d ? d : (long?)null, ["priority"] = 50, ["taskDefinitionKey"] = "UserTask", ["tenantId"] = "",
                ["executionId"] = (string)r["proc_inst_id_"], ["processInstanceId"] = (string)r["proc_inst_id_"],
                ["processInstanceUrl"] = root + "history/historic-process-instances/" + r["proc_inst_id_"],
                ["processDefinitionId"] = (string)r["proc_def_id_"], ["processDefinitionUrl"] = root + "repository/process-definitions/" + r["proc_def_id_"],
            });

        /// <summary>
        /// Only the keys in taskSorts or historicSorts are accepted, and any other gives 400;
        /// Activiti's task queries also sort by fields such as name, priority and assignee.
        /// </summary>
        static string Sort(Dictionary<string, string> sorts, Paging paging) =>
            (sorts.TryGetValue(paging.Sort, out string column) ? column : throw new Status(400, "Unsupported sort " + paging.Sort)) + " " + paging.Order;

        /// <summary>One page of rows of table (alias t) in the list envelope of the REST API.</summary>
        JObject Page(string table, Filter filter, string orderBy, Paging paging, Func<IDataRecord, JObject> item)
        {
            var data = new JArray();
            using (var c = Open())
            {
                var values = filter.Values.ToArray();
                long total = (long)Command(c, "select count(*) from " + table + " t" + filter.Where, values).ExecuteScalar();
                int n = values.Length;
                string sql = "select * from " + table + " t" + filter.Where + " order by " + orderBy + " limit @p" + n + " offset @p" + (n + 1);
                using (var r = Command(c, sql, values.Concat(new object[] { paging.Size, paging.Start }).ToArray()).ExecuteReader())
                {
                    while (r.Read()) data.Add(item(r));
                }
                return new JObject { ["data"] = data, ["total"] = total, ["start"] = paging.Start, ["sort"] = paging.Sort, ["order"] = paging.Order, ["size"] = data.Count };
            }
        }
    }
}
