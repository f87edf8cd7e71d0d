/*
 * Tests the attendance endpoints on a live portal host. Each test seeds rows directly through
 * PortalHost.Sql and reads the JSON answers back over HTTP. A per-run id suffix keeps user codes,
 * departments and addresses apart from earlier runs. Tests that sign in as another user call
 * host.Login() again at the end, because the "portal" collection shares one host across all its
 * tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Portal.Tests
{
    /// <summary>Attendance (SignInBiz): summary through SpArGetSignRecord, punch detail, punching with a WeChat news message.</summary>
    [Collection("portal")]
    public class SignInBizTests
    {
        readonly PortalHost host;
        public SignInBizTests(PortalHost host) { this.host = host; }

        /// <summary>
        /// Ten hex characters of a new GUID, fixed for the run and appended to every code the tests
        /// create.
        /// </summary>
        static readonly string id = Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>A user stationed in a department of their own, with punches on Monday 2026-03-02 (the 01:30 one belongs to that day).</summary>
        static long User(string code, int isAdmin = 0)
        {
            // Each user gets a department of their own, so a department filter isolates exactly
            // this user's punches.
            long dept = (long)PortalHost.Sql("INSERT INTO \"TsBusinessUnit\" (\"BUName\", \"HierarchyCode\", \"CompanyID\") VALUES (@p0, @p0, 1) RETURNING \"Iid\"", "D" + code);
            long user = (long)PortalHost.Sql("INSERT INTO \"TsUser\" (\"UserCode\", \"UserName\", \"DepartmentID\", \"IsAdmin\", \"IsDisabeld\", \"PLevel\") VALUES (@p0, '考勤员', @p1, @p2, 0, 3) RETURNING \"Iid\"", code, dept, isAdmin);
            PortalHost.Sql("INSERT INTO \"TsStationUser\" (\"Buid\", \"UserID\", \"IsDisabled\") VALUES (@p0, @p1, 0)", dept, (int)user);
            // The punches span two calendar days, and the tests check that the 01:30 one on 03-03
            // is counted toward 03-02.
            foreach (var t in new[] { "2026-03-02 08:59:00", "2026-03-02 12:00:00", "2026-03-03 01:30:00" })
                PortalHost.Sql("INSERT INTO \"TarPunchDetail\" (\"Id\", \"UserId\", \"UserCode\", \"PunchTime\", \"PunchType\", \"PunchStatus\", \"ActivityStatus\", \"Remark\", \"PositionName\") " +
                    "VALUES (@p0, @p1, @p2, CAST(@p3 AS timestamp), 'Company', 'Y', 'Y', '总部打卡成功', '总部')", Guid.NewGuid().ToString(), user.ToString(), code, t);
            // Returns the department id rather than the user id, because the detail test filters
            // by department.
            return dept;
        }

        [Fact]
        public void Summary_gives_a_row_per_day_for_those_allowed()
        {
            User("si" + id);
            host.Login();
            // The range covers two days, so a day with no punches also yields a row.
            var rows = JArray.Parse(host.GetText("SignInBiz/GetSignInLst?keyValue=si" + id + "&startDate=2026-03-02&endDate=2026-03-03&ouId=0&deptId=0"));
            Assert.Equal(2, rows.Count);
            // The first day runs from 08:59 to 01:30 the next morning, and for that reason it is
            // flagged 是 for last-day overtime.
            Assert.Equal("2026-03-02|是|08:59:00|01:30:00|是", string.Join("|", new[] { "RecordDate", "IsWorkday", "OnDutyTime", "OffDutyTime", "IsLastdayOvertime" }.Select(k => rows[0][k])));
            // 03-03 reads 未打卡 even though a punch carries that date, because that punch was
            // already counted to 03-02.
            Assert.Equal("未打卡", (string)rows[1]["Remark"]);
            // Department 1 doesn't hold the new user, so the same range filtered to it comes back
            // empty.
            Assert.Empty(JArray.Parse(host.GetText("SignInBiz/GetSignInLst?keyValue=si" + id + "&startDate=2026-03-02&endDate=2026-03-03&ouId=0&deptId=1")));

            // A user without the power sees nothing; the per-user variant has no check.
            User("sj" + id);
            host.Login("sj" + id);
            Assert.Empty(JArray.Parse(host.GetText("SignInBiz/GetSignInLst?keyValue=si" + id + "&startDate=2026-03-02&endDate=2026-03-03&ouId=0&deptId=0")));
            Assert.Single(JArray.Parse(host.GetText("SignInBiz/GetSignInLst_ByUser?usercode=si" + id + "&startDate=2026-03-02&endDate=2026-03-02&ouId=0&deptId=0")));
            host.Login();
        }

        [Fact]
        public void Detail_lists_punches_of_the_department_by_record_day()
        {
            long dept = User("sk" + id);
            host.Login();
            // An empty keyvalue with the user's own department yields all three punches, including
            // the 01:30 one whose record day is 03-02.
            var rows = JArray.Parse(host.GetText("SignInBiz/GetSignInDetail?keyvalue=&startDate=2026-03-02&endDate=2026-03-02&ouId=0&deptId=" + dept));
            Assert.Equal(3, rows.Count);
            // The stored type 'Company' comes back as 公司打卡.
            Assert.Equal("公司打卡|sk" + id, rows[2]["PunchType"] + "|" + rows[2]["UserCode"]);
            Assert.StartsWith("2026-03-02", ((DateTime)rows[2]["RecordDate"]).ToString("yyyy-MM-dd"));
            // The search text is escaped because it is non-ASCII, and it still matches all three
            // rows.
            Assert.Equal(3, JArray.Parse(host.GetText("SignInBiz/GetSignInDetail?keyvalue=" + Uri.EscapeDataString("公司") + "&startDate=2026-03-02&endDate=2026-03-02&ouId=0&deptId=" + dept)).Count);
            host.Login("sk" + id);
            var mine = JArray.Parse(host.GetText("SignInBiz/GetSignInDetail_ByUser?usercode=sk" + id + "&startDate=2026-03-02&endDate=2026-03-02"));
            Assert.Equal("总部", (string)mine[0]["PunchPosition"]);
            // The personal detail lists the newest punch first.
            Assert.True((DateTime)mine[0]["PunchTime"] > (DateTime)mine[2]["PunchTime"]);
            Assert.Empty(JArray.Parse(host.GetText("SignInBiz/GetSignInDetail_ByUser?usercode=sk" + id + "&startDate=2026-04-01&endDate=2026-04-01")));
            host.Login();
        }

        [Fact]
        public void Punch_is_stored_and_announced_in_a_news_message()
        {
            // A random latitude between 10 and 10.8999 keeps this anchor apart from anchors left
            // by earlier runs.
            double lat = 10 + new Random().Next(0, 9000) / 10000.0, lng = 20.5;
            PortalHost.Sql("INSERT INTO \"TarPunchAnchor\" (\"Name\", \"LatLng\", \"Distance\") VALUES (@p0, @p1, 200)", "锚" + id, lat + "," + lng);
            host.Login();
            JObject Punch(double la, int type, string reason) => JObject.Parse(host.PostText("SignInBiz/DoPunch", new Dictionary<string, string>
                { ["userId"] = "1", ["userName"] = "管理员", ["userCode"] = "admin", ["latitude"] = la.ToString(), ["longitude"] = lng.ToString(), ["address"] = "地址" + id, ["type"] = type.ToString(), ["reason"] = reason }));

            // 0.001 degrees of latitude is about 111 m, close enough to pass the anchor's Distance
            // of 200, and the message names the anchor.
            Assert.Equal("锚" + id + "打卡成功", (string)Punch(lat + 0.001, 0, "")["msg"]);
            // The host appends each outgoing WeChat message to this JSON-lines file. The
            // null-conditional skips lines that aren't news, and the title picks this run's
            // message.
            var news = File.ReadAllLines("/tmp/portal-run/weixin-messages.jsonl").Select(JObject.Parse).Last(m => ((string)m["news"]?["articles"][0]["title"] ?? "") == "锚" + id + "打卡成功");
            Assert.Equal("admin|1000002", news["touser"] + "|" + news["agentid"]);
            Assert.Contains("打卡地点：地址" + id, (string)news["news"]["articles"][0]["description"]);
            Assert.StartsWith("http://127.0.0.1:8080/map/staticmap/?key=portal-map-key&format=png", (string)news["news"]["articles"][0]["picurl"]);

            // 0.1 degrees is about 11 km, so a company punch (type 0) is refused.
            Assert.Equal("公司打卡失败，未在指定范围内", (string)Punch(lat + 0.1, 0, "")["msg"]);
            // From the same spot, an outside sign-in (type 1) with a reason succeeds.
            Assert.Equal("外出签到成功", (string)Punch(lat + 0.1, 1, "拜访" + id)["msg"]);
            // All three punches are stored in time order, including the refused one with status N.
            // The address is kept as PositionName.
            Assert.Equal("Company|Y|FC,Company|N|FC,Outside|Y|FC", PortalHost.Sql("SELECT string_agg(\"PunchType\" || '|' || \"PunchStatus\" || '|' || \"Tenant\", ',' ORDER BY \"PunchTime\") FROM \"TarPunchDetail\" WHERE \"PositionName\" = @p0 AND \"RecordDate\" = date_trunc('day', \"PunchTime\")", "地址" + id));
        }

        [Fact]
        public void Personal_detail_shows_only_the_signed_in_users_punches()
        {
            User("i32a" + id); User("i32b" + id);
            host.Login("i32b" + id);
            Assert.Empty(JArray.Parse(host.GetText("SignInBiz/GetSignInDetail_ByUser?usercode=i32a" + id + "&startDate=2026-03-02&endDate=2026-03-02")));
            // An empty usercode returns the signed-in user's own three punches.
            Assert.Equal(3, JArray.Parse(host.GetText("SignInBiz/GetSignInDetail_ByUser?usercode=&startDate=2026-03-02&endDate=2026-03-02")).Count);
            host.Login();
        }

        [Fact]
        public void Failed_queries_answer_an_error_not_an_empty_list()
        {
            host.Login();
            // An empty ouId, an empty deptId, the impossible date 2026-02-30 and an empty endDate
            // each end in HTTP 500.
            Assert.Equal(500, (int)host.Get("SignInBiz/GetSignInLst?keyValue=&startDate=2026-03-02&endDate=2026-03-02&ouId=&deptId=0").StatusCode);
            Assert.Equal(500, (int)host.Get("SignInBiz/GetSignInLst_ByUser?usercode=admin&startDate=2026-03-02&endDate=2026-03-02&ouId=0&deptId=").StatusCode);
            Assert.Equal(500, (int)host.Get("SignInBiz/GetSignInDetail?keyvalue=&startDate=2026-02-30&endDate=&ouId=0&deptId=0").StatusCode);
            Assert.Equal(500, (int)host.Get("SignInBiz/GetSignInDetail_ByUser?usercode=&startDate=2026-02-30&endDate=").StatusCode);
        }
    }
}
