/*
 * Serves the knowledge module: it lists, loads, saves, approves and soft-deletes knowledge
 * records, and keeps their property links, attachments, tags, ratings and operation records in
 * step with them. Every method is static and no fields are shared; queries are built through dbo
 * and dbr, and the current user comes from MySession, so callers need a live session. Save is the
 * main write path: it writes the knowledge row first and then passes that row's Iid to
 * InsertKNPorperty, FMBiz, SaveBusinessTags and SaveRating. Read methods return either a JSON
 * string made by JsonHelper or a JsonMsg whose data is a JObject holding rows and total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MyCmn;
using MyEnt;
using Newtonsoft.Json.Linq;
using MyOql;
using MyCon;
using Portal.Areas.OA.Models;
using System.Web.Mvc;

namespace PortalBiz
{
    public class KnowledgeBiz
    {
        /// <summary>
        /// Returns one page of knowledge rows as JSON with total and rows. typeStr and buStr are
        /// property ids of a Type and a BU node, where "0" means the root node. func holds Function
        /// property ids, and keyvalue is a search phrase. A non-numeric typeStr or buStr makes
        /// long.Parse throw, and the exception leaves the method.
        /// </summary>
        public static string GetKnowledgeLst(string typeStr, string buStr, string[] func, string keyvalue, int page = 1, int rows = 20)
        {
            // Base filter: the row is not disabled (a null IsDiabled counts as 0), the property
            // joined as VknProperty is of class Type, and the one joined as p2 is of class BU.
            // These columns come from left joins, so a knowledge record with no Type link or no BU
            // link fails the equality and drops out. A record with two types and one BU yields two
            // rows.
            WhereClip where = new WhereClip();
            where &= dbr.Kn.TknKnowledge.IsDiabled.IsNull(0) == 0 & dbr.View.VknProperty.ClassCode == "Type" & dbr.View.VknProperty.ClassCode.FromTable("p2") == "BU";
            // Users who are not system admins see records in the "已审批" state, plus any record they
            // created or whose Flex2 holds their id. The three-way OR is ANDed onto the filter as
            // a whole.
            if (!MySession.IsSysAdmin())
            {
                where &= dbr.Kn.TknKnowledge.ApproveState == "已审批" | dbr.Kn.TknKnowledge.Creator == long.Parse(MySession.Get(MySessionKey.UserId).ToString())
                    | dbr.Kn.TknKnowledge.Flex2 == long.Parse(MySession.Get(MySessionKey.UserId).ToString());
            }

            try
            {
                if (typeStr != null && typeStr != "")
                {
                    // Matching is by hierarchy prefix, with "->" appended on both sides. For a
                    // chosen node whose hierarchy is 1->4, the pattern is 1->4->%. It matches
                    // 1->4-> (the node itself) and 1->4->9-> (a descendant), but not 1->45->, so
                    // the node and its whole subtree pass.
                    var curType = long.Parse(typeStr);
                    MyEnt.ViewGroup.VknPropertyRule.Entity objType;
                    // Id 0 picks the top Type node, the one whose PId is null.
                    if (curType == 0)
                    {
                        objType = dbo.Select(dbr.View.VknProperty).Where(o => o.ClassCode == "Type" & o.PId.IsNull(-10000) == -10000).SkipPower().ToEntity<ViewGroup.VknPropertyRule.Entity>();
                    }
                    else
                    {
                        objType = dbr.View.VknProperty.FindByIid(curType);
                    }
                    where &= (dbr.View.VknProperty.Hierarchy + "->").Like(objType.Hierarchy + "->%");
                }
                if (buStr != null && buStr != "")
                {
                    // Same subtree match as the Type filter, but applied to the BU property joined
                    // under alias p2.
                    var curBu = long.Parse(buStr);
                    MyEnt.ViewGroup.VknPropertyRule.Entity objBu;
                    if (curBu == 0)
                    {
                        objBu = dbo.Select(dbr.View.VknProperty).Where(o => o.ClassCode == "BU" & o.PId.IsNull(-10000) == -10000).SkipPower().ToEntity<ViewGroup.VknPropertyRule.Entity>();
                    }
                    else
                    {
                        objBu = dbr.View.VknProperty.FindByIid(curBu);
                    }
                    where &= (dbr.View.VknProperty.Hierarchy.FromTable("p2") + "->").Like(objBu.Hierarchy + "->%");
                }

                // Blank entries in func are dropped; if none remain, no Function filter is added.
                if (func != null)
                {
                    List<string> arr = new List<string>();
                    foreach (string item in func)
                    {
                        if (item != "")
                        {
                            arr.Add(item);
                        }
                    }
                    // The subquery keeps knowledge linked to at least one of the given properties,
                    // so passing more ids widens the result rather than narrowing it.
                    if (arr.Count > 0)
                    {
                        where &= dbr.Kn.TknKnowledge.Iid.In(dbo
                            .Select(dbr.Kn.TknKnowledge2Property, o => o.KnowledgeId)
                            .Where(o => o.PropertyId.In(arr.ToArray())));
                    }
                }

                // The phrase is matched as a substring of the title, the creator's user name, the
                // Flex2 user's name (alias u2) and Flex1, which the edit view returns as Tags.
                if (keyvalue != null && keyvalue != "")
                {
                    where &= dbr.Kn.TknKnowledge.Title.Like("%" + keyvalue + "%") | dbr.Sys.TsUser.UserName.Like("%" + keyvalue + "%") | dbr.Sys.TsUser.UserName.FromTable("u2").Like("%" + keyvalue + "%") | dbr.Kn.TknKnowledge.Flex1.Like("%" + keyvalue + "%");
                }
            }
            catch (Exception ex) { throw; }


            // Joins add the creator and Flex2 user names as Creator and Owner, the first
            // property-link pair as Type, a second pair under aliases kp2 and p2 as Bu, and the
            // newest Score rating. Rows are ordered newest-modified first; page 3 with 20 rows
            // skips 40 rows and takes 20.
            var list = dbo
                .Select(dbr.Kn.TknKnowledge,
                    o => new[] { 
                        o.Iid, 
                        o.Title, 
                        o.Desc, 
                        o.ApproveState,
                        o.CreatedDate, 
                        o.WorkflowID, 
                        o.WorkflowName
                    })
                .LeftJoin(dbr.Sys.TsUser, (a, b) => a.Creator == b.Iid, o =>
                    new[] { 
                        o.UserName.As("Creator")
                    })
                .LeftJoin(dbr.Sys.TsUser.As("u2"), (a, b) => a.Flex2 == b.Iid.FromTable("u2"), o =>
                    new[] { 
                        o.UserName.FromTable("u2").As("Owner")
                    })
                .LeftJoin(dbr.Kn.TknKnowledge2Property, (a, b) => a.Iid == b.KnowledgeId)
                .LeftJoin(dbr.View.VknProperty, (a, b) => dbr.Kn.TknKnowledge2Property.PropertyId == b.Iid, o =>
                    new[] { 
                        o.Name.As("Type")
                    })
                .LeftJoin(dbr.Kn.TknKnowledge2Property.As("kp2"), (a, b) => a.Iid == dbr.Kn.TknKnowledge2Property.KnowledgeId.FromTable("kp2"))
                .LeftJoin(dbr.View.VknProperty.As("p2"), (a, b) => dbr.Kn.TknKnowledge2Property.PropertyId.FromTable("kp2") == dbr.View.VknProperty.Iid.FromTable("p2"), o =>
                    new[] { 
                        o.Name.FromTable("p2").As("Bu")
                    })
                .LeftJoin(dbr.Kn.TrtRating, (a, b) => b.BusinessType == "Knowledge" & b.BusinessId == a.Iid & b.ClassCode == "Score" & b.IsNewest == 1, o =>
                    new[] { 
                        o.Score
                    })
                .Where(where)
                .OrderBy(o => o.ModifiedDate.Desc)
                .Skip((page - 1) * rows)
                .Take(rows)
                .SkipPower()
                .ToDictList();
            JArray jArr = JArray.FromObject(list);
            // The count repeats every join of the list query because the shared where clause
            // refers to columns of those joined tables. It counts joined rows under the same
            // filter, without paging.
            var total = dbo
                .Select(dbr.Kn.TknKnowledge, o => new[] { o.Count() })
                        .LeftJoin(dbr.Sys.TsUser, (a, b) => a.Creator == b.Iid)
                        .LeftJoin(dbr.Sys.TsUser.As("u2"), (a, b) => a.Flex2 == b.Iid.FromTable("u2"))
                        .LeftJoin(dbr.Kn.TknKnowledge2Property, (a, b) => a.Iid == b.KnowledgeId)
                        .LeftJoin(dbr.View.VknProperty, (a, b) => dbr.Kn.TknKnowledge2Property.PropertyId == b.Iid)
                        .LeftJoin(dbr.Kn.TknKnowledge2Property.As("kp2"), (a, b) => a.Iid == dbr.Kn.TknKnowledge2Property.KnowledgeId.FromTable("kp2"))
                        .LeftJoin(dbr.View.VknProperty.As("p2"), (a, b) => dbr.Kn.TknKnowledge2Property.PropertyId.FromTable("kp2") == dbr.View.VknProperty.Iid.FromTable("p2"))
                        .LeftJoin(dbr.Kn.TrtRating, (a, b) => b.BusinessType == "Knowledge" & b.BusinessId == a.Iid & b.ClassCode == "Score" & b.IsNewest == 1)
                        .Where(where)
                .SkipPower()
                .ToScalar();
            JObject oJson = new JObject();
            oJson.Add(new JProperty("total", ValueProc.AsInt(total)));
            oJson.Add(new JProperty("rows", jArr));
            return JsonHelper.ToJson(oJson);
        }

        /// <summary>
        /// Returns one knowledge record as JSON for an edit form, together with its Type, BU and
        /// Function links, attachment ids, hottest tags and average score. The query starts from
        /// dbr.Dual and left-joins the record by id. When the id matches nothing, the IsNull
        /// fallbacks give a blank form: Iid 0, state "草稿", creator and modifier set to the current
        /// user, dates set to now.
        /// </summary>
        public static string GetKnowledgeDetailForEdit(long id)
        {
            // Owner falls back from Flex2 to the creator and then to the current user. OwnerName
            // joins u2 on the same Flex2-or-creator value, so the name matches the id.
            var list = dbo
                .Select(dbr.Dual)
                        .LeftJoin(dbr.Kn.TknKnowledge, (a, b) => a.Dummy == "X" & b.Iid == id, o =>
                            new[] { 
                                    o.Iid.IsNull(0), 
                                    o.Title.IsNull(""), 
                                    o.Title.IsNull("").As("Subject"),
                                    o.Creator.IsNull(MySession.Get(MySessionKey.UserId).AsString()),
                                    o.CreatedDate.IsNull(DateTime.Now),
                                    o.Modifier.IsNull(MySession.Get(MySessionKey.UserId).AsString()),
                                    o.ModifiedDate.IsNull(DateTime.Now),
                                    o.Desc.IsNull(""),
                                    o.ApproveState.IsNull("草稿"),
                                    o.WorkflowID.IsNull(0),
                                    o.WorkflowName,
                                    o.Flex1.As("Tags"),
                                    o.Flex2.IsNull(o.Creator.IsNull(MySession.Get(MySessionKey.UserId).AsString())).As("Owner")
                            })
                        .LeftJoin(dbr.Sys.TsUser, (a, b) => dbr.Kn.TknKnowledge.Creator == b.Iid, o =>
                        new[] { 
                                    o.UserName.IsNull(MySession.Get(MySessionKey.UserName).AsString()).As("CreatorName")
                        })
                        .LeftJoin(dbr.Sys.TsUser.As("u2"), (a, b) => dbr.Kn.TknKnowledge.Flex2.IsNull(dbr.Kn.TknKnowledge.Creator) == b.Iid.FromTable("u2"), o =>
                        new[] { 
                                    o.UserName.FromTable("u2").IsNull(MySession.Get(MySessionKey.UserName).AsString()).As("OwnerName")
                        })
                .SkipPower()
                .ToDictList();
             
            JObject oJson = JObject.FromObject(list[0]);

            // The three link queries differ only in ClassCode. Each groups the record's property
            // links into one row whose JoinStr columns hold the ids and names of the links in that
            // class.
            var type = (Dictionary<string, object>)dbo
                .Select(dbr.Kn.TknKnowledge2Property, o => new ColumnClip[] { })
                .LeftJoin(dbr.View.VknProperty, (a, b) => a.PropertyId == b.Iid & b.ClassCode == "Type", o => new[] { 
                                o.Iid.JoinStr().As("Type"), 
                                o.Name.JoinStr().As("TypeName")})
                .Where(o => o.KnowledgeId == id)
                .AutoGroup()
                .SkipPower()
                .ToDictionary();
            oJson.Add(new JProperty("Type", type["Type"]));
            oJson.Add(new JProperty("TypeName", type["TypeName"]));

            var bu = (Dictionary<string, object>)dbo
                .Select(dbr.Kn.TknKnowledge2Property, o => new ColumnClip[] { })
                .LeftJoin(dbr.View.VknProperty, (a, b) => a.PropertyId == b.Iid & b.ClassCode == "BU", o => new[] { 
                                o.Iid.JoinStr().As("Bu"), 
                                o.Name.JoinStr().As("BuName")})
                .Where(o => o.KnowledgeId == id)
                .AutoGroup()
                .SkipPower()
                .ToDictionary();
            oJson.Add(new JProperty("Bu", bu["Bu"]));
            oJson.Add(new JProperty("BuName", bu["BuName"]));

            var function = (Dictionary<string, object>)dbo
                .Select(dbr.Kn.TknKnowledge2Property, o => new ColumnClip[] { })
                .LeftJoin(dbr.View.VknProperty, (a, b) => a.PropertyId == b.Iid & b.ClassCode == "Function", o => new[] { 
                                o.Iid.JoinStr().As("Function"), 
                                o.Name.JoinStr().As("FunctionName")})
                .Where(o => o.KnowledgeId == id)
                .AutoGroup()
                .SkipPower()
                .ToDictionary();

            // The Function ids are split on commas into an array and also returned unsplit as
            // FunctionIds, the form that Save splits back apart.
            var funArr = function["Function"].AsString().Split(',');
            oJson.Add(new JProperty("Function", funArr));
            oJson.Add(new JProperty("FunctionIds", function["Function"].AsString()));
            oJson.Add(new JProperty("FunctionName", function["FunctionName"]));

            // The attachment ids of this record, stored under type "Knowledge", are joined into
            // one scalar and returned as Annexes.
            var annexes = dbo
                .Select(dbr.Sys.TsBusinessAnnex, o => new[] {
                        o.AnnexId.JoinStr()})
                .Where(o => o.Type == "Knowledge" & o.BusinessId == id)
                .AutoGroup()
                .SkipPower()
                .ToScalar();

            oJson.Add(new JProperty("Annexes", annexes));
            // GetHottestTags returns a JSON string, so HottestTags is serialized as a string value
            // rather than as a nested object.
            oJson.Add(new JProperty("HottestTags", GetHottestTags("Knowledge", "General")));

            // Average of the newest Score ratings for the record. IsNull turns the empty average
            // into 0 when there are no ratings, and the result is cast to decimal.
            var score = (decimal)dbo
                .Select(dbr.Dual)
                .LeftJoin(dbr.Kn.TrtRating, (a, b) => a.Dummy == "X", o => new[] { 
                                o.Score.Avg().IsNull(0).As("Score")})
                .Where(dbr.Kn.TrtRating.BusinessType == "Knowledge" & dbr.Kn.TrtRating.BusinessId == id & dbr.Kn.TrtRating.ClassCode == "Score" & dbr.Kn.TrtRating.IsNewest == 1)
                .AutoGroup()
                .SkipPower()
                .ToScalar();
            oJson.Add(new JProperty("Score", score));

            return JsonHelper.ToJson(oJson);
        }

        /// <summary>
        /// Creates or updates a knowledge record from the form and rewrites all of its linked data.
        /// Whether a row with frm.Iid already exists chooses the branch. The create path relies on
        /// the insert filling kn.Iid, which then keys every link. The returned data is the form
        /// with Iid filled in.
        /// </summary>
        public static JsonMsg Save(KnowledgeModel frm)
        {
            JsonMsg jm = new JsonMsg();
            // The comma string FunctionIds is split into Function for the returned form. Property
            // links are still written from the FunctionIds string itself.
            if (frm.FunctionIds != null && frm.FunctionIds.Length > 0)
            {
                frm.Function = frm.FunctionIds.Split(',');
            }
            var knEntity = dbr.Kn.TknKnowledge.FindByIid(frm.Iid);
            if (knEntity == null)
            {
                var kn = frm.KnowledgeEntity();
                int ret = dbo.Insert(dbr.Kn.TknKnowledge, kn).Execute();
                frm.Iid = kn.Iid;

                // Type and Bu are comma strings too; each id in them becomes one link row.
                InsertKNPorperty(frm.Iid, frm.Type);
                InsertKNPorperty(frm.Iid, frm.Bu);
                InsertKNPorperty(frm.Iid, frm.FunctionIds);

                FMBiz.InsertBusinessAnnexes("Knowledge", frm.Iid, frm.Annexes);

                SaveBusinessTags("Knowledge", frm.Iid, frm.Tags, "General");

                // Each save records frm.Score as a new rating by the current user. Because isMulti
                // is false, SaveRating first marks every earlier Score rating of this record as
                // not newest, so the record keeps a single current score no matter which user set
                // it.
                var rating = new KnGroup.TrtRatingRule.Entity()
                {
                    BusinessType = "Knowledge",
                    BusinessId = frm.Iid,
                    ClassCode = "Score",
                    Score = frm.Score,
                    Comment = "",
                    Creator = ValueProc.AsLong(MySession.Get(MySessionKey.UserId))
                };

                SaveRating(rating, false);
            }
            else
            {
                // The update stamps Modifier and ModifiedDate from the session and the clock. It
                // takes Creator, CreatedDate and ApproveState from the form, so the form must send
                // back the values it loaded.
                int ret = dbo.Update(dbr.Kn.TknKnowledge,
                    o => o.Title == frm.Title
                        & o.Desc == frm.Desc
                        & o.Creator == frm.Creator
                        & o.CreatedDate == frm.CreatedDate
                        & o.ApproveState == frm.ApproveState
                        & o.Modifier == ValueProc.AsString(MySession.Get(MySessionKey.UserId))
                        & o.ModifiedDate == DateTime.Now
                        & o.WorkflowID == frm.WorkflowID
                        & o.WorkflowName == frm.WorkflowName
                        & o.Flex1 == frm.Tags
                        & o.Flex2 == frm.Owner,
                    o => o.Iid == frm.Iid).Execute();

                // Property links, attachments and tag links are each replaced by deleting all
                // existing rows and inserting the form's list. The delete has to come first, or
                // old links would stay next to the new ones.
                ret = dbo.Delete(dbr.Kn.TknKnowledge2Property,
                    o => o.KnowledgeId == frm.Iid).Execute();
                InsertKNPorperty(frm.Iid, frm.Type);
                InsertKNPorperty(frm.Iid, frm.Bu);
                InsertKNPorperty(frm.Iid, frm.FunctionIds);

                FMBiz.DeleteBusinessAnnexes("Knowledge", frm.Iid);
                FMBiz.InsertBusinessAnnexes("Knowledge", frm.Iid, frm.Annexes);

                // Only the business-to-tag links are deleted; the tag rows themselves remain, and
                // SaveTag finds them again by name.
                ret = dbo.Delete(dbr.Kn.TtgBusiness2Tag, o => o.BusinessId == frm.Iid & o.BusinessType == "Knowledge").Execute();
                SaveBusinessTags("Knowledge", frm.Iid, frm.Tags, "General");

                var rating = new KnGroup.TrtRatingRule.Entity()
                {
                    BusinessType = "Knowledge",
                    BusinessId = frm.Iid,
                    ClassCode = "Score",
                    Score = frm.Score,
                    Comment = "",
                    Creator = ValueProc.AsLong(MySession.Get(MySessionKey.UserId))
                };

                SaveRating(rating, false);
            }
            jm.data = frm;
            return jm;
        }

        /// <summary>
        /// Approves (flg 1) or resets (flg 0) each knowledge id in a comma list and returns a
        /// summary message. A result of 0 counts as success, 1 counts in faild2 (wrong state), and
        /// any other code counts in faild. For example, "5,7,9" returning 0, 1 and -1 gives one
        /// success, one wrong-state entry and one failure.
        /// </summary>
        public static JsonMsg Approve(string ids, int flg = 1)
        {
            JsonMsg jm = new JsonMsg();
            try
            {
                int success = 0;
                int faild2 = 0;
                int faild = 0;
                var idsArr = ids.Split(',');
                foreach (var str in idsArr)
                {
                    // A non-numeric entry throws and ends the loop. Ids handled before it keep
                    // their change, and jm comes back with msg unset, because the message is only
                    // built after the loop.
                    long id = long.Parse(str);
                    int r = ApproveKnowledgeByIid(id, flg);
                    if (r == 0)
                    {
                        success++;
                    }
                    else if (r == 1)
                    {
                        faild2++;
                    }
                    else
                    {
                        faild++;
                    }
                }
                jm.msg = "";
                // For a flg other than 0 or 1, every id returns -1 and no text is appended, so msg
                // stays empty.
                if (flg == 1)
                {
                    if (success > 0)
                    {
                        jm.msg += success + "条知识已成功审结。";
                    }
                    if (faild > 0)
                    {
                        jm.msg += faild + "条知识审结失败。";
                    }
                    if (faild2 > 0)
                    {
                        jm.msg += faild2 + "条知识处于非草稿状态，不允许审结。";
                    }
                }
                else if (flg == 0)
                {
                    if (success > 0)
                    {
                        jm.msg += success + "条知识已成功重置。";
                    }
                    if (faild > 0)
                    {
                        jm.msg += faild + "条知识重置失败。";
                    }
                    if (faild2 > 0)
                    {
                        jm.msg += faild2 + "条知识处于未审批状态，不允许重置。";
                    }
                }
            }
            catch (Exception ex) { }
            return jm;

        }

        /// <summary>
        /// Result codes: -1 means the id was not found or flg is neither 0 nor 1; 1 means the
        /// record is not in the required starting state; 2 means the update did not affect exactly
        /// one row; 0 means success. Approving moves "草稿" to "已审批" and resetting moves it back,
        /// both stamping the modifier and the time.
        /// </summary>
        private static int ApproveKnowledgeByIid(long id, int flg = 1)
        {
            int ret = -1;
            var k = dbr.Kn.TknKnowledge.FindByIid(id);
            if (k != null)
            {
                if (flg == 1)
                {
                    if (k.ApproveState == "草稿")
                    {
                        var r = dbo.Update(dbr.Kn.TknKnowledge, o => o.ApproveState == "已审批" & o.Modifier == MySession.Get(MySessionKey.UserId).AsString() & o.ModifiedDate == DateTime.Now, o => o.Iid == id).Execute();
                        if (r == 1)
                        {
                            ret = 0;
                        }
                        else
                        {
                            ret = 2;
                        }
                    }
                    else
                    {
                        ret = 1;
                    }
                }
                else if (flg == 0)
                {
                    if (k.ApproveState == "已审批")
                    {
                        var r = dbo.Update(dbr.Kn.TknKnowledge, o => o.ApproveState == "草稿" & o.Modifier == MySession.Get(MySessionKey.UserId).AsString() & o.ModifiedDate == DateTime.Now, o => o.Iid == id).Execute();
                        if (r == 1)
                        {
                            ret = 0;
                        }
                        else
                        {
                            ret = 2;
                        }
                    }
                    else
                    {
                        ret = 1;
                    }
                }
            }
            else
            {
                ret = -1;
            }
            return ret;
        }

        /// <summary>
        /// Soft-deletes each id in a comma list and counts the results the same way Approve does; a
        /// bad id also leaves msg unset.
        /// </summary>
        public static JsonMsg Delete(string ids)
        {
            JsonMsg jm = new JsonMsg();
            try
            {
                int success = 0;
                int faild2 = 0;
                int faild = 0;
                var idsArr = ids.Split(',');
                foreach (var str in idsArr)
                {
                    long id = long.Parse(str);
                    int r = DeleteKnowledgeByIid(id);
                    if (r == 0)
                    {
                        success++;
                    }
                    else if (r == 1)
                    {
                        faild2++;
                    }
                    else
                    {
                        faild++;
                    }
                }
                jm.msg = "";
                if (success > 0)
                {
                    jm.msg += success + "条知识已成功删除。";
                }
                if (faild > 0)
                {
                    jm.msg += faild + "条知识删除失败。";
                }
                if (faild2 > 0)
                {
                    jm.msg += faild2 + "条知识处于非草稿状态，不允许删除。";
                }
            }
            catch (Exception ex) { }
            return jm;
        }

        /// <summary>
        /// Only "草稿" records are deleted, by setting IsDiabled to 1 with the same return codes as
        /// ApproveKnowledgeByIid. GetKnowledgeLst then hides them, since it requires IsDiabled,
        /// with null treated as 0, to equal 0.
        /// </summary>
        private static int DeleteKnowledgeByIid(long id)
        {
            int ret = -1;
            var k = dbr.Kn.TknKnowledge.FindByIid(id);
            if (k != null)
            {
                if (k.ApproveState == "草稿")
                {
                    var r = dbo.Update(dbr.Kn.TknKnowledge, o => o.IsDiabled == 1 & o.Modifier == MySession.Get(MySessionKey.UserId).AsString() & o.ModifiedDate == DateTime.Now, o => o.Iid == id).Execute();
                    if (r == 1)
                    {
                        ret = 0;
                    }
                    else
                    {
                        ret = 2;
                    }
                }
                else
                {
                    ret = 1;
                }
            }
            else
            {
                ret = -1;
            }
            return ret;
        }

        /// <summary>
        /// Inserts one knowledge-property link for each comma-separated id; a null or empty string
        /// does nothing.
        /// </summary>
        private static void InsertKNPorperty(long id, string propertyIds)
        {

            if (propertyIds != null && propertyIds.Length > 0)
            {
                var idsArr = propertyIds.Split(',');
                foreach (var str in idsArr)
                {
                    // Each id has its own try, so for "3,x,5" the links for 3 and 5 are written
                    // and x is skipped.
                    try
                    {
                        var propertyId = long.Parse(str);
                        var p2k = new KnGroup.TknKnowledge2PropertyRule.Entity();
                        p2k.SetPropertyValue("KnowledgeId", id);
                        p2k.SetPropertyValue("PropertyId", propertyId);
                        dbo.Insert(dbr.Kn.TknKnowledge2Property, p2k).Execute();
                    }
                    catch (Exception ex) { }
                }
            }
        }

        /// <summary>
        /// Builds the whole property tree of one class. It starts at pid 0, which matches top nodes
        /// because the child query treats a null PId as 0. The Id, Text and State keys are then
        /// lowercased by plain text replacement on the JSON.
        /// </summary>
        public static string GetKNPropertyTree(string classCode)
        {
            JArray jarr = GetChildKNPropertyList(0, classCode);

            string ret = JsonHelper.ToJson(jarr);
            ret = ret.Replace("\"Id\"", "\"id\"").Replace("\"Text\"", "\"text\"").Replace("\"State\"", "\"state\"");
            return ret;
        }

        /// <summary>
        /// Returns the direct children of pid within one class, ordered by HierarchyOrderCode. Each
        /// node carries id, text, state "opened", and NoteType "U" when IsEnd is 1 or "D"
        /// otherwise.
        /// </summary>
        public static JArray GetChildKNPropertyList(long pid, string classCode)
        {
            var list = dbo.Select(
                    dbr.View.VknProperty,
                    o => new[] {
                        o.Iid.As("id"),
                        o.Name.As("text"),
                        new ConstColumn("opened").As("state"),
                        dbo.CaseWhen(o.IsEnd == 1, new ConstColumn("U")).ElseEnd(new ConstColumn("D")).As("NoteType")
                    })
                    .Where(dbr.View.VknProperty.ClassCode == classCode & dbr.View.VknProperty.PId.IsNull(0) == pid)
                    .OrderBy(o => o.HierarchyOrderCode.Asc)
                    .SkipPower()
                    .ToDictList();

            JArray jArr = JArray.FromObject(list);
            // All is used as a loop: the lambda always returns true, so every node is visited.
            // Only "D" nodes are queried for children, with one recursive query per node. A
            // children property is added after the node's Id property only when the child list has
            // items, so leaves get no children key.
            jArr.All(o => {
                if (ValueProc.AsString(o["NoteType"]) == "D")
                {
                    var childId = ValueProc.AsLong(o["Id"]);
                    var childArr = GetChildKNPropertyList(childId, classCode);
                    if (childArr.HasValues)
                        o["Id"].Parent.AddAfterSelf(
                            new JProperty("children", childArr));
                }
                return true;
            });
            return jArr;
        }

        /// <summary>
        /// Looks the id up in TknProperty, not in the VknProperty view used elsewhere, and returns
        /// an empty string when no row is found.
        /// </summary>
        public static string GetKNPropertyName(long id)
        {
            string propertyName = "";
            var property = dbr.Kn.TknProperty.FindByIid(id);
            if (property != null)
            {
                propertyName = property.Name;
            }
            return propertyName;
        }

        /// <summary>
        /// Maps a tag group code to its Iid within a business type. It returns -1 when nothing
        /// matches or the query throws, which callers detect by testing for a value greater than 0.
        /// </summary>
        private static long TagGroupCode2Id(string BusinessType, string TagGroupCode)
        {
            long id = -1;
            try
            {
                var tagId = dbo.Select(dbr.Kn.TtgTagGroup, o => o.Iid)
                .Where(o => o.BusinessType == BusinessType & o.Code == TagGroupCode).Take(1).SkipPower().ToScalar();
                if (tagId != null)
                {
                    id = (long)tagId;
                }
            }
            catch (Exception ex)
            {
            }

            return id;
        }

        /// <summary>
        /// Links each comma-separated tag name to the business record, creating missing tags
        /// through SaveTag. The count check skips links that already exist, so repeating the call
        /// adds nothing. ret holds only the last insert's result. It is 0 when the group is
        /// unknown, nothing new was linked, or Tags is null (the Split then throws inside the try).
        /// </summary>
        public static int SaveBusinessTags(string BusinessType, long BusinessId, string Tags, string TagGroupCode)
        {
            int ret = 0;
            try
            {
                long groupId = TagGroupCode2Id(BusinessType, TagGroupCode);
                if (groupId > 0)
                {
                    string[] arr = Tags.Split(',');
                    foreach (var item in arr)
                    {
                        long id = SaveTag(BusinessType, item, groupId);
                        if (id > 0)
                        {
                            int cnt = dbo.Count(dbr.Kn.TtgBusiness2Tag, o => o.BusinessType == BusinessType & o.BusinessId == BusinessId & o.TagId == id);
                            if (cnt == 0)
                            {
                                var btEntity = new KnGroup.TtgBusiness2TagRule.Entity()
                                {
                                    BusinessType = BusinessType,
                                    BusinessId = BusinessId,
                                    TagId = id
                                };
                                ret = dbo.Insert(dbr.Kn.TtgBusiness2Tag, btEntity).Execute();
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { }

            return ret;
        }

        /// <summary>
        /// Returns the Iid of the tag with this name in the business type, inserting it in the
        /// given group, with Code equal to Name, when it is absent. The lookup ignores the group,
        /// so a same-named tag from another group is reused. The method returns 0 if anything
        /// throws, and it reads Iid after the insert the same way Save does.
        /// </summary>
        public static long SaveTag(string BusinessType, string TagName, long TagGroupId)
        {
            long id = 0;
            try
            {
                var tagId = dbo.Select(dbr.Kn.TtgTag, o => o.Iid)
                .Where(o => o.BusinessType == BusinessType & o.Name == TagName).Take(1).SkipPower().ToScalar();
                if (tagId != null)
                {
                    id = (long)tagId;
                }
                if (id == 0)
                {
                    var tagEntity = new KnGroup.TtgTagRule.Entity()
                    {
                        BusinessType = BusinessType,
                        Code = TagName,
                        Name = TagName,
                        GroupId = TagGroupId,
                        Creator = long.Parse(MySession.Get(MySessionKey.UserId).ToString()),
                        CreatedDate = DateTime.Now
                    };
                    dbo.Insert(dbr.Kn.TtgTag, tagEntity).Execute();
                    id = tagEntity.Iid;
                }
            }
            catch (Exception ex) { }
            return id;
        }

        /// <summary>
        /// Returns one page of the group's tags ranked by Num, the count of distinct business
        /// records linked to each tag. The inner join leaves unlinked tags out of rows, while total
        /// counts every tag in the group. An unknown group gives empty rows and a total of 0.
        /// </summary>
        public static string GetHottestTags(string BusinessType, string TagGroupCode, int page = 1, int rows = 20)
        {
            JObject ret = new JObject();
            JArray jArr = new JArray();
            int total = 0;
            long groupId = TagGroupCode2Id(BusinessType, TagGroupCode);
            if (groupId > 0)
            {
                var list = dbo.Select(dbr.Kn.TtgTag, o => new[] { 
                                o.Iid,  
                                o.Name })
                    .Join(dbr.Kn.TtgBusiness2Tag, (a, b) => a.Iid == b.TagId, o => new[] { 
                                o.BusinessId.CountDistinct().As("Num")
                    })
                    .Where(o => o.BusinessType == BusinessType & o.GroupId == groupId)
                    .AutoGroup()
                    .Skip((page - 1) * rows)
                    .Take(rows)
                    .OrderBy(dbr.Kn.TtgBusiness2Tag.BusinessId.CountDistinct().Desc)
                    .SkipPower()
                    .ToDictList();
                jArr = JArray.FromObject(list);
                total = dbo.Count(dbr.Kn.TtgTag, o => o.BusinessType == BusinessType & o.GroupId == groupId);
            }

            ret.Add(new JProperty("rows", jArr));
            ret.Add(new JProperty("total", total));
            return JsonHelper.ToJson(ret);
        }

        /// <summary>
        /// Loads one user's newest rating of a record for editing. The Dual base keeps a row even
        /// without a match, and the fallbacks then describe a new rating with Iid 0 and score 0.
        /// With the default UserId of -1, the join compares Creator with -1. Exception text goes
        /// into msg.
        /// </summary>
        public static JsonMsg GetRatingForEdit(string BusinessType, long BusinessId, string ClassCode, long UserId = -1)
        {
            JsonMsg jm = new JsonMsg();
            try
            {
                var ret = dbo.Select(dbr.Dual, o => new ColumnClip[] { })
                                .LeftJoin(dbr.Kn.TrtRating, (a, b) => a.Dummy == "X" & b.BusinessType == BusinessType & b.BusinessId == BusinessId
                                & b.ClassCode == ClassCode & b.Creator == UserId & b.IsNewest == 1, o => new ColumnClip[] { 
                                    o.Iid.IsNull(0), 
                                    o.BusinessType.IsNull(BusinessType),
                                    o.BusinessId.IsNull(BusinessId),
                                    o.ClassCode.IsNull(ClassCode),
                                    o.Score.IsNull(0),
                                    o.Comment.IsNull(""),
                                    o.Creator.IsNull(MySession.Get(MySessionKey.UserId).AsString()),
                                    o.CreatedDate.IsNull(DateTime.Now),
                                    o.IsNewest.IsNull(1)
                                }).Take(1)
                                .SkipPower()
                                .ToDictionary();
                JObject joResult = JObject.FromObject(ret);
                jm.data = joResult;
            }
            catch (Exception ex)
            {
                jm.msg = ex.ToString();
            }
            return jm;
        }

        /// <summary>
        /// Lists the newest ratings of a record with their authors. UserName is replaced by a
        /// constant when the config ShowRatingAnonymous in category KN has Value 1. That join has
        /// no condition tying it to the rating, so the setting applies to every rating alike.
        /// </summary>
        public static JsonMsg GetRatingList(string BusinessType, long BusinessId, string ClassCode)
        {
            JsonMsg jm = new JsonMsg();
            try
            {
                var where = dbr.Kn.TrtRating.BusinessType == BusinessType & dbr.Kn.TrtRating.BusinessId == BusinessId
                    & dbr.Kn.TrtRating.ClassCode == ClassCode & dbr.Kn.TrtRating.IsNewest == 1;

                var list = dbo
                    .Select(dbr.Kn.TrtRating, o => new ColumnClip[] { 
                        o.Score, 
                        o.Comment.IsNull(@"无"),
                        o.CreatedDate,
                    })
                    .LeftJoin(dbr.Sys.TsUser, (a, b) => dbr.Kn.TrtRating.Creator == b.Iid, o => new ColumnClip[] {
                        dbo.CaseWhen(dbr.Sys.TsConfig.Value == 1, new ConstColumn("匿名用户")).ElseEnd(o.UserName).As("UserName")
                    })
                    .LeftJoin(dbr.Sys.TsConfig, (a, b) => dbr.Sys.TsConfig.Key == "ShowRatingAnonymous" & dbr.Sys.TsConfig.Category == "KN")
                    .Where(where)
                    .SkipPower()
                    .ToDictList();
                JArray jArr = JArray.FromObject(list);

                // The count uses the same where clause but omits the config join, which adds no
                // filter.
                var total = dbo.Select(dbr.Kn.TrtRating, o => new ColumnClip[] { o.Count() })
                                .LeftJoin(dbr.Sys.TsUser, (a, b) => dbr.Kn.TrtRating.Creator == b.Iid)
                                .Where(where)
                                .SkipPower()
                                .ToScalar();

                JObject joResult = new JObject();
                joResult.Add(new JProperty("rows", jArr));
                joResult.Add(new JProperty("total", total));

                jm.data = joResult;
            }
            catch (Exception ex)
            {
                jm.msg = ex.ToString();
            }

            return jm;
        }

        /// <summary>
        /// Records a new rating as the newest one by demoting earlier rows and then inserting. When
        /// isMulti is true, demotion is limited to this creator, giving one newest rating per user.
        /// When it is false, every user's rating for the record and class is demoted. The update
        /// must run before the insert, or the new row would be demoted as well. The method sets
        /// IsNewest and CreatedDate on frm itself.
        /// </summary>
        public static JsonMsg SaveRating(KnGroup.TrtRatingRule.Entity frm, bool isMulti = true)
        {
            JsonMsg jm = new JsonMsg();
            var where = dbr.Kn.TrtRating.BusinessType == frm.BusinessType & dbr.Kn.TrtRating.BusinessId == frm.BusinessId
                    & dbr.Kn.TrtRating.ClassCode == frm.ClassCode;
            if (isMulti)
            {
                where &= dbr.Kn.TrtRating.Creator == frm.Creator;
            }
            int ret = dbo.Update(dbr.Kn.TrtRating, o => o.IsNewest == 0, o => where)
                .Execute();
            frm.IsNewest = 1;
            frm.CreatedDate = DateTime.Now;
            ret = dbo.Insert(dbr.Kn.TrtRating, frm).Execute();

            jm.data = frm;
            return jm;
        }

        /// <summary>
        /// Num is the number of newest ratings and Score is their average; IsNull makes both 0 when
        /// the record has none.
        /// </summary>
        public static JsonMsg GetAverageRating(string BusinessType, long BusinessId, string ClassCode)
        {
            JsonMsg jm = new JsonMsg();
            var ret = dbo.Select(dbr.Dual, o => new ColumnClip[] { })
                                .LeftJoin(dbr.Kn.TrtRating, (a, b) => a.Dummy == "X",
                                o =>
                                new ColumnClip[] {
                                    o.Creator.Count().IsNull(0).As("Num"), 
                                    o.Score.Avg().IsNull(0).As("Score")})
                                .Where(dbr.Kn.TrtRating.BusinessType == BusinessType & dbr.Kn.TrtRating.BusinessId == BusinessId
                                & dbr.Kn.TrtRating.ClassCode == ClassCode & dbr.Kn.TrtRating.IsNewest == 1)
                                .AutoGroup()
                                .SkipPower()
                                .ToDictionary();
            JObject joResult = JObject.FromObject(ret);
            jm.data = joResult;
            return jm;
        }

        /// <summary>
        /// Logs a Read operation only for records in the "已审批" state; it returns 0 when the record
        /// is missing or in another state.
        /// </summary>
        public static int SaveKnowledgeReadRecord(long id)
        {
            int ret = 0;
            var k = dbr.Kn.TknKnowledge.FindByIid(id);
            if (k != null)
            {
                if (k.ApproveState == "已审批")
                {
                    ret = SaveOprRecord("Knowledge", id, "Read");
                }
            }
            return ret;
        }

        /// <summary>
        /// Stores a share operation and its extension rows, then sends a notice. frm.Iid is set
        /// from the inserted record before the extension entities are built from frm. Each
        /// extension Value is used as a user id, and those users' codes are joined into one string
        /// for SendInform.
        /// </summary>
        public static JsonMsg SaveShare(ShareModel frm)
        {
            JsonMsg jm = new JsonMsg();
            int ret = 0;
            var orEntity = frm.OprRecordEntity();
            ret = dbo.Insert(dbr.Kn.TlgOprRecord, orEntity).Execute();
            frm.Iid = orEntity.Iid;

            var oreList = frm.OprRecordExtendEntitys();
            foreach (var ore in oreList)
            {
                ret = dbo.Insert(dbr.Kn.TlgOprRecordExtend, ore).Execute();
            }
            jm.data = frm;

            string[] us = oreList.Select(o => o.Value).ToArray();

            var con = dbo
                .Select(dbr.Sys.TsUser, o => new ColumnClip[]{  
                                o.UserCode.JoinStr()})
                .Where(o => o.Iid.In(us))
                .AutoGroup()
                .SkipPower()
                .ToScalar();
            SendInform(frm.BusinessType, frm.BusinessId, frm.OprCode, frm.Creator, frm.Comment, (string)con);
            return jm;

        }

        /// <summary>
        /// Acts only when BusinessType is "Knowledge". It builds the notice text from the creator's
        /// name, the knowledge title and Comment, then passes the user codes to ProcessBiz.Inform
        /// under "KN". The return value is 0 in every case.
        /// </summary>
        public static int SendInform(string BusinessType, long BusinessId, string OprCode, long Creator, string Comment, string UserCodes)
        {
            int ret = 0;
            if (BusinessType == "Knowledge")
            {
                var user = MyEnt.dbr.Sys.TsUser.FindByIid(Creator);
                var kn = MyEnt.dbr.Kn.TknKnowledge.FindByIid(BusinessId);
                ProcessBiz.Inform(BusinessId, user.UserName + "向你推荐了知识《" + kn.Title + "》：" + Comment + "，请查看。", user.UserName + "推荐了知识《" + kn.Title + "》。", UserCodes, "KN");
            }
            return ret;
        }

        /// <summary>
        /// Keeps one newest row per business, operation and user: existing newest rows are set to
        /// 0, and then the new row is inserted with IsNewest 1. A UserId of 0 or less is replaced
        /// by the session user, and a null OprDate by the current time. Returns the insert result.
        /// </summary>
        public static int SaveOprRecord(string BusinessType, long BusinessId, string OprCode, long UserId = -1, DateTime? OprDate = null, string Comment = "")
        {
            DateTime modifiedDate = OprDate ?? System.DateTime.Now;
            UserId = UserId > 0 ? UserId : ValueProc.AsLong(MySession.Get(MySessionKey.UserId));
            int ret = 0;
            //将标志位置0
            ret = dbo.Update(dbr.Kn.TlgOprRecord, o => o.IsNewest == 0, o => o.BusinessType == BusinessType & o.BusinessId == BusinessId & o.OprCode == OprCode & o.Creator == UserId & o.IsNewest == 1)
                .Execute();
            //插入最新标志位
            var orEntity = new KnGroup.TlgOprRecordRule.Entity()
            {
                BusinessType = BusinessType,
                BusinessId = BusinessId,
                OprCode = OprCode,
                Creator = UserId,
                CreatedDate = modifiedDate,
                Comment = Comment,
                IsNewest = 1
            };
            ret = dbo.Insert(dbr.Kn.TlgOprRecord, orEntity).Execute();
            return ret;

        }

        /// <summary>
        /// Lists the newest operation records of one kind, oldest first, with the author's name.
        /// The inner join drops records whose author is disabled or missing; the count uses the
        /// same join, so rows and total agree.
        /// </summary>
        public static JsonMsg GetOprRecord(string BusinessType, long BusinessId, string OprCode)
        {
            JsonMsg jm = new JsonMsg();
            WhereClip where = new WhereClip(
                dbr.Kn.TlgOprRecord.BusinessType == BusinessType & dbr.Kn.TlgOprRecord.BusinessId == BusinessId
                & dbr.Kn.TlgOprRecord.OprCode == OprCode & dbr.Kn.TlgOprRecord.IsNewest == 1);

            var list = dbo
                .Select(dbr.Kn.TlgOprRecord, o => new ColumnClip[] { 
                                o.Creator.As("UserId"),
                                o.CreatedDate,
                                o.Comment})
                .Join(dbr.Sys.TsUser, (a, b) => a.Creator == b.Iid & b.IsDisabeld == 0, o => new ColumnClip[]{
                                o.UserName})
                .Where(where)
                .OrderBy(o => o.CreatedDate.Asc)
                .SkipPower()
                .ToDictList();

            JArray jArr = JArray.FromObject(list);

            var total = dbo
                .Select(dbr.Kn.TlgOprRecord, o => new ColumnClip[]{o.Count()})
                        .Join(dbr.Sys.TsUser, (a, b) => a.Creator == b.Iid & b.IsDisabeld == 0)
                        .Where(where)
                .SkipPower()
                .ToScalar();
            JObject oJson = new JObject();
            oJson.Add(new JProperty("rows", jArr));
            oJson.Add(new JProperty("total", total));
            jm.data = oJson;
            return jm;
        }

        /// <summary>
        /// Lists every operation record of one kind, not only the newest. Extend is the JoinStr of
        /// "id|name" for each enabled user named in the record's UserId extension rows, grouped per
        /// record. The total counts records without the extension joins.
        /// </summary>
        public static JsonMsg GetOprRecordWithExtend(string BusinessType, long BusinessId, string OprCode)
        {
            JsonMsg jm = new JsonMsg();
            WhereClip where = new WhereClip(
                dbr.Kn.TlgOprRecord.BusinessType == BusinessType & dbr.Kn.TlgOprRecord.BusinessId == BusinessId
                & dbr.Kn.TlgOprRecord.OprCode == OprCode);

            var list = dbo
                .Select(dbr.Kn.TlgOprRecord, o => new ColumnClip[] { 
                                o.Iid, 
                                o.Creator.As("UserId"),
                                o.CreatedDate,
                                o.Comment.IsNull("")})
                .Join(dbr.Sys.TsUser, (a, b) => a.Creator == b.Iid & b.IsDisabeld == 0, o => new ColumnClip[]{
                                o.UserName})
                .LeftJoin(dbr.Kn.TlgOprRecordExtend, (a, b) => a.Iid == b.ORId & b.Key=="UserId")
                .LeftJoin(dbr.Sys.TsUser.As("u2"), (a, b) => dbr.Kn.TlgOprRecordExtend.Value == b.Iid.FromTable("u2") & b.IsDisabeld.FromTable("u2") == 0, o =>
                    new ColumnClip[] { 
                        (o.Iid.FromTable("u2") + "|" + o.UserName.FromTable("u2")).JoinStr().As("Extend")
                    })
                .Where(where)
                .AutoGroup()
                .OrderBy(o => o.CreatedDate.Asc)
                .SkipPower()
                .ToDictList();
            JArray jArr = JArray.FromObject(list);

            var total = dbo
                .Select(dbr.Kn.TlgOprRecord, o => new ColumnClip[]{o.Count()})
                        .Join(dbr.Sys.TsUser, (a, b) => a.Creator == b.Iid & b.IsDisabeld == 0)
                        .Where(where)
                .SkipPower()
                .ToScalar();
            JObject oJson = new JObject();
            oJson.Add(new JProperty("rows", jArr));
            oJson.Add(new JProperty("total", total));
            jm.data = oJson;
            return jm;
        }
    }
}
