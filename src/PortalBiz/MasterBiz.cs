/*
 * Stores and reads objects described by class definitions, renders a class's view markup, finds
 * the owning company of a business unit, and builds paged JSON listings for projects, routings,
 * operation sequences, fixed assets and resources. The class and object methods come in overload
 * chains: the id-based overloads look up the class row and hand its ClassName to the name-based
 * overload, which does the work. A class whose Constructor is not "[]" keeps each object as one
 * JSON object merged onto that Constructor template. A class whose Constructor is "[]" is a list:
 * its items are separate object rows whose Pid points at the parent, each saved as the class named
 * by RefType. Most listing methods run the same filter twice, once for a page of rows and once for
 * a count, and return {"total", "rows"}.
 */
using MyCmn;
using MyEnt;
using MyEnt.AmeGroup;
using MyEnt.BomGroup;
using MyEnt.ClsGroup;
using MyEnt.PdmGroup;
using MyEnt.SpcGroup;
using MyEnt.SysGroup;
using MyOql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PortalBiz
{
    //主数据业务逻辑
    public class MasterBiz
    {
        //得到分类信息
        public static JsonMsg GetClsClass(string classname)
        {
            // A missing class is reported through msg "no found" with data left unset; otherwise
            // data holds the class entity.
            JsonMsg jm = new JsonMsg();

            // The null check below treats a class name with no matching row as not found.
            TaClassRule.Entity cls = dbr.Cls.TaClass.SelectWhere(o => o.ClassName == classname).ToEntity(o => o._);
            if (cls == null)
            {
                jm.msg = "no found";
                return jm;
            }

            jm.data = cls;

            return jm;
        }

        //得到分类信息
        public static JsonMsg GetClsClass(long clsid)
        {
            JsonMsg jm = new JsonMsg();

            // Same as the name overload, but looks the class up by its key.
            TaClassRule.Entity cls = dbr.Cls.TaClass.FindByIid(clsid);
            if (cls == null)
            {
                jm.msg = "no found";
                return jm;
            }

            jm.data = cls;

            return jm;
        }

        //保存对象信息
        public static JsonMsg SaveClsObject(long clsid, long objid = 0, string content = "{}")
        {
            JsonMsg jm = new JsonMsg();

            // The id is resolved to a class name so the name overload does the saving; an unknown
            // id stops here with "no found", while the name overload reports "no class
            // defination".
            TaClassRule.Entity cls = dbr.Cls.TaClass.FindByIid(clsid);
            if (cls == null)
            {
                jm.msg = "no found";
                return jm;
            }

            return SaveClsObject(cls.ClassName, objid, content);
        }

        //保存对象信息
        public static JsonMsg SaveClsObject(string classname, long objid = 0, string content = "{}")
        {
            JsonMsg jm = new JsonMsg();
            // data starts as "{}" so the early return for a missing class still carries a JSON
            // value.
            jm.data = "{}";

            TaClassRule.Entity cls = dbr.Cls.TaClass.SelectWhere(o => o.ClassName == classname).ToEntity();
            if (cls == null)
            {
                jm.msg = "no class defination";
                return jm;
            }

            // A new object gets a fresh GUID name unless the class sets RefName, in which case
            // every object of that class gets that same name.
            string objname = Guid.NewGuid().ToString();
            if (cls.RefName != null)
            {
                objname = cls.RefName;
            }

            // For a list class the parent row's own Content stays "[]"; the items live in child
            // rows.
            string objcontent = "[]";
            if (cls.Constructor != "[]")
            {
                //复杂结构

                //合成
                JObject objc = (JObject)JsonConvert.DeserializeObject(cls.Constructor);
                // Merge rule: only properties already in the Constructor template take values from
                // content; extra properties in content are dropped and absent ones keep the
                // template default. Example: template {"a":1,"b":2} with content {"b":5,"c":9}
                // gives {"a":1,"b":5}. Both JSON texts must be objects, or the cast throws.
                JObject objp = (JObject)JsonConvert.DeserializeObject(content);
                foreach (JProperty p1 in objc.Properties()) //或使用循环"p1 in objc"
                {
                    foreach (JProperty p2 in objp.Properties())
                    {
                        if (p1.Name == p2.Name)
                            p1.Value = p2.Value;
                    }
                }

                objcontent = JsonHelper.ToJson(objc);
            }

            // When no row has objid a new object is inserted; an existing row only has its Content
            // replaced, keeping its name and class.
            TaObjectRule.Entity obj = dbr.Cls.TaObject.FindByIid(objid);
            if (obj != null)
            {
                obj.Content = objcontent;

                dbo.Update(dbr.Cls.TaObject, obj).Execute();
            }
            else
            {
                var row = new TaObjectRule.Entity
                {
                    Iid = 0,
                    Clsid = cls.Iid,
                    ObjectName = objname,
                    Content = objcontent
                };

                dbo.Insert(dbr.Cls.TaObject, row).Execute();
                // The re-read relies on the insert writing the generated key back into row.Iid.
                obj = dbr.Cls.TaObject.FindByIid(row.Iid);
            }

            // Existing children are deleted before the new items are added, so each save replaces
            // the whole list rather than appending to it.
            if (cls.Constructor == "[]")
            {
                //简单结构

                //先清除旧的
                dbo.Delete(dbr.Cls.TaObject, dbr.Cls.TaObject.Pid == obj.Iid).Execute();

                // The default content "{}" stands for an empty list.
                JArray arr = (JArray)JsonConvert.DeserializeObject(content == "{}" ? "[]" : content);
                // Each array element is saved as a new object of the RefType class (objid 0) and
                // then linked to the parent by setting its Pid. All is used only to loop;
                // returning true makes it visit every element. jm is replaced by each child's
                // result, so the returned msg is that of the last child.
                arr.All(o =>
                {
                    string json = JsonHelper.ToJson(o);
                    jm = SaveClsObject(cls.RefType, 0, json);
                    // Success is judged by an empty msg; a child saved with a message is not
                    // linked to the parent.
                    if (jm.msg == "")
                    {
                        // The child's new Iid, taken from the data of the recursive call.
                        int iid = ValueProc.AsInt(jm.data);
                        dbo.Update(dbr.Cls.TaObject, o1 => o1.Pid == obj.Iid, o1 => o1.Iid == iid).Execute();
                    }

                    return true;
                });
            }

            // Both the object and the list branches return the parent's Iid.
            jm.data = obj.Iid;

            return jm;
        }

        //根据对象标识得到对象信息：类
        public static JsonMsg GetClsObject(long id, string ty)
        {
            JsonMsg jm = new JsonMsg();

            // Finds the object by its business link (BusinessID and BusinessType), then goes
            // through the class-id overload to the name overload.
            TaObjectRule.Entity obj = dbo.SelectWhere<TaObjectRule>(dbr.Cls.TaObject, o => o.BusinessID == id & o.BusinessType == ty).ToEntity(o => o._);
            if (obj == null)
            {
                jm.msg = "no found";
                return jm;
            }

            return GetClsObject(obj.Clsid, obj.Iid);
        }

        //根据对象标识得到对象值
        public static JsonMsg GetClsObject(long clsid, long objid = 0)
        {
            JsonMsg jm = new JsonMsg();

            TaClassRule.Entity cls = dbr.Cls.TaClass.FindByIid(clsid);
            if (cls == null)
            {
                jm.msg = "no found";
                return jm;
            }

            return GetClsObject(cls.ClassName, objid);
        }

        //根据对象标识得到对象值
        public static JsonMsg GetClsObject(string classname, long objid = 0)
        {
            JsonMsg jm = new JsonMsg();

            WhereClip CW = new WhereClip();

            CW &= dbr.Cls.TaClass.ClassName == classname;

            if (objid == 0)
            {
                // With objid 0 the class template is returned instead of stored data: an object
                // class gives its Constructor text, a list class gives an array of the Constructor
                // of the RefType class. Example: a list class with RefType "Item" whose
                // Constructor is {"x":0} gives "[{\"x\":0}]". If no class matches, data stays
                // unset.
                var arr = dbo.SkipPower(dbo.Select<TaClassRule>(dbr.Cls.TaClass, o => new ColumnClip[] { o.Constructor, o.RefType} ).Where(CW)).ToDictList();
                if (arr.Count > 0)
                {
                    if (arr[0]["Constructor"].AsString() != "[]")
                        jm.data = arr[0]["Constructor"].AsString();
                    else
                    {
                        // Every row matching the RefType name adds one element, and each
                        // Constructor must parse as a JSON object.
                        var arr1 = dbo.SkipPower(dbo.Select<TaClassRule>(dbr.Cls.TaClass, o => new ColumnClip[] { o.Constructor }).Where(dbr.Cls.TaClass.ClassName == arr[0]["RefType"].AsString())).ToDictList();
                        var objs = JArray.FromObject(arr1);
                        JArray arrx = new JArray();
                        objs.All(o =>
                        {
                            JObject objc = (JObject)JsonConvert.DeserializeObject(o["Constructor"].AsString());
                            arrx.Add(objc);
                            return true;
                        });
                        jm.data = JsonHelper.ToJson(arrx);
                    }
                }
            }
            else
            {
                CW &= dbr.Cls.TaObject.Iid == objid;
                // The filter needs both the class name and the object id, so an objid that belongs
                // to another class finds nothing and data stays unset.
                var arr = dbo.SkipPower(dbo.Select<TaObjectRule>(dbr.Cls.TaObject, o => new ColumnClip[] { o.Iid, o.Content }).Join<TaClassRule>(dbr.Cls.TaClass, (a, b) => a.Clsid == b.Iid, o => new ColumnClip[] { o.ClassType, o.RefName, o.Constructor }).Where(CW)).ToDictList();
                if (arr.Count > 0)
                {
                    // For a list class the stored Content is ignored and the array is rebuilt from
                    // the Content of the child rows whose Pid is this object, in the order they were
                    // saved. If there are no children the result is "[]".
                    if (arr[0]["Constructor"].AsString() == "[]")
                    {
                        jm.data = "[]";

                        var arr1 = dbo.SkipPower(dbo.Select<TaObjectRule>(dbr.Cls.TaObject, o => new ColumnClip[] { o.Content }).Join<TaClassRule>(dbr.Cls.TaClass, (a, b) => a.Clsid == b.Iid, o => new ColumnClip[] { }).Where(dbr.Cls.TaObject.Pid == arr[0]["Iid"].AsLong()).OrderBy(dbr.Cls.TaObject.Iid.Asc)).ToDictList();
                        var objs = JArray.FromObject(arr1);
                        JArray arrx = new JArray();
                        objs.All(o =>
                        {
                            // Each child's Content must parse as a JSON object, or the cast
                            // throws.
                            JObject objc = (JObject)JsonConvert.DeserializeObject(o["Content"].AsString());
                            arrx.Add(objc);
                            return true;
                        });
                        jm.data = JsonHelper.ToJson(arrx);
                    }
                    else
                        jm.data = arr[0]["Content"].AsString();
                }
            }

            return jm;
        }

        //复杂结构才有界面定义
        //得到分类视图
        public static JsonMsg GetClsView(long clsid, string viewname = "", string formname = "")
        {
            JsonMsg jm = new JsonMsg();

            TaClassRule.Entity cls = dbr.Cls.TaClass.FindByIid(clsid);
            if (cls == null)
            {
                jm.msg = "no found";
                return jm;
            }

            // An empty apiname is passed, so callers by id get no %ClsAPI% substitution.
            return GetClsView(cls.ClassName, viewname, formname, "");
        }

        //复杂结构才有界面定义
        //得到分类视图
        public static JsonMsg GetClsView(string classname, string viewname = "", string formname = "", string apiname = "")
        {
            JsonMsg jm = new JsonMsg();

            WhereClip CW = new WhereClip();

            CW &= dbr.Cls.TaClass.ClassName == classname;

            // An empty viewname selects the view flagged IsDefault = 1; if several views match,
            // the first row returned is used.
            if (viewname == "")
                CW &= dbr.Cls.TaView.IsDefault == 1; //默认值
            else
                CW &= dbr.Cls.TaView.ViewName == viewname;

            var arr = dbo.SkipPower(dbo.Select<TaViewRule>(dbr.Cls.TaView, o => new ColumnClip[] { o.Content }).Join<TaClassRule>(dbr.Cls.TaClass, (a, b) => a.Clsid == b.Iid, o => new ColumnClip[] { }).Where(CW)).ToDictList();

            // data is "" when no view matches, so a form name still yields an empty form.
            jm.data = "";
            if (arr.Count > 0)
                jm.data = arr[0]["Content"].AsString();

            // Every %ClsAPI% placeholder in the markup is replaced with apiname before any form
            // wrapping.
            if (apiname != "")
            {
                string sd = jm.data.ToString();
                jm.data = sd.Replace("%ClsAPI%", apiname);
            }

            if (formname != "")
            {
                // formname is attribute-encoded and used as both id and name; the view markup
                // itself is inserted unchanged.
                string formattr = HttpUtility.HtmlAttributeEncode(formname);
                jm.data = "<form style='padding:5px;' id=\"" + formattr + "\" name=\"" + formattr + "\">" + ValueProc.AsString(jm.data) + "</form>";
            }

            return jm;
        }

        //得到所属组织
        public static long GetOUID(long DeptID)
        {
            // Climbs ParentID from DeptID until it reaches a unit flagged both IsCompany and
            // IsEndCompany. If a unit on the way is missing, the original DeptID is returned, not
            // the last unit reached. Example: unit 7 with parent 3, where 3 has both flags,
            // returns 3.
            long iid = DeptID;
            while (true)
            {
                TsBusinessUnitRule.Entity dept = dbr.Sys.TsBusinessUnit.FindByIid(iid);
                if (dept == null)
                    return DeptID;

                if (dept.IsCompany == 1 && dept.IsEndCompany == 1)
                {
                    break;
                }
                else
                    iid = dept.ParentID;
            }
            return iid;
        }

        public static JsonMsg findProjectBU(long projectId, int page = 1, int rows = 20)
        {
            // page is 1-based: page 2 with rows 20 skips the first 20 records. The count uses the
            // same CW without paging, so total covers all matches.
            WhereClip CW = new WhereClip();
            CW &= dbr.Sys.TsBusinessUnit.ProjGUID == projectId;

            JsonMsg json_msg = new JsonMsg();
            List<XmlDictionary<string, object>> rs = dbo.Select<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit, o => new ColumnClip[] { o.Iid, o.BUName, o.BUCode, o.HierarchyCode })
               .Where(CW).OrderBy(dbr.Sys.TsBusinessUnit.OrderHierarchyCode.Asc).Skip((page - 1) * rows).Take(rows).ToDictList();

            JArray result = JArray.FromObject(rs);

            int rsCount = ValueProc.AsInt(dbo.Select<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit, o => o.Count()).Where(CW).ToScalar());

            JObject obj = new JObject();
            obj.Add(new JProperty("total", rsCount));
            obj.Add(new JProperty("rows", result));

            json_msg.data = JsonHelper.ToJson(obj);
            return json_msg;
        }

        public static JsonMsg findProjectUser(long projectId, int page = 1, int rows = 20)
        {
            JsonMsg json_msg = new JsonMsg();
            WhereClip CW = new WhereClip();
            CW &= dbr.Sys.TsBusinessUnit.ProjGUID == projectId;
            // Disabled station-user links are excluded; rows are ordered by business-unit
            // hierarchy code, then by station hierarchy code.
            CW &= dbr.Sys.TsStationUser.IsDisabled != 1;

            List<XmlDictionary<string, object>> rs = dbo.Select<TsStationUserRule>(dbr.Sys.TsStationUser, o => new ColumnClip[] { o.Iid, o.IsDefault })
                 .Join<TsStationRule>(dbr.Sys.TsStation, (a, b) => a.StationID == b.Iid, o => new ColumnClip[] { o.StationName })
                 .Join<TsUserRule>(dbr.Sys.TsUser, (a, b) => a.UserID == b.Iid, o => new ColumnClip[] { o.UserName, o.MobilePhone, o.OfficePhone, o.HomePhone, o.Email })
                 .Join<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit, (a, b) => a.Buid == b.Iid, o => new ColumnClip[] { o.BUFullName.As("BUName") })
                 .Where(CW)
                 .OrderBy(dbr.Sys.TsBusinessUnit.OrderHierarchyCode.Asc & dbr.Sys.TsStation.OrderHierarchyCode.As("HierarchyCode").Asc)
                 .Skip((page - 1) * rows).Take(rows).ToDictList();

            JArray result = JArray.FromObject(rs);

            // The count repeats the inner joins so that total agrees with the rows the page query
            // can return.
            int rsCount = ValueProc.AsInt(dbo.Select<TsStationUserRule>(dbr.Sys.TsStationUser, o => o.Count())
                 .Join<TsStationRule>(dbr.Sys.TsStation, (a, b) => a.StationID == b.Iid)
                 .Join<TsUserRule>(dbr.Sys.TsUser, (a, b) => a.UserID == b.Iid)
                 .Join<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit, (a, b) => a.Buid == b.Iid)
                 .Where(CW).ToScalar());

            JObject obj = new JObject();
            obj.Add(new JProperty("total", rsCount));
            obj.Add(new JProperty("rows", result));

            json_msg.data = JsonHelper.ToJson(obj);
            return json_msg;

        }


        //参考场景B：直接取所有infos中的所有字段
        public static string findItemRoutingSteps(long itemId, string routingDes, int page = 1, int rows = 200)
        {
            WhereClip CW = new WhereClip();

            CW &= dbr.Cls.TaOperationalRoutings.AssemblyItemId == itemId;
            // A null AlternateRoutingDesignator counts as "主要", so routings without a designator
            // match when routingDes is "主要".
            CW &= dbr.Cls.TaOperationalRoutings.AlternateRoutingDesignator.IsNull("主要") == routingDes;


            List<XmlDictionary<string, object>> rs = dbo.SkipPower(dbo.Select<TaOperationSequencesRule>(dbr.Cls.TaOperationSequences)
            .LeftJoin<TaOperationalRoutingsRule>(dbr.Cls.TaOperationalRoutings, (a, b) => a.RoutingSequenceId == b.Iid)
            .LeftJoin<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit, (a, b) => a.DepartmentId == b.Iid, o => new ColumnClip[] { o.BUName }).Where(CW).OrderBy(dbr.Cls.TaOperationSequences.OperationSeqNum.Asc).Skip((page - 1) * rows).Take(rows)).ToDictList();

            JArray result = JArray.FromObject(rs);

            // Same joins and filter as the page query, without paging, to give total.
            int rsCount = ValueProc.AsInt(dbo.Select<TaOperationSequencesRule>(dbr.Cls.TaOperationSequences, o=>o.Count())
            .LeftJoin<TaOperationalRoutingsRule>(dbr.Cls.TaOperationalRoutings, (a, b) => a.RoutingSequenceId == b.Iid)
            .LeftJoin<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit, (a, b) => a.DepartmentId == b.Iid).Where(CW).ToScalar());

            JObject obj = new JObject();
            obj.Add(new JProperty("total", rsCount));
            obj.Add(new JProperty("rows", result));

            return JsonHelper.ToJson(obj);
        }

        public static string findItemRoutingStepsList(long itemId)
        {
            WhereClip CW = new WhereClip();

            CW &= dbr.Cls.TaOperationalRoutings.AssemblyItemId == itemId;
            // Fixed to the primary designator; the rows come back unpaged, with no ordering or
            // count, as a bare JSON array.
            CW &= dbr.Cls.TaOperationalRoutings.AlternateRoutingDesignator.IsNull("主要") == "主要";


            List<XmlDictionary<string, object>> rs = dbo.SkipPower(dbo.Select<TaOperationSequencesRule>(dbr.Cls.TaOperationSequences)
            .LeftJoin<TaOperationalRoutingsRule>(dbr.Cls.TaOperationalRoutings, (a, b) => a.RoutingSequenceId == b.Iid)
            .LeftJoin<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit, (a, b) => a.DepartmentId == b.Iid, o => new ColumnClip[] { o.BUName }).Where(CW)).ToDictList();

            JArray result = JArray.FromObject(rs);


            return JsonHelper.ToJson(result);
        }

        public static string findItemRoutingStepsListContainStart(long planDetailId, bool hasStrartAndEnd = true)
        {
            WhereClip CW = new WhereClip();

            CW &= dbr.Ame.TameOperationSequence.PlanDetailId == planDetailId;

            // Operation sequences of the plan detail, in OperationSeqNum order, with only Iid and
            // OperationDescription.
            List<XmlDictionary<string, object>> rs = dbo.SkipPower(dbo.Select<TameOperationSequenceRule>(dbr.Ame.TameOperationSequence, o=>new ColumnClip[] { o.Iid, o.OperationDescription.As("OperationDescription")}).Where(CW).OrderBy(dbr.Ame.TameOperationSequence.OperationSeqNum.Asc)).ToDictList();

            List<XmlDictionary<string, object>> arry = new List<XmlDictionary<string, object>>();
            // When hasStrartAndEnd is true the list is framed by a start entry (Iid -1, "开始") and
            // an end entry (Iid -2, "结束").
            if (hasStrartAndEnd)
            {
                XmlDictionary<string, object> newStart = new XmlDictionary<string, object>();
                newStart["Iid"] = -1;
                newStart["OperationDescription"] = "开始";
                arry.Add(newStart);
            }

            if (null != rs)
            {
                rs.All(o =>
                {
                    arry.Add(o);
                    return true;
                });
            }

            if (hasStrartAndEnd)
            {
                XmlDictionary<string, object> newEnd = new XmlDictionary<string, object>();
                newEnd["Iid"] = -2;
                newEnd["OperationDescription"] = "结束";
                arry.Add(newEnd);
            }

            JArray result = JArray.FromObject(arry);

            return JsonHelper.ToJson(result);
        }

        public static string findStepSurplus(long planDetailId)
        {
            // Only the first table of the stored procedure's result is used; its rows become a
            // JSON array.
            DataSet ds = dbr.SpAmeStepSurplus(planDetailId);
            MyOqlSet set = new MyOqlSet().Load(ds.Tables[0]);

            var dr = set.ToDictArray();

            JArray result = JArray.FromObject(dr);

            return JsonHelper.ToJson(result);
        }

        //参考场景B：直接取所有infos中的所有字段
        public static string findPlanDetailOperationSequence(long planDetailId, int page = 1, int rows = 200)
        {
            WhereClip CW = new WhereClip();

            CW &= dbr.Ame.TameOperationSequence.PlanDetailId == planDetailId;


            // Paged with the 1-based page like the other listings; no ordering is applied to the
            // page query.
            List<XmlDictionary<string, object>> rs = dbo.SkipPower(dbo.Select<TameOperationSequenceRule>(dbr.Ame.TameOperationSequence).Where(CW).Skip((page - 1) * rows).Take(rows)).ToDictList();

            JArray result = JArray.FromObject(rs);

            int rsCount = ValueProc.AsInt(dbo.Select<TameOperationSequenceRule>(dbr.Ame.TameOperationSequence, o => o.Count()).Where(CW).ToScalar());

            JObject obj = new JObject();
            obj.Add(new JProperty("total", rsCount));
            obj.Add(new JProperty("rows", result));

            return JsonHelper.ToJson(obj);
        }

        public static string findAmeFixAsset(long operSeqId, int page = 1, int rows = 200)
        {
            WhereClip CW = new WhereClip();

            CW &= dbr.Ame.TameFixAsset.AmeOperSeqId == operSeqId;

            // Fixed assets of one operation sequence, paged, with a separate unpaged count for
            // total.
            List<XmlDictionary<string, object>> rs = dbo.SkipPower(dbo.Select<TameFixAssetRule>(dbr.Ame.TameFixAsset).Where(CW).Skip((page - 1) * rows).Take(rows)).ToDictList();

            JArray result = JArray.FromObject(rs);

            int rsCount = ValueProc.AsInt(dbo.Select<TameFixAssetRule>(dbr.Ame.TameFixAsset, o => o.Count()).Where(CW).ToScalar());

            JObject obj = new JObject();
            obj.Add(new JProperty("total", rsCount));
            obj.Add(new JProperty("rows", result));

            return JsonHelper.ToJson(obj);
        }

        public static string findOperationResource(long operationSeqId, int page = 1, int rows = 200)
        {
            WhereClip CW = new WhereClip();

            CW &= dbr.Cls.TaOperationResources.OperationSequenceId == operationSeqId;

            // The left join keeps links whose resource row is missing, with its resource columns
            // empty.
            List<XmlDictionary<string, object>> rs = dbo.SkipPower(dbo.Select<TaOperationResourcesRule>(dbr.Cls.TaOperationResources, o=>new ColumnClip[] { o.OperationSequenceId, o.Iid })
                .LeftJoin<TaResourcesRule>(dbr.Cls.TaResources, (a, b) => a.ResourceId == b.Iid, o => new ColumnClip[] { o.ResourceCode, o.Description, o.ResourceType }).Where(CW).Skip((page - 1) * rows).Take(rows)).ToDictList();

            JArray result = JArray.FromObject(rs);

            int rsCount = ValueProc.AsInt(dbo.Select<TaOperationResourcesRule>(dbr.Cls.TaOperationResources, o => o.Count())
                .LeftJoin<TaResourcesRule>(dbr.Cls.TaResources, (a, b) => a.ResourceId == b.Iid).Where(CW).ToScalar());

            JObject obj = new JObject();
            obj.Add(new JProperty("total", rsCount));
            obj.Add(new JProperty("rows", result));

            return JsonHelper.ToJson(obj);
        }

        public static string findOperationResourceList(long operationSeqId, int page = 1, int rows = 200)
        {
            //1、找已有的资源
            List<XmlDictionary<string, object>> rs = dbo.Select<TaOperationResourcesRule>(dbr.Cls.TaOperationResources, o => new ColumnClip[] { o.ResourceId }).Where(dbr.Cls.TaOperationResources.OperationSequenceId == operationSeqId).ToDictList();

            // Builds a comma list of the resource ids already linked to the operation sequence,
            // each followed by a comma; for linked ids 4 and 9 it is "4,9,".
            string ids = "";
            if (null != rs)
            {
                rs.All(o =>
                {
                    ids += o["ResourceId"].AsString() + ",";
                    return true;
                });
            }

            //2、再找之外的
            List<XmlDictionary<string, object>> rs1 = dbo.SkipPower(dbo.Select<TaResourcesRule>(dbr.Cls.TaResources).Where(dbr.Cls.TaResources.Iid.NotIn(ValueProc.Split(ids, ",").ToArray())).Skip((page - 1) * rows).Take(rows)).ToDictList();

            JArray result = JArray.FromObject(rs1);

            JObject obj = new JObject();
            int rsCount = ValueProc.AsInt(dbo.Select<TaResourcesRule>(dbr.Cls.TaResources, o => o.Count()).Where(dbr.Cls.TaResources.Iid.NotIn(ValueProc.Split(ids, ",").ToArray())).ToScalar());
            obj.Add(new JProperty("total", rsCount));
            obj.Add(new JProperty("rows", result));

            return JsonHelper.ToJson(obj);
        }

    }
}
