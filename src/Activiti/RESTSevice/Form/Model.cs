using System.Collections.Generic;
using System.Runtime.Serialization;
using Activiti.RESTSevice.Common;


//Activiti.RESTSevice.Form 详细信息
namespace Activiti.RESTSevice.Form
{
    /// <summary>
    /// form form data
    /// </summary>
    [DataContract]
    public class FormProperty
    {
        /// <summary>
        /// Property names are lowercase to match the serialized field names.
        /// </summary>
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public string name { get; set; }
        /// <summary>
        /// string | long | double | enum | date | boolean
        /// </summary>
        [DataMember]
        public string type { get; set; }
        [DataMember]
        public string value { get; set; }
        [DataMember]
        public bool readable { get; set; }
        [DataMember]
        public bool writable { get; set; }
        [DataMember]
        public bool required { get; set; }
        /// <summary>
        /// enum values
        /// </summary>
        [DataMember]
        public List<KeyValue> enumValues { get; set; }
    }

    /// <summary>
    /// This is a minimal id/value pair, for example for submitting form values.
    /// </summary>
    [DataContract]
    public class FormProperty2
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="id_"></param>
        /// <param name="value_"></param>
        public FormProperty2(string id_, string value_)
        {
            id = id_;
            value = value_;
        }
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public string value { get; set; }
    }
}
