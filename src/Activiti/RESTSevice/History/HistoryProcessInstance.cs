/*
 * Serializable shape of a process instance history record, mapped member by name like the other
 * history contracts. It has no constructor or logic, so suspended, ended and completed read false,
 * and variables reads null, whenever the payload leaves them out.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Activiti.RESTSevice.Common;


namespace Activiti.RESTSevice.History
{
    [DataContract]
    public class HistoryProcessInstance
    {
        [DataMember]
        public String id { get; set; }
        [DataMember]
        public String url { get; set; }
        [DataMember]
        public String businessKey { get; set; }
        [DataMember]
        public Boolean suspended { get; set; }
        [DataMember]
        public Boolean ended { get; set; }
        [DataMember]
        public Boolean completed { get; set; }
        [DataMember]
        public String processDefinitionId { get; set; }
        [DataMember]
        public String processDefinitionUrl { get; set; }
        [DataMember]
        public String activitiId { get; set; }
        [DataMember]
        public String tenantId { get; set; }
        [DataMember]
        public List<Variable> variables { get; set; }

    }
}
