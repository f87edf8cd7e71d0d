/*
 * Carries one share action and turns it into storage entities. OprRecordEntity builds a single
 * operation-record entity from the scalar properties. OprRecordExtendEntitys builds one extension
 * entity per recipient in ToUserIds, each linked back through the same Iid. Both methods read the
 * current property values, so Iid and ToUserIds must be set before either is called for the
 * records to line up.
 */
using System;
using System.Collections.Generic;
using System.Web;
using MyCmn;
namespace Portal.Areas.OA.Models
{
    public class ShareModel
    {
        //TlgOprRecord
        private long _iid;

        /// <summary>
        /// Becomes both the operation record's Iid and the ORId of every extension entity, which is
        /// what ties the recipients to their record.
        /// </summary>
        public long Iid
        {
            get { return _iid; }
            set { _iid = value; }
        }
        private string _businesstype;

        public string BusinessType
        {
            get { return _businesstype; }
            set { _businesstype = value; }
        }
        private long _businessid;

        public long BusinessId
        {
            get { return _businessid; }
            set { _businessid = value; }
        }
        private string _oprcode;

        public string OprCode
        {
            get { return _oprcode; }
            set { _oprcode = value; }
        }
        private long _creator;

        public long Creator
        {
            get { return _creator; }
            set { _creator = value; }
        }
        private MyDate _createdate;

        public MyDate CreatedDate
        {
            get { return _createdate; }
            set { _createdate = value; }
        }
        private string _comment;

        public string Comment
        {
            get { return _comment; }
            set { _comment = value; }
        }
        private string _status;

        public string Status
        {
            get { return _status; }
            set { _status = value; }
        }
        private int _isnewest;

        public int IsNewest
        {
            get { return _isnewest; }
            set { _isnewest = value; }
        }
        private string _flex1;

        public string Flex1
        {
            get { return _flex1; }
            set { _flex1 = value; }
        }
        private string _flex2;

        public string Flex2
        {
            get { return _flex2; }
            set { _flex2 = value; }
        }
        //TlgOprRecordExtend
        private string _toUserIds;

        /// <summary>
        /// A comma-separated list of recipient user ids such as "12,34". It is read only by
        /// OprRecordExtendEntitys and is not copied onto the operation record.
        /// </summary>
        public string ToUserIds
        {
            get { return _toUserIds; }
            set { _toUserIds = value; }
        }
        /// <summary>
        /// 操作记录实体
        /// </summary>
        /// <returns></returns>
        public MyEnt.KnGroup.TlgOprRecordRule.Entity OprRecordEntity()
        { 
            MyEnt.KnGroup.TlgOprRecordRule.Entity oprRecordEntity=new MyEnt.KnGroup.TlgOprRecordRule.Entity();
            oprRecordEntity.SetPropertyValue("Iid", Iid);
            oprRecordEntity.SetPropertyValue("BusinessType", BusinessType);
            oprRecordEntity.SetPropertyValue("BusinessId", BusinessId);
            // The operation code is fixed to "Share" here, whatever the OprCode property holds.
            oprRecordEntity.SetPropertyValue("OprCode", "Share");
            oprRecordEntity.SetPropertyValue("Creator",Creator);
            oprRecordEntity.SetPropertyValue("CreatedDate", CreatedDate);
            oprRecordEntity.SetPropertyValue("Status", Status);
            oprRecordEntity.SetPropertyValue("Comment", Comment);
            oprRecordEntity.SetPropertyValue("IsNewest", IsNewest);
            oprRecordEntity.SetPropertyValue("Flex1", Flex1);
            oprRecordEntity.SetPropertyValue("Flex2", Flex2);
            return oprRecordEntity;       
        }
        /// <summary>
        /// 操作记录扩展实体组
        /// </summary>
        /// <returns></returns>
        public List<MyEnt.KnGroup.TlgOprRecordExtendRule.Entity> OprRecordExtendEntitys()
        {
            List<MyEnt.KnGroup.TlgOprRecordExtendRule.Entity> oprRecordExtendEntitys = new List<MyEnt.KnGroup.TlgOprRecordExtendRule.Entity>();
            // Splitting "12,,abc,34" yields four pieces. The empty and non-numeric ones fail
            // long.Parse and are dropped by the catch, leaving two entities with Value "12" and
            // "34".
            string[] Users = ToUserIds.Split(',');
            foreach (string user in Users)
            {
                try
                {
                    // Parsing before the entity is created means a bad piece adds nothing to the
                    // list. A piece with surrounding spaces such as " 5" still parses and is
                    // stored as "5".
                    long UserId = long.Parse(user);
                    MyEnt.KnGroup.TlgOprRecordExtendRule.Entity oprRecordExtendEntity = new MyEnt.KnGroup.TlgOprRecordExtendRule.Entity();
                    oprRecordExtendEntity.SetPropertyValue("ORId", Iid);
                    // Each recipient becomes a key/value row: Key is the literal "UserId" and
                    // Value is the re-formatted id text.
                    oprRecordExtendEntity.SetPropertyValue("Key", "UserId");
                    oprRecordExtendEntity.SetPropertyValue("Value", UserId.ToString());
                    oprRecordExtendEntitys.Add(oprRecordExtendEntity);
                }
                catch (System.Exception ex)
                { 
                }
            }
            // The list is empty when no piece parses.
            return oprRecordExtendEntitys;
        }
    }
}
