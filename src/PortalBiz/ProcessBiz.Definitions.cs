/*
 * Reads and maintains workflow definition data: the definition tree, the steps of a definition,
 * who handles each step and the routes from one step to the next, plus the links between business
 * records and process instances. Most methods run MyOql queries against the dbr tables and return
 * either JSON text or a JsonMsg. Step routes are stored as TwrDefStepGotoCls rows keyed by
 * SourceDefStepId, and several methods delete all rows for a source step before inserting new
 * ones. Callers that reshape routes should therefore go through these replace-style methods rather
 * than expecting incremental updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MyCmn;
using MyCon;
using MyOql;
using System.Web.Mvc;
using Newtonsoft.Json.Linq;
using System.Transactions;
using MyEnt.SysGroup;
using MyEnt;
using MyEnt.WrGroup;
using MyEnt.WrGroup.BeRuleMap;
using MyEnt.SysGroup.BeRuleMap;
using System.Web.Script.Serialization;

namespace PortalBiz
{
    public partial class ProcessBiz
    {

        #region 测试
        //测试
        public static string Test()
        {
            // Looks up Activiti tasks for a fixed assignee, transfer source, process token and
            // step, using the Activiti URL, password and process definition key from appSettings.
            List<Activiti.RESTSevice.Runtime.Task> list = new List<Activiti.RESTSevice.Runtime.Task>();
            long assigneeId = 10088;
            long srcAssignee = 10087;
            long processToken = 3679;
            long stepId = 18380;
            try
            {
                string activiti_Url = System.Configuration.ConfigurationManager.AppSettings["ActivitiUrl"];//ActivitiUrl
                string workflowCode = MyCmn.ValueProc.AsString(MySession.Get(MySessionKey.WorkflowCode, true));
                string tenantCode = MyCmn.ValueProc.AsString(MySession.Get(MySessionKey.TenantCode, true));
                // For any tenant other than "FC" the workflow login gets an "@tenant" suffix, e.g.
                // workflow code "wf" with tenant "AB" becomes "wf@AB".
                if (tenantCode != "FC")
                {
                    workflowCode = workflowCode + "@" + tenantCode;
                }
                string activiti_Password = System.Configuration.ConfigurationManager.AppSettings["ActivitiDefaultPassword"];
                string processDefinitionKey = System.Configuration.ConfigurationManager.AppSettings["InformTaskProcessDefinitionKey"];

                //待办接收人
                TsUserRule.Entity assigneeUserInfo = dbr.Sys.TsUser.FindByIid(assigneeId);
                //转办人
                TsUserRule.Entity srcAssigneeUserInfo = dbr.Sys.TsUser.FindByIid(srcAssignee);

                //查询条件
                List<Activiti.RESTSevice.Common.QueryVariable> lsQueryVariable = new List<Activiti.RESTSevice.Common.QueryVariable>();
                lsQueryVariable.Add(new Activiti.RESTSevice.Common.QueryVariable("processToken", processToken.ToString(), "equals", "string"));
                lsQueryVariable.Add(new Activiti.RESTSevice.Common.QueryVariable("tenantCode", tenantCode, "equals", "string"));
                // The assignee user code is suffixed with the tenant in the same way as the
                // workflow code, so it matches how task variables are stored.
                string assignees = assigneeUserInfo.UserCode;
                if (tenantCode != "FC")
                {
                    assignees = assignees + "@" + tenantCode;
                }
                lsQueryVariable.Add(new Activiti.RESTSevice.Common.QueryVariable("assignees", assignees, "equals", "string"));
                lsQueryVariable.Add(new Activiti.RESTSevice.Common.QueryVariable("srcAssignee", srcAssignee.ToString(), "equals", "string"));
                lsQueryVariable.Add(new Activiti.RESTSevice.Common.QueryVariable("stepId", stepId.ToString(), "equals", "string"));
                // Every variable is matched with "equals" as a string, so the numeric ids are
                // converted with ToString first.
                list = Activiti.RESTSevice.Runtime.Runtime.QueryTasksByProcessDefinitionKeyAndVariables(activiti_Url, workflowCode, activiti_Password, processDefinitionKey, lsQueryVariable);//查询自己的办理新
            }
            catch (Exception)
            {
            }
            return "";
        }
        #endregion

        /// <summary>
        /// Lists all process instances linked to the same business record as instance id, with a
        /// Subject taken from each one's form data, as a JSON array string.
        /// </summary>
        public static string GetProcessWorkflowsById5(long id)
        {
            // For an id of zero or below no query runs and the caller gets an empty JSON array.
            string resultString = "[]";
            
            if (id > 0)
            {
                // The chain goes from the instance to its business row by BusinessGUID, then to
                // every TsBusinessWorkflow link with that business Type and BusinessId, then back
                // to TwrInst under the alias "Inst" to read each linked process. Only the aliased
                // columns are returned: Biztype, Bizid, ProcessId, FormData and Dtime.
                List<XmlDictionary<string, object>> list = dbo.SkipPower(dbo
                    .Select<TwrInstRule>(dbr.Wr.TwrInst, o => new ColumnClip[0])
                    .Join<TwrBusinessRule>(dbr.Wr.TwrBusiness, (a, b) => a.BusinessGUID == b.BusinessGUID)
                    .Join<TsBusinessWorkflowRule>(dbr.Sys.TsBusinessWorkflow, (a, b) => dbr.Wr.TwrBusiness.Type == dbr.Sys.TsBusinessWorkflow.Type & dbr.Wr.TwrBusiness.BusinessId == dbr.Sys.TsBusinessWorkflow.BusinessId,
                        o => new ColumnClip[] {
                            o.Type.As("Biztype"),
                            o.BusinessId.As("Bizid")
                    })
                    .Join<TwrInstRule>(dbo.As<TwrInstRule>(dbr.Wr.TwrInst, "Inst"), (a, b) => dbr.Sys.TsBusinessWorkflow.ProcessId == dbr.Wr.TwrInst.Iid.FromTable("Inst"),
                        o => new ColumnClip[] {
                            o.Iid.FromTable("Inst").As("ProcessId"),
                            o.FormData.FromTable("Inst"),
                            o.ModifiedDate.FromTable("Inst").As("Dtime")
                    })
                    .Where(o => o.Iid == id)).ToDictList();
                if (list != null)
                {
                    // All is used only to visit every row; the lambda always returns true so no
                    // row stops the loop.
                    list.All(o => {
                        string formData = o["FormData"].ToString();
                        // Subject defaults to an empty string so every row carries the key even
                        // when FormData is empty or has no Subject.
                        o["Subject"]="";
                        if (formData != "")
                        {
                            // FormData is parsed as a JSON object; a top-level "Subject" property
                            // is copied into the row's Subject column.
                            JObject jo = JObject.Parse(formData);
                            if (jo.Property("Subject") != null && jo.Property("Subject").ToString()!="")
                                o["Subject"] = jo.Property("Subject").Value.ToString();
                        }
                        return true;
                    });
                }
                
                JArray j2 = JArray.FromObject(list);
                resultString = j2.ToString();
            }

            return resultString;
        }

        /// <summary>
        /// Replaces the set of processes linked to a business record: all existing links for this
        /// businessId and type are deleted first, then each given entity is inserted with that type
        /// and businessId stamped on it. A null or empty list therefore just removes every link.
        /// </summary>
        public static void saveRelationProcess(long businessId, string type, List<TsBusinessWorkflowRule.Entity> WkfDtl)
        {
            dbo.Delete<TsBusinessWorkflowRule>(dbr.Sys.TsBusinessWorkflow, o => o.BusinessId == businessId & o.Type == type).Execute();

            if(WkfDtl != null&& WkfDtl.Count > 0)
            {
                foreach (TsBusinessWorkflowRule.Entity item in WkfDtl)
                {
                    item.Type = type;
                    item.BusinessId = businessId;
                    item.ProcessId = item.ProcessId;

                    dbo.Insert<TsBusinessWorkflowRule>(dbr.Sys.TsBusinessWorkflow, item).Execute();
                }
            }
        }
        #region [流程菜单]
        /// <summary>
        /// Returns enabled definition-tree nodes for the menu; a buid of -1 means no business-unit
        /// filter.
        /// </summary>
        public static List<TwrDefClsRule.Entity> findProcessDefByBuidAndIsEnd(long buid,int isDirOnly=1)
        {
            WhereClip w = new WhereClip();
            w &= dbr.Wr.TwrDefCls.IsEnabled == 1;
            if (-1 != buid)
            {
                w &= dbr.Wr.TwrDefCls.BUId == buid;
            }
            // With isDirOnly equal to 1 only directory nodes (IsEnd 0) are returned; any other
            // value also returns leaf definitions.
            if (isDirOnly==1)//如果只查询目录 则（0为目录）
            {
                w &= dbr.Wr.TwrDefCls.IsEnd == 0;
            }
            // A null Fid is returned as -1, so root nodes can be recognised by Fid -1.
            return dbo.SkipPower(dbo.Select<TwrDefClsRule>(dbr.Wr.TwrDefCls, o => new ColumnClip[] {
                o.Iid,
                o.Fid.IsNull(-1).As("Fid"),
                 o.Name , o.IsEnd}).Where(w))
                .ToEntityList<TwrDefClsRule.Entity>();
        }

        /// <summary>
        /// Returns one page of enabled-or-not leaf definitions (IsEnd 1) under node fid, as
        /// {"total": n, "rows": [...]}, or a bare "[]" when the page is empty.
        /// </summary>
        public static string findProcessDefList(long fid=0, int page = 1, int rows = 20,bool hideLower=false,string keyValue="")
        {
            WhereClip w = new WhereClip();
            TwrDefClsRule.Entity parent = dbr.Wr.TwrDefCls.FindByIid(fid);
            if (!string.IsNullOrEmpty(keyValue))
            {
                w &= dbr.Wr.TwrDefCls.Name.Like("%" + keyValue + "%");
            }
            // When fid names an existing node and hideLower is false, every descendant is matched
            // by FullPath prefix, e.g. parent path "A->B" matches "A->B->C" and "A->B->C->D".
            // Otherwise only direct children with Fid equal to fid are taken.
            if (parent != null && !hideLower)//查某目录及以下
            {
                w &= dbr.Wr.TwrDefCls.FullPath.Like(parent.FullPath + "->%");
            }
            else
            {
                w &= dbr.Wr.TwrDefCls.Fid == fid;
            }
            w &= dbr.Wr.TwrDefCls.IsEnd == 1;
            List<XmlDictionary<string, object>> list =
                dbo.SkipPower(dbo.Select<TwrDefClsRule>(dbr.Wr.TwrDefCls, o => new ColumnClip[] { o.Iid, o.Name, o.FullPathName, o.IsEnd, o.IsEnabled.IsNull("0"), o.Version.IsNull(0), o.IsDeployable.IsNull(0), o.IsMirror })
                .LeftJoin<TsLookupRule>(dbr.Sys.TsLookup, (a, b) => a.Flex1 == b.Iid & b.Channel == "FormType", o => new ColumnClip[] { o.Text.As("Type") })
                .Where(w).OrderBy(dbr.Wr.TwrDefCls.OrderCode.Asc).Skip((page - 1) * rows).Take(rows)).ToDictList();

            if (list == null || list.Count == 0)
                return "[]";
            JArray j = JArray.FromObject(list);
            // The total is counted with the same filter but without the lookup join or paging, so
            // it is the full number of matches.
            object total = dbo.Select<TwrDefClsRule>(dbr.Wr.TwrDefCls, o => new ColumnClip[] { o.Count() }).Where(w).ToScalar();
            JObject joj = new JObject();
            joj.Add(new JProperty("total", ValueProc.AsInt(total)));
            joj.Add(new JProperty("rows", j));
            return JsonHelper.ToJson(joj);
        }

        /// <summary>
        /// Wraps the definition entity in JsonMsg.data, or sets msg to "no found" and leaves data
        /// empty when no row has that id.
        /// </summary>
        public static JsonMsg findProcessDefdetail(long processDefId)
        {
            JsonMsg j = new JsonMsg();

            TwrDefClsRule.Entity en = dbr.Wr.TwrDefCls.FindByIid(processDefId);
            if (en==null)
            {
                j.msg = "no found";
                return j;
            }
            
            j.data = en;
            return j;
        }

        /// <summary>
        /// Returns the outgoing routes of a step as a JSON array with each destination's Name. When
        /// the step has no routes yet, default routes are created first from its step type's
        /// configuration and then read back.
        /// </summary>
        public static string findProcessDefStepsRouter(long sourceStepId, bool deleteBefore = false)
        {
            // deleteBefore clears existing routes, which forces the default routes to be rebuilt.
            if (deleteBefore)
            {
                dbo.Delete<TwrDefStepGotoClsRule>(dbr.Wr.TwrDefStepGotoCls, dbr.Wr.TwrDefStepGotoCls.SourceDefStepId == sourceStepId).Execute();
            }
            List<XmlDictionary<string, object>> list =
                dbo.Select<TwrDefStepGotoClsRule>(dbr.Wr.TwrDefStepGotoCls)
                .LeftJoin<TwrDefStepClsRule>(dbr.Wr.TwrDefStepCls, (a, b) => a.DestDefStepId == b.Iid, o => new ColumnClip[] { o.Name })
                .Where(dbr.Wr.TwrDefStepGotoCls.SourceDefStepId == sourceStepId).ToDictList();

            JArray j = null;
            if (list.Count == 0)
            {
                TwrDefStepClsRule.Entity en = dbr.Wr.TwrDefStepCls.FindByIid(sourceStepId);
                // The default destination is the step of the same definition with the next higher
                // Step number, e.g. from Step 2 with steps 3 and 5 present it is step 3.
                TwrDefStepClsRule.Entity DestDefStep = dbo.Select<TwrDefStepClsRule>(dbr.Wr.TwrDefStepCls).Where(dbr.Wr.TwrDefStepCls.DefId == en.DefId & dbr.Wr.TwrDefStepCls.Step > en.Step).OrderBy(dbr.Wr.TwrDefStepCls.Step.Asc).Take(1).ToEntity<TwrDefStepClsRule.Entity>();
                // The step type's "ProcessSetpTypeOut" setting is read as JSON text listing the
                // route types; each entry's value becomes one route's Condition.
                JsonMsg msg = MasterBiz.GetClsObject(ValueProc.AsLong(en.Type),"ProcessSetpTypeOut");

                string routerType = MyCmn.ValueProc.AsString(msg.data);

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                List<RouterType> routerTypes = serializer.Deserialize<List<RouterType>>(routerType);
                if (routerTypes != null)
                {
                    foreach (RouterType router in routerTypes)
                    {
                        TwrDefStepGotoClsRule.Entity newCls = new TwrDefStepGotoClsRule.Entity();
                        newCls.SourceDefStepId = sourceStepId;
                        newCls.Condition = router.value;
                        if (null != DestDefStep)
                        {
                            // Only the route whose condition is "OK" is pointed at the next step;
                            // other routes are inserted with no destination for the user to set.
                            if ("OK" == newCls.Condition)
                            {
                                newCls.DestDefStepId = DestDefStep.Iid;
                            }
                        }
                        dbo.Insert<TwrDefStepGotoClsRule>(dbr.Wr.TwrDefStepGotoCls, newCls).Execute();
                    }
                }
                // Reading back after the inserts gives the same shape as the normal path,
                // including the joined destination Name.
                List<XmlDictionary<string, object>> listNew =
                dbo.Select<TwrDefStepGotoClsRule>(dbr.Wr.TwrDefStepGotoCls)
                .LeftJoin<TwrDefStepClsRule>(dbr.Wr.TwrDefStepCls, (a, b) => a.DestDefStepId == b.Iid, o => new ColumnClip[] { o.Name })
                .Where(dbr.Wr.TwrDefStepGotoCls.SourceDefStepId == sourceStepId).ToDictList();
                j = JArray.FromObject(listNew);
            }
            else
            {
                j = JArray.FromObject(list);
            }
            
            return MyCmn.JsonHelper.ToJson(j);
        }

        /// <summary>
        /// Returns the steps of a definition ordered by Step, each with TypeName from the step
        /// type, a Router string of destination names and a StationName string of assignees.
        /// </summary>
        public static JsonMsg findProcessDefSteps(long processDefId)
        {
            JsonMsg j = new JsonMsg();
            List<XmlDictionary<string, object>> list =
                dbo.Select<TwrDefStepClsRule>(dbr.Wr.TwrDefStepCls)
                .LeftJoin<TwrDefStepTypeRule>(dbr.Wr.TwrDefStepType, (a, b) => a.Type == b.Code, o => new ColumnClip[] { o.Name.As("TypeName") })
                .Where(dbr.Wr.TwrDefStepCls.DefId == processDefId)
                .OrderBy(dbr.Wr.TwrDefStepCls.Step.Asc)
                .ToDictList();

              if (null == list)
              {
                  j.data = "[]";
              }
              else
              {
              // For each step two further queries run, one for its assignees and one for its
              // routes, so cost grows with the number of steps.
              list.All(e =>
              {
                  long stepIid = ValueProc.AsLong(e["Iid"]);
                  string assign = "";
                  List<XmlDictionary<string, object>> listAssignee =
                      dbo.Select<TwrDefStepAssigneeClsRule>(dbr.Wr.TwrDefStepAssigneeCls)
                      .LeftJoin<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit, (a, b) => a.BUId == b.Iid, o => new ColumnClip[] { o.BUName })
                      .LeftJoin<TsStationRule>(dbr.Sys.TsStation, (a, c) => a.StationId == c.Iid, o => new ColumnClip[] { o.StationName,o.Iid.As("StationIid") })
                      .Where(dbr.Wr.TwrDefStepAssigneeCls.DefStepId == stepIid).ToDictList();

                  // Each assignee adds "Station(BU)," with either part left out when empty, e.g.
                  // StationA in BU X and StationB with no BU give "StationA(X),StationB,".
                  listAssignee.All(l =>
                  {
                      //拼接办理人
                      if (l["StationName"] != null && !string.IsNullOrEmpty(l["StationName"].ToString()))
                      {
                          assign += l["StationName"].ToString();
                      }
                      if (l["BUName"] != null && !string.IsNullOrEmpty(l["BUName"].ToString()))
                      {
                          assign += "(" + l["BUName"].ToString() + ")";
                      }
                      assign += ",";
                      return true;
                  });

                  List<XmlDictionary<string, object>> goto_Steps =
                      dbo.Select<TwrDefStepGotoClsRule>(dbr.Wr.TwrDefStepGotoCls)
                      .LeftJoin<TwrDefStepClsRule>(dbr.Wr.TwrDefStepCls, (a, b) => a.DestDefStepId == b.Iid, o => new ColumnClip[] { o.Name })
                      .Where(dbr.Wr.TwrDefStepGotoCls.SourceDefStepId == stepIid).ToDictList();
                  string router = "";
                  goto_Steps.All(l =>
                  {
                      if (l["Name"] != null && !string.IsNullOrEmpty(l["Name"].ToString()))
                      {
                          // Route names are joined with a trailing comma, which is kept in the
                          // result, e.g. "Approve,Reject,".
                          router += l["Name"].ToString() + ",";
                      }
                      return true;
                  });

                  e.Add("Router", router);
                  // The final comma of the assignee string is dropped, giving
                  // "StationA(X),StationB"; a string of length one is left as it is.
                  if (assign != null && assign.Length > 1)
                  {
                      assign = assign.Substring(0, assign.Length - 1);
                  }
                  e.Add("StationName", assign);
                  return true;
              });
              }
            j.data = list;

            return j;
        }

        /// <summary>
        /// Same pattern as the definition detail: the step entity in data, or "no found" in msg.
        /// </summary>
        public static JsonMsg findProcessDefStep(long stepId)
        {
            JsonMsg j = new JsonMsg();

            TwrDefStepClsRule.Entity en = dbr.Wr.TwrDefStepCls.FindByIid(stepId);
            if (en==null)
            {
                j.msg = "no found";
                return j;
            }

            j.data = en;
            return j;

        }

        /// <summary>
        /// Returns the assignee rows of a step with BU and station names as a JSON array string; a
        /// null BUId comes back as -1, and a step with no assignees gives "[]".
        /// </summary>
        public static string findStepAssignees(long stepId)
        {
            List<XmlDictionary<string, object>> list = dbo.Select<TwrDefStepAssigneeClsRule>(dbr.Wr.TwrDefStepAssigneeCls,
                o => new ColumnClip[] { o.Iid, o.DefStepId, o.StationId, o.BUId.IsNull(-1), o.IsSelfIncluded, o.Condition, o.IsSkipAllowed, o.IsSkipSpread })
                .LeftJoin<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit, (a, b) => a.BUId == b.Iid, o => new ColumnClip[] { o.BUName })
                .LeftJoin<TsStationRule>(dbr.Sys.TsStation, (a, c) => a.StationId == c.Iid, o => new ColumnClip[] { o.StationName })
                .Where(dbr.Wr.TwrDefStepAssigneeCls.DefStepId == stepId).ToDictList();
            if (list.Count() == 0)
            {
                return "[]";
            }
            JArray j = JArray.FromObject(list);
            return MyCmn.JsonHelper.ToJson(j);
        }

        /// <summary>
        /// Resets a step's routes to a number of blank rows: existing routes for sourceid are
        /// deleted, then steps rows are inserted carrying only SourceDefStepId, e.g. steps 3 gives
        /// three empty routes. Zero or a negative count just clears them.
        /// </summary>
        public static JsonMsg addStepRouter(long sourceid,long steps)
        {
            JsonMsg j = new JsonMsg();

            //先删除设置过的
            dbo.Delete<TwrDefStepGotoClsRule>(dbr.Wr.TwrDefStepGotoCls, dbr.Wr.TwrDefStepGotoCls.SourceDefStepId == sourceid).Execute();

            for(long i = 0; i < steps; i++)
            {
                TwrDefStepGotoClsRule.Entity cls = new TwrDefStepGotoClsRule.Entity();
                cls.SourceDefStepId = sourceid;

                dbo.Insert<TwrDefStepGotoClsRule>(dbr.Wr.TwrDefStepGotoCls, cls).Execute();
            }

            return j;
        }

        public static JsonMsg UpdataStepRouter(List <TwrDefStepGotoClsRule.Entity> stepGotos)
        {
            JsonMsg j = new JsonMsg();

            foreach(TwrDefStepGotoClsRule.Entity en in stepGotos)
            {
                // The literal text "null" sent for Condition or ConditionProcedure is stored as a
                // real null rather than the four-character string.
                if ("null".Equals(en.Condition))
                {
                    en.Condition = null;
                }
                if ("null".Equals(en.ConditionProcedure))
                {
                    en.ConditionProcedure = null;
                }
                // Each route is updated on its own, one statement per entity.
                dbo.Update<TwrDefStepGotoClsRule>(dbr.Wr.TwrDefStepGotoCls, en).Execute();
            }
                

            return j;
        }
        #endregion

    }
}
