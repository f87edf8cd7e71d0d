/*
 * Defines two serializable data contracts, a process instance and a task, that a data-contract
 * serializer fills from, or writes to, the serialized form. Each property has a private backing
 * field and carries a DataMember attribute, so the serializer reads and writes through the
 * properties, while the fields themselves never appear on the wire. Both classes share the same
 * shape of id and url pairs, flags, tenant id and a list of Common.Variable entries. Neither class
 * checks any value, so whatever the serializer reads is stored as is.
 */
namespace Activiti.RESTSevice.Runtime {
    using System.Runtime.Serialization;
    
    
    /// <summary>
    /// With no Name or Namespace given, the contract name is the class name, and the namespace is
    /// derived from the CLR namespace; renaming the class changes the contract name used in XML.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    public class ProcessInstance {
        /// <summary>
        /// Backing fields carry no DataMember attribute, so they are not serialized a second time
        /// next to their properties.
        /// </summary>
        private string idField;

        private string urlField;

        private string businessKeyField;

        /// <summary>
        /// Non-nullable flags: if a key is missing from the input, the field keeps its default of
        /// false, so a missing key and an explicit false look the same to callers.
        /// </summary>
        private bool suspendedField;

        private bool endedField;

        private bool completedField;

        private string processDefinitionIdField;

        private string processDefinitionUrlField;

        private string activitiIdField;

        private string tenantIdField;

        /// <summary>
        /// Stays null when the input has no variables member; an empty collection in the input
        /// yields an empty list instead.
        /// </summary>
        private System.Collections.Generic.List<Activiti.RESTSevice.Common.Variable> variablesField;

        /// <summary>
        /// No Name is given, so the serialized member name is exactly the property name; matching
        /// is case-sensitive, and renaming the property breaks the mapping.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string id {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string url {
            get {
                return this.urlField;
            }
            set {
                this.urlField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string businessKey {
            get {
                return this.businessKeyField;
            }
            set {
                this.businessKeyField = value;
            }
        }
        
        /// <summary>
        /// Because no Order is set, the serializer writes members in alphabetical order of their
        /// serialized names; XML reading by DataContractSerializer depends on that order, JSON
        /// reading does not.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool suspended {
            get {
                return this.suspendedField;
            }
            set {
                this.suspendedField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool ended {
            get {
                return this.endedField;
            }
            set {
                this.endedField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool completed {
            // Read independently of ended and suspended; the class does not enforce any
            // combination of the three flags.
            get {
                return this.completedField;
            }
            set {
                this.completedField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string processDefinitionId {
            // Stored as plain text; nothing here checks that it matches processDefinitionUrl.
            get {
                return this.processDefinitionIdField;
            }
            set {
                this.processDefinitionIdField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string processDefinitionUrl {
            get {
                return this.processDefinitionUrlField;
            }
            set {
                this.processDefinitionUrlField = value;
            }
        }
        
        /// <summary>
        /// The current activity id, read from the engine's key "activityId".
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Name = "activityId")]
        public string activitiId {
            // The wire name comes from the attribute's Name, not the property name, so the
            // property can be renamed freely, but editing Name changes which key is read and
            // written.
            get {
                return this.activitiIdField;
            }
            set {
                this.activitiIdField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string tenantId {
            // Null when the input lacks the key, since IsRequired defaults to false for every
            // member here.
            get {
                return this.tenantIdField;
            }
            set {
                this.tenantIdField = value;
            }
        }
        
        /// <summary>
        /// The setter stores the caller's list reference directly, so later changes to that list
        /// are visible through this object and will be serialized.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.List<Activiti.RESTSevice.Common.Variable> variables {
            get {
                return this.variablesField;
            }
            set {
                this.variablesField = value;
            }
        }
    }
    
    /// <summary>
    /// Same contract conventions as ProcessInstance: the contract name is the class name, and
    /// members are serialized alphabetically by property name, because this class has no Name
    /// overrides.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    public class Task {
        private string idField;

        private string urlField;

        private string ownerField;

        private string assigneeField;

        private string delegationStateField;

        private string nameField;

        private string descriptionField;

        /// <summary>
        /// Kept as a string, so no date parsing happens during deserialization; callers must parse
        /// it themselves and handle null when the key is absent.
        /// </summary>
        private string createTimeField;

        /// <summary>
        /// Same as createTime: free text, with null when absent and no format check here.
        /// </summary>
        private string dueDateField;

        /// <summary>
        /// Holds a 32-bit integer; a serialized value that is not a whole number within int range
        /// makes deserialization fail instead of being clamped.
        /// </summary>
        private int priorityField;

        /// <summary>
        /// Defaults to false when the key is missing, so absence cannot be told apart from false.
        /// </summary>
        private bool suspendedField;

        private string taskDefinitionKeyField;

        private string tenantIdField;

        private string categoryField;

        private string formKeyField;

        /// <summary>
        /// Null for a task whose input has no parentTaskId key; nothing here links this id to
        /// parentTaskUrl.
        /// </summary>
        private string parentTaskIdField;

        private string parentTaskUrlField;

        private string executionIdField;

        private string executionUrlField;

        private string processInstanceIdField;

        private string processInstanceUrlField;

        private string processDefinitionIdField;

        private string processDefinitionUrlField;

        private System.Collections.Generic.List<Activiti.RESTSevice.Common.Variable> variablesField;

        /// <summary>
        /// The member name is taken verbatim from the property name; renaming the property changes
        /// the serialized key.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string id {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string url {
            get {
                return this.urlField;
            }
            set {
                this.urlField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string owner {
            get {
                return this.ownerField;
            }
            set {
                this.ownerField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string assignee {
            get {
                return this.assigneeField;
            }
            set {
                this.assigneeField = value;
            }
        }
        
        /// <summary>
        /// Free text with no enumeration check, so any value the input carries is kept unchanged.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string delegationState {
            get {
                return this.delegationStateField;
            }
            set {
                this.delegationStateField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string description {
            get {
                return this.descriptionField;
            }
            set {
                this.descriptionField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string createTime {
            get {
                return this.createTimeField;
            }
            set {
                this.createTimeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string dueDate {
            get {
                return this.dueDateField;
            }
            set {
                this.dueDateField = value;
            }
        }
        
        /// <summary>
        /// A missing key leaves priority at 0, the same as an explicit 0.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int priority {
            get {
                return this.priorityField;
            }
            set {
                this.priorityField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool suspended {
            get {
                return this.suspendedField;
            }
            set {
                this.suspendedField = value;
            }
        }
        
        /// <summary>
        /// Stored as given; nothing here relates it to processDefinitionId.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string taskDefinitionKey {
            get {
                return this.taskDefinitionKeyField;
            }
            set {
                this.taskDefinitionKeyField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string tenantId {
            get {
                return this.tenantIdField;
            }
            set {
                this.tenantIdField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string category {
            get {
                return this.categoryField;
            }
            set {
                this.categoryField = value;
            }
        }
        
        /// <summary>
        /// Null when the input has no formKey key; the class never substitutes a default.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string formKey {
            get {
                return this.formKeyField;
            }
            set {
                this.formKeyField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string parentTaskId {
            get {
                return this.parentTaskIdField;
            }
            set {
                this.parentTaskIdField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string parentTaskUrl {
            get {
                return this.parentTaskUrlField;
            }
            set {
                this.parentTaskUrlField = value;
            }
        }
        
        /// <summary>
        /// Each id here has a matching url property; they are read and written separately, so one
        /// may be set while the other is null.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string executionId {
            get {
                return this.executionIdField;
            }
            set {
                this.executionIdField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string executionUrl {
            get {
                return this.executionUrlField;
            }
            set {
                this.executionUrlField = value;
            }
        }
        
        /// <summary>
        /// Plain string copy of the input value; no lookup against any ProcessInstance object takes
        /// place.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string processInstanceId {
            get {
                return this.processInstanceIdField;
            }
            set {
                this.processInstanceIdField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string processInstanceUrl {
            get {
                return this.processInstanceUrlField;
            }
            set {
                this.processInstanceUrlField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string processDefinitionId {
            get {
                return this.processDefinitionIdField;
            }
            set {
                this.processDefinitionIdField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string processDefinitionUrl {
            get {
                return this.processDefinitionUrlField;
            }
            set {
                this.processDefinitionUrlField = value;
            }
        }
        
        /// <summary>
        /// Same handling as ProcessInstance.variables: null if the key is missing, and the setter
        /// keeps the caller's list reference instead of copying it.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.List<Activiti.RESTSevice.Common.Variable> variables {
            get {
                return this.variablesField;
            }
            set {
                this.variablesField = value;
            }
        }
    }
}
