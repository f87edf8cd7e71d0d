/*
 * Runs ReportBiz reports over CRM rows that Seed writes for one project id per test, and compares
 * totals traced from those rows. Seed derives room, customer, trade and voucher ids as p*10+1 and
 * p*10+2, which keeps each project's rows apart. Reports come back either as bare arrays or as
 * objects with total and rows, and most add a 合计 row that sums the others. The voided payment is
 * left out of every payment sum checked.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Portal.Tests
{
    /// <summary>ReportBiz: each report from its procedure over CRM rows of one project of the test's own.</summary>
    [Collection("portal")]
    public class ReportTests
    {
        readonly PortalHost host;
        public ReportTests(PortalHost host) { this.host = host; }

        /// <summary>
        /// Both days are passed as dates without a time of day.
        /// </summary>
        const string Range = "&startTime=2026-03-01&endTime=2026-03-06";

        /// <summary>A project with three rooms (signed, subscribed, for sale), two subscriptions, one
        /// contract, payments of each kind on two invoices, and a voided payment.</summary>
        static void Seed(int p) => PortalHost.Sql(@"
INSERT INTO ""TkProject"" (""Iid"", ""ProjName"", ""ProjCode"", ""BuID"") VALUES (@p0, 'P' || @p0, 'PC' || @p0, 1);
INSERT INTO ""TrRoom"" (""Iid"", ""ProjID"", ""BldID"", ""RoomCode"", ""Status"", ""BldArea"", ""TnArea"", ""Price"") VALUES
 (@p0*10+1, @p0, 1, 'R1', '签约', 100, 80, 10000), (@p0*10+2, @p0, 1, 'R2', '认购', 50, 40, 10000), (@p0*10+3, @p0, 2, 'R3', '待售', 120, 100, 10000);
INSERT INTO ""TrCustomer"" (""Iid"", ""CstName"", ""CstType"") VALUES (@p0*10+1, '张三', '个人'), (@p0*10+2, '某公司', '企业');
INSERT INTO ""TrTrade"" (""Iid"", ""RoomID"", ""CstAllName"") VALUES (@p0*10+1, @p0*10+1, '张三'), (@p0*10+2, @p0*10+2, '某公司');
INSERT INTO ""TrOrder"" (""RoomID"", ""TradeID"", ""ScFirstCstID"", ""OrderType"", ""QSDate"", ""BldArea"", ""TnArea"", ""CjTotal"") VALUES
 (@p0*10+1, @p0*10+1, @p0*10+1, '认购', '2026-03-01 10:00', 100, 80, 1000000), (@p0*10+2, @p0*10+2, @p0*10+2, '认购', '2026-03-02 15:00', 50, 40, 480000);
INSERT INTO ""TrContract"" (""ProjID"", ""RoomID"", ""TradeID"", ""Status"", ""QSDate"", ""BldArea"", ""TnArea"", ""HtTotal"") VALUES
 (@p0, @p0*10+1, @p0*10+1, '激活', '2026-03-05 09:00', 100, 80, 1200000);
INSERT INTO ""TrVoucher"" (""Iid"", ""ProjID"", ""KpDate"") VALUES (@p0*10+1, @p0, '2026-03-05 09:30'), (@p0*10+2, @p0, '2026-03-06 11:00');
INSERT INTO ""TrGetin"" (""RoomID"", ""SaleID"", ""VouchID"", ""Status"", ""ItemType"", ""ItemName"", ""GetDate"", ""RmbAmount"") VALUES
 (@p0*10+1, @p0*10+1, @p0*10+1, '激活', '房款', '首付款', '2026-03-05 09:30', 360000),
 (@p0*10+1, @p0*10+1, @p0*10+2, '激活', '贷款类房款', '按揭款', '2026-03-06 11:00', 840000),
 (@p0*10+2, @p0*10+2, @p0*10+2, '激活', '代收费', '契税', '2026-03-06 11:00', 14400),
 (@p0*10+2, @p0*10+2, NULL, '作废', '房款', '定金', '2026-03-06 11:00', 50000);", p);

        JArray Array(string path) => JArray.Parse(host.GetText(path));
        /// <summary>
        /// Single throws unless exactly one row has the value, so each lookup also checks that the
        /// key is unique.
        /// </summary>
        static JToken Row(JToken rows, string key, string value) => rows.Single(r => (string)r[key] == value);

        [Fact]
        public void Project_collections_whole_days_and_detail_with_totals_by_type()
        {
            Seed(9400010);
            // The end day 03-06 counts in full: its 11:00 payments are in.
            var x = Array("ReportBiz/GetXmhk?projID=9400010" + Range).Single();
            // Fk is the 房款 payment of 360000, Dk the 贷款类房款 840000, Dsk the 代收费 14400, and Total
            // their sum, 1214400; the voided 50000 is not counted.
            Assert.Equal(new[] { 360000m, 840000m, 14400m, 1214400m }, new[] { "Fk", "Dk", "Dsk", "Total" }.Select(k => (decimal)x[k]));

            string detail = "ReportBiz/GetXmhkDetailLst?ProjIDList=9400010&BuCode=FC&ProjCode=&BgnDate=2026-03-01&EndDate=2026-03-06";
            // Type=1 with IsHj=1 lists the two house payments and then a 合计 row with no ItemName.
            var houses = Array(detail + "&IsHj=1&Type=1");
            Assert.Equal(new[] { "首付款", "按揭款", null }, houses.Select(r => (string)r["ItemName"]));
            // 360000 + 840000 = 1200000; the 14400 fee falls under Type=2 instead.
            Assert.Equal(1200000m, (decimal)Row(houses, "ProjName", "合计")["Amount"]);
            Assert.Equal("契税", (string)Array(detail + "&IsHj=0&Type=2").Single()["ItemName"]);
            // BuCode NONE matches no unit, so the detail is empty.
            Assert.Empty(Array(detail.Replace("BuCode=FC", "BuCode=NONE") + "&IsHj=0&Type=0"));
        }

        [Fact]
        public void Daily_sales_and_payment_reports()
        {
            Seed(9400020);
            const string q = "?projID=9400020" + Range;
            var szrb = JObject.Parse(host.GetText("ReportBiz/GetTjbgCrmSzrb" + q));
            Assert.Equal(3, (int)szrb["total"]);
            // Rows run by voucher day, with days that have no vouchers skipped, and end with the
            // total row, which total also counts.
            Assert.Equal(new[] { "2026-03-05", "2026-03-06", "合计" }, szrb["rows"].Select(r => (string)r["KpDate"]));
            // The second day sums the loan and the fee on one voucher: 840000 + 14400 = 854400.
            Assert.Equal(new[] { 360000m, 854400m, 1214400m }, szrb["rows"].Select(r => (decimal)r["xj"]));

            var sales = Array("ReportBiz/GetCrmSzrb" + q);
            // The subscription amounts 1000000 + 480000 = 1480000 appear in the total row.
            Assert.Equal(1480000m, (decimal)Row(sales, "Rq", "合计")["Rgje"]);
            Assert.Equal(1200000m, (decimal)Row(sales, "Rq", "2026-03-05")["Qyje"]);

            var fk = JObject.Parse(host.GetText("ReportBiz/GetFkSzrb" + q));
            Assert.Equal(2, (int)fk["total"]);
            // R1's QsDate is its contract day, not its earlier subscription day.
            Assert.Equal("2026-03-05", (string)Row(fk["rows"], "RoomCode", "R1")["QsDate"]);
            // Only the 房款 payment counts in this report, so its total is 360000.
            Assert.Equal(360000m, (decimal)Row(fk["rows"], "RoomCode", "合计")["xj"]);
            var ds = JObject.Parse(host.GetText("ReportBiz/GetDsSzrb" + q));
            Assert.Equal(840000m, (decimal)Row(ds["rows"], "RoomCode", "R1")["xj"]);

            var crm = Array("ReportBiz/Get_CRM_FkSzrb" + q);
            Assert.Equal(new[] { "2026-03-05", "2026-03-06" }, crm.Select(r => (string)r["GetDate"]));
            // The second day's row carries the 840000 loan payment in Dk.
            Assert.Equal(840000m, (decimal)crm[1]["Dk"]);
        }

        [Fact]
        public void Subscription_and_enterprise_statistics()
        {
            Seed(9400030);
            const string q = "?projID=9400030" + Range;
            var rg = Array("ReportBiz/GetRgTj" + q);
            // Both subscriptions appear by room, followed by a total row with no RoomCode.
            Assert.Equal(new[] { "R1", "R2", null }, rg.Select(r => (string)r["RoomCode"]));
            Assert.Equal(1480000m, (decimal)rg[2]["CjTotal"]);
            // Only the customer of type 企业 appears in the enterprise statistics.
            Assert.Equal("某公司", (string)Array("ReportBiz/GetQyTj" + q).Single()["CstName"]);
            Assert.Equal(new[] { "2026-03-01", "2026-03-02" }, Array("ReportBiz/Get_CRM_RgTj" + q).Select(r => (string)r["RgDate"]));
            var qy = Array("ReportBiz/Get_CRM_QyTj" + q).Single();
            // Ts counts that customer's one subscription, and CjTotal is its 480000.
            Assert.Equal(1, (int)qy["Ts"]);
            Assert.Equal(480000m, (decimal)qy["CjTotal"]);
        }

        [Fact]
        public void Sales_control_table_shares_and_average_prices()
        {
            Seed(9400040);
            var all = Array("ReportBiz/GetSCTReportData?projID=9400040&bldID=0");
            var signed = Row(all, "status", "签约");
            // One of three rooms is signed: 1/3 = 33.33%. Its 100 of 270 building area (100 + 50 +
            // 120) gives 37.04%.
            Assert.Equal("33.33%", (string)signed["tsPer"]);
            Assert.Equal("37.04%", (string)signed["ysjmPer"]);
            // The contract total of 1200000 over building area 100 is 12000, and over inner area
            // 80 it is 15000.
            Assert.Equal(12000m, (decimal)signed["htjmjj"]);
            Assert.Equal(15000m, (decimal)signed["httmjj"]);
            Assert.Equal(10000m, (decimal)signed["cjjmjj"]);
            var total = Row(all, "status", "合计");
            Assert.Equal(3, (int)total["ts"]);
            // The total row counts all three rooms and carries no share.
            Assert.Null(total["tsPer"]);
            // One building only: the rooms of building 1.
            Assert.Equal(2, (int)Row(Array("ReportBiz/GetSCTReportData?projID=9400040&bldID=1"), "status", "合计")["ts"]);
        }

        [Fact]
        public void Service_progress_and_fund_summary()
        {
            Seed(9400050);
            // Two mortgage services are seeded, only one with a CompleteDate, plus a 1000 payment
            // today on room 94000501, which is 9400050*10+1, the R1 room.
            PortalHost.Sql(@"INSERT INTO ""TrSaleService"" (""Iid"", ""ProjID"", ""ServiceName"") VALUES (9400050, 9400050, '按揭服务'), (9400051, 9400050, '按揭服务');
INSERT INTO ""TrSaleServiceProc"" (""SaleServiceID"", ""ServiceProc"", ""CompleteDate"") VALUES (9400050, '资料收集', now()), (9400051, '资料收集', NULL);
INSERT INTO ""TrGetin"" (""RoomID"", ""Status"", ""ItemType"", ""GetDate"", ""RmbAmount"") VALUES (94000501, '激活', '房款', now(), 1000);");
            var proc = JObject.Parse(host.GetText("ReportBiz/GetAjSaleServiceProc?projID=9400050"));
            Assert.Equal(1, (int)proc["total"]);
            var row = proc["rows"][0];
            // Ts is the 2 services, Wcs the 1 completed, and Wwcs the 1 not completed.
            Assert.Equal(new[] { 2, 1, 1 }, new[] { "Ts", "Wcs", "Wwcs" }.Select(k => (int)row[k]));

            var fund = JObject.Parse(host.GetText("ReportBiz/GetZtzj?projID=9400050"));
            var house = Row(fund["rows"], "ItemType", "房款");
            Assert.Equal(1000m, (decimal)house["Bz"]);
            // Bz holds only the 1000 paid today, while Lj adds it to the seeded 360000.
            Assert.Equal(361000m, (decimal)house["Lj"]);
        }

        [Fact]
        public void Reports_of_a_project_without_data_are_empty()
        {
            const string q = "?projID=9400099" + Range;
            // A project with no rows gives a bare [] for array reports and total 0 for object
            // reports.
            Assert.Equal("[]", host.GetText("ReportBiz/GetXmhk" + q));
            Assert.Equal("[]", host.GetText("ReportBiz/GetRgTj" + q));
            Assert.Equal("[]", host.GetText("ReportBiz/GetSCTReportData?projID=9400099&bldID=0"));
            Assert.Equal(0, (int)JObject.Parse(host.GetText("ReportBiz/GetTjbgCrmSzrb" + q))["total"]);
            Assert.Equal(0, (int)JObject.Parse(host.GetText("ReportBiz/GetZtzj?projID=9400099"))["total"]);
        }
    }
}
