/*
 * Wraps read-only queries against a workflow engine's REST history endpoints. Each static method
 * appends a path and a query string to root_url and sends the request through
 * Net.HTTP.Http.getResponse with Basic credentials. On HTTP 200 it deserializes the JSON into a
 * nested contract class that mirrors the server's paging envelope (data, total, start, sort,
 * order, size); any other status yields an empty result instead of an exception. The task queries
 * rewrite literal nulls in numeric fields before deserializing, and the form-property query
 * flattens detail records into a dictionary. The methods share no state, so they can be called in
 * any order.
 */
using System;
using System.Collections.Generic;
using System.Web.Security;
using System.Net;
using System.Runtime.Serialization;

using Serialization.Json;
using Net.HTTP;

using Activiti.RESTSevice.Common;

namespace Activiti.RESTSevice.History
{
    /// <summary>
    /// Holds only static methods and nested contract classes; each call builds its own URL and
    /// request, and nothing is cached between calls.
    /// </summary>
    class History
    {
        #region GetProcessInstances
        /// <summary>
        /// Paging envelope for the historic process instance list; the method reads only data, and
        /// the other members are deserialized and dropped.
        /// </summary>
        [DataContractAttribute]
        class GetHistoryProcessInstancesResponse
        {
            [DataMember]
            public List<HistoryProcessInstance> data;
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
        /// Fetches one page of historic process instances. The defaults ask for up to 1000 rows
        /// sorted by id ascending from offset 0, so reading past that means calling again with a
        /// larger start. Returns an empty list when the status is not 200.
        /// </summary>
        static public List<HistoryProcessInstance> GetProcessInstances(string root_url, string userid, string password, string sort = "id", int start = 0, int size = 1000, string order = "asc")
        {
            List<HistoryProcessInstance> processInstances = new List<HistoryProcessInstance>();

            string url = root_url + "/history/historic-process-instances";

            /* ----------------文档里的参数说明，未找到和API对应的类和方法--------------------
            ?involvedUser={userId} (optional, hiearchically retrieve the entities 'related' to the specified user: 
            first will be searched for process instances with specified user as assignee - then on task-level 
            and finally on process-definition level) 
            &finished={true|false} (optional - only return completed/not completed instances) 
            &superProcessInstanceId={id} (optional - only return instances part of the specified super-process instance) 
            &excludeSubprocesses={true|false} (optional - without parameter specified the service will return both types of 
            (sub-)processes, passing an explicit value will include/exclude subprocesses based on parameter value) 
            &finishedAfter={timestamp} (optional - only return instances finished after this date) 
            &finishedBefore={timestamp} (optional - only return instances finished before this date) 
            &startedBy={userId} (optional - only return instances started by the given user) 
            --------------------------------------------------------------------------------*/
            url += "?sort=" + sort + "&order=" + order + "&start=" + start + "&size=" + size;

            // The query values were concatenated into the URL exactly as passed, so sort and order
            // must already be valid query text. The GET carries an empty body, and userid and
            // password go with the Basic scheme.
            HttpResponse response = Net.HTTP.Http.getResponse(url, "GET", "", userid, password, "Basic");

            if (response.status == HttpStatusCode.OK)
            {
                // Only the data list of the envelope is kept; total is not compared with the count
                // returned, so a partial page comes back as is.
                GetHistoryProcessInstancesResponse obj = (GetHistoryProcessInstancesResponse)new Json(typeof(GetHistoryProcessInstancesResponse)).Deserialize(response.data);
                processInstances = obj.data;
            }

            return processInstances;
        }
        #endregion

        #region HistoryTask
        #region QueryHistoryTasksByAssignee
        /// <summary>
        /// Body for the POST query; its single member names the assignee whose historic tasks are
        /// wanted.
        /// </summary>
        [DataContractAttribute]
        class QueryHistoryTasksByAssigneeRequest
        {
            [DataMember]
            public string taskAssignee;
            public QueryHistoryTasksByAssigneeRequest(string assignee_)
            {
                taskAssignee = assignee_;
            }
        }
        /// <summary>
        /// Envelope for the POST task query, used only inside QueryHistoryTasksByAssignee.
        /// </summary>
        [DataContractAttribute]
        class QueryHistoryTasksResponse
        {
            [DataMember]
            public List<HistoryTask> data;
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
        /// Filters by assignee like the GET query further down, but sends the filter as a JSON body
        /// to /query/historic-task-instances while paging and sorting stay in the query string. The
        /// defaults return the newest 1000 tasks by startTime. The result is an empty list on any
        /// non-200 status.
        /// </summary>
        static public List<HistoryTask> QueryHistoryTasksByAssignee(string root_url, string userid, string password, string assignee, string sort = "startTime", int start = 0, int size = 1000, string order = "desc")
        {
            List<HistoryTask> tasks = new List<HistoryTask>();

            QueryHistoryTasksByAssigneeRequest queryTaskRequest = new QueryHistoryTasksByAssigneeRequest(assignee);


            string url = root_url + "/query/historic-task-instances";

            // 注意，这是个POST请求，不能本地测试
            url += "?sort=" + sort + "&order=" + order + "&start=" + start + "&size=" + size;

            // The request object is serialized with the same Json helper used for responses, so
            // the body's member comes from the DataMember field taskAssignee.
            string requestBody = (new Json(typeof(QueryHistoryTasksByAssigneeRequest))).Serialize(queryTaskRequest);

            HttpResponse response = Net.HTTP.Http.getResponse(url, "POST", requestBody, userid, password, "Basic");

            if (response.status == HttpStatusCode.OK)
            {
                // Here a null workTimeInMillis becomes -1, whereas the GET queries below turn it
                // into 0, so callers of this method can tell a missing value from a real zero. The
                // match is literal text, so a null written with a space after the colon is left
                // unchanged.
                string data = response.data.Replace("\"workTimeInMillis\":null", "\"workTimeInMillis\":-1"); // 空值反序列化会报错
                QueryHistoryTasksResponse obj = (QueryHistoryTasksResponse)new Json(typeof(QueryHistoryTasksResponse)).Deserialize(data);

                tasks = obj.data;
            }
            
            return tasks;
        }
        #endregion

        #region GetHistoryTasksByAssigneeAndFinished
        /// <summary>
        /// Public, unlike the other envelopes, because the two DeleteReason queries return it
        /// whole, which lets callers read total and page through results.
        /// </summary>
        [DataContractAttribute]
        public class GetHistoryTasksResponse
        {
            [DataMember]
            public List<HistoryTask> data;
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
        /// GET filter by assignee, with an optional finished flag. finished is passed as text: an
        /// empty string leaves the filter out, and any other value, such as "true" or "false", is
        /// sent verbatim.
        /// </summary>
        static public List<HistoryTask> GetHistoryTasksByAssigneeAndFinished(string root_url, string userid, string password, string assignee, string finished = "", string sort = "startTime", int start = 0, int size = 1000, string order = "desc")
        {
            List<HistoryTask> tasks = new List<HistoryTask>();

            /* 该请求是GET，可以通过paramater及其组合对tasks进行筛选
             * 该请求是GET方式，比POST简单，参考http://localhost:8080/activiti-rest/service/history/historic-task-instances?taskName=测试
             * 返回json结构如下：
             * "data":[
             *       {
             *           "id":"800",
             *           "url":"http://localhost:8080/activiti-rest/service/history/historic-task-instances/800",
             *           "processInstanceId":"797",
             *           "processInstanceUrl":"http://localhost:8080/activiti-rest/service/runtime/process-instances/797",
             *           "processDefinitionId":"testRejected:1:27",
             *           "processDefinitionUrl":"http://localhost:8080/activiti-rest/service/repository/process-definitions/testRejected:1:27",
             *           "taskDefinitionKey":"usertask1",
             *           "name":"测试",
             *           "description":null,
             *           "deleteReason":"completed",
             *           "owner":null,
             *           "assignee":"...",
             *           "startTime":"2016-07-11T16:02:24.160+0700",
             *           "endTime":"2016-07-11T16:02:47.718+0700",
             *           "durationInMillis":23558,
             *           "workTimeInMillis":null,
             *           "claimTime":"2016-07-11T16:02:29.956+0700",
             *           "dueDate":null,
             *           "priority":0,
             *           "tenantId":"",
             *           "category":null,
             *           "formKey":null
             *       }
             *   ],
             *   "total":5,“start”:0,“sort”:“startTime”,“order”:“desc”,“size”:1
             */

            string url = root_url + "/history/historic-task-instances";
            // taskAssignee is always the first parameter, which is why every later parameter is
            // appended with &.
            url += "?taskAssignee=" + assignee;
            if (finished != "")
            {
                url += "&finished=" + finished;
            }

            url += "&sort=" + sort + "&order=" + order + "&start=" + start + "&size=" + size;

            HttpResponse response = Net.HTTP.Http.getResponse(url, "GET", "", userid, password, "Basic");

            if (response.status == HttpStatusCode.OK)
            {
                // Three numeric fields are rewritten from null to 0 before deserializing. For
                // example, the sample record's "workTimeInMillis":null arrives as 0, the same
                // value as a real zero.
                string data = response.data.Replace("\"durationInMillis\":null", "\"durationInMillis\":0").Replace("\"workTimeInMillis\":null", "\"workTimeInMillis\":0").Replace("\"priority\":null", "\"priority\":0"); // 空值反序列化会报错
                GetHistoryTasksResponse obj = (GetHistoryTasksResponse)new Json(typeof(GetHistoryTasksResponse)).Deserialize(data);

                tasks = obj.data;
            }

            return tasks;
        }
        #endregion


        #region GetHistoryTasksByAssigneeAndDeleteReason
        /// <summary>
        /// Returns the whole envelope instead of just the list, so total is available for paging.
        /// On a non-200 status the freshly constructed envelope is returned with data left null and
        /// total 0, so callers must check data before iterating.
        /// </summary>
        static public GetHistoryTasksResponse GetHistoryTasksByAssigneeAndDeleteReasonAndTaskName(string root_url, string userid, string password, string assignee, string deleteReason = "", string taskName = "", string sort = "startTime", int start = 0, int size = 1000, string order = "desc")
        {
            GetHistoryTasksResponse response = new GetHistoryTasksResponse();

            /* 该请求是GET，可以通过paramater及其组合对tasks进行筛选
             * 该请求是GET方式，比POST简单，参考http://localhost:8080/activiti-rest/service/history/historic-task-instances?taskName=测试
             * 返回json结构如下：
             * "data":[
             *       {
             *           "id":"800",
             *           "url":"http://localhost:8080/activiti-rest/service/history/historic-task-instances/800",
             *           "processInstanceId":"797",
             *           "processInstanceUrl":"http://localhost:8080/activiti-rest/service/runtime/process-instances/797",
             *           "processDefinitionId":"testRejected:1:27",
             *           "processDefinitionUrl":"http://localhost:8080/activiti-rest/service/repository/process-definitions/testRejected:1:27",
             *           "taskDefinitionKey":"usertask1",
             *           "name":"测试",
             *           "description":null,
             *           "deleteReason":"completed",
             *           "owner":null,
             *           "assignee":"...",
             *           "startTime":"2016-07-11T16:02:24.160+0700",
             *           "endTime":"2016-07-11T16:02:47.718+0700",
             *           "durationInMillis":23558,
             *           "workTimeInMillis":null,
             *           "claimTime":"2016-07-11T16:02:29.956+0700",
             *           "dueDate":null,
             *           "priority":0,
             *           "tenantId":"",
             *           "category":null,
             *           "formKey":null
             *       }
             *   ],
             *   "total":5,“start”:0,“sort”:“startTime”,“order”:“desc”,“size”:1
             */

            string url = root_url + "/history/historic-task-instances";
            url += "?taskAssignee=" + assignee;
            // Empty strings mean no filter: deleteReason and taskName are added only when
            // non-empty, so passing "" for both queries by assignee alone.
            if (deleteReason != "")
            {
                url += "&taskDeleteReason=" + deleteReason;
            }
            if (taskName != "")
            {
                url += "&taskName=" + taskName;
            }
            url += "&sort=" + sort + "&order=" + order + "&start=" + start + "&size=" + size;

            HttpResponse response1 = Net.HTTP.Http.getResponse(url, "GET", "", userid, password, "Basic");

            if (response1.status == HttpStatusCode.OK)
            {
                // Same null-to-0 rewrite as the finished query, applied before the envelope
                // replaces the empty default.
                string data = response1.data.Replace("\"durationInMillis\":null", "\"durationInMillis\":0").Replace("\"workTimeInMillis\":null", "\"workTimeInMillis\":0").Replace("\"priority\":null", "\"priority\":0"); // 空值反序列化会报错
                response = (GetHistoryTasksResponse)new Json(typeof(GetHistoryTasksResponse)).Deserialize(data);
            }

            return response;
        }
        /// <summary>
        /// Extends the previous query with a description substring match and a date window.
        /// startTime is sent as finishedAfter exactly as given. endTime is parsed, moved forward
        /// one day and sent as startBefore, so the whole end day is included.
        /// </summary>
        static public GetHistoryTasksResponse GetHistoryTasksByAssigneeAndDeleteReasonAndTaskNameAndDescription(string root_url, string userid, string password, string assignee, string deleteReason = "", string taskName = "", string description = "", string sort = "startTime", int start = 0, int size = 1000, string order = "desc", string startTime = "", string endTime = "")
        {
            GetHistoryTasksResponse response = new GetHistoryTasksResponse();

            /* 该请求是GET，可以通过paramater及其组合对tasks进行筛选
             * 该请求是GET方式，比POST简单，参考http://localhost:8080/activiti-rest/service/history/historic-task-instances?taskName=测试
             * 返回json结构如下：
             * "data":[
             *       {
             *           "id":"800",
             *           "url":"http://localhost:8080/activiti-rest/service/history/historic-task-instances/800",
             *           "processInstanceId":"797",
             *           "processInstanceUrl":"http://localhost:8080/activiti-rest/service/runtime/process-instances/797",
             *           "processDefinitionId":"testRejected:1:27",
             *           "processDefinitionUrl":"http://localhost:8080/activiti-rest/service/repository/process-definitions/testRejected:1:27",
             *           "taskDefinitionKey":"usertask1",
             *           "name":"测试",
             *           "description":null,
             *           "deleteReason":"completed",
             *           "owner":null,
             *           "assignee":"...",
             *           "startTime":"2016-07-11T16:02:24.160+0700",
             *           "endTime":"2016-07-11T16:02:47.718+0700",
             *           "durationInMillis":23558,
             *           "workTimeInMillis":null,
             *           "claimTime":"2016-07-11T16:02:29.956+0700",
             *           "dueDate":null,
             *           "priority":0,
             *           "tenantId":"",
             *           "category":null,
             *           "formKey":null
             *       }
             *   ],
             *   "total":5,“start”:0,“sort”:“startTime”,“order”:“desc”,“size”:1
             */

            string url = root_url + "/history/historic-task-instances";
            url += "?taskAssignee=" + assignee;
            if (deleteReason != "")
            {
                url += "&taskDeleteReason=" + deleteReason;
            }
            if (taskName != "")
            {
                url += "&taskName=" + taskName;
            }
            if (description != "")
            {
                // %25 is the URL-encoded percent sign, so the server receives %text% as a LIKE
                // pattern. For example, description "leave" goes out as
                // taskDescriptionLike=%25leave%25 and matches any description containing "leave".
                url += "&taskDescriptionLike=%25" + description + "%25";
            }
            if(startTime != "")
            {
                url += "&finishedAfter=" + startTime;
            }
            if(endTime != "")
            {
                // DateTime.Parse follows the current culture and throws FormatException on text it
                // cannot read; the exception propagates out of this method before any request is
                // sent.
                DateTime endDay = DateTime.Parse(endTime);
                // Moving one day ahead lets tasks started at any time on the end date through. For
                // example, an endTime on the 11th of a month becomes startBefore the 12th, and at
                // a month's last day AddDays rolls into the next month.
                endDay = endDay.AddDays(1);
                // The date is sent in the ISO form the server reads, whatever the culture.
                url += "&startBefore=" + endDay.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            }
            url += "&sort=" + sort + "&order=" + order + "&start=" + start + "&size=" + size;

            HttpResponse response1 = Net.HTTP.Http.getResponse(url, "GET", "", userid, password, "Basic");

            if (response1.status == HttpStatusCode.OK)
            {
                string data = response1.data.Replace("\"durationInMillis\":null", "\"durationInMillis\":0").Replace("\"workTimeInMillis\":null", "\"workTimeInMillis\":0").Replace("\"priority\":null", "\"priority\":0"); // 空值反序列化会报错
                response = (GetHistoryTasksResponse)new Json(typeof(GetHistoryTasksResponse)).Deserialize(data);
            }

            return response;
        }
        #endregion

        #region GetHistoryFormPropertyByTaskId
        /// <summary>
        /// Envelope for historic detail records, used only by GetHistoryFormPropertyByTaskId.
        /// </summary>
        [DataContractAttribute]
        class GetHistoryDetailResponse
        {
            [DataMember]
            public List<HistoryDetail> data;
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
        /// Collects the form values saved for one task into a map from property id to value. Ids
        /// ending in the suffix _h are stored without it, so "x_h" and "x" share one key. Returns
        /// an empty map on a non-200 status.
        /// </summary>
        static public Dictionary<string, string> GetHistoryFormPropertyByTaskId(string root_url, string userid, string password, string taskId, string sort = "time", int start = 0, int size = 1000, string order = "desc")
        {
            Dictionary<string, string> formProperty = new Dictionary<string, string>();

            /* /history/historic-detail
             * 该请求是GET，可以通过paramater及其组合对tasks进行筛选
             * 查询参数
             * 请求参数
             * 参数名称			必选	类型		描述
             * taskId			否		string		筛选与指定任务相关的详情。
             * selectOnlyFormProperties	否	boolean	筛选那些仅有在表单属性中的详情。
             * 
             * 返回json结构如下：
             * "data":[
             *   {
             *       "id":"812",
             *       "url":"http://localhost:8080/activiti-rest/service/history/historic-detail/812",
             *        "processInstanceId":"807",
             *        "processInstanceUrl":"http://localhost:8080/activiti-rest/service/history/historic-process-instances/807",
             *        "activityInstanceId":null,
             *        "taskId":"810",
             *        "taskUrl":"http://localhost:8080/activiti-rest/service/history/historic-task-instances/810",
             *        "time":"2016-07-13T14:15:46.460+0700",
             *        "detailType":"FormProperty",
             *        "revision":0,
             *        "tenantId":"",
             *        "propertyId":"经理意见",
             *        "propertyValue":"风险越来越大了",
             *        "variableType":null
             *    },
             *    {
             *        "id":"810",
             *        "url":"http://localhost:8080/activiti-rest/service/history/historic-detail/810",
             *        "processInstanceId":"807",
             *        "processInstanceUrl":"http://localhost:8080/activiti-rest/service/history/historic-process-instances/807",
             *        "activityInstanceId":null,
             *        "taskId":"810",
             *        "taskUrl":"http://localhost:8080/activiti-rest/service/history/historic-task-instances/810",
             *        "time":"2016-07-13T14:15:46.214+0700",
             *        "detailType":"FormProperty",
             *        "revision":0,
             *        "tenantId":"",
             *        "propertyId":"填报意见_h",
             *       "propertyValue":"建议修改",
             *        "variableType":null
             *    }
             * ],
             * "total":7,“start”:0,“sort”:“time”,“order”:“desc”,“size”:2
             */

            string url = root_url + "/history/historic-detail";

            // selectOnlyFormProperties=true limits the results to form property details, the only
            // kind this method turns into entries.
            url += "?taskId=" + taskId + "&selectOnlyFormProperties=true";

            url += "&sort=" + sort + "&order=" + order + "&start=" + start + "&size=" + size;

            HttpResponse response = Net.HTTP.Http.getResponse(url, "GET", "", userid, password, "Basic");

            if (response.status == HttpStatusCode.OK)
            {
                GetHistoryDetailResponse obj = (GetHistoryDetailResponse)new Json(typeof(GetHistoryDetailResponse)).Deserialize(response.data);

                // With the default order of time descending, the newest value for each id is added
                // first.
                foreach(HistoryDetail item in obj.data)
                {
                    string propertyId = item.propertyId;
                    if(propertyId.EndsWith("_h"))
                    {
                        // Drops the last two characters; for example, "opinion_h" (9 characters)
                        // becomes "opinion".
                        propertyId = propertyId.Substring(0, propertyId.Length - 2);
                    }
                    // Dictionary.Add throws ArgumentException when the key is already present, and
                    // the empty catch swallows it. The first value seen for a key is kept and
                    // later ones, the older ones under the default order, are discarded. A null
                    // propertyId would already have thrown at EndsWith, outside this try.
                    try
                    {
                        formProperty.Add(propertyId, item.propertyValue);
                    }
                    catch(Exception)
                    {

                    }
                    
                }
            }

            return formProperty;
        }
        #endregion
        #endregion

        #region GetHistoryVariable
        /// <summary>
        /// Envelope for historic variable records, used only by GetHistoryVariable.
        /// </summary>
        [DataContractAttribute]
        class GetHistoryVariablesResponse
        {
            [DataMember]
            public List<HistoryVariable> data;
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
        /// Reads one historic variable of a process instance. With variableName empty it takes the
        /// first variable the server returns for the instance; with a name, the first match for
        /// that name. Returns a new, empty Variable when nothing matches or the status is not 200.
        /// </summary>
        static public Variable GetHistoryVariable(string root_url, string userid, string password, string processInstanceId, string variableName = "")
        {
            Variable variable = new Variable();

            string url = root_url + "/history/historic-variable-instances";

            url += "?processInstanceId=" + processInstanceId;
            if(variableName != "")
            {
                url += "&variableName=" + variableName;
            }
            // size=1 asks for a single record, since only data[0] is used.
            url += "&size=1";

            HttpResponse response = Net.HTTP.Http.getResponse(url, "GET", "", userid, password, "Basic");

            if (response.status == HttpStatusCode.OK)
            {
                GetHistoryVariablesResponse obj = (GetHistoryVariablesResponse)new Json(typeof(GetHistoryVariablesResponse)).Deserialize(response.data);
               
                // The guard checks total, the server's match count, rather than the length of
                // data, before indexing data[0].
                if(obj.total > 0)
                {
                    variable = obj.data[0].variable;
                }
            }

            return variable;
        }
        #endregion
    }
}
