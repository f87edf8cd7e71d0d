/*
 * Runs the ContactBiz web endpoints over HTTP through the shared PortalHost fixture and checks
 * their JSON or plain-text replies. Each test starts logged in as the default user and takes a
 * fresh business-unit id from the static counter, so its totals count only its own sheets. It
 * creates sheets through Save, then queries, edits, syncs annexes, changes status or deletes them.
 * Rows the endpoints do not create (annex files, payment approval types and a second user) are
 * written straight to the database with PortalHost.Sql.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Portal.Tests
{
    /// <summary>CT-1..CT-5: work contact sheets (ContactBiz) over HTTP. Business units 7301-7399 are this file's.</summary>
    [Collection("portal")]
    public class ContactBizTests
    {
        readonly PortalHost host;
        /// <summary>
        /// The seed is 7300 plus the clock ticks modulo 50, so 7300 to 7349. Tests take
        /// Interlocked.Increment of it: a seed of 7312 gives 7313 to the first test that asks and
        /// 7314 to the next, so no two tests in one run share a unit.
        /// </summary>
        static int unit = 7300 + (int)(DateTime.Now.Ticks % 50);

        /// <summary>
        /// xUnit builds a new instance for each test, so every test begins logged in as the default
        /// user, whose name the Creator assertions expect.
        /// </summary>
        public ContactBizTests(PortalHost host) { this.host = host; host.Login(); }

        /// <summary>
        /// Posts the sheet as d.-prefixed form fields. The reply body is the saved sheet's id as
        /// plain text, so a non-numeric reply throws FormatException here.
        /// </summary>
        long Save(long ouid, string subject, int status = 0) => long.Parse(host.PostText("ContactBiz/SaveContact", new Dictionary<string, string> {
            { "d.BUId", ouid.ToString() }, { "d.Subject", subject }, { "d.Content", "内容" }, { "d.StatusCode", status.ToString() } }));

        [Fact]
        public void CT1_status_list_as_tree_nodes()
        {
            var list = JArray.Parse(host.GetText("ContactBiz/AllContactStatus"));
            // The labels are compared in order, so the endpoint must list the statuses in exactly
            // this sequence.
            Assert.Equal(new[] { "草稿", "审批中", "审批通过", "要求重新审批" }, list.Select(o => (string)o["text"]));
            Assert.Equal(0, (int)list[0]["id"]);
            Assert.Equal("opened", (string)list[0]["state"]);
        }

        [Fact]
        public void CT2_search_sheets_of_a_unit_by_subject_status_and_type()
        {
            long ou = System.Threading.Interlocked.Increment(ref unit);
            // One sheet at status 0 and one at status 1, so the filters below can tell them apart.
            Save(ou, "甲联系单"); Save(ou, "乙联系单", 1);
            var all = JObject.Parse(host.GetText("ContactBiz/ContactQuery?ouid=" + ou));
            Assert.Equal(2, (int)all["total"]);
            Assert.Equal("管理员", (string)all["rows"][0]["Creator"]);
            var one = JObject.Parse(host.GetText("ContactBiz/ContactQuery?ouid=" + ou + "&StatusCode=1"));
            // Filtering on StatusCode=1 leaves only the second sheet, and its Status comes back as
            // a label, not as the code.
            Assert.Equal("审批中", (string)Assert.Single(one["rows"])["Status"]);
            // A single leading character of the subject still finds the sheet, so the Subject
            // filter matches part of the subject.
            Assert.Equal("甲联系单", (string)Assert.Single(JObject.Parse(host.GetText("ContactBiz/ContactQuery?ouid=" + ou + "&Subject=甲"))["rows"])["Subject"]);
            // StatusCode=-1 counts both sheets, at status 0 and 1, so here it applies no status
            // filter; ContactType=Contact counts them while Other counts none.
            Assert.Equal(2, (int)JObject.Parse(host.GetText("ContactBiz/ContactTemplateQuery?ouid=" + ou + "&StatusCode=-1&ContactType=Contact"))["total"]);
            Assert.Equal(0, (int)JObject.Parse(host.GetText("ContactBiz/ContactTemplateQuery?ouid=" + ou + "&ContactType=Other"))["total"]);
        }

        [Fact]
        public void CT3_load_new_and_saved_sheets_and_sync_their_annexes()
        {
            long ou = System.Threading.Interlocked.Increment(ref unit);
            // Id=-1 asks for a blank, unsaved sheet. Its Data is itself a JSON string, hence the
            // second parse.
            var fresh = JObject.Parse(host.GetText("ContactBiz/GetContact?Id=-1&ouid=" + ou));
            Assert.Equal(0, (int)fresh["return"]);
            var model = JObject.Parse((string)fresh["Data"]);
            Assert.Equal(-1, (long)model["Iid"]);
            Assert.Equal("草稿", (string)model["Status"]);
            Assert.Equal("管理员", (string)model["Creator"]);

            long id = Save(ou, "丙联系单");
            // This post carries the Iid, so it updates the sheet in place. It sends no BUId, yet
            // the reload below still finds the sheet under unit ou.
            host.PostText("ContactBiz/SaveContact", new Dictionary<string, string> { { "d.Iid", id.ToString() }, { "d.Subject", "丁联系单" }, { "d.StatusCode", "0" } });
            // Annex ids are derived from the sheet id in steps of 10: sheet 42 gives 7725 and
            // 7726. Sheets with different ids therefore never share annex ids.
            long a = 7305 + id * 10;
            PortalHost.Sql(@"INSERT INTO ""Annex"" (""Id"", ""Name"", ""Ext"", ""Size"") VALUES (@p0, '附件一', '.txt', '5'), (@p0 + 1, '附件二', '.txt', '6')", a);
            host.GetText("ContactBiz/SaveAnnex?ContactId=" + id + "&UploadFileIds=" + a + "," + (a + 1));
            // This call names only a+1, and GetAnnex then returns a single entry, so each
            // SaveAnnex replaces the sheet's annex set rather than adding to it.
            host.GetText("ContactBiz/SaveAnnex?ContactId=" + id + "&UploadFileIds=" + (a + 1));
            var annex = Assert.Single(JArray.Parse(host.GetText("ContactBiz/GetAnnex?id=" + id)));
            Assert.Equal("/Portal/OA/FM/Download.aspx?id=" + (a + 1), (string)annex["url"]);

            var saved = JObject.Parse((string)JObject.Parse(host.GetText("ContactBiz/GetContact?ouid=" + ou + "&Id=" + id))["Data"]);
            Assert.Equal("丁联系单", (string)saved["Subject"]);
            Assert.Equal("草稿", (string)saved["Status"]);
            // AnnexFiles holds the synced ids as text; after the second sync that is only a+1.
            Assert.Equal((a + 1).ToString(), (string)saved["AnnexFiles"]);

            // An id with no readable sheet gives return 1 and a plain message in Data instead of
            // JSON.
            var missing = JObject.Parse(host.GetText("ContactBiz/GetContact?ouid=" + ou + "&Id=99999999"));
            Assert.Equal(1, (int)missing["return"]);
            Assert.Equal("工作联系单不存在，或您无权查看", (string)missing["Data"]);
        }

        [Fact]
        public void CT4_only_drafts_or_sheets_sent_back_are_deleted_and_status_changes()
        {
            long ou = System.Threading.Interlocked.Increment(ref unit);
            long id = Save(ou, "戊联系单");
            // UpdateStatus answers "1" for the existing sheet and "0" for an unknown id.
            Assert.Equal("1", host.GetText("ContactBiz/UpdateStatus?id=" + id + "&code=1"));
            Assert.Equal("0", host.GetText("ContactBiz/UpdateStatus?id=99999999&code=1"));
            // At status 1 the delete is refused with "0". After status 3 it succeeds with "1", as
            // does deleting a fresh draft, and an unknown id gives "-1". The final total of 0
            // shows both deletions removed their rows.
            Assert.Equal("0", host.GetText("ContactBiz/DeleteContact?id=" + id));
            host.GetText("ContactBiz/UpdateStatus?id=" + id + "&code=3");
            Assert.Equal("1", host.GetText("ContactBiz/DeleteContact?id=" + id));
            Assert.Equal("1", host.GetText("ContactBiz/DeleteContact?id=" + Save(ou, "己联系单")));
            Assert.Equal("-1", host.GetText("ContactBiz/DeleteContact?id=99999999"));
            Assert.Equal(0, (int)JObject.Parse(host.GetText("ContactBiz/ContactQuery?ouid=" + ou))["total"]);
        }

        [Fact]
        public void CT5_payment_approval_types_of_a_class_in_force_for_the_unit()
        {
            long ou = System.Threading.Interlocked.Increment(ref unit);
            // Three rows for the unit: class FK in force (ProcessID 5), class FK with IsExpiry 1,
            // and class SK. Only the first is both class FK and in force.
            PortalHost.Sql(@"INSERT INTO ""TkFKSPType"" (""Buid"", ""FKSPClass"", ""IsExpiry"", ""ProcessID"") VALUES (@p0, 'FK', 0, 5), (@p0, 'FK', 1, 6), (@p0, 'SK', 0, 7)", ou);
            var types = JArray.Parse(host.GetText("ContactBiz/findFKSPTypeByClass?classType=FK&ouid=" + ou));
            Assert.Equal(5L, (long)Assert.Single(types)["ProcessID"]);
            Assert.Equal("[]", host.GetText("ContactBiz/findFKSPTypeByClass?classType=XX&ouid=" + ou));
        }

        [Fact]
        public void CT6_non_admins_read_only_their_own_sheets()
        {
            // A non-admin user. ON CONFLICT DO NOTHING lets this insert pass when the user row is
            // already there.
            PortalHost.Sql(@"INSERT INTO ""TsUser"" (""Iid"", ""UserCode"", ""UserName"", ""DepartmentID"", ""IsAdmin"", ""IsDisabeld"")
                VALUES (9732001, 'i32u1', '联系员', 1, 0, 0) ON CONFLICT DO NOTHING");
            // Saved while still logged in as the default admin, so this sheet is not the new
            // user's own.
            long other = Save(9732002, "庚联系单");
            host.Login("i32u1");
            long own = Save(9732002, "辛联系单");
            Assert.Equal(0, (int)JObject.Parse(host.GetText("ContactBiz/GetContact?ouid=9732002&Id=" + own))["return"]);
            // The new user reads its own sheet (return 0) but not the admin's (return 1).
            Assert.Equal(1, (int)JObject.Parse(host.GetText("ContactBiz/GetContact?ouid=9732002&Id=" + other))["return"]);
            // Switches back to the default user; the next test's constructor logs in again in any
            // case.
            host.Login();
        }
    }
}
