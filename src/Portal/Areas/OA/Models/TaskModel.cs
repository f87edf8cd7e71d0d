/*
 * Defines TaskModel, a mutable holder for one task shown in the OA portal: its type, descriptions,
 * creation time and three lists describing the operations offered on it. A comparer orders
 * TaskModel instances by creation time. The parameterless constructor gives every field a non-null
 * value, while the full constructor stores whatever it is given.
 */
using System;
using System.Collections.Generic;

namespace Portal.Areas.OA.Models
{
    public class TaskModel
    {
        private string mType;
        private string mDescription;
        private string mShortDescription;
        private DateTime mCreatedTime;
        /// <summary>
        /// The three operation lists are separate; nothing in this class ties them together or
        /// keeps their lengths equal.
        /// </summary>
        private List<string> mOperationName;
        private List<string> mOperationUrl;
        private List<string> mOperationTarget;

        /// <summary>
        /// 获取/设置 任务类型
        /// </summary>
        public string Type
        {
            get { return mType; }
            set { mType = value; }
        }

        /// <summary>
        /// 获取/设置 任务描述
        /// </summary>
        public string Description
        {
            get { return mDescription; }
            set { mDescription = value; }
        }

        /// <summary>
        /// 获取/设置 短描述
        /// </summary>
        public string ShortDescription
        {
            get { return mShortDescription; }
            set { mShortDescription = value; }
        }

        /// <summary>
        /// 获取/设置 任务创建时间
        /// </summary>
        public DateTime CreatedTime
        {
            get { return mCreatedTime; }
            set { mCreatedTime = value; }
        }
        /// <summary>
        /// 可操作动作列表
        /// </summary>
        public List<string> OperationName
        {
            get { return mOperationName; }
            set { mOperationName = value; }
        }
        /// <summary>
        /// 可操作动作列表地址
        /// </summary>
        public List<string> OperationUrl
        {
            get { return mOperationUrl; }
            set { mOperationUrl = value; }
        }
        /// <summary>
        /// 可操作动作打开方式列表
        /// </summary>
        public List<string> OperationTarget
        {
            get { return mOperationTarget; }
            set { mOperationTarget = value; }
        }

        public TaskModel()
        {
            this.mType = "";
            this.mDescription = "";
            this.mShortDescription = "";
            // Creation time defaults to the moment of construction, and each list starts empty
            // rather than null, so callers can Add without checks.
            this.mCreatedTime = DateTime.Now;
            this.mOperationName = new List<string>();
            this.mOperationUrl = new List<string>();
            this.mOperationTarget=new List<string>();
        }
        
        public TaskModel(string type_,string description_,string shortDescription_,DateTime createTime_,
        List<string> operationName_,List<string> operationUrl_,List<string> operationTarget_)
        {
            this.mType = type_;
            this.mDescription = description_;
            this.mShortDescription = shortDescription_;
            this.mCreatedTime = createTime_;
            // The lists are stored by reference, so later changes to the caller's lists show
            // through this model.
            this.mOperationName = operationName_;
            this.mOperationUrl = operationUrl_;
            this.mOperationTarget=operationTarget_;
        }

    }

    public class SortTaskModelCamparer : IComparer<TaskModel>
    {
        /// <summary>
        /// Chosen once in the constructor; only TaskModelSortKind.CreatedTime produces an ordering.
        /// </summary>
        private TaskModelSortKind sortKind;
        public SortTaskModelCamparer(TaskModelSortKind sk)
        {
            this.sortKind = sk;
        }
        public int Compare(TaskModel obj1, TaskModel obj2)
        {
            int result = 0;
            // Nulls order before any non-null task, and two nulls are equal.
            if (obj1 == null && obj2 == null)
            {
                return 0;
            }
            else if (obj1 != null && obj2 == null)
            {
                return 1;
            }
            else if (obj1 == null && obj2 != null)
            {
                return -1;
            }
            else
            {
                // An earlier creation time compares lower, giving ascending order, e.g. 9:00
                // against 10:00 returns -1. For any other sort kind, and for equal times, result
                // stays 0 and the tasks count as equal.
                if (this.sortKind == TaskModelSortKind.CreatedTime)
                {
                    if (obj1.CreatedTime > obj2.CreatedTime)
                    {
                        result = 1;
                    }
                    else if (obj1.CreatedTime < obj2.CreatedTime)
                    {
                        result = -1;
                    }
                }
                return result;
            }
        }
    }
}
