/*
 * Answers production-planning queries for a web front end and returns each result as a JSON
 * string: plans and their detail lines, MES plans, process cards, a material-class tree and
 * manufacture orders. Most list methods build one WhereClip, use it for a paged select of rows and
 * again for a count select, and wrap both as an object with "total" and "rows". The report methods
 * instead call a stored procedure and turn its first result table into a JSON array. findWeekPlan
 * reuses findWeekPlanDetail, findPlanProduce reuses findPlanProduceEntity, and findClassItemTree
 * builds its nodes through findItemSubTree. saveManufacture inserts or updates a manufacture
 * order, and MoveToFirstStep passes a plan id to a stored procedure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Security;

using MyEnt;
using MyEnt.AmeGroup;
using MyEnt.SysGroup;
using MyEnt.ClsGroup;
using MyOql;
using MyCmn;
using Newtonsoft.Json.Linq;
using PortalBiz.OA.Models;
using System.Data;
using System.Data.SqlClient;

namespace PortalBiz.DORVOLIO
{
    /// <summary>
    /// Static and without fields, so each call works only from its arguments and the database, and
    /// calls share nothing in memory.
    /// </summary>
    public static class PlanBiz
    {

        /// <summary>
        /// 查询月计划（条件月，分页）
        /// </summary>
        /// <returns></returns>
        public static string findPlans(string name, DateTime start, DateTime end, int page=1,int rows=20)
        {
            // Filter: the plan name contains name, and StartDate lies between start and end, with
            // both ends included. A null name concatenates as an empty string, which gives the
            // pattern "%%". The same filter feeds both the row query and the count query, so total
            // counts every match across all pages, not just the returned page.
            var where = new WhereClip();
            where &= dbr.Ame.TamePlan.Name.Like("%"+name+"%");
            where &= dbr.Ame.TamePlan.StartDate >= start;
            where &= dbr.Ame.TamePlan.StartDate <= end;
           
            // Newest start dates come first, and at most rows entries are taken.
            var list = dbo.SkipPower(dbo.Select<TamePlanRule>(dbr.Ame.TamePlan).Where(where).Skip((page-1)*rows).OrderBy(dbr.Ame.TamePlan.StartDate.Desc).Skip((page - 1) * rows)
                .Take(rows)).ToDictList();
            JArray jarr = JArray.FromObject(list);
            //查询数量
            int total = dbo.Select<TamePlanRule>(dbr.Ame.TamePlan, o => o.Count()).Where(where).ToScalar().AsInt();
           
            // The response shape {"total": n, "rows": [...]} is shared by the paged methods here,
            // so callers can page through any of them the same way.
            JObject joRe = new JObject();
            joRe.Add(new JProperty("total", total));
            joRe.Add(new JProperty("rows", jarr));
            return JsonHelper.ToJson(joRe);
        }

        /// <summary>
        /// 查询周计划明细，按周计划id
        /// </summary>
        /// <returns></returns>
        public static string findWeekPlanDetail(int planId)
        {
            //查询周计划明细
            var list = dbo.SkipPower(dbo.Select<TamePlanDetailRule>(dbr.Ame.TamePlanDetail)
                .LeftJoin<TamePlanRule>(dbr.Ame.TamePlan, (a,b)=>a.PlanId==b.Iid,o=>new[]{o.StartDate})
                .Where(dbr.Ame.TamePlanDetail.PlanId==planId)
                .OrderBy(dbr.Ame.TamePlanDetail.ProductionTime.Asc))
                .ToDictList();
            // Each detail line carries the parent plan's StartDate from the left join, and lines
            // run in ascending ProductionTime. There is no paging: all lines of the plan are
            // returned.
            JArray jarr = JArray.FromObject(list);
            return JsonHelper.ToJson(jarr);
        }

        /// <summary>
        /// 周计划量化完成情况
        /// </summary>
        /// <param name="planId"></param>
        /// <returns></returns>
        public static string findWeekPlanCompleteDetail(long planId)
        {
            //执行存储过程
            DataSet ds = dbr.SpAmeStatisticsPlanComplete(planId);
            //加载为MyOqlSet，输出格式为列表json格式
            MyOqlSet myOqlSet = new MyOqlSet().Load(ds.Tables[0]);
            // Only the first table of the procedure's result set is used, and each row becomes one
            // JSON object in the array.
            IEnumerable<XmlDictionary<string, object>> list = myOqlSet.ToDictArray();
            JArray jarr = JArray.FromObject(list);
            return JsonHelper.ToJson(jarr);
        }
        /// <summary>
        /// 明细查询
        /// </summary>
        /// <param name="page"></param>
        /// <param name="rows"></param>
        /// <returns></returns>
        public static string findPlanDetail(DateTime start, DateTime end, string line,int page=1, int rows=20)
        {
            // Production time is bounded inclusively on both ends, and the line filter is added
            // only when a line is given.
            var where = new WhereClip();
            where &= dbr.Ame.TamePlanDetail.ProductionTime >= start;
            where &= dbr.Ame.TamePlanDetail.ProductionTime <= end;
            // null and "" both mean all lines, so no LineNumber condition is added.
            if (line != null && !"".Equals(line))
            {
                
                    where &= dbr.Ame.TamePlanDetail.LineNumber == line;
            }
            // Paging example: page 3 with rows 20 skips (3-1)*20 = 40 rows and takes the next 20,
            // which are rows 41 to 60 in ProductionTime order. Page 1 skips nothing.
            var list = dbo.SkipPower(dbo.Select<TamePlanDetailRule>(dbr.Ame.TamePlanDetail)
                .Where(where)
                .OrderBy(dbr.Ame.TamePlanDetail.ProductionTime.Asc)
                .Skip((page - 1) * rows).Take(rows))
                .ToDictList();
            JArray jarr = JArray.FromObject(list);
            //查询数量
            int total = dbo.Select<TamePlanDetailRule>(dbr.Ame.TamePlanDetail, o => o.Count()).Where(where).ToScalar().AsInt();

            JObject joRe = new JObject();
            joRe.Add(new JProperty("total", total));
            joRe.Add(new JProperty("rows", jarr));
            return JsonHelper.ToJson(joRe);
        }
        /// <summary>
        /// 计划编辑
        /// </summary>
        /// <param name="planId"></param>
        /// <returns></returns>
        public static string findPlanById(int planId)
        {
            // Looks up a single plan by its Iid and serializes the entity as it is, without the
            // detail lines that findWeekPlan adds.
            var model = dbr.Ame.TamePlan.FindByIid(planId);
             JObject joRe = JObject.FromObject(model);
             return JsonHelper.ToJson(joRe);
        }
        /// <summary>
        /// 根据周计划id查周计划
        /// </summary>
        /// <param name="planId"></param>
        public static string findWeekPlan(int planId)
        {
            // The plan with its lines under "Details" (as findWeekPlanDetail lists them); "" when
            // there is no such plan, as findProcessCard answers a missing card.
            var plan = dbo.SkipPower(dbo.Select<TamePlanRule>(dbr.Ame.TamePlan).Where(dbr.Ame.TamePlan.Iid == planId).Take(1)).ToDictionary();
            if (null == plan)
            {
                return "";
            }
            JObject joRe = JObject.FromObject(plan);
            // findWeekPlanDetail returns a JSON string, so it is parsed back into a JArray before
            // being nested under "Details".
            joRe.Add(new JProperty("Details", JArray.Parse(findWeekPlanDetail(planId))));
            return JsonHelper.ToJson(joRe);
        }

        /// <summary>
        /// 根据计划id查询季节周月计划明细（表格展示）
        /// </summary>
        /// <param name="planId"></param>
        /// <returns></returns>
        public static string findJxWeekPlan(int planId)
        {
            // Takes only the procedure's first table, producing one JSON object per row for
            // tabular display.
            DataSet ds = dbr.SpAmeJxWeekPlan(planId);
            //加载为MyOqlSet，输出格式为列表json格式
            MyOqlSet myOqlSet = new MyOqlSet().Load(ds.Tables[0]);
            IEnumerable<XmlDictionary<string, object>> list = myOqlSet.ToDictArray();
            JArray jarr = JArray.FromObject(list);
            return JsonHelper.ToJson(jarr);
        }

        /// <summary>
        /// 查询工艺
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public static string findProcessCard(string model)
        {
            // The card is found through its air-conditioning type rows: the card's Iid equals the
            // type's CardId, and the type's Model equals model. The joined Model is added to the
            // card's fields, and Take(1) keeps a single match when several rows qualify.
            var card = dbo.SkipPower(dbo.Select<TameProcessCardRule>(dbr.Ame.TameProcessCard).LeftJoin<TameAirConditioningTypeRule>(dbr.Ame.TameAirConditioningType, (a, b) => a.Iid == b.CardId, o => new[] { o.Model })
                .Where(dbr.Ame.TameAirConditioningType.Model == model)).Take(1).ToDictionary();
                //如果找到工艺卡，则转成json返回，否则返回空
            if (null != card)
            {
                JObject joRe = JObject.FromObject(card);
                return JsonHelper.ToJson(joRe);
            }
            return "";
        }

        /// <summary>
        /// 查询mes计划列表，带分页
        /// </summary>
        /// <returns></returns>
        public static string findMesPlanList(string name, DateTime start, DateTime end, int page = 1, int rows = 20)
        {
            var where = new WhereClip();
            // Only a non-null name adds the Like condition; otherwise the WhereClip stays empty.
            if (null != name)
            {
                where &= dbr.Ame.TameMesPlan.Name.Like("%" + name + "%");
            }

            // Each row gets the owning business unit's BUName under the alias TGroupName, joined
            // on TGroup, and rows come with the newest CreateDate first.
            var list = dbo.SkipPower(dbo.Select<TameMesPlanRule>(dbr.Ame.TameMesPlan)
                .LeftJoin<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit, (a,b)=>a.TGroup==b.Iid,o=>new[]{o.BUName.As("TGroupName")})
                .Where(where).Skip((page - 1) * rows).OrderBy(dbr.Ame.TameMesPlan.CreateDate.Desc).Skip((page - 1) * rows)
                .Take(rows)).ToDictList();
            JArray jarr = JArray.FromObject(list);
            //查询数量
            int total = dbo.Select<TameMesPlanRule>(dbr.Ame.TameMesPlan, o => o.Count()).LeftJoin<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit, (a, b) => a.TGroup == b.Iid).Where(where).ToScalar().AsInt();

            JObject joRe = new JObject();
            joRe.Add(new JProperty("total", total));
            joRe.Add(new JProperty("rows", jarr));
            return JsonHelper.ToJson(joRe);
        }

        /// <summary>
        /// 根据计划id和条件搜索
        /// </summary>
        /// <param name="mesPlanId"></param>
        /// <param name="page"></param>
        /// <param name="rows"></param>
        /// <returns></returns>
        public static string findMesPlanDetail(long mesPlanId,string key,string condition,string productionDate, int page = 1, int rows = 20)
        {
            // Filtering and paging happen inside the stored procedure, which receives page and
            // rows unchanged. This method only reshapes the procedure's two result tables.
            DataSet ds = dbr.SpAmePlanDetailList(mesPlanId, key, condition, productionDate,page,rows);
            //加载为MyOqlSet，输出格式为列表json格式
            MyOqlSet dtSet = new MyOqlSet().Load(ds.Tables[0]);
            // The second table carries the total under a "total" column.
            MyOqlSet dtCount = new MyOqlSet().Load(ds.Tables[1]);

            IEnumerable<XmlDictionary<string, object>> list = dtSet.ToDictArray();
            IEnumerable<XmlDictionary<string, object>> count = dtCount.ToDictArray();
            JArray jarr = JArray.FromObject(list);
            JObject joRe = new JObject();
            // total stays 0 if the count table has no rows.
            int total = 0;
            if (null != count)
            {
                // All with a lambda that returns true walks every row, so if the table had several
                // rows, the last row's "total" would be the one kept.
                count.All(o => { total = ValueProc.AsInt(o["total"]); return true; });
            }
            joRe.Add(new JProperty("total", total));
            
            
            joRe.Add(new JProperty("rows", jarr));
            return JsonHelper.ToJson(joRe);
        }

        /// <summary>
        /// 生产计划明细的详情
        /// </summary>
        /// <param name="planDetailId"></param>
        /// <returns></returns>
        public static string findPlanProduce(long planDetailId)
        {

            // Gets the detail's report row through findPlanProduceEntity and serializes it.
            var model = findPlanProduceEntity(planDetailId);
            JObject joRe = JObject.FromObject(model);
            
            // Unlike the other methods, this returns JObject.ToString(), which Newtonsoft formats
            // as indented JSON; the others go through JsonHelper.ToJson.
            return joRe.ToString();
        }

        /// <summary>
        /// 生产计划
        /// </summary>
        /// <param name="planDetailId"></param>
        /// <returns></returns>
        public static XmlDictionary<String, Object> findPlanProduceEntity(long planDetailId)
        {
            // Returns the row as a dictionary so callers can read its fields directly;
            // findPlanProduce is the JSON wrapper around it.
            DataSet ds = dbr.SpAmePlanDetailReport(planDetailId);
            //加载为MyOqlSet，输出格式为列表json格式
            MyOqlSet myOqlSet = new MyOqlSet().Load(ds.Tables[0]);
            // Only row 0 of the procedure's first table is returned, and any other rows are
            // ignored.
            return myOqlSet.ToDictModel(0);
        }
        

        /// <summary>
        /// 查询劳保用品工艺卡
        /// </summary>
        /// <returns></returns>
        public static string findAirConditionProcessCard(long itemCatalogGroupId=66)
        {
            // Lists the system items of one catalog group, renaming Iid to ProcessId and
            // Description to Model and keeping Attribute1 as it is. The group id defaults to 66
            // when the caller omits it.
            var list = dbo.SkipPower(dbo.Select<TaSystemItemsBRule>(dbr.Cls.TaSystemItemsB,
                o => new[] { o.Iid.As("ProcessId"), o.Description.As("Model"), o.Attribute1 })
                .Where(dbr.Cls.TaSystemItemsB.ItemCatalogGroupId == itemCatalogGroupId)).ToDictList();
            JArray jarr = JArray.FromObject(list);
            // Returned with JArray.ToString, so the JSON is indented, unlike output that goes
            // through JsonHelper.
            return jarr.ToString();
        }

        /// <summary>
        /// 查询物料分类树
        /// </summary>
        /// <returns></returns>
        public static string findClassItemTree(long pid)
        {
            
            List<EasyUITree> treeTempList = new List<EasyUITree>();
            // A pid of -1 requests the tree from the top: a synthetic root node is built, and the
            // top-level classes, those with Pid 0, become its children. Any other pid returns that
            // class's direct children with no wrapper node.
            if (-1 == pid)
            {
                EasyUITree allTree = new EasyUITree();
                Dictionary<string, object> attrDic = new Dictionary<string, object>();
                // The root id "0" is the same Pid value used below to query its children.
                allTree.id = "0";
                allTree.text = "全部分类";
                allTree.attr1 = "";
                attrDic.Add("ClassName","");
                allTree.iconCls = "icon-treeFolder";
                allTree.attributes = attrDic;
                // The root is "open" because its children are already filled in, while the
                // sub-nodes are returned "closed" with no children.
                allTree.state = "open";
                // The root is added before its children are assigned; the list holds a reference
                // to it, so the later assignment still appears in the output.
                treeTempList.Add(allTree);
                allTree.children = findItemSubTree(0);
            }
            else
            {
                treeTempList = findItemSubTree(pid);
            }
            JArray jarr = JArray.FromObject(treeTempList);
            return JsonHelper.ToJson(jarr);

            

        }


        /// <summary>
        /// 查询子树
        /// </summary>
        /// <returns></returns>
        private static List<EasyUITree> findItemSubTree(long pid)
        {
            // One query fetches only the direct children of pid and loads no deeper levels, so
            // each call yields a single level of the tree.
            var treeList = new List<EasyUITree>();
                var list = dbo.SkipPower(dbo.Select<TaClassRule>(dbr.Cls.TaClass, o => new[] { o.Iid, o.Description,o.ClassName })
                .Where(dbr.Cls.TaClass.Pid == pid)).ToDictList();
                // All with a lambda that always returns true serves as a loop over every row.
                list.All(o =>
                {
                    EasyUITree tree = new EasyUITree();
                    Dictionary<string, object> attrDic = new Dictionary<string, object>();
                    // id comes from Iid and text from Description, while ClassName goes into both
                    // attr1 and attributes["ClassName"], matching the shape of the synthetic root.
                    tree.id = ValueProc.AsString(o["Iid"]);
                    tree.text = o["Description"].ToString();
                    tree.attr1 = o["ClassName"].ToString();
                    attrDic.Add("ClassName", o["ClassName"].ToString());
                    
                    tree.iconCls = "icon-treeFolder";
                    tree.attributes = attrDic;

                    // Every node is marked closed with no children, even a class that has none, so
                    // deeper levels have to be requested by id, for example with another
                    // findClassItemTree(pid) call.
                    tree.state = "closed";
                    treeList.Add(tree);
                    return true;
                });
            return treeList;

        }

        /// <summary>
        /// 查询劳保用品工艺卡详情
        /// </summary>
        /// <returns></returns>
        public static string findAirConditionProcessCardDetail(string carId)
        {
            // Rows are the structure lines of the assembly item carId that have no alternate
            // designator (IsNull("") maps null to "" before the comparison). No columns of the
            // structure table itself are selected (an empty ColumnClip array), so each row holds
            // only the component's Attribute1 and its item's Description and ItemCatalogGroupId.
            var list = dbo.SkipPower(dbo.Select<TaStructuresBRule>(dbr.Cls.TaStructuresB, o => new ColumnClip[0])
                .LeftJoin<TaComponentsBRule>(dbr.Cls.TaComponentsB, (a, b) => a.BillSequenceId == b.BillSequenceId, o => new[] { o.Attribute1 })
                .LeftJoin<TaSystemItemsBRule>(dbr.Cls.TaSystemItemsB, (a, b) => dbr.Cls.TaComponentsB.ComponentItemId == dbr.Cls.TaSystemItemsB.Iid, o => new[] { o.Description, o.ItemCatalogGroupId })
                .Where(dbr.Cls.TaStructuresB.AssemblyItemId == carId & dbr.Cls.TaStructuresB.AlternateBomDesignator.IsNull("") == "" & dbr.Cls.TaStructuresB.AssemblyItemId == carId)).ToDictList();
            JArray jarr = JArray.FromObject(list);
            return jarr.ToString();
        }

        /// <summary>
        /// 制造指令单列表
        /// </summary>
        /// <param name="planDetailId"></param>
        /// <param name="page"></param>
        /// <param name="rows"></param>
        /// <returns></returns>
        public static string findManufactureList(long planDetailId,int page=1,int rows=20)
        {
            // Ordinary orders are those of the plan detail whose ManuType is not "资源";
            // findManufactureResourceList returns the rows whose ManuType equals "资源".
            var where = new WhereClip();
            where &= dbr.Ame.TameManufacture.PlanDetailId == planDetailId;
            where &= dbr.Ame.TameManufacture.ManuType.NotIn(new string[]{"资源"});

            // The joins add the creator's UserName, the current step's description as CurrentStep,
            // and the business unit's BUFullName. A second alias of the step table, TaOpNext,
            // supplies the target step's description as NextStep. Results come with the newest
            // CommitDate first and are then paged.
            var manuList = dbo.SkipPower(dbo.Select<TameManufactureRule>(dbr.Ame.TameManufacture)
                .LeftJoin<TsUserRule>(dbr.Sys.TsUser, (a, b) => a.CreateBy == b.Iid, o => new[] { o.UserName })
                .LeftJoin<TameOperationSequenceRule>(dbr.Ame.TameOperationSequence, (a, b) => a.StepId == b.Iid, o => new[] { o.OperationDescription.As("CurrentStep") })
                .LeftJoin<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit, (a, b) => dbr.Ame.TameManufacture.TGroup == b.Iid, o => new[] { o.BUFullName })
                .LeftJoin<TameOperationSequenceRule>(dbr.Ame.TameOperationSequence.As("TaOpNext"), (a, b) => dbr.Ame.TameManufacture.ToStepId == dbr.Cls.TaOperationSequences.Iid.FromTable("TaOpNext"), o1 => new[] { dbr.Ame.TameOperationSequence.OperationDescription.FromTable("TaOpNext").As("NextStep") })
                .Where(where).OrderBy(dbr.Ame.TameManufacture.CommitDate.Desc).Skip((page - 1) * rows).Take(rows)).ToDictList();
            // Step ids -1 and -2 mark start and end. They are overwritten with the labels "开始"
            // (start) and "结束" (end), replacing whatever the joins gave. For example, StepId -1
            // with ToStepId 12 gives CurrentStep "开始" and keeps NextStep from the join.
            manuList.All(o =>
            {
                //为开始，结束步骤设置标志
                if (-1 == o["StepId"].AsInt())
                {
                    o["CurrentStep"] = "开始";
                }
                else if (-2 == o["StepId"].AsInt())
                {
                    o["CurrentStep"] = "结束";
                }
                if (-1 == o["ToStepId"].AsInt())
                {
                    o["NextStep"] = "开始";
                }
                else if(-2 == o["ToStepId"].AsInt()){
                    o["NextStep"] = "结束";
                }
                
                return true;
            });
            // The labels change only output values; total is counted separately with the same
            // filter and none of the joins.
            JArray jarr = JArray.FromObject(manuList);
            //查询数量
            int total = dbo.Select<TameManufactureRule>(dbr.Ame.TameManufacture, o => o.Count()).Where(where).ToScalar().AsInt();

            JObject joRe = new JObject();
            joRe.Add(new JProperty("total", total));
            joRe.Add(new JProperty("rows", jarr));
            return JsonHelper.ToJson(joRe);
        }

        /// <summary>
        /// 制造指令单列表
        /// </summary>
        /// <param name="planDetailId"></param>
        /// <param name="page"></param>
        /// <param name="rows"></param>
        /// <returns></returns>
        public static string findManufactureResourceList(long planDetailId, int page = 1, int rows = 20)
        {
            // Same shape as findManufactureList but limited to ManuType "资源". The start and end
            // labels are not applied here, so sentinel step ids keep whatever the joins return.
            var where = new WhereClip();
            where &= dbr.Ame.TameManufacture.PlanDetailId == planDetailId;
            where &= dbr.Ame.TameManufacture.ManuType == "资源";

            var manuList = dbo.SkipPower(dbo.Select<TameManufactureRule>(dbr.Ame.TameManufacture)
                .LeftJoin<TsUserRule>(dbr.Sys.TsUser, (a, b) => a.CreateBy == b.Iid, o => new[] { o.UserName })
                .LeftJoin<TameOperationSequenceRule>(dbr.Ame.TameOperationSequence, (a, b) => a.StepId == b.Iid, o => new[] { o.OperationDescription.As("CurrentStep") })
                .LeftJoin<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit, (a, b) => dbr.Ame.TameManufacture.TGroup == b.Iid, o => new[] { o.BUFullName })
                .LeftJoin<TameOperationSequenceRule>(dbr.Ame.TameOperationSequence.As("TaOpNext"), (a, b) => dbr.Ame.TameManufacture.ToStepId == dbr.Ame.TameOperationSequence.Iid.FromTable("TaOpNext"), o1 => new[] { dbr.Ame.TameOperationSequence.OperationDescription.FromTable("TaOpNext").As("NextStep") })
                .Where(where).OrderBy(dbr.Ame.TameManufacture.CommitDate.Desc).Skip((page - 1) * rows).Take(rows)).ToDictList();
            // The count below repeats the row query's left joins, except the business-unit one,
            // with the same filter.
            JArray jarr = JArray.FromObject(manuList);
            //查询数量
            int total = dbo.Select<TameManufactureRule>(dbr.Ame.TameManufacture, o => o.Count()).LeftJoin<TsUserRule>(dbr.Sys.TsUser, (a, b) => a.CreateBy == b.Iid)
                .LeftJoin<TameOperationSequenceRule>(dbr.Ame.TameOperationSequence, (a, b) => a.StepId == b.Iid)
                .LeftJoin<TameOperationSequenceRule>(dbr.Ame.TameOperationSequence.As("TaOpNext"), (a, b) => dbr.Ame.TameManufacture.ToStepId == dbr.Ame.TameOperationSequence.Iid.FromTable("TaOpNext"))
                .Where(where).ToScalar().AsInt();

            JObject joRe = new JObject();
            joRe.Add(new JProperty("total", total));
            joRe.Add(new JProperty("rows", jarr));
            return JsonHelper.ToJson(joRe);
        }

        /// <summary>
        /// 保存制造指令单信息
        /// </summary>
        public static void saveManufacture(TameManufactureRule.Entity entity)
        {
            // An Iid of 0 marks an entity that is not yet stored, so it is inserted; any other Iid
            // updates the existing row with the entity's values.
            if (0==entity.Iid)
            {
                dbo.Insert<TameManufactureRule>(dbr.Ame.TameManufacture, entity).Execute();
            }
            else
            {
                dbo.Update<TameManufactureRule>(dbr.Ame.TameManufacture, entity).Execute();
            }
        }

        /// <summary>
        /// 设置计划开始的制造指令单
        /// </summary>
        /// <param name="planId"></param>
        public static void MoveToFirstStep(long planId)
        {

            // All the work happens in the stored procedure; nothing is returned or checked here.
            dbr.SpAmeMoveToFirstStep(planId);
            
        }

        /// <summary>
        /// 查询mes计划的来源
        /// </summary>
        /// <param name="mesPlanId"></param>
        public static string findMesPlanSource(long mesPlanId,int page=1,int rows=20)
        {
            // Sources are plan detail lines linked to the MES plan through TamePlanRelation, where
            // SourceId matches the detail's Iid and Target matches the MES plan id.
            var where = new WhereClip();
            where &= dbr.Ame.TamePlanRelation.Target == mesPlanId;


            // The condition is on the left-joined relation table, so detail lines with no relation
            // row drop out and the join acts like an inner join. The count query uses the same
            // join and condition, so total agrees with the paged rows.
            var list = dbo.SkipPower(dbo.Select<TamePlanDetailRule>(dbr.Ame.TamePlanDetail).LeftJoin<TamePlanRelationRule>(dbr.Ame.TamePlanRelation, (a, b) => a.Iid == b.SourceId)
                .Where(where).Skip((page-1)*rows).Take(rows)).ToDictList();
            //查询数量
            int total = dbo.Select<TamePlanDetailRule>(dbr.Ame.TamePlanDetail, o => o.Count()).LeftJoin<TamePlanRelationRule>(dbr.Ame.TamePlanRelation, (a, b) => a.Iid == b.SourceId)
                .Where(where).ToScalar().AsInt();
            JArray jarr = JArray.FromObject(list);
            JObject joRe = new JObject();
            joRe.Add(new JProperty("total", total));
            joRe.Add(new JProperty("rows", jarr));
            return JsonHelper.ToJson(joRe);
        }
    }
}
