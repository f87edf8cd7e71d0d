/*
 * Reads and writes template data kept in three tables: TaObject rows hold per-business content,
 * TaClass rows define classes, and TaView rows hold a class's view content, with IsDefault marking
 * the default one. Every method is static and shares no state beyond the database. Upserts look up
 * the first row matching a key, then either change its content or insert a new row. Lookups mostly
 * turn the result into a JSON string through JArray or JObject and JsonHelper.ToJson. The template
 * lookup falls back to a by-class-name query when the business query finds nothing, and the two
 * paged lists return either a bare "[]" or an object with total and rows.
 */
using MyCmn;
using MyOql;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using MyEnt;
using MyEnt.ClsGroup;
using MyEnt.UomGroup;

namespace PortalBiz
{
    /// <summary>
    /// Has no fields or instance members, so calls never depend on one another's order.
    /// </summary>
    public class TemplateBiz
    {
        /// <summary>
        /// 通过业务ID功和能类型查询模块数据
        /// </summary>
        /// <param name="className">系统默认类名</param>
        /// <param name="businessID">业务功能ID..查不到模块会调用父类的模板</param>
        /// <param name="businesType">业务功能类型</param>
        /// <param name="isDefault">1系统自带的模块2自定义模块3普通模块(支持多个)</param>
        /// <returns></returns>
        public static string findTemplateByBusinessIDAndType(string className, int businessID, string businesType, int isDefault = 1)
        {
            // The filter is built up step by step, so each optional argument only narrows the
            // query when it is given.
            WhereClip wc = new WhereClip();

            // A businessID of 0 leaves out the ID condition, which matches objects of every
            // business ID.
            if (0 != businessID)
            {
                wc &= dbr.Cls.TaObject.BusinessID == businessID;
            }
            // This condition is on a left-joined TaView column, so under SQL semantics rows with
            // no matching view are dropped, not kept with nulls.
            wc &= dbr.Cls.TaView.IsDefault == isDefault;
            // Null or empty type skips the type filter; with businessID 0 and type "", only the
            // IsDefault condition remains.
            if (null != businesType && !"".Equals(businesType))
            {
                wc &= dbr.Cls.TaObject.BusinessType == businesType;
            }
            // TaView is joined through TaClass.Iid, and its Content is aliased "Template" so it
            // does not clash with TaObject's Content column in the same dictionary.
            List<XmlDictionary<string, Object>> findEntity = dbo.SkipPower(dbo.Select<TaObjectRule>(dbr.Cls.TaObject, o => new ColumnClip[] { o.Content, o.BusinessType })
                  .LeftJoin(dbr.Cls.TaClass, (a, b) => a.Clsid == b.Iid, o => new ColumnClip[] { o.Iid, o.ClassName, o.Constructor })
                  .LeftJoin(dbr.Cls.TaView, (a, b) => dbr.Cls.TaClass.Iid == b.Clsid, o => new ColumnClip[] { o.Content.As("Template") })
                  .Where(wc)
                  ).ToDictList();
            // No business rows means the class-level query runs instead; its rows expose the same
            // Content and Template keys but no BusinessType.
            if (0 == ValueProc.AsInt(findEntity.Count()))
            {
                findEntity = findTAClassByTClassName(className);
            }
            JArray jo = JArray.FromObject(findEntity);
            return JsonHelper.ToJson(jo);
        }

        /// <summary>
        /// 查找默认模板
        /// </summary>
        /// <param name="clsId"></param>
        /// <returns></returns>
        public static string findDefaultTemplateByClassId(long clsId)
        {
            string templeStr = "";
            // Take(1) keeps one default view even if several rows have IsDefault 1; the whole
            // entity is serialized, and the result stays "" when there is none.
            TaViewRule.Entity view = dbo.SkipPower(dbo.Select<TaViewRule>(dbr.Cls.TaView).Where(dbr.Cls.TaView.Clsid == clsId & dbr.Cls.TaView.IsDefault == 1).Take(1)).ToEntity<TaViewRule.Entity>();
            if (null != view)
            {
                JObject jo = JObject.FromObject(view);
                templeStr = JsonHelper.ToJson(jo);
            }
            return templeStr;
        }

        /// <summary>
        /// 按类来查询业务模块
        /// 如果查不到模块会调用父类的模块
        /// </summary>
        /// <param name="className"></param>
        /// <returns></returns>
        private static List<XmlDictionary<string, Object>> findTAClassByTClassName(string className)
        {
            // Constructor is selected twice, once under its own name and once as "Content", so
            // this fallback row has the key that findTemplateByBusinessIDAndType's callers read.
            return dbo.SkipPower(dbo.Select<TaClassRule>(dbr.Cls.TaClass, o => new ColumnClip[] { o.Iid, o.ClassName, o.Constructor, o.Constructor.As("Content") })
               .LeftJoin(dbr.Cls.TaView, (a, b) => a.Iid == b.Clsid, o => new ColumnClip[] { o.Content.As("Template") })
               .Where(dbr.Cls.TaClass.ClassName == className)).Take(1).ToDictList();
        }


        /// <summary>
        /// 保存TaObject表数据
        /// </summary>
        /// <param name="clsID"></param>
        /// <param name="objectName"></param>
        /// <param name="businessType"></param>
        /// <param name="businessId"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        public static int updateTaObject(int clsID, string objectName, string businessType, long businessId, string content)
        {
            // The row key is (BusinessType, BusinessID), and only the first match is used if
            // several exist.
            TaObjectRule.Entity entity = dbo.SkipPower(dbo.Select<TaObjectRule>(dbr.Cls.TaObject, o => new ColumnClip[] { })
                .Where(dbr.Cls.TaObject.BusinessType == businessType & dbr.Cls.TaObject.BusinessID == businessId)).Take(1).ToEntity<TaObjectRule.Entity>();
            // An existing row gets only its Content replaced; clsID and objectName are used only
            // on insert.
            if (null != entity)
            {
                entity.Content = content;
                // Returns whatever Execute reports, on both the update and the insert path.
                return dbo.Update<TaObjectRule>(dbr.Cls.TaObject, entity).Execute();
            }
            else
            {
                entity = new TaObjectRule.Entity();
                entity.Clsid = clsID;
                entity.ObjectName = objectName;
                entity.BusinessID = businessId;
                entity.BusinessType = businessType;
                entity.Content = content;
                return dbo.Insert<TaObjectRule>(dbr.Cls.TaObject, entity).Execute();
            }
        }

        /// <summary>
        /// 根据产品的id和业务类型来删除产品模块的详情
        /// </summary>
        /// <param name="businessId"></param>
        /// <param name="businessType"></param>
        /// <returns></returns>
        public static int deleteTaObject(int businessId, String businessType)
        {
            // Removes the record's objects and returns how many rows went.
            return dbo.Delete<TaObjectRule>(dbr.Cls.TaObject, o => o.BusinessID == businessId & o.BusinessType == businessType).Execute();
        }

        /// <summary>
        /// 查找唯一业务的模板表内容
        /// 模板类名通常是固定的
        /// </summary>
        /// <param name="businessId"></param>
        /// <param name="businessType"></param>
        /// <returns></returns>
        public static String findObjectContent(long businessId, String businessType)
        {


            // Returns the first matching object's Content, or "" when no row matches.
            TaObjectRule.Entity entity = dbo.SkipPower(dbo.Select<TaObjectRule>(dbr.Cls.TaObject, o => new ColumnClip[] { })
                .Where(dbr.Cls.TaObject.BusinessType == businessType & dbr.Cls.TaObject.BusinessID == businessId)
                ).Take(1).ToEntity<TaObjectRule.Entity>();
            if (null != entity)
            {
                return entity.Content;
            }
            return "";
        }

        /// <summary>
        /// 修改ta对象表的记录
        /// </summary>
        /// <param name="businessType"></param>
        /// <param name="businessId"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        public static String updateObjectContent(long businessId, String businessType, String content)
        {

            // Same lookup key as updateTaObject, but the result differs: "" after an update, the
            // entity's Iid as a string after an insert.
            TaObjectRule.Entity entity = dbo.SkipPower(dbo.Select<TaObjectRule>(dbr.Cls.TaObject, o => new ColumnClip[] { })
                .Where(dbr.Cls.TaObject.BusinessType == businessType & dbr.Cls.TaObject.BusinessID == businessId)
                ).Take(1).ToEntity<TaObjectRule.Entity>();
            if (null != entity)
            {
                entity.Content = content;
                dbo.Update<TaObjectRule>(dbr.Cls.TaObject, entity).Execute();
                return "";
            }
            else
            {

                // No class ID is passed in, so Clsid and ObjectName come from the TaClass row
                // whose ClassName equals businessType.
                entity = new TaObjectRule.Entity();
                entity.Content = content;
                entity.BusinessID = businessId;
                entity.BusinessType = businessType;

                TaClassRule.Entity classify = dbo.SkipPower(dbo.Select<TaClassRule>(dbr.Cls.TaClass, o => new ColumnClip[] { })
                    .Where(dbr.Cls.TaClass.ClassName == businessType)).Take(1).ToEntity<TaClassRule.Entity>();
                // When no class matches, a new class entity is built only to supply values here;
                // it is never inserted, so Clsid takes that fresh entity's Iid and ObjectName
                // becomes businessType.
                if (null == classify)
                {
                    classify = new TaClassRule.Entity();
                    classify.ClassName = businessType;
                }

                entity.Clsid = classify.Iid;
                entity.ObjectName = classify.ClassName;
                dbo.Insert<TaObjectRule>(dbr.Cls.TaObject, entity).Execute();
                // Read after Insert has run on the entity.
                return ValueProc.AsString(entity.Iid);
            }

        }

        /// <summary>
        /// 查找唯一业务的模板表的内容
        /// 假设ta_objct的name是唯一的
        /// 也就是在设计时ObjectName是唯一的
        /// </summary>
        /// <param name="className"></param>
        /// <returns></returns>
        public static String findUniqueObjectContent(String className)
        {
            // Matches on ObjectName, and this query is not wrapped in dbo.SkipPower, unlike most
            // lookups here; the first match wins.
            TaObjectRule.Entity entity = dbo.Select<TaObjectRule>(dbr.Cls.TaObject)
                .Where(dbr.Cls.TaObject.ObjectName == className).Take(1)
                .ToEntity<TaObjectRule.Entity>();

            if (null != entity)
            {
                return entity.Content;
            }
            return "";
        }

        /// <summary>
        /// 根据类型获取对应的数据
        /// </summary>
        /// <param name="classType">类型</param>
        /// <returns></returns>
        public static List<TaClassRule.Entity> findClasByType(string classType)
        {
            // Only classes with EnableFlag "Y" are returned; an unmatched type yields an empty
            // list.
            return dbo.SkipPower(dbo.Select<TaClassRule>(dbr.Cls.TaClass)
                .Where(dbr.Cls.TaClass.ClassType == classType & dbr.Cls.TaClass.EnableFlag == "Y")).ToEntityList<TaClassRule.Entity>();
        }

        /// <summary>
        /// 保存ta_Class表数据
        /// </summary>
        /// <param name="classEntity"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        public static long saveTaClass(TaClassRule.Entity classEntity, string content)
        {
            // The class is found by the caller's Iid; an update copies only Description,
            // Constructor and ClassName onto the stored row.
            TaClassRule.Entity taClassEntity = dbr.Cls.TaClass.FindByIid(classEntity.Iid);
            if (taClassEntity != null)
            {
                taClassEntity.Description = classEntity.Description;
                taClassEntity.Constructor = classEntity.Constructor;
                taClassEntity.ClassName = classEntity.ClassName;
                dbo.Update<TaClassRule>(dbr.Cls.TaClass, taClassEntity).Execute();
            }
            else
            {
                // New classes are enabled and typed "MaterialCategory", so
                // findClasByType("MaterialCategory") lists them.
                classEntity.EnableFlag = "Y";
                classEntity.ClassType = "MaterialCategory";
                dbo.Insert<TaClassRule>(dbr.Cls.TaClass, classEntity).Execute();
            }
            // The default view is looked up by classEntity.Iid on both paths, the same value the
            // method returns.
            TaViewRule.Entity taView = dbo.Select<TaViewRule>(dbr.Cls.TaView).Where(dbr.Cls.TaView.Clsid == classEntity.Iid & dbr.Cls.TaView.IsDefault == 1).Take(1).ToEntity<TaViewRule.Entity>();
            if (null == taView)
            {
                // A missing default view is created with IsDefault 1 and named after the class,
                // which makes it visible to findDefaultTemplateByClassId.
                taView = new TaViewRule.Entity();
                taView.Content = content;
                taView.Clsid = classEntity.Iid;
                taView.IsDefault = 1;
                taView.ViewName = classEntity.ClassName;
                dbo.Insert<TaViewRule>(dbr.Cls.TaView, taView).Execute();
            }
            else
            {
                // An existing view keeps its name and flag; only Content changes.
                taView.Content = content;
                dbo.Update<TaViewRule>(dbr.Cls.TaView, taView).Execute();
            }
            return classEntity.Iid;
        }

        /// <summary>
        /// 分页显示ta_object
        /// </summary>
        /// <param name="page"></param>
        /// <param name="rows"></param>
        /// <returns></returns>
        public static string findTaObjectLst(string objectName, int page = 1, int rows = 20)
        {
            // Filters on BusinessType equal to objectName, despite the parameter's name.
            WhereClip wc = new WhereClip();
            wc &= dbr.Cls.TaObject.BusinessType == objectName;
            // Skip is (page - 1) * rows: page 1 with 20 rows skips 0, and page 3 skips 40 and
            // takes rows 41 to 60 in Iid order.
            List<XmlDictionary<string, Object>> list = dbo.SkipPower(dbo.Select<TaObjectRule>(dbr.Cls.TaObject, o => new ColumnClip[] { }).Where(wc)
                .OrderBy(o => o.Iid.Asc)
                .Skip((page - 1) * rows).Take(rows)
                ).ToDictList();
            // An empty page returns a bare "[]" string, not an object with total and rows, so
            // callers must handle both shapes.
            if (null == list || 0 == list.Count)
            {
                return "[]";
            }
            JArray json = JArray.FromObject(list);

            // The count reuses the same filter without paging, so total covers every page.
            Object total = dbo.Select<TaObjectRule>(dbr.Cls.TaObject, o => new ColumnClip[] { o.Count() }).Where(wc).ToScalar();

            JObject results = new JObject();
            results.Add(new JProperty("total", ValueProc.AsInt(total)));
            results.Add(new JProperty("rows", json));
            return JsonHelper.ToJson(results);
        }

        /// <summary>
        /// 查找计量类型
        /// </summary>
        /// <returns></returns>
        public static string findUomClass()
        {
            // Every row of the unit-class view is returned, with no filter.
            List<XmlDictionary<string, Object>> list = dbo.Select<UomClassesVlRule>(dbr.Uom.UomClassesVl, o => new ColumnClip[] { })
                .ToDictList();
            // Only a null list gives the literal "[]"; an empty list is serialized as an empty
            // array instead.
            if (null == list) return "[]";
            JArray json = JArray.FromObject(list);
            return JsonHelper.ToJson(json);
        }


        /// <summary>
        /// 根据计量名称键值获取单位
        /// </summary>
        /// <param name="uomClass">计量名称</param>
        /// <returns></returns>
        public static string findUomUnit(string uomClass)
        {
            // Only units whose UomClass equals the argument are returned.
            List<XmlDictionary<string, Object>> list = dbo.Select<UomUnitsOfMeasureVlRule>(dbr.Uom.UomUnitsOfMeasureVl, o => new ColumnClip[] { })
                .Where(dbr.Uom.UomUnitsOfMeasureVl.UomClass == uomClass)
                .ToDictList();
            if (null == list) return "[]";
            JArray json = JArray.FromObject(list);
            return JsonHelper.ToJson(json);
        }

        /// <summary>
        /// 查找相关器件
        /// </summary>
        /// <param name="materiaId">物料Id</param>
        /// <returns></returns>
        public static string findRelatedMaterials(long materiaId, int page = 1, int rows = 20)
        {
            // The filter is on the alias "Comp", the parent object of the listed rows, not on the
            // listed rows themselves.
            WhereClip w = new WhereClip();
            w &= dbr.Cls.TaObject.Pid.FromTable("Comp") == materiaId;

            // These are inner joins: for materiaId 7, Comp rows with Pid 7 are found, then their
            // child objects, then TaComponentsB rows whose Iid equals each child's BusinessID,
            // then the Comp1 objects named by ComponentItemId; a row missing any link is dropped.
            List<XmlDictionary<string, Object>> list = dbo.SkipPower(dbo.Select<TaObjectRule>(dbr.Cls.TaObject, o => new ColumnClip[] { })
                .Join(dbo.As<TaObjectRule>(dbr.Cls.TaObject, "Comp"), (a, b) => a.Pid == dbr.Cls.TaObject.Iid.FromTable("Comp"), o => new ColumnClip[] { })
                .Join(dbr.Cls.TaComponentsB, (a, b) => a.BusinessID == b.Iid, o => new ColumnClip[] { })
                .Join(dbo.As<TaObjectRule>(dbr.Cls.TaObject, "Comp1"), (a, b) => dbr.Cls.TaComponentsB.ComponentItemId == dbr.Cls.TaObject.Iid.FromTable("Comp1"))
                .Where(w)
                .OrderBy(o => o.Iid.Asc)
                .Skip((page - 1) * rows).Take(rows)
                ).ToDictList();

            // As in findTaObjectLst, an empty page returns a bare "[]".
            if (null == list || 0 == list.Count)
            {
                return "[]";
            }

            JArray json = JArray.FromObject(list);


            // The count repeats the same joins and filter without paging; if the list query's
            // joins change and this one does not, total stops matching the rows.
            Object total = dbo.Select<TaObjectRule>(dbr.Cls.TaObject, o => new ColumnClip[] { o.Count() })
                .Join(dbo.As<TaObjectRule>(dbr.Cls.TaObject, "Comp"), (a, b) => a.Pid == dbr.Cls.TaObject.Iid.FromTable("Comp"), o => new ColumnClip[] { })
                .Join(dbr.Cls.TaComponentsB, (a, b) => a.BusinessID == b.Iid, o => new ColumnClip[] { })
                .Join(dbo.As<TaObjectRule>(dbr.Cls.TaObject, "Comp1"), (a, b) => dbr.Cls.TaComponentsB.ComponentItemId == dbr.Cls.TaObject.Iid.FromTable("Comp1"), o => new ColumnClip[] { })
                .Where(w).ToScalar();

            // The result has the shape {"total": n, "rows": [...]}.
            JObject results = new JObject();
            results.Add(new JProperty("total", ValueProc.AsInt(total)));
            results.Add(new JProperty("rows", json));
            return JsonHelper.ToJson(results);
        }


    }
}
