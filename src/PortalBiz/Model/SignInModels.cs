/*
 * Defines two MyOql rule types used as plain row models for attendance data: SignInRecordModel for
 * a daily sign-in summary and SignInDetailModel for a single punch. Each carries only string
 * properties. Each overrides the schema methods of RuleBase with empty arrays, null or an empty
 * database name, so neither declares columns, keys or a database. Their Clone copies only the rule
 * configuration and name, not the row values.
 */
using System;
using MyOql;
using MyCmn;

//签到记录
namespace PortalBiz.Model
{
    public class SignInRecordModel : RuleBase, ITableRule, ICloneable
    {
        ///<summary>
        ///签到日期
        ///</summary>
        public string RecordDate { get; set; }

        ///<summary>
        ///是否工作日
        ///</summary>
        public string IsWorkday { get; set; }

        ///<summary>
        ///工号
        ///</summary>
        public string UserCode { get; set; }

        ///<summary>
        ///姓名
        ///</summary>
        public string UserName { get; set; }

        ///<summary>
        ///职级
        ///</summary>
        public string PLevel { get; set; }

        ///<summary>
        ///上班时间
        ///</summary>
        public string OnDutyTime { get; set; }

        ///<summary>
        ///下班时间
        ///</summary>
        public string OffDutyTime { get; set; }

        ///<summary>
        ///备注
        ///</summary>
        public string Remark { get; set; }

        ///<summary>
        ///是否工作日晚班加班
        ///</summary>
        public string IsLastdayOvertime { get; set; }

        /// <summary>
        /// Passes the rule's name to RuleBase; the detail model passes its own name the same way.
        /// </summary>
        public SignInRecordModel()
            : base("SignInRecordModel")
        {

        }

        /// <summary>
        /// Returns no columns; the primary and compute keys below are empty as well, and both the
        /// auto-increment key and the unique key are null.
        /// </summary>
        public override ColumnClip[] GetColumns()
        {
            return new ColumnClip[] { };
        }

        public override ColumnClip[] GetPrimaryKeys()
        {
            return new ColumnClip[] { };
        }

        public override ColumnClip[] GetComputeKeys()
        {
            return new ColumnClip[] { };
        }

        public override ColumnClip GetAutoIncreKey()
        {
            return null;
        }

        public override ColumnClip GetUniqueKey()
        {
            return null;
        }

        /// <summary>
        /// The empty database name goes with the empty column lists; nothing in these classes names
        /// a table.
        /// </summary>
        public override string GetDbName()
        {
            return "";
        }

        /// <summary>
        /// Builds a fresh instance, copies the runtime config as a cloned RuleRuntimeConfig when
        /// one is set, and assigns Name and ReConfig as they are; string properties such as
        /// RecordDate and UserCode stay null in the clone.
        /// </summary>
        public override object Clone()
        {
            var result = new SignInRecordModel();
            if (this._Config_ != null) result._Config_ = this._Config_.Clone() as RuleRuntimeConfig;
            result.Name = this.Name;
            result.ReConfig = this.ReConfig;
            return result;
        }
    }

    // 打卡记录
    public class SignInDetailModel : RuleBase, ITableRule, ICloneable
    {
        ///<summary>
        ///签到日期
        ///</summary>
        public string RecordDate { get; set; }

        ///<summary>
        ///签到类型
        ///</summary>
        public string PunchType { get; set; }

        ///<summary>
        ///工号
        ///</summary>
        public string UserCode { get; set; }

        ///<summary>
        ///姓名
        ///</summary>
        public string UserName { get; set; }

        ///<summary>
        ///职级
        ///</summary>
        public string PLevel { get; set; }

        ///<summary>
        ///备注
        ///</summary>
        public string Description { get; set; }

        ///<summary>
        ///签到时间
        ///</summary>
        public string PunchTime { get; set; }

        ///<summary>
        ///签到地点
        ///</summary>
        public string PunchPosition { get; set; }

        ///<summary>
        ///座标
        ///</summary>
        public string PositionMap { get; set; }

        /// <summary>
        /// Same empty schema overrides as SignInRecordModel; the two types differ only in their
        /// properties and rule name.
        /// </summary>
        public SignInDetailModel()
            : base("SignInDetailModel")
        {

        }

        public override ColumnClip[] GetColumns()
        {
            return new ColumnClip[] { };
        }

        public override ColumnClip[] GetPrimaryKeys()
        {
            return new ColumnClip[] { };
        }

        public override ColumnClip[] GetComputeKeys()
        {
            return new ColumnClip[] { };
        }

        public override ColumnClip GetAutoIncreKey()
        {
            return null;
        }

        public override ColumnClip GetUniqueKey()
        {
            return null;
        }

        public override string GetDbName()
        {
            return "";
        }

        /// <summary>
        /// Same partial copy as SignInRecordModel.Clone: punch fields such as PunchTime and
        /// PositionMap are not carried over.
        /// </summary>
        public override object Clone()
        {
            var result = new SignInDetailModel();
            if (this._Config_ != null) result._Config_ = this._Config_.Clone() as RuleRuntimeConfig;
            result.Name = this.Name;
            result.ReConfig = this.ReConfig;
            return result;
        }
    }
}
