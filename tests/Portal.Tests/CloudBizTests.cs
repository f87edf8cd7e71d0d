/*
 * Drives the shared cloud drive endpoints over HTTP after host.Login(), reading JSON answers that
 * carry Code 0 on success and a Message for each refusal. Group names are fresh GUIDs, so tests
 * sharing the database do not collide. Group gives a group's id and its root directory id, under
 * which directories and files are made; rows the endpoints do not create, such as Annex entries,
 * are inserted with PortalHost.Sql. Member 7201 is seeded for tests that sign in as cd7201 to see
 * a non-owner's view.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Portal.Tests
{
    /// <summary>CD-1..CD-5: the shared cloud drive (CloudBiz) over HTTP. Ids 7201-7299 are this file's.</summary>
    [Collection("portal")]
    public class CloudBizTests
    {
        readonly PortalHost host;

        public CloudBizTests(PortalHost host)
        {
            this.host = host;
            // ON CONFLICT DO NOTHING lets every test's constructor insert user 7201 again.
            PortalHost.Sql(@"INSERT INTO ""TsUser"" (""Iid"", ""UserCode"", ""UserName"", ""DepartmentID"", ""IsAdmin"", ""IsDisabeld"")
                VALUES (7201, 'cd7201', '群成员', 1, 0, 0) ON CONFLICT DO NOTHING");
            host.Login();
        }

        JObject Call(string path) => JObject.Parse(host.GetText("CloudBiz/" + path));

        /// <summary>Creates a group; returns its id and the id of its root directory.</summary>
        Tuple<long, long> Group(string name)
        {
            Call("CreateGroup?name=" + name);
            // The new group is looked up by name in the signed-in user's list, because
            // CreateGroup's answer is not read here.
            var g = JArray.Parse(host.GetText("CloudBiz/GetGroupList")).Single(o => (string)o["text"] == name);
            return Tuple.Create((long)g["id"], (long)g["DirId"]);
        }

        [Fact]
        public void CD1_groups_are_created_renamed_deleted_and_listed_by_membership()
        {
            string n = Guid.NewGuid().ToString("N");
            long id = Group(n).Item1;
            // A second group with the same name is refused; the creator's list shows the group
            // with CRUD file power.
            Assert.Equal("该共享群已存在", (string)Call("CreateGroup?name=" + n)["Message"]);
            var g = JArray.Parse(host.GetText("CloudBiz/GetGroupList")).Single(o => (long)o["id"] == id);
            Assert.Equal(n, (string)g["text"]);
            Assert.Equal("CRUD", (string)g["FilePower"]);

            // cd7201 sees the group only after AddGroupMember, and then with read-only R group
            // power.
            host.Login("cd7201");
            Assert.DoesNotContain(JArray.Parse(host.GetText("CloudBiz/GetGroupList")), o => (long)o["id"] == id);
            host.Login();
            Call("AddGroupMember?groupId=" + id + "&memberIdstr=7201");
            host.Login("cd7201");
            Assert.Equal("R", (string)JArray.Parse(host.GetText("CloudBiz/GetGroupList")).Single(o => (long)o["id"] == id)["GroupPower"]);
            host.Login();

            // Renaming to n+"x" succeeds once; the same rename again collides with the group's own
            // new name, and an unknown id is refused.
            Assert.Equal(0, (int)Call("ModifyGroup?id=" + id + "&name=" + n + "x")["Code"]);
            Assert.Equal("同名共享群已存在", (string)Call("ModifyGroup?id=" + id + "&name=" + n + "x")["Message"]);
            Assert.Equal("共享群不存在", (string)Call("ModifyGroup?id=99999999&name=" + n)["Message"]);
            Assert.Equal(0, (int)Call("DeleteGroup?id=" + id)["Code"]);
            // DeleteGroup answers Code 1 for an unknown id, and the deleted group leaves the list.
            Assert.Equal(1, (int)Call("DeleteGroup?id=99999999")["Code"]);
            Assert.DoesNotContain(JArray.Parse(host.GetText("CloudBiz/GetGroupList")), o => (long)o["id"] == id);
        }

        [Fact]
        public void CD2_members_are_added_once_given_roles_and_removed()
        {
            long id = Group(Guid.NewGuid().ToString("N")).Item1;
            // memberIdstr is comma-separated; "x" adds nobody, so SuccNumber is 1, and adding 7201
            // again adds none.
            Assert.Equal("1", (string)Call("AddGroupMember?groupId=" + id + "&memberIdstr=7201,x")["Info"]["SuccNumber"]);
            Assert.Equal("0", (string)Call("AddGroupMember?groupId=" + id + "&memberIdstr=7201")["Info"]["SuccNumber"]);
            Assert.Equal("共享群不存在", (string)Call("AddGroupMember?groupId=99999999&memberIdstr=7201")["Message"]);

            var tree = JArray.Parse(host.GetText("CloudBiz/GetGroupMemberTree?id=" + id));
            var members = tree[0]["children"];
            Assert.Equal("群成员", (string)tree[0]["text"]);
            // In the member tree 7201 has role member, while user 1 carries the icon-admin class.
            Assert.Equal("member", (string)members.Single(m => (long)m["id"] == 7201)["attributes"]["role"]);
            Assert.Equal("icon-admin", (string)members.Single(m => (long)m["id"] == 1)["iconCls"]);

            // admin is an accepted role and owner is not, a user outside the group is refused, and
            // deleting 7201 twice gives Code 0 then 1.
            Assert.Equal(0, (int)Call("EditGroupMember?groupId=" + id + "&memberId=7201&role=admin")["Code"]);
            Assert.Equal("成员角色不存在", (string)Call("EditGroupMember?groupId=" + id + "&memberId=7201&role=owner")["Message"]);
            Assert.Equal("共享群不包含此成员", (string)Call("EditGroupMember?groupId=" + id + "&memberId=7299&role=admin")["Message"]);
            Assert.Equal(0, (int)Call("DeleteGroupMember?groupId=" + id + "&memberId=7201")["Code"]);
            Assert.Equal(1, (int)Call("DeleteGroupMember?groupId=" + id + "&memberId=7201")["Code"]);
        }

        [Fact]
        public void CD3_directories_keep_their_paths_and_only_empty_ones_are_deleted()
        {
            string n = Guid.NewGuid().ToString("N");
            long root = Group(n).Item2;
            // The _2024 ending gives the directory a date of 2024-01-01, checked below in DirDate.
            Assert.Equal(0, (int)Call("CreateDir?pid=" + root + "&name=年报_2024")["Code"]);
            Assert.Equal("该目录已存在", (string)Call("CreateDir?pid=" + root + "&name=年报_2024")["Message"]);
            Assert.Equal("父目录不存在", (string)Call("CreateDir?pid=99999999&name=x")["Message"]);
            // The root's file list starts with the new directory, which gives its id; the same is
            // done one level down for sub.
            long dir = (long)JArray.Parse(host.GetText("CloudBiz/GetFileList?id=" + root))[0]["Id"];
            Call("CreateDir?pid=" + dir + "&name=一月");
            long sub = (long)JArray.Parse(host.GetText("CloudBiz/GetFileList?id=" + dir))[0]["Id"];

            // DirPath chains ids and DirPathName chains names with "->" from the group root; Level
            // counts the steps below the root, 2 here.
            var info = Call("GetDirInfo?id=" + sub)["Info"];
            Assert.Equal(root + "->" + dir + "->" + sub, (string)info["DirPath"]);
            Assert.Equal(n + "->年报_2024->一月", (string)info["DirPathName"]);
            Assert.Equal("2", (string)info["Level"]);
            Assert.Equal("2024-01-01", ((DateTime)PortalHost.Sql(@"SELECT ""DirDate"" FROM ""TcdDir"" WHERE ""Iid"" = @p0", dir)).ToString("yyyy-MM-dd"));

            // cousin's father path starts with the same text as dir's old path; after the rename
            // sub's path changes while cousin's stays, so only paths under dir itself may change.
            long cousin = (long)PortalHost.Sql(@"INSERT INTO ""TcdDir"" (""Name"", ""FullFatherPathName"") VALUES ('二月', @p0) RETURNING ""Iid""", n + "->年报_2024备份");
            Assert.Equal(0, (int)Call("ModifyDir?id=" + dir + "&name=年报")["Code"]);
            Assert.Equal(n + "->年报->一月", (string)Call("GetDirInfo?id=" + sub)["Info"]["DirPathName"]);
            Assert.Equal(n + "->年报_2024备份->二月", (string)Call("GetDirInfo?id=" + cousin)["Info"]["DirPathName"]);
            // Renaming dir to the name it already has is refused as a duplicate.
            Assert.Equal("同名目录已存在", (string)Call("ModifyDir?id=" + dir + "&name=年报")["Message"]);
            Assert.Equal("目录不存在", (string)Call("GetDirInfo?id=99999999")["Message"]);

            // A directory that holds a subdirectory cannot be deleted; removing sub first lets dir
            // go, which leaves the root empty.
            Assert.Equal("该目录非空，不允许删除", (string)Call("DeleteDir?id=" + dir)["Message"]);
            Assert.Equal(0, (int)Call("DeleteDir?id=" + sub)["Code"]);
            Assert.Equal(0, (int)Call("DeleteDir?id=" + dir)["Code"]);
            Assert.Equal("[]", host.GetText("CloudBiz/GetFileList?id=" + root));
        }

        [Fact]
        public void CD4_files_are_added_renamed_listed_and_removed()
        {
            long root = Group(Guid.NewGuid().ToString("N")).Item2;
            // Annex ids are offset by root*10, so each group's files get ids of their own; both
            // files share one name and extension.
            PortalHost.Sql(@"INSERT INTO ""Annex"" (""Id"", ""Name"", ""Ext"", ""Size"", ""UserID"", ""AddTime"") VALUES
                (7201 + @p0, '报告_202403', '.txt', '9', 1, now()), (7202 + @p0, '报告_202403', '.txt', '10', 1, now())", root * 10);
            long a = 7201 + root * 10, b = a + 1;
            Assert.Equal(0, (int)Call("AddFile?dirId=" + root + "&annexIds=" + a + "," + b)["Code"]);
            Assert.Equal("目录不存在", (string)Call("AddFile?dirId=99999999&annexIds=" + a)["Message"]);
            Call("CreateDir?pid=" + root + "&name=子目录");

            // Sorted by Size descending, the directory stays first; the second file with the same
            // name is listed with "(1)", and at size 10 it comes before the 9, so sizes compare as
            // numbers where text order would put "9" first.
            var list = JArray.Parse(host.GetText("CloudBiz/GetFileList?id=" + root + "&sort=Size&order=desc"));
            Assert.Equal(new[] { "Dir", "File", "File" }, list.Select(o => (string)o["Type"]));
            Assert.Equal(new[] { "报告_202403(1)", "报告_202403" }, list.Skip(1).Select(o => (string)o["Name"]));
            Assert.Equal("管理员", (string)list[1]["Creator"]);
            // The _202403 ending gives the file a FileDate of 2024-03-01.
            Assert.Equal("2024-03-01", ((DateTime)PortalHost.Sql(@"SELECT ""FileDate"" FROM ""TcdFile"" WHERE ""FileId"" = @p0", a)).ToString("yyyy-MM-dd"));

            // A new name equal to another file's name plus extension in the same directory is
            // refused; a different name also writes its extension into Annex.Ext.
            Assert.Equal("同名文件已存在", (string)Call("ModifyFile?id=" + b + "&dirId=" + root + "&name=报告_202403.txt")["Message"]);
            Assert.Equal(0, (int)Call("ModifyFile?id=" + b + "&dirId=" + root + "&name=摘要.doc")["Code"]);
            Assert.Equal(".doc", (string)PortalHost.Sql(@"SELECT ""Ext"" FROM ""Annex"" WHERE ""Id"" = @p0", b));
            // Deleting b a second time is answered as not found, and the list keeps the directory
            // and file a.
            Assert.Equal(0, (int)Call("DeleteFile?dirId=" + root + "&id=" + b)["Code"]);
            Assert.Equal("此文件不存在", (string)Call("DeleteFile?dirId=" + root + "&id=" + b)["Message"]);
            Assert.Equal(2, JArray.Parse(host.GetText("CloudBiz/GetFileList?id=" + root)).Count);
        }

        [Fact]
        public void CD5_search_finds_directories_and_files_within_the_group()
        {
            string n = Guid.NewGuid().ToString("N");
            var g = Group(n);
            Call("CreateDir?pid=" + g.Item2 + "&name=" + n + "目录");
            long dir = (long)JArray.Parse(host.GetText("CloudBiz/GetFileList?id=" + g.Item2))[0]["Id"];
            // The annex id is derived from the group id, so groups made by separate runs do not
            // share it.
            long a = 7250 + g.Item1 * 10;
            PortalHost.Sql(@"INSERT INTO ""Annex"" (""Id"", ""Name"", ""Ext"", ""Size"", ""UserID"", ""AddTime"") VALUES (@p0, @p1, '.pdf', '1', 1, now())", a, n + "文件");
            Call("AddFile?dirId=" + dir + "&annexIds=" + a);
            // A directory holding the file under root "1" + root, another group's.
            PortalHost.Sql(@"WITH d AS (INSERT INTO ""TcdDir"" (""Name"", ""IsEnabled"", ""FullFatherPath"") VALUES (@p0, 1, @p1) RETURNING ""Iid"")
                INSERT INTO ""TcdFile"" (""DirId"", ""FileId"", ""IsEnabled"") SELECT ""Iid"", @p2, 1 FROM d", n + "外", "1" + g.Item2, a);

            // Search finds the directory and then the file whose names contain n, with PName
            // giving the file's parent; with root 57 the outside copy's path is "157", which
            // contains "57" yet belongs to another root and is not returned.
            var found = JArray.Parse(host.GetText("CloudBiz/Search?groupId=" + g.Item1 + "&str=" + n));
            Assert.Equal(new[] { "Dir", "File" }, found.Select(o => (string)o["Type"]));
            Assert.Equal(n + "目录", (string)found[1]["PName"]);
            Assert.Single(JArray.Parse(host.GetText("CloudBiz/Search?groupId=" + g.Item1 + "&str=.pdf")));
            // A dateStart later than the entries' dates empties the result, as does searching from
            // another group.
            Assert.Equal("[]", host.GetText("CloudBiz/Search?groupId=" + g.Item1 + "&str=" + n + "&dateStart=2030-01-01"));
            long other = Group(Guid.NewGuid().ToString("N")).Item1;
            Assert.Equal("[]", host.GetText("CloudBiz/Search?groupId=" + other + "&str=" + n));
        }

        [Fact]
        public void CD6_a_new_group_answers_its_root_directory()
        {
            PortalHost.Sql(@"INSERT INTO ""TcdDir"" (""Name"") VALUES ('i32')"); // directory ids run ahead of group ids
            string n = "i32" + Guid.NewGuid().ToString("N");
            // Info.DirId comes back as text and must equal the DirId that the group list shows for
            // the same group.
            long dir = long.Parse((string)Call("CreateGroup?name=" + n)["Info"]["DirId"]);
            Assert.Equal(dir, (long)JArray.Parse(host.GetText("CloudBiz/GetGroupList")).Single(o => (string)o["text"] == n)["DirId"]);
        }

        [Fact]
        public void CD7_unknown_files_are_reported_and_renames_keep_inner_dots()
        {
            long root = Group("i32" + Guid.NewGuid().ToString("N")).Item2;
            PortalHost.Sql(@"INSERT INTO ""Annex"" (""Id"", ""Name"", ""Ext"", ""Size"", ""UserID"", ""AddTime"") VALUES (9732011, '方案', '.txt', '3', 1, now())");
            Assert.Equal(0, (int)Call("AddFile?dirId=" + root + "&annexIds=9732011")["Code"]);
            // 9732012 has no Annex row, so adding it answers Code -1.
            Assert.Equal(-1, (int)Call("AddFile?dirId=" + root + "&annexIds=9732012")["Code"]);
            // The rename splits at the last dot: name 方案.v2 and extension .txt.
            Assert.Equal(0, (int)Call("ModifyFile?id=9732011&dirId=" + root + "&name=方案.v2.txt")["Code"]);
            Assert.Equal("方案.v2|.txt", PortalHost.Sql(@"SELECT ""Name"" || '|' || ""Ext"" FROM ""Annex"" WHERE ""Id"" = 9732011"));
        }
    }
}
