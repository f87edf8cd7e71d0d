using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Portal.Tests
{
    /// <summary>Items, BOMs and routings (MAT-1 to MAT-6), Iids 913200-913299, item codes "9132…".</summary>
    [Collection("portal")]
    public class MaterialBizTests
    {
        readonly PortalHost host;
        public MaterialBizTests(PortalHost host) { this.host = host; }

        /// <summary>Assembly a with parts a+1 (step 20) and a+2 (step 10) in its primary BOM (bill a).</summary>
        static void Bom(long a)
        {
            PortalHost.Sql("INSERT INTO \"TaSystemItemsB\" (\"Iid\", \"Segment1\", \"Description\", \"OrganizationId\") VALUES (@p0, @p0::text, '整机', 1), (@p0 + 1, (@p0 + 1)::text, '机壳', 1), (@p0 + 2, (@p0 + 2)::text, '螺丝', 1)", a);
            PortalHost.Sql("INSERT INTO \"TaStructuresB\" (\"AssemblyItemId\", \"BillSequenceId\", \"OrganizationId\") VALUES (@p0, @p0, 1)", a);
            PortalHost.Sql("INSERT INTO \"TaComponentsB\" (\"Iid\", \"BillSequenceId\", \"ComponentItemId\", \"ComponentQuantity\", \"OperationSeqNum\") VALUES (@p0, @p0, @p0 + 1, 1, 20), (@p0 + 1, @p0, @p0 + 2, 4, 10)", a);
        }

        [Fact]
        public void Items_are_found_by_id_text_and_class_code()
        {
            PortalHost.Sql("INSERT INTO \"TaClass\" (\"Iid\", \"ClassName\", \"Description\") VALUES (913201, '9132010', '电机类')");
            PortalHost.Sql("INSERT INTO \"TaSystemItemsB\" (\"Iid\", \"Segment1\", \"Description\", \"Attribute1\", \"OrganizationId\", \"ItemCatalogGroupId\") VALUES (913201, '913201-1', '电机A', 'Y2', 913200, 913201), (913202, '913201-2', '电机B', 'Y3', 913200, 913201)");
            PortalHost.Sql("INSERT INTO \"TaObject\" (\"BusinessID\", \"BusinessType\", \"Content\") VALUES (913201, 'MaterialItem', '{\"kw\":3}')");
            var item = JObject.Parse(host.GetText("MaterialBiz/findMaterialDetail?materialId=913201"));
            Assert.Equal("电机A|{\"kw\":3}|电机类", item["Description"] + "|" + item["Content"] + "|" + item["ClassName"]);
            Assert.Equal("{}", host.GetText("MaterialBiz/findMaterialDetail?materialId=913299"));

            var list = JObject.Parse(host.GetText("MaterialBiz/findMaterialLst?ouid=913200&key=Description&value=电机&excludeId=913201"));
            Assert.Equal("1|电机B|9132010", list["total"] + "|" + list["rows"][0]["Description"] + "|" + list["rows"][0]["ClassName"]);
            Assert.Equal("[]", host.GetText("MaterialBiz/findMaterialLst?ouid=913209&key=Attribute1&value=Y2"));

            var byType = JObject.Parse(host.GetText("MaterialBiz/findMaterialByType?clsName=9132010&keyname=Attribute1&keyvalue=Y3"));
            Assert.Equal("1|913202", byType["total"] + "|" + byType["rows"][0]["Iid"]);
            Assert.Equal("[]", host.GetText("MaterialBiz/findMaterialByType?clsName=9132990&keyname=&keyvalue="));
        }

        [Fact]
        public void Bom_structure_is_listed_by_step()
        {
            Bom(913210);
            var rows = JObject.Parse(host.GetText("MaterialBiz/findMaterialRelationLst?materiaId=913210&bomDesignator=主要"));
            Assert.Equal("2|螺丝:4,机壳:1", rows["total"] + "|" + string.Join(",", rows["rows"].Select(o => o["Description"] + ":" + o["ComponentQuantity"])));
            Assert.Equal("[]", host.GetText("MaterialBiz/findMaterialRelationLst?materiaId=913210&bomDesignator=B"));
            var top = JArray.Parse(host.GetText("MaterialBiz/findMaterialSubRelationLst?materiaId=913210&type=top"))[0];
            Assert.Equal("整机|-1|closed", top["Description"] + "|" + top["ComponentIid"] + "|" + top["state"]);
            var sub = JArray.Parse(host.GetText("MaterialBiz/findMaterialSubRelationLst?materiaId=913210&type=sub"));
            Assert.Equal("913211,913210", string.Join(",", sub.Select(o => (string)o["ComponentIid"])));
            Assert.Equal("[]", host.GetText("MaterialBiz/findMaterialSubRelationLst?materiaId=913211&type=sub"));
            Assert.Equal("主要|913210", string.Join(",", JArray.Parse(host.GetText("MaterialBiz/getItemStructes?itemId=913210")).Select(o => o["AlternateBomDesignator"] + "|" + o["BillSequenceId"])));
        }

        [Fact]
        public void Bom_lines_are_added_updated_and_deleted()
        {
            host.Login();
            Bom(913220);
            string added = host.PostText("MaterialBiz/addMaterialRelation", new Dictionary<string, string> {
                { "materialId", "913221" }, { "bomDesigner", "主要" }, { "component.ComponentItemId", "913222" }, { "component.ComponentQuantity", "3" }, { "component.Attribute4", "1" } });
            Assert.Equal(913221L, PortalHost.Sql("SELECT \"AssemblyItemId\" FROM \"TaStructuresB\" s JOIN \"TaComponentsB\" c ON c.\"BillSequenceId\" = s.\"BillSequenceId\" WHERE c.\"Iid\" = @p0", long.Parse(added)));
            host.PostText("MaterialBiz/addMaterialRelation", new Dictionary<string, string> {
                { "materialId", "913221" }, { "bomDesigner", "主要" }, { "component.Iid", added }, { "component.ComponentItemId", "913222" }, { "component.ComponentQuantity", "5" } });
            Assert.Equal(5L, PortalHost.Sql("SELECT \"ComponentQuantity\" FROM \"TaComponentsB\" WHERE \"Iid\" = @p0", long.Parse(added)));

            // By part: an existing line of the same part gets the new step number.
            // A JSON body's numbers bind to the nullable step number as form fields do.
            Assert.Equal("913221", host.PostJson("MaterialBiz/addMaterialStepRelation",
                "{\"materialId\":913220,\"routingDesignator\":\"主要\",\"component\":{\"ComponentItemId\":913222,\"ComponentQuantity\":4,\"OperationSeqNum\":30}}"));
            Assert.Equal(30L, PortalHost.Sql("SELECT \"OperationSeqNum\" FROM \"TaComponentsB\" WHERE \"Iid\" = 913221"));

            Assert.Equal("0", host.GetText("MaterialBiz/deleteMateriaRelation?materialId=913221&componentId=913220"));
            Assert.Equal("1", host.GetText("MaterialBiz/deleteMateriaRelation?materialId=913220&componentId=913220"));
            Assert.Equal("1", host.GetText("MaterialBiz/deleteMaterialRelation?materialId=0&componentId=" + added));
        }

        [Fact]
        public void An_item_in_use_or_with_parts_is_not_deleted()
        {
            Bom(913230);
            Assert.Equal("有物料引用了该物料，不能删除该物料", (string)JObject.Parse(host.GetText("MaterialBiz/deleteMeterial?materialId=913231"))["msg"]);
            Assert.Equal("改物料引用了其他物料，请先删除引用的物料", (string)JObject.Parse(host.GetText("MaterialBiz/deleteMeterial?materialId=913230"))["msg"]);
            PortalHost.Sql("DELETE FROM \"TaComponentsB\" WHERE \"BillSequenceId\" = 913230");
            Assert.Equal("", (string)JObject.Parse(host.GetText("MaterialBiz/deleteMeterial?materialId=913230"))["msg"]);
            Assert.Equal(0L, PortalHost.Sql("SELECT (SELECT COUNT(*) FROM \"TaSystemItemsB\" WHERE \"Iid\" = 913230) + (SELECT COUNT(*) FROM \"TaStructuresB\" WHERE \"AssemblyItemId\" = 913230)"));
        }

        [Fact]
        public void Bom_and_routing_versions_are_copied()
        {
            host.Login();
            Bom(913240);
            Assert.Equal("", host.GetText("MaterialBiz/copyItemPrimartStructure?itemId=913240&bomDesignator=B"));
            var b = JObject.Parse(host.GetText("MaterialBiz/findMaterialRelationLst?materiaId=913240&bomDesignator=B"));
            Assert.Equal(2, (int)b["total"]);
            Assert.StartsWith("已存在名为B的结构", host.GetText("MaterialBiz/copyItemPrimartStructure?itemId=913240&bomDesignator=B"));
            Assert.Equal("无主要的Bom结构", host.GetText("MaterialBiz/copyItemPrimartStructure?itemId=913241&bomDesignator=B"));

            Assert.Equal("未找到可以拷贝的版本", host.GetText("MaterialBiz/copyRouting?materialId=913240&alternateRoutingDesignator=R2"));
            PortalHost.Sql("INSERT INTO \"TaOperationalRoutings\" (\"Iid\", \"AssemblyItemId\") VALUES (913240, 913240)");
            PortalHost.Sql("INSERT INTO \"TaOperationSequences\" (\"Iid\", \"RoutingSequenceId\", \"OperationSeqNum\", \"OperationDescription\") VALUES (913240, 913240, 10, '下料')");
            Assert.Equal("", host.GetText("MaterialBiz/copyRouting?materialId=913240&alternateRoutingDesignator=R2"));
            Assert.Equal("下料", (string)JObject.Parse(host.GetText("MasterBiz/findItemRoutingSteps?itemId=913240&routingDes=R2"))["rows"][0]["OperationDescription"]);
            Assert.Equal(2, (int)JObject.Parse(host.GetText("MaterialBiz/findMaterialRelationLst?materiaId=913240&bomDesignator=R2"))["total"]);
            Assert.Equal("版本名称不能重复", host.GetText("MaterialBiz/copyRouting?materialId=913240&alternateRoutingDesignator=R2"));
            Assert.Equal("版本名称不能为空", host.GetText("MaterialBiz/copyRouting?materialId=913240"));
        }

        [Fact]
        public void Business_units_by_proceeding_flag()
        {
            PortalHost.Sql("INSERT INTO \"TsBusinessUnit\" (\"Iid\", \"BUName\", \"BUFullName\", \"IsProceeding\", \"IsDisable\") VALUES (913251, '在建', 'A/在建', 1, 0), (913252, '停用', 'A/停用', 1, 1), (913253, '完工', 'A/完工', 0, 0)");
            var units = JArray.Parse(host.GetText("MaterialBiz/getBusinessUnit")).Select(o => (string)o["BUName"]).ToList();
            Assert.Contains("在建", units);
            Assert.DoesNotContain("停用", units);
            Assert.Contains("完工", JArray.Parse(host.GetText("MaterialBiz/getBusinessUnitByProceeding?type=0")).Select(o => (string)o["BUName"]));
        }
    }
}
