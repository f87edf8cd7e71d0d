/*
 * Tests the template endpoints: classes (TaClass) with their default views (TaView), objects
 * (TaObject) holding content per business record, units of measure, and related materials.
 * NewClass seeds a class at a given Iid with a random name, the constructor {"k":0} and one
 * default view named main. The tests then look content up by class name, business id and business
 * type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Portal.Tests
{
    /// <summary>Templates and object contents (MD-7 to MD-10), Iids 913100-913199.</summary>
    [Collection("portal")]
    public class TemplateBizTests
    {
        readonly PortalHost host;
        public TemplateBizTests(PortalHost host) { this.host = host; }

        static string NewClass(long iid)
        {
            string name = "tp-" + Guid.NewGuid().ToString("N");
            PortalHost.Sql("INSERT INTO \"TaClass\" (\"Iid\", \"ClassName\", \"Constructor\") VALUES (@p0, @p1, '{\"k\":0}')", iid, name);
            PortalHost.Sql("INSERT INTO \"TaView\" (\"Clsid\", \"Content\", \"IsDefault\", \"ViewName\") VALUES (@p0, '<b/>', 1, 'main')", iid);
            return name;
        }

        [Fact]
        public void Template_of_a_business_record_falls_back_to_its_class()
        {
            string name = NewClass(913101);
            PortalHost.Sql("INSERT INTO \"TaObject\" (\"Iid\", \"Clsid\", \"BusinessID\", \"BusinessType\", \"Content\") VALUES (913101, 913101, 913101, @p0, '{\"k\":5}')", name);
            // With an object for business 913101, the answer carries that object's content and
            // Iid, plus the class's default view as Template.
            var own = (JObject)JArray.Parse(host.GetText("TemplateBiz/findTemplateByBusinessIDAndType?className=" + name + "&businessID=913101&businesType=" + name))[0];
            Assert.Equal("{\"k\":5}|" + name + "|913101|<b/>", own["Content"] + "|" + own["ClassName"] + "|" + own["Iid"] + "|" + own["Template"]);
            // Business 913102 has no object, so Content falls back to the class constructor.
            var fallback = (JObject)JArray.Parse(host.GetText("TemplateBiz/findTemplateByBusinessIDAndType?className=" + name + "&businessID=913102&businesType=" + name))[0];
            Assert.Equal("{\"k\":0}|{\"k\":0}|<b/>", fallback["Content"] + "|" + fallback["Constructor"] + "|" + fallback["Template"]);
            // An unknown class gives [], and a class with no views gives an empty body.
            Assert.Equal("[]", host.GetText("TemplateBiz/findTemplateByBusinessIDAndType?className=nosuch&businessID=913102&businesType=nosuch"));
            Assert.Equal("main", (string)JObject.Parse(host.GetText("TemplateBiz/findDefaultTemplateByClassId?clsId=913101"))["ViewName"]);
            Assert.Equal("", host.GetText("TemplateBiz/findDefaultTemplateByClassId?clsId=913199"));
        }

        [Fact]
        public void Object_content_is_stored_by_business_key()
        {
            string type = NewClass(913111);
            // Before any update there is no object, and the body is empty.
            Assert.Equal("", host.GetText("TemplateBiz/findObjectContent?businessId=913111&businessType=" + type));
            // The first update creates an object under the class named by businessType and answers
            // its new Iid.
            string id = host.GetText("TemplateBiz/updateObjectContent?businessId=913111&businessType=" + type + "&content=one");
            Assert.Equal(913111L, PortalHost.Sql("SELECT \"Clsid\" FROM \"TaObject\" WHERE \"Iid\" = @p0", long.Parse(id)));
            // Later updates change that object and answer an empty body.
            Assert.Equal("", host.GetText("TemplateBiz/updateObjectContent?businessId=913111&businessType=" + type + "&content=two"));
            Assert.Equal("two", host.GetText("TemplateBiz/findObjectContent?businessId=913111&businessType=" + type));
            Assert.Equal("two", host.GetText("TemplateBiz/findUniqueObjectContent?className=" + type));

            // Both calls answer "1". The second call keeps the name o913112, because lookup by
            // that name returns four.
            Assert.Equal("1", host.GetText("TemplateBiz/updateTaObject?clsID=913111&objectName=o913112&businessType=" + type + "&businessId=913112&content=three"));
            Assert.Equal("1", host.GetText("TemplateBiz/updateTaObject?clsID=913111&objectName=x&businessType=" + type + "&businessId=913112&content=four"));
            Assert.Equal("four", host.GetText("TemplateBiz/findUniqueObjectContent?className=o913112"));
            // The type now has two objects. With one row per page, page 2 holds the second, and
            // page 3 is a bare [].
            var page = JObject.Parse(host.GetText("TemplateBiz/findTaObjectLst?objectName=" + type + "&page=2&rows=1"));
            Assert.Equal("2|four", page["total"] + "|" + page["rows"][0]["Content"]);
            Assert.Equal("[]", host.GetText("TemplateBiz/findTaObjectLst?objectName=" + type + "&page=3&rows=1"));
            // Delete answers how many rows it removed: 1, then 0 once the object is gone.
            Assert.Equal("1", host.GetText("TemplateBiz/deleteTaObject?businessId=913112&businessType=" + type));
            Assert.Equal("", host.GetText("TemplateBiz/findObjectContent?businessId=913112&businessType=" + type));
            Assert.Equal("0", host.GetText("TemplateBiz/deleteTaObject?businessId=913112&businessType=" + type));
        }

        [Fact]
        public void Material_category_classes_are_saved_with_their_default_view()
        {
            string name = "mc-" + Guid.NewGuid().ToString("N");
            // Saving without an Iid creates the class and answers its new id as text. The class
            // then lists under MaterialCategory.
            string id = host.PostText("TemplateBiz/saveTaClass", new Dictionary<string, string> {
                { "classEntity.ClassName", name }, { "classEntity.Description", "螺丝" }, { "classEntity.Constructor", "{}" }, { "content", "<v1/>" } });
            var classes = JArray.Parse(host.GetText("TemplateBiz/findClasByType?classType=MaterialCategory"));
            Assert.Equal("螺丝", (string)classes.Single(o => (string)o["ClassName"] == name)["Description"]);
            // Saving again with that Iid updates the description and replaces the default view's
            // content. The view is named after the class.
            host.PostText("TemplateBiz/saveTaClass", new Dictionary<string, string> {
                { "classEntity.Iid", id }, { "classEntity.ClassName", name }, { "classEntity.Description", "螺母" }, { "content", "<v2/>" } });
            var view = JObject.Parse(host.GetText("TemplateBiz/findDefaultTemplateByClassId?clsId=" + id));
            Assert.Equal("<v2/>|" + name, view["Content"] + "|" + view["ViewName"]);
            Assert.Equal("螺母", PortalHost.Sql("SELECT \"Description\" FROM \"TaClass\" WHERE \"Iid\" = @p0", long.Parse(id)));
            Assert.Equal("[]", host.GetText("TemplateBiz/findClasByType?classType=NoSuchType"));
        }

        [Fact]
        public void Units_of_measure_and_related_materials()
        {
            Assert.Contains(JArray.Parse(host.GetText("TemplateBiz/findUomClass")), o => (string)o["UomClass"] == "重量");
            // The seeded units of 重量 are G and KG, sorted because the answer's order isn't
            // asserted.
            Assert.Equal("G,KG", string.Join(",", JArray.Parse(host.GetText("TemplateBiz/findUomUnit?uomClass=重量")).Select(o => (string)o["UomCode"]).OrderBy(s => s)));
            Assert.Equal("[]", host.GetText("TemplateBiz/findUomUnit?uomClass=none"));

            // Material 913120 has a child object 913121; object 913122 under it points at component line 913121.
            PortalHost.Sql("INSERT INTO \"TaObject\" (\"Iid\", \"Pid\", \"ObjectName\") VALUES (913121, 913120, 'comp'), (913123, NULL, 'part')");
            PortalHost.Sql("INSERT INTO \"TaComponentsB\" (\"Iid\", \"ComponentItemId\") VALUES (913121, 913123)");
            PortalHost.Sql("INSERT INTO \"TaObject\" (\"Iid\", \"Pid\", \"BusinessID\", \"ObjectName\") VALUES (913122, 913121, 913121, 'related')");
            var related = JObject.Parse(host.GetText("TemplateBiz/findRelatedMaterials?materiaId=913120"));
            Assert.Equal("1|related", related["total"] + "|" + related["rows"][0]["ObjectName"]);
            Assert.Equal("[]", host.GetText("TemplateBiz/findRelatedMaterials?materiaId=913129"));
        }
    }
}
