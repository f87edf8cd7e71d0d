/*
 * Serves JSON strings for a shared-group file area: groups, their members and roles, a directory
 * tree under each group, and files attached to those directories. Every public method reads or
 * writes rows through the query builder and returns JSON text; the mutating ones wrap a numeric
 * Code and Message in a MessageModel, where 0 means success, positive codes mean a checked
 * refusal, and -1 carries a caught exception's message. A group owns one root directory through
 * the group-dir link row. Directories chain through Pid and through the path strings FullPath,
 * FullFatherPath and FullPathName. Files are link rows pointing at Annex records. Directory and
 * file names also feed getFileDate, which stores a date parsed from a trailing "_digits" part of
 * the name for Search to filter on.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using MyCmn;
using MyOql;
using MyEnt;
using MyEnt.CdGroup;
using MyEnt.SysGroup;
using MyCon;

using Portal.Areas.OA.Models;

using Newtonsoft.Json.Linq;

namespace PortalBiz
{
	public class CloudBiz
	{
		/// <summary>
		/// Lists the enabled groups the session user may see, as tree nodes carrying the four power
		/// strings and the linked DirId. A system admin gets every enabled group with all powers
		/// set to the constant "CRUD". Anyone else sees only the groups they belong to whose role's
		/// GroupPower contains "R", with powers taken from that role. Because the dir link is a
		/// left join, a group with no linked directory still appears, and a group with several
		/// links appears once per link.
		/// </summary>
		public static string GetGroupList()
		{
			WhereClip wc = new WhereClip();

			List<XmlDictionary<string, object>> list = new List<XmlDictionary<string, object>>();

			if (!MySession.IsSysAdmin())
			{
				list = dbo.Select<TcdGroupRule>(dbr.Cd.TcdGroup
					, o => new ColumnClip[]{
						o.Iid.As("Id"),
						o.Name.As("Text")
					}
				)
				.Join<TcdGroupUserRule>(dbr.Cd.TcdGroupUser, (a, b) => a.Iid == b.GroupId)
				.Join<TcdGroupRoleRule>(dbr.Cd.TcdGroupRole, (a, b) => dbr.Cd.TcdGroupUser.Role == b.Code, o => new ColumnClip[]{
					o.GroupPower.As("GroupPower"),
					o.MemberPower.As("MemberPower"),
					o.DirPower.As("DirPower"),
					o.FilePower.As("FilePower")
				})
				.LeftJoin<TcdGroupDirRule>(dbr.Cd.TcdGroupDir, (a, b) => a.Iid == b.GroupId, o => new ColumnClip[]{
					o.DirId.As("DirId")
				})
				.Where(dbr.Cd.TcdGroup.IsEnabled == 1 & dbr.Cd.TcdGroupUser.UserId == MySession.Get(MySessionKey.UserId, true) & dbr.Cd.TcdGroupRole.GroupPower.Contains("R"))
				.SkipPower()
				.ToDictList();
			}
			else
			{
				list = dbo.Select<TcdGroupRule>(dbr.Cd.TcdGroup, o => new ColumnClip[]{
						o.Iid.As("Id"),
						o.Name.As("Text"),
						new ConstColumn("CRUD").As("GroupPower"),
						new ConstColumn("CRUD").As("MemberPower"),
						new ConstColumn("CRUD").As("DirPower"),
						new ConstColumn("CRUD").As("FilePower")
					}
				)
				.LeftJoin<TcdGroupDirRule>(dbr.Cd.TcdGroupDir, (a, b) => a.Iid == b.GroupId, o => new ColumnClip[]{
					o.DirId.As("DirId")
				})
				.Where(dbr.Cd.TcdGroup.IsEnabled == 1)
				.SkipPower()
				.ToDictList();
			}

			JArray ja = JArray.FromObject(list);
			
			string json = JsonHelper.ToJson(ja);

			// The client expects lowercase id and text keys, so the aliases are renamed in the
			// serialized text. The replace acts on the whole string, including the quotes, so it
			// only hits exact quoted key names.
			json = json.Replace("\"Id\"", "\"id\"")
				.Replace("\"Text\"", "\"text\"");

			return json;
		}

		/// <summary>
		/// Creates a group, makes the caller its "admin" member, and creates and links a root
		/// directory named after the group. The steps must run in this order because each later row
		/// takes the Iid of an entity inserted before it. On success, Info carries the new DirId so
		/// the client can open the root directory.
		/// </summary>
		public static string CreateGroup(string name, string desc = "")
		{
			MessageModel mm = new MessageModel();

			try
			{
				// The name check counts rows regardless of IsEnabled, so a disabled group still
				// blocks a new group with the same name.
				int i = dbo.Select<TcdGroupRule>(dbr.Cd.TcdGroup, o => o.Count())
					.Where(o => o.Name == name)
					.SkipPower()
					.ToScalar();

				if (i > 0)
				{
					mm.Code = 1;
					mm.Message = "该共享群已存在";
				}
				else
				{
					TcdGroupRule.Entity cgReGroup = new TcdGroupRule.Entity
					{
						Name = name,
						Description = desc,
						IsEnabled = 1,
						Creator = MySession.Get(MySessionKey.UserId, true).AsLong(),
						CreatedDate = DateTime.Now
					};

					i = dbo.Insert<TcdGroupRule>(dbr.Cd.TcdGroup, cgReGroup).Execute();

					TcdGroupUserRule.Entity cgReGroupUser = new TcdGroupUserRule.Entity
					{
						GroupId = cgReGroup.Iid,
						UserId = MySession.Get(MySessionKey.UserId, true).AsLong(),
						Role = "admin"
					};

					i = dbo.Insert<TcdGroupUserRule>(dbr.Cd.TcdGroupUser, cgReGroupUser).Execute();

					// A root directory has Pid -1, Level 0 and order code "000". CreateDir builds
					// children from these values, so a first child becomes level 1 with
					// FullOrderCode "000->001".
					TcdDirRule.Entity cReDir = new TcdDirRule.Entity
					{
						Name = name,
						Pid = -1,
						Level = 0,
						IsEnabled = 1,
						FullFatherPath = "",
						FullFatherPathName = "",
						OrderCode = "000",
						FullOrderCode = "000",
						Creator = MySession.Get(MySessionKey.UserId, true).AsLong(),
						CreatedDate = DateTime.Now,
						Modifier = MySession.Get(MySessionKey.UserId, true).AsLong(),
						ModifiedDate = DateTime.Now
					};

					i = dbo.Insert<TcdDirRule>(dbr.Cd.TcdDir, cReDir).Execute();

					TcdGroupDirRule.Entity cgReGroupDir = new TcdGroupDirRule.Entity { GroupId = cgReGroup.Iid, DirId = cReDir.Iid };

					i = dbo.Insert<TcdGroupDirRule>(dbr.Cd.TcdGroupDir, cgReGroupDir).Execute();

					mm.Code = 0;
					mm.Message = "创建共享群成功";
					mm.Info.Add("DirId", cReDir.Iid.ToString());
				}
			}
			catch (Exception ex)
			{
				mm.Code = -1;
				mm.Message = ex.Message;
			}

			return JsonHelper.ToJson(JObject.FromObject(mm));
		}

		/// <summary>
		/// Renames a group and the first directory linked to it, so the two names stay in step. The
		/// duplicate check counts every group with the new name, including this one, so renaming a
		/// group to its current name returns code 2.
		/// </summary>
		public static string ModifyGroup(long id, string name)
		{
			MessageModel mm = new MessageModel();

			try
			{
				TcdGroupRule.Entity cg1 = dbr.Cd.TcdGroup.FindByIid(id);

				if (cg1 != null)
				{
					int i = dbo.Select<TcdGroupRule>(dbr.Cd.TcdGroup, o => o.Count())
						.Where(o => o.Name == name)
						.SkipPower()
						.ToScalar();

					if (i > 0)
					{
						mm.Code = 2;
						mm.Message = "同名共享群已存在";
					}
					else
					{
						i = dbo.Update<TcdGroupRule>(dbr.Cd.TcdGroup, o => o.Name == name,
							o => o.Iid == id
						).Execute();

						// Take(1) picks a single linked directory. If none exists, the scalar
						// comes back as the default and the following update targets that id.
						long dirId = dbo.Select<TcdGroupDirRule>(dbr.Cd.TcdGroupDir, o => o.DirId)
							.Where(o => o.GroupId == id)
							.Take(1)
							.SkipPower()
							.ToScalar();

						i = dbo.Update<TcdDirRule>(dbr.Cd.TcdDir, o => o.Name == name,
							o => o.Iid == dirId
						).Execute();

						mm.Code = 0;
						mm.Message = "修改共享群成功";
					}
				}
				else
				{
					mm.Code = 1;
					mm.Message = "共享群不存在";
				}
			}
			catch (Exception ex)
			{
				mm.Code = -1;
				mm.Message = ex.Message;
			}

			return JsonHelper.ToJson(JObject.FromObject(mm));
		}

		/// <summary>
		/// Deleting only sets IsEnabled to 0, so member, directory and link rows remain. The group
		/// disappears from GetGroupList, which filters on IsEnabled == 1.
		/// </summary>
		public static string DeleteGroup(long id)
		{
			MessageModel mm = new MessageModel();

			try
			{
				TcdGroupRule.Entity cg1 = dbr.Cd.TcdGroup.FindByIid(id);

				if (cg1 != null)
				{
					int i = dbo.Update<TcdGroupRule>(dbr.Cd.TcdGroup, o => o.IsEnabled == 0,
						o => o.Iid == id
					).Execute();

					mm.Code = 0;
					mm.Message = "删除共享群成功";
				}
				else
				{
					mm.Code = 1;
					mm.Message = "共享群不存在";
				}
			}
			catch (Exception ex)
			{
				mm.Code = -1;
				mm.Message = ex.Message;
			}

			return JsonHelper.ToJson(JObject.FromObject(mm));
		}

		/// <summary>
		/// Builds a one-node tree: a "Group" root whose children are the members of group id. Each
		/// child has an attributes object holding type "Member" and the member's role code. Members
		/// are ordered by role code, then by user name.
		/// </summary>
		public static string GetGroupMemberTree(long id)
		{
			XmlDictionary<string, string> dict = new XmlDictionary<string, string>();
			dict["Id"] = "All";
			dict["Text"] = "群成员";
			dict["State"] = "opened";
			dict["IconCls"] = "icon-group";

			JObject jo = JObject.FromObject(dict);

			XmlDictionary<string, string> attributes = new XmlDictionary<string, string>();
			attributes["type"] = "Group";

			// Inserting the attributes property right after the Id property keeps a fixed key
			// order in the output, rather than appending it at the end of the object.
			jo["Id"].Parent.AddAfterSelf(new JProperty("attributes", JObject.FromObject(attributes)));

			//这里没排除自己
			List<XmlDictionary<string, object>> members =
				dbo.Select<TcdGroupUserRule>(dbr.Cd.TcdGroupUser, o => new ColumnClip[] { })
				.Join<TsUserRule>(dbr.Sys.TsUser, (a, b) => a.UserId == b.Iid, o => new ColumnClip[]{
					o.Iid.As("Id"),
					o.UserName.As("Text")
				})
				.Join<TcdGroupRoleRule>(dbr.Cd.TcdGroupRole, (a, b) => a.Role == b.Code, o => new ColumnClip[]{
					o.IconClass.As("IconCls"),
					o.Code.As("Role")
				})
				.Where(o => o.GroupId == id)
				.OrderBy(dbr.Cd.TcdGroupRole.Code.Asc & dbr.Sys.TsUser.UserName.Asc)
				.SkipPower()
				.ToDictList();

			JArray ja = JArray.FromObject(members);

			string userid = MySession.Get(MySessionKey.UserId, true);

			bool exist = false;

			// All is used only to visit each element: the lambda always returns true, so every
			// member is processed. At the same time it records whether the session user is among
			// the members.
			ja.All(o =>
			{
				attributes = new XmlDictionary<string, string>();
				attributes["type"] = "Member";
				attributes["role"] = o["Role"].AsString();

				o["Id"].Parent.AddAfterSelf(new JProperty("attributes", JObject.FromObject(attributes)));

				if (o["Id"].Value<string>() == userid)
				{
					exist = true;
				}

				return true;
			});
			//不存在此用户，且是系统管理员
			if (MySession.IsSysAdmin() && !exist)
			{
				// A system admin who is not a member is still shown as an admin node. This node is
				// written with lowercase keys directly, because the later key replacement only
				// renames the capitalised forms.
				JObject newo = JObject.Parse("{\"id\":"
					+ MySession.Get(MySessionKey.UserId, true)
					+ ",\"attributes\":{\"type\":\"Member\",\"role\":\"admin\"},\"text\":\""
					+ MySession.Get(MySessionKey.UserName, true)
					+ "\",\"iconCls\":\"icon-admin\",\"Role\":\"admin\"}");

				ja.Add(newo);
			}

			jo["Id"].Parent.AddAfterSelf(new JProperty("children", ja));

			JArray ja2 = new JArray();
			ja2.Add(jo);
			
			string json = JsonHelper.ToJson(ja2);

			// Renames the capitalised aliases to the lowercase keys the tree client reads, for the
			// root node and for every child.
			json = json.Replace("\"Id\"", "\"id\"")
				.Replace("\"Text\"", "\"text\"")
				.Replace("\"State\"", "\"state\"")
				.Replace("\"IconCls\"", "\"iconCls\"");

			return json;
		}

		/// <summary>
		/// Adds members from a comma-separated id list with role "member" and reports how many rows
		/// were inserted in SuccNumber. Entries that do not parse as long are skipped. So are ids
		/// already in the group. For example, "5,abc,5" for a non-member 5 inserts 5 once and gives
		/// SuccNumber 1: the second 5 is counted as existing because the first insert has already
		/// run.
		/// </summary>
		public static string AddGroupMember(long groupId, string memberIdstr)
		{
			MessageModel mm = new MessageModel();

			try
			{
				TcdGroupRule.Entity cg1 = dbr.Cd.TcdGroup.FindByIid(groupId);

				if (cg1 != null)
				{
					string[] memberIds = memberIdstr.Split(',');
					int n = 0;

					for (int i = 0; i < memberIds.Length; i++)
					{
						long memberId = 0;

						if (long.TryParse(memberIds[i], out memberId))
						{
							int j = dbo.Select<TcdGroupUserRule>(dbr.Cd.TcdGroupUser, o => o.Count())
								.Where(o => o.GroupId == groupId & o.UserId == memberId)
								.SkipPower()
								.ToScalar();

							if (j == 0)
							{
								TcdGroupUserRule.Entity cgReGroupUser = new TcdGroupUserRule.Entity
								{
									GroupId = groupId,
									UserId = memberId,
									Role = "member"
								};

								int k = dbo.Insert<TcdGroupUserRule>(dbr.Cd.TcdGroupUser, cgReGroupUser).Execute();

								if (k == 1)
								{
									n++;
								}
							}
						}
					}

					mm.Code = 0;
					mm.Message = "添加群成员成功";
					mm.Info.Add("SuccNumber", n.ToString());
				}
				else
				{
					mm.Code = 1;
					mm.Message = "共享群不存在";
				}
			}
			catch (Exception ex)
			{
				mm.Code = -1;
				mm.Message = ex.Message;
			}

			return JsonHelper.ToJson(JObject.FromObject(mm));
		}

		/// <summary>
		/// Changes a member's role. The role code must exist in the role table (code 1 otherwise).
		/// An update that touches no rows means the user is not in the group (code 2).
		/// </summary>
		public static string EditGroupMember(long groupId, long memberId, string role)
		{
			MessageModel mm = new MessageModel();

			try
			{
				TcdGroupRoleRule.Entity gr1 = dbo.Select<TcdGroupRoleRule>(dbr.Cd.TcdGroupRole)
					.Where(o => o.Code == role)
					.Take(1)
					.SkipPower()
					.ToEntity<TcdGroupRoleRule.Entity>();

				if (gr1 != null)
				{
					int i = dbo.Update<TcdGroupUserRule>(dbr.Cd.TcdGroupUser, o => o.Role == role,
						o => o.GroupId == groupId & o.UserId == memberId
					).Execute();

					if (i > 0)
					{
						mm.Code = 0;
						mm.Message = "修改群成员成功";
					}
					else
					{
						mm.Code = 2;
						mm.Message = "共享群不包含此成员";
					}

				}
				else
				{
					mm.Code = 1;
					mm.Message = "成员角色不存在";
				}
			}
			catch (Exception ex)
			{
				mm.Code = -1;
				mm.Message = ex.Message;
			}

			return JsonHelper.ToJson(JObject.FromObject(mm));
		}

		/// <summary>
		/// Removes a member's link row after confirming it exists. The user record itself is not
		/// touched.
		/// </summary>
		public static string DeleteGroupMember(long groupId, long memberId)
		{
			MessageModel mm = new MessageModel();

			try
			{
				TcdGroupUserRule.Entity gu1 = dbo.Select<TcdGroupUserRule>(dbr.Cd.TcdGroupUser)
					.Where(o => o.GroupId == groupId & o.UserId == memberId)
					.Take(1)
					.SkipPower()
					.ToEntity<TcdGroupUserRule.Entity>();

				if (gu1 != null)
				{
					int i = dbo.Delete<TcdGroupUserRule>(dbr.Cd.TcdGroupUser
						, o => o.GroupId == groupId & o.UserId == memberId
					).Execute();

					mm.Code = 0;
					mm.Message = "删除群成员成功";
				}
				else
				{
					mm.Code = 1;
					mm.Message = "共享群不包含此成员";
				}
			}
			catch (Exception ex)
			{
				mm.Code = -1;
				mm.Message = ex.Message;
			}

			return JsonHelper.ToJson(JObject.FromObject(mm));
		}

		/// <summary>
		/// Returns a directory's id, its path strings and its level in Info. Code 1 means no
		/// directory has that id.
		/// </summary>
		public static string GetDirInfo(long id)
		{
			MessageModel mm = new MessageModel();

			try
			{
				TcdDirRule.Entity cd = dbr.Cd.TcdDir.FindByIid(id);

				if (cd != null)
				{
					mm.Info.Add("DirId", cd.Iid.ToString());
					mm.Info.Add("DirPath", cd.FullPath);
					mm.Info.Add("DirPathName", cd.FullPathName);
					mm.Info.Add("Level", cd.Level.ToString());

					mm.Code = 0;
					mm.Message = "目录信息获取成功";
				}
				else
				{
					mm.Code = 1;
					mm.Message = "目录不存在";
				}
			}
			catch (Exception ex)
			{
				mm.Code = -1;
				mm.Message = ex.Message;
			}

			return JsonHelper.ToJson(JObject.FromObject(mm));
		}

		/// <summary>
		/// Lists the enabled child directories and enabled files of directory id, with directories
		/// first, each part sorted separately. Directories and files come from different tables, so
		/// each sort key is mapped to its own column. Any order other than "asc" sorts descending.
		/// A null order counts as ascending only in the default name sort.
		/// </summary>
		public static string GetFileList(long id, string sort, string order)
		{
			OrderByClip dirOrder;
			if (sort == "Creator")
			{
				if (order == "asc")
				{
					dirOrder = dbr.Cd.TcdDir.Creator.Asc;
				}
				else
				{
					dirOrder = dbr.Cd.TcdDir.Creator.Desc;
				}
			}
			else if (sort == "CreatedDate")
			{
				if (order == "asc")
				{
					dirOrder = dbr.Cd.TcdDir.CreatedDate.Asc;
				}
				else
				{
					dirOrder = dbr.Cd.TcdDir.CreatedDate.Desc;
				}
			}
			else if (sort == "Size")
			{
				// Directories have no size column, so a "Size" sort orders them by name ascending
				// whatever the requested order.
				dirOrder = dbr.Cd.TcdDir.Name.Asc;
			}
			else
			{
				if (order == "asc" || order == null)
				{
					dirOrder = dbr.Cd.TcdDir.Name.Asc;
				}
				else
				{
					dirOrder = dbr.Cd.TcdDir.Name.Desc;
				}
			}

			List<XmlDictionary<string, object>> dirs = dbo.Select<TcdDirRule>(dbr.Cd.TcdDir, o => new ColumnClip[]{
				o.Iid.As("Id"),
				o.Name.As("Name"),
				new ConstColumn("Dir").As("Type"),
				o.CreatedDate.As("CreatedDate"),
				o.FullPath.As("Path"),
				o.FullPathName.As("PathName")
			})
			.LeftJoin<TsUserRule>(dbr.Sys.TsUser, (a, b) => a.Creator == b.Iid, o => new ColumnClip[]{
				o.UserName.As("Creator")
			})
			.Where(dbr.Cd.TcdDir.Pid == id & dbr.Cd.TcdDir.IsEnabled == 1)
			.OrderBy(dirOrder)
			.SkipPower()
			.ToDictList();

			JArray ja1 = JArray.FromObject(dirs);

			OrderByClip fileOrder;
			if (sort == "Creator")
			{
				if (order == "asc")
				{
					fileOrder = dbr.Sys.TsUser.UserName.Asc;
				}
				else
				{
					fileOrder = dbr.Sys.TsUser.UserName.Desc;
				}
			}
			else if (sort == "CreatedDate")
			{
				if (order == "asc")
				{
					fileOrder = dbr.Annex.AddTime.Asc;
				}
				else
				{
					fileOrder = dbr.Annex.AddTime.Desc;
				}
			}
			else if (sort == "Size")
			{
				if (order == "asc")
				{
					// Size is cast to Int64 so that it sorts numerically: as text, "9" would sort
					// after "10".
					fileOrder = dbr.Annex.Size.Cast(DbType.Int64).Asc;
				}
				else
				{
					fileOrder = dbr.Annex.Size.Cast(DbType.Int64).Desc;
				}
			}
			else
			{
				if (order == "asc" || order == null)
				{
					fileOrder = dbr.Annex.Name.Asc & dbr.Annex.Ext.Asc;
				}
				else
				{
					fileOrder = dbr.Annex.Name.Desc & dbr.Annex.Ext.Desc;
				}
			}
			
			List<XmlDictionary<string, object>> files = dbo.Select<TcdFileRule>(dbr.Cd.TcdFile, o => new ColumnClip[]{
				new ConstColumn("File").As("Type"),
			})
			.Join<AnnexRule>(dbr.Annex, (a, b) => a.FileId == b.Id, o => new ColumnClip[]{
				o.Id.As("Id"),
				o.Name.As("Name"),
				o.Ext.As("Ext"),
				o.Size.As("Size"),
				o.AddTime.As("CreatedDate")
			})
			.LeftJoin<TsUserRule>(dbr.Sys.TsUser, (a, b) => dbr.Annex.UserID == b.Iid, o => new ColumnClip[]{
				o.UserName.As("Creator")
			})
			.Where(dbr.Cd.TcdFile.DirId == id & dbr.Cd.TcdFile.IsEnabled == 1)
			.OrderBy(fileOrder)
			.SkipPower()
			.ToDictList();

			JArray ja2 = JArray.FromObject(files);

			// Union yields the directory tokens first and then the file tokens, which gives the
			// directories-first listing.
			return JsonHelper.ToJson(ja1.Union(ja2));
		}

		/// <summary>
		/// Creates a child directory under pid. It refuses a name already used by a sibling (code
		/// 2). The new directory inherits its parent's path strings and level plus one, and gets
		/// the next three-digit order code.
		/// </summary>
		public static string CreateDir(long pid, string name)
		{
			MessageModel mm = new MessageModel();

			try
			{
				TcdDirRule.Entity cd1 = dbr.Cd.TcdDir.FindByIid(pid);

				if (cd1 != null)
				{
					int i = dbo.Select<TcdDirRule>(dbr.Cd.TcdDir, o => o.Count())
						.Where(o => o.Name == name & o.Pid == pid)
						.SkipPower()
						.ToScalar();

					if (i > 0)
					{
						mm.Code = 2;
						mm.Message = "该目录已存在";
					}
					else
					{
						XmlDictionary<string, object> dict = dbo.Select<TcdDirRule>(dbr.Cd.TcdDir, o => o.OrderCode.Max().IsNull("000").As("Order"))
							.Where(o => o.Pid == pid)
							.SkipPower()
							.ToDictionary();

						// The new order code is one more than the highest sibling code,
						// left-padded to three digits. For example, max "007" gives 7 + 1 = 8,
						// then "0008", and the last three characters are "008". With no siblings
						// the max is replaced by "000", giving "001". The code only keeps three
						// characters, so 999 + 1 = 1000 becomes "0001000" and then "000".
						string s = "000" + (int.Parse(dict["Order"].AsString()) + 1).AsString();
						s = s.Substring(s.Length - 3);

						TcdDirRule.Entity m = new TcdDirRule.Entity
						{
							Name = name,
							Pid = pid,
							Level = cd1.Level + 1,
							IsEnabled = 1,
							FullFatherPath = cd1.FullPath,
							FullFatherPathName = cd1.FullPathName,
							OrderCode = s,
							FullOrderCode = cd1.FullOrderCode + "->" + s,
							Creator = MySession.Get(MySessionKey.UserId, true).AsLong(),
							CreatedDate = DateTime.Now,
							Modifier = MySession.Get(MySessionKey.UserId, true).AsLong(),
							ModifiedDate = DateTime.Now
						};

						i = dbo.Insert<TcdDirRule>(dbr.Cd.TcdDir, m).Execute();

						DateTime dt;
						// Runs after the insert so the update can target m.Iid. A date is stored
						// only when the name ends in a parseable "_digits" part.
						int j = getFileDate(name, out dt);
						if (j == 0)
						{
							i = dbo.Update<TcdDirRule>(dbr.Cd.TcdDir,
								o => o.DirDate == dt,
								o => o.Iid == m.Iid
							).Execute();
						}

						mm.Code = 0;
						mm.Message = "创建目录成功";
					}
				}
				else
				{
					mm.Code = 1;
					mm.Message = "父目录不存在";
				}
			}
			catch (Exception ex)
			{
				mm.Code = -1;
				mm.Message = ex.Message;
			}

			return JsonHelper.ToJson(JObject.FromObject(mm));
		}

		/// <summary>
		/// Deletes a directory only when no directory row has it as Pid and no file row points at
		/// it. These counts ignore IsEnabled, so disabled children also block deletion.
		/// </summary>
		public static string DeleteDir(long id)
		{
			MessageModel mm = new MessageModel();

			try
			{
				TcdDirRule.Entity d = dbr.Cd.TcdDir.FindByIid(id);

				if (d != null)
				{
					int i = dbo.Select<TcdDirRule>(dbr.Cd.TcdDir, o => o.Count())
						.Where(o => o.Pid == id)
						.SkipPower()
						.ToScalar();

					int j = dbo.Select<TcdFileRule>(dbr.Cd.TcdFile, o => o.Count())
						.Where(o => o.DirId == id)
						.SkipPower()
						.ToScalar();

					if (i > 0 || j >0)
					{
						mm.Code = 2;
						mm.Message = "该目录非空，不允许删除";
					}
					else
					{
						int k = dbo.Delete<TcdDirRule>(dbr.Cd.TcdDir
							, dbr.Cd.TcdDir.Iid == id
						).Execute();

						mm.Code = 0;
						mm.Message = "删除目录成功";
					}
				}
				else
				{
					mm.Code = 1;
					mm.Message = "此目录不存在";
				}
			}
			catch (Exception ex)
			{
				mm.Code = -1;
				mm.Message = ex.Message;
			}

			return JsonHelper.ToJson(JObject.FromObject(mm));
		}

		/// <summary>
		/// Renames a directory, rewrites the FullFatherPathName of its descendants, and recomputes
		/// DirDate from the new name. The sibling duplicate check includes the directory itself, so
		/// keeping the same name returns code 2.
		/// </summary>
		public static string ModifyDir(long id, string name)
		{
			MessageModel mm = new MessageModel();

			try
			{
				TcdDirRule.Entity d = dbr.Cd.TcdDir.FindByIid(id);

				if (d != null)
				{
					int i = dbo.Select<TcdDirRule>(dbr.Cd.TcdDir, o => o.Count())
						.Where(dbr.Cd.TcdDir.Name == name & dbr.Cd.TcdDir.Pid == d.Pid)
						.SkipPower()
						.ToScalar();

					if (i > 0)
					{
						mm.Code = 2;
						mm.Message = "同名目录已存在";
					}
					else
					{
						i = dbo.Update<TcdDirRule>(dbr.Cd.TcdDir,
							o => o.Name == name
								& o.Modifier == MySession.Get(MySessionKey.UserId, true).AsLong()
								& o.ModifiedDate == DateTime.Now,
							o => o.Iid == id
						).Execute();

						// Rewrites every row whose father path name starts with this directory's
						// full path name. Appending "->" to both sides stops a sibling such as
						// "Root->Docs2" from matching "Root->Docs". For example, renaming
						// "Root->Docs" to "Papers" turns a child's father path "Root->Docs->Sub"
						// into "Root->Papers->Sub".
						i = dbo.Update<TcdDirRule>(dbr.Cd.TcdDir,
							o => o.FullFatherPathName == o.FullFatherPathName
								.Replace(d.FullPathName, d.FullFatherPathName + "->" + name),
							o => (o.FullFatherPathName + "->").StringIndex(d.FullPathName + "->") == 1
						).Execute();

						DateTime dt;
						int j = getFileDate(name, out dt);
						if (j == 0)
						{
							i = dbo.Update<TcdDirRule>(dbr.Cd.TcdDir,
								o => o.DirDate == dt,
								o => o.Iid == id
							).Execute();
						}
						else
						{
							// If the new name carries no parseable date, DirDate is cleared so
							// that an old date does not outlive the name it came from.
							i = dbo.Update<TcdDirRule>(dbr.Cd.TcdDir,
								o => o.DirDate == null,
								o => o.Iid == id
							).Execute();
						}

						mm.Code = 0;
						mm.Message = "修改目录成功";
					}
				}
				else
				{
					mm.Code = 1;
					mm.Message = "目录不存在";
				}
			}
			catch (Exception ex)
			{
				mm.Code = -1;
				mm.Message = ex.Message;
			}

			return JsonHelper.ToJson(JObject.FromObject(mm));
		}

		/// <summary>
		/// Links each comma-separated Annex id into directory dirId, renames the Annex to avoid a
		/// clash within the directory, and stores a FileDate parsed from its name. A parse or
		/// lookup failure leaves the ids processed so far linked and returns code -1 through the
		/// outer catch.
		/// </summary>
		public static string AddFile(long dirId, string annexIds)
		{
			MessageModel mm = new MessageModel();

			try
			{
				TcdDirRule.Entity cd1 = dbr.Cd.TcdDir.FindByIid(dirId);

				if (cd1 != null)
				{
					string[] annexIdArr = annexIds.Split(',');

					for (int i = 0; i < annexIdArr.Length; i++)
					{
						try
						{
							long annexId = long.Parse(annexIdArr[i]);

							TcdFileRule.Entity tf = new TcdFileRule.Entity
							{
								DirId = dirId,
								FileId = annexId,
								IsEnabled = 1
							};

							int j = dbo.Insert<TcdFileRule>(dbr.Cd.TcdFile, tf).Execute();

							// The Annex lookup takes an int, so annexId is narrowed here.
							AnnexRule.Entity f = dbr.Annex.FindById((int)annexId);

							j = dbo.Update<AnnexRule>(dbr.Annex,
								o => o.Name == getNewName(dirId, f.Id, f.Name, f.Ext),
								o => o.Id == annexId
							).Execute();
							
							DateTime dt;
							// The date is parsed from f.Name as loaded before the rename, so a
							// "(n)" suffix added by getNewName does not matter. getFileDate would
							// strip it anyway.
							j = getFileDate(f.Name, out dt);
							if (j == 0)
							{
								j = dbo.Update<TcdFileRule>(dbr.Cd.TcdFile,
									o => o.FileDate == dt,
									o => o.Iid == tf.Iid
								).Execute();
							}
						}
						catch (Exception ex)
						{
							throw;
						}
					}

					mm.Code = 0;
					mm.Message = "上传文件成功";
				}
				else
				{
					mm.Code = 1;
					mm.Message = "目录不存在";
				}
			}
			catch (Exception ex)
			{
				mm.Code = -1;
				mm.Message = ex.Message;
			}

			return JsonHelper.ToJson(JObject.FromObject(mm));
		}

		/// <summary>
		/// Returns name unchanged when no other file in dirId with the same extension has it, and
		/// otherwise name with "(k)" appended, where k is one more than the highest numbered copy.
		/// For example, with "report", "report(2)" and "reportx" present, "report" sets n to 0,
		/// "report(2)" sets n to 2, "reportx" is ignored, and the result is "report(3)". With only
		/// "report" present, the result is "report(1)". The file with id is excluded so it never
		/// collides with itself.
		/// </summary>
		private static string getNewName(long dirId, long id, string name, string ext)
		{
			List<XmlDictionary<string, object>> list = dbo.Select<TcdFileRule>(dbr.Cd.TcdFile, o => new ColumnClip[]{
			})
			.Join<AnnexRule>(dbr.Annex, (a, b) => a.FileId == b.Id, o => new ColumnClip[]{
				o.Name.As("Name")
			})
			.Where(dbr.Cd.TcdFile.DirId == dirId & dbr.Annex.Ext == ext & dbr.Annex.Name.Like(name + "%") & dbr.Annex.Id != id)
			.SkipPower()
			.ToDictList();

			int n = -1;
			foreach (XmlDictionary<string, object> dict in list)
			{
				string s = (string)dict["Name"];

				if (s == name)
				{
					if (n < 0)
					{
						n = 0;
					}
				}
				else
				{
					// Only names shaped as name + "(" + digits + ")" count as numbered copies. The
					// text between the brackets must parse as an int, otherwise the entry is
					// ignored.
					if (s[name.Length] == '(' && s[s.Length - 1] == ')')
					{
						int t = -1;
						if (int.TryParse(s.Substring(name.Length + 1, s.Length - name.Length - 2), out t))
						{
							if (t > n)
							{
								n = t;
							}
						}

					}
				}
			}

			if (n >= 0)
			{
				name = name + "(" + (n + 1).AsString() + ")";
			}

			return name;
		}

		/// <summary>
		/// Returns 0 and sets dt when the part of name after its last underscore, ignoring anything
		/// from the first "(", parses as yyyyMMdd, yyyyMM or yyyy in the current culture. Otherwise
		/// it returns -1 with dt at DateTime.MinValue. A name with no underscore always gives -1.
		/// </summary>
		private static int getFileDate(string name, out DateTime dt)
		{
			int j = -1;
			dt = DateTime.MinValue;
			
			string n = name;
			if (name.IndexOf("(") >= 0)
			{
				n = name.Substring(0, name.IndexOf("("));
			}
			if (n.IndexOf("_") >= 0)
			{
				// Reversing the string, cutting at the first underscore and reversing back
				// extracts the text after the last underscore. For "a_b_xyz" this gives "xyz".
				string d = Reverse(n);
				d = d.Substring(0, d.IndexOf("_"));
				d = Reverse(d);
				string[] s = { "yyyyMMdd", "yyyyMM", "yyyy" };
				if (DateTime.TryParseExact(d, s, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out dt))
				{
					j = 0;
				}
			}

			return j;
		}

		private static string Reverse(string s)
		{
			char[] charArray = s.ToCharArray();
			Array.Reverse(charArray);
			return new string(charArray);
		}
		
		/// <summary>
		/// Renames the Annex record id by splitting the new name at its last dot into Name and Ext,
		/// then recomputes the FileDate of every link row for that file. The duplicate check
		/// compares Name + Ext of the files in dirId with the full new name.
		/// </summary>
		public static string ModifyFile(long id, string name, long dirId)
		{
			MessageModel mm = new MessageModel();

			try
			{
				TcdDirRule.Entity d = dbr.Cd.TcdDir.FindByIid(dirId);

				if (d != null)
				{
					int i = dbo.Select<TcdFileRule>(dbr.Cd.TcdFile, o => o.Count())
						.Join<AnnexRule>(dbr.Annex, (a, b) => a.FileId == b.Id)
						.Where(dbr.Cd.TcdFile.DirId == dirId & dbr.Annex.Name + dbr.Annex.Ext == name)
						.SkipPower()
						.ToScalar();

					if (i > 0)
					{
						mm.Code = 2;
						mm.Message = "同名文件已存在";
					}
					else
					{
						string[] nameArr = name.Split('.');

						// "a.b.txt" gives name "a.b" and extension ".txt". A name with no dot,
						// such as "readme", gives an empty extension.
						string fileName = nameArr.Length > 1 ? string.Join(".", nameArr, 0, nameArr.Length - 1) : nameArr[0];
						string fileExt = "";
						if (nameArr.Length > 1)
						{
							fileExt = "." + nameArr[nameArr.Length - 1];
						}

						i = dbo.Update<AnnexRule>(dbr.Annex,
							o => o.Name == fileName & o.Ext == fileExt,
							o => o.Id == id
						).Execute();

						DateTime dt;
						int j = getFileDate(fileName, out dt);
						if (j == 0)
						{
							i = dbo.Update<TcdFileRule>(dbr.Cd.TcdFile,
								o => o.FileDate == dt,
								o => o.FileId == id
							).Execute();
						}
						else
						{
							// With no parseable date in the new name, FileDate is cleared on the
							// link rows.
							i = dbo.Update<TcdFileRule>(dbr.Cd.TcdFile,
								o => o.FileDate == null,
								o => o.FileId == id
							).Execute();
						}

						mm.Code = 0;
						mm.Message = "修改文件名成功";
					}
				}
				else
				{
					mm.Code = 1;
					mm.Message = "目录不存在";
				}
			}
			catch (Exception ex)
			{
				mm.Code = -1;
				mm.Message = ex.Message;
			}

			return JsonHelper.ToJson(JObject.FromObject(mm));
		}

		/// <summary>
		/// Removes only the link row between the file and dirId. The Annex record stays, so the
		/// file can remain linked elsewhere.
		/// </summary>
		public static string DeleteFile(long dirId, long id)
		{
			MessageModel mm = new MessageModel();

			try
			{
				TcdFileRule.Entity tf1 = dbo.Select<TcdFileRule>(dbr.Cd.TcdFile)
					.Where(o => o.FileId == id & o.DirId == dirId)
					.SkipPower()
					.ToEntity<TcdFileRule.Entity>();

				if (tf1 != null)
				{
					int i = dbo.Delete<TcdFileRule>(dbr.Cd.TcdFile, dbr.Cd.TcdFile.Iid == tf1.Iid).Execute();

					mm.Code = 0;
					mm.Message = "删除文件成功";
				}
				else
				{
					mm.Code = 1;
					mm.Message = "此文件不存在";
				}
			}
			catch (Exception ex)
			{
				mm.Code = -1;
				mm.Message = ex.Message;
			}

			return JsonHelper.ToJson(JObject.FromObject(mm));
		}

		/// <summary>
		/// Searches by name substring below a group's root directory, optionally bounded by the
		/// stored dir and file dates, and returns directories first, then files. Each result
		/// carries Pid and the parent's name as PName.
		/// </summary>
		public static string Search(string groupId, string str, string dateStart, string dateEnd)
		{
			// Finds the root directory linked to the group. Its id anchors the path-prefix filters
			// below.
			long dirId = dbo.Select<TcdGroupDirRule>(dbr.Cd.TcdGroupDir, o => o.DirId)
				.Join<TcdGroupRule>(dbr.Cd.TcdGroup, (a, b) => a.GroupId == b.Iid)
				.Where(dbr.Cd.TcdGroup.Iid == groupId)
				.Take(1)
				.ToScalar();

			WhereClip wc1 = new WhereClip();

			WhereClip wc2 = new WhereClip();
			
			// A date bound is added only when the text parses. With neither bound, wc1 and wc2
			// stay empty and add no condition. With a bound, rows whose date is null do not match
			// it.
			DateTime dts;
			if (DateTime.TryParse(dateStart, out dts))
			{
				wc1 &= dbr.Cd.TcdDir.DirDate >= dts;
				wc2 &= dbr.Cd.TcdFile.FileDate >= dts;
			}
			
			DateTime dte;
			if (DateTime.TryParse(dateEnd, out dte))
			{
				wc1 &= dbr.Cd.TcdDir.DirDate <= dte;
				wc2 &= dbr.Cd.TcdFile.FileDate <= dte;
			}
			
			List<XmlDictionary<string, object>> dirs = dbo.Select<TcdDirRule>(dbr.Cd.TcdDir, o => new ColumnClip[]{
				o.Iid.As("Id"),
				o.Name.As("Name"),
				new ConstColumn("Dir").As("Type"),
				o.CreatedDate.As("CreatedDate"),
				o.FullPath.As("Path"),
				o.FullPathName.As("PathName"),
				o.Pid.As("Pid")
			})
			.LeftJoin<TsUserRule>(dbr.Sys.TsUser, (a, b) => a.Creator == b.Iid, o => new ColumnClip[]{
				o.UserName.As("Creator")
			})
			.LeftJoin<TcdDirRule>(dbo.As<TcdDirRule>(dbr.Cd.TcdDir, "TcdDir2"), (a, b) => a.Pid == b.Iid.FromTable("TcdDir2"), o => new ColumnClip[]{
				o.Name.FromTable("TcdDir2").As("PName")
			})
			.Where(dbr.Cd.TcdDir.Name.Like("%" + str + "%") & dbr.Cd.TcdDir.IsEnabled == 1 & (dbr.Cd.TcdDir.FullFatherPath + "->").Like(dirId.AsString() + "->%") & wc1)
			.SkipPower()
			.ToDictList();

			JArray ja1 = JArray.FromObject(dirs);

			List<XmlDictionary<string, object>> files = dbo.Select<TcdFileRule>(dbr.Cd.TcdFile, o => new ColumnClip[]{
				new ConstColumn("File").As("Type"),
				o.DirId.As("Pid")
			})
			.Join<AnnexRule>(dbr.Annex, (a, b) => a.FileId == b.Id, o => new ColumnClip[]{
				o.Id.As("Id"),
				o.Name.As("Name"),
				o.Ext.As("Ext"),
				o.Size.As("Size"),
				o.AddTime.As("CreatedDate")
			})
			.Join<TcdDirRule>(dbr.Cd.TcdDir, (a, b) => a.DirId == b.Iid, o => new ColumnClip[]{
				o.Name.As("PName")
			})
			.LeftJoin<TsUserRule>(dbr.Sys.TsUser, (a, b) => dbr.Annex.UserID == b.Iid, o => new ColumnClip[]{
				o.UserName.As("Creator")
			})
			.Where((dbr.Annex.Name + dbr.Annex.Ext).Like("%" + str + "%") & dbr.Cd.TcdFile.IsEnabled == 1 & (dbr.Cd.TcdDir.FullPath + "->").Like(dirId.AsString() + "->%") & wc2)
			.SkipPower()
			.ToDictList();

			JArray ja2 = JArray.FromObject(files);

			return JsonHelper.ToJson(ja1.Union(ja2));
		}
	}
}
