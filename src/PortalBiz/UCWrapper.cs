/*
 * Builds the JSON and tree data behind a web portal's pickers and saves a few records:
 * business-to-annex links, class objects, project, unit, station, user, cost, contract-type and
 * workflow-category trees, plus provider, user and currency lookups. Most tree builders follow one
 * pattern. A public entry method selects the root rows and converts them to JArray. A public or
 * private child method then queries one level at a time and calls itself for each node, inserting
 * a "children" property right after that node's "Id". Rows are read back through "Id", "Text" and
 * "State" even where the column alias is lower case. The final JSON text then has those keys
 * lowered with string Replace, as the tree widget expects.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Data;
using MyCmn;
using MyOql;
using MyEnt;
using MyEnt.SysGroup;
using MyEnt.FinGroup;
using MyEnt.ClsGroup;
using System.Web.Mvc;
using PortalBiz.Models;
using PortalBiz.OA.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Discuz.Common;
using MyCon;
using System.Web.Caching;

namespace PortalBiz
{
	/// <summary>
	/// Wrapper 的摘要说明
	/// </summary>
	public class UCWrapper
	{

		/// <summary>
		/// Returns every lookup row of one channel and one organisation as a JSON array, sorted by
		/// Text. The defaults are the "AnnexType" channel and organisation 10000000. Permission
		/// filtering is skipped, so callers see all matching rows.
		/// </summary>
		public static string GetLookupLst(string channel = "AnnexType", int orgid = 10000000)
		{
			var ClauseW = new WhereClip();
			ClauseW &= dbr.Sys.TsLookup.Channel == channel
				& dbr.Sys.TsLookup.Orgid == orgid;

			//Select
			var ret = dbo.SkipPower(dbo.Select(dbr.Sys.TsLookup, o => new[] { o.Iid, o.Channel, o.Value, o.Text, o.Orgid })
			.Where(ClauseW)
			.OrderBy(dbr.Sys.TsLookup.Text.Asc)
			).ToDictList();
			ret.All(o =>
				{
					return true;
				});
			JArray jArr = JArray.FromObject(ret);
			return JsonHelper.ToJson(jArr);
		}

		/// <summary>
		/// Upserts one business-annex link and keys the choice on frm.Iid. If no row with that Iid
		/// exists, which includes the case of a new entity carrying Iid 0, the entity is inserted.
		/// Otherwise the stored row is overwritten with frm. The entity passed in is returned as
		/// the message data.
		/// </summary>
		public static JsonMsg SaveBizAnnex(TsBusinessAnnexRule.Entity frm)
		{
			var jsonMsg = new JsonMsg();
			var entBA = dbr.Sys.TsBusinessAnnex.FindByIid(frm.Iid);
			if (entBA == null)
				dbo.Insert(dbr.Sys.TsBusinessAnnex, frm).Execute();
			else
				dbo.Update(dbr.Sys.TsBusinessAnnex, frm).Execute();

			jsonMsg.data = frm;
			return jsonMsg;
		}
		/// <summary>
		/// Returns one row describing an annex link for an edit form, even when no link exists. The
		/// query starts from the single-row Dual table and left-joins the link by id, so a missing
		/// link still yields one row. Its columns then fall back to 0, to bizid and bizty, or to
		/// "". When the link does exist, bizid and bizty are first replaced by the stored
		/// BusinessId and Type. Those values only matter as the fallbacks. The annex file itself is
		/// joined through AnnexId, with FullName exposed as "Url" and an empty "OfficeLink" column.
		/// </summary>
		public static JsonMsg GetBizAnnexForEdit(long id,long bizid=0,string bizty="")
		{
			var jsonMsg = new JsonMsg();
			var entBA = dbr.Sys.TsBusinessAnnex.FindByIid(id);
			if (entBA != null)
			{
				bizid = entBA.BusinessId;
				bizty = entBA.Type;
			}
			var ret = dbo.SkipPower(dbo.Select(dbr.Dual,o=>new ColumnClip[]{})
				.LeftJoin(dbr.Sys.TsBusinessAnnex,(a,b) =>a.Dummy == "X" & b.Iid == id,o => {return new[]{
					o.Iid.IsNull(0),o.BusinessId.IsNull(bizid),o.Type.IsNull(bizty),o.AnnexId.IsNull(0),o.AnnexType.IsNull(""),o.Version.IsNull(0),o.Status.IsNull("")
				};	})
				.LeftJoin(dbr.Annex, (a, b) => dbr.Sys.TsBusinessAnnex.AnnexId == b.Id, o => { 
				return new[]{o.Id,o.Name,o.Size,o.FullName.As("Url"),o.Ext,new ConstColumn("").As("OfficeLink")};	})
				)
				.ToDictionary();
			jsonMsg.data = ret;
			return jsonMsg;
		}

		/// <summary>
		/// Replaces the annex set of one business record. All links with this Type and BusinessId
		/// are deleted before each entity in anxs is inserted unchanged, so the entities' own
		/// BusinessId and Type are what get stored. The return value is the number of inserts. For
		/// example, three entities give 3, and an empty list just clears the set and returns 0.
		/// </summary>
		public static int SaveBizAnnexs(long bizid, string bizty, List<TsBusinessAnnexRule.Entity> anxs)
		{
			var ret = 0;
			dbo.Delete(dbr.Sys.TsBusinessAnnex, dbr.Sys.TsBusinessAnnex.Type == bizty 
				& dbr.Sys.TsBusinessAnnex.BusinessId == bizid).Execute();
			anxs.All(o =>
			{
				dbo.Insert(dbr.Sys.TsBusinessAnnex, o).Execute();
				ret++;
				return true;
			});
			return ret;
		}
		/// <summary>
		/// Deletes every annex link of one business record of the given type, "Expense" by default.
		/// It returns ret, which stays 0.
		/// </summary>
		public static int RemoveBizAnnexs(long bizid,  string bizty = "Expense")
		{
			var ret = 0;
			dbo.Delete(dbr.Sys.TsBusinessAnnex, dbr.Sys.TsBusinessAnnex.Type == bizty
				& dbr.Sys.TsBusinessAnnex.BusinessId == bizid).Execute();
			return ret;
		}
		/// <summary>
		/// Deletes a single annex link by its own Iid, as opposed to RemoveBizAnnexs, which deletes
		/// by business record. It returns ret, which stays 0.
		/// </summary>
		public static int RemoveBizAnnex(long id)
		{
			var ret = 0;
			dbo.Delete(dbr.Sys.TsBusinessAnnex, dbr.Sys.TsBusinessAnnex.Iid == id).Execute();
			return ret;
		}
		/// <summary>
		/// Does the same delete as RemoveBizAnnexs with the parameters named id and ty. It returns
		/// ret, which stays 0.
		/// </summary>
		public static int RemoveAnnexs(long id, string ty = "Expense")
		{
			var ret = 0;
			dbo.Delete(dbr.Sys.TsBusinessAnnex, dbr.Sys.TsBusinessAnnex.Type == ty & dbr.Sys.TsBusinessAnnex.BusinessId == id).Execute();
			return ret;
		}
		/// <summary>
		/// 批量增加附件(先删除，再添加)
		/// </summary>
		/// <param name="id"></param>
		/// <param name="ty"></param>
		/// <param name="ids"></param>
		/// <returns></returns>
		public static int SaveAnnexs(long id, string ids, string ty = "Expense")
		{
			int ret = 0;
			// The delete runs before the empty check. Passing null or "" for ids therefore clears
			// the record's annexes and returns 0.
			dbo.Delete(dbr.Sys.TsBusinessAnnex, dbr.Sys.TsBusinessAnnex.Type == ty & dbr.Sys.TsBusinessAnnex.BusinessId == id).Execute();
			if (ids == null || ids == "") return 0;
			// Each comma-separated token becomes one new link, with Iid 0 and the given Type and
			// BusinessId. For example, ids "3,7" inserts links to annex 3 and annex 7 and returns
			// 2. A token that int.Parse rejects throws after the delete and any earlier inserts
			// have already run.
			var arrIds = ValueProc.Split(ids, ",");
			if (arrIds == null) return ret;
			arrIds.All(o =>
			{
				var an = int.Parse(o);
				var entAnx = new TsBusinessAnnexRule.Entity()
				{
					Iid = 0,
					AnnexId = an,
					Type = ty,
					BusinessId = id,
				};
				dbo.Insert(dbr.Sys.TsBusinessAnnex, entAnx).Execute();
				ret++;
				return true;
			});
			return ret;
		}
		/// <summary>
		/// 批量增加附件(只增加，不删除）
		/// </summary>
		/// <param name="id"></param>
		/// <param name="ty"></param>
		/// <param name="ids"></param>
		/// <returns></returns>
		public static int AddAnnexs(long id, string ids, string ty = "Expense")
		{
			// Unlike SaveAnnexs, nothing is deleted first. Annex ids already linked to the record
			// are inserted again as extra rows.
			int ret = 0;
			if (ids == null || ids == "") return 0;
			var arrIds = ValueProc.Split(ids, ",");
			if (arrIds == null) return ret;
			arrIds.All(o =>
			{
				var an = int.Parse(o);
				var entAnx = new TsBusinessAnnexRule.Entity()
				{
					Iid = 0,
					AnnexId = an,
					Type = ty,
					BusinessId = id,
				};
				dbo.Insert(dbr.Sys.TsBusinessAnnex, entAnx).Execute();
				ret++;
				return true;
			});
			return ret;
		}

		/// <summary>
		/// Filters the in-memory project rows to those whose ParentCode equals parentCode. When
		/// ouid is positive, it also keeps only rows whose Buid equals ouid. Passing 0 for ouid
		/// disables the unit filter, which GetFullProjs does for the first level. A null list gives
		/// an empty result.
		/// </summary>
		private static List<XmlDictionary<string, object>> getProjectByParentCode(List<XmlDictionary<string, object>> allProjects, string parentCode,long ouid)
		{
			var children = new List<XmlDictionary<string, object>>();
			if (null != allProjects)
			{
				allProjects.All(o =>
				{
					if (parentCode.Equals(o["ParentCode"].ToString()))
					{
						if (ouid > 0)
						{
							if (ValueProc.AsLong(o["Buid"]) == ouid)
							{
								children.Add(o);
							}
						}
						else
						{
							children.Add(o);
						}
					}

					return true;
				});
			}

			return children;
		}

		/// <summary>
		/// 获取当前组织的项目信息
		/// </summary>
		/// <param name="ouid"></param>
		/// <param name="flg"></param>
		/// <returns></returns>
		public static string GetFullProjs(long ouid = 0,int flg = 1)
		{
			// Loads every project row of unit ouid in one query. All levels of the tree are later
			// picked from this list in memory, so no further project queries are needed.
			var allProject = dbo.Select(dbr.Fin.TkProject,o =>new[]{
				o.Iid.As("Id"),
				o.ProjName.As("text"),
				new ConstColumn("P").As("NoteType"),
				o.IfEnd,
				o.ProjCode,
				o.ProjStatus.IsNull(""),
				o.ParentCode,o.Buid
			}).Where(dbr.Fin.TkProject.Buid == ouid).ToDictList(); //Project


			// The unit's BUCode acts as the ParentCode of its top-level projects. An unknown ouid
			// therefore yields the empty array "[]".
			var topUnit = dbr.Sys.TsBusinessUnit.FindByIid(ouid);

			if (topUnit == null)
				return "[]";

			var project = getProjectByParentCode(allProject, topUnit.BUCode, 0);

			var arr3 = new JArray();

			JArray arr = JArray.FromObject(project);

			// Loads the project ids the current session user can reach once. GetChildProjs then
			// uses this list to filter every level below the top.
			List<XmlDictionary<string, object>> userProjects = UCWrapper.GetProjsByUsr(ValueProc.AsInt(MySession.Get(MySessionKey.UserID)));
			arr.All(o =>
			{
				// "attributes" is set to a JSON text string such as {"IfEnd":1}, not to a nested
				// object.
				o["attributes"] = "{\"IfEnd\":" + o["IfEnd"].ToString() + "}";
				JArray ch = UCWrapper.GetChildProjs(allProject, userProjects, ouid, ValueProc.AsString(o["ProjCode"]), flg);
				// A top-level project is kept only when at least one child survives GetChildProjs'
				// filtering. Top-level projects with no visible children are left out of the
				// result.
				if (ch.HasValues)
				{
					((JProperty)(o["Id"].Parent)).AddAfterSelf(new JProperty("children", ch));

					arr3.Add(o);
				}



				return true;
			});
			string strJson = JsonHelper.ToJson(arr3);
			strJson = strJson.Replace("\"Id\"", "\"id\"").Replace("\"Text\"", "\"text\"").Replace("\"State\"", "\"state\"");

			return strJson;
		}

		/// <summary>
		/// Builds the subtree of projects whose ParentCode is pcode within unit ouid, recursing by
		/// ProjCode. SpIsAdmin reports through isadmin whether the session user administers ouid.
		/// The call runs once per level, so a deep tree costs one stored-procedure call per node.
		/// Non-administrators with flg 1 see only projects whose ProjStatus is not "关闭" and whose
		/// Iid appears in userProjects. Administrators, or any flg other than 1, see every child.
		/// </summary>
		public static JArray GetChildProjs(List<XmlDictionary<string, object>> allProjects, List<XmlDictionary<string, object>> userProjects, long ouid, string pcode, int flg = 1)
		{
			var project = getProjectByParentCode(allProjects, pcode, ouid);
			string isadmin = "N";
			dbr.SpIsAdmin(ValueProc.AsLong(MySession.Get(MySessionKey.UserID)), ouid,ref isadmin);

			var ent3 = new List<XmlDictionary<string, object>>();
			project.All(o =>
			{
				if(isadmin == "N" && flg == 1)
				{
					if (ValueProc.AsString(o["ProjStatus"]) != "关闭" && userProjects.Exists(s => ValueProc.AsInt(s["ProjID"]) == ValueProc.AsInt(o["Id"])))
					{
						ent3.Add(o);
					}
				}
				else
					ent3.Add(o);

				return true;
			});

			// Children are filtered before recursion. A hidden project's descendants are therefore
			// never visited, even if some of them are in userProjects.
			var arr4 = JArray.FromObject(ent3);

			arr4.All(o =>
			{
				o["attributes"] = "{\"IfEnd\":" + o["IfEnd"].ToString() + "}";
				var pcd = ValueProc.AsString(o["ProjCode"]);
				JArray ch = UCWrapper.GetChildProjs(allProjects, userProjects, ouid, pcd, flg);
				if (ch.HasValues)
					((JProperty)(o["Id"].Parent)).AddAfterSelf(new JProperty("children", ch));

				return true;
			});

			return arr4;

		}

		/// <summary>
		/// Returns the distinct ids of projects the user can reach. A project qualifies when its
		/// ProjCode starts with the code of a project linked, through ProjGUID, to an enabled unit
		/// where the user holds an enabled station-user row on an enabled station. For example, a
		/// unit linked to project "P01" grants "P01", "P0101" and "P0102". A userid of 0 falls back
		/// to the session user.
		/// </summary>
		public static List<XmlDictionary<string, object>> GetProjsByUsr(int userid = 0)
		{
			if (userid == 0) userid = ValueProc.AsInt(MySession.Get(MySessionKey.UserID));
			var rets = dbo.Select(dbr.Fin.TkProject, o => new[]{
				o.Iid.As("ProjID"),
			}).Join(dbo.As(dbr.Fin.TkProject, "prj"), (a, b) => dbr.Fin.TkProject.ProjCode.Like(b.ProjCode.FromTable("prj") + "%"), 
			o => new ColumnClip[]{
			})
			.Join(dbr.Sys.TsBusinessUnit, (a, b) => dbr.Fin.TkProject.Iid.FromTable("prj") == b.ProjGUID & dbr.Sys.TsBusinessUnit.IsDisable.IsNull(0)==0,
			o => new ColumnClip[]{ })
			.Join(dbr.Sys.TsStationUser,(a,b) => dbr.Sys.TsBusinessUnit.Iid == b.Buid & dbr.Sys.TsStationUser.IsDisabled.IsNull(0)==0,
			o => new ColumnClip[]{ })
			.Join(dbr.Sys.TsStation,(a,b) => dbr.Sys.TsStationUser.StationID == b.Iid & b.IsDisabled.IsNull(0)==0,
			o => new ColumnClip[]{ })
			.Where(dbr.Sys.TsStationUser.UserID == userid).Distinct();

			return rets.ToDictList();
		}

		/// <summary>
		/// 保存SPI信息
		/// </summary>
		/// <param name="classname"></param>
		/// <param name="objid"></param>
		/// <param name="content"></param>
		/// <returns></returns>
		public static JsonMsg SaveClsObject(string classname, long objid = 0, string content = "{}")
		{
			// data starts as "{}" so that the early return for an unknown class still carries a
			// JSON value.
			var jsonMsg = new JsonMsg();
			jsonMsg.data = "{}";
			var entSA = dbo.SelectWhere(dbr.Cls.TaClass, o => o.ClassName == classname).ToEntity<TaClassRule.Entity>();

			if (entSA == null) {
				jsonMsg.msg = "no class defination";
				return jsonMsg;
			}

			// Merges the submitted content into the class's Constructor template. Only properties
			// that exist in the template are kept. For example, template {"a":1,"b":2} with
			// content {"b":5,"c":9} becomes {"a":1,"b":5}: "b" is overwritten, "c" is dropped and
			// "a" keeps its default.
			JObject bk = (JObject)JsonConvert.DeserializeObject(entSA.Constructor);
			JObject sf = (JObject)JsonConvert.DeserializeObject(content);

			foreach (JProperty jp in bk.Properties())
			{
				foreach (JProperty js in sf.Properties())
				{
					if (jp.Name == js.Name)
						jp.Value = js.Value;
				}
			}

			string newContent = JsonHelper.ToJson(bk);

			var entSA2 = dbr.Cls.TaObject.FindByIid(objid);
			// An existing object keeps its name and class and only has its Content replaced. Any
			// objid that finds no row, including 0, creates a new object named with a fresh Guid.
			if (entSA2 != null)
			{
				entSA2.Content = newContent;
				dbo.Update(dbr.Cls.TaObject, entSA2).Execute();
			}
			else
			{
				var newSA2 = new TaObjectRule.Entity()
				{
					Iid = 0,
					Clsid = entSA.Iid,
					ObjectName = Guid.NewGuid().ToString(),
					Content = newContent
				};

				dbo.Insert(dbr.Cls.TaObject, newSA2).Execute();
				// The new row is read back by newSA2.Iid, so this depends on Insert writing the
				// generated key into the entity. The saved object's Iid is returned as the data.
				entSA2 = dbr.Cls.TaObject.FindByIid(newSA2.Iid);
			}
			jsonMsg.data = entSA2.Iid;
			return jsonMsg;

		}
		/// <summary>
		/// 获取样式内容：构造函数或SPI内容
		/// </summary>
		/// <param name="classname"></param>
		/// <param name="objid"></param>
		/// <returns></returns>
		public static JsonMsg GetClsObject(string classname, long objid = 0)
		{
			var jsonMsg = new JsonMsg();
			jsonMsg.data = "{}";
			var clause = new WhereClip();
			clause &= dbr.Cls.TaClass.ClassName == classname;
			if (objid == 0)
			{
				var rets = dbo.SkipPower(dbo.Select(dbr.Cls.TaClass, o => new[] { o.Constructor })
				.Where(clause)
				).ToDictList();
				if (rets.Count > 0)
					jsonMsg.data = rets[0]["Constructor"].AsString();
			}
			else
			{
				clause &= dbr.Cls.TaObject.Iid == objid;
				var rets = dbo.SkipPower(dbo.Select(dbr.Cls.TaObject, o => new[] { o.Content })
				.Join(dbr.Cls.TaClass, (a, b) => a.Clsid == b.Iid, o => new ColumnClip[] { })
				.Where(clause)
				).ToDictList();
				if (rets.Count > 0)
					jsonMsg.data = rets[0]["Content"].AsString();
			}
			return jsonMsg;
		}
		/// <summary>
		/// 获取样式内容
		/// </summary>
		/// <param name="classname"></param>
		/// <param name="formid"></param>
		/// <param name="viewname"></param>
		/// <returns></returns>
		public static JsonMsg GetClsView(string classname, string formid = "", string viewname = "")
		{
			var jsonMsg = new JsonMsg();
			var clause = new WhereClip();
			clause &= dbr.Cls.TaClass.ClassName == classname;
			if (viewname == "")
				clause &= dbr.Cls.TaView.IsDefault == 1;
			else
				clause &= dbr.Cls.TaView.ViewName == viewname;

			var rets = dbo.SkipPower(dbo.Select(dbr.Cls.TaView, o => new[] { o.Content })
				.Join(dbr.Cls.TaClass, (a, b) => a.Clsid == b.Iid, o => new ColumnClip[] { })
				.Where(clause)
				).ToDictList();
			jsonMsg.data = "";
			if (rets.Count > 0)
				jsonMsg.data = rets[0]["Content"].AsString();

			if (formid != "")
			{
				jsonMsg.data = "<form id=\"" + formid + "\">" + jsonMsg.data.AsString() + "</form>";
			}
			return jsonMsg;
		}

		/// <summary>
		/// Returns the workflow category tree of unit ouid as JSON. A positive id starts from that
		/// single category, and 0 or less starts from the roots, whose Fid is null, -1 or 0. Rows
		/// with IsEnd 0 become group nodes ("D") and are expanded recursively. Rows with a nonzero
		/// IsEnd equal to isend become leaves ("U"). With isend 0, the leaf query can match
		/// nothing, so only groups appear. A positive isvisible adds IsVisible = 1 at every level.
		/// </summary>
		public static string GetFullProcessTypeList(long id = 1, long ouid = 1, int isend = 1,int isvisible = 0)
		{
			var clause = new WhereClip();
			if (id > 0)
			{
				clause &= dbr.Wr.TwrDefCls.Iid.IsNull(-1) == id & dbr.Wr.TwrDefCls.BUId == ouid;
			}
			else
			{
				clause &= (dbr.Wr.TwrDefCls.Fid.IsNull(-1) == -1 | dbr.Wr.TwrDefCls.Fid == 0) & dbr.Wr.TwrDefCls.BUId == ouid;
			}
			if (isvisible > 0)
				clause &= dbr.Wr.TwrDefCls.IsVisible == 1;

			var retC = dbo.Select(dbr.Wr.TwrDefCls, o => new[]{
				o.Iid.As("id"),o.Name.As("text"),o.FullOrderCode.As("OrderCode"),new ConstColumn("opened").As("state"),new ConstColumn("U").As("NoteType")
			});

			var C = dbo.SkipPower(retC
			.Where(dbr.Wr.TwrDefCls.IsEnabled == 1 & dbr.Wr.TwrDefCls.IsEnd != 0 & dbr.Wr.TwrDefCls.IsEnd == isend & clause)
			.OrderBy(o => o.OrderCode.Asc)).ToDictList();

			var retD = dbo.Select(dbr.Wr.TwrDefCls, o => new[]{
				o.Iid.As("id"),o.Name.As("text"),o.FullOrderCode.As("OrderCode"),new ConstColumn("opened").As("state"),new ConstColumn("D").As("NoteType")
			});

			var D = dbo.SkipPower(retD
			.Where(dbr.Wr.TwrDefCls.IsEnabled == 1 & dbr.Wr.TwrDefCls.IsEnd == 0 & clause)
			.OrderBy(o => o.OrderCode.Asc)).ToDictList();

			// Leaves come before groups in the output, each set in FullOrderCode order.
			var re = C.Union(D);

			JArray arr = JArray.FromObject(re);

			arr.All(o =>
			{
				if (ValueProc.AsString(o["NoteType"]) == "D")
				{
					var pid = ValueProc.AsLong(o["Id"]);
					JArray ch = UCWrapper.GetChildProcessTypeList(pid, ouid,isend,isvisible);
					if (ch.HasValues)
						((JProperty)(o["Id"].Parent)).AddAfterSelf(new JProperty("children", ch));
				}

				return true;
			});

			string strJson = JsonHelper.ToJson(arr);
			strJson = strJson.Replace("\"Id\"", "\"id\"").Replace("\"Text\"", "\"text\"").Replace("\"State\"", "\"state\"");

			return strJson;

		}
		/// <summary>
		/// Builds one level of the workflow category tree under parent pid, with the same leaf and
		/// group rules as GetFullProcessTypeList. It recurses into every group, so the Fid links
		/// must form no cycle. Otherwise the recursion never ends.
		/// </summary>
		public static JArray GetChildProcessTypeList(long pid, long ouid,int isend,int isvisible)
		{
			var clause = new WhereClip();
			clause &= dbr.Wr.TwrDefCls.Fid.IsNull(-1) == pid & dbr.Wr.TwrDefCls.BUId == ouid;
			if(isvisible > 0)
				clause &= dbr.Wr.TwrDefCls.IsVisible == 1;

			var retC = dbo.Select(dbr.Wr.TwrDefCls, o => new[]{
				o.Iid.As("id"),o.Name.As("text"),o.FullOrderCode.As("OrderCode"),new ConstColumn("opened").As("state"),new ConstColumn("U").As("NoteType")
			});

			var C = dbo.SkipPower(retC
			.Where(dbr.Wr.TwrDefCls.IsEnabled == 1 & dbr.Wr.TwrDefCls.IsEnd != 0 & dbr.Wr.TwrDefCls.IsEnd == isend & clause)
			.OrderBy(o => o.OrderCode.Asc)).ToDictList();

			var retD = dbo.Select(dbr.Wr.TwrDefCls, o => new[]{
				o.Iid.As("id"),o.Name.As("text"),o.FullOrderCode.As("OrderCode"),new ConstColumn("opened").As("state"),new ConstColumn("D").As("NoteType")
			});

			var D = dbo.SkipPower(retD
			.Where(dbr.Wr.TwrDefCls.IsEnabled == 1 & dbr.Wr.TwrDefCls.IsEnd == 0 & clause)
			.OrderBy(o => o.OrderCode.Asc)).ToDictList();

			var re = C.Union(D);

			var arr = JArray.FromObject(re);

			arr.All(o =>
			{
				if (ValueProc.AsString(o["NoteType"]) == "D")
				{
					var cid = ValueProc.AsLong(o["Id"]);
					JArray ch = UCWrapper.GetChildProcessTypeList(cid, ouid, isend, isvisible);
					if (ch.HasValues)
						((JProperty)(o["Id"].Parent)).AddAfterSelf(new JProperty("children", ch));
				}

				return true;
			});

			return arr;
		}

/// <summary>
/// Fills the output parameters from the provider whose ProviderCode equals uc and whose
/// IsJfProvider is 3, with its bank name and account from an optional bank row. Missing bank data
/// becomes "". If no provider matches, the ref arguments keep whatever values the caller passed in.
/// </summary>
public static void GetProviderInfoFromUser(string uc, ref long ReceiveProviderID, ref string ReceiveProviderName, ref string BankName, ref string BankAccounts)
{
	var UserProvider = dbo.Select(dbr.Fin.TkProvider, o => new ColumnClip[]{o.Iid,o.ProviderName})
		.LeftJoin(dbr.Fin.TkProviderBank, (a, b) => a.Iid == b.ProviderID, o => new ColumnClip[]{o.BankName.IsNull(""),o.BankAccounts.IsNull("")})
		.Where(dbr.Fin.TkProvider.ProviderCode == uc & dbr.Fin.TkProvider.IsJfProvider == 3).ToDictionary();

	if (UserProvider != null)
	{
		ReceiveProviderID = int.Parse(UserProvider["Iid"].ToString());
		ReceiveProviderName = UserProvider["ProviderName"].ToString();
		BankName = UserProvider["BankName"].ToString();
		BankAccounts = UserProvider["BankAccounts"].ToString();
	}
}
/// <summary>
/// Resolves the paying provider for a unit in a fixed order, first match wins. The unit's own
/// "s_PayProvider" parameter comes first. If the unit has none and is not its own company, the
/// company's parameter is tried. The last resort is a provider whose ProviderCode equals the unit's
/// BUCode. Only an unknown ouid resets OUProviderID to 0. When a step finds nothing, the ref values
/// are left as passed.
/// </summary>
public static void GetProviderInfoFromOU(long ouid, ref long OUProviderID, ref string OUProviderName, ref string BankName, ref string BankAccounts)
{
	var ouUnit = dbr.Sys.TsBusinessUnit.FindByIid(ouid);
	if (ouUnit==null)
	{
		OUProviderID = 0;
		return;
	}

	// ParamValue holds the provider Iid. The provider must also have IsJfProvider 0. If the unit's
	// parameter exists but that provider does not, the method ends with nothing filled and does
	// not try the company or the BUCode fallback.
	var BizParOuP = dbo.Select(dbr.Sys.TsBizParamOption,o => new ColumnClip[]{o.Id,o.ParamValue}).Where(dbr.Sys.TsBizParamOption.ParamName == "s_PayProvider" & dbr.Sys.TsBizParamOption.ScopeID == ouUnit.Iid).ToDictionary();
	if (BizParOuP != null)
	{
		var OUProvider = dbo.Select(dbr.Fin.TkProvider,o =>new ColumnClip[]{o.Iid,o.ProviderName})
			.LeftJoin(dbr.Fin.TkProviderBank, (a, b) => a.Iid == b.ProviderID, o => new ColumnClip[]{o.BankName.IsNull(""),o.BankAccounts.IsNull("")})
			.Where(dbr.Fin.TkProvider.Iid == ValueProc.AsLong(BizParOuP["ParamValue"]) & dbr.Fin.TkProvider.IsJfProvider == 0).ToDictionary();

		if (OUProvider != null)
		{
			OUProviderID = int.Parse(OUProvider["Iid"].ToString());
			OUProviderName = OUProvider["ProviderName"].ToString();
			BankName = OUProvider["BankName"].ToString();
			BankAccounts = OUProvider["BankAccounts"].ToString();
		}
	}
	else
	{
		// When CompanyID equals ouid, the unit is its own company, and the company parameter was
		// already covered by the lookup above.
		if (ouUnit.CompanyID != ouid)
		{
			var compParOuP = dbo.Select(dbr.Sys.TsBizParamOption,o => new ColumnClip[]{o.Id,o.ParamValue})
				.Where(dbr.Sys.TsBizParamOption.ParamName == "s_PayProvider" & dbr.Sys.TsBizParamOption.ScopeID == ouUnit.CompanyID).ToDictionary();
			if (compParOuP != null)
			{
				var OUProvider = dbo.Select(dbr.Fin.TkProvider,o => new ColumnClip[]{o.Iid,o.ProviderName})
				.LeftJoin(dbr.Fin.TkProviderBank, (a, b) => a.Iid == b.ProviderID,o => new ColumnClip[] {o.BankName.IsNull(""),o.BankAccounts.IsNull("")})
				.Where(dbr.Fin.TkProvider.Iid == ValueProc.AsLong(compParOuP["ParamValue"]) & dbr.Fin.TkProvider.IsJfProvider == 0).ToDictionary();

				if (OUProvider != null)
				{
					OUProviderID = int.Parse(OUProvider["Iid"].ToString());
					OUProviderName = OUProvider["ProviderName"].ToString();
					BankName = OUProvider["BankName"].ToString();
					BankAccounts = OUProvider["BankAccounts"].ToString();
				}
				// Once the company parameter exists, the method returns here whether or not its
				// provider was found, so the BUCode fallback is skipped.
				return;
			}
		}

		var UnitProvider = dbo.Select(dbr.Fin.TkProvider, o => new ColumnClip[]{o.Iid,o.ProviderName})
			.LeftJoin(dbr.Fin.TkProviderBank, (a, b) => a.Iid == b.ProviderID, o => new ColumnClip[] {o.BankName.IsNull(""),o.BankAccounts.IsNull("")})
			.Where(dbr.Fin.TkProvider.ProviderCode == ouUnit.BUCode & dbr.Fin.TkProvider.IsJfProvider == 0).ToDictionary();
		if (UnitProvider != null)
		{
			OUProviderID = int.Parse(UnitProvider["Iid"].ToString());
			OUProviderName = UnitProvider["ProviderName"].ToString();
			BankName = UnitProvider["BankName"].ToString();
			BankAccounts = UnitProvider["BankAccounts"].ToString();
		}
	}



}
		/// <summary>
		/// Fills the user's name and a unit and station from the user's enabled station
		/// assignments. Only assignments in units under the given OU count, meaning units whose
		/// HierarchyCode starts with the OU's code, and the unit and station must both be enabled.
		/// The default assignment wins, then the lowest assignment Iid. If nothing matches, the ref
		/// values are left unchanged.
		/// </summary>
		public static void GetUserInfoFromOU(long userid,long ouid, ref string username,ref long deptid,ref string deptname,ref long stationid,ref string stationname)
		{
			var ouUnit = dbr.Sys.TsBusinessUnit.FindByIid(ouid);
			var user = dbo.Select(dbr.Sys.TsStationUser, o => new ColumnClip[]{o.StationID,o.UserID,o.Buid})
				.Join(dbr.Sys.TsUser, (a, b) => a.UserID == b.Iid, o => new ColumnClip[] {o.UserName})
				.Join(dbr.Sys.TsBusinessUnit, (a, b) => a.Buid == b.Iid & b.IsDisable.IsNull(0)==0, o => new ColumnClip[] {o.BUFullName})
				.Join(dbr.Sys.TsStation, (a, b) => a.StationID == b.Iid & b.IsDisabled.IsNull(0)==0, o => new ColumnClip[] {o.StationName})
				.Where(dbr.Sys.TsStationUser.IsDisabled.IsNull(0)==0 & dbr.Sys.TsUser.Iid == userid  & dbr.Sys.TsBusinessUnit.HierarchyCode.Like(ouUnit.HierarchyCode+"%"))
					.OrderBy(dbr.Sys.TsStationUser.IsDefault.Desc & dbr.Sys.TsStationUser.Iid.Asc)
				.ToDictionary();

			if (user != null)
			{
				username = user["UserName"].ToString();
				deptid = int.Parse(user["Buid"].ToString());
				deptname = user["BUFullName"].ToString();
				stationid = int.Parse(user["StationID"].ToString());
				stationname = user["StationName"].ToString();
			}
		}

		/// <summary>
		/// Walks up the ParentID chain from DeptID until it reaches a unit with both IsCompany 1
		/// and IsEndCompany 1, then returns that unit. A starting unit that already qualifies is
		/// returned itself. It returns null when the chain runs out without a match. The chain must
		/// not loop, or this never returns.
		/// </summary>
		public static TsBusinessUnitRule.Entity GetOU(long DeptID)
		{
			long ouid = DeptID;
			TsBusinessUnitRule.Entity retEnt = null;
			for (; ; )
			{
				var entBu = dbr.Sys.TsBusinessUnit.FindByIid(ouid);
				if (entBu == null)
				{
					return retEnt;
				}
				if (entBu.IsCompany == 1 && entBu.IsEndCompany == 1)
				{
					retEnt = entBu;
					break;
				}
				ouid = entBu.ParentID;
			}

			return retEnt;
		}

		/// <summary>
		/// Walks up the ParentID chain from id to the nearest unit with IsFyysEnd 1, the start unit
		/// included. If the id is unknown or no ancestor qualifies, it returns unit 8.
		/// </summary>
		public static TsBusinessUnitRule.Entity GetBudgetDept(long id)
		{
			var entBu = dbr.Sys.TsBusinessUnit.FindByIid(id);
			if (entBu != null)
			{
				do
				{
					if (entBu.IsFyysEnd == 1)
						return entBu;
					else
						entBu = dbr.Sys.TsBusinessUnit.FindByIid(entBu.ParentID);
				}
				while (entBu != null);
			}

			return dbr.Sys.TsBusinessUnit.FindByIid(8);
		}





























/// <summary>
/// Returns the provider-type tree of unit ouid as JSON. The top level is the types with an empty or
/// null ParentCode.
/// </summary>
public static string GetfullProviderTypeList(long ouid)
		{
			JArray arr = GetChildSupTyps(ouid, "");
			string strJson = JsonHelper.ToJson(arr);
			strJson = strJson.Replace("\"Id\"","\"id\"").Replace("\"Text\"","\"text\"").Replace("\"State\"","\"state\"");

			return strJson;
		}


		/// <summary>
		/// When a string is cached under "Portal/{ouid}/SupTyps", it is returned as is. Otherwise
		/// the provider-type tree is built under one extra root node with Id "All" and the text
		/// "全部类别". That root always gets a "children" property, even an empty one.
		/// </summary>
		public static string GetfullSupTypList(long ouid)
		{
			var cacheKey = "Portal/" + ouid + "/SupTyps";
			if (System.Web.HttpRuntime.Cache[cacheKey] != null)
			{
				return System.Web.HttpRuntime.Cache[cacheKey] as string;
			}
			else
			{
				
		XmlDictionary<string,string> topItem = new XmlDictionary<string,string>();
		topItem["Id"] = "All";
		topItem["Text"] = "全部类别";
		topItem["State"] = "closed";
		JObject o1 = JObject.FromObject(topItem);

		JArray arr2 = GetChildSupTyps(ouid, "");

		((JProperty)(o1["Id"].Parent)).AddAfterSelf(new JProperty("children", arr2));
		JArray arr = new JArray();
		arr.Add(o1);

		string strJson = JsonHelper.ToJson(arr);
		strJson = strJson.Replace("\"Id\"","\"id\"").Replace("\"Text\"","\"text\"").Replace("\"State\"","\"state\"");

		return strJson;
	}
}

		/// <summary>
		/// Returns the provider types whose ParentCode equals pcode, with a null ParentCode treated
		/// as "". A positive ouid restricts them to that unit, while 0 or less includes every unit.
		/// Recursion runs on ProviderTypeCode. Nodes with children keep State "closed" so the
		/// widget draws them collapsed. Leaves are switched to "open".
		/// </summary>
		public static JArray GetChildSupTyps(long ouid,string pcode)
		{
			var clause = new WhereClip();
			clause &= dbr.Fin.TkProviderType.ParentCode.IsNull("") == pcode;
			if (ouid > 0)
			{
				clause &= dbr.Fin.TkProviderType.Buid == ouid;
			}

			var ret = dbo.Select(dbr.Fin.TkProviderType, o => new[]{
				o.ProviderTypeCode.As("Id"),o.ProviderTypeName.As("Text"),new ConstColumn("closed").As("state")
			});

			var C = dbo.SkipPower(ret
			.Where(clause)
			.OrderBy(o => o.Buid.Asc & o.ProviderTypeCode.Asc)).ToDictList();


			var arr = JArray.FromObject(C);

			arr.All(o =>
			{
				var pid = ValueProc.AsString(o["Id"]);
				JArray ch = UCWrapper.GetChildSupTyps(ouid, pid);
				if (ch.HasValues)
				{
					((JProperty)(o["Id"].Parent)).AddAfterSelf(new JProperty("children", ch));
				}
				else { o["State"] = "open"; }

				return true;
			});

			return arr;
		}


		/// <summary>
		/// Returns all enabled stations with StationType 0 or more as a tree. A null
		/// ParentStationID is read as -100, which marks the roots. Rows are sorted by
		/// OrderHierarchyCode before the tree is built, so siblings keep that order.
		/// </summary>
		public static string GetfullStationList()
		{
			var C = dbo.SkipPower(dbo.Select(dbr.Sys.TsStation, o => new[]{
				o.Iid.As("Id"),o.StationName.IsNull("").As("Text"),o.Memo.IsNull(""),o.StationCode.IsNull(""),o.ParentStationID.IsNull(-100),o.StationType.IsNull(0),
				new ConstColumn("closed").As("state"),new ConstColumn("icon-station").As("iconCls"),new ConstColumn("role").As("NodeType")
			}).Where(o => o.StationType >= 0 & o.IsDisabled.IsNull(0)==0).OrderBy(o => o.OrderHierarchyCode.Asc)).ToDictList();

			JArray arr = JArray.FromObject(C);

			var arr3 = UCWrapper.GetSon_i(arr, "ParentStationID", -100);

			string strJson = JsonHelper.ToJson(arr3);
			strJson = strJson.Replace("\"Id\"", "\"id\"").Replace("\"Text\"", "\"text\"").Replace("\"State\"", "\"state\"").Replace("\"IconCls\"", "\"iconCls\"");

			return strJson;
		}


		/// <summary>
		/// Collects the entries of arr whose pName field equals pid and gives each one its own
		/// subtree by recursing with the entry's Id. Every level scans the whole array, so n nodes
		/// take on the order of n² comparisons. The parent links must form no cycle.
		/// </summary>
		public static JArray GetSon_i(JArray arr, string pName, long pid = -100)
		{
			var arr1 = new JArray();
			arr.All(o =>
			{
				if (ValueProc.AsLong(o[pName]) == pid)
				{
					long cid = ValueProc.AsLong(o["Id"]);
					JArray arr2 = UCWrapper.GetSon_i(arr, pName, cid);
					if (arr2.HasValues)
					{
						((JProperty)(o["Id"].Parent)).AddAfterSelf(new JProperty("children", arr2));
					}

					arr1.Add(o);
				}

				return true;
			});
			return arr1;
		}

		/// <summary>
		/// Returns, in array order, each entry whose Id is in ids, with its full subtree attached.
		/// A listed entry that also lies under another listed entry shows up both at the top and
		/// inside that entry's subtree.
		/// </summary>
		public static JArray GetObjAndSon_i(JArray arr, string pName, List<long> ids)
		{
			var arr1 = new JArray();
			arr.All(o =>
			{
				long cid = ValueProc.AsLong(o["Id"]);
				if (ids.Contains(cid))
				{
					JArray arr2 = UCWrapper.GetSon_i(arr, pName, cid);
					if (arr2.HasValues)
					{
						((JProperty)(o["Id"].Parent)).AddAfterSelf(new JProperty("children", arr2));
					}

					arr1.Add(o);
				}
				return true;
			});
			return arr1;
		}


		/// <summary>
		/// Builds the station tree from the VSStation view in one query, ordered by HierarchyOrder.
		/// Unlike GetfullStationList, it has no StationType or disabled filter, and every node
		/// starts "open".
		/// </summary>
		public static string GetfullStationList2()
		{
			var C = dbo.SkipPower(dbo.Select(dbr.View.VSStation, o => new[]{
				o.Iid.As("Id"),o.StationName.IsNull("").As("Text"),o.ParentStationID.IsNull(-100),o.StationType.IsNull(0)
				,new ConstColumn("open").As("state"),new ConstColumn("icon-station").As("iconCls"),new ConstColumn("role").As("NodeType")
			}).OrderBy(o => o.HierarchyOrder.Asc)).ToDictList();

			JArray arr = UCWrapper.ResolveStationList(C, -100);

			string strJson = JsonHelper.ToJson(arr);
			strJson = strJson.Replace("\"Id\"", "\"id\"").Replace("\"Text\"", "\"text\"").Replace("\"State\"", "\"state\"").Replace("\"IconCls\"", "\"iconCls\"");

			return strJson;
		}


		/// <summary>
		/// Builds one tree level from the preloaded rows: the rows whose ParentStationID equals
		/// pid, each followed by its own children. The row list is scanned once per node.
		/// </summary>
		private static JArray ResolveStationList(List<XmlDictionary<string, object>> list, long pid)
		{
			var nodes = list.FindAll(s => ValueProc.AsLong(s["ParentStationID"]) == pid);
			JArray arr = JArray.FromObject(nodes);
			arr.All(o =>
			{
				long cid = ValueProc.AsLong(o["Id"]);
				JArray ch = UCWrapper.ResolveStationList(list, cid);
				if (ch.HasValues)
					((JProperty)(o["Id"].Parent)).AddAfterSelf(new JProperty("children", ch));

				return true;
			});

			return arr;
		}

		/// <summary>
		/// Returns a one-node root of the budget-unit tree with every level below it attached. A
		/// positive id selects that unit, and otherwise the top unit with ParentID null or 0 is
		/// used. Either way, only enabled units with IsFyys 1 qualify, and only the first row by
		/// OrderHierarchyCode is used. A unit is drawn "closed" when its BUType is 2 and IsFyysEnd
		/// is 0. Its icon follows BUType 0, 1, 2 and then any other value.
		/// </summary>
		public static string GetFullYsDepts(long id = 0)
		{
			var clause = new WhereClip();
			if (id > 0)
				clause &= dbr.Sys.TsBusinessUnit.Iid == id & dbr.Sys.TsBusinessUnit.IsFyys == 1 & dbr.Sys.TsBusinessUnit.IsDisable.IsNull(0)==0;
			else
				clause &= dbr.Sys.TsBusinessUnit.ParentID.IsNull(0) == 0 & dbr.Sys.TsBusinessUnit.IsFyys == 1 & dbr.Sys.TsBusinessUnit.IsDisable.IsNull(0)==0;

			var ret = dbo.Select(dbr.Sys.TsBusinessUnit, o => new[]{
				o.Iid.As("id"),o.BUFullName.As("text"),
				dbo.CaseWhen(o.BUType == 2 & o.IsFyysEnd == 0,new ConstColumn("closed")).ElseEnd(new ConstColumn("open")).As("state"),
				dbo.CaseWhen(o.BUType == 0,new ConstColumn("icon-company")).WhenThen(o.BUType == 1,new ConstColumn("icon-department"))
				.WhenThen(o.BUType == 2,new ConstColumn("icon-project")).ElseEnd(new ConstColumn("icon-group")).As("iconCls"),o.IsFyysEnd,o.OrderHierarchyCode
			});

			var first = dbo.SkipPower(ret
			.Where(clause)
			.OrderBy(o => o.OrderHierarchyCode.Asc)).ToDictionary();

			JObject obj = JObject.FromObject(first);


			// The "children" property is always added here, even when empty, unlike the child
			// levels, which add it only when they have values.
			var child = UCWrapper.GetChildYsDepts(ValueProc.AsLong(first["Id"]));

			((JProperty)(obj["Id"].Parent)).AddAfterSelf(new JProperty("children", child));

			JArray arr = new JArray();
			arr.Add(obj);


			string strJson = JsonHelper.ToJson(arr);
			strJson = strJson.Replace("\"Id\"", "\"id\"").Replace("\"Text\"", "\"text\"").Replace("\"State\"", "\"state\"").Replace("\"IconCls\"", "\"iconCls\"");

			return strJson;
		}

		/// <summary>
		/// Returns the enabled IsFyys units under pid with the same state and icon rules as the
		/// root, and recurses into each one.
		/// </summary>
		public static JArray GetChildYsDepts(long pid)
		{
			var ret = dbo.Select(dbr.Sys.TsBusinessUnit, o => new[] { o.Iid.As("Id"), o.BUFullName.As("Text"),
				dbo.CaseWhen(o.BUType == 2 & o.IsFyysEnd == 0,new ConstColumn("closed")).ElseEnd(new ConstColumn("open")).As("state"),
				dbo.CaseWhen(o.BUType == 0,new ConstColumn("icon-company")).WhenThen(o.BUType == 1,new ConstColumn("icon-department"))
				.WhenThen(o.BUType == 2,new ConstColumn("icon-project")).ElseEnd(new ConstColumn("icon-group")).As("iconCls"),o.IsFyysEnd,o.OrderHierarchyCode
			});

			var C = dbo.SkipPower(ret
			.Where(o => o.ParentID.IsNull(0) == pid & o.IsFyys == 1 & o.IsDisable.IsNull(0)==0)
			.OrderBy(o => o.OrderHierarchyCode.Asc)).ToDictList();


			var arr = JArray.FromObject(C);


			arr.All(o =>
			{
				long cid = ValueProc.AsLong(o["Id"]);
				JArray ch = GetChildYsDepts(cid);
					if (ch.HasValues)
						((JProperty)(o["Id"].Parent)).AddAfterSelf(new JProperty("children", ch));

				return true;
			});

			return arr;
		}

/// <summary>
/// Builds a tree of units and the users assigned to them with only two queries, then assembles it
/// in memory. The units have BUType 3 or less and are enabled. The users are non-system, enabled,
/// and left-joined to their station assignments, so a user appears once per assignment. Units whose
/// ParentID equals id become the top nodes, and by default those are the units with ParentID 0 or
/// null.
/// </summary>
public static string GetfullUsrList(long id = 0)
{
	var deptList = dbo.Select(dbr.Sys.TsBusinessUnit, o => new ColumnClip[]{o.Iid.As("Id"),o.BUName.As("Text"),o.ParentID.IsNull(0)
	}).Where(dbr.Sys.TsBusinessUnit.BUType <= 3 & dbr.Sys.TsBusinessUnit.IsDisable.IsNull(0)==0).OrderBy(dbr.Sys.TsBusinessUnit.Iid.Asc).ToDictList();

	var clause = new WhereClip();
	clause &= dbr.Sys.TsUser.IsSystem.IsNull(0) == 0;
	clause &= dbr.Sys.TsUser.IsDisabeld.IsNull(0) == 0;

	var retC = dbo.Select(dbr.Sys.TsUser, o => new[]{
		o.Iid.As("id"),o.UserName.As("text")
	}).LeftJoin(dbr.Sys.TsStationUser, (a,b) => a.Iid == b.UserID, o => { return new[] {o.Buid}; });

	var userList = dbo.SkipPower(retC
		.Where(clause)
		.OrderBy(o => o.UserCode.Asc)).ToDictList();

	var topTrees = new List<EasyUITree>();

	deptList.All(o =>
	{
		if (ValueProc.AsLong(o["ParentID"]) == id)
		{
			EasyUITree topTree = new EasyUITree();
			topTree.id = ValueProc.AsString(o["Id"]);
			topTree.text = ValueProc.AsString(o["Text"]);
			topTree.NoteType = "D";
			topTree.state = "opened";
			UCWrapper.initUserTree(topTree, deptList, userList);
			topTrees.Add(topTree);
		}
		return true;
	});


	JArray arr = JArray.FromObject(topTrees);
	return JsonHelper.ToJson(arr);
}




		/// <summary>
		/// Attaches to userTree all units whose ParentID matches its id, recursing into each, and
		/// then the users whose Buid matches it. Ids are compared as strings. A node becomes
		/// "closed" once it gets any child. A user with several assignments in the same unit is
		/// added once, because its id is checked against the children already present.
		/// </summary>
		private static void initUserTree(EasyUITree userTree, List<XmlDictionary<string, object>> depts, List<XmlDictionary<string, object>> users)
		{
			depts.All(o =>
			{
				if (userTree.id.Equals(ValueProc.AsString(o["ParentID"])))
				{
					EasyUITree subTree = new EasyUITree();
					subTree.id = ValueProc.AsString(o["Id"]);
					subTree.text = ValueProc.AsString(o["Text"]);
					subTree.NoteType = "D";
					subTree.state = "opened";
					userTree.state = "closed";

					if (null == userTree.children)
					{
						userTree.children = new List<EasyUITree>();
					}
					userTree.children.Add(subTree);

					UCWrapper.initUserTree(subTree, depts, users);
				}
				return true;
			});
			users.All(o =>
			{
				if (userTree.id.Equals(ValueProc.AsString(o["Buid"])))
				{
					EasyUITree subTree = new EasyUITree();
					subTree.id = ValueProc.AsString(o["Id"]);
					subTree.text = ValueProc.AsString(o["Text"]);
					subTree.NoteType = "U";
					subTree.state = "opened";
					userTree.state = "closed";

					if (null == userTree.children)
					{
						userTree.children = new List<EasyUITree>();
					}
					bool isexist = false;
					foreach (EasyUITree ch in userTree.children)
					{
						if (ch.id == subTree.id)
						{
							isexist = true;
						}
				}
				if (!isexist)
						userTree.children.Add(subTree);
				}
				return true;
			});
		}









		/// <summary>
		/// Builds a unit tree whose levels are loaded from GetUsers, one query pair per unit. A
		/// positive id starts from that unit, and otherwise from the top units. Root units must be
		/// enabled and have BUType 3 or less.
		/// </summary>
		public static string GetfullUsrList_bak(long id = 0)
		{
			var clause = new WhereClip();
			if (id > 0)
				clause &= dbr.Sys.TsBusinessUnit.Iid == id & dbr.Sys.TsBusinessUnit.BUType <= 3 & dbr.Sys.TsBusinessUnit.IsDisable.IsNull(0)==0;
			else
				clause &= dbr.Sys.TsBusinessUnit.ParentID.IsNull(0) == 0 & dbr.Sys.TsBusinessUnit.BUType <= 3 & dbr.Sys.TsBusinessUnit.IsDisable.IsNull(0)==0;

			var ret = dbo.Select(dbr.Sys.TsBusinessUnit, o => new[] { o.Iid.As("id"), o.BUName.As("text"), new ConstColumn("closed").As("state"),new ConstColumn("D").As("NoteType") });

			var C = dbo.SkipPower(ret
			.Where(clause)
			.OrderBy(o => o.OrderHierarchyCode.Asc)).ToDictList();

			JArray arr = JArray.FromObject(C);

			arr.All(o =>
			{
				long cid = ValueProc.AsLong(o["Id"]);
				JArray ch = UCWrapper.GetUsrList_R(cid);
				if (ch.HasValues)
					((JProperty)(o["Id"].Parent)).AddAfterSelf(new JProperty("children", ch));

				return true;
			});

			string strJson = JsonHelper.ToJson(arr);
			strJson = strJson.Replace("\"Id\"", "\"id\"").Replace("\"Text\"", "\"text\"").Replace("\"State\"", "\"state\"");

			return strJson;
		}

		/// <summary>
		/// Expands one unit into its users and sub-units by parsing GetUsers' JSON. Because that
		/// JSON already has its keys lowered, ids are read as "id" here, not "Id".
		/// </summary>
		public static JArray GetUsrList_R(long id)
		{

			string json = UCWrapper.GetUsers(id);

			JArray arr = JArray.Parse(json);
			arr.All(o =>
			{
				long cid = ValueProc.AsLong(o["id"]);
				JArray ch = ValueProc.AsString(o["NoteType"]) == "D" ? UCWrapper.GetUsrList_R(cid) : new JArray(); // users have no children; a user id is no unit id
				if (ch.HasValues)
					((JProperty)(o["id"].Parent)).AddAfterSelf(new JProperty("children", ch));

				return true;
			});

			return arr;
		}

		/// <summary>
		/// Returns a JSON array holding the users whose default station assignment is in unit id,
		/// ordered by UserCode, then the enabled sub-units with BUType 3 or less, ordered by
		/// OrderHierarchyCode. Users are tagged "U" and units "D". System and disabled users are
		/// left out.
		/// </summary>
		public static string GetUsers(long id = 1)
		{
			var clause = new WhereClip();
			clause &= dbr.Sys.TsStationUser.Buid.IsNull(0) == id;
			clause &= dbr.Sys.TsStationUser.IsDefault == 1;
			clause &= dbr.Sys.TsUser.IsSystem.IsNull(0) == 0;
			clause &= dbr.Sys.TsUser.IsDisabeld.IsNull(0) == 0;

			var retC = dbo.Select(dbr.Sys.TsUser, o => new[]{
				o.Iid.As("id"),o.UserName.As("text"),new ConstColumn("opened").As("state"),new ConstColumn("U").As("NoteType")
			}).LeftJoin(dbr.Sys.TsStationUser, (a, b) => a.Iid == b.UserID);

			var C = dbo.SkipPower(retC
			.Where(clause)
			.OrderBy(o => o.UserCode.Asc)).ToDictList();

			var retD = dbo.Select(dbr.Sys.TsBusinessUnit, o => new[]{
				o.Iid.As("id"),o.BUName.As("text"),new ConstColumn("closed").As("state"),new ConstColumn("D").As("NoteType")
			});

			var D = dbo.SkipPower(retD
			.Where(o => o.ParentID.IsNull(0) == id & o.BUType <= 3 & dbr.Sys.TsBusinessUnit.IsDisable.IsNull(0)==0)
			.OrderBy(o => o.OrderHierarchyCode.Asc)).ToDictList();

			var re = C.Union(D);

			JArray arr = JArray.FromObject(re);

			string strJson = JsonHelper.ToJson(arr);
			strJson = strJson.Replace("\"Id\"", "\"id\"").Replace("\"Text\"", "\"text\"").Replace("\"State\"", "\"state\"");

			return strJson;
		}


		/// <summary>
		/// Returns the contract-type tree of company comid under one root, which is the first type
		/// in HtTypeCode order. The tree is linked through HtTypeCode and ParentCode. It returns
		/// "[]" when the company has no types. Types with IfEnd 1 are marked "opened" and the rest
		/// stay "closed".
		/// </summary>
		public static string GetFullHTTypes(long comid)
		{
			var ret = dbo.Select(dbr.Fin.TkHTType, o => new[]{
				o.Iid.As("id"), o.HtTypeShortName.As("text"), new ConstColumn("closed").As("state"),o.HtTypeCode.As("code"),o.IfEnd
			});

			var first = dbo.SkipPower(ret
			.Where(o => o.Buid == comid)
			.OrderBy(dbr.Fin.TkHTType.HtTypeCode.Asc)).ToDictionary();

			if (first == null) return "[]";
			if (ValueProc.AsInt(first["IfEnd"]) == 1)
				first["State"] = "opened";

			JObject obj = JObject.FromObject(first);


			// The root's code is read as "Code", although the column is aliased "code".
			var child = UCWrapper.GetChildHTTypes(comid, ValueProc.AsString(obj["Code"]));
			if (child.HasValues)
				((JProperty)(obj["Id"].Parent)).AddAfterSelf(new JProperty("children", child));

			JArray arr = new JArray();
			arr.Add(obj);

			string strJson = JsonHelper.ToJson(arr);
			strJson = strJson.Replace("\"Id\"", "\"id\"").Replace("\"Text\"", "\"text\"").Replace("\"State\"", "\"state\"").Replace("\"Code\"", "\"code\"");

			return strJson;
		}

		/// <summary>
		/// Returns the company's types whose ParentCode, with null treated as "", equals pcode,
		/// sorted by code, and recurses into each code. Nodes with IfEnd 1 are set "opened" before
		/// the rows become JSON.
		/// </summary>
		public static JArray GetChildHTTypes(long comid,string pcode)
		{
			var ret = dbo.Select(dbr.Fin.TkHTType, o => new[]{
				o.Iid.As("id"), o.HtTypeShortName.As("text"), new ConstColumn("closed").As("state"),o.HtTypeCode.As("code"),o.IfEnd
			});

			var C = dbo.SkipPower(ret
			.Where(o => o.ParentCode.IsNull("") == pcode & o.Buid == comid)
			.OrderBy(dbr.Fin.TkHTType.HtTypeCode.Asc)).ToDictList();

			C.All(o =>
			{
				if (ValueProc.AsInt(o["IfEnd"]) == 1)
					o["State"] = "opened";

				return true;
			});
			
			var arr = JArray.FromObject(C);
			arr.All(o =>
			{
				string pid = ValueProc.AsString(o["Code"]);
				JArray ch = GetChildHTTypes(comid, pid);
				if (ch.HasValues)
					((JProperty)(o["Id"].Parent)).AddAfterSelf(new JProperty("children", ch));

				return true;
			});

			return arr;
		}


		/// <summary>
		/// Chooses the top cost items, then builds their subtrees in memory from every cost row of
		/// company comid. When bqTaskId is positive and its item's Attribute21 is positive, the
		/// tops are the open cost items of comid whose codes occur in the CPU detail rows of the
		/// form with that Iid. They are grouped so each item appears once. In every other case, the
		/// tops are the items coded "A" and "C".
		/// </summary>
		public static string getBqCstItms(long comid, long bqTaskId = 0)
		{
			var treeList = new List<EasyUITree>();

			List<XmlDictionary<string, object>> tree = new List<XmlDictionary<string,object>>() ;
			if (bqTaskId > 0)
			{
				var proj = dbo.Select(dbr.Cls.TaSystemItemsB, o => new[] { o.Attribute21 })
				.LeftJoin(dbr.Cls.TaComponentsB, (a, b) => a.Iid == b.ComponentItemId)
				.Where(dbr.Cls.TaComponentsB.Iid == bqTaskId).Take(1).ToDictionary();
				if (proj != null && proj["Attribute21"].AsLong() > 0)
				{
					var ouid = proj["Attribute21"].AsLong();

					tree = dbo.Select(dbr.Fin.TkDeptCost, o => new[] { o.Iid, o.CostCode, o.CostShortName })
						.LeftJoin(dbr.Cls.TaCPUDetail, (a, b) => a.CostCode == b.CostCode)
						.LeftJoin(dbr.Cls.TaCPUForm, (a, b) => dbr.Cls.TaCPUDetail.CPUFormID == b.Iid)
					.Where(dbr.Cls.TaCPUForm.Iid == ouid & dbr.Fin.TkDeptCost.Buguid == comid & dbr.Fin.TkDeptCost.IsClose.IsNull(0) == 0)
					.GroupBy(o => new[] { dbr.Fin.TkDeptCost.Iid, dbr.Fin.TkDeptCost.CostCode, dbr.Fin.TkDeptCost.CostShortName })
					.ToDictList();
				}
				else
				{
					tree = dbo.Select(dbr.Fin.TkDeptCost, o => new[] { o.Iid, o.CostCode, o.CostShortName })
						.Where((dbr.Fin.TkDeptCost.CostCode == "A" | dbr.Fin.TkDeptCost.CostCode == "C") & dbr.Fin.TkDeptCost.Buguid == comid
					).ToDictList();
				}
			}
			else
			{
				tree = dbo.Select(dbr.Fin.TkDeptCost, o => new[] { o.Iid, o.CostCode, o.CostShortName })
						.Where((dbr.Fin.TkDeptCost.CostCode == "A" | dbr.Fin.TkDeptCost.CostCode == "C") & dbr.Fin.TkDeptCost.Buguid == comid
					).ToDictList();
			}

			// One query loads all cost rows of the company, and initCostTree walks this list for
			// every node, so no more queries follow.
			var allCost = dbo.Select(dbr.Fin.TkDeptCost).Where(o => o.Buguid == comid).ToEntityList<TkDeptCostRule.Entity>();

			tree.All(o =>
			{
				EasyUITree node = new EasyUITree();
				node.id = o["Iid"].AsString();
				node.text = o["CostShortName"].AsString();
				node.code = o["CostCode"].AsString();
				node.iconCls = "icon-treeFolder";
				treeList.Add(node);

				UCWrapper.initCostTree(node, allCost);
				return true;
			});

			JArray arr = JArray.FromObject(treeList);
			return JsonHelper.ToJson(arr);
		}

		/// <summary>
		/// Appends as children of tree every cost row whose ParentCode equals the node's code, then
		/// recurses into each child. For example, a node "A" gets rows with ParentCode "A", and a
		/// child "A01" then gets rows with ParentCode "A01". The full list is scanned once per
		/// node.
		/// </summary>
		private static void initCostTree(EasyUITree tree, List<TkDeptCostRule.Entity> treeNodes)
		{
			foreach (TkDeptCostRule.Entity ent in treeNodes)
			{
				
				if(tree.code.Equals(ValueProc.AsString(ent.ParentCode)))
				{
					List<EasyUITree> subTree = tree.children;
					if (null == subTree)
					{
						subTree = new List<EasyUITree>();
						tree.children = subTree;
					}
					EasyUITree subItem = new EasyUITree();
					subItem.id = Convert.ToString(ent.Iid);
					subItem.text = ent.CostShortName;
					subItem.code = ent.CostCode;
					subItem.iconCls = "icon-treeFolder";
					subTree.Add(subItem);
					initCostTree(subItem, treeNodes);
				}
			}
		}








		/// <summary>
		/// Returns the cost-item tree of company comid, rooted at whichever of the codes "A", "B",
		/// "C" and "D" exist. Returns "[]" when none exist. Each node's "attributes" is a JSON text
		/// string carrying CostName. Items with IfEndCost 1 are "opened" and the rest stay
		/// "closed".
		/// </summary>
		public static string GetFullCstItms(long comid)
		{
			var ret = dbo.Select(dbr.Fin.TkDeptCost, o => new[]{
				o.Iid.As("id"), o.CostShortName.As("text"), new ConstColumn("closed").As("state"),o.CostCode.As("code"),
				o.IfEndCost,o.CostName,o.Remarks,o.Buguid
			});

			var first = dbo.SkipPower(ret
			.Where(o => o.Buguid == comid & (o.CostCode == "A" | o.CostCode == "B" | o.CostCode == "C" | o.CostCode == "D"))
			).ToDictList();

			if (first == null || first.Count == 0) return "[]";
			JArray arr = new JArray();

			first.All(o =>
			{
				o["attributes"] = "{\"CostName\":\"" + o["CostName"].ToString() + "\"}";
				if (ValueProc.AsInt(o["IfEndCost"]) == 1)
					o["State"] = "opened";
				JObject obj = JObject.FromObject(o);
				JArray child = GetChildCstItms(comid, ValueProc.AsString(obj["Code"]));
				if (child.HasValues)
				    ((JProperty)(obj["Id"].Parent)).AddAfterSelf(new JProperty("children", child));
				arr.Add(obj);
				return true;
			});

			string strJson = JsonHelper.ToJson(arr);
			strJson = strJson.Replace("\"Id\"", "\"id\"").Replace("\"Text\"", "\"text\"").Replace("\"State\"", "\"state\"").Replace("\"Code\"", "\"code\"");

			return strJson;
		}

		/// <summary>
		/// Returns the company's cost items whose ParentCode, with null treated as "", equals
		/// pcode, ordered by CostCode. It sets their attributes and state and recurses into each
		/// code.
		/// </summary>
		public static JArray GetChildCstItms(long comid, string pcode)
		{
			var ret = dbo.Select(dbr.Fin.TkDeptCost, o => new[]{
				o.Iid.As("id"), o.CostShortName.As("text"), new ConstColumn("closed").As("state"),o.CostCode.As("code"),
				o.IfEndCost,o.CostName,o.Remarks,o.Buguid
			});

			var C = dbo.SkipPower(ret
			.Where(o => o.Buguid == comid & o.ParentCode.IsNull("") == pcode)
			.OrderBy(o => o.CostCode.Asc)).ToDictList();

			C.All(o => {
				o["attributes"] = "{\"CostName\":\""+o["CostName"].ToString()+"\"}";
				if (ValueProc.AsInt(o["IfEndCost"]) == 1)
					o["State"] = "opened";
				return true;
			});

			var arr = JArray.FromObject(C);

	arr.All(o =>
	{
		string pid = ValueProc.AsString(o["Code"]);
		JArray ch = GetChildCstItms(comid, pid);
		if (ch.HasValues)
			((JProperty)(o["Id"].Parent)).AddAfterSelf(new JProperty("children", ch));

		return true;
	});

			return arr;
		}

/// <summary>
/// Returns the unit id as a single root, then expands it with GetUsrs_R into the users and units
/// beneath it. An id that matches no unit gives "[]".
/// </summary>
public static string GetFullUsrs(long id = 1)
{
	var ret = dbo.Select(dbr.Sys.TsBusinessUnit, o => new[]{
				o.Iid.As("id"), o.BUName.As("text"), new ConstColumn("closed").As("state"),new ConstColumn("D").As("NoteType")
			});

	var first = dbo.SkipPower(ret
	.Where(o => o.Iid == id)
	.OrderBy(o => o.OrderHierarchyCode.Asc)).ToDictList();

	JArray arr = JArray.FromObject(first);

	arr.All(o =>
	{
		long cid = ValueProc.AsLong(o["Id"]);
		JArray ch = UCWrapper.GetUsrs_R(cid);
		if (ch.HasValues)
			((JProperty)(o["Id"].Parent)).AddAfterSelf(new JProperty("children", ch));

		return true;
	});

	string strJson = JsonHelper.ToJson(arr);
	strJson = strJson.Replace("\"Id\"", "\"id\"").Replace("\"Text\"", "\"text\"").Replace("\"State\"", "\"state\"");

	return strJson;
}

/// <summary>
/// Expands one unit through GetUsrs' JSON, reading the lowered "id" key, and recurses into each "D"
/// node.
/// </summary>
public static JArray GetUsrs_R(long id)
{
	string json = UCWrapper.GetUsrs(id);
	JArray arr = JArray.Parse(json);

	arr.All(o =>
	{
		long cid = ValueProc.AsLong(o["id"]);
		JArray ch = ValueProc.AsString(o["NoteType"]) == "D" ? UCWrapper.GetUsrs_R(cid) : new JArray(); // users have no children; a user id is no unit id
		if (ch.HasValues)
			((JProperty)(o["id"].Parent)).AddAfterSelf(new JProperty("children", ch));

		return true;
	});

	return arr;
}

/// <summary>
/// Returns a JSON array holding the non-system users whose DepartmentID is id, then all units whose
/// ParentID is id. Unlike GetUsers, it applies no BUType, disabled or station filter.
/// </summary>
public static string GetUsrs(long id = 1)
{
	var clause = new WhereClip();
	clause &= dbr.Sys.TsUser.DepartmentID.IsNull(0) == id;
	clause &= dbr.Sys.TsUser.IsSystem.IsNull(0) == 0;

	var retC = dbo.Select(dbr.Sys.TsUser, o => new[]{
				o.Iid.As("id"), o.UserName.As("text"), new ConstColumn("opened").As("state"),new ConstColumn("U").As("NoteType")
			});

	var C = dbo.SkipPower(retC
	.Where(clause)
	.OrderBy(o => o.UserCode.Asc)).ToDictList();

	var retD = dbo.Select(dbr.Sys.TsBusinessUnit, o => new[]{
				o.Iid.As("id"), o.BUName.As("text"), new ConstColumn("closed").As("state"),new ConstColumn("D").As("NoteType")
			});

	var D = dbo.SkipPower(retD
	.Where(o => o.ParentID.IsNull(0) == id)
	.OrderBy(o => o.OrderHierarchyCode.Asc)).ToDictList();

	var re = C.Union(D);

	JArray arr = JArray.FromObject(re);

	string strJson = JsonHelper.ToJson(arr);
	strJson = strJson.Replace("\"Id\"", "\"id\"").Replace("\"Text\"", "\"text\"").Replace("\"State\"", "\"state\"");

	return strJson;
}


		/// <summary>
		/// Returns the directory with Iid id and all directories below it, linked through Pid. The
		/// default id 0 only finds a directory whose Iid is 0 or null. Each level is ordered by
		/// Iid.
		/// </summary>
		public static string GetFullDir(long id = 0)
		{
			var ret = dbo.Select(dbr.Doc.ToDirectory, o => new[]{
				o.Iid.As("id"), o.Name.As("text"), new ConstColumn("closed").As("state")
			});

			var first = dbo.SkipPower(ret
			.Where(o => o.Iid.IsNull(0) == id)
			.OrderBy(o => o.Iid.Asc)).ToDictList();

			JArray arr = JArray.FromObject(first);

			arr.All(o =>
			{
				long cid = ValueProc.AsLong(o["Id"]);
				JArray ch = UCWrapper.GetChildDir(cid);
				if (ch.HasValues)
					((JProperty)(o["Id"].Parent)).AddAfterSelf(new JProperty("children", ch));

				return true;
			});

			string strJson = JsonHelper.ToJson(arr);
			strJson = strJson.Replace("\"Id\"", "\"id\"").Replace("\"Text\"", "\"text\"").Replace("\"State\"", "\"state\"");

			return strJson;
		}

		/// <summary>
		/// Returns the directories whose Pid, with null treated as 0, equals pid, and recurses into
		/// each one.
		/// </summary>
		public static JArray GetChildDir(long pid)
		{
			var ret = dbo.Select(dbr.Doc.ToDirectory, o => new[]{
				o.Iid.As("id"), o.Name.As("text"), new ConstColumn("closed").As("state")
			});

			var C = dbo.SkipPower(ret
			.Where(o => o.Pid.IsNull(0) == pid)
			.OrderBy(o => o.Iid.Asc)).ToDictList();

			JArray arr = JArray.FromObject(C);

			arr.All(o =>
			{
				long cid = ValueProc.AsLong(o["Id"]);
				JArray ch = GetChildDir(cid);
				if (ch.HasValues)
					((JProperty)(o["Id"].Parent)).AddAfterSelf(new JProperty("children", ch));

				return true;
			});

			return arr;
		}



		/// <summary>
		/// Returns one level under unit pid that mixes stations and sub-units. Stations come from
		/// the unit's station-user rows, kept distinct, and are tagged "S". Their Id is "S" joined
		/// to Buid and StationID, so unit 12 with station 7 gives "S127". Sub-units with BUType
		/// below 4 are tagged "D", with Id "D" plus Iid, and IsFyys 1 is also required when isFyys
		/// is 1. The prefixes keep station and unit ids apart in one tree.
		/// </summary>
		public static JArray GetChildDeptStationList(long pid, int isFyys = 0)
		{
			var ret = dbo.Select(dbr.Sys.TsStation, o => new[]{
				o.StationName.As("text"),new ConstColumn("open").As("state"),new ConstColumn("S").As("NoteType"),o.Iid.As("StationId"),
				new ConstColumn("icon-station").As("iconCls"),o.StationName
			}).Join(dbr.Sys.TsStationUser, (a,b) => a.Iid == b.StationID, o => new[] {(new ConstColumn("S")+o.Buid+o.StationID).As("Id")})
				.Join(dbr.Sys.TsBusinessUnit, (a,b) => dbr.Sys.TsStationUser.Buid == dbr.Sys.TsBusinessUnit.Iid, o => new[] {o.Iid.As("DeptId"),o.BUName.As("DeptName")})
			.Where(dbr.Sys.TsStationUser.Buid == pid).Distinct();


			var C = dbo.SkipPower(ret).ToDictList();

			var clause = new WhereClip();
			clause &= dbr.Sys.TsBusinessUnit.ParentID.IsNull(0) == pid & dbr.Sys.TsBusinessUnit.BUType < 4;
			if (isFyys == 1)
				clause &= dbr.Sys.TsBusinessUnit.IsFyys == 1;

			var ret2 = dbo.Select(dbr.Sys.TsBusinessUnit, o => new[]{
				(new ConstColumn("D") + o.Iid).As("Id"),
				o.BUName.As("Text"),new ConstColumn("closed").As("state"),new ConstColumn("D").As("NoteType"),o.Iid,new ConstColumn("icon-department").As("iconCls")
			});

			var D = dbo.SkipPower(ret2
			.Where(clause)
			.OrderBy(o => o.OrderHierarchyCode.Asc)).ToDictList();

			var re = C.Union(D);

			JArray arr = JArray.FromObject(re);

			arr.All(o =>
			{
				// Station nodes get attributes as a JSON text string with the station and unit ids
				// and names, built by concatenation.
				if (ValueProc.AsString(o["NoteType"]) == "S")
					o["attributes"] = "{\"NoteType\":\"" + o["NoteType"].ToString() + "\",\"StationId\":" + o["StationId"].ToString() + ",\"StationName\":\"" + o["StationName"].ToString() + "\",\"DeptId\":" + o["DeptId"].ToString() + ",\"DeptName\":\"" + o["DeptName"].ToString() + "\"}";

				if (ValueProc.AsString(o["NoteType"]) == "D")
				{
					// Recursion uses the raw Iid column, because "Id" holds the prefixed text.
					long cid = ValueProc.AsLong(o["Iid"]);
					JArray ch = GetChildDeptStationList(cid, isFyys);
					if (ch.HasValues)
						((JProperty)(o["Id"].Parent)).AddAfterSelf(new JProperty("children", ch));
					o["attributes"] = "{\"NoteType\":\"" + o["NoteType"].ToString() + "\"}";
				}


				return true;
			});

			return arr;
		}

		/// <summary>
		/// Returns the root unit of the unit-and-station tree, the unit id, or the top unit when id
		/// is 0 or less, with every level below it attached. Only the first row by
		/// OrderHierarchyCode is used. The root's attributes also carry its Iid, and its "children"
		/// property is always added, even when empty.
		/// </summary>
		public static string GetfullDeptStationList(long id = 0, int isFyys = 0)
		{
			var clause = new WhereClip();
			if (id > 0)
				clause &= dbr.Sys.TsBusinessUnit.Iid == id & dbr.Sys.TsBusinessUnit.BUType < 4;
			else
				clause &= dbr.Sys.TsBusinessUnit.ParentID.IsNull(0) == 0 & dbr.Sys.TsBusinessUnit.BUType < 4;
			if (isFyys == 1)
				clause &= dbr.Sys.TsBusinessUnit.IsFyys == 1;

			var ret2 = dbo.Select(dbr.Sys.TsBusinessUnit, o => new[]{
				(new ConstColumn("D") + o.Iid).As("Id"),
				o.BUName.As("text"),new ConstColumn("closed").As("state"),new ConstColumn("D").As("NoteType"),o.Iid,new ConstColumn("icon-department").As("iconCls")
			});

			var first = dbo.SkipPower(ret2
			.Where(clause)
			.OrderBy(o => o.OrderHierarchyCode.Asc)).ToDictionary();

			JObject fnObj = JObject.FromObject(first);
			fnObj["attributes"]="{\"NoteType\":\""+fnObj["NoteType"].ToString()+"\",\"Iid\":"+fnObj["Iid"].ToString()+"}";

			var child = UCWrapper.GetChildDeptStationList(first["Iid"].AsLong(), isFyys);
			fnObj["Id"].Parent.AddAfterSelf(new JProperty("children", child));

			JArray arr = new JArray();
			arr.Add(fnObj);


			string strJson = JsonHelper.ToJson(arr);
			strJson = strJson.Replace("\"Id\"", "\"id\"").Replace("\"Text\"", "\"text\"").Replace("\"State\"", "\"state\"").Replace("\"IconCls\"", "\"iconCls\"");

			return strJson;
		}



		/// <summary>
		/// Returns a one-node root of the enabled unit tree with BUType below 4 and, when isFyys is
		/// 1, IsFyys 1. A positive id selects that unit, and otherwise the top unit is used. A unit
		/// is "closed" when its BUType is 2 and ChargeCode is 0. ProjGUID is exposed as ProjID,
		/// with 0 when null.
		/// </summary>
		public static string GetFullDepts(long id = 0,int isFyys = 0)
		{
			var clause = new WhereClip();
			if (id > 0)
				clause &= dbr.Sys.TsBusinessUnit.Iid == id & dbr.Sys.TsBusinessUnit.BUType < 4 & dbr.Sys.TsBusinessUnit.IsDisable.IsNull(0)==0;
			else
				clause &= dbr.Sys.TsBusinessUnit.ParentID.IsNull(0) == 0 & dbr.Sys.TsBusinessUnit.BUType < 4 & dbr.Sys.TsBusinessUnit.IsDisable.IsNull(0)==0;

			if (isFyys == 1)
				clause &= dbr.Sys.TsBusinessUnit.IsFyys == 1;

			var ret = dbo.Select(dbr.Sys.TsBusinessUnit, o => new[]{
				o.Iid.As("Id"),o.BUName.As("text"),o.ProjGUID.IsNull(0).As("ProjID"),
				dbo.CaseWhen(o.BUType == 2 & o.ChargeCode == 0,new ConstColumn("closed")).ElseEnd(new ConstColumn("open")).As("state"),
				dbo.CaseWhen(o.BUType == 0,new ConstColumn("icon-company")).WhenThen(o.BUType == 1,new ConstColumn("icon-department"))
				.WhenThen(o.BUType == 2,new ConstColumn("icon-project")).ElseEnd(new ConstColumn("icon-group")).As("iconCls"),o.IsFyysEnd
			});

			var C = dbo.SkipPower(ret
			.Where(clause)
			.OrderBy(o => o.OrderHierarchyCode.Asc)).ToDictionary();

			JObject obj = JObject.FromObject(C);



			var child = UCWrapper.GetChildDepts(ValueProc.AsLong(C["Id"]), isFyys);


			((JProperty)(obj["Id"].Parent)).AddAfterSelf(new JProperty("children", child));

			JArray arr = new JArray();
			arr.Add(obj);


			string strJson = JsonHelper.ToJson(arr);
			strJson = strJson.Replace("\"Id\"", "\"id\"").Replace("\"Text\"", "\"text\"").Replace("\"State\"", "\"state\"").Replace("\"IconCls\"", "\"iconCls\"");

			return strJson;
		}

		/// <summary>
		/// Returns the enabled units under pid with the same filters and columns as GetFullDepts,
		/// and recurses into each one.
		/// </summary>
		public static JArray GetChildDepts(long pid, int isFyys = 0)
		{
			var clause = new WhereClip();
			clause &= dbr.Sys.TsBusinessUnit.ParentID.IsNull(0) == pid & dbr.Sys.TsBusinessUnit.BUType < 4 & dbr.Sys.TsBusinessUnit.IsDisable.IsNull(0)==0;
			if (isFyys == 1)
				clause &= dbr.Sys.TsBusinessUnit.IsFyys == 1;
			var ret = dbo.Select(dbr.Sys.TsBusinessUnit, o => new[]{
				o.Iid.As("Id"),o.BUName.As("Text"),o.ProjGUID.IsNull(0).As("ProjID"),
				dbo.CaseWhen(o.BUType == 2 & o.ChargeCode == 0,new ConstColumn("closed")).ElseEnd(new ConstColumn("open")).As("state"),
				dbo.CaseWhen(o.BUType == 0,new ConstColumn("icon-company")).WhenThen(o.BUType == 1,new ConstColumn("icon-department"))
				.WhenThen(o.BUType == 2,new ConstColumn("icon-project")).ElseEnd(new ConstColumn("icon-group")).As("iconCls"),o.IsFyysEnd
			});

			var C = dbo.SkipPower(ret
			.Where(clause)
			.OrderBy(o => o.OrderHierarchyCode.Asc)).ToDictList();

			JArray arr = JArray.FromObject(C);

			arr.All(o =>
			{
				long cid = ValueProc.AsLong(o["Id"]);
				JArray ch = GetChildDepts(cid, isFyys);
				if (ch.HasValues)
					((JProperty)(o["Id"].Parent)).AddAfterSelf(new JProperty("children", ch));

				return true;

			});

			return arr;
		}

		/// <summary>
		/// Works like GetFullProcessTypeList, but always requires IsVisible 1 and takes leaves only
		/// with IsEnd 1. Without an id, the roots are only the categories whose Fid is null or -1;
		/// an Fid of 0 does not count.
		/// </summary>
		public static string Get_WR_Def(long id = 1,long ouid = 1)
		{
			var clause = new WhereClip();
			if (id > 0)
			{
				clause &= dbr.Wr.TwrDefCls.Iid.IsNull(-1) == id & dbr.Wr.TwrDefCls.BUId == ouid;
			}
			else
			{
				clause &= dbr.Wr.TwrDefCls.Fid.IsNull(-1) == -1 & dbr.Wr.TwrDefCls.BUId == ouid;
			}

			var retC = dbo.Select(dbr.Wr.TwrDefCls, o => new[]{
				o.Iid.As("id"),o.Name.As("text"),o.FullOrderCode.As("OrderCode"),new ConstColumn("opened").As("state"),new ConstColumn("U").As("NoteType")
			});

			var C = dbo.SkipPower(retC
			.Where(dbr.Wr.TwrDefCls.IsEnabled == 1 & dbr.Wr.TwrDefCls.IsVisible == 1 & dbr.Wr.TwrDefCls.IsEnd == 1 & clause)
			.OrderBy(o => o.OrderCode.Asc)).ToDictList();

			var retD = dbo.Select(dbr.Wr.TwrDefCls, o => new[]{
				o.Iid.As("id"),o.Name.As("text"),o.FullOrderCode.As("OrderCode"),new ConstColumn("opened").As("state"),new ConstColumn("D").As("NoteType")
			});

			var D = dbo.SkipPower(retD
			.Where(dbr.Wr.TwrDefCls.IsEnabled == 1 & dbr.Wr.TwrDefCls.IsVisible == 1 & dbr.Wr.TwrDefCls.IsEnd == 0 &  clause)
			.OrderBy(o => o.OrderCode.Asc)).ToDictList();

			var re = C.Union(D);

			JArray arr = JArray.FromObject(re);

			arr.All(o =>
			{
				if (ValueProc.AsString(o["NoteType"]) == "D")
				{
					long cid = ValueProc.AsLong(o["Id"]);
					JArray ch = Get_Child_WR_Def(cid, ouid);
					if (ch.HasValues)
						((JProperty)(o["Id"].Parent)).AddAfterSelf(new JProperty("children", ch));
				}

				return true;
			});

			string strJson = JsonHelper.ToJson(arr);
			strJson = strJson.Replace("\"Id\"", "\"id\"").Replace("\"Text\"", "\"text\"").Replace("\"State\"", "\"state\"");

			return strJson;

		}

		/// <summary>
		/// Builds one level of the visible workflow categories under pid: leaves before groups,
		/// with recursion into groups only.
		/// </summary>
		public static JArray Get_Child_WR_Def(long pid, long ouid)
		{
			//Select
			var clause = new WhereClip();
			clause &= dbr.Wr.TwrDefCls.Fid.IsNull(-1) == pid & dbr.Wr.TwrDefCls.BUId == ouid;

			var retC = dbo.Select(dbr.Wr.TwrDefCls, o => new[]{
				o.Iid.As("id"),o.Name.As("text"),o.FullOrderCode.As("OrderCode"),new ConstColumn("opened").As("state"),new ConstColumn("U").As("NoteType")
			});

			var C = dbo.SkipPower(retC
			.Where(dbr.Wr.TwrDefCls.IsEnabled == 1 & dbr.Wr.TwrDefCls.IsVisible == 1 & dbr.Wr.TwrDefCls.IsEnd == 1 & clause)
			.OrderBy(o => o.OrderCode.Asc)).ToDictList();

			var retD = dbo.Select(dbr.Wr.TwrDefCls, o => new[]{
				o.Iid.As("id"),o.Name.As("text"),o.FullOrderCode.As("OrderCode"),new ConstColumn("opened").As("state"),new ConstColumn("D").As("NoteType")
			});

			var D = dbo.SkipPower(retD
			.Where(dbr.Wr.TwrDefCls.IsEnabled == 1 & dbr.Wr.TwrDefCls.IsVisible == 1 & dbr.Wr.TwrDefCls.IsEnd == 0 & clause)
			.OrderBy(o => o.OrderCode.Asc)).ToDictList();

			var re = C.Union(D);

			JArray arr = JArray.FromObject(re);

			arr.All(o =>
			{
				if (ValueProc.AsString(o["NoteType"]) == "D")
				{
					long cid = ValueProc.AsLong(o["Id"]);
					JArray ch = Get_Child_WR_Def(cid, ouid);
					if (ch.HasValues)
						((JProperty)(o["Id"].Parent)).AddAfterSelf(new JProperty("children", ch));
				}

				return true;
			});

			return arr;
		}

		/// <summary>
		/// Returns the stations and units that the table function reports for the user, with each
		/// row tagged "U" and "opened". Rows are ordered by Seq and then by the default flag, with
		/// the default first.
		/// </summary>
		public static string GetStationAndBUByUserId(long userId, long OuId, long DeptId=-1, int type = 0)
		{
			var ret = dbo.SkipPower(dbo.Select(dbr.FnSStationAndBUByUserId(userId,OuId,DeptId,type), o => new[]{
				o.Iid.As("id"), o.SUName.As("text"), new ConstColumn("opened").As("state"),new ConstColumn("U").As("NoteType")
			}).OrderBy(o => o.Seq.Asc & o.IsDefault.Desc)).ToDictList();

		JArray arr = JArray.FromObject(ret);

		string strJson = JsonHelper.ToJson(arr);
		strJson = strJson.Replace("\"Id\"", "\"id\"").Replace("\"Text\"", "\"text\"").Replace("\"State\"", "\"state\"");

		return strJson;
	}
	/// <summary>
	/// Escapes SQL Server LIKE wildcards by wrapping them in brackets. For example, "a_b%[" becomes
	/// "a[_]b[%][[]". "[" is replaced first. If it were replaced last, the brackets added around
	/// "_" and "%" would be escaped again.
	/// </summary>
	public static string EncodeLikeStr(string str){
		return str.Replace("[", "[[]").Replace("_", "[_]").Replace("%", "[%]");
	}

	//id,code,name,旧汇率
	public static long GetCurrencyInfo(long id, ref string code, ref string name, ref decimal rate)
	{
		// With id 0, this picks the currency flagged IfSys 1, and otherwise the currency with that
		// Iid. It fills code, name and rate and returns the Iid. If nothing matches, it returns 0
		// and leaves the ref values as they were passed.
		long ret = 0;
		var ClauseW = new WhereClip();
		if (id == 0)
		{
			ClauseW &= dbr.Fin.TkCurrency.IfSys == 1;
		}
		else
			ClauseW &= dbr.Fin.TkCurrency.Iid == id;

		XmlDictionary<string,object> C = dbo.Select(dbr.Fin.TkCurrency,o => new[]{
			o.Iid,o.CurrencyCode,o.CurrencyName,o.Rate
		}).Where(ClauseW).ToDictionary();

		if (C != null)
		{
			code = C["CurrencyCode"].ToString();
			name = C["CurrencyName"].ToString();
			rate = ValueProc.AsDecimal(C["Rate"]);
			ret = ValueProc.AsLong(C["Iid"]);
		}

		return ret;
	}








	}
}
