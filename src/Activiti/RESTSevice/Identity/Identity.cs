/*
 * Wraps the identity endpoints under root_url in static methods that log in and that list, read,
 * create, update and delete users. Each method appends a path to root_url, and for reads a query
 * string as well. Where a body is needed, it serializes a nested request class to JSON. It then
 * sends the request through Http.getResponse with the caller's user id and password and "Basic".
 * It checks for one exact HTTP status and, where a body is expected, deserializes it into a nested
 * response class or User. Any other status gives false, an empty list or a new User rather than an
 * exception.
 */
using System.Collections.Generic;
using System.Net;
using MyCmn;
using Net.HTTP;
using Serialization.Json;
using System.Runtime.Serialization;



using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using MyOql;
using MyEnt;
using Activiti.RESTSevice.Common;

namespace Activiti.RESTSevice.Identity
{
	/// <summary>
	/// Keeps no state between calls, so the root URL and the credentials must be passed to every
	/// method.
	/// </summary>
	class Identity
    {
        /// <summary>
        /// 登录 http://localhost:8080/activiti-5.17.0/identity/login
        /// </summary>
        /// <returns></returns>
        public static bool Login(string root_url, string userid, string password)
        {
            // Success needs both status 200 and a true success field in the reply. Any other
            // status returns false without reading the body.
            bool b = false;
            string u = root_url + "/identity/login";
            LoginRequest o = new LoginRequest(userid, password);
            Json j_req = new Json(typeof(LoginRequest));
            string str_req = j_req.Serialize(o);
            // Login sends empty user and password with "Basic", so this request carries the
            // credentials only in the JSON body.
            HttpResponse response = Http.getResponse(u, "POST", str_req, "", "", "Basic");
            if (response.status == HttpStatusCode.OK)
            {
                Json j_res = new Json(typeof(LoginResult));
                LoginResult loginResult = (LoginResult)j_res.Deserialize(response.data);
                b = loginResult.success;
            }
            return b;
        }

        /// <summary>
        /// 读取用户信息 http://localhost:8080/activiti-5.17.0/identity/users
        /// </summary>
        /// <param name="root_url"></param>
        /// <returns></returns>
        public static List<User> GetUsers(string root_url, string userid, string password, string sort = "id", int start = 0, int size = 1000, string order = "asc")
        {
            List<User> users = new List<User>();
            string u = root_url + "/identity/users";
            // Parameters are concatenated as given with no URL encoding, so a sort or order value
            // that contains '&' or a space changes the query.
            u = u + "?sort=" + sort + "&order=" + order + "&start=" + start + "&size=" + size;
            HttpResponse response = Http.getResponse(u, "GET", "", userid, password, "Basic");
            if (response.status == HttpStatusCode.OK)
            {
                Json j = new Json(typeof(GetUsersResponse));
                GetUsersResponse ret = (GetUsersResponse)j.Deserialize(response.data);
                // Only the data list is returned, and the paging fields of the reply are dropped.
                // Any status other than 200 leaves the empty list created above.
                users = ret.data;
            }
            return users;
        }
        /// <summary>
        /// 读取用户信息
        /// </summary>
        /// <param name="root_url"></param>
        /// <param name="userid"></param>
        /// <param name="password"></param>
        /// <param name="destUserid"></param>
        /// <returns></returns>
        public static User GetUser(string root_url, string userid, string password, string destUserid, string sort = "id", int start = 0, int size = 1000, string order = "asc")
        {
            // Starts as a new User, so a failed request returns an object rather than null.
            User user = new User();
            // destUserid is appended to the path without encoding, and the same paging query
            // string as in GetUsers is added after it.
            string u = root_url + "/identity/users/" + destUserid;
            u = u + "?sort=" + sort + "&order=" + order + "&start=" + start + "&size=" + size;
            HttpResponse response = Http.getResponse(u, "GET", "", userid, password, "Basic");
            if (response.status == HttpStatusCode.OK)
            {
                Json j = new Json(typeof(User));
                user = (User)j.Deserialize(response.data);
            }
            return user;
        }
        /// <summary>
        /// 创建用户 http://localhost:8080/activiti-5.17.0/identity/users
        /// </summary>
        /// <returns></returns>
        public static bool CreateUser(string root_url, string userid, string password, string destUserid, string destUsername, string destPassword)
        {
            bool b = false;
            string u = root_url + "/identity/users";
            // destUsername is sent as firstName, while lastName and email are sent as empty
            // strings.
            CreateUserRequest o = new CreateUserRequest(destUserid, destUsername, "", "", destPassword);
            Json j_req = new Json(typeof(CreateUserRequest));
            string str_req = j_req.Serialize(o);
            HttpResponse response = Http.getResponse(u, "POST", str_req, userid, password, "Basic");
            // Only 201 Created counts as success. A 200 or any other status returns false without
            // reading the body.
            if (response.status == HttpStatusCode.Created) 
            {
                
                Json j_res = new Json(typeof(User));
                User user = (User)j_res.Deserialize(response.data);
                // The returned id must equal the requested one, so a reply that names a different
                // user still yields false.
                if (user.id == destUserid) b = true;

            }
            return b;
        }

        /// <summary>
        /// 修改用户信息 http://localhost:8080/activiti-5.17.0/identity/users/user001 
        /// </summary>
        /// <returns></returns>
        public static bool UpdateUser(string root_url, string userid, string password, string destUserid, string destUsername, string destPassword)
        {
            bool b = false;
            string u = root_url + "/identity/users/" + destUserid;
            // lastName and email are left out of the request, so the stored ones stay; destPassword
            // is sent as the new password.
            UpdateUserRequest o = new UpdateUserRequest(destUsername, null, null, destPassword);
            Json j_req = new Json(typeof(UpdateUserRequest));
            string str_req = j_req.Serialize(o);
            HttpResponse response = Http.getResponse(u, "PUT", str_req, userid, password, "Basic");
            if (response.status == HttpStatusCode.OK)
            {

                Json j_res = new Json(typeof(User));
                User user = (User)j_res.Deserialize(response.data);
                // As in CreateUser, success also needs the returned id to match destUserid, here
                // after status 200.
                if (user.id == destUserid) b = true;

            }
            return b;
        }

        /// <summary>
        /// 删除用户 http://localhost:8080/activiti-5.17.0/identity/users/user001 
        /// </summary>
        /// <returns></returns>
        public static bool DeleteUser(string root_url, string userid, string password, string destUserid)
        {
            bool b = false;
            string u = root_url + "/identity/users/" + destUserid;
            HttpResponse response = Http.getResponse(u, "DELETE", "", userid, password, "Basic");
            // Only 204 No Content counts as deleted, and the response body is never read.
            if (response.status == HttpStatusCode.NoContent) 
            {
                b = true;
            }
            return b;
        }

        /// <summary>
        /// 登录请求
        /// </summary>
        [DataContractAttribute]
        public class LoginRequest
        {
            /// <summary>
            /// The field names are the member names of the JSON login body, so renaming them
            /// changes what the server receives.
            /// </summary>
            [DataMemberAttribute]
            public string userId;
            [DataMemberAttribute]
            public string password;

            public LoginRequest(string userId_, string password_)
            {
                userId = userId_;
                password = password_;
            }
        }

        /// <summary>
        /// 登录应答
        /// </summary>
        [DataContractAttribute]
        public class LoginResult
        {
            [DataMemberAttribute]
            public bool success;
        }

        [DataContractAttribute]
        public class GetUsersResponse
        {
            /// <summary>
            /// GetUsers uses only data. The fields total, start, sort, order and size mirror the
            /// paging of the reply.
            /// </summary>
            [DataMemberAttribute]
            public System.Collections.Generic.List<User> data;
            [DataMemberAttribute]
            public int total;
            [DataMemberAttribute]
            public int start;
            [DataMemberAttribute]
            public string sort;
            [DataMemberAttribute]
            public string order;
            [DataMemberAttribute]
            public int size;
        }
        [DataContractAttribute]
        public class CreateUserRequest
        {
            /// <summary>
            /// CreateUser fills lastName and email here with empty strings rather than null.
            /// </summary>
            [DataMemberAttribute]
            public string id{ get; set; }
            [DataMemberAttribute]
            public string firstName { get; set;}
            [DataMemberAttribute]
            public string lastName{ get; set;}
            [DataMemberAttribute]
            public string email { get; set;}
            [DataMemberAttribute]
            public string password{ get; set;}

            public CreateUserRequest(string id_, string firstName_, string lastName_, string email_, string password_)
            {
                id = id_;
                firstName = firstName_;
                lastName = lastName_;
                email = email_;
                password = password_;
            }
        }

        [DataContractAttribute]
        public class UpdateUserRequest
        {
            /// <summary>
            /// firstName and password carry plain DataMember attributes, unlike lastName and email,
            /// which set EmitDefaultValue = false.
            /// </summary>
            [DataMemberAttribute]
            public string firstName { get; set;}
            [DataMemberAttribute(EmitDefaultValue = false)]
            public string lastName{ get; set;}
            [DataMemberAttribute(EmitDefaultValue = false)]
            public string email { get; set;}
            [DataMemberAttribute]
            public string password{ get; set;}

            public UpdateUserRequest(string firstName_, string lastName_, string email_, string password_)
            {
                firstName = firstName_;
                lastName = lastName_;
                email = email_;
                password = password_;
            }
        }
    }
}
