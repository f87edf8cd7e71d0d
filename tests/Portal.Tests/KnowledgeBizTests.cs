/*
 * Tests the knowledge base endpoints over HTTP, both as the default login and as the non-admin
 * kn7101. xUnit builds a new instance for each test, so the constructor seeds the user and the
 * property trees each time and relies on ON CONFLICT DO NOTHING to skip rows that already exist.
 * Kn writes items straight into the database, and tests put a fresh Guid into titles or ids so
 * searches only see their own rows. Tests that log in as someone else log in again with no
 * argument afterwards, because the host session is shared. KN8 also queries the Activiti database
 * for the task the share starts.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace Portal.Tests
{
    /// <summary>KN-1..KN-8: the knowledge base (KnowledgeBiz) over HTTP. Ids 7101-7199 are this file's.</summary>
    [Collection("portal")]
    public class KnowledgeBizTests
    {
        /// <summary>
        /// Shared PortalHost of the "portal" collection, whose login session carries over between
        /// tests.
        /// </summary>
        readonly PortalHost host;

        public KnowledgeBizTests(PortalHost host)
        {
            this.host = host;
            // A non-admin user and the property trees: Type 7101 > 7102, 7103; BU 7111 > 7112; Function 7121 > 7122, 7123.
            PortalHost.Sql(@"INSERT INTO ""TsUser"" (""Iid"", ""UserCode"", ""UserName"", ""DepartmentID"", ""IsAdmin"", ""IsDisabeld"")
                VALUES (7101, 'kn7101', '知识员', 1, 0, 0) ON CONFLICT DO NOTHING;
                INSERT INTO ""TknProperty"" (""Iid"", ""Name"", ""PId"", ""ClassCode"", ""OrderCode"") VALUES
                (7101, '类型', NULL, 'Type', '001'), (7102, '制度', 7101, 'Type', '001'), (7103, '流程', 7101, 'Type', '002'),
                (7111, '公司', NULL, 'BU', '001'), (7112, '总部', 7111, 'BU', '001'),
                (7121, '职能', NULL, 'Function', '001'), (7122, '人事', 7121, 'Function', '001'), (7123, '财务', 7121, 'Function', '002'),
                (7131, '树根', NULL, 'KnTree', '001'), (7132, '树枝', 7131, 'KnTree', '001'), (7133, '树叶', 7132, 'KnTree', '001')
                ON CONFLICT DO NOTHING");
            // Login with no argument starts every test on the default account, named '管理员' in the
            // assertions.
            host.Login();
        }

        /// <summary>
        /// Inserts an item with IsDiabled 0 and the owner stored in Flex2, and returns the
        /// generated Iid. Every item is also tagged with BU 7112, on top of props.
        /// </summary>
        static long Kn(string title, string state, long creator, long owner, params long[] props)
        {
            long id = (long)PortalHost.Sql(@"INSERT INTO ""TknKnowledge"" (""Title"", ""ApproveState"", ""Creator"", ""Flex2"", ""IsDiabled"", ""CreatedDate"", ""ModifiedDate"")
                VALUES (@p0, @p1, @p2, @p3, 0, now(), now()) RETURNING ""Iid""", title, state, creator, owner);
            // The link table takes its two values by column position, item id first.
            foreach (long p in props.Concat(new long[] { 7112 }))
                PortalHost.Sql(@"INSERT INTO ""TknKnowledge2Property"" VALUES (@p0, @p1)", id, p);
            return id;
        }

        /// <summary>
        /// Sorts the titles so a comparison ignores the order the server returns.
        /// </summary>
        static string[] Titles(string json) => JObject.Parse(json)["rows"].Select(r => (string)r["Title"]).OrderBy(t => t).ToArray();

        [Fact]
        public void KN1_search_shows_non_admins_only_approved_items_or_their_own()
        {
            // The "N" format is 32 hex digits with no dashes, so the keyword only matches this
            // test's items.
            string t = Guid.NewGuid().ToString("N");
            // a is approved. b is a draft by user 1. c is a draft created and owned by 7101. d is
            // a draft created by user 1 and owned by 7101.
            Kn(t + "a", "已审批", 1, 1, 7102, 7122);
            Kn(t + "b", "草稿", 1, 1, 7102);
            Kn(t + "c", "草稿", 7101, 7101, 7103);
            Kn(t + "d", "草稿", 1, 7101, 7102);
            var all = JObject.Parse(host.GetText("KnowledgeBiz/GetKnowledgeLst?keyvalue=" + t));
            // The default login sees all four items, drafts included.
            Assert.Equal(4, (int)all["total"]);
            var a = all["rows"].Single(r => (string)r["Title"] == t + "a");
            Assert.Equal("制度", (string)a["Type"]);
            // Bu comes from 7112, which Kn adds to every item.
            Assert.Equal("总部", (string)a["Bu"]);
            Assert.Equal("管理员", (string)a["Creator"]);
            // buStr=7111 names the parent of 7112 and still matches, so a BU filter covers child
            // nodes. typeStr=7103 leaves only c.
            Assert.Equal(new[] { t + "c" }, Titles(host.GetText("KnowledgeBiz/GetKnowledgeLst?typeStr=7103&buStr=7111&keyvalue=" + t)));
            Assert.Equal(new[] { t + "a" }, Titles(host.GetText("KnowledgeBiz/GetKnowledgeLst?func=7122&keyvalue=" + t)));

            host.Login("kn7101");
            // kn7101 sees a as approved, c as its creator and d as its owner. b stays hidden.
            Assert.Equal(new[] { t + "a", t + "c", t + "d" }, Titles(host.GetText("KnowledgeBiz/GetKnowledgeLst?keyvalue=" + t)));
            host.Login();
        }

        [Fact]
        public void KN2_save_then_load_for_edit_and_defaults_of_a_new_item()
        {
            string t = Guid.NewGuid().ToString("N");
            var form = new Dictionary<string, string> {
                { "frm.Title", t }, { "frm.Desc", "说明" }, { "frm.Creator", "1" }, { "frm.Owner", "7101" }, { "frm.ApproveState", "草稿" },
                { "frm.Type", "7102" }, { "frm.Bu", "7112" }, { "frm.FunctionIds", "7122,7123" }, { "frm.Score", "4" }, { "frm.Tags", "A" + t }, { "frm.Annexes", "7191,7192" } };
            // Save answers with the stored item under data, including the new Iid.
            long id = (long)JObject.Parse(host.PostText("KnowledgeBiz/Save", form))["data"]["Iid"];
            var kn = JObject.Parse(host.GetText("KnowledgeBiz/GetKnowledgeDetailForEdit?id=" + id));
            Assert.Equal(t, (string)kn["Title"]);
            Assert.Equal("知识员", (string)kn["OwnerName"]);
            Assert.Equal("7102", (string)kn["Type"]);
            Assert.Equal("总部", (string)kn["BuName"]);
            // The comma-separated FunctionIds come back as a Function array.
            Assert.Equal(new[] { "7122", "7123" }, kn["Function"].Select(f => (string)f).OrderBy(f => f));
            Assert.Equal(4m, (decimal)kn["Score"]);
            Assert.Equal(new[] { "7191", "7192" }, ((string)kn["Annexes"]).Split(',').OrderBy(a => a));
            // The tag saved with the item appears among HottestTags.
            Assert.Contains("A" + t, (string)kn["HottestTags"]);

            // Saving again with its id updates the item and replaces its properties.
            form["frm.Iid"] = id.ToString(); form["frm.Type"] = "7103"; form["frm.Title"] = t + "2";
            host.PostText("KnowledgeBiz/Save", form);
            kn = JObject.Parse(host.GetText("KnowledgeBiz/GetKnowledgeDetailForEdit?id=" + id));
            Assert.Equal(t + "2", (string)kn["Title"]);
            Assert.Equal("流程", (string)kn["TypeName"]);
            // After the second save there are still two annexes, not four.
            Assert.Equal(2, ((string)kn["Annexes"]).Split(',').Length);

            // id=0 gives the defaults for a new item: draft state, the logged-in user as creator
            // and an empty FunctionIds string.
            var fresh = JObject.Parse(host.GetText("KnowledgeBiz/GetKnowledgeDetailForEdit?id=0"));
            Assert.Equal(0L, (long)fresh["Iid"]);
            Assert.Equal("草稿", (string)fresh["ApproveState"]);
            Assert.Equal("管理员", (string)fresh["CreatorName"]);
            Assert.Equal("", (string)fresh["FunctionIds"]);
        }

        [Fact]
        public void KN3_approve_reset_and_delete_only_from_the_right_state()
        {
            string t = Guid.NewGuid().ToString("N");
            long a = Kn(t, "草稿", 1, 1, 7102), b = Kn(t, "草稿", 1, 1, 7102);
            // Returns only the msg text of a KnowledgeBiz GET.
            Func<string, string> msg = path => (string)JObject.Parse(host.GetText("KnowledgeBiz/" + path))["msg"];
            // Both drafts are approved, while the unknown id 99999999 counts as one failure.
            Assert.Equal("2条知识已成功审结。1条知识审结失败。", msg("Approve?ids=" + a + "," + b + ",99999999"));
            // Approving, and then deleting, an item that is no longer a draft is refused.
            Assert.Equal("1条知识处于非草稿状态，不允许审结。", msg("Approve?ids=" + a));
            Assert.Equal("1条知识处于非草稿状态，不允许删除。", msg("Delete?ids=" + a));
            // flg=0 resets an approved item, and a second reset is refused.
            Assert.Equal("1条知识已成功重置。", msg("Approve?flg=0&ids=" + a));
            Assert.Equal("1条知识处于未审批状态，不允许重置。", msg("Approve?flg=0&ids=" + a));
            // After the reset a is a draft again, so it can be deleted.
            Assert.Equal("1条知识已成功删除。", msg("Delete?ids=" + a));
            // Deletion only sets IsDiabled to 1 and keeps the row.
            Assert.Equal(1, (int)PortalHost.Sql(@"SELECT ""IsDiabled"" FROM ""TknKnowledge"" WHERE ""Iid"" = @p0", a));
            // a and b share the title t, and only b is still listed.
            Assert.Equal(1, (int)JObject.Parse(host.GetText("KnowledgeBiz/GetKnowledgeLst?keyvalue=" + t))["total"]);
        }

        [Fact]
        public void KN4_property_tree_child_list_and_name()
        {
            // Only KnTree properties are used, so the tree has one root.
            var tree = JArray.Parse(host.GetText("KnowledgeBiz/GetKNPropertyTree?classCode=KnTree"));
            var root = Assert.Single(tree);
            Assert.Equal("树根", (string)root["text"]);
            Assert.Equal("opened", (string)root["state"]);
            Assert.Equal("树叶", (string)root["children"][0]["children"][0]["text"]);
            // The leaf node carries NoteType "U".
            Assert.Equal("U", (string)root["children"][0]["children"][0]["NoteType"]);
            Assert.Equal("树枝", host.GetText("KnowledgeBiz/GetKNPropertyName?id=7132"));
            // An unknown id gives an empty body, and an unknown class gives an empty array.
            Assert.Equal("", host.GetText("KnowledgeBiz/GetKNPropertyName?id=99999999"));
            Assert.Equal("[]", host.GetText("KnowledgeBiz/GetKNPropertyTree?classCode=NoSuchClass"));
        }

        [Fact]
        public void KN5_tags_are_saved_once_and_counted_per_item()
        {
            string t = Guid.NewGuid().ToString("N");
            long a = Kn(t, "草稿", 1, 1), b = Kn(t, "草稿", 1, 1);
            // "1" means the tags were saved under the known General group.
            Assert.Equal("1", host.GetText("KnowledgeBiz/SaveBusinessTags?BusinessType=Knowledge&TagGroupCode=General&BusinessId=" + a + "&Tags=x" + t + ",y" + t));
            host.GetText("KnowledgeBiz/SaveBusinessTags?BusinessType=Knowledge&TagGroupCode=General&BusinessId=" + b + "&Tags=x" + t);
            // An unknown group gives "0" and stores nothing, so z never shows among the tags.
            Assert.Equal("0", host.GetText("KnowledgeBiz/SaveBusinessTags?BusinessType=Knowledge&TagGroupCode=NoGroup&BusinessId=" + a + "&Tags=z" + t));
            // rows=1000 keeps this test's tags on the first page next to older ones.
            var rows = JObject.Parse(host.GetText("KnowledgeBiz/GetHottestTags?BusinessType=Knowledge&TagGroupCode=General&rows=1000"))["rows"];
            // Tag x is on both items and counts 2, while y counts 1.
            Assert.Equal(2, (int)rows.Single(r => (string)r["Name"] == "x" + t)["Num"]);
            Assert.Equal(1, (int)rows.Single(r => (string)r["Name"] == "y" + t)["Num"]);
            Assert.DoesNotContain(rows, r => (string)r["Name"] == "z" + t);
            long x = (long)rows.Single(r => (string)r["Name"] == "x" + t)["Iid"];
            // Saving an existing tag name returns the Iid it already has instead of adding a
            // second tag.
            Assert.Equal(x.ToString(), host.GetText("KnowledgeBiz/SaveTag?BusinessType=Knowledge&TagGroupId=1&TagName=x" + t));
            Assert.Equal(0, (int)JObject.Parse(host.GetText("KnowledgeBiz/GetHottestTags?BusinessType=Knowledge&TagGroupCode=NoGroup"))["total"]);
        }

        [Fact]
        public void KN6_ratings_keep_the_newest_per_user()
        {
            // The tick count modulo 10^9 gives a business id that is new on each run, so ratings
            // from earlier runs are not averaged in.
            long id = DateTime.Now.Ticks % 1000000000;
            Action<string, string> rate = (user, score) => host.PostText("KnowledgeBiz/SaveRating", new Dictionary<string, string> {
                { "frm.BusinessType", "KnTest" }, { "frm.BusinessId", id.ToString() }, { "frm.ClassCode", "Score" }, { "frm.Creator", user }, { "frm.Score", score } });
            // User 1 rates 4 and then 5, and 7101 rates 2. Only each user's newest rating counts:
            // 5 and 2, so Num is 2 and the average is 3.5.
            rate("1", "4"); rate("7101", "2"); rate("1", "5");
            string q = "?BusinessType=KnTest&ClassCode=Score&BusinessId=" + id;
            var avg = JObject.Parse(host.GetText("KnowledgeBiz/GetAverageRating" + q))["data"];
            Assert.Equal(2, (int)avg["Num"]);
            Assert.Equal(3.5m, (decimal)avg["Score"]);
            var list = JObject.Parse(host.GetText("KnowledgeBiz/GetRatingList" + q))["data"];
            Assert.Equal(2, (int)list["total"]);
            Assert.Equal(new[] { "知识员", "管理员" }, list["rows"].Select(r => (string)r["UserName"]).OrderBy(n => n));
            // User 1's editable rating is the newest one, 5.
            Assert.Equal(5, (int)JObject.Parse(host.GetText("KnowledgeBiz/GetRatingForEdit" + q + "&UserId=1"))["data"]["Score"]);
            // A user with no rating gets a blank record with Iid 0 and IsNewest 1.
            var none = JObject.Parse(host.GetText("KnowledgeBiz/GetRatingForEdit" + q + "&UserId=7199"))["data"];
            Assert.Equal(0L, (long)none["Iid"]);
            Assert.Equal(1, (int)none["IsNewest"]);
        }

        [Fact]
        public void KN7_read_records_only_for_approved_items_and_once_per_user()
        {
            long draft = Kn("kn7", "草稿", 1, 1), approved = Kn("kn7", "已审批", 1, 1);
            // A draft, and an unknown id, both give "0".
            Assert.Equal("0", host.GetText("KnowledgeBiz/SaveKnowledgeReadRecord?id=" + draft));
            Assert.Equal("0", host.GetText("KnowledgeBiz/SaveKnowledgeReadRecord?id=99999999"));
            Assert.Equal("1", host.GetText("KnowledgeBiz/SaveKnowledgeReadRecord?id=" + approved));
            // A second read by the same user still answers "1" but adds no record, so the total
            // stays 1.
            Assert.Equal("1", host.GetText("KnowledgeBiz/SaveKnowledgeReadRecord?id=" + approved));
            var data = JObject.Parse(host.GetText("KnowledgeBiz/GetOprRecord?BusinessType=Knowledge&OprCode=Read&BusinessId=" + approved))["data"];
            Assert.Equal(1, (int)data["total"]);
            Assert.Equal("管理员", (string)data["rows"][0]["UserName"]);
            // The rejected draft read left no record.
            Assert.Equal(0, (int)JObject.Parse(host.GetText("KnowledgeBiz/GetOprRecord?BusinessType=Knowledge&OprCode=Read&BusinessId=" + draft))["data"]["total"]);
        }

        [Fact]
        public void KN8_share_records_the_receivers_and_starts_an_inform_process()
        {
            string t = Guid.NewGuid().ToString("N");
            long id = Kn(t, "已审批", 1, 1);
            var share = JObject.Parse(host.PostText("KnowledgeBiz/SaveShare", new Dictionary<string, string> {
                { "frm.BusinessType", "Knowledge" }, { "frm.BusinessId", id.ToString() }, { "frm.Creator", "1" }, { "frm.ToUserIds", "7101,abc" }, { "frm.Comment", "请看" } }));
            Assert.Equal("", (string)share["msg"]);
            var rows = JObject.Parse(host.GetText("KnowledgeBiz/GetOprRecordWithExtend?BusinessType=Knowledge&OprCode=Share&BusinessId=" + id))["data"]["rows"];
            // Extend holds the receiver's id and name, joined by "|".
            Assert.Equal("7101|知识员", (string)Assert.Single(rows)["Extend"]);

            // The Activiti database's connection string is the configured one with "RuntimeC"
            // replaced by "Activiti".
            string bpm = ConfigurationManager.ConnectionStrings["rt"].ConnectionString.Replace("RuntimeC", "Activiti");
            using (var conn = new NpgsqlConnection(bpm))
            using (var cmd = new NpgsqlCommand("SELECT DESCRIPTION_ FROM ACT_RU_TASK WHERE ASSIGNEE_ = 'kn7101' AND DESCRIPTION_ LIKE @p0", conn))
            {
                conn.Open();
                cmd.Parameters.AddWithValue("p0", "%" + t + "%");
                // The description holds two messages joined by "|". If no task is found,
                // ExecuteScalar returns null and ?. passes null, which fails the comparison.
                Assert.Equal("管理员向你推荐了知识《" + t + "》：请看，请查看。|管理员推荐了知识《" + t + "》。", cmd.ExecuteScalar()?.ToString());
            }
        }
    }
}
