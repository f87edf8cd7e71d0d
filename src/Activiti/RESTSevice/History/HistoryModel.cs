/*
 * Defines serializable shapes for three kinds of history records. Each is a plain property bag
 * marked with DataContract, so DataContractSerializer or DataContractJsonSerializer matches
 * payload members by property name, since no DataMember sets a Name. The classes hold no logic.
 * Timestamps and the revision stay as raw strings. Variable values use the shared Variable type:
 * one per HistoryDetail or HistoryVariable, and a list per HistoryTask.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Activiti.RESTSevice.Common;

namespace Activiti.RESTSevice.History
{
    /// <summary>
    /// Task history record. The lowercase property names are the member names the serializer reads
    /// and writes, so renaming a property changes the wire format.
    /// </summary>
    [DataContract]
    public class HistoryTask
    {
        [DataMember]
        public String id { get; set; }
        [DataMember]
        public String processDefinitionId { get; set; }
        [DataMember]
        public String processDefinitionUrl { get; set; }
        [DataMember]
        public String processInstanceId { get; set; }
        [DataMember]
        public String processInstanceUrl { get; set; }
        [DataMember]
        public String executionId { get; set; }
        [DataMember]
        public String name { get; set; }
        [DataMember]
        public String description { get; set; }
        [DataMember]
        public String deleteReason { get; set; }
        [DataMember]
        public String owner { get; set; }
        [DataMember]
        public String assignee { get; set; }
        [DataMember]
        public String startTime { get; set; }
        [DataMember]
        public String endTime { get; set; }
        /// <summary>
        /// Non-nullable longs, so a member missing from the payload leaves 0, which cannot be told
        /// apart from a real zero duration.
        /// </summary>
        [DataMember]
        public long durationInMillis { get; set; }
        [DataMember]
        public long workTimeInMillis { get; set; }
        [DataMember]
        public String claimTime { get; set; }
        [DataMember]
        public String taskDefinitionKey { get; set; }
        [DataMember]
        public String formKey { get; set; }
        [DataMember]
        public int priority { get; set; }
        [DataMember]
        public String dueDate { get; set; }
        [DataMember]
        public String parentTaskId { get; set; }
        [DataMember]
        public String url { get; set; }
        [DataMember]
        public String tenantId { get; set; }
        [DataMember]
        public String category { get; set; }
        /// <summary>
        /// Stays null unless the payload carries it or a caller assigns it, because the constructor
        /// does not create an empty list.
        /// </summary>
        [DataMember]
        public List<Variable> variables { get; set; }

        public HistoryTask()
        {

        }
    }

    [DataContract]
    public class HistoryDetail
    {
        [DataMember]
        public String id { get; set; }
        [DataMember]
        public String processInstanceId { get; set; }
        [DataMember]
        public String processInstanceUrl { get; set; }
        [DataMember]
        public String executionId { get; set; }
        [DataMember]
        public String activityInstanceId { get; set; }
        [DataMember]
        public String taskId { get; set; }
        [DataMember]
        public String taskUrl { get; set; }
        [DataMember]
        public String time { get; set; }
        [DataMember]
        public String detailType { get; set; }
        [DataMember]
        public String revision { get; set; }
        /// <summary>
        /// A single variable per detail, unlike the list on HistoryTask. It is left null when the
        /// payload omits it.
        /// </summary>
        [DataMember]
        public Variable variable { get; set; }
        [DataMember]
        public String propertyId { get; set; }
        [DataMember]
        public String propertyValue { get; set; }

        public HistoryDetail()
        {

        }

    }

    /// <summary>
    /// Smallest of the three records: the owning process instance and task identifiers plus one
    /// Variable.
    /// </summary>
    [DataContract]
    public class HistoryVariable
    {
        [DataMember]
        public String id { get; set; }
        [DataMember]
        public String processInstanceId { get; set; }
        [DataMember]
        public String processInstanceUrl { get; set; }
        [DataMember]
        public String taskId { get; set; }
        [DataMember]
        public Variable variable { get; set; }

        public HistoryVariable()
        {

        }

    }
}
