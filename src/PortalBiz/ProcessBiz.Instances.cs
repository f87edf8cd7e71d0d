/*
 * Reads and writes workflow-instance data: extra step assignees, approval and negotiation
 * histories, earlier versions of an instance, step completeness checks, and instance creation and
 * field updates. Each paged reader wraps its row query in dbo.SkipPower. It pages that query with
 * Skip((page - 1) * rows) and Take(rows), then runs a separate count over the same filter. It
 * returns JSON shaped as {"total": n, "rows": [...]} so a grid can page. CreateProcess hands
 * creation to a stored procedure and then, when reviewer ids are given, calls
 * SaveProcessStepAssigneeAdded for step 2 with type 1. The current user id comes from the session
 * both when creating an instance and when stamping added assignees.
 */
using System;
using System.Linq;
using Portal.Areas.OA.Models;
using MyOql;
using Portal.Core;
using MyEnt;
using MyEnt.SysGroup;
using MyEnt.WrGroup;
using MyEnt.ViewGroup;
using MyCmn;
using System.Web.Script.Serialization;
using System.Data;
using MyCon;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace PortalBiz
{
    public partial class ProcessBiz
    {
        /// <summary>
        /// Replaces the added assignees of one instance step for one type. It deletes every
        /// existing added row for (id, step, type), then inserts a row for each id in the
        /// comma-separated assigneeIds that is not already a user on the step. It returns the last
        /// insert's affected count, or the delete count when nothing is inserted.
        /// </summary>
        public static int SaveProcessStepAssigneeAdded(long id, int step, string assigneeIds, int type = 0)
        {
            int result = 0;
            WhereClip where = new WhereClip();
            where &= dbr.Wr.TwrInstStepAssigneeAdded.InstId == id;
            where &= dbr.Wr.TwrInstStepAssigneeAdded.Step == step;
            where &= dbr.Wr.TwrInstStepAssigneeAdded.Type == type;
            // The delete runs before the old-assignee read and the inserts, so calling again with
            // the same arguments rebuilds the added set instead of stacking rows.
            result = dbo.Delete<TwrInstStepAssigneeAddedRule>(dbr.Wr.TwrInstStepAssigneeAdded, where).Execute();
            // Reads the step's current users as one comma-joined string through JoinStr and
            // AutoGroup. It is null when the step has no users.
            var _oldAssigneeIds = (string)dbo.SkipPower(
                                dbo.Select<VWRInstStepFullRule>(
                                    dbr.View.VWRInstStepFull,
                                    o => new ColumnClip[] { MyEnt_Extend.JoinStr(o.UserId).As("AssigneeId") }
                                    )
                                .Where(dbr.View.VWRInstStepFull.InstId == id & dbr.View.VWRInstStepFull.Step == step)
                                .AutoGroup()
                                )
                                .ToScalar();
            var _assigneeIdArr = assigneeIds.Split(',');
            // A null old list becomes a one-element array holding an empty string, so every
            // requested id counts as new.
            var _oldArr = (_oldAssigneeIds ?? "").Split(',');
            // Example: assigneeIds "3,7" against old users "3,5" inserts only 7. The match is
            // exact string equality, so "7" and " 7" are different ids.
            foreach (var id1 in _assigneeIdArr)
            {
                var _exists = false;
                foreach (var id0 in _oldArr)
                {
                    if (id1.Equals(id0))
                    {
                        _exists = true;
                    }
                }
                if (!_exists)
                {
                    // Any failure for one id, such as a non-numeric entry or a failed insert, is
                    // caught and ignored, and the loop goes on with the next id.
                    try {

                    long _assigneeId = long.Parse(id1);
                    var _user = dbr.Sys.TsUser.FindByIid(_assigneeId);
                    // Ids of missing users or users whose IsDisabeld is 1 are skipped silently.
                    if (_user != null && _user.IsDisabeld != 1)
                    {
                        var _assigneeAdded = new TwrInstStepAssigneeAddedRule.Entity {
                            InstId = id,
                            Step = step,
                            UserId = _assigneeId,
                            IsCompleted = 0,
                            Creator = MyCon.MySession.Get(MyCon.MySessionKey.UserId, true).AsLong(),
                            CreatedDate = DateTime.Now,
                            Type = type
                        };
                        result = dbo.Insert<TwrInstStepAssigneeAddedRule>(dbr.Wr.TwrInstStepAssigneeAdded, _assigneeAdded).Execute();
                    }} catch (Exception e) {}
                }
            }
            return result;
        }

        /// <summary>
        /// Returns one page of approval records for instance Id, ordered by OperateDate ascending.
        /// Each record carries the step name and the assignee's user name from left joins, so a
        /// record with no matching step or user still appears, with nulls. Example: page 3 with
        /// rows 20 skips 40 records and takes the next 20.
        /// </summary>
        public static string GetProcessApprovals(int page = 1, int rows = 20
, long Id = -1
)
        {
            WhereClip where = new WhereClip();
            where &= dbr.Wr.TwrInstStepApproval.InstId == Id;

            var _data = dbo.SkipPower(
                dbo.Select<TwrInstStepApprovalRule>(
                    dbr.Wr.TwrInstStepApproval,
                    o => new ColumnClip[]{
                        o.Seq.As("Seq"),
                        o.Condition.As("Condition"),
                        o.Opinion.As("Opinion"),
                        o.OperateDate.As("OperateDate")
                    }
                )
                .LeftJoin<TwrInstStepRule>(
                    dbr.Wr.TwrInstStep, (a,b) => a.InstStepId == b.Iid, 
                    o => new ColumnClip[] {
                        o.Name.As("Name")
                    }
                )
				.LeftJoin<TsUserRule>(
                    dbr.Sys.TsUser, (a,b) => a.AssigneeId == b.Iid, 
                    o => new ColumnClip[] {
                        o.UserName.As("Assignee")
                    }
                )
                .Where(where)
                .OrderBy(o => o.OperateDate.Asc)
                .Skip((page - 1) * rows)
                .Take(rows)
            ).ToDictList();
            var jArr = JArray.FromObject(_data);

            // The total counts every approval of the instance under the same filter, ignoring
            // paging, so the client can work out the page count.
            var total = dbo.Select<TwrInstStepApprovalRule>(
                dbr.Wr.TwrInstStepApproval,
                o => o.Count()
                )
                .Where(where)
                .ToScalar().AsInt();

            JObject result = new JObject();
            result.Add(new JProperty("total", total));
            result.Add(new JProperty("rows", jArr));
            return JsonHelper.ToJson(result);
        }

		/// <summary>
		/// Lists the steps of instance Id in Seq order together with any approval made on each
		/// step. An approval is joined only when it has the same InstStepId and its OperatorId
		/// equals the step row's UserId. OperatorName is then looked up from the approval's
		/// OperatorId.
		/// </summary>
		public static string GetProcessStepAndApproval(int page = 1, int rows = 20
, long Id = -1
)
        {
            WhereClip where = new WhereClip();
            where &= dbr.View.VWRInstStepFull2Seq.InstId == Id;

            var _data = dbo.SkipPower(
                dbo.Select<VWRInstStepFull2SeqRule>(
                    dbr.View.VWRInstStepFull2Seq,
                    o => new ColumnClip[]{
                        o.Name.As("Name"),
                        o.Description.As("Description"),
						o.Duration.As("Duration"),
						o.Step.As("Step"),
						o.Seq.As("Seq"),
						o.TypeName.As("TypeName"),
						o.StatusName.As("StatusName"),
                        o.IsEmptyAllowed.IsNull(0).As("IsEmptyAllowed"),
						o.UserName.As("UserName")
                    }
                )
				 .LeftJoin<TwrInstStepApprovalRule>(
                    dbr.Wr.TwrInstStepApproval, (a,b) => a.InstStepId == b.InstStepId & a.UserId == b.OperatorId,
                    o => new ColumnClip[] {
                        o.OperateDate,
                        o.OperatorId,
                        o.Opinion,
                        o.Condition
                    }
                )
                .LeftJoin<TsUserRule>(
                    dbr.Sys.TsUser, (a,b) => dbr.Sys.TsUser.Iid == dbr.Wr.TwrInstStepApproval.OperatorId,
                    o => new ColumnClip[] {
                        o.UserName.As("OperatorName")
                    }
                )
                .Where(where)
                .AutoGroup()
                .OrderBy(o => o.Seq.Asc)
                .Skip((page - 1) * rows)
                .Take(rows)
            ).ToDictList();
            var jArr = JArray.FromObject(_data);

            // The total comes from VWRInstStep, not from the view paged above, so it counts steps
            // of the instance and not grouped step-and-approval rows.
            var total = dbo.Select<VWRInstStepRule>(
                dbr.View.VWRInstStep,
                o => o.Count()
                )
                .Where(dbr.View.VWRInstStep.InstId == Id)
                .ToScalar().AsInt();

            JObject result = new JObject();
            result.Add(new JProperty("total", total));
            result.Add(new JProperty("rows", jArr));
            return JsonHelper.ToJson(result);
        }

        /// <summary>
        /// Returns one page of negotiation records for instance Id, ordered by Seq, then
        /// AssigneeId, then CreatedDate. The Content column is returned under the name "Opinion".
        /// </summary>
        public static string GetProcessNegotiations(int page = 1, int rows = 20, long Id = -1)
        {
            WhereClip where = new WhereClip();
            where &= dbr.Wr.TwrInstStepNegotiation.InstId == Id;

            var _data = dbo.SkipPower(
                dbo.Select<TwrInstStepNegotiationRule>(
                    dbr.Wr.TwrInstStepNegotiation,
                    o => new ColumnClip[]{
                        o.Iid.As("Iid"),
                        o.Seq.As("Seq"),
                        o.AssigneeId.As("AssigneeId"),
                        o.SrcAssigneeId.As("SrcAssigneeId"),
                        o.DestAssigneeId.As("DestAssigneeId"),
                        o.Content.As("Opinion"),
                        o.Status.As("Status"),
                        o.CreatedDate.As("CreatedDate")
                    }
                )
                .LeftJoin<TwrInstStepRule>(
                    dbr.Wr.TwrInstStep, (a,b) => a.InstStepId == b.Iid, 
                    o => new ColumnClip[] {
                        o.Name.As("StepName"),
                        o.Description.As("StepDesc")
                    }
                )
				.LeftJoin<TsUserRule>(
                    dbr.Sys.TsUser, (a,b) => a.AssigneeId == b.Iid, 
                    o => new ColumnClip[] {
                        o.UserName.As("Assignee")
                    }
                )
                .LeftJoin<TsUserRule>(
                    dbo.As<TsUserRule>(dbr.Sys.TsUser, "TSUser2"), (a, b) => a.SrcAssigneeId == b.Iid.FromTable("TSUser2"),
                    o => new ColumnClip[] {
                        o.UserName.FromTable("TSUser2").As("SrcAssignee")
                    }
                )
                .LeftJoin<TsUserRule>(
                    dbo.As<TsUserRule>(dbr.Sys.TsUser, "TSUser3"), (a, b) => a.DestAssigneeId == b.Iid.FromTable("TSUser3"),
                    o => new ColumnClip[] {
                        o.UserName.FromTable("TSUser3").As("DestAssignee")
                    }
                )
                .LeftJoin<TsBusinessAnnexRule>(
                    dbr.Sys.TsBusinessAnnex, (a, b) => a.Iid == b.BusinessId & b.Type == "WRNgt"
                )
                .LeftJoin<AnnexRule>(
                    dbr.Annex, (a, b) => dbr.Sys.TsBusinessAnnex.AnnexId == b.Id,
                    o => new ColumnClip[] {
                        o.Name.JoinStr().As("AnnexNames"),
      
                        ("/Portal/OA/FM/Download.aspx?id=" + o.Id).JoinStr().As("AnnexUrls")
                    }
                )
                .Where(where)
                .AutoGroup()
                .OrderBy(o => o.Seq.Asc & o.AssigneeId.Asc & o.CreatedDate.Asc)
                .Skip((page - 1) * rows)
                .Take(rows)
            ).ToDictList();
            var jArr = JArray.FromObject(_data);

            // The count has none of the joins, so it counts negotiations themselves, matching the
            // one-row-per-negotiation result of the grouped page query.
            var total = dbo.Select<TwrInstStepNegotiationRule>(
                dbr.Wr.TwrInstStepNegotiation,
                o => o.Count()
                )
                .Where(where)
                .ToScalar().AsInt();

            JObject result = new JObject();
            result.Add(new JProperty("total", total));
            result.Add(new JProperty("rows", jArr));
            return JsonHelper.ToJson(result);
        }

        /// <summary>
        /// Lists the earlier versions of instance Id. These are the instances sharing its
        /// BusinessGUID with a strictly lower Version, in ascending order and paged. The instance
        /// itself is never included.
        /// </summary>
        public static string GetOldVersions(int page = 1, int rows = 20, long Id = -1
)
        {
            JObject result = new JObject();
            var _wrInst = dbr.Wr.TwrInst.FindByIid(Id);
            // An unknown Id still yields the same JSON shape, with total 0 and an empty rows
            // array.
            if (_wrInst != null)
            {
                WhereClip where = new WhereClip();
                where &= dbr.Wr.TwrInst.BusinessGUID == _wrInst.BusinessGUID;
                where &= dbr.Wr.TwrInst.Version < _wrInst.Version;

                var _data = dbo.SkipPower(
                    dbo.Select<TwrInstRule>(
                        dbr.Wr.TwrInst,
                        o => new ColumnClip[]{
                            o.Iid.As("Iid"),
                            o.Version.As("Version"),
                            o.CreatedDate.As("CreatedDate"),
							o.ModifiedDate.As("ModifiedDate")
                        }
                    )
                    .LeftJoin<TwrInstStatusRule>(
                        dbr.Wr.TwrInstStatus, (a,b) => a.Status == b.Code, 
                        o => new ColumnClip[] {
                            o.Name.As("StatusName")
                        }
                    )
                    .Where(where)
                    .OrderBy(o => o.Version.Asc)
                    .Skip((page - 1) * rows)
                    .Take(rows)
                ).ToDictList();
                var jArr = JArray.FromObject(_data);

                var total = dbo.Select<TwrInstRule>(
                    dbr.Wr.TwrInst,
                    o => o.Count()
                    )
                    .Where(where)
                    .ToScalar().AsInt();

               
                result.Add(new JProperty("total", total));
                result.Add(new JProperty("rows", jArr));
            }
            else
            {
                result.Add(new JProperty("total", 0));
                result.Add(new JProperty("rows", new JArray()));
            }
            return JsonHelper.ToJson(result);
        }

        /// <summary>
        /// Validates the steps of instance Id and returns a serialized MessageModel. Code is set to
        /// 1 with a message on the first problem found. Otherwise it is left as MessageModel
        /// initializes it.
        /// </summary>
        public static string CheckProcessSteps(long Id)
        {
            var msg = new MessageModel { };
            WhereClip where = new WhereClip();
            where &= dbr.View.VWRInstStepFull.InstId == Id;

            // One grouped row per step. Assignee codes and names are comma-joined across the
            // step's users.
            var _data = dbo.SkipPower(
                dbo.Select<VWRInstStepFullRule>(
                    dbr.View.VWRInstStepFull,
                    o => new ColumnClip[]{
                        o.Name.As("Name"),
                        o.Description.As("Description"),
						o.Type.As("TypeCode"),
						o.Status.As("StatusCode"),
						o.Duration.As("Duration"),
						o.Step.As("Step"),
						o.Seq.As("Seq"),
						o.TypeName.As("Type"),
						o.StatusName.As("Status"),
                        o.IsEmptyAllowed.IsNull(0).As("IsEmptyAllowed"),
						MyEnt_Extend.JoinStr(o.UserCode).As("Assignees"),
						MyEnt_Extend.JoinStr(o.UserName).As("AssigneeNames"),
						o.UserId.Max().As("AssigneeId"),
						o.UserId.Max().As("ReviewerId")
                    }
                )
                .Where(where)
                .AutoGroup()
                )
                .ToDictList();
            var _count = _data.Count;
            var _total = dbo.Select<VWRInstStepRule>(
                dbr.View.VWRInstStep,
                o => o.Count()
                )
                .Where(dbr.View.VWRInstStep.InstId == Id)
                .ToScalar().AsInt();
            // A step with no row in VWRInstStepFull makes the grouped count smaller than the
            // VWRInstStep count, reported as missing process steps.
            if (_count != _total)
            {
                msg.Code = 1;
                msg.Message = "缺少流程步骤";
            }
            else
            {
                // All stops at the first false, so only the first failing step's message is kept.
                _data.All(o =>
                {
                    // The "Status" key holds the status name column, and it is compared with these
                    // three values to decide whether the step still needs an executor.
                    if (o["Status"].AsString() == "ExcutionNotStarted"
                    || o["Status"].AsString() == "ExcutionOpen"
                    || o["Status"].AsString() == "ReviewOpen")
                    {
                        // "AssigneeId" and "ReviewerId" are the step's highest user id, null
                        // (read as 0) when the step has no user.
                        if (o["AssigneeId"].AsLong() <= 0)
                        {
                            msg.Code = 1;
                            msg.Message = "流程的步骤执行人缺少。";
                            return false;
                        }
                    }
                    // The "Type" key holds the type name. A "RequiredFeedback" step must have a
                    // reviewer, which is missing when the ReviewerId value read as a long is 0 or
                    // less.
                    if (o["Type"].AsString() == "RequiredFeedback")
                    {
                        if (o["ReviewerId"].AsLong() <= 0)
                        {
                            msg.Code = 1;
                            msg.Message = "流程的步骤审核人缺少。";
                            return false;
                        }
                    }
                    return true;
                });
            }
            return JsonHelper.ToJson(JObject.FromObject(msg));
        }

        /// <summary>
        /// 创建流程
        /// </summary>
        /// <param name="type">一般是业务的类型，如工作类型</param>
        /// <param name="businessId">业务实体的iid, -1则可用formData来代替</param>
        /// <param name="defId">流程模板的iid</param>
        public static long CreateProcess(string type, long businessId, string formData, long defId, long OuId = 0, string reviewerIds = "")
        {
            // The session user id is passed to the stored procedure as the acting user.
            long _myLogin = MyCon.MySession.Get(MyCon.MySessionKey.UserId, true).AsLong();        
            var _instId = -1L;
            Guid _businessGUID = Guid.Empty;

            // The procedure fills _instId and _businessGUID through ref arguments. _instId stays
            // -1 unless the procedure sets it.
            dbr.SpWrAddOrUpdateInst(type, businessId, formData, defId, _myLogin, -1, OuId, ref _instId, ref _businessGUID);
            // Null or empty reviewerIds skips adding reviewers entirely.
            if (reviewerIds != null && reviewerIds != "")
            {
                var step = 2;//暂定为“审核步骤”
                // Type 1 keeps these reviewer rows apart from type-0 added assignees, since
                // SaveProcessStepAssigneeAdded deletes and rebuilds only rows of the same type.
                SaveProcessStepAssigneeAdded(_instId, step, reviewerIds, 1);
            }
            return _instId;
        }

        /// <summary>
        /// Writes SUId onto instance id and returns the affected row count, which is 0 when the
        /// instance does not exist.
        /// </summary>
        public static int SaveProcessSU(long id, long SUId)
        {
            int result = 0;

            var _inst = dbr.Wr.TwrInst.FindByIid(id);
            if (_inst != null)
            {
                result = dbo.Update<TwrInstRule>(
                    dbr.Wr.TwrInst,
                    o => o._(o.SUId ^ SUId),
                    o => o.Iid == id
                ).Execute();
            }

            return result;
        }

        /// <summary>
        /// Same pattern as SaveProcessSU for the string PEId. A missing instance returns 0 without
        /// running an update.
        /// </summary>
        public static int SaveProcessPEId(long id, string PEId)
        {
            int result = 0;

            var _inst = dbr.Wr.TwrInst.FindByIid(id);
            if (_inst != null)
            {
                result = dbo.Update<TwrInstRule>(
                    dbr.Wr.TwrInst,
                    o => o._(o.PEId ^ PEId),
                    o => o.Iid == id
                ).Execute();
            }

            return result;
        }


        /// <summary>
        /// Finds an instance id for a business entity by joining instances to TwrBusiness on
        /// BusinessGUID and filtering by type and businessId.
        /// </summary>
        public static long GetProcessIdByBusiness(string type, long businessId)
        {
            long instId = -1;

            var _inst = dbo.SkipPower(
                dbo.Select<TwrInstRule>(
                    dbr.Wr.TwrInst,
                    o => o.Iid
                )
                .Join<TwrBusinessRule>(
                    dbr.Wr.TwrBusiness, (a, b) => a.BusinessGUID == b.BusinessGUID
                )
                .Where(dbr.Wr.TwrBusiness.Type == type & dbr.Wr.TwrBusiness.BusinessId == businessId)
                .Take(1)
            )
            .ToEntity<TwrInstRule.Entity>();
            // With no match, or a non-positive Iid, the result is -1.
            if (_inst != null && _inst.Iid > 0)
            {
                instId = _inst.Iid;
            }

            return instId;
        }
    }
}
