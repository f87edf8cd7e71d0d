/*
 * Carries the fields of a knowledge item in properties with backing fields. KnowledgeEntity copies
 * part of them into a new TknKnowledgeRule.Entity, filling in the dates and a fixed IsDiabled.
 * Type, Bu, FunctionIds, Function, Annexes and Score are never copied there, so whatever stores
 * them has to read them from this model directly. Iid is not copied either.
 */
using System;
using System.Collections.Generic;
using System.Web;
using MyCmn;
namespace Portal.Areas.OA.Models
{
    public class KnowledgeModel
    {
        //TknKnowledge
        private long _iid;

        public long Iid
        {
            get { return _iid; }
            set { _iid = value; }
        }
        private string _title;

        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }
        private string _desc;

        public string Desc
        {
            get { return _desc; }
            set { _desc = value; }
        }
        private long _creator;

        public long Creator
        {
            get { return _creator; }
            set { _creator = value; }
        }
        /// <summary>
        /// May be null; KnowledgeEntity then uses the current time.
        /// </summary>
        private MyDate _createddate;

        public MyDate CreatedDate
        {
            get { return _createddate; }
            set { _createddate = value; }
        }
        private string _approvestate;

        public string ApproveState
        {
            get { return _approvestate; }
            set { _approvestate = value; }
        }
        private int _workflowid;

        public int WorkflowID
        {
            get { return _workflowid; }
            set { _workflowid = value; }
        }
        private string _workflowname;

        public string WorkflowName
        {
            get { return _workflowname; }
            set { _workflowname = value; }
        }
        //Flex1
        private string _tags;

        public string Tags
        {
            get { return _tags; }
            set { _tags = value; }
        }
        //Flex2
        private long _owner;

        public long Owner
        {
            get { return _owner; }
            set { _owner = value; }
        }
        //TknKnowledge2Property
        private string _type;

        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }
        private string _bu;

        public string Bu
        {
            get { return _bu; }
            set { _bu = value; }
        }
        private string _functionids;

        public string FunctionIds
        {
            get { return _functionids; }
            set { _functionids = value; }
        }
        /// <summary>
        /// Kept apart from FunctionIds; nothing here converts one into the other.
        /// </summary>
        private string[] _function;

        public string[] Function
        {
            get { return _function; }
            set { _function = value; }
        }
        //TsBusinessAnnex
        private string _annexes;

        public string Annexes
        {
            get { return _annexes; }
            set { _annexes = value; }
        }
        //TrtRating
        private int _score;

        public int Score
        {
            get { return _score; }
            set { _score = value; }
        }
        /// <summary>
        /// 知识实体
        /// </summary>
        /// <returns></returns>
        public MyEnt.KnGroup.TknKnowledgeRule.Entity KnowledgeEntity()
        {
            // A fresh entity is built on every call, so changes made to an earlier result don't
            // carry over.
            MyEnt.KnGroup.TknKnowledgeRule.Entity knowledgeEntity = new MyEnt.KnGroup.TknKnowledgeRule.Entity();
            knowledgeEntity.Title = Title;
            knowledgeEntity.Desc = Desc;
            knowledgeEntity.Creator = Creator;
            // An unset date becomes the time of the call, so two calls on the same model can give
            // different created dates.
            knowledgeEntity.CreatedDate = CreatedDate ?? DateTime.Now;
            // Modifier holds text, so the creator id becomes its decimal string; for example, 1024
            // becomes "1024". ModifiedDate is always the time of the call.
            knowledgeEntity.Modifier = Creator.ToString();
            knowledgeEntity.ModifiedDate = DateTime.Now;
            knowledgeEntity.ApproveState = ApproveState;
            knowledgeEntity.WorkflowID = WorkflowID;
            knowledgeEntity.WorkflowName = WorkflowName;
            // Tags and Owner go into the flex columns Flex1 and Flex2, as the field comments mark.
            knowledgeEntity.Flex1 = Tags;
            knowledgeEntity.Flex2 = Owner;
            // Every entity built here gets IsDiabled 0, whatever the model holds.
            knowledgeEntity.IsDiabled = 0;
            return knowledgeEntity;
        }
    }
}
