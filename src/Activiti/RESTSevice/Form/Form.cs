/*
 * Wraps the form endpoints of the workflow REST service under root_url as four static calls. Two
 * of them GET the form-data resource for a task or for a process definition and deserialize it
 * into FormData. The other two POST property values back, either to complete a task's form or to
 * start a process. Every call passes the user id, the password and the "Basic" scheme to
 * Http.getResponse and looks only at the returned status code. On an unexpected status they return
 * a freshly constructed FormData or ProcessInstance, or false, rather than the status itself.
 */
using System.Collections.Generic;
using Net.HTTP;
using Serialization.Json;
using System.Runtime.Serialization;
using System.Net;
using Activiti.RESTSevice.Runtime;

namespace Activiti.RESTSevice.Form
{
    class Form
    {
        /// <summary>
        /// 根据任务ID获取表单信息
        /// 注意 由于中文编码问题 FormData可能会出现乱码
        /// 建议 通过FormProperty2.name判断返回表单实际数据，不依赖其他字段顺序关系
        /// </summary>
        /// <param name="root_url">REST WebService根目录，由ARSAPI传递</param>
        /// <param name="taskId">任务编Id</param>
        /// <returns>返回表单信息</returns>
        public static FormData GetFormByTaskId(string root_url,string userid,string password, string taskId)
        {
            // Starts as an empty FormData so a non-OK response still returns a non-null object
            // with unset fields; the return value alone does not tell a failed request from an
            // empty form.
            FormData formData = new FormData();
            // The id is appended to the query string as it is, e.g. taskId 42 gives root_url +
            // "/form/form-data?taskId=42".
            string url = root_url + "/form/form-data?taskId=" + taskId;

            HttpResponse res = Http.getResponse(url, "GET", "", userid,password,"Basic");
            // Only 200 OK is deserialized; any other status leaves the empty FormData from above.
            if (res.status == HttpStatusCode.OK)
            {
                //反序列化json格式的结果数据
                formData = (FormData)(new Json(typeof(FormData))).Deserialize(res.data);
            }

            return formData;
        }
        /// <summary>
        /// 根据流程定义ID获取启动流程的表单信息
        /// 注意 由于中文编码问题 FormData可能会出现乱码
        /// 建议 通过FormProperty2.name判断返回表单实际数据，不依赖其他字段顺序关系
        /// </summary>
        /// <param name="root_url">REST WebService根目录，由ARSAPI传递</param>
        /// <param name="processDefinitionId">流程定义ID</param>
        /// <returns>返回表单信息</returns>
        public static FormData GetFormByProcessDefinitionId(string root_url, string userid, string password, string processDefinitionId)
        {
            // Same pattern as GetFormByTaskId, keyed by processDefinitionId, so the result
            // describes the form used to start a process instance.
            FormData formData = new FormData();

            string url = root_url + "/form/form-data?processDefinitionId=" + processDefinitionId;
            HttpResponse res = Http.getResponse(url, "GET", "", userid, password, "Basic");

            if (res.status == HttpStatusCode.OK)
            {

                //反序列化json格式的结果数据
                formData = (FormData)(new Json(typeof(FormData))).Deserialize(res.data);
            }
           
            return formData;
        }
        /// <summary>
        /// 根据任务ID设置任务表单属性与属性值
        /// 注意 由于中文编码问题 FormData可能会出现乱码
        /// 建议 通过FormProperty2.name判断返回表单实际数据，不依赖其他字段顺序关系
        /// </summary>
        /// <param name="root_url">REST WebService根目录，由ARSAPI传递</param>
        /// <param name="taskId">任务ID</param>
        /// <param name="properties">表单属性ID与值得映射表</param>
        /// <returns>返回设置结果，true成功，false失败</returns>
        public static bool SubmitFormDataForTask(string root_url,string userid,string password,
            string taskId, List<FormProperty2> properties)
        {
            bool res = false;
            
            // The request object pairs the task id with the submitted properties; its DataMember
            // fields are what gets serialized into the body.
            SubmitFormDataForTaskRequest req = new SubmitFormDataForTaskRequest(taskId, properties);

            string url = root_url+"/form/form-data";

            string requestStr = (new Json(typeof(SubmitFormDataForTaskRequest))).Serialize(req);

            // Both submit methods POST to the same /form/form-data path; the bodies differ in
            // carrying taskId here instead of processDefinitionId and businessKey.
            HttpResponse response = Http.getResponse(url, "POST", requestStr, userid, password, "Basic");


            // Success is recognized only by 204 No Content; any other status, 200 OK included,
            // yields false.
            if (response.status == HttpStatusCode.NoContent)
            {
                res = true;
            }

            return res;
        }
        /// <summary>
        /// 根据流程定义ID设置启动流程的表单属性与属性值
        /// 注意 由于中文编码问题 FormData可能会出现乱码
        /// 建议 通过FormProperty2.name判断返回表单实际数据，不依赖其他字段顺序关系
        /// </summary>
        /// <param name="root_url">REST WebService根目录，由ARSAPI传递</param>
        /// <param name="processDefinitionId">流程定义ID</param>
        /// <param name="properties">表单属性ID与值得映射表</param>
        /// <returns>返回流程实例</returns>
        public static ProcessInstance SubmitFormDataToStartProcess(string root_url,string userid,string password, 
            string processDefinitionId, List<FormProperty2> properties,string businessKey = "")
        {
            // This default-constructed ProcessInstance is returned unchanged when the start
            // request does not answer 200 OK.
            ProcessInstance res = new ProcessInstance();
            
            // businessKey defaults to an empty string and is stored in the request object even
            // when the caller omits it.
            SubmitFormDataToStartProcessRequest req = new SubmitFormDataToStartProcessRequest(processDefinitionId, properties, businessKey);

            string url = root_url+"/form/form-data";
            string requestStr = (new Json(typeof(SubmitFormDataToStartProcessRequest))).Serialize(req);

            HttpResponse response = Http.getResponse(url, "POST", requestStr, userid, password, "Basic");

            // Unlike the task submission, this call expects 200 OK with the created process
            // instance in the body.
            if (response.status == HttpStatusCode.OK)
            {
                res = (ProcessInstance)(new Json(typeof(ProcessInstance))).Deserialize(response.data);
            }

            return res;
        }

        //入参
        [DataContractAttribute]
        private class SubmitFormDataForTaskRequest
        {

            /// <summary>
            /// Request body for completing a task form: the task id plus the list of property
            /// id/value pairs.
            /// </summary>
            [DataMemberAttribute]
            public string taskId; //任务编号     
            [DataMemberAttribute]
            public List<FormProperty2> properties; //表单属性ID与值得映射列表

            public SubmitFormDataForTaskRequest(string taskId_, List<FormProperty2> properties_)
            {
                taskId = taskId_;
                properties = properties_;
                
            }
        }

        [DataContractAttribute]
        private class SubmitFormDataToStartProcessRequest
        {
            [DataMemberAttribute]
            public string processDefinitionId;  //流程定义ID  
            [DataMemberAttribute]
            public string businessKey;  //流程实例业务关键字
            [DataMemberAttribute]
            public List<FormProperty2> properties; //表单属性ID与值得映射列表
            public SubmitFormDataToStartProcessRequest(string processDefinitionId_, List<FormProperty2> properties_, string businessKey_ = "")
            {
                processDefinitionId = processDefinitionId_;
                properties = properties_;
                businessKey = businessKey_;
            }
        }

    }
}
