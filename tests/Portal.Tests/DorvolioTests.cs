/*
 * Tests the DORVOLIO endpoints (equipment, plans, plan lines and manufacturing orders) over HTTP.
 * Each test writes its rows straight into the database with PortalHost.Sql, calls the portal
 * through host.GetText, PostText or Get, and checks the JSON it gets back. Obj and Arr parse a
 * response body as an object or an array. All tests share one host and database through the
 * "portal" collection, so each uses its own 92xxxxx ids and filters on them. Tests that need
 * plan-line steps first run SeedRouting and then copyRoutingAndFixAsset, because later queries
 * read the copied steps, not the routing itself.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Portal.Tests
{
    /// <summary>PortalBiz.DORVOLIO: equipment, production plans, manufacturing orders (ids 92xxxxx).</summary>
    [Collection("portal")]
    public class DorvolioTests
    {
        /// <summary>
        /// xUnit passes in the PortalHost fixture of the "portal" collection, and the same instance
        /// serves every test class in that collection.
        /// </summary>
        readonly PortalHost host;
        public DorvolioTests(PortalHost host) { this.host = host; }

        /// <summary>
        /// Parsing fails with an exception if the body is not the expected JSON shape, so a wrong
        /// response shape fails the test right here.
        /// </summary>
        JObject Obj(string path) => JObject.Parse(host.GetText(path));
        JArray Arr(string path) => JArray.Parse(host.GetText(path));

        [Fact]
        public void Equipment_tree_list_and_detail()
        {
            // Seeds a root with a null ParentID, plus a 'device' and an 'elec_meter' under it.
            // ParentID is given as text, and the tree answers repeat it as text.
            PortalHost.Sql(@"INSERT INTO ""TaFixAsset"" (""Iid"", ""Name"", ""Code"", ""ParentID"", ""Category"", ""UserID"", ""DeptID"") VALUES
 (9200001, '一厂', 'F9200001', NULL, 'factory', 1, 1), (9200002, '焊机9200002', 'D9200002', '9200001', 'device', 1, 1), (9200003, '电表', 'M9200003', '9200001', 'elec_meter', 1, 1)");
            // pid=0 asks for the roots, and the seeded root must come back with a null _parentId.
            Assert.Contains(Arr("FixAssetBiz/findFixAssetSubTree?pid=0"), o => (long)o["id"] == 9200001 && o["_parentId"] == null);
            var children = Arr("FixAssetBiz/findFixAssetSubTree?pid=9200001");
            // Both children come back. Sorting by descending name length only fixes an order to
            // compare: '焊机9200002' has 9 characters and '电表' has 2.
            Assert.Equal(new[] { "焊机9200002", "电表" }, children.Select(o => (string)o["Name"]).OrderByDescending(n => n.Length));
            Assert.Equal("9200001", (string)children[0]["_parentId"]);

            // The full tree is under "rows". The icon follows Category: factory gives icon-company
            // and device gives icon-machine, while the elec_meter row is left out.
            var tree = Obj("FixAssetBiz/findFixAssetTree")["rows"];
            Assert.Equal("icon-company", (string)tree.Single(o => (long)o["Iid"] == 9200001)["iconCls"]);
            Assert.Equal("icon-machine", (string)tree.Single(o => (long)o["Iid"] == 9200002)["iconCls"]);
            Assert.DoesNotContain(tree, o => (long)o["Iid"] == 9200003);

            // The value D92000 is only the start of a code, yet one row matches. UserName is
            // resolved from UserID 1.
            var list = Obj("FixAssetBiz/findFixAssetList?key=Code&value=D92000&page=1&rows=20");
            Assert.Equal(1, (int)list["total"]);
            Assert.Equal("管理员", (string)list["rows"][0]["UserName"]);
            // Even an exact code match gives total 0 for the root, so the list does not return
            // that row.
            Assert.Equal(0, (int)Obj("FixAssetBiz/findFixAssetList?key=Code&value=F9200001")["total"]);
            // The detail adds a BUName for the asset, resolved from data this test does not seed.
            Assert.Equal("总公司", (string)Obj("FixAssetBiz/findFixAssetDetail?fixAssetId=9200002")["BUName"]);
        }

        [Fact]
        public void Equipment_and_resource_links()
        {
            // Asset 9200011 is linked to resource r9200011 only, while operation 9200011 uses both
            // r9200011 and r9200012.
            PortalHost.Sql(@"INSERT INTO ""TaFixAsset"" (""Iid"", ""Name"", ""Category"") VALUES (9200011, '冲床9200011', 'device');
INSERT INTO ""TaResources"" (""Iid"", ""ResourceCode"", ""ResourceType"", ""Description"") VALUES ('r9200011', 'RC1', '1', '冲压'), ('r9200012', 'RC2', '1', '折弯');
INSERT INTO ""TaFixAssetResources"" (""FaId"", ""ResourceId"") VALUES (9200011, 'r9200011');
INSERT INTO ""TaOperationResources"" (""OperationSequenceId"", ""ResourceId"") VALUES (9200011, 'r9200011'), (9200011, 'r9200012')");
            // Lists the resources linked to the asset: just RC1.
            var linked = Obj("FixAssetBiz/findFixResource?fixAssetId=9200011");
            Assert.Equal(1, (int)linked["total"]);
            Assert.Equal("RC1", (string)linked["rows"][0]["ResourceCode"]);
            // Lists the resources not yet linked to the asset, so r9200012 is there and r9200011
            // is not.
            var free = Obj("FixAssetBiz/findResourceList?fixAssetId=9200011")["rows"].Select(o => (string)o["Iid"]).ToList();
            Assert.Contains("r9200012", free);
            Assert.DoesNotContain("r9200011", free);
            // Rows and their count only where an asset is linked.
            var op = Obj("FixAssetBiz/findOperationFixAsset?operationId=9200011");
            // The operation has two resources, but only r9200011 is linked to an asset, so the
            // total is 1 and its FixAssetIid is 9200011.
            Assert.Equal(1, (int)op["total"]);
            Assert.Equal(9200011, (long)op["rows"].Single()["FixAssetIid"]);
        }

        /// <summary>Item 9200021's routing: steps 下料 (with equipment 焊机) and 焊接; plan line 9200021 with one order at the start.</summary>
        static void SeedRouting(int id) => PortalHost.Sql(@"
INSERT INTO ""TaOperationalRoutings"" (""Iid"", ""AssemblyItemId"") VALUES (@p0, @p0);
INSERT INTO ""TaOperationSequences"" (""Iid"", ""RoutingSequenceId"", ""OperationSeqNum"", ""OperationDescription"") VALUES (@p0, @p0, 10, '下料'), (@p0 + 1, @p0, 20, '焊接');
INSERT INTO ""TaFixAsset"" (""Iid"", ""Name"", ""Category"") VALUES (@p0, '焊机' || @p0, 'device');
INSERT INTO ""TaResources"" (""Iid"", ""ResourceType"") VALUES ('r' || @p0, '2');
INSERT INTO ""TaFixAssetResources"" (""FaId"", ""ResourceId"") VALUES (@p0, 'r' || @p0);
INSERT INTO ""TaOperationResources"" (""OperationSequenceId"", ""ResourceId"") VALUES (@p0, 'r' || @p0);
INSERT INTO ""TamePlan"" (""Iid"", ""Name"", ""StartDate"") VALUES (@p0, '计划' || @p0, '2026-04-01');
INSERT INTO ""TamePlanDetail"" (""Iid"", ""PlanId"", ""LineNumber"", ""ProductionTime"") VALUES (@p0, @p0, 'L1', '2026-04-02');
INSERT INTO ""TameManufacture"" (""Iid"", ""PlanDetailId"", ""StepId"", ""ToStepId"", ""ManuType"", ""CreateBy"", ""TGroup"", ""CommitDate"") VALUES (@p0, @p0, -1, -1, '生产', 1, 1, now())", id);

        [Fact]
        public void Equipment_of_a_manufacturing_job()
        {
            // Seeds step 9200021 (OperationSeqNum 10, which has equipment), step 9200022 (20,
            // none) and one order whose StepId is -1.
            SeedRouting(9200021);
            Assert.Equal("", host.GetText("FixAssetBiz/copyRoutingAndFixAsset?itemId=9200021&planDetailid=9200021"));
            // Only the step whose resource is linked to an asset shows up in the statistics.
            var stats = Arr("FixAssetBiz/statisticsFixAsset?planDetailId=9200021").Single();
            Assert.Equal("下料", (string)stats["OperationDescription"]);
            // The copied step gets its own Iid. It is found by plan line and by its source step in
            // OperSeqId, and Sql returns that single value.
            long step = (long)PortalHost.Sql(@"SELECT ""Iid"" FROM ""TameOperationSequence"" WHERE ""PlanDetailId"" = 9200021 AND ""OperSeqId"" = 9200021");
            // With manuId=0 this lists candidate equipment for the copied step, filtered by the
            // group name.
            var candidates = Arr("FixAssetBiz/findManuFixAsset?manuId=0&operationId=" + step + "&planDetailId=9200021&groupName=焊机");
            Assert.Equal(9200021, (int)candidates.Single()["TaFixAssetId"]);

            // The copy runs twice on purpose: the single row expected below shows that the second
            // run adds no duplicate.
            host.GetText("FixAssetBiz/copyFixAssertToManu?manuId=9200021&operationId=9200021&planDetailId=9200021");
            host.GetText("FixAssetBiz/copyFixAssertToManu?manuId=9200021&operationId=9200021&planDetailId=9200021");
            // manuId alone, with zero ids and an empty group, lists the equipment already assigned
            // to the order.
            var assigned = Arr("FixAssetBiz/findManuFixAsset?manuId=9200021&operationId=0&planDetailId=0&groupName=");
            Assert.Equal("焊机9200021", (string)assigned.Single()["Name"]);
            // After the assignment, the statistics row of the step reports ManuCount 1.
            Assert.Equal(1, (int)Arr("FixAssetBiz/statisticsFixAsset?planDetailId=9200021").Single()["ManuCount"]);
            Assert.Equal(9200021, (long)Obj("FixAssetBiz/findManufacture?manuId=9200021")["PlanDetailId"]);
        }

        [Fact]
        public void Week_plans_paging_detail_and_completion()
        {
            PortalHost.Sql(@"INSERT INTO ""TamePlan"" (""Iid"", ""Name"", ""StartDate"") VALUES (9200031, '周9200031a', '2026-05-01'), (9200032, '周9200031b', '2026-05-08'), (9200033, '周9200031c', '2026-05-15');
INSERT INTO ""TamePlanDetail"" (""Iid"", ""PlanId"", ""LineNumber"", ""ProductionTime"") VALUES (9200031, 9200032, 'L9', '2026-05-09'), (9200032, 9200032, 'L9', '2026-05-10'), (9200033, 9200032, 'L8', '2026-05-09');
INSERT INTO ""TameManufacture"" (""PlanDetailId"", ""StepId"") VALUES (9200031, -2), (9200031, 5)");
            // Page 2 of one row each, newest first: the middle plan (Skip sets the offset, so twice is once).
            var page = Obj("PlanBiz/findPlans?name=周9200031&start=2026-05-01&end=2026-05-31&page=2&rows=1");
            // The total counts all three plans that match the name and date range, not only the
            // page.
            Assert.Equal(3, (int)page["total"]);
            Assert.Equal(9200032, (int)page["rows"].Single()["Iid"]);

            Assert.Equal("周9200031b", (string)Obj("PlanBiz/findPlanById?planId=9200032")["Name"]);
            // The week plan carries its header fields plus all three lines in Details.
            var week = Obj("PlanBiz/findWeekPlan?planId=9200032");
            Assert.Equal("周9200031b", (string)week["Name"]);
            Assert.Equal(3, week["Details"].Count());
            // An unknown plan gives an empty body, not an error.
            Assert.Equal("", host.GetText("PlanBiz/findWeekPlan?planId=9200039"));
            // 9200032 is the only line dated 2026-05-10, and it must come last.
            Assert.Equal(9200032, (long)Arr("PlanBiz/findWeekPlanDetail?planId=9200032").Last()["Iid"]);

            var done = Arr("PlanBiz/findWeekPlanCompleteDetail?planId=9200032").Single(o => (long)o["PlanDetailId"] == 9200031);
            Assert.Equal(50m, (decimal)done["CompleteRate"]);
            // Lines are grouped by LineNumber: L9 holds 9200031 and 9200032, so DetailCount is 2.
            Assert.Equal(2, (int)Arr("PlanBiz/findJxWeekPlan?planId=9200032").Single(o => (string)o["LineNumber"] == "L9")["DetailCount"]);
            // The range covers all of May 9, and line L9 leaves only 9200031: 9200032 falls on the
            // 10th and 9200033 is on L8.
            var lines = Obj("PlanBiz/findPlanDetail?start=2026-05-09&end=2026-05-09T23:59:59&line=L9");
            Assert.Equal(1, (int)lines["total"]);
        }

        [Fact]
        public void Mes_plans_paging_lines_and_sources()
        {
            // Three MES plans are created June 1 to 3 in group 1. The three plan lines belong to
            // plan 1, and each is tied to MES plan 9200042 through TamePlanRelation.Target.
            PortalHost.Sql(@"INSERT INTO ""TameMesPlan"" (""Iid"", ""Name"", ""CreateDate"", ""TGroup"") VALUES (9200041, 'M9200041a', '2026-06-01', 1), (9200042, 'M9200041b', '2026-06-02', 1), (9200043, 'M9200041c', '2026-06-03', 1);
INSERT INTO ""TamePlanDetail"" (""Iid"", ""PlanId"", ""LineNumber"", ""ProductionTime"") VALUES (9200041, 1, 'LA', '2026-06-05'), (9200042, 1, 'LA', '2026-06-06'), (9200043, 1, 'LB', '2026-06-06');
INSERT INTO ""TamePlanRelation"" (""SourceId"", ""Target"") VALUES (9200041, 9200042), (9200042, 9200042), (9200043, 9200042)");
            // Start and end are both 2026-01-01, before the June create dates, and the total is
            // still 3, so these dates do not exclude the seeded plans. With one row per page, page
            // 2 is the middle plan in either sort order.
            var page = Obj("PlanBiz/findMesPlanList?name=M9200041&start=2026-01-01&end=2026-01-01&page=2&rows=1");
            Assert.Equal(3, (int)page["total"]);
            Assert.Equal("M9200041b", (string)page["rows"].Single()["Name"]);
            Assert.Equal("总公司", (string)page["rows"][0]["TGroupName"]);
            // Iid is read as text and put into later query strings. It is 9200042, the target of
            // all three relations.
            string mes = (string)page["rows"][0]["Iid"];

            var lines = Obj("PlanBiz/findMesPlanDetail?mesPlanId=" + mes + "&key=LineNumber&condition=LA&productionDate=&page=2&rows=1");
            Assert.Equal(2, (int)lines["total"]);
            Assert.Equal(9200042, (long)lines["rows"].Single()["Iid"]);
            // An empty key and condition leave only the date filter: 9200042 and 9200043 are on
            // June 6.
            Assert.Equal(2, (int)Obj("PlanBiz/findMesPlanDetail?mesPlanId=" + mes + "&key=&condition=&productionDate=2026-06-06")["total"]);
            // Each of the three relations pointing at the MES plan counts as one source.
            Assert.Equal(3, (int)Obj("PlanBiz/findMesPlanSource?mesPlanId=" + mes)["total"]);
        }

        [Fact]
        public void Production_report_of_a_plan_line_and_a_missing_one()
        {
            SeedRouting(9200051);
            host.GetText("FixAssetBiz/copyRoutingAndFixAsset?itemId=9200051&planDetailid=9200051");
            // The report joins the plan name, the two copied steps and the one seeded order.
            var report = Obj("PlanBiz/findPlanProduce?planDetailId=9200051");
            Assert.Equal("计划9200051", (string)report["PlanName"]);
            Assert.Equal(2, (int)report["StepCount"]);
            Assert.Equal(1, (int)report["ManuCount"]);
            // host.Get is used so the status code can be read. A missing plan line gives HTTP 500.
            Assert.Equal(HttpStatusCode.InternalServerError, host.Get("PlanBiz/findPlanProduce?planDetailId=9200059").StatusCode);
        }

        [Fact]
        public void Process_cards_and_item_classes()
        {
            // Card 9200061 has a model. Item 9200061 is built from component 9200062 through bill
            // 9200061, and class 9200061 sits under 9200060.
            PortalHost.Sql(@"INSERT INTO ""TameProcessCard"" (""Iid"") VALUES (9200061);
INSERT INTO ""TameAirConditioningType"" (""CardId"", ""Model"") VALUES (9200061, 'KFR-9200061');
INSERT INTO ""TaSystemItemsB"" (""Iid"", ""Description"", ""Attribute1"", ""ItemCatalogGroupId"") VALUES (9200061, '挂机', 'A', 9200061), (9200062, '铜管', 'B', 9200062);
INSERT INTO ""TaStructuresB"" (""AssemblyItemId"", ""BillSequenceId"") VALUES (9200061, 9200061);
INSERT INTO ""TaComponentsB"" (""BillSequenceId"", ""ComponentItemId"", ""Attribute1"") VALUES (9200061, 9200062, '2');
INSERT INTO ""TaClass"" (""Iid"", ""Pid"", ""Description"", ""ClassName"") VALUES (9200061, 9200060, '空调', 'AC')");
            Assert.Equal(9200061, (long)Obj("PlanBiz/findProcessCard?model=KFR-9200061")["Iid"]);
            // An unknown model gives an empty body.
            Assert.Equal("", host.GetText("PlanBiz/findProcessCard?model=none"));
            // The items of catalog group 9200061 are listed, with the item Description returned as
            // Model.
            Assert.Equal("挂机", (string)Arr("PlanBiz/findAirConditionProcessCard?itemCatalogGroupId=9200061").Single()["Model"]);
            // The carId parameter takes the card id. The detail lists the component of that card's
            // bill, item 9200062.
            Assert.Equal("铜管", (string)Arr("PlanBiz/findAirConditionProcessCardDetail?carId=9200061").Single()["Description"]);
            // Child class nodes of pid 9200060 carry the Description as text and come back with
            // state "closed".
            var node = Arr("PlanBiz/findClassItemTree?pid=9200060").Single();
            Assert.Equal("空调", (string)node["text"]);
            Assert.Equal("closed", (string)node["state"]);
            // pid -1 returns a single synthetic root node.
            Assert.Equal("全部分类", (string)Arr("PlanBiz/findClassItemTree?pid=-1").Single()["text"]);
        }

        [Fact]
        public void Manufacturing_records_save_list_and_move_to_first_step()
        {
            SeedRouting(9200071);
            host.GetText("FixAssetBiz/copyRoutingAndFixAsset?itemId=9200071&planDetailid=9200071");
            // Posts a second record for the plan line, with ManuType '资源' and StepId -2. The form
            // keys use the "entity." prefix.
            host.PostText("PlanBiz/saveManufacture", new Dictionary<string, string> { { "entity.PlanDetailId", "9200071" }, { "entity.ManuType", "资源" },
                { "entity.StepId", "-2" }, { "entity.ToStepId", "-2" }, { "entity.CreateBy", "1" }, { "entity.TGroup", "1" }, { "entity.CommitDate", "2026-04-03" } });
            // The order list still holds only the seeded '生产' order. The posted record shows in
            // the resource list instead, with its creator's name.
            Assert.Equal("生产", (string)Obj("PlanBiz/findManufactureList?planDetailId=9200071")["rows"].Single()["ManuType"]);
            var res = Obj("PlanBiz/findManufactureResourceList?planDetailId=9200071")["rows"].Single();
            Assert.Equal("管理员", (string)res["UserName"]);

            // planId here takes the plan line id, which is also 9200071. The order then moves onto
            // the first copied step.
            host.GetText("PlanBiz/MoveToFirstStep?planId=9200071");
            var moved = Obj("PlanBiz/findManufactureList?planDetailId=9200071")["rows"].Single();
            // The current step is the one numbered 10, and the next is the one numbered 20.
            Assert.Equal("下料", (string)moved["CurrentStep"]);
            Assert.Equal("焊接", (string)moved["NextStep"]);
            Assert.Equal("总公司", (string)moved["BUFullName"]);
        }

        [Fact]
        public void Work_group_times_of_a_group_and_of_none()
        {
            // Group 1's working time comes from data this test does not seed.
            var day = Obj("UserBiz/findGroupDateTime?groupId=1");
            // JValue implements IFormattable, so the format strings apply to the date and time
            // values inside the interpolated string.
            Assert.Equal("1 2026-01-05 08:00-17:00", $"{day["GroupId"]} {day["WorkDate"]:yyyy-MM-dd} {day["StartTime"]:HH:mm}-{day["EndTime"]:HH:mm}");
            // An unknown group gives an empty JSON object, not an empty body.
            Assert.Equal("{}", host.GetText("UserBiz/findGroupDateTime?groupId=9200089"));
        }
    }
}
