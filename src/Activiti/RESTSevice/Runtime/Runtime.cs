using System;
using System.Collections.Generic;
using System.Net;
using System.Drawing;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Activiti.RESTSevice.Common;
using Serialization.Json;

namespace Activiti.RESTSevice.Runtime
{
    class Runtime
    {
        /// <summary>
        /// Query for filtered and paged list of process instances in the runtime environment.
        /// </summary>
        /// <param name="root_url"></param>
        /// <param name="userid"></param>
        /// <param name="password"></param>
        /// <param name="sort">Property to sort on, to be used together with the order.</param>
        /// <param name="start">Row index of the first result to fetch, is used for paging. Defaults to 0.</param>
        /// <param name="size">Maximum number of results in result. Is used for paging, defaults to 10.</param>
        /// <param name="order">Sort order, either "asc"(ascending) or "desc"(descending).</param>
        /// <returns></returns>
        public static List<ProcessInstance> GetProcessInstances(string root_url, string userid, string password, string sort = "id", int start = 0, int size = 1000, string order = "asc")
        {
            List<ProcessInstance> ret = new List<ProcessInstance>();
            string url = root_url + "/runtime/process-instances";
            // None of these values are encoded. sort and order must be plain field names and "asc"
            // or "desc", or the query breaks.
            url += "?sort=" + sort + "&order=" + order + "&start=" + start + "&size=" + size;
            Net.HTTP.HttpResponse response = Net.HTTP.Http.getResponse(url, Net.HTTP.Http.GET, "", userid, password);
            // Any status other than 200 gives an empty list, so a failure looks the same as "no
            // instances".
            if (response.status == HttpStatusCode.OK)
            {
                GetProcessInstancesResponse gpir = (GetProcessInstancesResponse)new Json(typeof(GetProcessInstancesResponse)).Deserialize(response.data);
                ret = gpir.data;
            }
            return ret;
        }

        /// <summary>
        /// Json data contract class for GetProcessInstances response
        /// </summary>
        [DataContract]
        public class GetProcessInstancesResponse
        {
            [DataMember]
            public List<ProcessInstance> data;
            [DataMember]
            public int total;
            [DataMember]
            public int start;
            [DataMember]
            public string sort;
            [DataMember]
            public string order;
            [DataMember]
            public int size;
        }

        /// <summary>
        /// Starts a new process instance in the runtime, and return that instance.
        /// </summary>
        /// <param name="root_url"></param>
        /// <param name="userid"></param>
        /// <param name="password"></param>
        /// <param name="ProcessDefinitionId"></param>
        /// <param name="businessKey">A key that uniquely identifies this process instance in the context of the given process definition. If provided, uniqueness is enforced by the database.</param>
        /// <param name="variables">An array of variables to be created on the execution. Each item in the array instances of variable resource.</param>
        /// <returns></returns>
        public static ProcessInstance StartProcessInstanceByProcessDefinitionId(string root_url, string userid, string password, string ProcessDefinitionId, string businessKey, List<Variable> variables)
        {
            // On any status other than 201 the caller gets this blank instance rather than null,
            // so callers must check its id to tell failure from success.
            ProcessInstance ret = new ProcessInstance();
            StartProcessInstanceByProcessDefinitionIdRequest _request = new StartProcessInstanceByProcessDefinitionIdRequest(ProcessDefinitionId, businessKey, variables);
            string url = root_url + "/runtime/process-instances";
            // The helper serializes only DataMember fields. A null businessKey or variables list
            // is sent as whatever the helper writes for null.
            string request_str = new Json(typeof(StartProcessInstanceByProcessDefinitionIdRequest)).Serialize(_request);
            Net.HTTP.HttpResponse response = Net.HTTP.Http.getResponse(url, Net.HTTP.Http.POST, request_str, userid, password);
            if (response.status == HttpStatusCode.Created)
            {
                ret = (ProcessInstance)new Json(typeof(ProcessInstance)).Deserialize(response.data);
            }
            return ret;
        }

        [DataContract]
        private class StartProcessInstanceByProcessDefinitionIdRequest
        {
            [DataMember]
            public string processDefinitionId;
            [DataMember]
            public string businessKey;
            [DataMember]
            public List<Variable> variables;
            public StartProcessInstanceByProcessDefinitionIdRequest(string processDefinitionId_, string businessKey_, List<Variable> variables_)
            {
                processDefinitionId = processDefinitionId_;
                businessKey = businessKey_;
                variables = variables_;
            }
        }

        /// <summary>
        /// Starts a new process instance in the runtime, and return that instance.
        /// </summary>
        /// <param name="root_url"></param>
        /// <param name="userid"></param>
        /// <param name="password"></param>
        /// <param name="ProcessDefinitionKey"></param>
        /// <param name="businessKey">A key that uniquely identifies this process instance in the context of the given process definition. If provided, uniqueness is enforced by the database.</param>
        /// <param name="variables">An array of variables to be created on the execution. Each item in the array instances of variable resource.</param>
        /// <returns></returns>
        public static ProcessInstance StartProcessInstanceByProcessDefinitionKey(string root_url, string userid, string password, string ProcessDefinitionKey, string businessKey, List<Variable> variables)
        {
            // On failure a blank instance is returned, the same as the by-id variant; check the id
            // before using it.
            ProcessInstance ret = new ProcessInstance();
            StartProcessInstanceByProcessDefinitionKeyRequest _request = new StartProcessInstanceByProcessDefinitionKeyRequest(ProcessDefinitionKey, businessKey, variables);
            string url = root_url + "/runtime/process-instances";
            string request_str = new Json(typeof(StartProcessInstanceByProcessDefinitionKeyRequest)).Serialize(_request);
            Net.HTTP.HttpResponse response = Net.HTTP.Http.getResponse(url, Net.HTTP.Http.POST, request_str, userid, password);
            if (response.status == HttpStatusCode.Created)
            {
                ret = (ProcessInstance)new Json(typeof(ProcessInstance)).Deserialize(response.data);
            }
            return ret;
        }

        [DataContract]
        private class StartProcessInstanceByProcessDefinitionKeyRequest
        {
            [DataMember]
            public string processDefinitionKey;
            [DataMember]
            public string businessKey;
            [DataMember]
            public List<Variable> variables;
            public StartProcessInstanceByProcessDefinitionKeyRequest(string processDefinitionKey_, string businessKey_, List<Variable> variables_)
            {
                processDefinitionKey = processDefinitionKey_;
                businessKey = businessKey_;
                variables = variables_;
            }
        }

        /// <summary>
        /// Delete an existing process instance from the runtime.
        /// </summary>
        /// <param name="root_url"></param>
        /// <param name="userid"></param>
        /// <param name="password"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public static bool DeleteProcessInstance(string root_url, string userid, string password, string id)
        {
            bool bRet = false;
            string url = root_url + "/runtime/process-instances/" + id;
            Net.HTTP.HttpResponse response = Net.HTTP.Http.getResponse(url, "DELETE", "", userid, password);
            // Only 204 counts as deleted. A 404 for an unknown id, or any other status, returns
            // false.
            if (response.status == System.Net.HttpStatusCode.NoContent)
            {
                bRet = true;
            }
            return bRet;
        }

        /// <summary>
        /// Get a diagram for the given process instance
        /// </summary>
        /// <param name="root_url"></param>
        /// <param name="userid"></param>
        /// <param name="password"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public static Bitmap GetProcessInstanceDiagram(string root_url, string userid, string password, string id)
        {
            // null means the request did not return 200, for example when the instance has no
            // diagram or does not exist.
            Bitmap ret = null;
            string url = root_url + "/runtime/process-instances/" + id + "/diagram";
            Net.HTTP.HttpImageResponse response = Net.HTTP.Http.getImage(url, Net.HTTP.Http.GET, "", userid, password);
            if (response.status == System.Net.HttpStatusCode.OK)
            {
                ret = response.image;
            }
            return ret;
        }

        /// <summary>
        /// Create variables on the given task
        /// </summary>
        /// <param name="root_url"></param>
        /// <param name="userid"></param>
        /// <param name="password"></param>
        /// <param name="id"></param>
        /// <param name="variables"></param>
        /// <returns></returns>
        public static List<Variable> CreateVariable(string root_url, string userid, string password, string id, List<Variable> variables)
        {
            List<Variable> ret = new List<Variable>();
            // The variables are created on the task resource, not on the process instance; id is a
            // task id.
            string url = root_url + "/runtime/tasks/" + id + "/variables";
            string request_str = new Json(typeof(List<Variable>)).Serialize(variables);
            Net.HTTP.HttpResponse response = Net.HTTP.Http.getResponse(url, Net.HTTP.Http.POST, request_str, userid, password);
            // Only 201 is read as success. Otherwise the list is empty, so an empty result does
            // not show whether the call failed.
            if (response.status == System.Net.HttpStatusCode.Created)
            {
                ret = (List<Variable>)new Json(typeof(List<Variable>)).Deserialize(response.data);
            }
            return ret;
        }

        /// <summary>
        /// Reads one variable of a process instance. On any status other than 200 a blank Variable
        /// is returned, never null. variableName is put into the path unencoded.
        /// </summary>
        public static Variable GetProcessVariable(string root_url, string userid, string password, string instId, string variableName)
        {
            Variable ret = new Variable();
            string url = root_url + "/runtime/process-instances/" + instId + "/variables/" + variableName;
            Net.HTTP.HttpResponse response = Net.HTTP.Http.getResponse(url, Net.HTTP.Http.GET, "", userid, password);
            if (response.status == System.Net.HttpStatusCode.OK)
            {
                ret = (Variable)new Json(typeof(Variable)).Deserialize(response.data);
            }
            return ret;
        }

        /// <summary>
        /// Query for filtered and paged list of tasks in the runtime environment.
        /// </summary>
        /// <param name="root_url"></param>
        /// <param name="userid"></param>
        /// <param name="password"></param>
        /// <param name="sort">Property to sort on, to be used together with the order.</param>
        /// <param name="start">Row index of the first result to fetch, is used for paging. Defaults to 0.</param>
        /// <param name="size">Maximum number of results in result. Is used for paging, defaults to 10.</param>
        /// <param name="order">Sort order, either "asc"(ascending) or "desc"(descending).</param>
        /// <returns></returns>
        public static List<Task> GetTasks(string root_url, string userid, string password, string sort = "id", int start = 0, int size = 1000, string order = "asc")
        {
            List<Task> ret = new List<Task>();
            string url = root_url + "/runtime/tasks";
            // These are the same unencoded paging parameters as in GetProcessInstances. The
            // default size of 1000 is meant to fetch everything in one request.
            url += "?sort=" + sort + "&order=" + order + "&start=" + start + "&size=" + size;
            Net.HTTP.HttpResponse response = Net.HTTP.Http.getResponse(url, Net.HTTP.Http.GET, "", userid, password);
            if (response.status == HttpStatusCode.OK)
            {
                GetTasksResponse gtr = (GetTasksResponse)new Json(typeof(GetTasksResponse)).Deserialize(response.data);
                ret = gtr.data;
            }
            return ret;
        }

        /// <summary>
        /// Json data contract class for GetTasks response
        /// </summary>
        [DataContract]
        public class GetTasksResponse
        {
            [DataMember]
            public List<Task> data;
            [DataMember]
            public int total;
            [DataMember]
            public int start;
            [DataMember]
            public string sort;
            [DataMember]
            public string order;
            [DataMember]
            public int size;
        }

        /// <summary>
        /// query tasks by process_definition_key and variables,  it's a popular tast query operator.
        /// </summary>
        /// <param name="root_url"></param>
        /// <param name="userid"></param>
        /// <param name="password"></param>
        /// <param name="key"></param>
        /// <param name="variables"></param>
        /// <returns></returns>
        public static List<Task> QueryTasksByProcessDefinitionKeyAndVariables(string root_url, string userid, string password, string key, List<QueryVariable> variables)
        {
            // The query endpoint takes filters in a POST body, so variable conditions can be sent
            // that the GET query string cannot carry.
            List<Task> ret = new List<Task>();
            string url = root_url + "/query/tasks";

            QueryTasksByProcessDefinitionKeyAndVariablesRequest q_request = new QueryTasksByProcessDefinitionKeyAndVariablesRequest(key, variables);
            // This request is built with Newtonsoft rather than the project's Json helper. With
            // DataContract on the class, Newtonsoft writes only the DataMember properties, and it
            // uses the property names as the JSON keys the server expects.
            string json_str = Newtonsoft.Json.JsonConvert.SerializeObject(q_request);

            Net.HTTP.HttpResponse response = Net.HTTP.Http.getResponse(url, Net.HTTP.Http.POST, json_str, userid, password);
            if (response.status == HttpStatusCode.OK)
            {
                // The reply is read with Newtonsoft and only the data list is kept; total and
                // paging fields are dropped. A 200 reply without a data member would leave ret
                // null.
                GetTasksResponse gtr = JsonConvert.DeserializeObject<GetTasksResponse>(response.data);
                ret = gtr.data;
            }
            return ret;
        }

        [DataContract]
        private class QueryTasksByProcessDefinitionKeyAndVariablesRequest
        {
            [DataMember]
            public string processDefinitionKey { get; set; }
            [DataMember]
            public List<QueryVariable> processInstanceVariables { get; set; }
            public QueryTasksByProcessDefinitionKeyAndVariablesRequest(string _processDefinitionKey, List<QueryVariable> _processInstanceVariables)
            {
                processDefinitionKey = _processDefinitionKey;
                processInstanceVariables = _processInstanceVariables;
            }
        }

        /// <summary>
        /// query tasks by process_definition_key,assignee and variables,  it's a popular tast query operator.
        /// </summary>
        /// <param name="root_url"></param>
        /// <param name="userid"></param>
        /// <param name="password"></param>
        /// <param name="key"></param>
        /// <param name="assigneeCode"></param>
        /// <param name="variables"></param>
        /// <returns></returns>
        public static List<Task> QueryTasksByProcessDefinitionKey_AssigneeAndVariables(string root_url, string userid, string password, string key, string assigneeCode, List<QueryVariable> variables)
        {
            // This is the same as the key-and-variables query but adds an assignee filter. A null
            // assignee is still written as a JSON member.
            List<Task> ret = new List<Task>();
            string url = root_url + "/query/tasks";

            QueryTasksByProcessDefinitionKey_AssigneeAndVariablesRequest q_request = new QueryTasksByProcessDefinitionKey_AssigneeAndVariablesRequest(key, assigneeCode, variables);
            string json_str = Newtonsoft.Json.JsonConvert.SerializeObject(q_request);

            Net.HTTP.HttpResponse response = Net.HTTP.Http.getResponse(url, Net.HTTP.Http.POST, json_str, userid, password);
            if (response.status == HttpStatusCode.OK)
            {
                GetTasksResponse gtr = JsonConvert.DeserializeObject<GetTasksResponse>(response.data);
                ret = gtr.data;
            }
            return ret;
        }

        [DataContract]
        private class QueryTasksByProcessDefinitionKey_AssigneeAndVariablesRequest
        {
            [DataMember]
            public string processDefinitionKey { get; set; }

            [DataMember]
            public string assignee { get; set; }

            [DataMember]
            public List<QueryVariable> processInstanceVariables { get; set; }
            public QueryTasksByProcessDefinitionKey_AssigneeAndVariablesRequest(string _processDefinitionKey, string _assignee, List<QueryVariable> _processInstanceVariables)
            {
                processDefinitionKey = _processDefinitionKey;
                assignee = _assignee;
                processInstanceVariables = _processInstanceVariables;
            }
        }

        /// <summary>
        /// query tasks by instanceid and assignee
        /// </summary>
        /// <param name="root_url"></param>
        /// <param name="userid"></param>
        /// <param name="password"></param>
        /// <param name="instanceId"></param>
        /// <param name="assignee"></param>
        /// <param name="taskType">人工节点名称</param>
        /// <param name="sort">Property to sort on, to be used together with the order.</param>
        /// <param name="start">Row index of the first result to fetch, is used for paging. Defaults to 0.</param>
        /// <param name="size">Maximum number of results in result. Is used for paging, defaults to 10.</param>
        /// <param name="order">Sort order, either "asc"(ascending) or "desc"(descending).</param>
        /// <returns></returns>
        public static List<Task> QueryTasksByInstanceAndAssignee(string root_url, string userid, string password, string instanceId, string assignee, string taskType = "", string sort = "id", int start = 0, int size = 1000, string order = "asc")
        {
            List<Task> ret = new List<Task>();
            string url = root_url + "/runtime/tasks";
            // instanceId and assignee are added without URL encoding. Values holding "&", "=" or
            // spaces change the query; an empty value sends an empty filter instead of leaving it
            // out.
            url += "?processInstanceId=" + instanceId + "&assignee=" + assignee;
            // An empty taskType leaves out the name filter. A null taskType is not equal to "", so
            // it would add "&name=" with an empty value.
            if (taskType != "")
            {
                url += "&name=" + taskType;
            }
            // Paging comes last. The default size of 1000, not the server's default, is meant to
            // return every matching task in one page.
            url += "&sort=" + sort + "&order=" + order + "&start=" + start + "&size=" + size;
            Net.HTTP.HttpResponse response = Net.HTTP.Http.getResponse(url, Net.HTTP.Http.GET, "", userid, password);
            if (response.status == HttpStatusCode.OK)
            {
                GetTasksResponse gtr = (GetTasksResponse)new Json(typeof(GetTasksResponse)).Deserialize(response.data);
                ret = gtr.data;
            }
            return ret;
        }

        public static GetTasksResponse QueryTasksByAssignee(string root_url, string userid, string password, string assignee, string taskType = "", string sort = "id", int start = 0, int size = 1000, string order = "asc")
        {
            // Unlike the list-returning queries, this returns the whole response, including total,
            // so callers can page. On failure the object is empty, with data null and total 0.
            GetTasksResponse ret = new GetTasksResponse();
            string url = root_url + "/runtime/tasks";
            url += "?assignee=" + assignee;
            // A null taskType is not equal to "", so it would still add an empty name filter.
            if (taskType != "")
            {
                url += "&name=" + taskType;
            }
            url += "&sort=" + sort + "&order=" + order + "&start=" + start + "&size=" + size;
            Net.HTTP.HttpResponse response = Net.HTTP.Http.getResponse(url, Net.HTTP.Http.GET, "", userid, password);
            if (response.status == HttpStatusCode.OK)
            {
                ret = (GetTasksResponse)new Json(typeof(GetTasksResponse)).Deserialize(response.data);
            }
            return ret;
        }

        public static GetTasksResponse QueryTasksByAssigneeAndDescription(string root_url, string userid, string password, string assignee, string taskType = "", string description = "", string processDefinitionKeyLike = "All", string sort = "id", int start = 0, int size = 1000, string order = "asc")
        {
            // On failure the caller gets an empty response, with data null, rather than an
            // exception.
            GetTasksResponse ret = new GetTasksResponse();
            string url = root_url + "/runtime/tasks";
            url += "?assignee=" + assignee;
            if (taskType != "")
            {
                url += "&name=" + taskType;
            }
            // An empty description leaves the filter out. The text is passed to a like match, so
            // callers add their own wildcards.
            if (description != "")
            {
                // Only a literal "%" is escaped, as "%25", so it reaches the server as a percent
                // sign instead of starting an escape; the value may carry the server's like
                // wildcards. Other reserved characters such as "&", "#" or "+" are not encoded and
                // would split or cut the query.
                url += "&descriptionLike=" + description.Replace("%", "%25");
            }
            // "All" and "" both mean no filter, and "All" is the default, so callers get every
            // definition unless they pass a real key pattern.
            if (processDefinitionKeyLike != "" && processDefinitionKeyLike != "All")
            {
                // The same "%" escaping applies here, so a pattern such as "leave%" is sent as
                // "leave%25".
                url += "&processDefinitionKeyLike=" + processDefinitionKeyLike.Replace("%", "%25");
            }
            url += "&sort=" + sort + "&order=" + order + "&start=" + start + "&size=" + size;
            Net.HTTP.HttpResponse response = Net.HTTP.Http.getResponse(url, Net.HTTP.Http.GET, "", userid, password);
            if (response.status == HttpStatusCode.OK)
            {
                ret = (GetTasksResponse)new Json(typeof(GetTasksResponse)).Deserialize(response.data);
            }
            return ret;
        }

        /// <summary>
        /// reassign a task's assignee
        /// </summary>
        /// <param name="root_url"></param>
        /// <param name="userid"></param>
        /// <param name="password"></param>
        /// <param name="task"></param>
        /// <returns></returns>
        public static Task UpdateTask(string root_url, string userid, string password, Task task)
        {
            Task ret = new Task();
            // Only the id is taken from the task for the URL; the body carries the editable
            // fields.
            string url = root_url + "/runtime/tasks/" + task.id;
            // Every field is copied, including nulls, so fields the caller left empty are also
            // sent to the server.
            UpdateTaskRequest request = new UpdateTaskRequest(task);
            string request_str = new Json(typeof(UpdateTaskRequest)).Serialize(request);
            Net.HTTP.HttpResponse response = Net.HTTP.Http.getResponse(url, Net.HTTP.Http.PUT, request_str, userid, password);
            // On failure the status is only written to the console and a blank Task is returned.
            if (response.status == HttpStatusCode.OK)
            {
                ret = (Task)new Json(typeof(Task)).Deserialize(response.data);
            }
            else
            {
                Console.WriteLine(response.status);
            }
            return ret;
        }

        [DataContract]
        private class UpdateTaskRequest
        {
            [DataMember]
            public string owner { get; set; }
            [DataMember]
            public string assignee { get; set; }
            [DataMember]
            public string delegationState { get; set; }
            [DataMember]
            public string name { get; set; }
            [DataMember]
            public string description { get; set; }
            [DataMember]
            public string dueDate { get; set; }
            /// <summary>
            /// priority is an int, so it is always sent. An unset task sends 0, not the current
            /// priority.
            /// </summary>
            [DataMember]
            public int priority { get; set; }
            [DataMember]
            public string parentTaskId { get; set; }
            public UpdateTaskRequest(Task task)
            {
                assignee = task.assignee;
                delegationState = task.delegationState;
                description = task.description;
                dueDate = task.dueDate;
                name = task.name;
                owner = task.owner;
                parentTaskId = task.parentTaskId;
                priority = task.priority;
            }
        }

        /// <summary>
        /// reassign a task's assignee
        /// </summary>
        /// <param name="root_url"></param>
        /// <param name="userid"></param>
        /// <param name="password"></param>
        /// <param name="taskid"></param>
        /// <param name="assignee"></param>
        /// <returns></returns>
        public static Task UpdateTask(string root_url, string userid, string password, string taskid, string assignee)
        {
            // Sends only the assignee, so the other task fields are not in the body, unlike the
            // full-task overload.
            Task ret = new Task();
            string url = root_url + "/runtime/tasks/" + taskid;
            UpdateTaskAssigneeRequest request = new UpdateTaskAssigneeRequest(assignee);
            string request_str = new Json(typeof(UpdateTaskAssigneeRequest)).Serialize(request);
            Net.HTTP.HttpResponse response = Net.HTTP.Http.getResponse(url, Net.HTTP.Http.PUT, request_str, userid, password);
            if (response.status == HttpStatusCode.OK)
            {
                ret = (Task)new Json(typeof(Task)).Deserialize(response.data);
            }
            else
            {
                Console.WriteLine(response.status);
            }
            return ret;
        }

        [DataContract]
        private class UpdateTaskAssigneeRequest
        {
            [DataMember]
            public string assignee { get; set; }
            public UpdateTaskAssigneeRequest(string _assignee)
            {
                assignee = _assignee;
            }
        }


        /// <summary>
        /// Complete a task and trigger the next step in the process. Optionally passing variables to set on the execution where the task is part of.
        /// </summary>
        /// <param name="root_url"></param>
        /// <param name="userid"></param>
        /// <param name="password"></param>
        /// <param name="id"></param>
        /// <param name="variables">variables passed with the complete action</param>
        /// <returns>success or failure</returns>
        public static bool CompleteTask(string root_url, string userid, string password, string id, List<Variable> variables = null)
        {
            bool bRet = false;
            string url = root_url + "/runtime/tasks/" + id;
            // A null variables list completes the task with no variables. It is written however
            // the helper writes null.
            CompleteTaskRequest request = new CompleteTaskRequest(variables);
            string request_str = new Json(typeof(CompleteTaskRequest)).Serialize(request);
            Net.HTTP.HttpResponse response = Net.HTTP.Http.getResponse(url, Net.HTTP.Http.POST, request_str, userid, password);
            // Both 200 and 204 count as success, since a completion may return either.
            if (response.status == System.Net.HttpStatusCode.OK || response.status == System.Net.HttpStatusCode.NoContent)
            {
                bRet = true;
            }
            else
            {
                Console.WriteLine(response.status);
            }

            return bRet;
        }

        [DataContract]
        private class CompleteTaskRequest
        {
            [DataMember]
            public string action;
            [DataMember]
            public List<Variable> variables;
            public CompleteTaskRequest(List<Variable> variables_)
            {
                // The action string selects the operation on this task endpoint. Completing and
                // claiming post to the same URL and differ only by this value.
                action = "complete";
                variables = variables_;
            }
        }

        /// <summary>
        /// Claim a task for a user
        /// </summary>
        /// <param name="root_url"></param>
        /// <param name="userid"></param>
        /// <param name="password"></param>
        /// <param name="id"></param>
        public static void ClaimTask(string root_url, string userid, string password, string id)
        {
            string url = root_url + "/runtime/tasks/" + id;
            // The task is always claimed for the caller's own login, userid, not for another user.
            ClaimTaskRequest request = new ClaimTaskRequest(userid);
            string request_str = new Json(typeof(ClaimTaskRequest)).Serialize(request);
            Net.HTTP.HttpResponse response = Net.HTTP.Http.getResponse(url, Net.HTTP.Http.POST, request_str, userid, password);
            // Nothing is returned. A failed claim, for example when the task is already claimed,
            // is silent, so callers cannot tell whether it took effect.
            if (response.status == System.Net.HttpStatusCode.OK)
            {
                Console.WriteLine("Task" + id + " claimed by " + userid + "!");
            }
        }

        [DataContract]
        private class ClaimTaskRequest
        {
            [DataMember]
            public string action;
            [DataMember]
            public string assignee;
            public ClaimTaskRequest(string assignee_)
            {
                action = "claim";
                assignee = assignee_;
            }
        }
    }
}
