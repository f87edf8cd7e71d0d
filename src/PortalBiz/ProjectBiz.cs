/*
 * Reads and maintains the TkProject tree, where a child's ParentCode equals its parent's ProjCode,
 * IfEnd is 1 on leaves and Level stores depth. Saving checks that the code is unique, derives the
 * level from the parent, clears the parent's leaf flag and, on update, moves the children to a
 * changed code. Deleting accepts only leaves and sets the parent's leaf flag back to 1 once its
 * last child is gone. Results go back as JSON strings or JsonMsg, where msg holds the failure text
 * and data the saved Iid.
 */
using MyCon;
using MyCmn;
using MyCon.Init;
using MyCon.Sys;
using MyEnt;
using MyOql;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Data;
using NPOI.HSSF.UserModel;
using Newtonsoft.Json.Linq;
using System.Web.Mvc;
using System.Web;
using MyCon.Common;
using NPOI.SS.UserModel;
using System.Transactions;
using NPOI.HSSF.Util;
using Discuz.Common;
using MyEnt.SysGroup;
using MyEnt.FinGroup;
using System.Web.Script.Serialization;
using PortalType;
using System.Security.Policy;
using System.Runtime.Serialization.Json;

namespace PortalBiz
{
    public class ProjectBiz
    {
        public static string findProjectById(long projectId)
        {
            var project = dbr.Fin.TkProject.FindByIid(projectId);
            // The full project entity is serialized, so every column appears in the JSON.
            JObject json = JObject.FromObject(project);
            return JsonHelper.ToJson(json);
        }

        public static string findProjectByParentCode(string parentCode)
        {
            List<XmlDictionary<string, object>> project = (dbo.Select<TkProjectRule>(dbr.Fin.TkProject, o => new ColumnClip[]
                                                            {
                                                                o.Iid,
                                                                o.Buid,
                                                                o.ProjCode,
                                                                o.ProjName,
                                                                o.ProjStatus,
                                                                o.ProjAddress
                                                            })
                                                            .Where(dbr.Fin.TkProject.ParentCode == parentCode)
                                                           ).ToDictList();

            // No children produces the literal empty array "[]".
            if (project == null || project.Count == 0)
            {
                return "[]";
            }
            // Adds a "state" key set to "closed" to each child row; All with a lambda that always
            // returns true visits every row.
            project.AsEnumerable().All(o =>
            {
                o["state"] = "closed";
                return true;
            });
            JArray jArray = JArray.FromObject(project);
            return jArray.ToString();
        }

        public static JsonMsg saveProject(TkProjectRule.Entity project)
        {
            JsonMsg json = new JsonMsg();

            // The code must be unique: a row with the same code is accepted only when it is the
            // record being updated.
            TkProjectRule.Entity entity = dbo.Select<TkProjectRule>(dbr.Fin.TkProject)
                                          .Where(dbr.Fin.TkProject.ProjCode == project.ProjCode).ToEntity<TkProjectRule.Entity>();
            if (null != entity)
            {
                if (entity.Iid != project.Iid)
                {
                    json.msg = "存在相同的项目代码，请确保项目代码唯一";
                    return json;
                }
            }

            //查找父节点
            TkProjectRule.Entity parent = dbo.Select<TkProjectRule>(dbr.Fin.TkProject)
                                          .Where(dbr.Fin.TkProject.ProjCode == project.ParentCode).ToEntity<TkProjectRule.Entity>();

            // Without a parent row the project sits at level 2; under a parent at level 3 it gets
            // level 4.
            if (null == parent)
            {
                project.Level = 2;
            }
            else
            {
                project.Level = parent.Level + 1;
                // A parent that gains a child stops being a leaf, and the change is written at
                // once, before the project itself is saved.
                if (1 == parent.IfEnd)
                {
                    parent.IfEnd = 0;
                    dbo.Update<TkProjectRule>(dbr.Fin.TkProject, parent).Execute();
                }
            }


            // An Iid of 0 marks a new project, which starts as a leaf.
            if (0 == project.Iid)
            {
                project.IfEnd = 1;
                dbo.Insert(dbr.Fin.TkProject, project)
                   .Execute();
                json.data = project.Iid;
            }
            else
            {
                // Only name, code, address and status are changed on update; parent, level and
                // leaf flag stay as stored. The children follow a changed code.
                var data = dbr.Fin.TkProject.FindByIid(project.Iid);
                // The children's ParentCode is moved from the stored code to the new one; this
                // must run before data.ProjCode is overwritten, which it reads as the old code.
                dbo.Update<TkProjectRule>(dbr.Fin.TkProject, o => o.ParentCode == project.ProjCode, o => o.ParentCode == data.ProjCode).Execute();
                data.ProjName = project.ProjName;
                data.ProjCode = project.ProjCode;
                data.ProjAddress = project.ProjAddress;
                data.ProjStatus = project.ProjStatus;

                dbo.Update<TkProjectRule>(dbr.Fin.TkProject, data).Execute();

                json.data = data.Iid;
            }

            return json;
        }

        public static JsonMsg deleteProject(long iid)
        {
            JsonMsg json = new JsonMsg();

            var project = dbr.Fin.TkProject.FindByIid(iid);
            if (null == project)
            {
                json.msg = "未找到要删除的项目";
                return json;
            }
            // Only leaves can be deleted, so a subtree has to be removed from the bottom up.
            if (0 == project.IfEnd)
            {
                json.msg = "该项目有子项目，请删除子项目后在删除该项目";
                return json;
            }

            // The parent code is saved before the row is deleted so the parent can be found
            // afterwards.
            string code = project.ParentCode;

            int i = dbr.Fin.TkProject.DeleteByIid(iid);
            // Zero affected rows is reported as a failed delete.
            if (!(i > 0))
            {
                json.msg = "数据删除失败";
                return json;
            }

            List<TkProjectRule.Entity> lstEntity = dbo.Select<TkProjectRule>(dbr.Fin.TkProject).Where(dbr.Fin.TkProject.ParentCode == code).ToEntityList<TkProjectRule.Entity>();
            // When no sibling is left, the parent becomes a leaf again; if no project carries that
            // code, nothing is updated.
            if (lstEntity.Count == 0)
            {
                TkProjectRule.Entity parent = dbo.Select<TkProjectRule>(dbr.Fin.TkProject).Where(dbr.Fin.TkProject.ProjCode == code).ToEntity<TkProjectRule.Entity>();

                if (parent != null)
                {
                    parent.IfEnd = 1;
                    dbo.Update<TkProjectRule>(dbr.Fin.TkProject, parent).Execute();
                }
            }
            return json;
        }
    }
}
