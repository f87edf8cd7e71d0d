/*
 * Serves a business unit's work contact sheets as JSON strings or numeric result codes. It lists
 * sheets with filters and paging, loads one sheet after a permission check, saves it, soft-deletes
 * it, changes its status and keeps its attachment links in line. Each query method builds a
 * WhereClip of conditions and runs a MyOql select, with left joins that add display names. It then
 * serializes the dictionary rows through JArray and JsonHelper. GetContact calls CheckContact
 * before reading, and the current user is read from MySession for checks and modifier stamps.
 * SaveAnnex needs the contact id that SaveContact returns for a new sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MyCmn;
using MyOql;
using MyEnt;
using MyCon;
using Newtonsoft.Json.Linq;
using Portal.Areas.OA.Models;

namespace PortalBiz
{
    /// <summary>
    /// All members are static and the class has no fields, so calls share no state other than the
    /// database and the session.
    /// </summary>
    public  class ContactBiz
    {
        #region 状态管理
        /// <summary>
        /// 获取所有状态
        /// </summary>
        /// <returns></returns>
        public static string AllContactStatus()
        {
            string retVal = "";

            // Reads every status row ordered by Code and shapes each one as a node record. Code
            // becomes Id, Name becomes Text, and every row gets the constant State "opened" and
            // the constant NoteType "U".
            List<XmlDictionary<string, object>> dictList = MyOql.dbo.SkipPower<SelectClip<WrGroup.TwrContactStatusRule>>
            (
                MyOql.dbo.Select(MyEnt.dbr.Wr.TwrContactStatus,
                    o => new ColumnClip[]
                    { 
                        o.Code.As("Id") ,
                        o.Name.As("Text") ,
                        new ConstColumn("opened" ).As("State") ,
                        new ConstColumn("U" ).As("NoteType") 
                    }
                )
                .OrderBy(o => o.Code.Asc)
            ).ToDictList();
            JArray jaArray = JArray.FromObject(dictList);
            retVal = JsonHelper.ToJson(jaArray);
            // Lower-cases three key names by replacing their quoted text in the serialized JSON;
            // NoteType keeps its upper-case first letter.
            retVal = retVal.Replace("\"Id\"", "\"id\"").Replace("\"Text\"", "\"text\"").Replace("\"State\"", "\"state\"");
            return retVal;
        }

        #endregion

        #region 检验并获取工作联系单
        /// <summary>
        /// 查询工作联系单
        /// </summary>
        /// <returns></returns>
        public static string ContactQuery(int page = 1, int rows = 20, long ouid = 0, string Subject = "", string Id = "", string DefId = "", string CreatorId = "", string StatusCode = "")
        {
            // Every result is limited to the given business unit and to rows with IsEnabled 1.
            // With ouid left at its default of 0, only rows whose BUId is 0 match.
            WhereClip wcQuery = new WhereClip();
            wcQuery &= dbr.Wr.TwrContact.BUId == ouid;
            wcQuery &= dbr.Wr.TwrContact.IsEnabled == 1;

            // Subject is a contains match: "plan" becomes LIKE '%plan%'. Null or empty skips the
            // filter.
            if (Subject != null && Subject != "")
            {
                wcQuery &= dbr.Wr.TwrContact.Subject.Like("%" + Subject + "%");
            }
            // The literal text "null" is treated like an empty value, so the filter is skipped.
            // Any other non-numeric text makes int.Parse throw a FormatException.
            if (Id != null && Id != "" && Id != "null")
            {
                wcQuery &= dbr.Wr.TwrContact.Iid == int.Parse(Id);
            }
            if (DefId != null && DefId != "" && DefId != "null")
            {
                wcQuery &= dbr.Wr.TwrContact.DefId == int.Parse(DefId);
            }
            if (CreatorId != null && CreatorId != "" && CreatorId != "null")
            {
                wcQuery &= dbr.Wr.TwrContact.Creator == int.Parse(CreatorId);
            }
            if (StatusCode != null && StatusCode != "" && StatusCode != "null")
            {
                wcQuery &= dbr.Wr.TwrContact.Status == int.Parse(StatusCode);
            }

            // The left joins add the definition name as Def, the creator's user name as Creator
            // and the status name as Status. Sheets are kept even when a related row is missing,
            // and that column is then empty. Rows are ordered newest-modified first before paging.
            List<XmlDictionary<string, object>> dictList1 = MyOql.dbo.SkipPower<SelectClip<WrGroup.TwrContactRule>>
            (MyOql.dbo
                .Select(MyEnt.dbr.Wr.TwrContact,
                    o => new ColumnClip[]
                    {
                        o.Iid.As("Iid"),
                        o.Subject.As("Subject"),
                        o.Content.As("Content"),
                        o.Advice.As("Advice"),
                        o.Status.As("StatusCode"),
                        o.DefId.As("DefId"),
                        o.Creator.As("CreatorId"),
                        o.CreatedDate.As("CreatedDate"),
                        o.Modifier.As("ModifierId"),
                        o.ModifiedDate.As("ModifiedDate")
                    }
                )
                .LeftJoin<WrGroup.TwrDefRule>(MyEnt.dbr.Wr.TwrDef, (a, b) => a.DefId == b.Iid,
                    o => new ColumnClip[]
                    {
                        o.Name.As("Def"),
                    }
                )
                .LeftJoin<SysGroup.TsUserRule>(MyEnt.dbr.Sys.TsUser, (a, b) => a.Creator == b.Iid,
                    o => new ColumnClip[]
                    {
                        o.UserName.As("Creator"),
                    }
                )
                .LeftJoin<WrGroup.TwrContactStatusRule>(MyEnt.dbr.Wr.TwrContactStatus, (a, b) => a.Status == b.Code,
                    o => new ColumnClip[]
                    {
                        o.Name.As("Status"),
                    }
                )
                .Where(wcQuery).OrderBy(o => o.ModifiedDate.Desc)
                .Skip((page - 1) * rows)
                .Take(rows)
            ).ToDictList();

            JArray joArray = JArray.FromObject(dictList1);

            // The total uses the same wcQuery without joins or paging, so "total" counts every
            // match while "rows" holds one page. For example, page 3 with rows 20 skips 40 rows,
            // and total might still be 95.
            int iTotalCount = ValueProc.AsInt(MyOql.dbo
                .Select(dbr.Wr.TwrContact, o => o.Count())
                .Where(wcQuery)
                .ToScalar());

            // The result has the shape {"total": n, "rows": [...]}, as a paged grid expects.
            JObject jo = new JObject();
            jo.Add(new JProperty("total", iTotalCount));
            jo.Add(new JProperty("rows", joArray));

            return JsonHelper.ToJson(jo);
        }
		        /// <summary>
        /// 查询工作联系单
        /// </summary>
        /// <returns></returns>
        public static string ContactTemplateQuery(int page = 1, int rows = 20, long ouid = 0, string Subject = "", string Id = "",string ContactType="", string CreatorId = "", string StatusCode = "")
        {
            // Works like ContactQuery, with two differences: the second filter compares the Type
            // text instead of a parsed DefId, and the Type column is returned as well.
            WhereClip wcQuery = new WhereClip();
            wcQuery &= dbr.Wr.TwrContact.BUId == ouid;
            wcQuery &= dbr.Wr.TwrContact.IsEnabled == 1;

            if (Subject != null && Subject != "")
            {
                wcQuery &= dbr.Wr.TwrContact.Subject.Like("%" + Subject + "%");
            }
            if (Id != null && Id != "" && Id != "null")
            {
                wcQuery &= dbr.Wr.TwrContact.Iid == int.Parse(Id);
            }
            if (ContactType != null && ContactType != "" && ContactType != "null")
            {
                // ContactType is compared as text, so it is never parsed and cannot throw here.
                wcQuery &= dbr.Wr.TwrContact.Type == ContactType;
            }
            if (CreatorId != null && CreatorId != "" && CreatorId != "null")
            {
                wcQuery &= dbr.Wr.TwrContact.Creator == int.Parse(CreatorId);
            }
            // Besides empty and "null", the value "-1" also means no status filter, so every
            // status is returned.
            if (StatusCode != null && StatusCode != "" && StatusCode != "null" && StatusCode !="-1")
            {
                wcQuery &= dbr.Wr.TwrContact.Status == int.Parse(StatusCode);
            }

            // Same joins, ordering and paging as ContactQuery. Type is selected without an alias
            // and keeps its column name in each row.
            List<XmlDictionary<string, object>> dictList1 = MyOql.dbo.SkipPower<SelectClip<WrGroup.TwrContactRule>>
            (MyOql.dbo
                .Select(MyEnt.dbr.Wr.TwrContact,
                    o => new ColumnClip[]
                    {
                        o.Iid.As("Iid"),
                        o.Subject.As("Subject"),
                        o.Content.As("Content"),
                        o.Advice.As("Advice"),
                        o.Status.As("StatusCode"),
                        o.DefId.As("DefId"),
                        o.Creator.As("CreatorId"),
                        o.CreatedDate.As("CreatedDate"),
                        o.Modifier.As("ModifierId"),
                        o.ModifiedDate.As("ModifiedDate"),
                        o.Type
                    }
                )
                .LeftJoin<WrGroup.TwrDefRule>(MyEnt.dbr.Wr.TwrDef, (a, b) => a.DefId == b.Iid,
                    o => new ColumnClip[]
                    {
                        o.Name.As("Def"),
                    }
                )
                .LeftJoin<SysGroup.TsUserRule>(MyEnt.dbr.Sys.TsUser, (a, b) => a.Creator == b.Iid,
                    o => new ColumnClip[]
                    {
                        o.UserName.As("Creator"),
                    }
                )
                .LeftJoin<WrGroup.TwrContactStatusRule>(MyEnt.dbr.Wr.TwrContactStatus, (a, b) => a.Status == b.Code,
                    o => new ColumnClip[]
                    {
                        o.Name.As("Status"),
                    }
                )
                .Where(wcQuery).OrderBy(o => o.ModifiedDate.Desc)
                .Skip((page - 1) * rows)
                .Take(rows)
            ).ToDictList();

            JArray joArray = JArray.FromObject(dictList1);

            // The count shares wcQuery with the page query, so both apply the same Type and status
            // filters.
            int iTotalCount = ValueProc.AsInt(MyOql.dbo
                .Select(dbr.Wr.TwrContact, o => o.Count())
                .Where(wcQuery)
                .ToScalar());

            JObject jo = new JObject();
            jo.Add(new JProperty("total", iTotalCount));
            jo.Add(new JProperty("rows", joArray));

            return JsonHelper.ToJson(jo);
        }

        /// <summary>
        /// 验证工作联系单您是否有权查看或修改
        /// </summary>
        /// <returns>bool</returns>
        public static bool CheckContact(long Id, string Type)
        {
            // The check fails unless one of the two branches below sets it.
            bool retVal = false;
            // The current user's id is read from the session and converted with ValueProc.AsLong.
            long userId = ValueProc.AsLong(MySession.Get(MySessionKey.UserId, true));
            int databaseCount = ValueProc.AsInt(MyOql.dbo.SkipPower<SelectClip<SysGroup.TsUserRule>>(MyOql.dbo
                .Select(dbr.Sys.TsUser, o => o.Count())
                .Where(dbr.Sys.TsUser.Iid == userId & dbr.Sys.TsUser.IsAdmin == 1))
                .ToScalar());

            // A user whose TsUser row has IsAdmin 1 passes for any Type and any Id.
            if (databaseCount > 0)
            { retVal = true; }
            else
            {
                // Other users pass only when Type is "read" or "modify" and they are the Creator
                // of that sheet; any other Type returns false. This count ignores IsEnabled and
                // BUId.
                if (Type == "read" || Type == "modify")
                {
                    databaseCount = ValueProc.AsInt(MyOql.dbo
                    .Select(MyEnt.dbr.Wr.TwrContact, o => o.Count())
                    .Where(dbr.Wr.TwrContact.Creator == userId & dbr.Wr.TwrContact.Iid == Id)
                    .ToScalar());

                    if (databaseCount > 0)
                    {
                        retVal = true;
                    }
                }
            }
            return retVal;
        }


        /// <summary>
        /// 根据Id、BUId获取工作联系单实体对象
        /// </summary>
        public static int GetContact(long Id, long ouid, ref string Data)
        {
            // Returns 0 with the sheet as JSON in Data, or 1 with a message in Data.
            ContactModel contactModel = null;
            WhereClip wcQuery;

            // Id -1 means a new, unsaved sheet: ContactModel is built from ouid with no permission
            // check and no database read.
            if (Id == -1)
            {
                //如果Id=-1则创建新对象
                contactModel = new ContactModel(ouid);
            }
            else
            {
                // ouid plays no part in the read. The sheet is found by Iid and IsEnabled 1 only,
                // after CheckContact allows "read".
                if (CheckContact(Id, "read"))
                {
                    //获取要返回值
                    wcQuery = new WhereClip();
                    wcQuery &= dbr.Wr.TwrContact.IsEnabled == 1;
                    wcQuery &= dbr.Wr.TwrContact.Iid == Id;

                    // The user table is joined twice. The second join uses the alias "TSUser2" so
                    // the modifier's name comes back as Modifier, separate from Creator. The
                    // attachment join gathers the AnnexId values of "Contact" links with JoinStr
                    // into AnnexFiles. AutoGroup groups the remaining columns so that one row per
                    // sheet is left.
                    SelectClip<WrGroup.TwrContactRule> sc = dbo
                                .SkipPower<SelectClip<WrGroup.TwrContactRule>>(dbo
                                .Select<WrGroup.TwrContactRule>(dbr.Wr.TwrContact,
                                o => new ColumnClip[] {
                                o.Iid.As("Iid"),
                                o.BUId,
                                o.Subject.As("Subject"),
                                o.Content.As("Content"),
                                o.Advice.As("Advice"),
                                o.Status.As("StatusCode"),
                                o.DefId.As("DefId"),
                                o.Creator.As("CreatorId"),
                                o.CreatedDate.As("CreatedDate"),
                                o.Modifier.As("ModifierId"),
                                o.ModifiedDate.As("ModifiedDate"),
                                o.Type
                                }
                ).LeftJoin<WrGroup.TwrDefRule>(MyEnt.dbr.Wr.TwrDef, (a, b) => a.DefId == b.Iid,
                    o => new ColumnClip[]
                    {
                        o.Name.As("Def"),
                    }
                )
                .LeftJoin<SysGroup.TsUserRule>(MyEnt.dbr.Sys.TsUser, (a, b) => a.Creator == b.Iid,
                    o => new ColumnClip[]
                    {
                        o.UserName.As("Creator"),
                    }
                )
                .LeftJoin<SysGroup.TsUserRule>(MyOql.dbo.As<SysGroup.TsUserRule>(MyEnt.dbr.Sys.TsUser,"TSUser2"), (a, b) => a.Modifier == b.Iid.FromTable("TSUser2"),
                    o => new ColumnClip[]
                    {
                        o.UserName.FromTable("TSUser2").As("Modifier"),
                    }
                )
                .LeftJoin<WrGroup.TwrContactStatusRule>(MyEnt.dbr.Wr.TwrContactStatus, (a, b) => a.Status == b.Code,
                    o => new ColumnClip[]
                    {
                        o.Name.As("Status"),
                    }
                )
                            .LeftJoin<SysGroup.TsBusinessAnnexRule>(dbr.Sys.TsBusinessAnnex, (a, b) => a.Iid == b.BusinessId & b.Type == "Contact",
                            o => new ColumnClip[] {
                                MyEnt_Extend.JoinStr(o.AnnexId).As("AnnexFiles"),
                                })
                                .Where(wcQuery).AutoGroup()
                            .OrderBy(o => o.CreatedDate.Desc)
                        );
                    // The joined row is mapped onto ContactModel by column alias, which is why the
                    // aliases match the model's names.
                    contactModel = sc.ToEntity<ContactModel>();

                }
            }

            int retVal = -1;
            // contactModel stays null when the check fails, and the method then reports code 1.
            if (contactModel != null)
            {
                JObject jo = JObject.FromObject(contactModel);
                Data = JsonHelper.ToJson(jo);
                retVal = 0;
            }
            else
            {
                retVal = 1;
                // Missing and forbidden sheets get the same message, so a caller cannot tell them
                // apart.
                Data = "工作联系单不存在，或您无权查看";
            }

            return retVal;
        }

        /// <summary>
        /// Lists the attachment files linked to a contact through TsBusinessAnnex rows of Type
        /// "Contact". The inner join drops links whose Annex row is missing. Url is the download
        /// page path with the file id appended, for example id 12 gives
        /// "/Portal/OA/FM/Download.aspx?id=12".
        /// </summary>
        public static string GetAnnex(long id)
        {
            List<XmlDictionary<string, object>> dictList = dbo.SkipPower<SelectClip<AnnexRule>>
            (dbo
                .Select(dbr.Annex,
                    o => new ColumnClip[]
                    { 
                        o.Id.As("Id") ,
                        o.Name.As("Name") ,
                        o.Size.As("Size"),
                        ("/Portal/OA/FM/Download.aspx?id=" + o.Id).As("Url")
                        
                    }
                ).Join<SysGroup.TsBusinessAnnexRule>(dbr.Sys.TsBusinessAnnex, (a, b) => a.Id == b.AnnexId)
                .Where(dbr.Sys.TsBusinessAnnex.Type == "Contact" & dbr.Sys.TsBusinessAnnex.BusinessId == id)
            ).ToDictList();
            JArray jaArray = JArray.FromObject(dictList);
            string retVal = JsonHelper.ToJson(jaArray);
            // The keys are lower-cased by text replacement, as in AllContactStatus.
            retVal = retVal.Replace("\"Id\"", "\"id\"").Replace("\"Name\"", "\"name\"").Replace("\"Size\"", "\"size\"").Replace("\"Url\"", "\"url\"");
            return retVal;
		}
        #endregion

        #region 保存工作联系单

        /// <summary>
        /// 保存工作联系单
        /// </summary>
        public static long SaveContact(ContactModel d)
        {
            int affectedRowCount = 0;
            // id starts as the model's Iid and is replaced by the new row's id on insert, so
            // callers always get the id the sheet is stored under.
            long id = d.Iid;
            // Whether the sheet is inserted or updated depends only on whether a row with d.Iid is
            // found.
            WrGroup.TwrContactRule.Entity databaseData = dbr.Wr.TwrContact.FindByIid(d.Iid);
            //如果数据库中不存此工作联系单，则append方式，否则update方式
            if (databaseData == null)
            {
                // On insert, the unit, creator, creation date and Type come from the model. The
                // modifier and modification time come from the session and the clock.
                WrGroup.TwrContactRule.Entity e = new WrGroup.TwrContactRule.Entity();
                e.BUId = d.BUId;
                e.Subject = d.Subject;
                e.Content = d.Content;
                e.Advice = d.Advice;
                e.Status = d.StatusCode;
                e.DefId = d.DefId;

                e.IsEnabled = d.IsEnabled;
                e.Creator = d.CreatorId;
                e.CreatedDate = d.CreatedDate;
                e.Type = d.Type;

                e.Modifier = ValueProc.AsLong(MySession.Get(MySessionKey.UserId, true));
                e.ModifiedDate = DateTime.Now;


                affectedRowCount = dbo.Insert(dbr.Wr.TwrContact, e).Execute();
                // The id is read from the entity after Execute. SaveAnnex needs this id to link
                // attachments to a new sheet.
                id = e.Iid;

            }
            else
            {
                // The update writes only the listed fields plus the modifier and the time, and
                // matches on Iid alone. BUId, Creator, CreatedDate and Type keep their stored
                // values.
                affectedRowCount = dbo.Update(dbr.Wr.TwrContact,
                        o => o.Subject == d.Subject
                        & o.Content == d.Content
                        & o.Advice == d.Advice
                        & o.Status == d.StatusCode
                        & o.DefId == d.DefId

                        & o.IsEnabled == d.IsEnabled
                        & o.Modifier == ValueProc.AsLong(MySession.Get(MySessionKey.UserId, true))
                        & o.ModifiedDate == DateTime.Now
                        , o => o.Iid == d.Iid
                        ).Execute();
            }
            return id;
        }
        #endregion

        #region 保存附件
        /// <summary>
        /// 保存附件
        /// </summary>
        /// <param name="ContactId"></param>
        /// <param name="UploadFileIds"></param>
        public static void SaveAnnex(long ContactId, string UploadFileIds)
        {

            // Entries that do not parse as long are dropped, so "5,abc,7" gives [5, 7]. Null or
            // empty input gives an empty list, which removes every existing link below.
            List<long> uploadFileIdsList = new List<long>();
            if (UploadFileIds != null && UploadFileIds != "")
            {
                string[] uploadFileIdText = UploadFileIds.Split(new char[] { ',' });
                foreach (string item in uploadFileIdText)
                {
                    long value = new long();
                    if (long.TryParse(item, out value))
                    {
                        uploadFileIdsList.Add(value);
                    }
                }
            }
            uploadFileIdsList.Sort();

            List<long> databaseFileIdsList = new List<long>();
            // Reads the annex ids now linked to the contact. The join to TwrContact means links to
            // a contact id with no TwrContact row are not seen.
            List<string> databaseFileIdText = MyOql.dbo.SkipPower<SelectClip<SysGroup.TsBusinessAnnexRule>>
                    (MyOql.dbo
                        .Select(dbr.Sys.TsBusinessAnnex,
                            o => new ColumnClip[]
                            {
                                o.AnnexId
                            }
                        )
                        .Join<WrGroup.TwrContactRule>(dbr.Wr.TwrContact, (a, b) => a.BusinessId == b.Iid & a.Type == "Contact")
                        .Where(dbr.Wr.TwrContact.Iid == ContactId)
                    ).ToEntityList("");
            foreach (string item in databaseFileIdText)
            {
                long value = new long();
                if (long.TryParse(item, out value))
                {
                    databaseFileIdsList.Add(value);
                }
            }

            databaseFileIdsList.Sort();

            WhereClip wcDelete = new WhereClip();
            // Deletes the links that are in the database but not in the upload. With database [3,
            // 5, 7] and upload [5, 7, 9], only 3 is removed.
            wcDelete &= dbr.Sys.TsBusinessAnnex.Type == "Contact" & dbr.Sys.TsBusinessAnnex.BusinessId == ContactId
                           & dbr.Sys.TsBusinessAnnex.AnnexId.In(databaseFileIdsList.Except(uploadFileIdsList)
                           .ToArray());
            MyOql.dbo.Delete(dbr.Sys.TsBusinessAnnex, wcDelete).Execute();

            // Adds the links that are uploaded but not yet stored; in the same example, only 9 is
            // inserted. Except also removes duplicates, so "9,9" inserts a single link.
            foreach (long Id in uploadFileIdsList.Except(databaseFileIdsList).ToList())
            {
                SysGroup.TsBusinessAnnexRule.Entity e = new SysGroup.TsBusinessAnnexRule.Entity();
                e.AnnexId = Id ;
                e.Type = "Contact";
                e.BusinessId = ContactId;

                MyOql.dbo.Insert(dbr.Sys.TsBusinessAnnex, e).Execute();
            }
        }
        #endregion

        #region 删除

        /// <summary>
        /// 删除工作联系单
        /// </summary>
        public static int DeleteContact(int id = -1)
        {
            // Soft-deletes by setting IsEnabled to 0. It returns -1 when no row has that id,
            // otherwise the update's row count.
            int affectedRowCount = 0;
            WrGroup.TwrContactRule.Entity databaseData = dbr.Wr.TwrContact.FindByIid(id);
            //如果数据库中不存此工作联系单，则不操作，否则update IsEnabled=0方式
            if (databaseData == null)
            {
                affectedRowCount = -1;
            }
            else
            {
                // The update matches only when the sheet's status code belongs to a status whose
                // Name equals one of the two literal names given. A sheet in any other status is
                // left untouched and the method returns 0.
                affectedRowCount = dbo.Update(dbr.Wr.TwrContact, o => o.IsEnabled == 0
                                                                    & o.Modifier == ValueProc.AsLong(MySession.Get(MySessionKey.UserId, true))
                                                                    & o.ModifiedDate == DateTime.Now, o => o.Iid == id & o.Status.In(dbo.Select(dbr.Wr.TwrContactStatus, s => s.Code).Where(s => s.Name == "草稿" | s.Name == "要求重新审批"))).Execute();
            }
            return affectedRowCount;
        }
        #endregion

        #region 工作联系单状态

        /// <summary>
        /// 修改工作联系单状态
        /// </summary>
        /// <param name="id"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public static int UpdateStatus(long id, int code)
        {
            // Returns 0 when the id is not found, otherwise the update's row count. code is
            // written as given, with no check against TwrContactStatus and no modifier or time
            // stamp.
            int affectedRowCount = 0;
            WrGroup.TwrContactRule.Entity databaseData = dbr.Wr.TwrContact.FindByIid(id);
            if (databaseData != null)
            {
                affectedRowCount = dbo.Update(dbr.Wr.TwrContact, o => o.Status == code, o => o.Iid == id).Execute();
            }

            return affectedRowCount;
        }

        #endregion

        /// <summary>
        /// 根据类别获取发新单类型
        /// </summary>
        /// <param name="classType"></param>
        /// <returns></returns>
        public static string findFKSPTypeByClass(string classType,long ouid)
        {
            // Returns every column of the TkFKSPType rows that match the class, belong to the unit
            // and have IsExpiry 0. Keys keep their column names because no renaming is done.
            List<XmlDictionary<string, object>> dictList = MyOql.dbo
                .SkipPower<SelectClip<FinGroup.TkFKSPTypeRule>>(MyOql.dbo
                .Select(dbr.Fin.TkFKSPType)
                .Where(dbr.Fin.TkFKSPType.FKSPClass == classType & dbr.Fin.TkFKSPType.IsExpiry == 0 & dbr.Fin.TkFKSPType.Buid == ouid)).ToDictList();
            JArray jaArray = JArray.FromObject(dictList);
            return JsonHelper.ToJson(jaArray);
        }

   }
}
