/*
 * Holds the fields of one contact record in the OA area, with private fields behind plain get/set
 * properties and no validation. Both constructors stamp a new instance with the same defaults: Iid
 * -1, StatusCode 0 with its matching status text, IsEnabled 1 and Type "Contact". Creator and
 * modifier both come from the current session's user id and name, stamped with the current local
 * time. The overload taking ouid also sets BUId, while the parameterless one leaves BUId at 0.
 * WorkFlows, the file fields and the clsID/objectName/jsonObject trio are never set here and stay
 * null or 0 until a caller fills them.
 */
using System;
using System.Collections.Generic;
using System.Web;

using MyCmn;
using MyCon;

namespace Portal.Areas.OA.Models
{
    public class ContactModel
    {
        /// <summary>
        /// Backing fields. Each property below reads and writes one of these with no checks, so any
        /// value a caller assigns, including null strings or negative ids, is kept as is.
        /// </summary>
        private long _Iid;
        private long _BUId;
        private string _Subject;
        private string _Content;
        private string _Advice;
        private int _StatusCode;
        private string _Status;
        private long _DefId;
        private int _IsEnabled;
        private string _Creator;
        private long _CreatorId;
        private DateTime _CreatedDate;
        private long _ModifierId;
        private string _Modifier;
        private DateTime _ModifiedDate;
        private string _UploadFile;
        private string _Type;
        private string _AnnexFiles;
        /// <summary>
        /// List of workflow rule entities. It stays null until assigned, since neither constructor
        /// creates it.
        /// </summary>
        private List<MyEnt.SysGroup.TsBusinessWorkflowRule.Entity> _WorkFlows;
        private int _clsID;
        private string _objectName;
        private string _jsonObject;


        public long Iid
        {
            get { return _Iid; }
            set { _Iid = value; }
        }
        public long BUId
        {
            get { return _BUId; }
            set { _BUId = value; }
        }
        
        public string Subject
        {
            get { return _Subject; }
            set { _Subject = value; }
        }
        public string Content
        {
            get { return _Content; }
            set { _Content = value; }
        }
        public string Advice
        {
            get { return _Advice; }
            set { _Advice = value; }
        }
        public int StatusCode
        {
            get { return _StatusCode; }
            set { _StatusCode = value; }
        }
        public string Status
        {
            get { return _Status; }
            set { _Status = value; }
        }
        public long DefId
        {
            get { return _DefId; }
            set { _DefId = value; }
        }
        public int IsEnabled
        {
            get { return _IsEnabled; }
            set { _IsEnabled = value; }
        }
        public string Creator
        {
            get { return _Creator; }
            set { _Creator = value; }
        }
        public long CreatorId
        {
            get { return _CreatorId; }
            set { _CreatorId = value; }
        }
        public DateTime CreatedDate
        {
            get { return _CreatedDate; }
            set { _CreatedDate = value; }
        }
        public long ModifierId
        {
            get { return _ModifierId; }
            set { _ModifierId = value; }
        }
        public string Modifier
        {
            get { return _Modifier; }
            set { _Modifier = value; }
        }
        public DateTime ModifiedDate
        {
            get { return _ModifiedDate; }
            set { _ModifiedDate = value; }
        }
        public string UploadFile
        {
            get { return _UploadFile; }
            set { _UploadFile = value; }
        }

        public string Type
        {
            get { return _Type; }
            set { _Type = value; }
        }

        public string AnnexFiles
        {
            get { return _AnnexFiles; }
            set { _AnnexFiles = value; }
        }

        public List<MyEnt.SysGroup.TsBusinessWorkflowRule.Entity> WorkFlows
        {
            get { return _WorkFlows; }
            set { _WorkFlows = value; }
        }
        public int clsID
        {
            get { return _clsID; }
            set { _clsID = value; }
        }
        public string objectName
        {
            get { return _objectName; }
            set { _objectName = value; }
        }

        public string jsonObject
        {
            get { return _jsonObject; }
            set { _jsonObject = value; }
        }

        /// <summary>
        /// Defaults for a new record. The same assignments are repeated in the ouid overload, so a
        /// change to any default has to be made in both.
        /// </summary>
        public ContactModel()
            : base()
        {
            // Starts at -1 instead of the long default of 0, so code that tests for an unset Iid
            // must compare against -1.
            this.Iid = -1;
            this.StatusCode = 0;
            this.Status = "草稿";
            this.IsEnabled = 1;
            // Creator and modifier come from the same session values, so their ids and names match
            // at construction. The two DateTime.Now reads are separate calls and may differ
            // slightly.
            this.CreatorId = ValueProc.AsLong(MySession.Get(MySessionKey.userid));
            this.Creator = MySession.Get(MySessionKey.username);
            this.CreatedDate = DateTime.Now;
            this.ModifierId = ValueProc.AsLong(MySession.Get(MySessionKey.userid));
            this.Modifier = MySession.Get(MySessionKey.username);
            this.ModifiedDate = DateTime.Now;
            this.Type = "Contact";
        }

        /// <summary>
        /// Same defaults as the parameterless constructor, plus the business unit id. For example,
        /// new ContactModel(5) yields BUId 5, Iid -1 and StatusCode 0.
        /// </summary>
        public ContactModel(long ouid)
            : base()
        {
            this.Iid = -1;
            this.BUId = ouid;
            this.StatusCode = 0;
            this.Status = "草稿";
            this.IsEnabled = 1;
            this.CreatorId = ValueProc.AsLong(MySession.Get(MySessionKey.userid));
            this.Creator = MySession.Get(MySessionKey.username);
            this.CreatedDate = DateTime.Now;
            this.ModifierId = ValueProc.AsLong(MySession.Get(MySessionKey.userid));
            this.Modifier = MySession.Get(MySessionKey.username);
            this.ModifiedDate = DateTime.Now;
            this.Type = "Contact";
        }

    }
}
