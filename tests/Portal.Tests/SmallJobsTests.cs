/*
 * Tests small endpoints for SMS, forum, projects, attachments and user settings against the shared
 * portal host. Each test checks both the answer and what the endpoint leaves behind: files in the
 * SMS outbox, raw Set-Cookie headers, or database rows read through PortalHost.Sql. A per-run id
 * and a random six-digit number keep names, codes and forum ids distinct between runs. The project
 * tests share three helpers: Project inserts a row directly, SaveProject posts through the
 * endpoint, and Row reads the result back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Portal.Tests
{
    /// <summary>SMS, forum, project tree and attachments / user settings (SMSBiz, ForumBiz, ProjectBiz, FMBiz).</summary>
    [Collection("portal")]
    public class SmallJobsTests
    {
        readonly PortalHost host;
        public SmallJobsTests(PortalHost host) { this.host = host; }

        static readonly string id = Guid.NewGuid().ToString("N").Substring(0, 10);
        /// <summary>
        /// Six digits from 100000 to 999998, used both as a forum id and inside phone numbers.
        /// </summary>
        static readonly int num = new Random().Next(100000, 999999);
        JObject Get(string path) => JObject.Parse(host.GetText(path));

        [Fact]
        public void SMS_verification_code_goes_to_the_outbox()
        {
            // For example, num 123456 gives 13912345601, an eleven-digit mobile number.
            string phone = "139" + num + "01";
            var r = Get("SMSBiz/SendVCode?Mobiles=" + phone + "&vCode=4321");
            Assert.Equal("", (string)r["msg"]);
            Assert.Equal("OK", (string)r["data"]);
            // The outbox holds one JSON file per message, named ending in the number, and Single
            // fails if none or several exist.
            var sms = JObject.Parse(File.ReadAllText(Directory.GetFiles("/tmp/portal-run/sms-outbox", "*-" + phone + ".json").Single()));
            // The code travels as a JSON template parameter under a fixed sign name and template
            // code.
            Assert.Equal("门户|SMS_100000001|{\"code\":\"4321\"}", sms["SignName"] + "|" + sms["TemplateCode"] + "|" + sms["TemplateParam"]);
            // The service refuses a bad number: its message, no data.
            r = Get("SMSBiz/SendVCode?Mobiles=12345&vCode=1");
            Assert.Contains("Illegal mobile number", (string)r["msg"]);
            Assert.Equal(JTokenType.Null, r["data"].Type);
        }

        [Fact]
        public void Forum_latest_topics_page_with_links()
        {
            // VALUES without a column list: forum id num, then the name.
            PortalHost.Sql("INSERT INTO \"dnt_forums\" VALUES (@p0, @p1)", num, "版块" + id);
            // Last-post dates in 2099 sort these three topics ahead of any others when the list is
            // ordered newest first.
            for (int i = 1; i <= 3; i++)
                PortalHost.Sql("INSERT INTO \"dnt_topics\" (\"fid\", \"title\", \"poster\", \"views\", \"replies\", \"lastposter\", \"lastpost\") VALUES (@p0, @p1, 'p', 7, 2, 'lp', @p2)",
                    num, "t" + i + "-" + id, new DateTime(2099, 1, i));
            long tid = (long)PortalHost.Sql("SELECT \"tid\" FROM \"dnt_topics\" WHERE \"title\" = @p0", "t3-" + id);
            // With two rows per page, t3 heads page 1 and t1 heads page 2, so topics come newest
            // last post first.
            var page = Get("ForumBiz/TopicQuery?page=1&rows=2");
            Assert.True((int)page["total"] >= 3);
            var top = page["rows"][0];
            Assert.Equal("t3-" + id + "|版块" + id, top["Title"] + "|" + top["ForumName"]);
            // The topic link wraps the showtopic page as the url parameter of GoToForum.aspx.
            Assert.Equal("http://127.0.0.1:8080/forum/portal/OA/Forum/GoToForum.aspx?url=http://127.0.0.1:8080/forum/showtopic-" + tid + ".aspx", (string)top["Url"]);
            Assert.EndsWith("showforum-" + num + ".aspx", (string)top["ForumUrl"]);
            Assert.Equal("t1-" + id, (string)Get("ForumBiz/TopicQuery?page=2&rows=2")["rows"][0]["Title"]);
        }

        [Fact]
        public void Forum_sign_on_cookie_only_for_a_forum_user()
        {
            int uid = (int)PortalHost.Sql("INSERT INTO \"dnt_users\" (\"username\", \"password\") VALUES (@p0, 'e10adc3949ba59abbe56e057f20f883e') RETURNING \"uid\"", "fu" + id);
            // Cookies are switched off so the Set-Cookie header can be read raw and nothing
            // carries over between the two requests.
            using (var client = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = new Uri(PortalHost.Address) })
            {
                var response = client.GetAsync("ForumBiz/AddCookie?usercode=fu" + id).Result;
                // A known forum user answers "0" and gets a dnt cookie carrying its uid, scoped to
                // domain 127.0.0.1.
                Assert.Equal("0", response.Content.ReadAsStringAsync().Result);
                string cookie = response.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith("dnt="));
                Assert.StartsWith("dnt=userid=" + uid + "&password=", cookie);
                Assert.Contains("domain=127.0.0.1", cookie);
                response = client.GetAsync("ForumBiz/AddCookie?usercode=nobody" + id).Result;
                // An unknown user answers "1" and gets no dnt cookie.
                Assert.Equal("1", response.Content.ReadAsStringAsync().Result);
                Assert.False(response.Headers.Contains("Set-Cookie") && response.Headers.GetValues("Set-Cookie").Any(c => c.StartsWith("dnt=")));
            }
        }

        /// <summary>
        /// Inserts a TkProject row with the given leaf flag (IfEnd) and level, and returns its Iid.
        /// </summary>
        static int Project(string code, string parent, int ifEnd, int level) =>
            (int)PortalHost.Sql("INSERT INTO \"TkProject\" (\"ProjCode\", \"ProjName\", \"ParentCode\", \"IfEnd\", \"Level\", \"ProjStatus\") VALUES (@p0, @p1, @p2, @p3, @p4, '在建') RETURNING \"Iid\"",
                code, "项目" + code, parent, ifEnd, level);

        [Fact]
        public void Project_tree_is_read_by_id_and_parent_code()
        {
            Project("P" + id, "", 0, 2);
            int child = Project("P" + id + ".1", "P" + id, 1, 3);
            Assert.Equal("项目P" + id + ".1", (string)Get("ProjectBiz/findProjectById?projectId=" + child)["ProjName"]);
            var children = JArray.Parse(host.GetText("ProjectBiz/findProjectByParentCode?parentCode=P" + id));
            Assert.Equal(child + "|closed", children.Single()["Iid"] + "|" + children.Single()["state"]);
            // An unknown parent code gives an empty array, and an unknown id gives HTTP 500.
            Assert.Equal("[]", host.GetText("ProjectBiz/findProjectByParentCode?parentCode=none" + id));
            Assert.Equal(500, (int)host.Get("ProjectBiz/findProjectById?projectId=99999999").StatusCode);
        }

        /// <summary>
        /// The form keys carry the "project." prefix so they bind to one project argument. Iid 0
        /// creates a new row.
        /// </summary>
        JObject SaveProject(int iid, string code, string parent, string name) => JObject.Parse(host.PostText("ProjectBiz/saveProject", new Dictionary<string, string>
            { ["project.Iid"] = iid.ToString(), ["project.ProjCode"] = code, ["project.ParentCode"] = parent, ["project.ProjName"] = name }));

        /// <summary>
        /// Reads the name, leaf flag and level as one string, for example 子项目|1|3.
        /// </summary>
        static string Row(int iid) => (string)PortalHost.Sql("SELECT \"ProjName\" || '|' || \"IfEnd\" || '|' || \"Level\" FROM \"TkProject\" WHERE \"Iid\" = @p0", iid);

        [Fact]
        public void Project_save_keeps_codes_unique_and_leaf_flags_in_step()
        {
            int parent = Project("S" + id, "", 1, 2);
            var saved = SaveProject(0, "S" + id + ".1", "S" + id, "子项目");
            int child = (int)saved["data"];
            // The new child becomes a leaf (1) at level 3, one below its parent, and the parent
            // stops being a leaf.
            Assert.Equal("子项目|1|3", Row(child));
            Assert.Equal("项目S" + id + "|0|2", Row(parent));
            // A second new row with the same code is refused.
            Assert.Equal("存在相同的项目代码，请确保项目代码唯一", (string)SaveProject(0, "S" + id + ".1", "S" + id, "重复")["msg"]);
            // Saving with the child's own Iid updates that row and returns the same Iid.
            Assert.Equal(child, (int)SaveProject(child, "S" + id + ".1", "S" + id, "改名")["data"]);
            Assert.Equal("改名|1|3", Row(child));

            // A parent with children can't be deleted. Deleting the child turns the parent back
            // into a leaf, and a second delete finds nothing.
            Assert.Equal("该项目有子项目，请删除子项目后在删除该项目", (string)Get("ProjectBiz/deleteProject?iid=" + parent)["msg"]);
            Assert.Equal("", (string)Get("ProjectBiz/deleteProject?iid=" + child)["msg"]);
            Assert.Equal("项目S" + id + "|1|2", Row(parent));
            Assert.Equal("未找到要删除的项目", (string)Get("ProjectBiz/deleteProject?iid=" + child)["msg"]);
        }

        [Fact]
        public void Attachment_lists_with_download_links()
        {
            long a = (long)PortalHost.Sql("INSERT INTO \"Annex\" (\"Name\", \"Ext\", \"Size\") VALUES (@p0, '.pdf', '2048') RETURNING \"Id\"", "a" + id);
            long b = (long)PortalHost.Sql("INSERT INTO \"Annex\" (\"Name\", \"Ext\", \"Size\") VALUES (@p0, '.doc', '10') RETURNING \"Id\"", "b" + id);
            // The list is sorted by id because the answer's order isn't asserted.
            var list = JArray.Parse(host.GetText("FMBiz/GetAnnexes?ids=" + a + "," + b)).OrderBy(o => (long)o["id"]).ToList();
            // The name joins Name and Ext, and the link points under OA/FM here, while GetAnnexes5
            // points under OA5/FM.
            Assert.Equal("a" + id + ".pdf|2048|/Portal/OA/FM/Download.aspx?id=" + a, list[0]["name"] + "|" + list[0]["size"] + "|" + list[0]["url"]);
            Assert.Equal("b" + id + ".doc", (string)list[1]["name"]);
            Assert.Equal("/Portal/OA5/FM/Download.aspx?id=" + a, (string)JArray.Parse(host.GetText("FMBiz/GetAnnexes5?ids=" + a))[0]["url"]);
            // An empty id list gives an empty body, not [].
            Assert.Equal("", host.GetText("FMBiz/GetAnnexes?ids="));
        }

        /// <summary>
        /// Counts how many attachments of the given type are bound to business record 7.
        /// </summary>
        static long Bound(string type) => (long)PortalHost.Sql("SELECT count(*) FROM \"TsBusinessAnnex\" WHERE \"Type\" = @p0 AND \"BusinessId\" = 7", type);

        [Fact]
        public void Attachments_bind_to_and_unbind_from_a_record()
        {
            host.GetText("FMBiz/InsertBusinessAnnexes?businessType=K" + id + "&businessId=7&annexes=11,12");
            Assert.Equal(2L, Bound("K" + id));
            host.GetText("FMBiz/DeleteBusinessAnnexes?businessType=K" + id + "&businessId=7");
            Assert.Equal(0L, Bound("K" + id));
            // A bad id stops the binding there and answers an error; what was bound before stays.
            Assert.Equal(500, (int)host.Get("FMBiz/InsertBusinessAnnexes?businessType=K" + id + "&businessId=7&annexes=13,x,14").StatusCode);
            // 13 was bound before x failed, and 14 never was, so the count is 1.
            Assert.Equal(1L, Bound("K" + id));
        }

        [Fact]
        public void User_setting_is_inserted_then_updated_and_read_back()
        {
            string key = "FMBiz/GetUserConfig?userId=1&key=k" + id;
            Assert.Equal("dflt", host.GetText(key + "&defaultValue=dflt"));
            Assert.Equal("0", host.GetText("FMBiz/UpdateUserConfig?userId=1&key=k" + id + "&value=v1"));
            // Both updates answer "0" and leave a single row holding the last value.
            Assert.Equal("0", host.GetText("FMBiz/UpdateUserConfig?userId=1&key=k" + id + "&value=v2"));
            Assert.Equal("v2", host.GetText(key));
            Assert.Equal(1L, PortalHost.Sql("SELECT count(*) FROM \"TsUserConfig\" WHERE \"Key\" = @p0", "k" + id));
        }

        [Fact]
        public void Forum_cookie_is_kept_from_page_scripts()
        {
            PortalHost.Sql("INSERT INTO \"dnt_users\" (\"username\", \"password\") VALUES ('i32fu', 'x')");
            using (var client = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = new Uri(PortalHost.Address) })
                Assert.Contains("HttpOnly", client.GetAsync("ForumBiz/AddCookie?usercode=i32fu").Result.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith("dnt=")), StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void Project_code_change_carries_its_children()
        {
            int parent = Project("i32P" + id, "", 0, 2);
            int child = Project("i32P" + id + ".1", "i32P" + id, 1, 3);
            // After the parent's code changes, its child is found under the new code.
            SaveProject(parent, "i32Q" + id, "", "新名");
            Assert.Equal(child, (int)JArray.Parse(host.GetText("ProjectBiz/findProjectByParentCode?parentCode=i32Q" + id)).Single()["Iid"]);
        }
    }
}
