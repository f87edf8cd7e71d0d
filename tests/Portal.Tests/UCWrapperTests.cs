/*
 * Integration tests for the UCWrapper endpoints, run against the shared PortalHost fixture of the
 * "portal" xunit collection. The constructor seeds an organisation tree, one user with three
 * station assignments, a station hierarchy and a project tree before every test. Tests add their
 * own rows, call an endpoint through Get or the host's Post helpers, and then check either the
 * parsed JSON or the database through PortalHost.Sql. Tree replies are nested objects with "id"
 * and "children", so most assertions walk children by index and compare the ids that Ids collects
 * at one level.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Portal.Tests
{
    /// <summary>
    /// UCWrapper. Company 9201 (BUCode C9201) > budget dept 9202 > dept 9203, and project unit 9204
    /// (project 9201); unit 9205 sits under the root. User u9201 (Iid 9291, dept 9203) holds station 9202 in 9202
    /// (default), 9201 in 9203 and 9201 in 9204; station 9203 lies under station 9201.
    /// </summary>
    [Collection("portal")]
    public class UCWrapperTests
    {
        /// <summary>
        /// Fixture shared by every test in the collection; it carries the HTTP client, the login
        /// state (Login, PostText, PostJson) and the database access used here.
        /// </summary>
        readonly PortalHost host;

        public UCWrapperTests(PortalHost host)
        {
            // xunit builds a new instance for each test, so the seed below runs before every test;
            // each INSERT ends in ON CONFLICT DO NOTHING, which makes the repeats leave the
            // existing rows as they are.
            this.host = host;
            // Flags the tests depend on: IsFyys is 1 only on 9201 and 9202, and IsFyysEnd only on
            // 9202; project 9204's ProjGUID ties it to project 9201; among the projects only 9203
            // has a ProjStatus. Each statement ends with ";" at the end of a line so that Sql can
            // cut the batch into single statements.
            Sql(@"INSERT INTO ""TsBusinessUnit"" (""Iid"",""BUCode"",""BUName"",""BUFullName"",""BUType"",""CompanyID"",""HierarchyCode"",""OrderHierarchyCode"",""ParentID"",""ProjGUID"",""IsCompany"",""IsEndCompany"",""IsFyys"",""IsFyysEnd"") VALUES
 (9201,'C9201','分公司','分公司',0,9201,'1->9201','009201',1,NULL,1,1,1,0),(9202,'D9202','财务部','分公司财务部',1,9201,'1->9201->9202','0092010001',9201,NULL,0,0,1,1),
 (9203,'D9203','出纳组','财务部出纳组',1,9201,'1->9201->9202->9203','00920100010001',9202,NULL,0,0,0,0),(9204,'P9204','项目部','分公司项目部',2,9201,'1->9201->9204','0092010002',9201,9201,0,0,0,0),
 (9205,'D9205','后勤部','后勤部',1,1,'1->9205','009205',1,NULL,0,0,0,0) ON CONFLICT DO NOTHING;
INSERT INTO ""TsUser"" (""Iid"",""UserCode"",""UserName"",""DepartmentID"",""IsAdmin"",""IsSystem"",""IsDisabeld"") VALUES (9291,'u9201','王五',9203,0,0,0) ON CONFLICT DO NOTHING;
INSERT INTO ""TsStation"" (""Iid"",""StationName"",""StationType"",""ParentStationID"",""OrderHierarchyCode"") VALUES (9201,'会计',0,NULL,'9201'),(9202,'主管',0,NULL,'9202'),(9203,'助理',0,9201,'92011') ON CONFLICT DO NOTHING;
INSERT INTO ""TsStationUser"" (""Iid"",""UserID"",""StationID"",""Buid"",""IsDefault"") VALUES (9201,9291,9201,9203,0),(9202,9291,9202,9202,1),(9203,9291,9201,9204,0) ON CONFLICT DO NOTHING;
INSERT INTO ""TkProject"" (""Iid"",""Buid"",""ProjName"",""ProjCode"",""ParentCode"",""IfEnd"",""ProjStatus"") VALUES (9201,9201,'一期','C9201.01','C9201',0,NULL),
 (9202,9201,'一期A','C9201.01.01','C9201.01',1,NULL),(9203,9201,'一期B','C9201.01.02','C9201.01',1,'关闭'),(9204,9201,'二期','C9201.02','C9201',0,NULL),(9205,9201,'二期A','C9201.02.01','C9201.02',1,NULL),
 (9206,9201,'二期A1','C9201.02.01.01','C9201.02.01',1,NULL) ON CONFLICT DO NOTHING;");
        }

        /// <summary>One statement per call: ExecuteScalar runs only the first of a batch.</summary>
        static void Sql(string sql, params object[] args)
        {
            // Cutting on ";\n" leaves the last piece with its trailing ";", which PostgreSQL
            // accepts, and RemoveEmptyEntries drops an empty tail. A ";" in the middle of a line
            // stays inside its piece, and the same args are passed to every piece. Example: the
            // five-line seed in the constructor becomes five calls.
            foreach (var s in sql.Split(new[] { ";\n" }, System.StringSplitOptions.RemoveEmptyEntries)) PortalHost.Sql(s, args);
        }

        /// <summary>
        /// Returns the raw response body as text; the path is relative to the UCWrapper controller,
        /// so callers parse it themselves or compare it directly with strings such as "[]" or
        /// "null".
        /// </summary>
        string Get(string path) => host.GetText("UCWrapper/" + path);
        /// <summary>
        /// Reads "id" as a string from each element of one tree level; an element without "id"
        /// gives null.
        /// </summary>
        static IEnumerable<string> Ids(JToken tree) => tree.Select(o => (string)o["id"]);

        [Fact]
        public void GetLookupLst_lists_a_channel_by_text()
        {
            // The rows are inserted in the order b, a and c; c belongs to org 1. With orgid=9201
            // the reply must hold only a and b, sorted by Text.
            Sql(@"INSERT INTO ""TsLookup"" (""Channel"",""Value"",""Text"",""Orgid"") VALUES ('L9201','2','b',9201),('L9201','1','a',9201),('L9201','3','c',1)");
            Assert.Equal(new[] { "a", "b" }, JArray.Parse(Get("GetLookupLst?channel=L9201&orgid=9201")).Select(o => (string)o["Text"]));
            // With no channel the reply is a fixed list that includes the text "Contract"; an
            // unknown channel gives an empty JSON array.
            Assert.Contains("Contract", Get("GetLookupLst"));
            Assert.Equal("[]", Get("GetLookupLst?channel=L9299"));
        }

        [Fact]
        public void Business_annexes_save_add_read_and_remove()
        {
            Sql(@"INSERT INTO ""Annex"" (""Id"",""Name"",""FullName"") VALUES (9201,'a.doc','/f/a.doc'),(9202,'b.doc','/f/b.doc') ON CONFLICT DO NOTHING");
            string count = @"SELECT count(*) FROM ""TsBusinessAnnex"" WHERE ""BusinessId""=9201 AND ""Type""='T9201'";
            // SaveAnnexs returns the number of links it saved; AddAnnexs then adds annex 9201
            // again, so the business holds three links, with annex 9201 linked twice.
            Assert.Equal("2", Get("SaveAnnexs?id=9201&ids=9201,9202&ty=T9201"));
            Assert.Equal("1", Get("AddAnnexs?id=9201&ids=9201&ty=T9201"));
            Assert.Equal(3L, PortalHost.Sql(count));
            // The smallest Iid is the first link saved, which points to annex 9201, so the edit
            // view must carry a.doc and its FullName as Url.
            long iid = (long)PortalHost.Sql(@"SELECT min(""Iid"") FROM ""TsBusinessAnnex"" WHERE ""BusinessId""=9201 AND ""Type""='T9201'");
            var data = JObject.Parse(Get("GetBizAnnexForEdit?id=" + iid))["data"];
            Assert.Equal("T9201|9201|a.doc|/f/a.doc", data["Type"] + "|" + data["BusinessId"] + "|" + data["Name"] + "|" + data["Url"]);
            // With id=0 no row is read: the reply is a blank record (Iid 0) filled from bizid and
            // bizty.
            var empty = JObject.Parse(Get("GetBizAnnexForEdit?id=0&bizid=5&bizty=X"))["data"];
            Assert.Equal("0|5|X", empty["Iid"] + "|" + empty["BusinessId"] + "|" + empty["Type"]);

            // SaveAnnexs replaces the whole set for the business and type: one id leaves one link,
            // and an empty ids list returns "0" and leaves no rows.
            Assert.Equal("1", Get("SaveAnnexs?id=9201&ids=9202&ty=T9201"));
            Assert.Equal("0", Get("SaveAnnexs?id=9201&ids=&ty=T9201"));
            Assert.Equal(0L, PortalHost.Sql(count));

            // Form fields use the "frm." prefix; Iid 0 creates a new link, and the reply echoes
            // the saved record under "data".
            var saved = JObject.Parse(host.PostText("UCWrapper/SaveBizAnnex", new Dictionary<string, string> { { "frm.Iid", "0" }, { "frm.BusinessId", "9202" }, { "frm.Type", "T9202" }, { "frm.AnnexId", "9201" } }));
            Assert.Equal(9202L, (long)saved["data"]["BusinessId"]);
            // The JSON body gives the business, type and full annex list; the reply "2" is the
            // number of links written.
            Assert.Equal("2", host.PostJson("UCWrapper/SaveBizAnnexs", "{\"bizid\":9202,\"bizty\":\"T9202\",\"anxs\":[{\"BusinessId\":9202,\"Type\":\"T9202\",\"AnnexId\":9201},{\"BusinessId\":9202,\"Type\":\"T9202\",\"AnnexId\":9202}]}"));
            Assert.Equal("9201,9202", PortalHost.Sql(@"SELECT string_agg(""AnnexId""::text, ',' ORDER BY ""AnnexId"") FROM ""TsBusinessAnnex"" WHERE ""BusinessId""=9202 AND ""Type""='T9202'"));
            // RemoveBizAnnexs returns "0" here; the count below has no Type filter, so no link of
            // business 9202 may remain under any type.
            Assert.Equal("0", Get("RemoveBizAnnexs?bizid=9202&bizty=T9202"));
            Assert.Equal(0L, PortalHost.Sql(@"SELECT count(*) FROM ""TsBusinessAnnex"" WHERE ""BusinessId""=9202"));
        }

        [Fact]
        public void GetFullProjs_shows_non_admins_only_their_open_projects()
        {
            // u9201 is not an admin, so the project list is cut down to the user's projects.
            host.Login("u9201");
            var mine = JArray.Parse(Get("GetFullProjs?ouid=9201"));
            Assert.Equal(new[] { "9201" }, Ids(mine));
            Assert.Equal(new[] { "9202" }, Ids(mine[0]["children"]));
            // flg=0 also brings back the 9204 branch, down to 9206 on its third level under 9205.
            var open = JArray.Parse(Get("GetFullProjs?ouid=9201&flg=0"));
            Assert.Equal(new[] { "9201", "9204" }, Ids(open));
            Assert.Equal(new[] { "9206" }, Ids(open[1]["children"][0]["children"]));
            // Login with no argument switches to a user who also sees 9203, the project with a
            // ProjStatus, next to 9202.
            host.Login();
            var all = JArray.Parse(Get("GetFullProjs?ouid=9201"));
            Assert.Equal(new[] { "9202", "9203" }, Ids(all[0]["children"]));
            Assert.Equal(new[] { "9205" }, Ids(all[1]["children"]));
            Assert.Equal("[]", Get("GetFullProjs?ouid=9299"));
        }

        [Fact]
        public void Class_objects_merge_into_the_constructor_and_views_wrap_in_a_form()
        {
            Sql(@"INSERT INTO ""TaClass"" (""Iid"",""ClassName"",""Constructor"") VALUES (9201,'Cls9201','{""a"":1,""b"":2}') ON CONFLICT DO NOTHING;
INSERT INTO ""TaView"" (""Clsid"",""Content"",""IsDefault"",""ViewName"") VALUES (9201,'<i>d</i>',1,'main'),(9201,'<i>e</i>',0,'edit')");
            // The content {"b":5,"c":9} is stored as a new object, and its new id comes back in
            // "data".
            long id = (long)JObject.Parse(Get("SaveClsObject?classname=Cls9201&content=" + System.Uri.EscapeDataString("{\"b\":5,\"c\":9}")))["data"];
            // The object is merged into the class Constructor {"a":1,"b":2}: b takes the saved 5,
            // a keeps 1 and c is dropped because the constructor has no c, which gives
            // {"a":1,"b":5}.
            Assert.Equal("{\"a\":1,\"b\":5}", (string)JObject.Parse(Get("GetClsObject?classname=Cls9201&objid=" + id))["data"]);
            // Without objid the reply is the constructor unchanged.
            Assert.Equal("{\"a\":1,\"b\":2}", (string)JObject.Parse(Get("GetClsObject?classname=Cls9201"))["data"]);
            Assert.Equal("no class defination", (string)JObject.Parse(Get("SaveClsObject?classname=Nope9201"))["msg"]);
            // Without viewname the view with IsDefault=1 is returned; with formid the content is
            // wrapped in a form tag whose id is that value.
            Assert.Equal("<i>d</i>", (string)JObject.Parse(Get("GetClsView?classname=Cls9201"))["data"]);
            Assert.Equal("<form id=\"f\"><i>e</i></form>", (string)JObject.Parse(Get("GetClsView?classname=Cls9201&formid=f&viewname=edit"))["data"]);
        }

        [Fact]
        public void Process_type_trees_nest_branches_and_filter_invisible_leaves()
        {
            Sql(@"INSERT INTO ""TwrDefCls"" (""Iid"",""BUId"",""Fid"",""Name"",""OrderCode"",""IsEnabled"",""IsEnd"",""IsVisible"") VALUES
 (9201,9201,NULL,'行政','01',1,0,1),(9202,9201,9201,'请假','0101',1,1,1),(9203,9201,9201,'隐藏','0102',1,1,0) ON CONFLICT DO NOTHING");
            // The unfiltered tree holds the branch 9201 and both leaves, including 9203, whose
            // IsVisible is 0.
            var all = JArray.Parse(Get("GetFullProcessTypeList?id=0&ouid=9201"));
            Assert.Equal(new[] { "9201" }, Ids(all));
            Assert.Equal(new[] { "9202", "9203" }, Ids(all[0]["children"]));
            // isvisible=1 drops 9203; Get_WR_Def gives the same filtered children without that
            // parameter.
            Assert.Equal(new[] { "9202" }, Ids(JArray.Parse(Get("GetFullProcessTypeList?id=0&ouid=9201&isvisible=1"))[0]["children"]));
            Assert.Equal(new[] { "9202" }, Ids(JArray.Parse(Get("Get_WR_Def?id=0&ouid=9201"))[0]["children"]));
        }

        [Fact]
        public void Provider_lookups_answer_their_ref_values()
        {
            Sql(@"INSERT INTO ""TkProvider"" (""Iid"",""ProviderCode"",""ProviderName"",""IsJfProvider"") VALUES (9201,'U9201','个人',3),(9202,'X9202','分公司账户',0),(9203,'D9205','后勤账户',0) ON CONFLICT DO NOTHING;
INSERT INTO ""TkProviderBank"" (""ProviderID"",""BankName"",""BankAccounts"") VALUES (9201,'工行','6222'),(9202,'建行','6227');
INSERT INTO ""TsBizParamOption"" (""ParamName"",""ScopeID"",""ParamValue"") VALUES ('s_PayProvider',9201,'9202')");
            // The provider is matched by ProviderCode equal to the user code, and its bank row
            // fills BankName and BankAccounts.
            var user = JObject.Parse(Get("GetProviderInfoFromUser?uc=U9201"));
            Assert.Equal("9201|个人|工行|6222", user["ReceiveProviderID"] + "|" + user["ReceiveProviderName"] + "|" + user["BankName"] + "|" + user["BankAccounts"]);
            // An unknown user code gives ReceiveProviderID 0 instead of an error.
            Assert.Equal(0L, (long)JObject.Parse(Get("GetProviderInfoFromUser?uc=U9299"))["ReceiveProviderID"]);
            // Unit 9203 belongs to company 9201, and the s_PayProvider option scoped to 9201 names
            // provider 9202, whose bank is returned with it.
            var company = JObject.Parse(Get("GetProviderInfoFromOU?ouid=9203"));
            Assert.Equal("9202|分公司账户|建行|6227", company["OUProviderID"] + "|" + company["OUProviderName"] + "|" + company["BankName"] + "|" + company["BankAccounts"]);
            // Unit 9205 has CompanyID 1 and no option row; provider 9203 carries the ProviderCode
            // D9205, equal to that unit's BUCode, and has no bank row, so BankName comes back
            // empty.
            var byCode = JObject.Parse(Get("GetProviderInfoFromOU?ouid=9205"));
            Assert.Equal("9203|后勤账户|", byCode["OUProviderID"] + "|" + byCode["OUProviderName"] + "|" + byCode["BankName"]);
            // An unknown unit gives 0 even though an OUProviderID is passed in.
            Assert.Equal(0L, (long)JObject.Parse(Get("GetProviderInfoFromOU?ouid=9299&OUProviderID=7"))["OUProviderID"]);
        }

        [Fact]
        public void User_and_unit_context_resolves_posts_company_and_budget_unit()
        {
            // For unit 9201 the reply holds budget department 9202 and station 9202, the
            // assignment with IsDefault=1, rather than the user's own department 9203.
            var info = JObject.Parse(Get("GetUserInfoFromOU?userid=9291&ouid=9201"));
            Assert.Equal("王五|9202|分公司财务部|9202|主管", info["username"] + "|" + info["deptid"] + "|" + info["deptname"] + "|" + info["stationid"] + "|" + info["stationname"]);
            // The user holds no station in 9205; the username passed in comes back as the
            // username.
            Assert.Equal("x", (string)JObject.Parse(Get("GetUserInfoFromOU?userid=9291&ouid=9205&username=x"))["username"]);
            // GetOU walks from department 9203 up to its company and returns that company's
            // record; an unknown department gives the JSON literal null.
            Assert.Equal("C9201", (string)JObject.Parse(Get("GetOU?DeptID=9203"))["BUCode"]);
            Assert.Equal("null", Get("GetOU?DeptID=9299"));
            // 9203 is not a budget unit, and its parent 9202 has IsFyys=1 and IsFyysEnd=1, so 9202
            // is returned.
            Assert.Equal(9202L, (long)JObject.Parse(Get("GetBudgetDept?id=9203"))["Iid"]);
            var posts = JArray.Parse(Get("GetStationAndBUByUserId?userId=9291&OuId=9201"));
            // There is one entry per assignment, with the text "unit short name/station name".
            Assert.Equal(new[] { "财务部/主管", "出纳组/会计", "项目部/会计" }, posts.Select(o => (string)o["text"]));
            // DeptId narrows the list to assignments in that unit (station 9201 in 9203); type=1
            // leaves only station 9202, the one assignment with IsDefault=1.
            Assert.Equal(new[] { "9201" }, Ids(JArray.Parse(Get("GetStationAndBUByUserId?userId=9291&OuId=9201&DeptId=9203"))));
            Assert.Equal(new[] { "9202" }, Ids(JArray.Parse(Get("GetStationAndBUByUserId?userId=9291&OuId=9201&type=1"))));
        }

        [Fact]
        public void Department_trees_nest_units_budget_units_and_posts()
        {
            // Company 9201's children are 9202 and 9204, with 9203 nested under 9202; 9205 hangs
            // under the root and does not appear here.
            var depts = JArray.Parse(Get("GetFullDepts?id=9201"));
            Assert.Equal(new[] { "9202", "9204" }, Ids(depts[0]["children"]));
            Assert.Equal(new[] { "9203" }, Ids(depts[0]["children"][0]["children"]));
            // isFyys=1 keeps only 9202 under the company, because 9204 has IsFyys 0.
            Assert.Equal(new[] { "9202" }, Ids(JArray.Parse(Get("GetFullDepts?id=9201&isFyys=1"))[0]["children"]));
            var ys = JArray.Parse(Get("GetFullYsDepts?id=9201"));
            Assert.Equal(new[] { "9202" }, Ids(ys[0]["children"]));
            // Units carry the id prefix D and posts the prefix S; posts come before subunits in a
            // unit's children.
            var posts = JArray.Parse(Get("GetfullDeptStationList?id=9202"));
            Assert.Equal("D9202", (string)posts[0]["id"]);
            Assert.Equal(new[] { "S92029202", "D9203" }, Ids(posts[0]["children"]));
            Assert.Equal(new[] { "S92039201" }, Ids(posts[0]["children"][1]["children"]));
            // An unknown unit makes the endpoint fail with HTTP 500 instead of returning an empty
            // list.
            Assert.Equal(500, (int)host.Get("UCWrapper/GetFullDepts?id=9299").StatusCode);
        }

        [Fact]
        public void User_pickers_hang_users_under_their_units()
        {
            // Users hang under the units where they hold a station: user 9291 appears under 9202
            // (station 9202) and again under 9203 (station 9201).
            var byPost = JArray.Parse(Get("GetfullUsrList?id=9201"));
            Assert.Equal(new[] { "9202", "9204" }, Ids(byPost));
            Assert.Equal(new[] { "9203", "9291" }, Ids(byPost[0]["children"]));
            Assert.Equal(new[] { "9291" }, Ids(byPost[0]["children"][0]["children"]));
            // GetUsers lists the users of the unit before its subunits.
            Assert.Equal(new[] { "9291", "9203" }, Ids(JArray.Parse(Get("GetUsers?id=9202"))));
            var byDept = JArray.Parse(Get("GetFullUsrs?id=9201"));
            // The four-level path is company 9201 > 9202 > 9203 > the user, whose DepartmentID is
            // 9203; user nodes carry NoteType "U".
            Assert.Equal("U", (string)byDept[0]["children"][0]["children"][0]["children"][0]["NoteType"]);
            var bak = JArray.Parse(Get("GetfullUsrList_bak?id=9201"));
            // The _bak variant also puts user 9291 ahead of unit 9203 under 9202.
            Assert.Equal(new[] { "9291", "9203" }, Ids(bak[0]["children"][0]["children"]));
        }

        [Fact]
        public void Station_trees_nest_by_parent_station()
        {
            foreach (var list in new[] { "GetfullStationList", "GetfullStationList2" })
            {
                // Single fails if station 9201 is missing from the top level or appears there more
                // than once; 9203 must be nested under it through ParentStationID.
                var root = JArray.Parse(Get(list)).Single(o => (string)o["id"] == "9201");
                Assert.Equal(new[] { "9203" }, Ids(root["children"]));
            }
        }

        [Fact]
        public void Supplier_contract_cost_and_directory_trees()
        {
            Sql(@"INSERT INTO ""TkProviderType"" (""Buid"",""ParentCode"",""ProviderTypeCode"",""ProviderTypeName"") VALUES (9201,NULL,'T1','材料'),(9201,'T1','T1.1','钢材');
INSERT INTO ""TkHTType"" (""Iid"",""Buid"",""HtTypeCode"",""HtTypeShortName"",""IfEnd"",""ParentCode"") VALUES (9201,9201,'H1','合同',0,NULL),(9202,9201,'H1.1','采购',1,'H1') ON CONFLICT DO NOTHING;
INSERT INTO ""TkDeptCost"" (""Iid"",""Buguid"",""CostCode"",""CostShortName"",""CostName"",""IfEndCost"",""ParentCode"") VALUES (9201,9201,'A','开发','开发成本',0,NULL),(9202,9201,'A.1','土地','土地成本',1,'A'),(9203,9201,'C','费用','期间费用',1,NULL) ON CONFLICT DO NOTHING;
INSERT INTO ""TaSystemItemsB"" (""Iid"",""Attribute21"") VALUES (9201,9201) ON CONFLICT DO NOTHING;
INSERT INTO ""TaComponentsB"" (""Iid"",""ComponentItemId"") VALUES (9201,9201) ON CONFLICT DO NOTHING;
INSERT INTO ""TaCPUForm"" (""Iid"") VALUES (9201) ON CONFLICT DO NOTHING;
INSERT INTO ""TaCPUDetail"" (""CPUFormID"",""CostCode"") VALUES (9201,'A.1');
INSERT INTO ""ToDirectory"" (""Iid"",""Name"",""Pid"") VALUES (9201,'文档',NULL),(9202,'制度',9201),(9203,'人事',9202) ON CONFLICT DO NOTHING");
            // Provider types nest by ParentCode, and T1.1 comes back with state "open".
            var sup = JArray.Parse(Get("GetfullProviderTypeList?ouid=9201"));
            Assert.Equal("T1.1|open", sup[0]["children"][0]["id"] + "|" + sup[0]["children"][0]["state"]);
            // GetfullSupTypList wraps the same tree under an extra root with id "All".
            var all = JArray.Parse(Get("GetfullSupTypList?ouid=9201"));
            Assert.Equal("All|全部类别|T1", all[0]["id"] + "|" + all[0]["text"] + "|" + all[0]["children"][0]["id"]);

            // Contract types use the field "code" and the state "opened"; an unknown company gives
            // "[]".
            var ht = JArray.Parse(Get("GetFullHTTypes?comid=9201"));
            Assert.Equal("H1|H1.1|opened", ht[0]["code"] + "|" + ht[0]["children"][0]["code"] + "|" + ht[0]["children"][0]["state"]);
            Assert.Equal("[]", Get("GetFullHTTypes?comid=9299"));

            // Cost roots are A and C, the rows without a ParentCode; A.1 nests under A.
            var cst = JArray.Parse(Get("GetFullCstItms?comid=9201"));
            Assert.Equal(new[] { "A", "C" }, cst.Select(o => (string)o["code"]));
            Assert.Equal("A.1", (string)cst[0]["children"][0]["code"]);
            var bq = JArray.Parse(Get("getBqCstItms?comid=9201"));
            Assert.Equal("A|A.1", bq[0]["code"] + "|" + bq[0]["children"][0]["code"]);
            // With bqTaskId the reply is a flat list; the only cost code in TaCPUDetail is A.1,
            // and the rows inserted above for 9201 connect the task to that form.
            Assert.Equal(new[] { "A.1" }, JArray.Parse(Get("getBqCstItms?comid=9201&bqTaskId=9201")).Select(o => (string)o["code"]));

            // Directories nest by Pid: 9203 sits two levels under 9201.
            var dir = JArray.Parse(Get("GetFullDir?id=9201"));
            Assert.Equal("9203", (string)dir[0]["children"][0]["children"][0]["id"]);
        }

        [Fact]
        public void GetCurrencyInfo_reads_the_system_or_given_currency()
        {
            Sql(@"INSERT INTO ""TkCurrency"" (""Iid"",""CurrencyCode"",""CurrencyName"",""IfSys"",""Rate"") VALUES (9201,'USD','美元',0,7.1) ON CONFLICT DO NOTHING");
            // id=0 answers the system currency with rate 1; for a given currency, "return" carries
            // its Iid, and an unknown id gives "return" 0.
            var sys = JObject.Parse(Get("GetCurrencyInfo?id=0"));
            Assert.Equal("CNY|人民币|1", sys["code"] + "|" + sys["name"] + "|" + (decimal)sys["rate"]);
            var usd = JObject.Parse(Get("GetCurrencyInfo?id=9201"));
            Assert.Equal("9201|USD|7.1", usd["return"] + "|" + usd["code"] + "|" + (decimal)usd["rate"]);
            Assert.Equal(0L, (long)JObject.Parse(Get("GetCurrencyInfo?id=9299"))["return"]);
        }

        [Fact]
        public void EncodeLikeStr_brackets_the_wildcards()
        {
            // The query string decodes to a_b%[ and each LIKE wildcard is bracketed: "_" becomes
            // "[_]", "%" becomes "[%]" and "[" becomes "[[]".
            Assert.Equal("a[_]b[%][[]", Get("EncodeLikeStr?str=a_b%25%5B"));
        }
    }
}
