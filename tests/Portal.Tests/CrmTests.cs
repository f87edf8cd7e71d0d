/*
 * Drives the CRMBiz endpoints over HTTP through the shared PortalHost fixture. Each test seeds
 * rows with raw SQL under its own block of fixed Iids, calls GET or JSON POST endpoints, then
 * checks both the reply and the rows the call left behind. Replies come in two shapes: msg and
 * data, read through Get, Post and List, or jm.msg and return, read through Ret. Sale, Proj, Right
 * and LoginWithoutRights build shared fixtures: a sold room with trade, contract and order; a bare
 * project; a named right; and a session without rights. After LoginWithoutRights the rest of that
 * test runs as the new user, and the next test's constructor logs in as the default user again.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Portal.Tests
{
    /// <summary>The CRM jobs (CRMBiz) over HTTP; test rows use Iids from 9,100,000 up.</summary>
    [Collection("portal")]
    public class CrmTests
    {
        readonly PortalHost host;
        public CrmTests(PortalHost host) { this.host = host; host.Login(); }

        static object Sql(string sql, params object[] args) => PortalHost.Sql(sql, args);
        JObject Get(string path) => JObject.Parse(host.GetText(path));
        JObject Post(string path, string json) => JObject.Parse(host.PostJson(path, json));
        JArray List(string path) => JArray.Parse(host.GetText(path));
        /// <summary>An instance method's return value; its message beside it is the one expected.</summary>
        string Ret(string path, string json, string msg = null)
        {
            var answer = Post(path, json);
            // When msg is given, jm.msg only has to start with it, so only the lead of a longer
            // message is pinned.
            if (msg != null) Assert.StartsWith(msg, (string)answer["jm"]["msg"]);
            // The return value is serialized compactly, so a boolean reads as "true" or "false"
            // and callers compare strings.
            return answer["return"].ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>A project (unit 1), a room, a trade and a contract/order on it.</summary>
        static void Sale(int id, string calMode = "按套内面积")
        {
            // ON CONFLICT DO NOTHING lets several rows share one project. Every other row uses id
            // as its key, so RoomID, TradeID and ProjID all equal id.
            Sql("INSERT INTO \"TkProject\" (\"Iid\",\"Buid\",\"BuID\",\"ProjName\") VALUES (@p0,1,1,'P'||@p0) ON CONFLICT DO NOTHING", id);
            Sql("INSERT INTO \"TrRoom\" (\"Iid\",\"ProjID\",\"RoomCode\",\"Status\",\"TnArea\",\"BldArea\") VALUES (@p0,@p0,'R'||@p0,'签约',90,100)", id);
            Sql("INSERT INTO \"TrTrade\" (\"Iid\",\"RoomID\") VALUES (@p0,@p0)", id);
            // Contract prices agree with its total: TnCjPrice 10000 × TnArea 90 = 900000 =
            // RmbHtTotal. calMode is bound as @p1 to both contract and order, and the default
            // names the inner-area mode.
            Sql("INSERT INTO \"TrContract\" (\"Iid\",\"RoomID\",\"TradeID\",\"Buid\",\"ProjID\",\"CalMode\",\"TnArea\",\"BldArea\",\"TnCjPrice\",\"BldCjPrice\",\"RmbHtTotal\") VALUES (@p0,@p0,@p0,1,@p0,@p1,90,100,10000,9000,900000)", id, calMode);
            Sql("INSERT INTO \"TrOrder\" (\"Iid\",\"RoomID\",\"TradeID\",\"Buid\",\"CalMode\",\"TnArea\",\"BldArea\",\"TnCjPrice\",\"BldCjPrice\") VALUES (@p0,@p0,@p0,1,@p1,90,100,10000,9000)", id, calMode);
        }

        /// <summary>
        /// Only a project under unit 1. Its name is fixed, so callers tell projects apart by id
        /// alone.
        /// </summary>
        static void Proj(int id) => Sql("INSERT INTO \"TkProject\" (\"Iid\",\"Buid\",\"BuID\",\"ProjName\") VALUES (@p0,1,1,'i34') ON CONFLICT DO NOTHING", id);

        [Fact]
        public void Crm34_a_new_customer_keeps_its_attributes_and_its_next_follow_up_date()
        {
            Proj(9734065);
            // frm has no CstID, so the save creates a customer along with the opportunity.
            var r = Post("CRMBiz/SaveOpportion", "{\"opp\":{\"ProjID\":9734065,\"Buid\":1},\"frm\":{\"CstName\":\"周四\",\"MobileTel\":\"13973406500\",\"CardID\":\"\",\"Family\":\"三口之家\",\"Work\":\"教师\","
                + "\"GjDate\":\"2026-12-01\",\"NextGjDate\":\"2026-12-08\",\"OppStatus\":\"有效\"}}");
            // An empty msg is the success reply.
            Assert.Equal("", (string)r["msg"]);
            int opp = (int)r["data"]["OppID"];
            // Family and Work land in the customer's attribute row, reached through the
            // opportunity-customer link.
            Assert.Equal("三口之家:教师", (string)Sql("SELECT \"Family\" || ':' || \"Work\" FROM \"TrCstAttribute\" a JOIN \"TrOpp2Cst\" c ON c.\"CstID\" = a.\"CstID\" WHERE c.\"OppID\" = @p0", opp));
            // The next follow-up date is stored on the follow-up row and read back as a date only.
            Assert.Equal("2026-12-08", (string)Sql("SELECT to_char(\"NextGjDate\", 'YYYY-MM-DD') FROM \"TrOpp2Gj\" WHERE \"OppID\" = @p0", opp));
        }

        [Fact]
        public void Crm34_saving_for_a_customer_with_an_active_opportunity_follows_that_one_up_on_the_day_entered()
        {
            Proj(9734055);
            Sql("INSERT INTO \"TrCustomer\" (\"Iid\",\"CstName\",\"MobileTel\") VALUES (9734055,'钱二','13973405500')");
            // The customer already has an active opportunity on the project, linked through
            // TrOpp2Cst below.
            Sql("INSERT INTO \"TrOpportunity\" (\"Iid\",\"ProjID\",\"Buid\",\"Status\") VALUES (9734055,9734055,1,'激活')");
            Sql("INSERT INTO \"TrOpp2Cst\" (\"OppID\",\"CstID\") VALUES (9734055,9734055)");
            var r = Post("CRMBiz/SaveOpportion", "{\"opp\":{\"ProjID\":9734055,\"Buid\":1},\"frm\":{\"CstID\":9734055,\"CstName\":\"钱二\",\"MobileTel\":\"13973405500\",\"CardID\":\"\","
                + "\"GjDate\":\"2026-12-01\",\"NextGjDate\":\"2026-12-08\",\"OppStatus\":\"有效\"}}");
            // The save reuses that opportunity's id instead of creating another.
            Assert.Equal(9734055, (int)r["data"]["OppID"]);
            // The follow-up row keeps the GjDate from the form.
            Assert.Equal("2026-12-01", (string)Sql("SELECT to_char(\"GjDate\", 'YYYY-MM-DD') FROM \"TrOpp2Gj\" WHERE \"OppID\" = 9734055"));
        }

        [Fact]
        public void Crm34_opportunity_forms_show_the_customer_and_the_opportunity_itself()
        {
            Proj(9734010);
            Sql("INSERT INTO \"TrCustomer\" (\"Iid\",\"CstName\",\"MobileTel\",\"IsYZ\") VALUES (9734010,'吴十','13973401000',1)");
            // id=0 with a cstid gives a new-opportunity form prefilled from the customer. IsYZ 1
            // comes back in IsYz as the label 业主.
            var n = Get("CRMBiz/GetOpportionForEdit?id=0&projid=9734010&cstid=9734010")["data"];
            Assert.Equal("13973401000:业主:9734010", n["MobileTel"] + ":" + n["IsYz"] + ":" + n["CstID"]);

            Sql("INSERT INTO \"TrOpportunity\" (\"Iid\",\"ProjID\",\"Buid\",\"BuyerNum\",\"CreatedOn\") VALUES (9734057,9734010,1,3,'2026-01-02')");
            Sql("INSERT INTO \"TrOpp2Cst\" (\"OppID\",\"CstID\") VALUES (9734057,9734010)");
            // The bargain form of an existing opportunity returns BuyerNum and a date-only
            // CreatedOn.
            var b = Get("CRMBiz/GetBargainOpportunityForEdit?id=9734057")["data"];
            Assert.Equal("3:2026-01-02", b["BuyerNum"] + ":" + b["CreatedOn"]);
        }

        [Fact]
        public void Crm34_a_batch_pass_with_an_unmarked_fee_is_refused()
        {
            Proj(9734035);
            Sql("INSERT INTO \"TrBatchPass\" (\"Iid\",\"ProjID\",\"PassName\") VALUES (9734035,9734035,'i34')");
            // The pass's only line has IsPass 0, a fee not marked to pass.
            Sql("INSERT INTO \"TrBatchPass2Trade\" (\"PassId\",\"PassID\",\"TradeID\",\"IsPass\") VALUES (9734035,9734035,9734035,0)");
            Assert.Equal("有费用未标记传递,不能传递.", (string)Get("CRMBiz/ExecBatchPass?id=9734035")["msg"]);
            // PassOn stays null, so the refused execution left the batch unstamped.
            Assert.Null(Sql("SELECT \"PassOn\" FROM \"TrBatchPass\" WHERE \"Iid\" = 9734035") as DateTime?);
        }

        [Fact]
        public void Crm1_2_modification_applications_load_defaults_from_the_contract_or_order()
        {
            Sale(9100001);
            // id=0 with a contract id loads a new application from that contract.
            var c = Get("CRMBiz/GetAgreementModiApplyForEdit?id=0&contractid=9100001");
            Assert.Equal("", (string)c["msg"]);
            // JjArea is 90, the contract's TnArea rather than its BldArea 100, in line with Sale's
            // inner-area calculation mode.
            Assert.Equal(90m, (decimal)c["data"]["JjArea"]);
            Assert.Equal("其它变更", (string)c["data"]["BgType"]);
            // The application number is generated with the SM prefix. Status matches the room's 签约
            // status.
            Assert.StartsWith("SM", (string)c["data"]["BgNo"]);
            Assert.Equal("签约", (string)c["data"]["Status"]);

            // An order application needs a receipt for the sale; this TrGetin row supplies it.
            Sql("INSERT INTO \"TrGetin\" (\"Iid\",\"SaleID\",\"SaleType\",\"BeforeRmbYe\") VALUES (9100001,9100001,'交易',5)");
            // apptype becomes the application's BgType, and the room comes from the order.
            var o = Get("CRMBiz/GetOrderModiApplyForEdit?id=0&orderid=9100001&apptype=换房");
            Assert.Equal("换房", (string)o["data"]["BgType"]);
            Assert.Equal(9100001, (int)o["data"]["RoomID"]);
        }

        [Fact]
        public void Crm1_2_refuse_missing_settled_or_unpaid_records()
        {
            // Each lookup below fails with its own message. Here the contract id has no row.
            Assert.Equal("没找到销售合同", (string)Get("CRMBiz/GetAgreementModiApplyForEdit?id=0&contractid=9100099")["msg"]);
            Sale(9100002);
            // With BcJbDate set on the contract, a new application is refused.
            Sql("UPDATE \"TrContract\" SET \"BcJbDate\" = now() WHERE \"Iid\" = 9100002");
            Assert.Equal("销售合同已补差", (string)Get("CRMBiz/GetAgreementModiApplyForEdit?id=0&contractid=9100002")["msg"]);
            // Sale created the order but no TrGetin for it, so the order application is refused.
            Assert.Equal("没找到实收记录，请用作废功能", (string)Get("CRMBiz/GetOrderModiApplyForEdit?id=0&orderid=9100002")["msg"]);
            Assert.Equal("没找到销售定单", (string)Get("CRMBiz/GetOrderModiApplyForEdit?id=0&orderid=9100099")["msg"]);
        }

        [Fact]
        public void Crm3_4_saving_an_opportunity_creates_customer_follow_up_and_demands()
        {
            // A random 8-digit tail gives a mobile unlikely to be stored already, so the duplicate
            // refusal at the end is caused by this test's own save.
            string mobile = "139" + new Random().Next(10000000, 99999999);
            Sql("INSERT INTO \"TkProject\" (\"Iid\",\"Buid\",\"BuID\",\"ProjName\") VALUES (9100030,1,1,'P30') ON CONFLICT DO NOTHING");
            // An attachment row for another customer, 9100031, which the save must leave in place.
            Sql("INSERT INTO \"TrCstAttach\" (\"Iid\",\"CstID\") VALUES (9100031,9100031)");
            // frm carries the customer and follow-up fields; lst carries the demand lines.
            var r = Post("CRMBiz/SaveOpportion", "{\"opp\":{\"ProjID\":9100030,\"Buid\":1},\"frm\":{\"CstName\":\"张三丰\",\"MobileTel\":\"" + mobile
                + "\",\"CardID\":\"\",\"GjDate\":\"2026-12-01\",\"NextGjDate\":\"2026-12-08\",\"OppStatus\":\"有效\",\"GjFs\":\"售场接待\",\"GjNr\":\"来访\",\"NextGjNr\":\"回访\",\"HomeArea\":\"南山--科技园\",\"UserID\":1},"
                + "\"lst\":[{\"XqYt\":\"住宅\",\"XqHx\":\"三房\",\"XqMj\":\"90\"}]}");
            Assert.Equal("", (string)r["msg"]);
            // SurName comes back as the first character of CstName.
            Assert.Equal("张", (string)r["data"]["SurName"]);
            Assert.Equal("南山--科技园", (string)r["data"]["HomeArea"]);
            Assert.Equal("回访", (string)r["data"]["GjNr"]);
            // The new customer's id is read from the opportunity-customer link.
            int opp = (int)r["data"]["OppID"], cst = Convert.ToInt32(Sql("SELECT \"CstID\" FROM \"TrOpp2Cst\" WHERE \"OppID\" = @p0", opp));
            // The other customer's attachment row is kept; the new one's row is its own.
            Assert.Equal(2L, Long("SELECT COUNT(*) FROM \"TrCstAttach\" WHERE \"Iid\" = 9100031 OR \"CstID\" = @p0", cst));

            var gj = List("CRMBiz/GetOpp2GjLst?oppid=" + opp);
            // The follow-up is listed with GjZt 继续跟进, although frm set no GjZt.
            Assert.Equal("继续跟进", (string)gj[0]["GjZt"]);
            Assert.Equal("三房", (string)List("CRMBiz/GetOpp2XqLst?oppid=" + opp)[0]["XqHx"]);
            var edit = Get("CRMBiz/GetOpportionForEdit?id=" + opp)["data"];
            // DfNum is 1 after one save.
            Assert.Equal(1, (int)edit["DfNum"]);
            Assert.Equal(cst + ":张三丰", edit["CstID"] + ":" + edit["CstName"]);
            Assert.Equal("回访", (string)Get("CRMBiz/GetBargainOpportunityForEdit?id=" + opp)["data"]["GjNr"]);
            Assert.Equal("没找到项目", (string)Get("CRMBiz/GetBargainOpportunityForEdit?id=0&projid=9100099")["msg"]);
            // The customer has no opportunity besides the one passed in, so its history list is
            // empty.
            Assert.Equal("[]", host.GetText("CRMBiz/GetHisOppGjLst?cstid=" + cst + "&oppid=" + opp));
            // Zero ids give an empty list rather than an error.
            Assert.Equal("[]", host.GetText("CRMBiz/GetXsdLst?cstid=0&oppid=0"));

            // Saving again for the customer writes its own attribute row only.
            Sql("INSERT INTO \"TrCstAttribute\" (\"CstID\",\"JzYt\") VALUES (9100031,'别墅')");
            // Carrying Iid and CstID, this save updates the same opportunity and customer, and
            // JzYt goes to that customer's attribute row.
            Post("CRMBiz/SaveOpportion", "{\"opp\":{\"Iid\":" + opp + ",\"ProjID\":9100030,\"Buid\":1},\"frm\":{\"CstID\":" + cst + ",\"CstName\":\"张三丰\",\"MobileTel\":\"" + mobile + "\",\"JzYt\":\"公寓\",\"GjDate\":\"2026-12-02\",\"NextGjDate\":\"2026-12-09\"}}");
            // Ordered by CstID, the result shows the new value on the customer's row and 9100031's
            // 别墅 untouched.
            Assert.Equal("公寓|别墅", (string)Sql("SELECT string_agg(\"JzYt\", '|' ORDER BY \"CstID\") FROM \"TrCstAttribute\" WHERE \"CstID\" IN (9100031, @p0)", cst));

            // The same mobile for a new customer is refused, naming who entered it.
            var dup = Post("CRMBiz/SaveOpportion", "{\"opp\":{\"ProjID\":9100030,\"Buid\":1},\"frm\":{\"CstName\":\"李四\",\"MobileTel\":\"" + mobile + "\",\"CardID\":\"x\"}}");
            // No CstID plus an already stored mobile: the refusal names who entered it, so only
            // its opening words are checked.
            Assert.StartsWith("您填写的电话或证件号码", (string)dup["msg"]);
            Assert.Equal("没找到销售机会", (string)Get("CRMBiz/GetOpportionForEdit?id=9100099")["msg"]);
            // An unknown opportunity and an unknown project each have their own message.
            Assert.Equal("没找到项目", (string)Get("CRMBiz/GetOpportionForEdit?id=0&projid=9100099")["msg"]);
        }

        [Fact]
        public void Crm4_sales_orders_and_other_follow_ups_of_a_customer()
        {
            // Sale keys order and trade by 9100040. TrTrade2Cst then ties the trade to customer
            // 9100040, whom GetXsdLst is asked about.
            Sale(9100040);
            Sql("UPDATE \"TrOrder\" SET \"QSDate\" = '2026-11-02', \"CjTotal\" = 800000 WHERE \"Iid\" = 9100040");
            Sql("INSERT INTO \"TrTrade2Cst\" (\"TradeID\",\"CstID\") VALUES (9100040, 9100040)");
            var x = List("CRMBiz/GetXsdLst?cstid=9100040&oppid=0");
            // QSDate comes back date-only, and Roominfo is the room's RoomCode.
            Assert.Equal("2026-11-02", (string)x[0]["QSDate"]);
            Assert.Equal("R9100040", (string)x[0]["Roominfo"]);

            // Two opportunities for the customer; only 9100041 gets a follow-up.
            Sql("INSERT INTO \"TrOpportunity\" (\"Iid\",\"ProjID\",\"Buid\") VALUES (9100041,9100040,1),(9100042,9100040,1)");
            Sql("INSERT INTO \"TrOpp2Cst\" (\"OppID\",\"CstID\") VALUES (9100041,9100040),(9100042,9100040)");
            Sql("INSERT INTO \"TrOpp2Gj\" (\"Iid\",\"OppID\",\"GjDate\",\"GjFs\") VALUES (9100041,9100041,'2026-10-01 10:00','电话')");
            // With oppid 9100042 the list holds the customer's follow-ups on its other
            // opportunities. That is the single row of 9100041, date-only, with BUName taken from
            // unit 1.
            var h = List("CRMBiz/GetHisOppGjLst?cstid=9100040&oppid=9100042");
            Assert.Single(h);
            Assert.Equal("2026-10-01", (string)h[0]["GjDate"]);
            Assert.Equal("总公司", (string)h[0]["BUName"]);
        }

        [Fact]
        public void Crm5_assign_saler_moves_the_opportunity_and_records_the_handover()
        {
            // The user the opportunity is handed to, not an admin.
            Sql("INSERT INTO \"TsUser\" (\"Iid\",\"UserCode\",\"UserName\",\"DepartmentID\",\"IsAdmin\",\"IsDisabeld\") VALUES (9100050,'crm9100050','新顾问',1,0,0)");
            // The opportunity is held by user 1 at Probability 'A'.
            Sql("INSERT INTO \"TrOpportunity\" (\"Iid\",\"ProjID\",\"Buid\",\"UserID\",\"Probability\") VALUES (9100050,9100050,1,1,'A')");
            // The s_Follow option for 'A', scoped to the opportunity's project 9100050, carries
            // Bzts 5, which sets the new ValidDate.
            Sql("INSERT INTO \"TsBizParamOption\" (\"ParamName\",\"ParamValue\",\"ScopeID\",\"Bzts\") VALUES ('s_Follow','A',9100050,5)");
            // Called before the customer link exists, so the call fails on the missing customer.
            Assert.Equal("no found Customer", (string)Get("CRMBiz/AssignSaler?oppid=9100050&userid=9100050")["msg"]);
            Sql("INSERT INTO \"TrOpp2Cst\" (\"OppID\",\"CstID\") VALUES (9100050,9100050)");
            Sql("INSERT INTO \"TrCstAttach\" (\"Iid\",\"CstID\",\"UserID\") VALUES (9100050,9100050,1)");
            // With the customer linked, an unknown user id fails on the missing saler.
            Assert.Equal("no found new saler.", (string)Get("CRMBiz/AssignSaler?oppid=9100050&userid=9100099")["msg"]);
            Assert.Equal("", (string)Get("CRMBiz/AssignSaler?oppid=9100050&userid=9100050")["msg"]);
            // Ysy takes the new user's name and UserID its id. ValidDate minus today is 5, the
            // Bzts of option 'A'.
            Assert.Equal("新顾问:9100050:5", (string)Sql("SELECT \"Ysy\" || ':' || \"UserID\" || ':' || (CAST(\"ValidDate\" AS date) - current_date) FROM \"TrOpportunity\" WHERE \"Iid\" = 9100050"));
            // The customer's attachment row moves to the new user as well.
            Assert.Equal(9100050, Convert.ToInt32(Sql("SELECT \"UserID\" FROM \"TrCstAttach\" WHERE \"Iid\" = 9100050")));
            // The handover is written to TrOpp2Fpjl with the new user's name.
            Assert.Equal("新顾问", (string)Sql("SELECT \"New_Ysy\" FROM \"TrOpp2Fpjl\" WHERE \"OppID\" = 9100050"));
            Assert.Equal("no found TrOpportunity", (string)Get("CRMBiz/AssignSaler?oppid=9100099&userid=1")["msg"]);
        }

        [Fact]
        public void Crm6_contacts_and_relations_are_replaced_and_listed()
        {
            Sql("INSERT INTO \"TrCustomer\" (\"Iid\",\"CstName\") VALUES (9100060,'甲'),(9100061,'乙')");
            // The second contact has no MobileTel; IsPrimary 1 marks it as the main one.
            var r = Post("CRMBiz/SaveBargainContact", "{\"cstid\":9100060,\"contacts\":[{\"ContName\":\"王五\",\"MobileTel\":\"1\"},{\"ContName\":\"赵六\",\"IsPrimary\":1}]}");
            Assert.Equal("", (string)r["msg"]);
            var c = List("CRMBiz/GetContactLst?cstid=9100060");
            Assert.Equal(2, c.Count);
            // The missing mobile is listed as an empty string, not null.
            Assert.Equal("", (string)c[1]["MobileTel"]);
            // An unknown customer id is refused even when the contact list is empty.
            Assert.Equal("没有客户", (string)Post("CRMBiz/SaveBargainContact", "{\"cstid\":9100099,\"contacts\":[]}")["msg"]);

            // The relation joins customer 9100060 to 9100061, and the list below resolves both ids
            // to names.
            host.PostJson("CRMBiz/SaveCstRelation", "{\"cstid\":9100060,\"rels\":[{\"CstID1\":9100060,\"CstID2\":9100061,\"Relation\":\"夫妻\"}]}");
            var rel = List("CRMBiz/GetCstRelationLst?cstid=9100060");
            Assert.Equal("乙", (string)rel[0]["CstName2"]);
            Assert.Equal("甲", (string)rel[0]["CstName1"]);
            Assert.Equal("[]", host.GetText("CRMBiz/GetContactLst?cstid=9100099"));

            Sql("INSERT INTO \"TrCstAttach\" (\"Iid\",\"CstID\",\"IsGuid\") VALUES (9100060,9100060,0)");
            // SaveCstAttr answers through jm/return and sets the attachment row's IsGuid from 0 to
            // 1.
            Assert.Equal("true", Ret("CRMBiz/SaveCstAttr", "{\"xm\":{\"Iid\":9100060,\"IsGuid\":1}}"));
            Assert.Equal(1, Convert.ToInt32(Sql("SELECT \"IsGuid\" FROM \"TrCstAttach\" WHERE \"Iid\" = 9100060")));
        }

        [Fact]
        public void Crm7_region_pickers_start_with_a_blank_row()
        {
            Sql("INSERT INTO \"TrProvince\" (\"ProvinceID\",\"ProvinceName\") VALUES (9100070,'粤'),(9100071,'湘'),(9100072,'桂'),(9100073,'闽')");
            Sql("INSERT INTO \"TrCity\" (\"CityID\",\"CityName\",\"ProvinceID\") VALUES (9100070,'深圳',9100070)");
            Sql("INSERT INTO \"TrDistrict\" (\"DistrictID\",\"DistrictName\",\"CityID\") VALUES (9100070,'南山',9100070)");
            var provinces = List("CRMBiz/GetProvinceLst");
            // The first province row has Iid 0, the blank entry.
            Assert.Equal(0, (int)provinces[0]["Iid"]);
            Assert.Contains(provinces, p => (string)p["Name"] == "粤");
            // For country 外国 only the blank row comes back; none of the seeded provinces is
            // listed.
            Assert.Equal(1, List("CRMBiz/GetProvinceLst?country=外国").Count);
            // Cities are looked up by province name and districts by city name, not by id.
            Assert.Contains("深圳", host.GetText("CRMBiz/GetCityLst?province=粤"));
            Assert.Contains("南山", host.GetText("CRMBiz/GetDistrictLst?city=深圳"));
        }

        [Fact]
        public void Crm8_option_lists_are_scoped_and_led_by_a_blank_entry()
        {
            // Options are keyed by ParamName and ScopeID: a reason and an area under 9100080, and
            // another area under 9100081.
            Sql("INSERT INTO \"TsBizParamOption\" (\"ParamName\",\"ParamValue\",\"ParamCode\",\"ScopeID\") VALUES ('s_ReasonSort','价格','1',9100080),('s_DemandArea','90平','1',9100080),('s_DemandArea','旧','2',9100081)");
            // The scope's reason option is listed first, with no blank before it; an unknown scope
            // gives [].
            Assert.Equal("价格", (string)List("CRMBiz/GetReasonSortLst?ouid=9100080")[0]["text"]);
            Assert.Equal("[]", host.GetText("CRMBiz/GetReasonSortLst?ouid=9100099"));
            var mj = host.GetText("CRMBiz/GetXqMjLst?projid=9100080");
            // The area list for project 9100080 has two entries and shows 90平 under the Text key.
            Assert.Equal(2, JArray.Parse(mj).Count);
            Assert.Contains("\"Text\":\"90平\"", mj);
            Sql("INSERT INTO \"TrBank\" (\"Iid\",\"BankName\",\"BankCode\",\"Buid\",\"ProjID\") VALUES (9100080,'建行','01',9100080,1),(9100081,'无','0',9100080,1)");
            // Both banks seeded for unit 9100080 make a list of two.
            Assert.Equal(2, List("CRMBiz/GetBankLst?ouid=9100080").Count);
            // An unknown project still yields exactly one row.
            Assert.Single(List("CRMBiz/GetXqHxLst?projid=9100099"));
            // Each pair is an endpoint stem and a ParamName. The loop seeds one option valued 'v'
            // plus the ParamName under scope 9100082 and expects Get{stem}Lst to return it.
            foreach (var l in new[] { "GfYs:s_Budget", "MtZl:s_Medium", "ProjMtZl:s_ProjMedium", "Gzjg:s_Gzjg", "Gzqs:s_Gzqs", "Jzds:s_Jzds", "HomeArea:s_Area", "MtDl:s_CognizeAve" })
            {
                string[] m = l.Split(':');
                Sql("INSERT INTO \"TsBizParamOption\" (\"ParamName\",\"ParamValue\",\"ScopeID\",\"Parentname\") VALUES (@p0,'v'||@p0,9100082,'')", m[1]);
                // projid and ouid both carry 9100082, so the check holds whichever of them an
                // endpoint scopes by.
                Assert.Contains("v" + m[1], host.GetText("CRMBiz/Get" + m[0] + "Lst?projid=9100082&ouid=9100082"));
            }
            // ty names the ParamName to read, here the s_Budget option seeded in the loop.
            Assert.Contains("vs_Budget", host.GetText("CRMBiz/GetNotRcvFileLst?ouid=9100082&ty=s_Budget"));
            Sql("INSERT INTO \"TrPayForm\" (\"Iid\",\"ProjID\",\"PayformName\") VALUES (9100082,9100082,'按揭')");
            Assert.Equal("按揭", (string)List("CRMBiz/GetProjPayFormLst?projid=9100082")[0]["PayFormName"]);
            // A product type with IfEnd 1 appears in the unscoped demand-type list.
            Sql("INSERT INTO \"TrBuildProductType\" (\"BProductTypeName\",\"IfEnd\") VALUES ('型9100082',1)");
            Assert.Contains("型9100082", host.GetText("CRMBiz/GetXqYtLst"));
        }

        [Fact]
        public void Crm9_work_sheet_rows_are_upserted_and_grant_units_once()
        {
            // No Iid, so this save inserts a row.
            host.PostJson("CRMBiz/SaveBcWork", "{\"works\":[{\"UserID\":9100090,\"Attr1\":\"9100090\",\"Bcfa\":\"日效\"}]}");
            long id = Convert.ToInt64(Sql("SELECT \"Iid\" FROM \"TrBcWork\" WHERE \"UserID\" = 9100090"));
            host.PostJson("CRMBiz/SaveBcWork", "{\"works\":[{\"Iid\":" + id + ",\"UserID\":9100090,\"Attr1\":\"9100090\",\"Bcfa\":\"改\"}]}");
            // string_agg yields one value, so the save with the stored Iid updated that row
            // instead of adding one.
            Assert.Equal("改", (string)Sql("SELECT string_agg(\"Bcfa\", ',') FROM \"TrBcWork\" WHERE \"UserID\" = 9100090"));

            // Attr1 carries the unit id 9100091.
            string works = "{\"works\":[{\"UserID\":9100090,\"Attr1\":\"9100091\"}]}";
            Assert.Equal("", (string)Post("CRMBiz/QxBcWork", works)["msg"]);
            host.PostJson("CRMBiz/CpuBcWork", works);
            host.PostJson("CRMBiz/QxShBcWork", works);
            // After the QxBcWork, CpuBcWork and QxShBcWork calls there is exactly one TrUser2Org
            // row for this user and unit.
            Assert.Equal(1L, Convert.ToInt64(Sql("SELECT COUNT(*) FROM \"TrUser2Org\" WHERE \"UserID\" = 9100090 AND \"BuID\" = 9100091")));
        }

        /// <summary>The action 收入管理/fun/act, so that the named-right checks find it.</summary>
        static void Right(int id, string fun, string act)
        {
            // ON CONFLICT lets tests share the application row. The function and the action both
            // take id, and the action points at the function of that id.
            Sql("INSERT INTO \"TsApplication\" (\"Iid\",\"ApplicationName\") VALUES (9100120,'收入管理') ON CONFLICT DO NOTHING");
            Sql("INSERT INTO \"TsFunction\" (\"Iid\",\"Applicationid\",\"FunctionName\") VALUES (@p0,9100120,@p1)", id, fun);
            Sql("INSERT INTO \"TsAction\" (\"Iid\",\"FunctionID\",\"ActionName\") VALUES (@p0,@p0,@p1)", id, act);
        }

        /// <summary>Signs in as a new user with no station, i.e. no project rights.</summary>
        void LoginWithoutRights(int id)
        {
            // Non-admin, with user code 'crm' plus id. ON CONFLICT DO NOTHING reuses the row if it
            // exists.
            Sql("INSERT INTO \"TsUser\" (\"Iid\",\"UserCode\",\"UserName\",\"DepartmentID\",\"IsAdmin\",\"IsDisabeld\") VALUES (@p0,'crm'||@p0,'无权',1,0,0) ON CONFLICT DO NOTHING", id);
            // From here on the session is this user until the next Login.
            host.Login("crm" + id);
        }

        [Fact]
        public void Crm10_batch_pass_is_saved_listed_and_executed()
        {
            Sale(9100100);
            Sql("INSERT INTO \"TrBatchPass\" (\"Iid\",\"ProjID\",\"PassName\") VALUES (9100100,9100100,'一批')");
            // The fee line moves trade 9100100 from 10000 to 9500 and is marked to pass.
            string batch = "{\"frm\":{\"Iid\":9100100,\"ProjID\":9100100,\"PassName\":\"二批\"},\"fees\":[{\"PassId\":9100100,\"TradeID\":9100100,\"Amount\":\"9500\",\"OldAmount\":\"10000\",\"IsPass\":1}]}";
            var saved = Post("CRMBiz/SaveBatchPass", batch);
            // The posted PassName comes back as the batch's Remark.
            Assert.Equal("二批", (string)saved["data"]["Remark"]);
            var lst = List("CRMBiz/GetBatchDsfLst?id=9100100");
            // DiffAmount is OldAmount − Amount, 10000 − 9500 = 500. IsReadOnly is 0 while the
            // batch is unexecuted.
            Assert.Equal(500m, (decimal)lst[0]["DiffAmount"]);
            Assert.Equal(0, (int)lst[0]["IsReadOnly"]);
            var ex = Get("CRMBiz/ExecBatchPass?id=9100100");
            // Execution stamps PassOn with today's date.
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), (string)ex["data"]["PassOn"]);
            // Once executed, the same batch cannot be saved again.
            Assert.Equal("已传递,不能保存.", (string)Post("CRMBiz/SaveBatchPass", batch)["msg"]);
            // A new batch's lines take its id.
            int nid = (int)Post("CRMBiz/SaveBatchPass", batch.Replace("\"Iid\":9100100,", "").Replace("\"PassId\":9100100,", ""))["data"]["BatchPassID"];
            // Dropping "Iid" and "PassId" from the JSON makes a new batch, whose id returns as
            // BatchPassID and lists one line.
            Assert.Single(List("CRMBiz/GetBatchDsfLst?id=" + nid));
            // A save with no fee lines is refused.
            Assert.Equal("没有费用", (string)Post("CRMBiz/SaveBatchPass", "{\"frm\":{\"ProjID\":9100100},\"fees\":[]}")["msg"]);
            Assert.Equal("没找到传递对象", (string)Get("CRMBiz/ExecBatchPass?id=9100199")["msg"]);
            Assert.Equal("没找到批量调整", (string)Get("CRMBiz/GetBatchPassForEdit?id=9100199")["msg"]);
            LoginWithoutRights(9100101);
            // On a batch that exists, a user without the finance right is refused.
            Assert.Equal("不是财务收支，不能操作", (string)Get("CRMBiz/ExecBatchPass?id=9100100")["msg"]);
        }

        [Fact]
        public void Crm11_withheld_receipt_books_receipt_voucher_and_negative_fee()
        {
            Sale(9100110);
            // A 5000 payment fee on the sale's trade; its id is what ids names.
            Sql("INSERT INTO \"TrFee\" (\"Iid\",\"TradeID\",\"ProjID\",\"ItemType\",\"ItemName\",\"Amount\",\"RmbAmount\") VALUES (9100110,9100110,9100110,'款项','按揭款',5000,5000)");
            var form = List("CRMBiz/GetDKGetInForEdit?ids=9100110");
            Assert.Equal("按揭款", (string)form[0]["ItemName"]);
            // Bz reads 人民币, and RoomCode comes from the trade's room.
            Assert.Equal("人民币", (string)form[0]["Bz"]);
            Assert.Equal("R9100110", (string)form[0]["RoomCode"]);

            // Two vouchers and two receipts. The second voucher carries only 7, and the second
            // receipt only a Remark.
            var r = Post("CRMBiz/SaveDKGetIn", "{\"vouch\":[{\"ProjID\":9100110,\"TradeID\":9100110,\"Amount\":\"5000\",\"RmbAmount\":\"5000\",\"IfReport\":\"否\",\"VouchCode\":\"V9100110\"},{\"ProjID\":9100110,\"Amount\":\"7\"}],"
                + "\"getin\":[{\"SaleID\":9100110,\"SaleType\":\"交易\",\"ItemName\":\"按揭款\",\"Amount\":\"5000\",\"RmbAmount\":\"5000\",\"Remark\":\"g9100110\"},{\"Remark\":\"g9100111\"}]}");
            Assert.Equal("", (string)r["msg"]);
            Assert.Equal(1L, Convert.ToInt64(Sql("SELECT COUNT(*) FROM \"TrVoucher\" WHERE \"VouchCode\" = 'V9100110'")));
            Assert.Equal("按揭款", (string)Sql("SELECT \"ItemName\" FROM \"TrGetin\" WHERE \"Remark\" = 'g9100110'"));
            // Each receipt gets a negative 代扣收款 fee with the amount of the voucher at the same
            // position. The first pair gives −5000, and the second receipt, which has no amount,
            // gets −7 from the second voucher.
            Assert.Equal("g9100110:-5000,g9100111:-7", (string)Sql("SELECT string_agg(g.\"Remark\" || ':' || f.\"Amount\", ',' ORDER BY g.\"Remark\") FROM \"TrFee\" f JOIN \"TrGetin\" g ON g.\"Iid\" = f.\"GetinID\" WHERE g.\"Remark\" LIKE 'g91001%' AND f.\"ItemName\" = '代扣收款'"));
            LoginWithoutRights(9100111);
            Assert.Equal("不是财务收支，不能操作", (string)Post("CRMBiz/SaveDKGetIn", "{\"vouch\":[{\"ProjID\":9100110}],\"getin\":[{}]}")["msg"]);
        }

        [Fact]
        public void Crm12_services_are_generated_from_the_project_set_edited_and_removed()
        {
            Sale(9100120);
            Sql("UPDATE \"TrContract\" SET \"QSDate\" = '2026-01-01' WHERE \"Iid\" = 9100120");
            // Action BgnDate with BgnDay 10: a generated service starts 10 days after the
            // contract's QSDate.
            Sql("INSERT INTO \"TrSaleServiceSet\" (\"Iid\",\"ProjID\",\"ServiceItem\",\"Action\",\"BgnDay\") VALUES (9100120,9100120,'合同备案','BgnDate',10)");
            // Two steps; the Sequence 1 step is where a generated service starts.
            Sql("INSERT INTO \"TrSaleServiceProcSet\" (\"Iid\",\"ServiceID\",\"Sequence\",\"ServiceProc\") VALUES (9100120,9100120,1,'未办理'),(9100121,9100120,2,'已备案')");
            Right(9100120, "销售支持", "管理");
            // GenSaleService needs the 收入管理/销售支持/管理 right that Right just created.
            Assert.Equal("", (string)Get("CRMBiz/GenSaleService?contractid=9100120")["msg"]);
            var lst = List("CRMBiz/GetSaleServiceLst?contractid=9100120");
            // QSDate plus 10 days, at the first step's ServiceProc.
            Assert.Equal("2026-01-11", (string)lst[0]["BgnDate"]);
            Assert.Equal("未办理", (string)lst[0]["ServiceProc"]);
            int sid = (int)lst[0]["Iid"];
            // The step list has one row beyond the two seeded steps, hence the − 1.
            Assert.Equal(2, List("CRMBiz/GetSaleServiceProcSetLst?projid=9100120&serviceitem=合同备案").Count - 1);
            Assert.Contains("已备案", host.GetText("CRMBiz/GetSaleServiceProcSet?serviceid=" + sid + "&serviceitem=合同备案"));
            Assert.Equal("BgnDate", (string)List("CRMBiz/GetSaleServiceSet?projid=9100120")[0]["Action"]);

            var dup = Post("CRMBiz/SaveSaleService", "{\"frm\":{\"ProjID\":9100120,\"ContractID\":9100120,\"ServiceItem\":\"合同备案\"}}");
            // An item the contract already has is refused.
            Assert.Equal("已存在的服务.", (string)dup["msg"]);
            var add = Post("CRMBiz/SaveSaleService", "{\"frm\":{\"ProjID\":9100120,\"ContractID\":9100120,\"ServiceItem\":\"按揭贷款\",\"BgnDate\":\"2026-02-01\",\"EndDate\":\"2026-03-01\"}}");
            // A new item with its own dates is saved and returned.
            Assert.Equal("按揭贷款", (string)add["data"]["ServiceItem"]);
            Assert.Equal("", (string)Get("CRMBiz/RemoveSaleService?saleserviceid=" + (int)add["data"]["Iid"])["msg"]);
            // After the removal only the generated service remains.
            Assert.Single(List("CRMBiz/GetSaleServiceLst?contractid=9100120"));
            Assert.Equal("没找到合同", (string)Get("CRMBiz/GetSaleServiceForEdit?saleserviceid=0&contractid=9100199")["msg"]);
            LoginWithoutRights(9100121);
            // Without the right, removal is refused with its own message, and generation names the
            // right it needs.
            Assert.Equal("不是销支，不能删除服务", (string)Get("CRMBiz/RemoveSaleService?saleserviceid=" + sid)["msg"]);
            Assert.Equal("需要收入管理/销售支持/管理", (string)Get("CRMBiz/GenSaleService?contractid=9100120")["msg"]);
        }

        [Fact]
        public void Crm13_service_steps_are_recorded_removed_and_completed()
        {
            Sale(9100130);
            Sql("INSERT INTO \"TrSaleService\" (\"Iid\",\"ContractID\",\"ProjID\",\"ServiceItem\") VALUES (9100130,9100130,9100130,'产权服务')");
            // A saved step comes back with its date, is stored, and becomes the service's
            // ServiceProc.
            var s = Post("CRMBiz/SaveSaleServiceProc", "{\"frm\":{\"SaleServiceID\":9100130,\"ServiceProc\":\"已收件\",\"CompleteDate\":\"2026-05-01\",\"Jbr\":\"甲\"}}");
            Assert.Equal("已收件", (string)s["data"]["ServiceProc"]);
            Assert.Equal("2026-05-01", (string)s["data"]["CompleteDate"]);
            Assert.Equal("已收件", (string)Sql("SELECT \"ServiceProc\" FROM \"TrSaleServiceProc\" WHERE \"Iid\" = @p0", (int)s["data"]["Iid"]));
            var steps = List("CRMBiz/GetSaleServiceProc?saleserviceid=9100130");
            Assert.Equal("产权服务", (string)steps[0]["ServiceItem"]);
            Assert.Equal("已收件", (string)Sql("SELECT \"ServiceProc\" FROM \"TrSaleService\" WHERE \"Iid\" = 9100130"));

            // A second step becomes the service's current one.
            host.PostJson("CRMBiz/SaveSaleServiceProc", "{\"frm\":{\"SaleServiceID\":9100130,\"ServiceProc\":\"已办证\",\"CompleteDate\":\"2026-05-02\"}}");
            int last = Convert.ToInt32(Sql("SELECT MAX(\"Iid\") FROM \"TrSaleServiceProc\" WHERE \"SaleServiceID\" = 9100130"));
            Assert.Equal("", (string)Get("CRMBiz/RemoveSaleServiceProc?saleserviceprocid=" + last)["msg"]);
            // Removing the latest step sets ServiceProc back to the step that remains.
            Assert.Equal("已收件", (string)Sql("SELECT \"ServiceProc\" FROM \"TrSaleService\" WHERE \"Iid\" = 9100130"));
            host.GetText("CRMBiz/RemoveSaleServiceProc?saleserviceprocid=" + (int)steps[0]["Iid"]);
            // With no steps left, ServiceProc is null, and the removal is logged with UserOpr 删除.
            Assert.Null(Sql("SELECT \"ServiceProc\" FROM \"TrSaleService\" WHERE \"Iid\" = 9100130") as string);
            Assert.Equal("删除", (string)Sql("SELECT \"UserOpr\" FROM \"TrSaleServiceRecord\" WHERE \"SaleServiceID\" = 9100130"));
            // An unknown step id and an unknown service each get their own message.
            Assert.Equal("no found TrSaleServiceProc", (string)Get("CRMBiz/RemoveSaleServiceProc?saleserviceprocid=9100199")["msg"]);
            Assert.Equal("没找到服务", (string)Post("CRMBiz/SaveSaleServiceProc", "{\"frm\":{\"SaleServiceID\":9100199}}")["msg"]);
        }

        [Fact]
        public void Crm13_completing_the_last_open_step_fulfils_the_service()
        {
            // The service starts at CurrProcOrder 0 with a two-step set, ProcOrder 1 and 2. A proc
            // row already exists for step 收件.
            Sql("INSERT INTO \"TrSaleService\" (\"Iid\",\"ProjID\",\"ServiceItem\",\"CurrProcOrder\") VALUES (9100135,9100135,'产权服务',0)");
            Sql("INSERT INTO \"TrSaleServiceProcSet\" (\"Iid\",\"ServiceID\",\"ProcID\",\"ProcName\",\"ProcOrder\",\"ProcDay\") VALUES (9100135,9100135,'收件','收件',1,5),(9100136,9100135,'领证','领证',2,10)");
            Sql("INSERT INTO \"TrSaleServiceProc\" (\"Iid\",\"SaleServiceID\",\"ServiceProc\",\"ProcID\") VALUES (9100135,9100135,'收件','收件')");
            // Completes the 收件 row without naming a Jbr.
            host.PostJson("CRMBiz/SaveSetProcComplete", "{\"jm\":{\"msg\":\"\"},\"ent\":{\"Iid\":9100135,\"SaleServiceID\":9100135,\"ServiceProc\":\"收件\",\"CompleteDate\":\"2026-05-01\"}}");
            // Afterwards CurrProcOrder is 1, IsFullFill is 1 and ServiceProc reads 完成.
            Assert.Equal("1:1:完成", (string)Sql("SELECT \"CurrProcOrder\" || ':' || \"IsFullFill\" || ':' || \"ServiceProc\" FROM \"TrSaleService\" WHERE \"Iid\" = 9100135"));
            // Jbr is filled with the logged-in user's name.
            Assert.Equal("管理员", (string)Sql("SELECT \"Jbr\" FROM \"TrSaleServiceProc\" WHERE \"Iid\" = 9100135"));

            // A project whose step set is at the payment step marks the posted service paid.
            Sql("INSERT INTO \"TrSaleService\" (\"Iid\",\"ProjID\",\"ServiceItem\") VALUES (9100137,9100137,'收件缴费'),(9100138,9100137,'收件缴费')");
            // The step set with ProcID 缴费 hangs on ServiceID 9100137 only, not on 9100138.
            Sql("INSERT INTO \"TrSaleServiceProcSet\" (\"Iid\",\"ServiceID\",\"ProcID\") VALUES (9100137,9100137,'缴费')");
            string fee = "{\"frm\":{\"Iid\":9100137,\"ProjID\":9100137,\"ServiceItem\":\"收件缴费\"}}";
            // For the service with the set, the reply is this message rather than an empty msg.
            Assert.Equal("已完成缴费.", (string)Post("CRMBiz/SaveSetFee", fee)["msg"]);
            // Another service of the project, with no step set of its own, stays where it is.
            Assert.Equal("", (string)Post("CRMBiz/SaveSetFee", fee.Replace("9100137,\"ProjID", "9100138,\"ProjID"))["msg"]);
            // The Replace before this changes only the Iid, since the matched text ends at ProjID,
            // so ProjID stays 9100137. A null ServiceProc makes 9100138's concatenation null, and
            // string_agg skips it, so only 9100137 is listed, at 缴费.
            Assert.Equal("9100137:缴费", (string)Sql("SELECT string_agg(\"Iid\" || ':' || \"ServiceProc\", ',') FROM \"TrSaleService\" WHERE \"ProjID\" = 9100137"));
        }

        [Fact]
        public void Crm14_progress_sheet_is_saved_per_item_and_reset()
        {
            Sale(9100140);
            Sql("INSERT INTO \"TrSaleService\" (\"Iid\",\"ContractID\",\"ProjID\",\"ServiceItem\",\"AjState\") VALUES (9100140,9100140,9100140,'按揭银行','办理中')");
            // ent names the contract (as a string) and the item; frm carries the progress fields
            // for service 9100140.
            host.PostJson("CRMBiz/SaveSetProc", "{\"jm\":{\"msg\":\"\"},\"ent\":{\"ContractID\":\"9100140\",\"ServiceItem\":\"按揭银行\"},\"frm\":{\"SaleServiceID\":9100140,\"ServiceMemo\":\"已面签\",\"AjBank\":\"建行\",\"AjTotal\":\"300000\"}}");
            var v = Get("CRMBiz/GetVesSaleServiceForEdit?saleserviceid=9100140");
            Assert.Equal("已面签", (string)v["data"]["ServiceMemo"]);
            Assert.Equal("建行", (string)v["data"]["AjBank"]);

            // Renamed to 按揭贷款 with Ajhth set, the service is then saved with only its ids.
            Sql("UPDATE \"TrSaleService\" SET \"ServiceItem\" = '按揭贷款', \"Ajhth\" = 'H1' WHERE \"Iid\" = 9100140");
            var reset = Post("CRMBiz/SaveVesSaleService", "{\"frm\":{\"SaleServiceID\":9100140,\"ProjID\":9100140}}");
            Assert.Equal("", (string)reset["msg"]);
            // The concatenation is "", not null, so both Ajhth and AjState are empty strings after
            // the save; a null in either would null the whole expression.
            Assert.Equal("", (string)Sql("SELECT \"Ajhth\" || \"AjState\" FROM \"TrSaleService\" WHERE \"Iid\" = 9100140"));
            Assert.Equal("没找到服务", (string)Get("CRMBiz/GetVesSaleServiceForEdit?saleserviceid=9100199")["msg"]);
            LoginWithoutRights(9100141);
            // Without the sales-support right the same save is refused.
            Assert.Equal("不是销支，不能删除服务", (string)Post("CRMBiz/SaveVesSaleService", "{\"frm\":{\"SaleServiceID\":9100140,\"ProjID\":9100140}}")["msg"]);
        }

        [Fact]
        public void Crm15_16_fee_request_is_saved_submitted_approved_and_executed()
        {
            Sale(9100150);
            // The contract number and active status that the fee list shows.
            Sql("UPDATE \"TrContract\" SET \"ContractNO\" = 'HT9100150', \"Status\" = '激活' WHERE \"Iid\" = 9100150");
            Sql("UPDATE \"TrTrade\" SET \"CstAllName\" = '钱七' WHERE \"Iid\" = 9100150");
            // A collected 契税 fee of 3000 with RmbYe 0.
            Sql("INSERT INTO \"TrFee\" (\"Iid\",\"TradeID\",\"ProjID\",\"ItemType\",\"ItemName\",\"Amount\",\"RmbAmount\",\"RmbYe\") VALUES (9100150,9100150,9100150,'代收','契税',3000,3000,0)");
            // SaveDsQkd checks the 收支管理/权证管理 right.
            Right(9100150, "收支管理", "权证管理");
            var fees = List("CRMBiz/GetDsfeesLst?projid=9100150&items=契税&fees=0");
            Assert.Equal("HT9100150", (string)fees[0]["ContractNO"]);
            // Passing the fee's own id in fees leaves nothing to list.
            Assert.Equal("[]", host.GetText("CRMBiz/GetDsfeesLst?projid=9100150&items=契税&fees=9100150"));

            // SaveDsQkd takes qkd.-prefixed form fields, with the fee ids in fees.
            var saved = JObject.Parse(host.PostText("CRMBiz/SaveDsQkd", new System.Collections.Generic.Dictionary<string, string> { { "qkd.ProjID", "9100150" }, { "qkd.BuID", "1" }, { "qkd.Service", "代缴契税" }, { "fees", "9100150" } }));
            Assert.Equal("", (string)saved["msg"]);
            int id = (int)saved["data"]["Iid"];
            Assert.Equal("代缴契税", (string)saved["data"]["Service"]);
            // Request lines read the customer name from the trade's CstAllName.
            Assert.Equal("钱七", (string)List("CRMBiz/GetDsfeeQkMxLst?id=" + id)[0]["CstName"]);

            // Approval before submission is refused.
            Assert.Equal("没找到可审核的请款单", (string)Get("CRMBiz/ApproveDsQkd?qkdid=" + id + "&result=OK")["msg"]);
            Assert.Equal("", (string)Get("CRMBiz/SubmitDsQkd?qkdid=" + id)["msg"]);
            // Submission sets QkSpStatus to 审核中, and a second submission is refused.
            Assert.Equal("审核中", (string)Sql("SELECT \"QkSpStatus\" FROM \"TrDsfeeQkd\" WHERE \"Iid\" = @p0", id));
            Assert.Equal("没找到可以提交的请款单", (string)Get("CRMBiz/SubmitDsQkd?qkdid=" + id)["msg"]);
            // A submitted request can no longer be saved.
            Assert.Equal("已提交,不能保存.", (string)JObject.Parse(host.PostText("CRMBiz/SaveDsQkd", new System.Collections.Generic.Dictionary<string, string> { { "qkd.Iid", id.ToString() }, { "qkd.ProjID", "9100150" }, { "fees", "9100150" } }))["msg"]);
            // The execution form needs an approved request.
            Assert.Equal("请款单未审核", (string)Get("CRMBiz/GetDsQkdForExec?qkdid=" + id)["msg"]);
            // result=OK moves the request to 已审核.
            Get("CRMBiz/ApproveDsQkd?qkdid=" + id + "&result=OK");
            Assert.Equal("已审核", (string)Sql("SELECT \"QkSpStatus\" FROM \"TrDsfeeQkd\" WHERE \"Iid\" = @p0", id));

            // CRM-16: execution reads the approved request and books a transfer voucher.
            Assert.Equal(3000m, (decimal)Get("CRMBiz/GetDsQkdForExec?qkdid=" + id)["data"]["Amount"]);
            // The execution lines show the contract number of the single fee.
            var mx = List("CRMBiz/GetDsQkdMxForExec?qkdid=" + id);
            Assert.Equal("HT9100150", (string)mx[0]["ContractNO"]);
            Assert.Single(List("CRMBiz/GetDsQkdForExecMx?qkdid=" + id));
            // One line with Result −1 executes the request: IsExcutive becomes 1 and a 划拨单 voucher
            // of 3000 is booked.
            var ex = Post("CRMBiz/SaveDsQkdExec", "{\"frm\":{\"DsfeeQkdID\":" + id + ",\"BuID\":1,\"ProjID\":9100150},\"mx\":[{\"Result\":-1,\"Amount\":\"3000\"}]}");
            Assert.Equal(1, (int)ex["data"]["IsExcutive"]);
            Assert.Equal(3000m, Convert.ToDecimal(Sql("SELECT \"PosAmount\" FROM \"TrVoucher\" WHERE \"DsfeeQkdID\" = @p0 AND \"VouchType\" = '划拨单'", id)));
            // Once executed, the request can no longer be rejected with result=NG.
            Assert.Equal("已执行的请款单", (string)Get("CRMBiz/ApproveDsQkd?qkdid=" + id + "&result=NG")["msg"]);
            // An unknown voucher id gives [].
            Assert.Equal("[]", host.GetText("CRMBiz/GetGetinForDsQkdMx?vouchid=9100199"));

            LoginWithoutRights(9100151);
            // Execution needs an admin, and saving needs the 权证管理 right.
            Assert.Equal("不是管理员，不能操作", (string)Post("CRMBiz/SaveDsQkdExec", "{\"frm\":{\"DsfeeQkdID\":" + id + ",\"BuID\":1},\"mx\":[]}")["msg"]);
            Assert.Equal("需要权证管理权限", (string)JObject.Parse(host.PostText("CRMBiz/SaveDsQkd", new System.Collections.Generic.Dictionary<string, string> { { "qkd.ProjID", "9100150" }, { "fees", "9100150" } }))["msg"]);
        }

        [Fact]
        public void Crm17_read_out_data_of_order_contract_and_receipt()
        {
            Sql("INSERT INTO \"TkProject\" (\"Iid\",\"Buid\",\"BuID\",\"ProjShortName\") VALUES (9100170,1,1,'短名')");
            // BldArea 100 and YardArea 20, read back as SdArea.
            Sql("INSERT INTO \"TrRoom\" (\"Iid\",\"ProjID\",\"RoomCode\",\"Room\",\"BldArea\",\"YardArea\") VALUES (9100170,9100170,'R9100170','9100170-101',100,20)");
            // The temporary order names pay form 一次性, matched to TrPayForm by name within the
            // project.
            Sql("INSERT INTO \"TrOrderTmp\" (\"Iid\",\"ProjID\",\"RoomID\",\"PayForm1\") VALUES (9100170,9100170,9100170,'一次性')");
            Sql("INSERT INTO \"TrPayForm\" (\"Iid\",\"ProjID\",\"PayformName\",\"PayFormType\") VALUES (9100170,9100170,'一次性','全款')");
            Sql("INSERT INTO \"TrOrderFeeTmp\" (\"OrderID\",\"ItemName\",\"Sequence\") VALUES (9100170,'定金',1)");
            Sql("INSERT INTO \"TrPayDetail\" (\"PayFormID\",\"ItemName\",\"Amount\") VALUES (9100170,'定金',20000)");
            // SdArea is building plus yard area: 100 + 20 = 120.
            Assert.Equal(120m, (decimal)Get("CRMBiz/GetOrderTmp?id=9100170")["SdArea"]);
            // PayDetailAmount comes from the pay form's detail with the same ItemName, 定金.
            Assert.Equal(20000m, (decimal)List("CRMBiz/GetOrderTmpFee?id=9100170")[0]["PayDetailAmount"]);

            Sql("INSERT INTO \"TrRgsDetail\" (\"OrderID\",\"Room\") VALUES (9100170,'9100170-101')");
            Sql("INSERT INTO \"TrOrder\" (\"Iid\",\"RoomID\",\"TradeID\",\"CjTotal\") VALUES (9100170,9100170,9100170,600000)");
            Sql("INSERT INTO \"TrContract\" (\"Iid\",\"RoomID\",\"TradeID\",\"ProjID\",\"PayformName\",\"HtTotal\") VALUES (9100170,9100170,9100170,9100170,'一次性',600000)");
            Sql("INSERT INTO \"TrTrade\" (\"Iid\",\"RoomID\",\"CstID1\") VALUES (9100170,9100170,9100170)");
            Sql("INSERT INTO \"TrCustomer\" (\"Iid\",\"CstName\",\"CardID\") VALUES (9100170,'孙八','C9100170')");
            Sql("INSERT INTO \"TrTrade2Cst\" (\"TradeID\",\"CstID\",\"IsMainLinkMan\") VALUES (9100170,9100170,1)");
            Sql("INSERT INTO \"TrFee\" (\"Iid\",\"TradeID\",\"ItemName\",\"Amount\",\"Sequence\") VALUES (9100170,9100170,'定金',20000,1)");
            // GetOrder and GetContract return bare objects, not msg/data.
            Assert.Equal(9100170, (int)Get("CRMBiz/GetOrder?id=9100170")["RoomID"]);
            var c = Get("CRMBiz/GetContract?id=9100170");
            // PayFormType comes from the TrPayForm row matched by the contract's PayformName.
            Assert.Equal("全款", (string)c["PayFormType"]);
            Assert.Equal("孙八", (string)c["Csts"][0]["CstName"]);
            Assert.Equal(20000m, (decimal)c["Pfms"][0]["PayDetailAmount"]);
            // An unknown contract serializes as the literal null.
            Assert.Equal("null", host.GetText("CRMBiz/GetContract?id=9100199"));

            // A receipt voucher; the TrGetin row below shares its AppID.
            Sql("INSERT INTO \"TrVoucher\" (\"Iid\",\"IsInApp\",\"AppID\",\"HiddenState\",\"VouchState\",\"VouchType\",\"SaleID\",\"RoomID\",\"ProjID\") VALUES (9100171,8,9100171,0,0,'收款单',9100170,9100170,9100170)");
            Sql("INSERT INTO \"TrGetin\" (\"Iid\",\"AppID\",\"BeforeRmbYe\",\"ItemName\") VALUES (9100171,9100171,20000,'定金')");
            var r = Get("CRMBiz/GetRecept?id=9100171");
            // Identity is the CardID of the sale's customer.
            Assert.Equal("C9100170", (string)r["Identity"]);
            // Je is the receipt's BeforeRmbYe, 20000.
            Assert.Equal(20000m, (decimal)r["GetIns"][0]["Je"]);
            // An unknown receipt gives [].
            Assert.Equal("[]", host.GetText("CRMBiz/GetRecept?id=9100199"));
        }

        static long Long(string sql, params object[] args) => Convert.ToInt64(Sql(sql, args));

        [Fact]
        public void Crm3_5_instance_edit_and_forced_allocation_of_an_opportunity()
        {
            Sql("INSERT INTO \"TrCustomer\" (\"Iid\",\"CstName\",\"MobileTel\") VALUES (9100035,'吴一','13900035000')");
            Sql("INSERT INTO \"TrOpportunity\" (\"Iid\",\"ProjID\",\"Buid\",\"UserID\",\"IsDj\") VALUES (9100035,9100035,1,1,0)");
            Sql("INSERT INTO \"TrCstAttach\" (\"Iid\",\"CstID\",\"ProjID\",\"UserID\") VALUES (9100035,9100035,9100035,1)");
            // entdf sends form-level values as Key/Value pairs (DfNum 2 and GjDate). frm carries
            // the edited customer with its demand lines in Xq, and opp names the opportunity.
            string form = "{\"entdf\":[{\"Key\":\"DfNum\",\"Value\":2},{\"Key\":\"GjDate\",\"Value\":\"2026-12-02\"}],\"frm\":{\"CstID\":9100035,\"CstName\":\"吴一\",\"MobileTel\":\"13900035001\",\"OfficeTel\":\"88000001\",\"HomeTelQh\":\"0755\",\"Xq\":[{\"XqYt\":\"商铺\",\"XqMj\":\"50\"}]},"
                + "\"opp\":{\"Iid\":9100035,\"ProjID\":9100035,\"Buid\":1}}";
            // The edit stores the new mobile and area code on customer 9100035.
            Assert.Equal("true", Ret("CRMBiz/UpdOppMrg", form));
            Assert.Equal("13900035001:0755", (string)Sql("SELECT \"MobileTel\" || ':' || \"HomeTelQh\" FROM \"TrCustomer\" WHERE \"Iid\" = 9100035"));
            // LFCount takes the DfNum of 2.
            Assert.Equal(2L, Long("SELECT \"LFCount\" FROM \"TrOpportunity\" WHERE \"Iid\" = 9100035"));
            Assert.Equal("商铺", (string)Sql("SELECT \"XqYt\" FROM \"TrOpp2Xq\" WHERE \"OppID\" = 9100035"));
            // The mobile now belongs to a customer, so the same edit is refused.
            Assert.Equal("false", Ret("CRMBiz/UpdOppMrg", form, "该移动电话或身份证号已被"));

            Sql("INSERT INTO \"TsUser\" (\"Iid\",\"UserCode\",\"UserName\",\"DepartmentID\",\"IsAdmin\",\"IsDisabeld\") VALUES (9100036,'crm9100036','接手',1,0,0)");
            // osaler and nsaler name the current and the receiving user.
            Assert.Equal("true", Ret("CRMBiz/FpToXsry", "{\"opp\":{\"Iid\":9100035,\"CstID\":9100035,\"ProjID\":9100035},\"osaler\":{\"Iid\":1,\"UserName\":\"管理员\"},\"nsaler\":{\"Iid\":9100036,\"UserName\":\"接手\"}}"));
            // Ywy takes the new user's name, OldSaler the old one, and FpCs counts one handover.
            Assert.Equal("接手:管理员:1", (string)Sql("SELECT \"Ywy\" || ':' || \"OldSaler\" || ':' || \"FpCs\" FROM \"TrOpportunity\" WHERE \"Iid\" = 9100035"));
            // The customer's attachment row moves to the receiving user.
            Assert.Equal(9100036L, Long("SELECT \"UserID\" FROM \"TrCstAttach\" WHERE \"Iid\" = 9100035"));
            // An unknown CstID is refused with its own message.
            Assert.Equal("false", Ret("CRMBiz/FpToXsry", "{\"opp\":{\"Iid\":9100035,\"CstID\":9100099},\"osaler\":{},\"nsaler\":{}}", "未找到客户资料"));
        }

        [Fact]
        public void Crm18_area_difference_is_configured_cancelled_and_undone()
        {
            // Room areas of 92 inner and 102 building, each 2 above the contract's 90 and 100.
            Sql("INSERT INTO \"TrRoom\" (\"Iid\",\"ProjID\",\"TnArea\",\"BldArea\") VALUES (9100180,9100180,92,102)");
            // The contract is already audited: BcShDate and BcShr are set.
            Sql("INSERT INTO \"TrContract\" (\"Iid\",\"RoomID\",\"TradeID\",\"Buid\",\"TnArea\",\"BldArea\",\"RmbHtTotal\",\"BcShDate\",\"BcShr\") VALUES (9100180,9100180,9100180,1,90,100,900000,now(),'审核人')");
            // An area-difference scheme under unit 1 in 套内模式.
            Sql("INSERT INTO \"TrAreaBcFaSet\" (\"FaName\",\"FaType\",\"Buid\") VALUES ('A9100180','套内模式',1)");
            Assert.Equal("true", Ret("CRMBiz/CfgBcFa", "{\"frm\":{\"entList\":[{\"ContractID\":9100180,\"Bcfa\":\"A9100180\"}]}}"));
            // 20000 equals the inner-area gain priced at the contract's inner rate: (92 − 90) ×
            // (900000 / 90) = 2 × 10000.
            Assert.Equal(20000m, Convert.ToDecimal(Sql("SELECT \"RoomBcTotal\" FROM \"TrBcWork\" WHERE \"ContractID\" = 9100180")));
            Assert.Equal("true", Ret("CRMBiz/CfgFa", "{\"frm\":{\"entList\":[{\"ContractID\":9100180,\"Bcfa\":\"B\",\"RmbBcTotal\":\"5\",\"HtBctotal\":\"6\"}]}}"));
            // CfgFa writes Bcfa and RmbBcTotal as posted.
            Assert.Equal("B:5", (string)Sql("SELECT \"Bcfa\" || ':' || \"RmbBcTotal\" FROM \"TrBcWork\" WHERE \"ContractID\" = 9100180"));
            // Before execution BcTurnRoom is refused, while BcCancel is accepted.
            Assert.Equal("false", Ret("CRMBiz/BcTurnRoom", "{\"w\":{\"ContractID\":9100180}}", "未执行 不能取消"));
            Assert.Equal("true", Ret("CRMBiz/BcCancel", "{\"w\":{\"ContractID\":9100180}}"));
            // BcCancel clears BcShr.
            Assert.Null(Sql("SELECT \"BcShr\" FROM \"TrContract\" WHERE \"Iid\" = 9100180") as string);

            // BcJbDate marks the difference as executed.
            Sql("UPDATE \"TrContract\" SET \"BcJbDate\" = now() WHERE \"Iid\" = 9100180");
            Sql("INSERT INTO \"TrBczlmx\" (\"ContractID\",\"BcAmount\",\"IsHistory\") VALUES (9100180,1250.50,0)");
            // A 补差款 fee of 1250.50 matching the detail row, and another fee of 100.
            Sql("INSERT INTO \"TrFee\" (\"Iid\",\"TradeID\",\"ItemName\",\"RmbAmount\") VALUES (9100180,9100180,'补差款',1250.50),(9100181,9100180,'房款',100)");
            // Once executed, BcCancel is refused.
            Assert.Equal("false", Ret("CRMBiz/BcCancel", "{\"w\":{\"ContractID\":9100180}}", "已执行 不能取消"));
            Assert.Equal("true", Ret("CRMBiz/BcTurnRoom", "{\"w\":{\"ContractID\":9100180}}"));
            // BcTurnRoom negates the current detail row: 1250.50 becomes −1250.50.
            Assert.Equal(-1250.50m, Convert.ToDecimal(Sql("SELECT \"BcAmount\" FROM \"TrBczlmx\" WHERE \"ContractID\" = 9100180 AND \"IsHistory\" = 0")));
            // The trade's fee balances sum to 100, the other fee's amount, so the difference fee
            // adds nothing.
            Assert.Equal(100m, Convert.ToDecimal(Sql("SELECT SUM(\"RmbYe\") FROM \"TrFee\" WHERE \"TradeID\" = 9100180")));
            // An unknown contract is refused.
            Assert.Equal("false", Ret("CRMBiz/CfgBcFa", "{\"frm\":{\"entList\":[{\"ContractID\":9100199}]}}", "no found contract"));
        }

        [Fact]
        public void Crm19_commission_is_submitted_checked_cancelled_and_flagged()
        {
            // TotalCommission is stored as the text '8000'.
            Sql("INSERT INTO \"TrContract\" (\"Iid\",\"TotalCommission\",\"Htbh\") VALUES (9100190,'8000','HT190')");
            Sql("INSERT INTO \"TrYjjs\" (\"Iid\",\"ContractID\",\"Buid\",\"IsSubmit\",\"IsFinished\",\"YwRefGw\",\"OppID\") VALUES (9100190,9100190,1,0,0,9100190,9100190)");
            Sql("INSERT INTO \"TsPrjCqgl\" (\"Iid\",\"RefKey\",\"UserID\",\"IsDzhyGu\") VALUES (9100190,'别名',1,0)");
            // frm1 carries Yj 300 and the department; frm3 carries the commission row ids, Sum
            // 1000 and the contract ids.
            Assert.Equal("true", Ret("CRMBiz/ShCom", "{\"frm1\":{\"IsTwo\":1,\"Yj\":\"300\",\"RefDept\":\"一部\"},\"frm2\":{},\"frm3\":{\"Iid\":[9100190],\"Sum\":\"1000\",\"Chuan\":\"200\",\"Conid\":[9100190]}}"));
            // SubmitYj takes Sum 1000, lpYj takes Yj 300, XcYj the contract's TotalCommission
            // 8000, and IsSubmit becomes 1.
            Assert.Equal("1000:300:8000:1", (string)Sql("SELECT \"SubmitYj\" || ':' || \"lpYj\" || ':' || \"XcYj\" || ':' || \"IsSubmit\" FROM \"TrYjjs\" WHERE \"Iid\" = 9100190"));
            Assert.Equal("一部", (string)Sql("SELECT \"SjRefDeptJs\" FROM \"TrContract\" WHERE \"Iid\" = 9100190"));
            // CheckAd sets the IsDzhyGu flag on TsPrjCqgl row 9100190 from 0 to 1.
            Assert.Equal("true", Ret("CRMBiz/CheckAd", "{\"frm2\":{},\"frm1\":{\"Iid\":[9100190]}}"));
            Assert.Equal(1L, Long("SELECT \"IsDzhyGu\" FROM \"TsPrjCqgl\" WHERE \"Iid\" = 9100190"));

            // The opportunity and room that the cancellation reads.
            Sql("INSERT INTO \"TrOpportunity\" (\"Iid\",\"RoomID\",\"CstName\") VALUES (9100190,9100190,'周九')");
            Sql("INSERT INTO \"TrRoom\" (\"Iid\",\"ProjID\") VALUES (9100190,1)");
            // d names the acting user.
            Assert.Equal("true", Ret("CRMBiz/JfCancel", "{\"frm\":{\"Iid\":9100190,\"OppID\":9100190,\"ContractID\":9100190},\"d\":{\"Iid\":1,\"UserName\":\"管理员\"}}"));
            // IsSubmit returns to 0, and two SysTracking rows are written for the bill.
            Assert.Equal(0L, Long("SELECT \"IsSubmit\" FROM \"TrYjjs\" WHERE \"Iid\" = 9100190"));
            Assert.Equal(2L, Long("SELECT COUNT(*) FROM \"SysTracking\" WHERE \"BillIid\" = 9100190"));
            // A second cancel, now unsettled, is refused.
            Assert.Equal("false", Ret("CRMBiz/JfCancel", "{\"frm\":{\"Iid\":9100190},\"d\":{\"Iid\":1}}", "未结算 不能取消"));

            // Two confirmation rows; 9100191 starts with IsBuJf 1.
            Sql("INSERT INTO \"TrYjQrb\" (\"Iid\",\"IsBuJf\",\"IsBuJhcCpltion\",\"IsBuTraFin\") VALUES (9100190,0,0,0),(9100191,1,0,0)");
            // The first call names 9100190 as jhcId and 9100191 as traId.
            host.GetText("CRMBiz/BuJf?isGuid=0&jhcId=9100190&traId=9100191");
            host.GetText("CRMBiz/BuJf?isGuid=0&jhcId=9100191&traId=0");
            // 9100190 ends with IsBuJhcCpltion 1. 9100191 ends with IsBuTraFin 1, and its
            // IsBuJhcCpltion is still 0 after the second call named it as jhcId with traId 0.
            Assert.Equal("1:0,0:1", (string)Sql("SELECT string_agg(\"IsBuJhcCpltion\" || ':' || \"IsBuTraFin\", ',' ORDER BY \"Iid\") FROM \"TrYjQrb\" WHERE \"Iid\" >= 9100190"));
        }

        [Fact]
        public void Crm20_job_plan_is_added_with_lines_and_modified()
        {
            // An empty line list is refused.
            Assert.Equal("false", Ret("CRMBiz/AddFrom", "{\"frm\":{\"Buid\":9100200},\"fm\":{\"FqmxList\":[]}}", "还未添加明细项"));
            // Two lines, each with Buid 0.
            Assert.Equal("true", Ret("CRMBiz/AddFrom", "{\"frm\":{\"Buid\":9100200},\"fm\":{\"FqmxList\":[{\"Buid\":0},{\"Buid\":0}]}}"));
            long job = Long("SELECT MAX(\"Iid\") FROM \"TrJobNew\" WHERE \"Buid\" = 9100200");
            Assert.Equal(2L, Long("SELECT COUNT(*) FROM \"TrJobNewMx\" WHERE \"JobID\" = @p0 AND \"ActDate\" = '9999-12-31'", job));
            long mx = Long("SELECT MIN(\"Iid\") FROM \"TrJobNewMx\" WHERE \"JobID\" = @p0", job);
            // Posts one existing line and one new line (Iid 0); the job's other existing line is
            // not posted.
            Assert.Equal("true", Ret("CRMBiz/ModiFrom", "{\"frm\":{\"Iid\":" + job + ",\"Buid\":9100201},\"fm\":{\"FqmxList\":[{\"Iid\":" + mx + ",\"JobID\":" + job + "},{\"Iid\":0}]}}"));
            // Three lines: the unposted line is kept and one is added.
            Assert.Equal(3L, Long("SELECT COUNT(*) FROM \"TrJobNewMx\" WHERE \"JobID\" = @p0", job));
            // The kept line takes the header's new Buid 9100201.
            Assert.Equal(9100201L, Long("SELECT \"Buid\" FROM \"TrJobNewMx\" WHERE \"Iid\" = @p0", mx));
        }

        [Fact]
        public void Crm21_bank_loan_is_posted_with_voucher_receipt_and_service_step()
        {
            Sql("INSERT INTO \"TrRoom\" (\"Iid\",\"ProjID\",\"No\",\"RoomCode\") VALUES (9100210,9100210,'101','R9100210')");
            Sql("INSERT INTO \"TrTrade\" (\"Iid\",\"RoomID\",\"CstAllName\") VALUES (9100210,9100210,'郑十')");
            Sql("INSERT INTO \"TrContract\" (\"Iid\",\"RoomID\",\"TradeID\",\"ProjID\",\"Status\") VALUES (9100210,9100210,9100210,9100210,'激活')");
            Sql("INSERT INTO \"TrSaleService\" (\"Iid\",\"ContractID\",\"ProjID\",\"ServiceItem\") VALUES (9100210,9100210,9100210,'按揭贷款')");
            // A loan-type fee with its own due date.
            Sql("INSERT INTO \"TrFee\" (\"Iid\",\"TradeID\",\"ItemType\",\"ItemName\",\"RmbAmount\",\"RmbYe\",\"LastDate\") VALUES (9100210,9100210,'贷款类房款','按揭款',300000,300000,'2026-12-01')");
            // A loan fee with no due date takes today's date.
            Sql("INSERT INTO \"TrFee\" (\"Iid\",\"TradeID\",\"ItemType\",\"ItemName\",\"RmbAmount\",\"RmbYe\") VALUES (9100211,9100210,'贷款类房款','公积金',1000,1000)");
            // ent names the sale and carries Tks.
            var lines = Post("CRMBiz/GenAjLines", "{\"ent\":{\"SaleID\":9100210,\"Tks\":\"T\"}}")["data"];
            // One line per loan-type fee of the trade.
            Assert.Equal(2, lines.Count());
            // Zy is built from the trade's CstAllName, the room code and fixed text.
            Assert.Equal("收郑十R9100210银行按揭", (string)lines[0]["Zy"]);
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), (string)lines.Single(l => (string)l["ItemName"] == "公积金")["GetDate"]);
            // Removes the second fee, so the posting below covers only the 按揭款 fee.
            Sql("DELETE FROM \"TrFee\" WHERE \"Iid\" = 9100211");
            Sql("INSERT INTO \"TrInvoiceDetail\" (\"Iid\",\"Status\") VALUES (9100210,'未开')");
            string post = "{\"jm\":{\"msg\":\"\"},\"transaction\":[{\"SaleID\":9100210,\"SaleType\":\"交易\",\"RoomID\":9100210,\"BuID\":1,\"ProjID\":9100210,\"InvoDetailID\":9100210,\"BatchNo\":\"B9100210\",\"InvoNO\":\"N9100210\",\"Kpr\":\"出纳\"}],"
                + "\"getin\":[{\"ItemType\":\"贷款类房款\",\"ItemName\":\"按揭款\",\"Amount\":\"300000\",\"RmbAmount\":\"300000\"}],\"tks\":\"T9100210\"}";
            // transaction names the sale, the invoice detail, the batch, the invoice number and
            // the Kpr; getin holds the loan receipt, and tks the batch tag.
            Assert.Equal("true", Ret("CRMBiz/GenSignFinance", post));
            // The voucher, found by BatchNo, is of type 放款单.
            Assert.Equal("放款单", (string)Sql("SELECT \"VouchType\" FROM \"TrVoucher\" WHERE \"BatchNo\" = 'B9100210'"));
            // The receipt's GetinPC takes tks.
            Assert.Equal(300000m, Convert.ToDecimal(Sql("SELECT \"RmbAmount\" FROM \"TrGetin\" WHERE \"GetinPC\" = 'T9100210'")));
            // The invoice detail changes from 未开 to 已开.
            Assert.Equal("已开", (string)Sql("SELECT \"Status\" FROM \"TrInvoiceDetail\" WHERE \"Iid\" = 9100210"));
            // The loan service moves to step 下贷 with IsFull 1.
            Assert.Equal("下贷:1", (string)Sql("SELECT \"ServiceProc\" || ':' || \"IsFull\" FROM \"TrSaleService\" WHERE \"Iid\" = 9100210"));
            // The step's Jbr is the transaction's Kpr.
            Assert.Equal("出纳", (string)Sql("SELECT \"Jbr\" FROM \"TrSaleServiceProc\" WHERE \"SaleServiceID\" = 9100210"));
            // An unknown SaleID is refused.
            Assert.Equal("false", Ret("CRMBiz/GenSignFinance", post.Replace("\"SaleID\":9100210", "\"SaleID\":9100299"), "没找到合同."));
        }

        [Fact]
        public void I31_new_services_start_at_their_own_first_step_and_steps_need_sale_rights()
        {
            // A new service takes step 1 of its own item's set in its project.
            Sale(9731012);
            // Set 9731012 is the project's 按揭贷款 set. Its step is 'i31首步', while 未办理 hangs on set
            // 9731013.
            Sql("INSERT INTO \"TrSaleServiceSet\" (\"Iid\",\"ProjID\",\"ServiceItem\") VALUES (9731012,9731012,'按揭贷款')");
            Sql("INSERT INTO \"TrSaleServiceProcSet\" (\"Iid\",\"ServiceID\",\"Sequence\",\"ServiceProc\") VALUES (9731012,9731012,1,'i31首步'),(9731013,9731013,1,'未办理')");
            var add = Post("CRMBiz/SaveSaleService", "{\"frm\":{\"ProjID\":9731012,\"ContractID\":9731012,\"ServiceItem\":\"按揭贷款\"}}");
            // The new service starts at its own set's first step, not at the other set's.
            Assert.Equal("i31首步", (string)add["data"]["ServiceProc"]);
            // A set whose action is neither date still generates the contract's services, with an open start.
            Sale(9731013);
            // Action 'i31' is neither start nor end date.
            Sql("INSERT INTO \"TrSaleServiceSet\" (\"Iid\",\"ProjID\",\"ServiceItem\",\"Action\",\"BgnDay\") VALUES (9731013,9731013,'入伙服务','i31',5)");
            Right(9731013, "销售支持", "管理");
            Assert.Equal("", (string)Get("CRMBiz/GenSaleService?contractid=9731013")["msg"]);
            Assert.Equal("9999-12-31", (string)List("CRMBiz/GetSaleServiceLst?contractid=9731013")[0]["BgnDate"]);
            // Removing a step needs the same right as saving one.
            Sql("INSERT INTO \"TrSaleService\" (\"Iid\",\"ContractID\",\"ProjID\",\"ServiceItem\") VALUES (9731001,9731012,9731012,'产权服务')");
            // A step of a service on contract 9731012.
            Sql("INSERT INTO \"TrSaleServiceProc\" (\"Iid\",\"SaleServiceID\",\"ServiceProc\") VALUES (9731001,9731001,'i31')");
            LoginWithoutRights(9731001);
            Assert.Equal("不是销支，不能删除服务", (string)Get("CRMBiz/RemoveSaleServiceProc?saleserviceprocid=9731001")["msg"]);
            // After the refusal the step row is still there.
            Assert.Equal(1L, Long("SELECT COUNT(*) FROM \"TrSaleServiceProc\" WHERE \"Iid\" = 9731001"));
        }

        [Fact]
        public void I31_clearing_a_loan_service_keeps_the_contract_fields_of_other_services()
        {
            Sale(9731036);
            // Three state fields; of these only AjState belongs to the loan service.
            Sql("UPDATE \"TrContract\" SET \"Status\" = '激活', \"HtdjState\" = 'i31登记', \"SwzcState\" = 'i31完税', \"AjState\" = 'i31办理' WHERE \"Iid\" = 9731036");
            Sql("INSERT INTO \"TrSaleService\" (\"Iid\",\"ContractID\",\"ProjID\",\"ServiceItem\") VALUES (9731036,9731036,9731036,'按揭贷款')");
            Assert.Equal("", (string)Post("CRMBiz/SaveVesSaleService", "{\"frm\":{\"SaleServiceID\":9731036,\"ProjID\":9731036}}")["msg"]);
            // The trailing AjState is '' rather than null, which would null the whole string.
            // Status, HtdjState and SwzcState keep their values.
            Assert.Equal("激活:i31登记:i31完税:", (string)Sql("SELECT \"Status\" || ':' || \"HtdjState\" || ':' || \"SwzcState\" || ':' || \"AjState\" FROM \"TrContract\" WHERE \"Iid\" = 9731036"));
        }

        [Fact]
        public void I31_withheld_receipt_of_an_empty_slot_is_the_stored_receipt()
        {
            Sale(9731049);
            Sql("INSERT INTO \"TrGetin\" (\"Iid\",\"SaleID\",\"Remark\") VALUES (9731049,9731049,'i31g')");
            // getin holds only null; the voucher names stored receipt 9731049 through GetinID.
            var r = Post("CRMBiz/SaveDKGetIn", "{\"vouch\":[{\"ProjID\":9731049,\"TradeID\":9731049,\"GetinID\":9731049,\"Amount\":\"9\",\"RmbAmount\":\"9\",\"VouchCode\":\"i31v\"}],\"getin\":[null]}");
            Assert.Equal("", (string)r["msg"]);
            // The stored receipt gets the negative 代扣收款 fee of −9 from the voucher.
            Assert.Equal(-9m, Convert.ToDecimal(Sql("SELECT \"Amount\" FROM \"TrFee\" WHERE \"GetinID\" = 9731049 AND \"ItemName\" = '代扣收款'")));
        }

        [Fact]
        public void I31_request_lines_come_from_its_saved_payment_voucher()
        {
            // A request line of 500 that the execution lines do not show.
            Sql("INSERT INTO \"TrDsfeeQkMx\" (\"DsfeeQkdID\",\"ItemName\",\"Amount\",\"RmbAmount\",\"RmbYe\") VALUES (9731058,'i31未存',500,500,0)");
            // A 付款单 voucher tied to request 9731058 through RuleIid.
            Sql("INSERT INTO \"TrVoucher\" (\"Iid\",\"EntityType\",\"RuleIid\") VALUES (9731058,'付款单',9731058)");
            Sql("INSERT INTO \"TrGetin\" (\"Iid\",\"VouchID\",\"ItemName\",\"Amount\",\"RmbAmount\") VALUES (9731058,9731058,'i31已存',-500,-500)");
            var lines = List("CRMBiz/GetDsQkdMxForExec?qkdid=9731058");
            // Only the voucher's receipt line comes back, its −500 read as 500.
            Assert.Equal("i31已存:500", lines.Single()["ItemName"] + ":" + (decimal)lines[0]["Amount"]);
        }
    }
}
