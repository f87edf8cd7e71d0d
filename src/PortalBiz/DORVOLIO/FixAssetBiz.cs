/*
 * Reads fixed assets, their resources and manufacture bindings through the MyOql query builder,
 * and returns the results as JSON strings for tree grids and paged lists. The tree methods add
 * iconCls, id and _parentId keys to each row so the client can nest child rows under their
 * parents. The paged methods return an object with total and rows, and total comes from a second
 * count query that uses the same filter but no paging. Two methods write data: copyFixAssertToManu
 * deletes and then re-inserts the per-manufacture asset rows, and copyRoutingAndFixAsset hands its
 * work to a stored procedure.
 */
using MyCmn;
using MyEnt;
using MyDao;
using MyOql;
using MyOql.Util;
using System;
using System.Web;
using System.Web.Mvc;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using System.Data;
using MyEnt.ClsGroup;
using MyEnt.SysGroup;
using MyEnt.AmeGroup;
using Newtonsoft.Json.Linq;
using System.Web.SessionState;
namespace PortalBiz.DORVOLIO
{
    public static class FixAssetBiz
    {
        /// <summary>
        /// Returns only the direct children of pid, one tree level per call, so the client can load
        /// the tree lazily; a pid of 0 asks for the root level.
        /// </summary>
        public static string findFixAssetSubTree(long pid)
        {
            var c = new WhereClip();
            if (0==pid)
            {
                // Root rows are those whose ParentID is null, coalesced to an empty string so that
                // the comparison with "" matches them.
                c &= MyEnt.dbr.Cls.TaFixAsset.ParentID.IsNull("")=="";
            }
            else
            {
                c &= MyEnt.dbr.Cls.TaFixAsset.ParentID == pid;
            }            
            // Each row is joined to its user and business unit, so it carries UserName and BUName
            // beside the asset columns.
            var dl = dbo.SkipPower(dbo.Select<TaFixAssetRule>(dbr.Cls.TaFixAsset, o => new ColumnClip[] { o.Iid, o.Name, o.Code, o.ParentID })
                        .LeftJoin<TsUserRule>(dbr.Sys.TsUser, (a, b) => a.UserID == b.Iid, o => new ColumnClip[] { o.UserName })
                        .LeftJoin<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit, (a, b) => a.DeptID == b.Iid, o => new ColumnClip[] { o.BUName }).Where(c)).ToDictList(); 
            // All is used as a foreach: it stops at the first false, so returning true visits
            // every row.
            dl.All(o => 
            {
                o["iconCls"] = "icon-treeFolder";
                o["id"] = o["Iid"];
                // _parentId is set only when ParentID converts to a nonzero long, so root rows
                // lack the key and the tree grid shows them at the top level.
                if (0 != o["ParentID"].AsLong())
                {
                    o["_parentId"] = o["ParentID"];
                }            
                return true;
            });
            var jarr = JArray.FromObject(dl);           
            return JsonHelper.ToJson(jarr);
        }

        /// <summary>
        /// Loads the whole asset tree in one query, leaving out electricity meters, and returns it
        /// as total plus rows.
        /// </summary>
        public static string findFixAssetTree()
        {
            var c = new WhereClip();
            c &= MyEnt.dbr.Cls.TaFixAsset.Category.NotIn("elec_meter");
            // Category is selected here because the icon choice below reads it.
            var dl = dbo.SkipPower(dbo.Select<TaFixAssetRule>(dbr.Cls.TaFixAsset, o => new ColumnClip[] { o.Iid, o.Name, o.Code, o.ParentID, o.Category })
                        .LeftJoin<TsUserRule>(dbr.Sys.TsUser, (a, b) => a.UserID == b.Iid, o => new ColumnClip[] { o.UserName })
                        .LeftJoin<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit, (a, b) => a.DeptID == b.Iid, o => new ColumnClip[] { o.BUName }).Where(c))
                        .ToDictList();

            // total is counted in the loop after filtering, so it equals the number of rows
            // returned; there is no paging here.
            var total = 0;
            dl.All(o =>
            {
                // Chooses the node icon from the category; for example, "workshop" gives
                // icon-project, and any category not listed falls through to icon-treeFolder.
                var cat = o["Category"].ToString();
                if ("factory".Equals(cat))
                {
                    o["iconCls"] = "icon-company";                    
                }
                else if ("workshop".Equals(cat))
                {
                    o["iconCls"] = "icon-project";
                }
                else if ("area_elec".Equals(cat))
                {
                    o["iconCls"] = "icon-cabinet";
                }
                else if ("device".Equals(cat))
                {
                    o["iconCls"] = "icon-machine";
                }
                else if ("elec_meter".Equals(cat))
                {
                    o["iconCls"] = "icon-meter";
                }
                else if ("area".Equals(cat))
                {
                    o["iconCls"] = "icon-mechanics";
                }
                else
                {
                    o["iconCls"] = "icon-treeFolder";
                }
                
                o["id"] = o["Iid"];
                if (0 != o["ParentID"].AsLong())
                {
                    o["_parentId"] = o["ParentID"];
                }
                // Counts every row, because each branch above reaches this line.
                total++;
                return true;
            });
            var jarr = JArray.FromObject(dl);
            var result = new JObject();
            result.Add(new JProperty("total", total));
            result.Add(new JProperty("rows", jarr));
            return JsonHelper.ToJson(result);
        }

        /// <summary>
        ///  查询固定资产清单
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="page"></param>
        /// <param name="rows"></param>
        /// <returns></returns>
        public static string findFixAssetList(string key, string value, int page = 1, int rows = 20)
        {
            var c = new WhereClip();            
            // Only rows in the device category appear in this list.
            c &= MyEnt.dbr.Cls.TaFixAsset.Category == "device";
            // key chooses which column is searched; for example, key "Code" with value "A1" adds
            // Code LIKE '%A1%'. Any other key, or a null value, leaves only the category filter.
            if ("Name".Equals(key) && null != value)
            {
                c &= MyEnt.dbr.Cls.TaFixAsset.Name.Like("%" + value + "%");
                
            }
            if ("Code".Equals(key) && null != value)
            {
                c &= MyEnt.dbr.Cls.TaFixAsset.Code.Like("%" + value + "%");
               
            }
            // Paging is 1-based: page 3 with rows 20 skips 40 rows and takes the next 20.
            var dl = dbo.SkipPower(dbo.Select<TaFixAssetRule>(dbr.Cls.TaFixAsset)
                        .LeftJoin<TsUserRule>(dbr.Sys.TsUser, (a, b) => a.UserID == b.Iid, o => new ColumnClip[] { o.UserName })
                        .LeftJoin<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit, (a, b) => a.DeptID == b.Iid, o => new ColumnClip[] { o.BUName })
                        .Where(c).Skip((page - 1) * rows).Take(rows)).ToDictList();          
            var jarr = JArray.FromObject(dl);

            // The count runs with the same where clause and without Skip/Take, so total is the
            // full match count that the client uses to work out how many pages there are.
            var total = dbo.Select<TaFixAssetRule>(dbr.Cls.TaFixAsset, o => o.Count())
                        .LeftJoin<TsUserRule>(dbr.Sys.TsUser, (a, b) => a.UserID == b.Iid)
                        .LeftJoin<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit, (a, b) => a.DeptID == b.Iid)
                        .Where(c).ToScalar().AsInt();
            var result = new JObject();
            result.Add(new JProperty("total", total));
            result.Add(new JProperty("rows", jarr));

            return JsonHelper.ToJson(result);
        }

        /// <summary>
        /// 查询固定资产细节
        /// </summary>
        /// <param name="fixAssetId"></param>
        /// <returns></returns>
        public static string findFixAssetDetail(long fixAssetId)
        {
            var c = new WhereClip();
            c &= MyEnt.dbr.Cls.TaFixAsset.Iid == fixAssetId;
            // Take(1) with ToDictionary gives one row as a dictionary, which is serialized as a
            // single JSON object rather than an array.
            var d = dbo.SkipPower(dbo.Select<TaFixAssetRule>(dbr.Cls.TaFixAsset)
                        .LeftJoin<TsUserRule>(dbr.Sys.TsUser, (a, b) => a.UserID == b.Iid, o => new ColumnClip[] { o.UserName })
                        .LeftJoin<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit, (a, b) => a.DeptID == b.Iid, o => new ColumnClip[] { o.BUName })
                        .Where(c).Take(1)).ToDictionary();
            var jobj = JObject.FromObject(d);
            return JsonHelper.ToJson(jobj);
        }

        /// <summary>
        /// 查找固定资产匹配的资源
        /// </summary>
        /// <param name="fixAssetId"></param>
        /// <param name="page"></param>
        /// <param name="rows"></param>
        /// <returns></returns>
        public static string findFixResource(long fixAssetId,int page = 1,int rows = 20)
        {
            // Lists the resources bound to one asset through the TaFixAssetResources link table;
            // each row holds the link Iid plus the resource's code, type and description.
            var dl = dbo.SkipPower(dbo.Select<TaFixAssetResourcesRule>(dbr.Cls.TaFixAssetResources, o => new ColumnClip[] { o.Iid })
                        .LeftJoin<TaResourcesRule>(dbr.Cls.TaResources, (a, b) => a.ResourceId == b.Iid, o => new ColumnClip[] { o.ResourceCode, o.ResourceType, o.Description })
                        .Where(dbr.Cls.TaFixAssetResources.FaId == fixAssetId)
                        .Skip((page - 1) * rows).Take(rows)).ToDictList();           
            var jarr = JArray.FromObject(dl);
            var result = new JObject();
            
            // Counts link rows with the same join and asset filter, so total agrees with the paged
            // rows.
            var total= dbo.Select<TaFixAssetResourcesRule>(dbr.Cls.TaFixAssetResources, o => o.Count())
                        .LeftJoin<TaResourcesRule>(dbr.Cls.TaResources, (a, b) => a.ResourceId == b.Iid)
                        .Where(dbr.Cls.TaFixAssetResources.FaId == fixAssetId).ToScalar().AsInt();
            result.Add(new JProperty("total", total));
            result.Add(new JProperty("rows", jarr));
            return JsonHelper.ToJson(result);
        }

        /// <summary>
        /// 查询工序所绑定的固定资产和资源。
        /// 工序模板设计时使用
        /// </summary>
        /// <param name="operationId"></param>
        /// <param name="page"></param>
        /// <param name="rows"></param>
        /// <returns></returns>
        public static string findOperationFixAsset(long operationId, int page = 1, int rows = 200)
        {
            // Walks operation, then resource, then asset-resource link, then asset; the empty
            // column arrays select nothing from those tables, so each row holds only Description,
            // Name and FixAssetIid.
            var dl = dbo.SkipPower(dbo.Select<TaOperationResourcesRule>(dbr.Cls.TaOperationResources, o => new ColumnClip[] {  })
                                .LeftJoin<TaResourcesRule>(dbr.Cls.TaResources, (a, b) => a.ResourceId == b.Iid, o => new ColumnClip[] {  o.Description })
                                .LeftJoin<TaFixAssetResourcesRule>(dbr.Cls.TaFixAssetResources, (a, b) => dbr.Cls.TaResources.Iid == b.ResourceId, o => new ColumnClip[] {  })
                                .LeftJoin<TaFixAssetRule>(dbr.Cls.TaFixAsset, (a, b) => dbr.Cls.TaFixAssetResources.FaId == b.Iid, 
                                            o => new ColumnClip[] { o.Name, o.Iid.As("FixAssetIid")  })
                        .Where(dbr.Cls.TaOperationResources.OperationSequenceId == operationId & dbr.Cls.TaFixAsset.Iid>0)
                        .Skip((page - 1) * rows).Take(rows)).ToDictList();          
            var jarr = JArray.FromObject(dl);
            var result = new JObject();

            // The count applies the same FixAssetIid > 0 filter as the rows.
            var total = dbo.Select<TaOperationResourcesRule>(dbr.Cls.TaOperationResources, o => o.Count())
                                .LeftJoin<TaResourcesRule>(dbr.Cls.TaResources, (a, b) => a.ResourceId == b.Iid)
                                .LeftJoin<TaFixAssetResourcesRule>(dbr.Cls.TaFixAssetResources, (a, b) => dbr.Cls.TaResources.Iid == b.ResourceId)
                                .LeftJoin<TaFixAssetRule>(dbr.Cls.TaFixAsset, (a, b) => dbr.Cls.TaFixAssetResources.FaId == b.Iid)
                        .Where(dbr.Cls.TaOperationResources.OperationSequenceId == operationId & dbr.Cls.TaFixAsset.Iid>0).ToScalar().AsInt();
            result.Add(new JProperty("total", total));
            result.Add(new JProperty("rows", jarr));
            return JsonHelper.ToJson(result);
        }

        /// <summary>
        /// Returns a JSON array either of the saved asset rows for a manufacture or, when manuId is
        /// 0, of the asset rows from the plan's operation sequence.
        /// </summary>
        public static string findManuFixAsset(long manuId,long operationId,long planDetailId,string groupName)
        {
            string json = "";
            if (0 != manuId)
            {
                // Saved rows are filtered by ManuId, ordered by asset name, and carry the asset
                // Name plus FixAssertId renamed TaFixAssetId.
                var dl = dbo.Select<TameManuFixAssetRule>(dbr.Ame.TameManuFixAsset)
                            .LeftJoin<TameFixAssetRule>(dbr.Ame.TameFixAsset, (a, b) => a.FixAssetId == b.Iid, o => new ColumnClip[] { o.Name,o.FixAssertId.As("TaFixAssetId") })
                            .Where(dbr.Ame.TameManuFixAsset.ManuId == manuId).OrderBy(dbr.Ame.TameFixAsset.Name.Asc).ToDictList();
                // Returns an empty JSON array when the query gives no list.
                if (null == dl)
                {                    
                    return "[]";
                }
                var jarr = JArray.FromObject(dl);

                json = JsonHelper.ToJson(jarr);
            }
            else
            {
                // With no manufacture yet, the rows come from TameFixAsset, filtered by operation
                // sequence Iid, plan detail and asset name.
                var dl = dbo.Select<TameFixAssetRule>(dbr.Ame.TameFixAsset, o => new ColumnClip[] { o.Iid.As("FixAssetId"), o.ResourceType, o.Name,o.FixAssertId.As("TaFixAssetId") })
                    .LeftJoin<TameOperationSequenceRule>(dbr.Ame.TameOperationSequence, (a, b) => a.AmeOperSeqId == b.Iid)
                            .Where(dbr.Ame.TameOperationSequence.Iid == operationId & dbr.Ame.TameOperationSequence.PlanDetailId == planDetailId & dbr.Ame.TameFixAsset.Name.Like("%"+ groupName + "%")).OrderBy(dbr.Ame.TameFixAsset.Name.Asc).ToDictList();
                var entList = new List<XmlDictionary<string, object>>();
                dl.All(o =>
                {
                    XmlDictionary<string, object> entity = new XmlDictionary<string, object>();
                    entity["ManuId"] = manuId;                    
                    entity["FixAssetId"] = o["FixAssetId"].AsLong();
                    entity["ResourceType"] = o["ResourceType"].AsInt();
                    entity["Times"] = 0;
                    entity["Iid"] = 0;

                    entList.Add(entity);
                    return true;
                });
                var jarr = JArray.FromObject(dl);

                json = JsonHelper.ToJson(jarr);
            }
            return json;
        }

        /// <summary>
        /// Replaces the asset rows of one manufacture with a fresh copy of the assets of the given
        /// operation sequence and plan detail.
        /// </summary>
        public static void copyFixAssertToManu(long manuId, long operationId,long planDetailId) 
        {
            // Removing the existing rows first keeps repeated calls from adding duplicate
            // bindings.
            dbo.Delete<TameManuFixAssetRule>(dbr.Ame.TameManuFixAsset, o => o.ManuId==manuId).Execute();
            var dl = dbo.Select<TameFixAssetRule>(dbr.Ame.TameFixAsset, o => new ColumnClip[] { o.Iid.As("FixAssetIid"), o.ResourceType })
                    .LeftJoin<TameOperationSequenceRule>(dbr.Ame.TameOperationSequence, (a, b) => a.AmeOperSeqId == b.Iid)
                            .Where(dbr.Ame.TameOperationSequence.OperSeqId==operationId & dbr.Ame.TameOperationSequence.PlanDetailId==planDetailId)
                            .ToDictList();
            // Inserts one row per template asset, copying its Iid and ResourceType; each insert
            // runs as its own statement.
            dl.All(o => 
            {
                var ent = new TameManuFixAssetRule.Entity();
                ent.ManuId = manuId;
                ent.FixAssetId = o["FixAssetIid"].AsLong();
                ent.ResourceType = o["ResourceType"].AsInt();
                dbo.Insert<TameManuFixAssetRule>(dbr.Ame.TameManuFixAsset, ent).Execute();
                return true;
            });
        }

        /// <summary>
        /// Loads one manufacture by primary key and returns it as a JSON object.
        /// </summary>
        public static string findManufacture(long manuId)
        {
            var ent = dbr.Ame.TameManufacture.FindByIid(manuId);
            var jobj = JObject.FromObject(ent);
            return JsonHelper.ToJson(jobj);
        }

        public static string copyRoutingAndFixAsset(long itemId,long planDetailid) 
        {
            // The stored procedure does all of the copying; the method always returns an empty
            // string.
            dbr.SpAmeCopyRouting(itemId, planDetailid);
            return "";
        }

        public static string statisticsFixAsset(long planDetailId)
        {
            // Only the first result table of the stored procedure is read; it is loaded into a
            // MyOqlSet so it can be turned into an array of dictionaries.
            var ds = dbr.SpAmeStatisticsFixAsset(planDetailId);
            var mos = new MyOqlSet().Load(ds.Tables[0]);
            var dl = mos.ToDictArray();
            var jarr = JArray.FromObject(dl);
            return JsonHelper.ToJson(jarr);
        }

        /// <summary>
        /// 查找未匹配该设备的资源。
        /// 为供用户选择绑定而提供的列表。
        /// </summary>
        /// <param name="fixAssetId"></param>
        /// <param name="page"></param>
        /// <param name="rows"></param>
        /// <returns></returns>
        public static string findResourceList(long fixAssetId,int page = 1,int rows = 200) 
        {
            // Reads the ids of the resources already bound to this asset, so they can be left out
            // of the list of choices.
            var dl = dbo.Select<TaFixAssetResourcesRule>(dbr.Cls.TaFixAssetResources, o => new ColumnClip[] { o.ResourceId }).
                            Where(dbr.Cls.TaFixAssetResources.FaId == fixAssetId).ToDictList();
            var ids = "";
            // Builds a comma list with a trailing comma; for example, bound ids 5 and 9 give
            // "5,9,", so resources 5 and 9 are left out below.
            if(null!=dl)
                dl.All(o => { ids += o["ResourceId"].AsString()+","; return true; });
            var dl2 = dbo.SkipPower(dbo.Select<TaResourcesRule>(dbr.Cls.TaResources)
                        .Where(dbr.Cls.TaResources.Iid.NotIn(ids.Split(",").ToArray()))
                        .Skip((page - 1) * rows).Take(rows)).ToDictList();
            var jarr = JArray.FromObject(dl2);
            var result = new JObject();

            // The count uses the same NotIn filter, so total counts only the unbound resources.
            var total = dbo.Select<TaResourcesRule>(dbr.Cls.TaResources, o => o.Count())
                        .Where(dbr.Cls.TaResources.Iid.NotIn(ids.Split(",").ToArray())).ToScalar().AsInt();
            result.Add(new JProperty("total", total));
            result.Add(new JProperty("rows", jarr));
            return JsonHelper.ToJson(result);
        }
    }
}
