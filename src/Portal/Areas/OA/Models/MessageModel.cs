using System.Collections.Generic;
using System.Web;

namespace Portal.Areas.OA.Models
{
    /// <summary>
    /// 返回消息实体
    /// </summary>
    public class MessageModel
    {
        public MessageModel()
        {
            // Code 0 is the default; the codes are not defined here.
            Code = 0;
            Message = "";
            Info = new Dictionary<string, string>();
        }

        /// <summary>
        /// 错误码
        /// </summary>
        public int Code { get; set; }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 返回信息
        /// </summary>
        public Dictionary<string, string> Info { get; set; }
    }
}
