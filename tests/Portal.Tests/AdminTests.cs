/*
 * Exercises the admin endpoints over HTTP after seeding units, users, stations, station
 * assignments, a project and one application's actions with fixed ids. A station's Power is JSON
 * whose Action value is a big integer with bit n set for action id n. Every seed uses ON CONFLICT
 * DO NOTHING, so the constructor can run again for each test against the shared database. Tests
 * sign in through the host where an endpoint takes the user from the session.
 */
using System;
using System.Linq;
using System.Numerics;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Portal.Tests
{
    /// <summary>
    /// AdminBiz. Units 9101 (under the root) > 9102 and 9103 (project 9101's unit); user u9101 holds
    /// station 9101 (actions 900, 901) in 9101 and station 9102 (action 902) in 9102 and 9103; u9102
    /// holds the admin station 9103 in 9102.
    /// </summary>
    [Collection("portal")]
    public class AdminTests
    {
        readonly PortalHost host;
        /// <summary>
        /// (1&lt;&lt;900)+(1&lt;&lt;901) needs 902 bits, beyond any built-in integer, hence
        /// BigInteger; its decimal text is quoted inside the JSON.
        /// </summary>
        static readonly string Bits = "{\"Action\":\"" + ((BigInteger.One << 900) + (BigInteger.One << 901)) + "\"}";

        public AdminTests(PortalHost host)
        {
            this.host = host;
            // @p0 and @p1 fill the Power of stations 9101 and 9102; station 9103 has type -1 and
            // an empty Power, yet u9102 passes admin checks in 9102 through it.
            Sql(@"INSERT INTO ""TsBusinessUnit"" (""Iid"",""BUCode"",""BUName"",""BUType"",""CompanyID"",""HierarchyCode"",""ParentID"",""ProjGUID"") VALUES
 (9101,'A9101','销售部',1,1,'1->9101',1,NULL),(9102,'A9102','一组',1,1,'1->9101->9102',9101,NULL),(9103,'A9103','项目部',2,1,'1->9101->9103',9101,9101) ON CONFLICT DO NOTHING;
INSERT INTO ""TsUser"" (""Iid"",""UserCode"",""UserName"",""DepartmentID"",""IsAdmin"") VALUES (9101,'u9101','张三',9101,0),(9102,'u9102','李四',9102,0) ON CONFLICT DO NOTHING;
INSERT INTO ""TsStation"" (""Iid"",""StationName"",""StationType"",""Power"") VALUES (9101,'销售员',0,@p0),(9102,'组长',0,@p1),(9103,'管理员',-1,'') ON CONFLICT DO NOTHING;
INSERT INTO ""TsStationUser"" (""Iid"",""UserID"",""StationID"",""Buid"",""IsDefault"") VALUES (9101,9101,9101,9101,1),(9102,9101,9102,9102,0),(9103,9101,9102,9103,0),(9104,9102,9103,9102,1) ON CONFLICT DO NOTHING;
INSERT INTO ""TkProject"" (""Iid"",""Buid"",""ProjName"") VALUES (9101,9101,'项目') ON CONFLICT DO NOTHING;
INSERT INTO ""TsApplication"" (""ApplicationName"",""Iid"") VALUES ('ADM9101',9101) ON CONFLICT DO NOTHING;
INSERT INTO ""TsFunction"" (""Applicationid"",""FunctionName"",""Iid"") VALUES (9101,'Sale',9101) ON CONFLICT DO NOTHING;
INSERT INTO ""TsAction"" (""ActionName"",""FunctionID"",""Iid"") VALUES ('View',9101,900),('Edit',9101,901),('Approve',9101,902),('Delete',9101,903) ON CONFLICT DO NOTHING;",
                Bits, "{\"Action\":\"" + (BigInteger.One << 902) + "\"}");
        }

        /// <summary>One statement per call: ExecuteScalar runs only the first of a batch.</summary>
        static void Sql(string sql, params object[] args)
        {
            // The batch is split at ";\n", so each statement must end its line with a semicolon;
            // every piece receives the same args.
            foreach (var s in sql.Split(new[] { ";\n" }, System.StringSplitOptions.RemoveEmptyEntries)) PortalHost.Sql(s, args);
        }

        string Get(string path) => host.GetText("AdminBiz/" + path);

        void Expect(string answer, params string[] paths)
        {
            foreach (var path in paths) Assert.Equal(answer, Get(path));
        }

        [Fact]
        public void GetMenuList_gives_the_users_most_clicked_end_entries()
        {
            // Only end entries with a Url count: M9101c is not an end entry and M9101d has an
            // empty Url, so their 9 clicks are ignored, and u9102's 99 clicks stay out of u9101's
            // list.
            Sql(@"INSERT INTO ""Menu"" (""Code"",""IfEnd"",""Url"") VALUES ('M9101a',1,'/a'),('M9101b',1,'/b'),('M9101c',0,'/c'),('M9101d',1,'');
INSERT INTO ""TsSysPowerClick"" (""ClickCount"",""MenuCode"",""UserCode"") VALUES (3,'M9101a','u9101'),(7,'M9101b','u9101'),(9,'M9101c','u9101'),(9,'M9101d','u9101'),(99,'M9101a','u9102')");
            host.Login("u9101");
            // Ordered by click count, highest first: b with 7 before a with 3, and topnum=1 keeps
            // only b.
            Assert.Equal(new[] { "M9101b", "M9101a" }, JArray.Parse(Get("GetMenuList")).Select(o => (string)o["Code"]));
            Assert.Equal("/b", (string)JArray.Parse(Get("GetMenuList?topnum=1")).Single()["Url"]);
            // A refused sign-in leaves no one signed in.
            host.GetText("Account/Login?userCode=nobody");
            // With nobody in the session, GetMenuList answers an empty array rather than an error.
            Assert.Equal("[]", Get("GetMenuList"));
        }

        [Fact]
        public void Profile_values_save_and_read_with_their_defaults()
        {
            string key = "k" + Guid.NewGuid().ToString("N");
            // A fresh key gets a value under category Profile and another under FC, the tenant
            // code that login returns.
            Sql(@"INSERT INTO ""TsConfig"" (""Category"",""Key"",""Value"") VALUES ('Profile',@p0,'sys'),('FC',@p0,'org')", key);
            host.Login("u9101");
            // Without orgid the Profile value answers; with orgid=1 the FC row does. With no user
            // value saved, data is empty and msg is not.
            Assert.Equal("sys", (string)JObject.Parse(Get("GetProfileValue?name=" + key))["data"]);
            Assert.Equal("org", (string)JObject.Parse(Get("GetProfileValue?orgid=1&name=" + key))["data"]);
            var none = JObject.Parse(Get("GetUserValue?name=" + key));
            Assert.Equal("", (string)none["data"]);
            Assert.NotEqual("", (string)none["msg"]);

            Assert.Equal("", (string)JObject.Parse(Get("SaveUserValue?value=mine&name=" + key))["msg"]);
            Assert.Equal("mine", (string)JObject.Parse(Get("GetUserValue?name=" + key))["data"]);
            // Once saved, the session user's own value wins over the Profile one, userid=1 still
            // gets sys, and saving for the unknown userid 9199 is refused.
            Assert.Equal("mine", (string)JObject.Parse(Get("GetProfileValue?name=" + key))["data"]);
            Assert.Equal("sys", (string)JObject.Parse(Get("GetProfileValue?userid=1&name=" + key))["data"]);
            Assert.Equal("用户不存在", (string)JObject.Parse(Get("SaveUserValue?value=x&userid=9199&name=" + key))["msg"]);
        }

        [Fact]
        public void Rights_follow_the_station_bits_of_the_unit_subtree_and_admins_pass()
        {
            Assert.Equal("900", Get("GetActIdByName?appname=ADM9101&funcname=Sale&actname=View"));
            Assert.Equal("0", Get("GetActIdByName?appname=ADM9101&funcname=Sale&actname=Fly"));
            // u9101's power in 9101 covers 9101 and the units below it: station 9101 there plus
            // station 9102 in 9102 and 9103, giving bits 900, 901 and 902.
            var power = JObject.Parse(Get("GetBuPower?userid=9101&buid=9101"))["Action"]["Value"].ToString();
            Assert.Equal(((BigInteger.One << 900) + (BigInteger.One << 901) + (BigInteger.One << 902)).ToString(), power);
            // Case by case: user 1 is admin in 9101; u9102 passes in 9102 through station 9103; in
            // 9102 only station 9102 applies to u9101, so 902 passes and 900 fails; project 9101
            // belongs to unit 9103, where u9101 holds only 902; project 9199 does not exist.
            Expect("true", "IsAdmin?userid=1&buid=9101", "IsAdmin?userid=9102&buid=9102", "HasBuPower?userid=9101&ouid=9102&pwid=902",
                "HasBuPower?userid=9102&ouid=9102&pwid=903", "HasProjPower?userid=9101&projid=9101&pwid=902");
            Expect("false", "IsAdmin?userid=9101&buid=9101", "IsAdmin?userid=9102&buid=9101", "HasBuPower?userid=9101&ouid=9102&pwid=900",
                "HasProjPower?userid=9101&projid=9101&pwid=900", "HasProjPower?userid=9101&projid=9199&pwid=902");

            // These variants name the action instead of its id and take the user from the session
            // unless userid is given; u9101 holds no bit for Delete (903), so only userid=1 passes
            // it.
            host.Login("u9101");
            string sale = "appname=ADM9101&funcname=Sale&actname=";
            Expect("true", "HavePower?" + sale + "Edit", "HavePower?userid=1&" + sale + "Delete", "HaveBUPower?buid=9101&" + sale + "View",
                "HaveProjPower?projid=9101&" + sale + "Approve");
            // In 9102 u9101 holds only Approve, so View fails there; the unknown unit 9199 and
            // project 9199 fail too.
            Expect("false", "HavePower?" + sale + "Delete", "HavePower?" + sale + "Fly", "HaveBUPower?buid=9102&" + sale + "View",
                "HaveBUPower?buid=9199&" + sale + "View", "HaveProjPower?projid=9101&" + sale + "View", "HaveProjPower?projid=9199&" + sale + "Approve");
        }

        [Fact]
        public void Sign_in_keeps_the_users_rights_in_the_company_as_MyPower()
        {
            // u9111 holds station 9111 in unit 9111, whose Action value 16 is bit 4; u9112 is in
            // the same unit with no station.
            Sql(@"INSERT INTO ""TsBusinessUnit"" (""Iid"",""BUCode"",""BUName"",""BUType"",""CompanyID"",""HierarchyCode"",""ParentID"") VALUES (9111,'A9111','考勤部',1,1,'1->9111',1);
INSERT INTO ""TsUser"" (""Iid"",""UserCode"",""UserName"",""DepartmentID"",""IsAdmin"") VALUES (9111,'u9111','赵六',9111,0),(9112,'u9112','钱七',9111,0);
INSERT INTO ""TsStation"" (""Iid"",""StationName"",""StationType"",""Power"") VALUES (9111,'考勤员',0,'{""Action"":""16""}');
INSERT INTO ""TsStationUser"" (""Iid"",""UserID"",""StationID"",""Buid"",""IsDefault"",""IsDisabled"") VALUES (9111,9111,9111,9111,1,0);
INSERT INTO ""TarPunchDetail"" (""Id"",""UserId"",""ActivityStatus"",""PunchTime"",""RecordDate"",""PunchType"") VALUES ('x9111','9111','Y',now(),now(),'Company')");
            string detail = "SignInBiz/GetSignInDetail?keyvalue=&startDate=&endDate=&ouId=1&deptId=9111";
            host.Login("u9111");
            // The punch detail of unit 9111 shows for u9111 through the rights kept at sign-in and
            // comes back empty for u9112, who holds none.
            Assert.Contains("公司打卡", host.GetText(detail));
            host.Login("u9112");
            Assert.Equal("[]", host.GetText(detail));
        }

        [Fact]
        public void GetPowerLst_flags_each_action_of_the_unit()
        {
            // One row per action of the application, flagged Y or N; in 9102 only Approve (902) is
            // held, and an unknown act filter gives an empty list.
            var rows = JArray.Parse(Get("GetPowerLst?userid=9101&buid=9102&app=ADM9101"));
            Assert.Equal(new[] { "View:N", "Edit:N", "Approve:Y", "Delete:N" }, rows.Select(o => o["ActionName"] + ":" + o["HasPower"]));
            Assert.Equal("[]", Get("GetPowerLst?userid=9101&buid=9102&app=ADM9101&act=Fly"));
        }

        [Fact]
        public void Log_and_wb_record_the_session_user()
        {
            string msg = Guid.NewGuid().ToString("N");
            host.Login("u9101");
            Get("Log?msg=" + msg + "&url=/x&remark=r&ty=T");
            Get("wb?msg=" + msg + "&url=/y");
            // Both calls store the session user's name, and its id as Value; wb stores type Weibo
            // with an empty remark. Aggregating by type fixes the order of the expected text.
            Assert.Equal("张三|9101|T|r|/x;张三|9101|Weibo||/y", PortalHost.Sql(@"SELECT string_agg(""UserName""||'|'||""Value""||'|'||""Type""||'|'||""Remark""||'|'||""Url"", ';' ORDER BY ""Type"") FROM ""Log"" WHERE ""Msg""=@p0", msg));
        }

        [Fact]
        public void GetTimeTickets_counts_milliseconds_since_1970()
        {
            // The window allows a second before and a minute after the local-time count taken
            // here, covering rounding and the time of the request.
            long before = (long)(DateTime.Now - new DateTime(1970, 1, 1)).TotalMilliseconds;
            long ticks = long.Parse(Get("GetTimeTickets"));
            Assert.InRange(ticks, before - 1000, before + 60000);
        }
    }
}
