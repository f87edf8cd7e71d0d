/*
 * Drives the MasterBiz endpoints over HTTP against rows each test first writes with raw SQL. Most
 * answers are an envelope whose data member is often a JSON string that is parsed a second time,
 * and whose msg carries errors such as no found. The Classes helper seeds an object class, a list
 * class whose RefType names it, and a default view, and the class, object and view tests all build
 * on it. Fixed Iids keep each test's rows apart from the rest of the portal collection.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Portal.Tests
{
    /// <summary>Master data (MD-1 to MD-6), Iids 913000-913099.</summary>
    [Collection("portal")]
    public class MasterBizTests
    {
        readonly PortalHost host;
        public MasterBizTests(PortalHost host) { this.host = host; }

        JObject Get(string path) => JObject.Parse(host.GetText(path));

        /// <summary>An object class 913001 with a default view, and a list class 913002 of it.</summary>
        static string Classes(long iid)
        {
            // A fresh GUID name keeps ClassName distinct across runs while the Iid passed in stays
            // fixed, so lookups by clsid and by name reach the same row.
            string name = "md-" + Guid.NewGuid().ToString("N");
            PortalHost.Sql("INSERT INTO \"TaClass\" (\"Iid\", \"ClassName\", \"Constructor\") VALUES (@p0, @p1, '{\"a\":1,\"b\":\"x\"}')", iid, name);
            // The list class takes the object class's Iid plus one, an empty array as constructor,
            // and RefType set to the element class's name; the tests rely on both the +1 and that
            // link.
            PortalHost.Sql("INSERT INTO \"TaClass\" (\"Iid\", \"ClassName\", \"Constructor\", \"RefType\") VALUES (@p0, @p1, '[]', @p2)", iid + 1, name + "-list", name);
            PortalHost.Sql("INSERT INTO \"TaView\" (\"Clsid\", \"Content\", \"IsDefault\", \"ViewName\") VALUES (@p0, '<i data-api=\"%ClsAPI%\"></i>', 1, 'v')", iid);
            return name;
        }

        [Fact]
        public void GetClsClass_by_name_and_id()
        {
            string name = Classes(913001);
            Assert.Equal(913001, (long)Get("MasterBiz/GetClsClass?classname=" + name)["data"]["Iid"]);
            Assert.Equal(name, (string)Get("MasterBiz/GetClsClass?clsid=913001")["data"]["ClassName"]);
            Assert.Equal("no found", (string)Get("MasterBiz/GetClsClass?clsid=913099")["msg"]);
            Assert.Equal("no found", (string)Get("MasterBiz/GetClsClass?classname=nosuch")["msg"]);
        }

        [Fact]
        public void SaveClsObject_merges_into_the_constructor_and_GetClsObject_reads_it()
        {
            string name = Classes(913011);
            // The content merges into the constructor {a:1,b:x}: a becomes 5, b keeps x, and z is
            // dropped because the constructor has no z. The data returned is the new object's id.
            long id = (long)Get("MasterBiz/SaveClsObject?classname=" + name + "&content=" + Uri.EscapeDataString("{\"a\":5,\"z\":9}"))["data"];
            Assert.Equal("{\"a\":5,\"b\":\"x\"}", (string)Get("MasterBiz/GetClsObject?clsid=913011&objid=" + id)["data"]);
            // objid 0 reads no stored object and yields the constructor itself.
            Assert.Equal("{\"a\":1,\"b\":\"x\"}", (string)Get("MasterBiz/GetClsObject?classname=" + name + "&objid=0")["data"]);
            // Saving again under the same id overwrites; by business key.
            Get("MasterBiz/SaveClsObject?clsid=913011&objid=" + id + "&content=" + Uri.EscapeDataString("{\"b\":\"y\"}"));
            // Ties the stored object to business id 913011 and the class name, which the id and ty
            // parameters then look up.
            PortalHost.Sql("UPDATE \"TaObject\" SET \"BusinessID\" = 913011, \"BusinessType\" = @p1 WHERE \"Iid\" = @p0", id, name);
            // The second save started again from the constructor, not from the stored {a:5,b:x},
            // so a is back to 1 and only b changed to y.
            Assert.Equal("{\"a\":1,\"b\":\"y\"}", (string)Get("MasterBiz/GetClsObject?id=913011&ty=" + name)["data"]);
            Assert.Equal("no found", (string)Get("MasterBiz/GetClsObject?id=913011&ty=nosuch")["msg"]);
            Assert.Equal("no class defination", (string)Get("MasterBiz/SaveClsObject?classname=nosuch")["msg"]);
            Assert.Equal("no found", (string)Get("MasterBiz/SaveClsObject?clsid=913099")["msg"]);
        }

        [Fact]
        public void List_class_saves_each_element_as_a_child()
        {
            string name = Classes(913021) + "-list";
            // Read with objid 0, the list class shows one element built from its element class's
            // constructor, even though its own constructor is an empty array.
            Assert.Equal("[{\"a\":1,\"b\":\"x\"}]", (string)Get("MasterBiz/GetClsObject?classname=" + name + "&objid=0")["data"]);
            long id = (long)Get("MasterBiz/SaveClsObject?classname=" + name + "&content=" + Uri.EscapeDataString("[{\"a\":7},{\"b\":\"q\"}]"))["data"];
            // Each element is merged separately into {a:1,b:x}, in the order sent: {a:7} becomes
            // {a:7,b:x} and {b:q} becomes {a:1,b:q}. Formatting.None makes the strings comparable.
            var items = JArray.Parse((string)Get("MasterBiz/GetClsObject?clsid=913022&objid=" + id)["data"]).Select(o => o.ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal(new[] { "{\"a\":7,\"b\":\"x\"}", "{\"a\":1,\"b\":\"q\"}" }, items);
            Get("MasterBiz/SaveClsObject?clsid=913022&objid=" + id + "&content=[]");
            Assert.Equal("[]", (string)Get("MasterBiz/GetClsObject?clsid=913022&objid=" + id)["data"]);
        }

        [Fact]
        public void GetClsView_fills_the_api_and_wraps_a_form()
        {
            string name = Classes(913031);
            // apiname /X/Y replaces %ClsAPI% in the default view's content.
            Assert.Equal("<i data-api=\"/X/Y\"></i>", (string)Get("MasterBiz/GetClsView?classname=" + name + "&apiname=/X/Y")["data"]);
            // With a formname, the view is wrapped in a form whose id and name are the
            // HTML-encoded formname; without an apiname, the placeholder stays as it is.
            Assert.Equal("<form style='padding:5px;' id=\"f&quot;1\" name=\"f&quot;1\"><i data-api=\"%ClsAPI%\"></i></form>",
                (string)Get("MasterBiz/GetClsView?clsid=913031&viewname=v&formname=" + Uri.EscapeDataString("f\"1"))["data"]);
            Assert.Equal("", (string)Get("MasterBiz/GetClsView?clsid=913031&viewname=none")["data"]);
        }

        [Fact]
        public void GetOUID_walks_up_to_the_end_company()
        {
            // The chain runs 913043 to 913042 to 913041, and only 913041 has IsCompany and
            // IsEndCompany set.
            PortalHost.Sql("INSERT INTO \"TsBusinessUnit\" (\"Iid\", \"BUName\", \"IsCompany\", \"IsEndCompany\", \"ParentID\", \"IsDisable\") VALUES (913041, 'c', 1, 1, 1, 0), (913042, 'd', 0, 0, 913041, 0), (913043, 'e', 0, 0, 913042, 0)");
            // Walking ParentID up from the department stops at 913041, the end company two steps
            // up.
            Assert.Equal("913041", host.GetText("MasterBiz/GetOUID?DeptID=913043"));
            Assert.Equal("913098", host.GetText("MasterBiz/GetOUID?DeptID=913098"));
        }

        [Fact]
        public void Project_units_and_staff_are_paged()
        {
            // Both units belong to project 913050; p2's OrderHierarchyCode 1 sorts before p1's 2,
            // so p1 is the second row.
            PortalHost.Sql("INSERT INTO \"TsBusinessUnit\" (\"Iid\", \"BUName\", \"BUFullName\", \"ProjGUID\", \"OrderHierarchyCode\") VALUES (913051, 'p1', 'P1', 913050, '2'), (913052, 'p2', 'P2', 913050, '1')");
            PortalHost.Sql("INSERT INTO \"TsStation\" (\"Iid\", \"StationName\", \"OrderHierarchyCode\") VALUES (913051, '经理', '1')");
            PortalHost.Sql("INSERT INTO \"TsUser\" (\"Iid\", \"UserCode\", \"UserName\") VALUES (913051, 'u913051', '张三'), (913052, 'u913052', '李四')");
            // The second station user is disabled, which is why only one user is listed.
            PortalHost.Sql("INSERT INTO \"TsStationUser\" (\"Iid\", \"Buid\", \"StationID\", \"UserID\", \"IsDisabled\") VALUES (913051, 913051, 913051, 913051, 0), (913052, 913052, 913051, 913052, 1)");
            // Page 2 with one row per page is the second unit in hierarchy order, p1, while total
            // still counts both units.
            var bu = JObject.Parse((string)Get("MasterBiz/findProjectBU?projectId=913050&page=2&rows=1")["data"]);
            Assert.Equal(2, (int)bu["total"]);
            Assert.Equal("p1", (string)bu["rows"][0]["BUName"]);
            var users = JObject.Parse((string)Get("MasterBiz/findProjectUser?projectId=913050")["data"]);
            Assert.Equal(1, (int)users["total"]);
            Assert.Equal("张三", (string)users["rows"][0]["UserName"]);
            // BUName on a user row comes from the unit's BUFullName, here P1, not from its short
            // name.
            Assert.Equal("P1", (string)users["rows"][0]["BUName"]);
            Assert.Equal(0, (int)JObject.Parse((string)Get("MasterBiz/findProjectBU?projectId=913059")["data"])["total"]);
        }

        [Fact]
        public void Routing_steps_of_an_item_and_of_a_plan_detail()
        {
            PortalHost.Sql("INSERT INTO \"TsBusinessUnit\" (\"Iid\", \"BUName\") VALUES (913061, '车间')");
            // Routing 913061 has no designator and is the one found as 主要; 913062 is the B
            // routing.
            PortalHost.Sql("INSERT INTO \"TaOperationalRoutings\" (\"Iid\", \"AssemblyItemId\", \"AlternateRoutingDesignator\") VALUES (913061, 913060, NULL), (913062, 913060, 'B')");
            PortalHost.Sql("INSERT INTO \"TaOperationSequences\" (\"Iid\", \"RoutingSequenceId\", \"OperationSeqNum\", \"OperationDescription\", \"DepartmentId\") VALUES (913061, 913061, 20, '装配', 913061), (913062, 913061, 10, '下料', NULL), (913063, 913062, 10, 'B下料', NULL)");
            // Steps of the 主要 routing sort by OperationSeqNum, so 10 comes before 20, and the step
            // at 20 carries its department's BUName.
            var steps = JObject.Parse(host.GetText("MasterBiz/findItemRoutingSteps?itemId=913060&routingDes=主要"));
            Assert.Equal(2, (int)steps["total"]);
            Assert.Equal("下料", (string)steps["rows"][0]["OperationDescription"]);
            Assert.Equal("车间", (string)steps["rows"][1]["BUName"]);
            Assert.Single(JObject.Parse(host.GetText("MasterBiz/findItemRoutingSteps?itemId=913060&routingDes=B"))["rows"]);
            Assert.Equal(2, JArray.Parse(host.GetText("MasterBiz/findItemRoutingStepsList?itemId=913060")).Count);

            PortalHost.Sql("INSERT INTO \"TameOperationSequence\" (\"Iid\", \"PlanDetailId\", \"OperationSeqNum\", \"OperationDescription\") VALUES (913061, 913060, 2, '焊接'), (913062, 913060, 1, '切割')");
            // Plan detail steps sort by OperationSeqNum, 1 then 2, and by default gain a start
            // entry and an end entry around them.
            var withEnds = JArray.Parse(host.GetText("MasterBiz/findItemRoutingStepsListContainStart?planDetailId=913060"));
            Assert.Equal("开始,切割,焊接,结束", string.Join(",", withEnds.Select(o => (string)o["OperationDescription"])));
            Assert.Equal(2, JArray.Parse(host.GetText("MasterBiz/findItemRoutingStepsListContainStart?planDetailId=913060&hasStrartAndEnd=false")).Count);
            Assert.Equal(2, (int)JObject.Parse(host.GetText("MasterBiz/findPlanDetailOperationSequence?planDetailId=913060"))["total"]);

            // Three orders moved work into 切割, one moved it on to 焊接; a resource order moves nothing.
            PortalHost.Sql("INSERT INTO \"TameManufacture\" (\"PlanDetailId\", \"StepId\", \"ToStepId\", \"ManuType\") VALUES (913060, -1, 913062, '生产'), (913060, -1, 913062, '生产'), (913060, -1, 913062, NULL), (913060, 913062, 913061, '生产'), (913060, 913061, 913061, '资源')");
            // Three orders came into 切割, the NULL ManuType one counting with the 生产 ones, and one
            // left it for 焊接: 3 − 1 = 2, and 焊接 holds 1. The 资源 order adds nothing.
            var surplus = JArray.Parse(host.GetText("MasterBiz/findStepSurplus?planDetailId=913060"));
            Assert.Equal("切割:2,焊接:1", string.Join(",", surplus.Select(o => o["OperationDescription"] + ":" + o["Surplus"])));
            Assert.Empty(JArray.Parse(host.GetText("MasterBiz/findStepSurplus?planDetailId=913069")));
        }

        [Fact]
        public void Fixed_assets_and_resources_of_an_operation()
        {
            PortalHost.Sql("INSERT INTO \"TameFixAsset\" (\"Iid\", \"AmeOperSeqId\", \"Name\") VALUES (913071, 913070, '车床')");
            Assert.Equal("车床", (string)JObject.Parse(host.GetText("MasterBiz/findAmeFixAsset?operSeqId=913070"))["rows"][0]["Name"]);
            PortalHost.Sql("INSERT INTO \"TaResources\" (\"Iid\", \"ResourceCode\", \"Description\") VALUES ('r913071', 'R1', '钳工'), ('r913072', 'R2', '电工')");
            PortalHost.Sql("INSERT INTO \"TaOperationResources\" (\"Iid\", \"OperationSequenceId\", \"ResourceId\") VALUES (913071, 913070, 'r913071')");
            var linked = JObject.Parse(host.GetText("MasterBiz/findOperationResource?operationSeqId=913070"));
            Assert.Equal(1, (int)linked["total"]);
            Assert.Equal("钳工", (string)linked["rows"][0]["Description"]);
            // This list holds the resources not linked to the operation; rows=1000 makes one page
            // large enough to hold r913072 among rows from other tests.
            var others = JObject.Parse(host.GetText("MasterBiz/findOperationResourceList?operationSeqId=913070&rows=1000"));
            Assert.Contains(others["rows"], o => (string)o["Iid"] == "r913072");
            Assert.DoesNotContain(others["rows"], o => (string)o["Iid"] == "r913071");
        }

        [Fact]
        public void List_class_saved_with_the_default_content_has_no_elements()
        {
            Classes(9735001);
            // Saving the list class 9735002 with no content stores a list with no elements, unlike
            // the single default element that objid 0 shows.
            long id = (long)Get("MasterBiz/SaveClsObject?clsid=9735002")["data"];
            Assert.Equal("[]", (string)Get("MasterBiz/GetClsObject?clsid=9735002&objid=" + id)["data"]);
        }
    }
}
