/*
 * Holds the form-data JSON returned for a task or process definition, and turns its formProperties
 * into an id-to-value dictionary or into history entries for ids ending in _h.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Activiti.RESTSevice.Form
{
    //表单信息
    [DataContractAttribute]
    public class FormData
    {
        [DataMemberAttribute]
        public string formKey { get; set; }

        [DataMemberAttribute]
        public string deploymentId { get; set; }

        [DataMemberAttribute]
        public string processDefinitionId { get; set; }

        [DataMemberAttribute]
        public string processDefinitionUrl { get; set; }

        [DataMemberAttribute]
        public string taskId { get; set; }

        [DataMemberAttribute]
        public string taskUrl { get; set; }

        [DataMemberAttribute]
        public List<FormProperty> formProperties { get; set; }

        /// <summary>
        /// 将表单属性转换为 属性ID与值 的字典
        /// </summary>
        public Dictionary<string, string> FormData2Dic()
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();
            // Each property id becomes a key; Dictionary.Add throws ArgumentException if two
            // properties share an id.
            foreach (FormProperty property in formProperties)
            {
                dic.Add(property.id, property.value);
            }
            return dic;
        }

        /// <summary>
        /// 取出以 _h 结尾的历史属性，其值取自对应的原属性
        /// </summary>
        public List<FormProperty2> FormData2History()
        {
            List<FormProperty2> list = new List<FormProperty2>();
            foreach (FormProperty history in formProperties)
            {
                // For each _h property the whole list is scanned again for its base property. For
                // example, amount="5" and amount_h="3" yield one FormProperty2("amount_h", "5"). A
                // _h id with no matching base property adds nothing.
                if (history.id.EndsWith("_h"))
                {
                    foreach (FormProperty source in formProperties)
                    {
                        if (history.id == source.id + "_h")
                        {
                            list.Add(new FormProperty2(history.id, source.value));
                        }
                    }
                }
            }
            return list;
        }
    }
}
