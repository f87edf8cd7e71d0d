/*
 * Manages workflow process definitions and the proofreading lifecycle of process instances, and
 * builds JSON views of attachments, approval rights and basic instance info. Deleting a definition
 * is refused once any of its instances has left the 未发起 status; otherwise the definition, its
 * hooks, each of its steps (through deleteStep) and its linked TkFKSPType rows are removed.
 * Proofreading follows a sequence of calls. GetProofreadingInfo works out the permission and
 * active-run flags for the instance's current step. TryProofreading checks those flags before it
 * inserts a new versioned TwrProofRead record and a version-0 snapshot of the form data.
 * CancelProofreading closes the open records and writes that snapshot back into the instance.
 */
using System;
using System.Linq;
using System.Web;
using System.Data;
using System.Web.Mvc;
using System.Data.Common;
using System.Transactions;
using Discuz.Common;

using MyCmn;
using MyOql;
using MyOql.Extend;
using MyCon;

using MyEnt;
using MyEnt.WrGroup;
using MyEnt.SysGroup;
using MyEnt.FinGroup;

using PortalCmn;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using MyDb.Res;
using System.Data.SqlClient;
using Aliyun.Acs.Core;
using Aliyun.Acs.Core.Exceptions;
using Aliyun.Acs.Core.Http;
using Aliyun.Acs.Core.Profile;

using MyRes;

using MyOql.RefFld.SysGroup;
using PortalCmn.Const;

namespace PortalBiz
{
    public partial class ProcessBiz
    {
        public static JsonMsg deleteProcessDef(long defId)
        {
            var msg = new JsonMsg();
            // Counts instances whose definition has ClsId equal to defId and whose status is
            // anything other than 未发起; a single such instance is enough to block the delete.
            var numberOfInstStarted = dbo.Select<TwrInstRule>(dbr.Wr.TwrInst, o => o.Count()).
                Join<TwrDefRule>(dbr.Wr.TwrDef, (a, b) => a.DefId == b.Iid).
                Where(dbr.Wr.TwrDef.ClsId == defId & dbr.Wr.TwrInst.Status != (int)StatusWithApproval.未发起).ToScalar().AsInt();

            if (numberOfInstStarted > 0)
            {
                // Only the message is set here, and the method returns before any row is touched.
                msg.msg = "该流程定义已经有发起的实例，不能删除";
                return msg;
            }
            
            dbo.Delete<TwrDefClsRule>(dbr.Wr.TwrDefCls, o => o.Iid == defId).Execute();
            dbo.Delete<TwrDefHookClsRule>(dbr.Wr.TwrDefHookCls, o => o.DefId == defId).Execute();
            // Steps are looked up by DefId, so removing the definition row above does not stop
            // them from being found.
            var steps = dbo.Select<TwrDefStepClsRule>(dbr.Wr.TwrDefStepCls).
                Where(dbr.Wr.TwrDefStepCls.DefId == defId).ToEntityList<TwrDefStepClsRule.Entity>();
            foreach (var s in steps) {
                // Each step also takes its assignees and outgoing routes with it, as deleteStep
                // shows.
                deleteStep(s.Iid);
            }
            // Removes the fee-type rows whose ProcessID points at this definition.
            dbo.Delete<TkFKSPTypeRule>(dbr.Fin.TkFKSPType, dbr.Fin.TkFKSPType.ProcessID == defId).Execute();
            return msg;
        }


        /// <summary>
        /// Deletes the step row, its assignee rows and the route rows keyed by SourceDefStepId
        /// equal to this step. The returned JsonMsg is always a fresh, unmodified object.
        /// </summary>
        public static JsonMsg deleteStep(long stepId)
        {
            var msg = new JsonMsg();
            dbo.Delete<TwrDefStepClsRule>(dbr.Wr.TwrDefStepCls, o => o.Iid == stepId).Execute();
            dbo.Delete<TwrDefStepAssigneeClsRule>(dbr.Wr.TwrDefStepAssigneeCls, o => o.DefStepId == stepId).Execute();
            dbo.Delete<TwrDefStepGotoClsRule>(dbr.Wr.TwrDefStepGotoCls, o => o.SourceDefStepId == stepId).Execute();
            return msg;
        }

        public static JsonMsg setDefaultStepRouter(long defId)
        {
            var msg = new JsonMsg();
            var steps = dbo.Select<TwrDefStepClsRule>(dbr.Wr.TwrDefStepCls).
                Where(dbr.Wr.TwrDefStepCls.DefId == defId).ToEntityList<TwrDefStepClsRule.Entity>();
            if (null != steps) 
            {
                // All is used only as a loop: the lambda always returns true, so
                // findProcessDefStepsRouter(stepId, true) runs for every step of the definition.
                steps.All(o => { findProcessDefStepsRouter(o.Iid, true); return true; });
            }
            return msg;
        }

        public static string GetProcessAnnexesByGUID5(string businessGUID)
        {
            // A null or empty GUID skips the query and returns an empty string instead of a JSON
            // array.
            if (null != businessGUID && "" != businessGUID)
            {
                // Business rows are matched to annex links by both Type and BusinessId, then to
                // Annex by AnnexId. Each row yields Id, Name plus Ext as one name, Size, and a
                // download Url formed by appending the annex id to a fixed path.
                var attachments = dbo.SkipPower(dbo.Select<TwrBusinessRule>(dbr.Wr.TwrBusiness,
                    o => new ColumnClip[] { }
                ).Join<TsBusinessAnnexRule>(dbr.Sys.TsBusinessAnnex,
                    (a, b) => a.Type == b.Type & a.BusinessId == b.BusinessId
                ).Join<AnnexRule>(dbr.Annex,
                    (a, b) => dbr.Sys.TsBusinessAnnex.AnnexId == b.Id,
                    o => new ColumnClip[] { 
                    o.Id.As("Id"),
                    (o.Name + o.Ext).As("Name"),
                    o.Size.As("Size"),
                    ("/Portal/OA5/FM/Download.aspx?id=" + o.Id).As("Url")
                }).Where(o => o.BusinessGUID == businessGUID)
                ).ToDictList();
                JArray jAttachments = JArray.FromObject(attachments);
                string jMsg = JsonHelper.ToJson(jAttachments);
                // Lowercases the four key names by plain text replacement on the serialized JSON.
                jMsg = jMsg.Replace("\"Id\"", "\"id\"").Replace("\"Name\"", "\"name\"").Replace("\"Size\"", "\"size\"").Replace("\"Url\"", "\"url\"");
                return jMsg;
            }
            return "";
        }

        public static string GetProcessAnnexesById5(long id)
        {
            // An unknown instance id gives an empty string rather than an empty array.
            var objInst = dbr.Wr.TwrInst.FindByIid(id);
            if (null != objInst)
            {
                return GetProcessAnnexesByGUID5(objInst.BusinessGUID.ToString());
            }
            return "";
        }

        public static string GetControlInfo(long id)
        {
            // Stays 0 unless the instance status lies in 1 to 5 and the session user is among the
            // current assignees.
            int isApproveAllowed = 0;
            var objInst = dbr.Wr.TwrInst.FindByIid(id);
            if (null != objInst && objInst.Status >= 1 && objInst.Status <= 5)
            {
                string currentAssignee = GetCurrentAssignee(id);
                // GetCurrentAssignee is expected to return a JSON array whose items carry
                // AssigneeId. For example, with assignees [12, 40] and session user 40, the flag
                // becomes 1 and the loop stops early.
                JArray jAssignees = JArray.Parse(currentAssignee);
                var currUserId = MySession.Get(MySessionKey.UserId).AsLong();
                foreach (var ass in jAssignees)
                {
                    if ((long)ass["AssigneeId"] == currUserId)
                    {
                        isApproveAllowed = 1;
                        break;
                    }
                }
            }

            var msg = new JObject();
            msg.Add(new JProperty("IsApproveAllowed", isApproveAllowed));
            return JsonHelper.ToJson(msg);
        }

        public static string GetBasicInfo(long id)
        {
            var msg = new JObject();
            // Process and creator data arrive as JSON text and are parsed into objects; the
            // station/BU value is added as returned.
            var processData = GetProcess(id);
            msg.Add(new JProperty("ProcessData", JObject.Parse(processData)));
            var creatorData = GetProcessCreator(id);
            msg.Add(new JProperty("Creator", JObject.Parse(creatorData)));
            var StationAndBU = GetProcessStationAndBU2(id);
            msg.Add(new JProperty("StationAndBU", StationAndBU));
            return JsonHelper.ToJson(msg);
        }

        public static string GetProofreadingInfo(long id)
        {
            var msg = new JObject();
            var objInst = dbr.Wr.TwrInst.FindByIid(id);
            int stepIndex = 0;
            // getInstStepId maps the instance's current SeqPos to the id of the matching instance
            // step.
            var processStepId = getInstStepId(id, objInst.SeqPos, out stepIndex);
            bool isProofreadingAllowed = false;
            var isAdmin = MySession.IsSysAdmin() ? 1 : 0;

            // A row comes back only for the current step when one of two conditions holds. Either
            // the business type looks up to "HR", the session user created the step and IsO2mTrans
            // is 1, or the user is a system admin and the instance status is 已撤回. PassCount is
            // returned with null replaced by -1.
            var objResult = dbo.Select<TwrInstStepRule>(dbr.Wr.TwrInstStep,
                o => new ColumnClip[] { 
                    o.Iid,
                    dbr.Wr.TwrInstStep.PassCount.IsNull(-1).As("IsProofreadingAllowed")
                }).LeftJoin<TwrInstRule>(dbr.Wr.TwrInst,
                (a,b) => dbr.Wr.TwrInstStep.InstId == dbr.Wr.TwrInst.Iid
                ).LeftJoin<TwrBusinessRule>(dbr.Wr.TwrBusiness,
                (a, b) => dbr.Wr.TwrInst.BusinessGUID == dbr.Wr.TwrBusiness.BusinessGUID
                ).LeftJoin<TsLookupRule>(dbr.Sys.TsLookup,
                (a, b) => dbr.Wr.TwrBusiness.Type == dbr.Sys.TsLookup.Value
                    & dbr.Sys.TsLookup.Channel == "BusinessType"
                ).Where(o => o.InstId == id 
                & o.Iid == processStepId
                & (
                        (
                            dbr.Sys.TsLookup.Name == "HR" 
                            & o.Creator == MySession.Get(MySessionKey.UserId).AsLong()
                            & o.IsO2mTrans == 1
                        ) | (
                            isAdmin == 1
                            & dbr.Wr.TwrInst.Status == (int)StatusWithApproval.已撤回
                        )
                    )
                ).Take(1).ToDictionary();

            if (null != objResult)
            {
                // Proofreading is allowed only when PassCount is exactly 1. A null PassCount
                // becomes -1 and gives false, and so does no matching row.
                isProofreadingAllowed = ((int)objResult["IsProofreadingAllowed"] == 1);
            }

            msg.Add(new JProperty("IsProofreadingAllowed", isProofreadingAllowed));

            bool isNgPRAllowed = false;
            // Counts negotiation records on the current step whose destination assignee is that
            // step's creator. The business and lookup joins are left joins with no condition on
            // them in the filter.
            var negotiationCount = dbo.SkipPower(dbo.Select<TwrInstStepNegotiationRule>(dbr.Wr.TwrInstStepNegotiation,
                    o => new ColumnClip[] {
                        o.Iid.Count()
                    }).Join<TwrInstStepRule>(dbr.Wr.TwrInstStep,
                    (a, b) => a.InstStepId == b.Iid & a.DestAssigneeId == b.Creator
                    ).Join<TwrInstRule>(dbr.Wr.TwrInst,
                    (a, b) => dbr.Wr.TwrInstStep.InstId == b.Iid
                    ).LeftJoin<TwrBusinessRule>(dbr.Wr.TwrBusiness,
                    (a, b) => dbr.Wr.TwrInst.BusinessGUID == dbr.Wr.TwrBusiness.BusinessGUID
                    ).LeftJoin<TsLookupRule>(dbr.Sys.TsLookup,
                    (a, b) => dbr.Wr.TwrBusiness.Type == dbr.Sys.TsLookup.Value
                        & dbr.Sys.TsLookup.Channel == "BusinessType"
                    ).Where(o => dbr.Wr.TwrInstStep.InstId == id
                    & o.InstStepId == processStepId
                    )).ToScalar();
            if (null != negotiationCount)
            {
                if ((int)negotiationCount > 0)
                {
                    isNgPRAllowed = true;
                }
            }

            msg.Add(new JProperty("IsNgPRAllowed", isNgPRAllowed));

            // IsProofreading and ProofReaderInfo are written only inside this branch; when neither
            // flag is true, the JSON has no IsProofreading key at all.
            if (isProofreadingAllowed || isNgPRAllowed)
            {
                // A proofreading run counts as active only while its record is open (Status 1) and
                // the newest record belongs to the current step.
                var objProofReader = dbo.Select<TwrProofReadRule>(dbr.Wr.TwrProofRead, 
                        o => new ColumnClip[] { 
                            o.ProofReaderId.IsNull(-1).As("UserId") 
                        }).LeftJoin<TwrInstStepRule>(dbr.Wr.TwrInstStep, 
                        (a, b) => a.InstStepId == b.Iid
                        ).LeftJoin<TwrInstRule>(dbr.Wr.TwrInst,
                        (a,b) => dbr.Wr.TwrInstStep.InstId == dbr.Wr.TwrInst.Iid
                        ).LeftJoin<TsUserRule>(dbr.Sys.TsUser,
                            (a,b) => a.ProofReaderId == b.Iid, 
                            o => new ColumnClip[] { o.UserName, o.UserCode }
                        ).Where(o => o.Status == 1 
                        & o.InstId == id 
                        & o.InstStepId == processStepId
                        & o.IsNewest == 1
                        ).Take(1).ToDictionary();
                if (null != objProofReader)
                {
                    msg.Add(new JProperty("IsProofreading", true));
                    msg.Add(new JProperty("ProofReaderInfo", JObject.FromObject(objProofReader)));
                }
                else 
                {
                    msg.Add(new JProperty("IsProofreading", false));
                }
            }
            return JsonHelper.ToJson(msg);
        }
        
        public static string TryProofreading(long id)
        {
            string ret = GetProofreadingInfo(id);
            var objRet = JObject.Parse(ret);
            // Short-circuiting matters here. IsProofreading is read only when a permission flag is
            // true, and that is exactly when GetProofreadingInfo wrote it.
            if (((bool)objRet["IsProofreadingAllowed"] || (bool)objRet["IsNgPRAllowed"]) && !(bool)objRet["IsProofreading"])
            {
                long processStepId = -1;
                // The current step is the instance step whose SeqPos equals the instance's SeqPos.
                var t = dbo.SkipPower(dbo.Select<TwrInstStepRule>(dbr.Wr.TwrInstStep,
                    o => o.Iid
                ).Join<TwrInstRule>(dbr.Wr.TwrInst,
                    (a, b) => a.InstId == b.Iid
                ).
                Where(o => o.InstId == id & o.SeqPos == dbr.Wr.TwrInst.SeqPos)
                ).Take(1).ToScalar();
                processStepId = (long)t;

                #region get new version
                int dataVersion = 0;
                // Versions are stored as strings and cast to int for MAX, with 0 when the instance
                // has no records. Stored versions "1" and "2" give 2, so the new record gets
                // version 3.
                dataVersion = (int)dbo.SkipPower(dbo.Select<TwrProofReadRule>(dbr.Wr.TwrProofRead, 
                    o => o.Version.Cast(DbType.Int32).Max().IsNull(0)
                ).Where(o => o.InstId == id)
                ).Take(1).ToScalar();
                dataVersion++;
                #endregion

                var proofRead = new TwrProofReadRule.Entity(){
                    InstId = id,
                    InstStepId = processStepId,
                    Version = dataVersion.ToString(),
                    ProofReaderId = long.Parse(MySession.Get(MySessionKey.UserId)),
                    Status = 1,
                    StartTime = (MyDate)DateTime.Now,
                    IsNewest = 1
                };

                // The new record starts open (Status 1) and newest, owned by the session user.
                int ret1 = dbo.Insert<TwrProofReadRule>(dbr.Wr.TwrProofRead, proofRead).Execute();

                if (ret1 > 0)
                {
                    // Clears IsNewest on every other record of the instance, matched by a version
                    // string that differs from the new one, so only the new record stays newest.
                    int removeLastNewest = dbo.Update<TwrProofReadRule>(dbr.Wr.TwrProofRead, o => o.IsNewest == 0,
                        o => o.InstId == id & o.Version != dataVersion.ToString()).Execute();

                    // The detail gets version "0", with PreviousData and Data both holding the
                    // form data as it stood before proofreading. CancelProofreading restores from
                    // this version.
                    var prevFormData = (string)dbo.SkipPower(dbo.Select<TwrInstRule>(dbr.Wr.TwrInst, o => o.FormData).Where(o => o.Iid == id)).Take(1).ToScalar();
                    var proofReadDetail = new TwrProofReadDetailRule.Entity()
                    {
                        ProofReadId = proofRead.Iid,
                        Version = "0",
                        CreatedTime = (MyDate)DateTime.Now,
                        PreviousData = prevFormData,
                        Data = prevFormData,
                        IsNewest = 1
                    };

                    var ret3 = dbo.Insert<TwrProofReadDetailRule>(dbr.Wr.TwrProofReadDetail, proofReadDetail).Execute();
                }


                // The reply is patched from session values rather than by calling
                // GetProofreadingInfo again.
                objRet["IsProofreading"] = true;
                var dictProofReader = new JObject();
                dictProofReader.Add("UserId", MySession.Get(MySessionKey.UserId));
                dictProofReader.Add("UserCode", MySession.Get(MySessionKey.UserCode));
                dictProofReader.Add("UserName", MySession.Get(MySessionKey.UserName));
                objRet.Add("ProofReaderInfo", dictProofReader);

                ret = JsonHelper.ToJson(objRet);
            }
            return ret;
        }

        public static string CancelProofreading(long id)
        {
            // Closes every open (Status 1) proofreading record of the instance, not just the
            // newest.
            int cancelProofRead = dbo.Update<TwrProofReadRule>(dbr.Wr.TwrProofRead,
                o => o.Status == 0, 
                o => o.InstId == id & o.Status == 1)
                .Execute();

            if (cancelProofRead > 0) 
            {
                // Reads the version-0 snapshot of the newest record, which is the form data as it
                // was when that proofreading run started.
                var oriFormData = (string)dbo.SkipPower(dbo.Select<TwrProofReadDetailRule>(dbr.Wr.TwrProofReadDetail,
                    o => o.PreviousData
                ).Join<TwrProofReadRule>(dbr.Wr.TwrProofRead,
                    (a,b) => b.Iid == a.ProofReadId
                ).Where(dbr.Wr.TwrProofRead.InstId == id 
                    & dbr.Wr.TwrProofRead.IsNewest == 1
                    & dbr.Wr.TwrProofReadDetail.Version == 0)).Take(1).ToScalar();

                // Writes the snapshot back over the instance's form data, so any edits made during
                // proofreading are dropped.
                int ret3 = dbo.Update<TwrInstRule>(dbr.Wr.TwrInst,
                    o => o.FormData == oriFormData,
                    o => o.Iid == id).Execute();
            }

            // Returns the recomputed flags, so after a successful cancel the caller sees
            // IsProofreading as false whenever a permission flag is still true.
            return GetProofreadingInfo(id);
        }


    }
}
