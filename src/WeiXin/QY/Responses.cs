using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WeiXin.QY
{
    /// <summary>
    /// The errcode and errmsg every API answer carries. A fresh one holds errcode -1, so an answer
    /// that was never received (no access token) does not read as success.
    /// </summary>
    [DataContract]
    public class BaseResponse
    {
        [DataMember]
        public long errcode { get; set; } = -1;
        [DataMember]
        public string errmsg { get; set; } = "";
    }

    /// <summary>Answer of message/send: recipients the API did not know.</summary>
    [DataContract]
    public class SendResult : BaseResponse
    {
        [DataMember]
        public string invaliduser { get; set; }
        [DataMember]
        public string invalidparty { get; set; }
        [DataMember]
        public string invalidtag { get; set; }
    }

    /// <summary>Answer of user/convert_to_openid; appid only when an agent id was given.</summary>
    [DataContract]
    public class OpenIdResult : BaseResponse
    {
        [DataMember]
        public string openid { get; set; }
        [DataMember]
        public string appid { get; set; }
    }

    /// <summary>Answer of user/get: the member with errcode and errmsg.</summary>
    [DataContract]
    public class UserInfo2 : UserInfo0
    {
        [DataMember]
        public long errcode { get; set; } = -1;
        [DataMember]
        public string errmsg { get; set; } = "";
    }
}
