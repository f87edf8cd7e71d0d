/*
 * Calls a REST service's repository endpoints with Basic credentials to list, create and delete
 * deployments and to list process definitions, turning JSON bodies into the data-contract classes
 * declared here. Each static method in Repository builds a URL from root_url, sends it through
 * Net.HTTP.Http, checks for one expected status code and only then deserializes with
 * Serialization.Json.Json. The methods share no state, so they can be called in any order, and
 * each call makes a single request. An unexpected status is not thrown; it becomes an empty list,
 * false or a blank object.
 */
using System.Collections.Generic;
using System.Net;
using System.Runtime.Serialization;

namespace Activiti.RESTSevice.Repository
{
    #region Deployment
    /// <summary>
    /// Holds one deployment as the service returns it; deploymentTime stays a string, so no date
    /// parsing happens during deserialization.
    /// </summary>
    [DataContract]
    public class Deployment
    {
        #region Entity
        [DataMember]
        public string id { get; set; }

        [DataMember]
        public string name { get; set; }

        [DataMember]
        public string deploymentTime { get; set; }

        [DataMember]
        public string category { get; set; }

        [DataMember]
        public string url { get; set; }

        [DataMember]
        public string tenantId { get; set; }
        #endregion
    }

    /// <summary>
    /// Holds one process definition; version is an int, and the three bool flags keep their default
    /// of false when the JSON leaves them out.
    /// </summary>
    [DataContract]
    public class ProcessDefinition
    {
        #region Entity
        [DataMember]
        public string id { get; set; }

        [DataMember]
        public string url { get; set; }

        [DataMember]
        public string key { get; set; }

        [DataMember]
        public int version { get; set; }

        [DataMember]
        public string name { get; set; }

        [DataMember]
        public string description { get; set; }

        [DataMember]
        public string deploymentId { get; set; }

        [DataMember]
        public string deploymentUrl { get; set; }

        [DataMember]
        public string resource { get; set; }

        [DataMember]
        public string diagramResource { get; set; }

        [DataMember]
        public string category { get; set; }

        [DataMember]
        public bool graphicalNotationDefined { get; set; }

        [DataMember]
        public bool suspended { get; set; }

        [DataMember]
        public bool startFormDefined { get; set; }
        #endregion
    }
    /// <summary>
    /// Has no access modifier, so it is internal to its assembly; all of its methods are static and
    /// keep no state between calls.
    /// </summary>
    class Repository
    {
        #region Get Deployments
        /// <summary>
        /// 获取部署列表
        /// </summary>
        /// <param name="root_url"></param>
        /// <param name="userid"></param>
        /// <param name="password"></param>
        /// <param name="sort"></param>
        /// <param name="start"></param>
        /// <param name="size"></param>
        /// <param name="order"></param>
        /// <returns></returns>
        public static List<Deployment> GetDeployments(string root_url,
                                                        string userid,
                                                        string password,
                                                        string sort = "id",
                                                        int start = 0,
                                                        int size = 1000,
                                                        string order = "asc")
        {
            List<Deployment> deployments = new List<Deployment>();
            string url = root_url + "/repository/deployments";
            // With the defaults the query reads ?sort=id&order=asc&start=0&size=1000, so one call
            // asks for at most 1000 items; later items need another call with a larger start.
            url += "?sort=" + sort + "&order=" + order + "&start=" + start + "&size=" + size;
            Net.HTTP.HttpResponse response = Net.HTTP.Http.getResponse(url, "GET", "", userid, password, "Basic");
            // Any status other than 200 OK leaves the empty list in place, so callers cannot tell
            // a failed call from an empty repository.
            if (response.status == HttpStatusCode.OK)
            {
                GetDeploymentsResponse gdrContents = (GetDeploymentsResponse)(new Serialization.Json.Json(typeof(GetDeploymentsResponse)).Deserialize(response.data));
                deployments = gdrContents.data;
            }
            return deployments;
        }

        /// <summary>
        /// Mirrors the paged envelope of the list response; GetDeployments keeps only data, while
        /// total, start and size describe which page came back.
        /// </summary>
        [DataContract]
        public class GetDeploymentsResponse
        {
            [DataMember]
            public List<Deployment> data;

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
        #endregion Get Deployments

        #region Delete Deployment
        public static bool DeleteDeployment(string root_url,
                                string userid,
                                string password,
                                string id)
        {
            bool result = false;
            string url = root_url + "/repository/deployments/" + id;
            Net.HTTP.HttpResponse response = Net.HTTP.Http.getResponse(url, "DELETE", "", userid, password, "Basic");
            // Only 204 No Content counts as success; any other status, including 200, returns
            // false.
            if (response.status == HttpStatusCode.NoContent)
            {
                result = true;
            }
            return result;
        }
        #endregion Delete Deployment

        #region Create Deployment
        public static bool CreateDeployment(string root_url,
                                string userid,
                                string password,
                                string filename,
                                string filepath)
        {
            bool result = false;
            Deployment deployResult = new Deployment();
            string url = root_url + "/repository/deployments";
            // The upload goes through uploadFile instead of getResponse, and only a 201 Created
            // reply is read further.
            Net.HTTP.HttpResponse response = Net.HTTP.Http.uploadFile(url, filename, filepath, userid, password);
            if (response.status == HttpStatusCode.Created)
            {
                deployResult = (Deployment)(new Serialization.Json.Json(typeof(Deployment)).Deserialize(response.data));
                // A deployment whose id is the empty string counts as failed; the parsed
                // Deployment is not returned, only the bool.
                if (deployResult.id != "") result = true;
            }
            return result;
        }
        #endregion Create Deployment

        #region Get Process Definitions
        public static List<ProcessDefinition> GetProcessDefinitions(string root_url,
                                                                        string userid,
                                                                        string password,
                                                                        string sort = "id",
                                                                        int start = 0,
                                                                        int size = 1000,
                                                                        string order = "asc")
        {
            List<ProcessDefinition> processdefinitions = new List<ProcessDefinition>();
            string url = root_url + "/repository/process-definitions";
            // Builds the same paging query as GetDeployments, so with the defaults only the first
            // 1000 definitions, sorted by id ascending, come back.
            url += "?sort=" + sort + "&order=" + order + "&start=" + start + "&size=" + size;
            Net.HTTP.HttpResponse response = Net.HTTP.Http.getResponse(url, "GET", "", userid, password, "Basic");
            if (response.status == HttpStatusCode.OK)
            {
                GetProcessDefinitionsResponse gpdrContents = (GetProcessDefinitionsResponse)(new Serialization.Json.Json(typeof(GetProcessDefinitionsResponse)).Deserialize(response.data));
                processdefinitions = gpdrContents.data;
            }
            return processdefinitions;
        }

        /// <summary>
        /// Has the same envelope shape as GetDeploymentsResponse but is typed for process
        /// definitions; GetNewestProcessDefinitionByKey reuses it.
        /// </summary>
        [DataContract]
        public class GetProcessDefinitionsResponse
        {
            [DataMember]
            public List<ProcessDefinition> data;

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

        public static ProcessDefinition GetNewestProcessDefinitionByKey(string root_url,
                                                                        string userid,
                                                                        string password,
                                                                        string key)
        {
            // Starts as a blank definition rather than null, so an unknown key or a failed call
            // returns an object with a null id and version 0, which callers must check.
            ProcessDefinition result = new ProcessDefinition();
            string url = root_url + "/repository/process-definitions?key=" + key;
            // Sorting by version descending with size 1 asks only for the latest version: if the
            // key has versions 1, 2 and 3, only version 3 comes back.
            url += "&sort=version&order=desc&start=0&size=1";
            Net.HTTP.HttpResponse response = Net.HTTP.Http.getResponse(url, "GET", "", userid, password, "Basic");
            if (response.status == HttpStatusCode.OK)
            {
                GetProcessDefinitionsResponse gpdrContents = (GetProcessDefinitionsResponse)(new Serialization.Json.Json(typeof(GetProcessDefinitionsResponse)).Deserialize(response.data));
                List<ProcessDefinition> processdefinitions = gpdrContents.data;
                // The Count check keeps an empty page from throwing on index 0.
                if (processdefinitions.Count > 0) result = processdefinitions[0];
            }
            return result;
        }
        #endregion Get Process Definitions
    }
    #endregion Deployment
}
