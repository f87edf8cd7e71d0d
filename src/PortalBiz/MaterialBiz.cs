/*
 * Serves material (item) data as JSON text: it looks items up, lists them page by page with
 * optional text filters, and maintains their bill-of-material structures, component rows and
 * operation routings through the MyOql query builder. Each paged list runs two queries with one
 * shared where clause, one for the page rows and one for the count, and returns {"total": n,
 * "rows": [...]}, or "[]" when the page is empty. A BOM structure row ties an assembly item to an
 * alternate designator, and a null designator is read as "主要" through IsNull("主要"). The add and
 * copy methods create a missing structure by taking the largest BillSequenceId in the table plus
 * one, then attach component rows to that number. Writers stamp the session's UserCode and
 * DateTime.Now on rows they create or update, and the static methods share no state beyond the
 * database and the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using MyCmn;
using MyCon;
using MyEnt;
using MyEnt.ClsGroup;
using MyOql;
using Newtonsoft.Json.Linq;

namespace PortalBiz
{
    //物料业务类
    public class MaterialBiz
    {
        /// <summary>
        /// Reads one item by Iid, left-joined with its "MaterialItem" object Content and with its
        /// catalog class Description aliased ClassName, and serializes that single row.
        /// </summary>
        public static string findMaterialDetail(long materialId)
        {
            XmlDictionary<string, object> item = dbo.Select(dbr.Cls.TaSystemItemsB)
                .LeftJoin(dbr.Cls.TaObject, (a, b) => a.Iid == b.BusinessID & b.BusinessType == "MaterialItem", o => new ColumnClip[] { o.Content })
                .LeftJoin(dbr.Cls.TaClass, (a, b) => a.ItemCatalogGroupId == b.Iid, o => new ColumnClip[] { o.Description.As("ClassName") })
                .Where(dbr.Cls.TaSystemItemsB.Iid == materialId).ToDictionary();

            // "{}" is returned when no row matches, so callers still get a JSON object rather than
            // null text.
            string data = "{}"; 
            if (null != item)
            {
                JObject jitem = JObject.FromObject(item);
                data = jitem.ToJson();
            }
            return data;
        }

        /// <summary>
        /// Page is 1-based: page 3 with rows 20 skips 40 rows and takes the next 20. An empty page
        /// returns the array "[]" instead of the {total, rows} object, even when earlier pages had
        /// rows.
        /// </summary>
        public static string findMaterialLst(long ouid, string key = "", string value = "", long excludeId = 0, int page = 1, int rows = 20)
        {
            WhereClip where = new WhereClip();
            // Text filters only apply when a value is given; an unknown key adds no text filter.
            // The organization limit applies either way.
            where = where & dbr.Cls.TaSystemItemsB.OrganizationId == ouid;
            if (!"".Equals(value))
            {
                // Each filter wraps the value in % on both sides, so value "ab" matches any
                // Description, Segment1 or Attribute1 that contains "ab"; key matching uses exact,
                // case-sensitive Equals.
                if (key.Equals("Description"))
                {
                    where = where & dbr.Cls.TaSystemItemsB.Description.Like("%" + value + "%");
                }
                else if (key.Equals("Segment1"))
                {
                    where = where & dbr.Cls.TaSystemItemsB.Segment1.Like("%" + value + "%");
                }
                else if (key.Equals("Attribute1"))
                {
                    where = where & dbr.Cls.TaSystemItemsB.Attribute1.Like("%" + value + "%");
                }
            }

            // Zero means no exclusion; any other id is left out of both the page and the total,
            // because both queries use the same where clause.
            if (0 != excludeId) {
                where = where & dbr.Cls.TaSystemItemsB.Iid != excludeId;
            }
   
            // Ordering by Iid ascending keeps page boundaries stable between requests. The class
            // join only adds ClassName and does not filter rows, since it is a left join.
            List<XmlDictionary<string, object>> itemList = dbo.Select(dbr.Cls.TaSystemItemsB)
                .LeftJoin(dbr.Cls.TaClass, (a, b) => a.ItemCatalogGroupId == b.Iid, o => new ColumnClip[] { o.ClassName })
                .Where(where).OrderBy(o => o.Iid.Asc).Skip((page - 1) * rows).Take(rows).SkipPower().ToDictList();

            if (itemList == null || itemList.Count == 0)
            {
                return "[]";
            }
            JArray itemArray = JArray.FromObject(itemList);

            // The count repeats the same join and where clause without the paging, so total is the
            // size of the whole filtered set, e.g. 57 while rows holds 20.
            object total =
                dbo.Select(dbr.Cls.TaSystemItemsB, o => new ColumnClip[] { o.Count() })
                .LeftJoin(dbr.Cls.TaClass, (a, b) => a.ItemCatalogGroupId == b.Iid)
                .Where(where).ToScalar();

            JObject data = new JObject();
            // ValueProc.AsInt turns the scalar returned by the count query into the int written as
            // "total".
            data.Add(new JProperty("total", ValueProc.AsInt(total)));
            data.Add(new JProperty("rows", itemArray));    
            return data.ToJson();
        }

        
        /// <summary>
        /// Lists the child components of one assembly under one BOM designator. The query starts
        /// from items, left-joins component rows by ComponentItemId, then structures by
        /// BillSequenceId, so each returned row is a child item plus its component data, ordered by
        /// OperationSeqNum.
        /// </summary>
        public static string findMaterialRelationLst(long materiaId, string bomDesignator, string key = "", string value = "", int page = 1, int rows = 20000)
        {
            // Both fixed conditions sit on TaStructuresB columns: a structure stored with a null
            // designator compares as "主要", so passing "主要" selects the primary structure and any
            // other name selects that alternate.
            WhereClip where = new WhereClip();
            //查物料为materialId的所有子件
            where = where & dbr.Cls.TaStructuresB.AssemblyItemId == materiaId;
            where = where & dbr.Cls.TaStructuresB.AlternateBomDesignator.IsNull("主要") == bomDesignator;

            if (!"".Equals(value))
            {
                if (key.Equals("Description"))
                {
                    where = where & dbr.Cls.TaSystemItemsB.Description.Like("%" + value + "%");
                }
                else if (key.Equals("Segment1"))
                {
                    where = where & dbr.Cls.TaSystemItemsB.Segment1.Like("%" + value + "%");
                }
                else if (key.Equals("Attribute1"))
                {
                    where = where & dbr.Cls.TaSystemItemsB.Attribute1.Like("%" + value + "%");
                }
            } 
            
            // The component row's Iid is aliased ComponentIid and its Attribute1 ComponentAttr1 so
            // they do not collide with the item's own Iid and Attribute1 in the result dictionary.
            List<XmlDictionary<string, object>> itemList = dbo.Select(dbr.Cls.TaSystemItemsB)
                .LeftJoin(dbr.Cls.TaComponentsB, (a, b) => a.Iid == b.ComponentItemId, o => new ColumnClip[] { o.OperationSeqNum, o.Iid.As("ComponentIid"), o.ComponentQuantity, o.Attribute1.As("ComponentAttr1") })
                .LeftJoin(dbr.Cls.TaStructuresB, (a, b) => dbr.Cls.TaComponentsB.BillSequenceId == b.BillSequenceId)
                .Where(where)
                .OrderBy(o => dbr.Cls.TaComponentsB.OperationSeqNum.Asc)
                .Skip((page - 1) * rows).Take(rows).SkipPower().ToDictList();

            if (itemList == null || itemList.Count == 0)
            {
                return "[]";
            }
            JArray jarr_itemArray = JArray.FromObject(itemList);


            // Same joins and where clause as the page query, without columns or paging, so total
            // counts every matching component row.
            object total =
                dbo.Select(dbr.Cls.TaSystemItemsB, o => new ColumnClip[] { o.Count() })
                .LeftJoin(dbr.Cls.TaComponentsB, (a, b) => a.Iid == b.ComponentItemId)
                .LeftJoin(dbr.Cls.TaStructuresB, (a, b) => dbr.Cls.TaComponentsB.BillSequenceId == b.BillSequenceId)
                .Where(where)
                .ToScalar();

            JObject data = new JObject();
            data.Add(new JProperty("total", ValueProc.AsInt(total)));
            data.Add(new JProperty("rows", jarr_itemArray));
            return data.ToJson();
        }

        /// <summary>
        /// Serializes the rows from findMaterialSubRelationLstDic; that method returns null for no
        /// rows, which becomes "[]" here.
        /// </summary>
        public static string findMaterialSubRelationLst(long materiaId, string type)
        {
            List<XmlDictionary<string, object>> itemList = findMaterialSubRelationLstDic(materiaId, type);
            if (null != itemList)
            {
                JArray itemArray = JArray.FromObject(itemList);
                return itemArray.ToString();
            }
            return "[]";
        }

        /// <summary>
        /// With type "top" it returns the item itself, with its own Attribute1 exposed as
        /// ComponentAttr1; any other type returns its direct children. For children the
        /// primary-designator test sits in the structure join, so rows from an alternate structure
        /// get null structure columns and then fail the AssemblyItemId condition in the where
        /// clause.
        /// </summary>
        public static List<XmlDictionary<string, object>> findMaterialSubRelationLstDic(long materiaId, string type)
        {
            WhereClip where = new WhereClip();           
            List<XmlDictionary<string, object>> itemList = null;
            if ("top".Equals(type))
            {
                where = where & dbr.Cls.TaSystemItemsB.Iid == materiaId;
                // Top mode reads just the one item with no joins, so no component or class columns
                // appear in its rows.
                itemList = dbo.Select(dbr.Cls.TaSystemItemsB, o => new ColumnClip[] { o.Iid, o.Description, o.Segment1, o.Attribute1.As("ComponentAttr1") })
                  .Where(where).SkipPower().ToDictList();
            }
            else 
            {
                where = where & dbr.Cls.TaStructuresB.AssemblyItemId == materiaId;
                // Child mode also joins the child's "MaterialItem" Content and its ClassName, and
                // orders the children by OperationSeqNum.
                itemList = dbo.Select(dbr.Cls.TaSystemItemsB, o => new ColumnClip[] { o.Iid, o.Description, o.Segment1 })
                .LeftJoin(dbr.Cls.TaComponentsB, (a, b) => a.Iid == b.ComponentItemId, o => new ColumnClip[] { o.Iid.As("ComponentIid"), o.ComponentQuantity, o.Attribute1.As("ComponentAttr1") })
                .LeftJoin(dbr.Cls.TaStructuresB, (a, b) => dbr.Cls.TaComponentsB.BillSequenceId == b.BillSequenceId & dbr.Cls.TaStructuresB.AlternateBomDesignator.IsNull("主要") == "主要")
                .LeftJoin(dbr.Cls.TaObject, (a, b) => dbr.Cls.TaSystemItemsB.Iid == b.BusinessID & b.BusinessType == "MaterialItem", o => new ColumnClip[] { o.Content })
                .LeftJoin(dbr.Cls.TaClass, (a, b) => dbr.Cls.TaSystemItemsB.ItemCatalogGroupId == b.Iid, o => new ColumnClip[] { o.ClassName })
                .Where(where)
                .OrderBy(o => dbr.Cls.TaComponentsB.OperationSeqNum.Asc)
                .SkipPower().ToDictList();
            }

            // Null rather than an empty list signals no rows; the JSON wrapper turns it into "[]".
            if (itemList == null || itemList.Count == 0)
            {
                return null;
            }
            // All is used only to visit every row: the lambda always returns true, so no row stops
            // the loop. Each row gets "state" set to "closed".
            itemList.All(o => {
                o["state"] = "closed";
                if ("top".Equals(type)) {
                    // A top row has no component row, so ComponentIid is set to -1 to give it a
                    // value in that field.
                    o["ComponentIid"] = -1;
                }
                return true;
            });
            return itemList;
        }


        /// <summary>
        /// Deletes the component row whose own Iid equals componentId and returns DeleteByIid's
        /// result; only componentId takes part in the delete.
        /// </summary>
        public static int deleteMaterialRelation(long materialId, long componentId)
        {
            return dbr.Cls.TaComponentsB.DeleteByIid(componentId); 
        }

        /// <summary>
        /// Finds or creates the structure for materialId and the designator, then updates or
        /// inserts the component row, returning the Iid of the row it touched. A new structure
        /// stores "主要" as a null designator, so later IsNull("主要") lookups find it; its
        /// OrganizationId is taken from component.Attribute4.
        /// </summary>
        public static long addMaterialRelation(long materialId, string bomDesigner, TaComponentsBRule.Entity component)
        {            
            long id = 0;
            //先查有没有bom组合
            TaStructuresBRule.Entity structure =
                dbo.Select(dbr.Cls.TaStructuresB)
                .Where(dbr.Cls.TaStructuresB.AssemblyItemId == materialId & dbr.Cls.TaStructuresB.AlternateBomDesignator.IsNull("主要") == bomDesigner)
                .ToEntity<TaStructuresBRule.Entity>();
            if (null == structure)
            {
                structure = new TaStructuresBRule.Entity();
                structure.AssemblyItemId = materialId;
                structure.AlternateBomDesignator = "主要".Equals(bomDesigner) ? null : bomDesigner;
                // Max runs over every structure in the table, not only this item's: if the largest
                // BillSequenceId is 41, the new structure gets 42.
                object billSequenceId = dbo.Select(dbr.Cls.TaStructuresB, o => o.BillSequenceId.Max()).ToScalar();
                structure.BillSequenceId =  ValueProc.AsLong(billSequenceId) + 1;
                structure.OrganizationId = ValueProc.AsLong(component.Attribute4);
                structure.CreatedBy = ValueProc.AsLong(MySession.Get(MySessionKey.UserCode));
                structure.CreationDatetime = DateTime.Now;

                // The structure is inserted before the component rows that take its
                // BillSequenceId.
                dbo.Insert(dbr.Cls.TaStructuresB, structure).Execute();
            }

            //同样的子件只能有一个，有就修改它的数量
            TaComponentsBRule.Entity exsitRelation = dbo.Select(dbr.Cls.TaComponentsB)
                .Where(dbr.Cls.TaComponentsB.Iid == component.Iid)
                .ToEntity<TaComponentsBRule.Entity>();

            // The existing-row lookup matches on component.Iid, so an update happens only when the
            // caller passes the Iid of a component row that already exists; otherwise a new row is
            // inserted.
            if (null == exsitRelation)
            {
                component.BillSequenceId = structure.BillSequenceId;
                component.CreatedBy = ValueProc.AsLong(MySession.Get(MySessionKey.UserCode));
                component.CreationDatetime = DateTime.Now;

                object seqNum = dbo.Select(dbr.Cls.TaComponentsB, o => o.OperationSeqNum.Max()).Where(dbr.Cls.TaComponentsB.BillSequenceId == structure.BillSequenceId).ToScalar();

                dbo.Insert(dbr.Cls.TaComponentsB, component).Execute();
                // The returned id is whatever component.Iid holds after Insert has run.
                id = component.Iid;
            }
            else 
            { 
                // The update copies item, structure, quantity and Attribute1 to Attribute3 and
                // stamps the updater; OperationSeqNum is not copied here, unlike in
                // addMaterialStepRelation.
                exsitRelation.ComponentItemId = component.ComponentItemId;
                exsitRelation.BillSequenceId = structure.BillSequenceId;
                exsitRelation.ComponentQuantity = component.ComponentQuantity;

                exsitRelation.Attribute1 = component.Attribute1;
                exsitRelation.Attribute2 = component.Attribute2;
                exsitRelation.Attribute3 = component.Attribute3;

                exsitRelation.LastUpdatetimedBy = ValueProc.AsLong(MySession.Get(MySessionKey.UserCode));
                exsitRelation.LastUpdatetimeDatetime = DateTime.Now;

                dbo.Update(dbr.Cls.TaComponentsB, exsitRelation).Execute();
                id = exsitRelation.Iid;
            }
            return id;
        }


        /// <summary>
        /// Looks up a structure of materialId with no designator filter, then deletes the component
        /// only if it belongs to the structure found. When the item has several structures, only
        /// the one ToEntity returns is checked, and a component under another structure is not
        /// deleted.
        /// </summary>
        public static int deleteMateriaRelation(long materialId, long componentId) 
        {
            TaStructuresBRule.Entity structure = dbo.Select(dbr.Cls.TaStructuresB).Where(dbr.Cls.TaStructuresB.AssemblyItemId == materialId).ToEntity<TaStructuresBRule.Entity>();
            return dbo.Delete(dbr.Cls.TaComponentsB, o => o.BillSequenceId == structure.BillSequenceId & o.Iid == componentId).Execute();
        }

        /// <summary>
        /// Refuses deletion with a message in jm.msg when other rows still point at the item;
        /// otherwise deletes it and returns jm with msg left as constructed.
        /// </summary>
        public static JsonMsg deleteMeterial(long materialId)
        {
            JsonMsg jm = new JsonMsg();
            
            // First guard: counts component rows anywhere that use this item as their child.
            int count = ValueProc.AsInt(dbo.Select(dbr.Cls.TaComponentsB, o => new ColumnClip[] { o.Count() })
                .Where(dbr.Cls.TaComponentsB.ComponentItemId == materialId).ToScalar());
            if (count > 0)
            {
                jm.msg = "有物料引用了该物料，不能删除该物料";
                return jm;
            }
            //判断现有物料有没有BOM结构，有结构不能删除
            WhereClip where = new WhereClip();
            where = where & dbr.Cls.TaStructuresB.AssemblyItemId == materialId;
            // Second guard: counts child items under any structure whose assembly is this item. A
            // structure with no components counts 0 and does not block the delete.
            int item_count_s = ValueProc.AsInt(
                dbo.Select(dbr.Cls.TaSystemItemsB, o => new ColumnClip[] { o.Count() })
                .LeftJoin(dbr.Cls.TaComponentsB, (a, b) => a.Iid == b.ComponentItemId)
                .LeftJoin(dbr.Cls.TaStructuresB, (a, b) => dbr.Cls.TaComponentsB.BillSequenceId == b.BillSequenceId)
                .Where(where)
                .ToScalar());
            if (item_count_s > 0)
            {
                jm.msg = "改物料引用了其他物料，请先删除引用的物料";
                return jm;
            }
                

            dbr.Cls.TaSystemItemsB.DeleteByIid(materialId);
            // The item's structures are removed after the item itself; at this point the second
            // guard has found no child items under them.
            dbo.Delete(dbr.Cls.TaStructuresB, o => o.AssemblyItemId == materialId).Execute();
            return jm;
        }

        //查询版本信息
        public static string getItemStructes(int itemId) 
        {
            // Returns the designator and BillSequenceId of each structure of itemId as a JSON
            // array; an empty list gives "[]".
            List<XmlDictionary<string, object>> data = 
                dbo.Select(dbr.Cls.TaStructuresB, o => new ColumnClip[] { o.AlternateBomDesignator, o.BillSequenceId }).Where(dbr.Cls.TaStructuresB.AssemblyItemId == itemId)
                .ToDictList();
            data.All(o => {
                // An empty designator is shown as "主要", the same label the lookups elsewhere in
                // this class compare against.
                if (o["AlternateBomDesignator"].ToString()==null|| "".Equals(o["AlternateBomDesignator"].ToString()))
                {
                    o["AlternateBomDesignator"]="主要";
                }
                return true;
            });
            JArray jarr_data = JArray.FromObject(data);
            return jarr_data.ToString();
        
        }

        /// <summary>
        /// Copies the primary structure of itemId, with all its component rows, into a new
        /// structure named bomDesignator. Returns "" on success or a message when there is no
        /// primary structure or the name is already taken.
        /// </summary>
        public static string copyItemPrimartStructure(int itemId, string bomDesignator)
        {
            string msg = "";
            
            //查主要的BOM
            TaStructuresBRule.Entity primartEntity = dbo.Select(dbr.Cls.TaStructuresB).Where(dbr.Cls.TaStructuresB.AssemblyItemId == itemId
                & dbr.Cls.TaStructuresB.AlternateBomDesignator.IsNull("") == "").ToEntity<TaStructuresBRule.Entity>();
            // Here "primary" means a designator that is null or empty, because IsNull("") == ""
            // accepts both.
            if (null == primartEntity) {
                msg = "无主要的Bom结构";
                return msg;
            }

            //查找同名BOM
            TaStructuresBRule.Entity sameEntity = dbo.Select(dbr.Cls.TaStructuresB).Where(dbr.Cls.TaStructuresB.AssemblyItemId == itemId
                & dbr.Cls.TaStructuresB.AlternateBomDesignator == bomDesignator).ToEntity<TaStructuresBRule.Entity>();
            // The duplicate check compares AlternateBomDesignator directly with the new name,
            // without IsNull.
            if (null != sameEntity)
            {
                msg = "已存在名为" + bomDesignator + "的结构，请重新输入Bom名称";
                return msg;
            }

            TaStructuresBRule.Entity newStructe = new TaStructuresBRule.Entity();
            newStructe.AssemblyItemId = primartEntity.AssemblyItemId;

            object billSequenceId = dbo.Select(dbr.Cls.TaStructuresB, o => o.BillSequenceId.Max()).ToScalar();
            // Same numbering as the other creators: table-wide maximum BillSequenceId plus one.
            newStructe.BillSequenceId = ValueProc.AsLong(billSequenceId) + 1;

            newStructe.OrganizationId = primartEntity.OrganizationId;
            
            newStructe.CreatedBy = ValueProc.AsLong(MySession.Get(MySessionKey.UserCode)); ;
            newStructe.CreationDatetime = DateTime.Now;
            newStructe.AlternateBomDesignator = bomDesignator;
            dbo.Insert(dbr.Cls.TaStructuresB, newStructe).Execute();

            //查主要BOM下的所有组件
            List<XmlDictionary<string, object>> components = dbo.Select(dbr.Cls.TaComponentsB).Where(dbr.Cls.TaComponentsB.BillSequenceId == primartEntity.BillSequenceId)
                .ToDictList();
            // Each copied row keeps the child item, quantity and Attribute1 to Attribute3 and gets
            // the new BillSequenceId and update stamps; OperationSeqNum is not copied.
            components.All(o => {
                TaComponentsBRule.Entity os = new TaComponentsBRule.Entity();
                os.ComponentItemId =ValueProc.AsLong(o["ComponentItemId"]);
                os.BillSequenceId = newStructe.BillSequenceId;
                os.ComponentQuantity = ValueProc.AsLong(o["ComponentQuantity"]);
                os.Attribute1 = o["Attribute1"].ToString();
                os.Attribute2 = o["Attribute2"].ToString();
                os.Attribute3 = o["Attribute3"].ToString(); 
                os.LastUpdatetimedBy = ValueProc.AsLong(MySession.Get(MySessionKey.UserCode));
                os.LastUpdatetimeDatetime = DateTime.Now;
                dbo.Insert(dbr.Cls.TaComponentsB, os).Execute();
                return true;
            });
            return msg;
        }

        /// <summary>
        /// Creates a routing named alternateRoutingDesignator for materialId and copies the steps
        /// of the primary routing into it. Then, when the primary BOM has components assigned to
        /// steps, it copies those into a structure whose designator matches the routing name.
        /// Returns "" on success or a message; a null name is rejected, an empty one is not.
        /// </summary>
        public static string copyRouting(long materialId,string alternateRoutingDesignator) 
        {
            if (null == alternateRoutingDesignator) 
            {
                return "版本名称不能为空";
            }
            //查询工艺路线名称是否重复
            object exsit = dbo.Select(dbr.Cls.TaOperationalRoutings,o=>new ColumnClip[]{o.Count()})
                .Where(dbr.Cls.TaOperationalRoutings.AssemblyItemId == materialId & dbr.Cls.TaOperationalRoutings.AlternateRoutingDesignator.IsNull("主要") == alternateRoutingDesignator)
                .ToScalar();
            // The uniqueness check maps null designators to "主要", so the name "主要" counts as a
            // duplicate once a primary routing exists.
            if (ValueProc.AsInt(exsit) > 0) {
                return "版本名称不能重复";
            }
            //查询当前主要的工艺路线
            TaOperationalRoutingsRule.Entity alternatePrimaryRouting=dbo.Select(dbr.Cls.TaOperationalRoutings).Where(dbr.Cls.TaOperationalRoutings.AssemblyItemId == materialId & dbr.Cls.TaOperationalRoutings.AlternateRoutingDesignator.IsNull("主要") == "主要")
                    .ToEntity<TaOperationalRoutingsRule.Entity>();
            if (null == alternatePrimaryRouting)
            {
                return "未找到可以拷贝的版本";
            }

            // Only the designator and item are set on the new routing. Its Iid, read after the
            // insert, becomes RoutingSequenceId for the copied steps, so the insert must come
            // before the step loop.
            TaOperationalRoutingsRule.Entity routing = new TaOperationalRoutingsRule.Entity();
            routing.AlternateRoutingDesignator = alternateRoutingDesignator;
            routing.AssemblyItemId = materialId;
            dbo.Insert(dbr.Cls.TaOperationalRoutings,routing).Execute();

            //查找工序工序明细
            List<XmlDictionary<string, object>> opereationSequence = dbo.Select(dbr.Cls.TaOperationSequences).Where(dbr.Cls.TaOperationSequences.RoutingSequenceId == alternatePrimaryRouting.Iid).ToDictList();
            // Each step of the primary routing is copied under the new routing with its number,
            // description and department.
            opereationSequence.All(o => {
                TaOperationSequencesRule.Entity os = new TaOperationSequencesRule.Entity();
                os.RoutingSequenceId = routing.Iid;
                os.OperationSeqNum = ValueProc.AsLong(o["OperationSeqNum"]);
                os.OperationDescription = ValueProc.AsString(o["OperationDescription"]);
                os.DepartmentId = ValueProc.AsLong(o["DepartmentId"]);
                os.LastUpdatedBy = ValueProc.AsLong(MySession.Get(MySessionKey.UserCode));
                os.LastUpdateDate = DateTime.Now;
                os.CreatedBy = ValueProc.AsLong(MySession.Get(MySessionKey.UserCode));
                os.CreationDate = DateTime.Now;
                dbo.Insert(dbr.Cls.TaOperationSequences, os).Execute();
                return true;
            });

                // Selects component rows with an OperationSeqNum in the primary structure of this
                // item; the same clause drives both the count and the copy below.
                WhereClip where = new WhereClip();
                where = where & dbr.Cls.TaComponentsB.OperationSeqNum != null;
                where = where & dbr.Cls.TaStructuresB.AssemblyItemId == materialId;
                where = where & dbr.Cls.TaStructuresB.AlternateBomDesignator.IsNull("主要") == "主要";

                int count =ValueProc.AsInt(
                dbo.Select(dbr.Cls.TaComponentsB,o=>o.Count())
                .LeftJoin(dbr.Cls.TaStructuresB, (a, b) => a.BillSequenceId == b.BillSequenceId)
                .LeftJoin(dbr.Cls.TaSystemItemsB, (a, b) => a.ComponentItemId == b.Iid)
                .Where(where)
                .ToScalar());
                if (count > 0)
                {
                    // The target structure is matched by an exact designator equal to the routing
                    // name, which links the copied BOM to the new routing by name.
                    TaStructuresBRule.Entity structure = dbo.Select(dbr.Cls.TaStructuresB).Where(dbr.Cls.TaStructuresB.AssemblyItemId == materialId & dbr.Cls.TaStructuresB.AlternateBomDesignator == alternateRoutingDesignator).ToEntity<TaStructuresBRule.Entity>();
                    if (null == structure)
                    {
                        structure = new TaStructuresBRule.Entity();
                        structure.AssemblyItemId = materialId;
                        object billSequenceId = dbo.Select(dbr.Cls.TaStructuresB, o => o.BillSequenceId.Max()).ToScalar();
                        // Table-wide maximum plus one again; OrganizationId is not set on this
                        // structure, unlike in addMaterialRelation.
                        structure.BillSequenceId = ValueProc.AsLong(billSequenceId) + 1;
                        structure.CreatedBy = ValueProc.AsLong(MySession.Get(MySessionKey.UserCode));
                        structure.CreationDatetime = DateTime.Now;
                        structure.AlternateBomDesignator = alternateRoutingDesignator;
                        dbo.Insert(dbr.Cls.TaStructuresB, structure).Execute();
                    }
                    List<XmlDictionary<string, object>> details = dbo.Select(dbr.Cls.TaComponentsB)
                        .LeftJoin(dbr.Cls.TaStructuresB, (a, b) => a.BillSequenceId == b.BillSequenceId)
                        .LeftJoin(dbr.Cls.TaSystemItemsB, (a, b) => a.ComponentItemId == b.Iid, o => new ColumnClip[] { o.Description, o.Segment1 })
                        .Where(where)
                        .SkipPower().ToDictList();
                    // Unlike copyItemPrimartStructure, each copied component keeps its
                    // OperationSeqNum, so it stays attached to the same step number in the new
                    // routing.
                    details.All(o =>
                    {
                        TaComponentsBRule.Entity al = new TaComponentsBRule.Entity();
                        al.ComponentItemId = ValueProc.AsLong(o["ComponentItemId"]);
                        al.BillSequenceId = structure.BillSequenceId;
                        al.ComponentQuantity = ValueProc.AsLong(o["ComponentQuantity"]);
                        al.Attribute1 = o["Attribute1"].ToString();
                        al.Attribute2 = o["Attribute2"].ToString();
                        al.Attribute3 = o["Attribute3"].ToString(); ;
                        al.LastUpdatetimedBy = ValueProc.AsLong(MySession.Get(MySessionKey.UserCode));
                        al.LastUpdatetimeDatetime = DateTime.Now;
                        al.OperationSeqNum = ValueProc.AsLong(o["OperationSeqNum"]); ;
                        dbo.Insert(dbr.Cls.TaComponentsB, al).Execute();
                        return true;
                    });

                }
            
            return "";
        }
        //添加工艺步骤
        public static long addMaterialStepRelation(long materialId,string routingDesignator, TaComponentsBRule.Entity component)
        {
            // Works like addMaterialRelation, but the existing row is matched by child item within
            // the structure instead of by row Iid, and an update also copies OperationSeqNum. A
            // missing structure is created with "主要" stored as null.
            long id = 0;
            //先查生产bom
            WhereClip where = new WhereClip();
            where = where & dbr.Cls.TaStructuresB.AssemblyItemId == materialId;
            where = where & dbr.Cls.TaStructuresB.AlternateBomDesignator.IsNull("主要") == routingDesignator;
            TaStructuresBRule.Entity structure = dbo.Select(dbr.Cls.TaStructuresB).Where(where).ToEntity<TaStructuresBRule.Entity>();
            if (null == structure)
            {
                structure = new TaStructuresBRule.Entity();
                structure.AssemblyItemId = materialId;
                object billSequenceId = dbo.Select(dbr.Cls.TaStructuresB, o => o.BillSequenceId.Max()).ToScalar();
                structure.BillSequenceId = ValueProc.AsLong(billSequenceId) + 1;
                if ("主要".Equals(routingDesignator))
                {
                    structure.AlternateBomDesignator = null;
                }
                else 
                {
                    structure.AlternateBomDesignator = routingDesignator;
                }
                
                structure.OrganizationId = ValueProc.AsLong(component.Attribute4);
                structure.CreatedBy = ValueProc.AsLong(MySession.Get(MySessionKey.UserCode));
                structure.CreationDatetime = DateTime.Now;

                dbo.Insert(dbr.Cls.TaStructuresB, structure).Execute();
            }
            //同样的子件只能有一个，有就修改它的数量
            TaComponentsBRule.Entity exsitRelation = dbo.Select(dbr.Cls.TaComponentsB)
                .Where(dbr.Cls.TaComponentsB.ComponentItemId == component.ComponentItemId & dbr.Cls.TaComponentsB.BillSequenceId == structure.BillSequenceId)
                .ToEntity<TaComponentsBRule.Entity>();

            // Because the match is on ComponentItemId and BillSequenceId, adding an item already
            // in the structure overwrites its quantity, attributes and step instead of adding a
            // second row.
            if (null == exsitRelation)
            {
                component.BillSequenceId = structure.BillSequenceId;
                component.CreatedBy = ValueProc.AsLong(MySession.Get(MySessionKey.UserCode));
                component.CreationDatetime = DateTime.Now;


                object seqNum = dbo.Select(dbr.Cls.TaComponentsB, o => o.OperationSeqNum.Max()).Where(dbr.Cls.TaComponentsB.BillSequenceId == structure.BillSequenceId).ToScalar();

                dbo.Insert(dbr.Cls.TaComponentsB, component).Execute();
                id = component.Iid;
            }
            else
            {
                exsitRelation.ComponentItemId = component.ComponentItemId;
                exsitRelation.BillSequenceId = structure.BillSequenceId;
                exsitRelation.ComponentQuantity = component.ComponentQuantity;

                exsitRelation.Attribute1 = component.Attribute1;
                exsitRelation.Attribute2 = component.Attribute2;
                exsitRelation.Attribute3 = component.Attribute3;

                exsitRelation.LastUpdatetimedBy = ValueProc.AsLong(MySession.Get(MySessionKey.UserCode));
                exsitRelation.LastUpdatetimeDatetime = DateTime.Now;

                exsitRelation.OperationSeqNum = component.OperationSeqNum;

                dbo.Update(dbr.Cls.TaComponentsB, exsitRelation).Execute();
                id = exsitRelation.Iid;
            }
            return id;
        }

        /// <summary>
        /// Lists items whose Segment1 starts with clsName after its trailing zeros are stripped:
        /// "1020000" becomes "102" and matches "102%". The key filter is applied even for an empty
        /// keyvalue, and "%%" then matches every non-null value in that column.
        /// </summary>
        public static string findMaterialByType(string clsName, string keyname, string keyvalue, int page = 1, int rows = 20)
        {
            WhereClip where = new WhereClip();
            clsName = clsName.TrimEnd('0');
            where = where & dbr.Cls.TaSystemItemsB.Segment1.Like(clsName + "%");
            if ("Description".Equals(keyname))
            {
                where = where & dbr.Cls.TaSystemItemsB.Description.Like("%" + keyvalue + "%");
            }
            else if ("Attribute1".Equals(keyname))
            {
                where = where & dbr.Cls.TaSystemItemsB.Attribute1.Like("%" + keyvalue + "%");
            }
            else if ("Segment1".Equals(keyname)) {
                where = where & dbr.Cls.TaSystemItemsB.Segment1.Like("%" + keyvalue + "%");
            }
            // No OrderBy is given, so which rows land on each page follows the database's default
            // order.
            List<XmlDictionary<string, object>> itemList = dbo.Select(dbr.Cls.TaSystemItemsB).Where(where)
                .Skip((page - 1) * rows).Take(rows).SkipPower().ToDictList();

            if (itemList == null || itemList.Count == 0)
            {
                return "[]";
            }
            JArray itemArray = JArray.FromObject(itemList);

            // The count reuses the same where clause, so total covers every item of the class
            // prefix that passes the key filter.
            object total =
                dbo.Select(dbr.Cls.TaSystemItemsB, o => new ColumnClip[] { o.Count() })
                .Where(where)
                .ToScalar();

            JObject data = new JObject();
            data.Add(new JProperty("total", ValueProc.AsInt(total)));
            data.Add(new JProperty("rows", itemArray));
            return data.ToJson();
        }

        /// <summary>
        /// Shortcut for business units whose IsProceeding is 1.
        /// </summary>
        public static string getBusinessUnit() {
            return getBusinessUnitByProceeding(1);
        }

        /// <summary>
        /// Returns BUFullName, BUName and Iid of units whose IsProceeding equals type and whose
        /// IsDisable is 0, as a JSON array; no matches give "[]".
        /// </summary>
        public static string getBusinessUnitByProceeding(int type)
        {
            List<XmlDictionary<string, object>> data =
                dbo.Select(dbr.Sys.TsBusinessUnit, o => new ColumnClip[] { o.BUFullName, o.BUName, o.Iid }).Where(dbr.Sys.TsBusinessUnit.IsProceeding == type
                    & dbr.Sys.TsBusinessUnit.IsDisable == 0)
                .ToDictList();
            JArray jarr_data = JArray.FromObject(data);
            return jarr_data.ToString();

        }
    }
}
