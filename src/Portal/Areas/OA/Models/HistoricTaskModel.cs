/*
 * Carries one historic task entry for display, holding type and description texts, start and end
 * times, and three lists of operation names, URLs and targets. Plain properties read and write the
 * fields, and the two constructors either fill in defaults or take every value from the caller.
 */
using System;
using System.Collections.Generic;

namespace Portal.Areas.OA.Models
{
    public class HistoricTaskModel
    {
        private string type;//类型
        private string description;//描述
        private string shortDescription;//简单描述
        private DateTime startTime;//开始时间
        private DateTime endTime;//结束时间
        /// <summary>
        /// Nothing in this class keeps OperationName, OperationUrl and OperationTarget the same
        /// length, so code that pairs them by index must check this itself.
        /// </summary>
        private List<string> operationName;//对象名称
        private List<string> operationUrl;//对象URL
        private List<string> operationTarget;//对象类型

        public string Type
        {
            get { return type; }
            set { type = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public string ShortDescription
        {
            get { return shortDescription; }
            set { shortDescription = value; }
        }

        public DateTime StartTime
        {
            get { return startTime; }
            set { startTime = value; }
        }

        public DateTime EndTime
        {
            get { return endTime; }
            set { endTime = value; }
        }

        public List<string> OperationName
        {
            get { return operationName; }
            set { operationName = value; }
        }

        public List<string> OperationUrl
        {
            get { return operationUrl; }
            set { operationUrl = value; }
        }

        public List<string> OperationTarget
        {
            get { return operationTarget; }
            set { operationTarget = value; }
        }

        public HistoricTaskModel()
        {
            this.Type = "";
            this.Description = "";
            this.ShortDescription = "";
            // StartTime takes the local clock at construction and EndTime is fixed at midnight on
            // 1970-01-01, so a default entry ends before it starts.
            StartTime = System.DateTime.Now;
            EndTime = System.DateTime.Parse("1970-01-01");
            // Empty lists rather than null let callers add operations straight away.
            this.OperationName = new List<string>();
            this.OperationUrl = new List<string>();
            this.OperationTarget = new List<string>();
        }
        /// <summary>
        /// Stores the given lists by reference without copying them, so later changes the caller
        /// makes show up in this model, and null arguments stay null.
        /// </summary>
        public HistoricTaskModel(string type_, string description_, string shortDescription_, DateTime startTime_, DateTime endTime_, List<string> operationName_, List<string> operationUrl_, List<string> operationTarget_)
        {
            this.Type = type_;
            this.Description = description_;
            this.ShortDescription = shortDescription_;
            this.StartTime = startTime_;
            this.EndTime = endTime_;
            this.OperationName = operationName_;
            this.OperationUrl = operationUrl_;
            this.OperationTarget = operationTarget_;
        }
    }
}
