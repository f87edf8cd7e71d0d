/*
 * Serves attendance punching: querying punch summaries and details for a team or for the signed-in
 * user, and recording a new punch. The team queries first test the session's power bits or
 * system-admin status and return an empty table when access is missing. The personal queries skip
 * that check, and the personal detail query filters to the session user id. Detail queries treat
 * an attendance day as running from 06:00 to 06:00 the next day, both in the date filter and in
 * the RecordDate they report. DoPunch reuses GetPunchAnchors to test a company punch against the
 * configured anchors, saves the record, then sends a WeiXin news message and reports the outcome
 * in a JsonMsg.
 */
using System;
using System.Linq;
using System.Data;
using MyCmn;
using MyOql;
using MyCon.Sys;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Web;

namespace PortalBiz
{
    /// <summary>
    /// All members are static and hold no state of their own; per-user context comes from
    /// MyCon.MySession.
    /// </summary>
    public class SignInBiz
    {
        #region 考勤打卡查询
        /// <summary>
        /// 查询打卡记录
        /// </summary>
        /// <returns></returns>
        public static DataTable GetSignInLst(string keyValue
                                            ,string startDate
                                            ,string endDate
                                            ,string ouId
                                            ,string deptId)
        {
            // Stays an empty table, not null, when the caller lacks the power or an id is
            // negative.
            DataTable result = new DataTable();

            // 权限判断
            PowerJson powerTemp = MyCon.MySession.GetMyPower();
            MyBigInt bigintTemp = new MyBigInt(16);
            // Access is granted when the session power's Action shares a nonzero bit with
            // MyBigInt(16), or when the user is a system admin. Otherwise the method returns the
            // empty table without raising an error.
            if (!(powerTemp.Action & bigintTemp).IsZero() || MyCon.MySession.IsSysAdmin())
            {
                try 
                {
                    // Non-numeric ids make Int64.Parse throw. The catch rethrows with a bare
                    // throw, so the exception reaches the caller with its stack intact.
                    long OuIid = Int64.Parse(ouId);
                    long DeptIid = Int64.Parse(deptId);
                    // Negative ids such as -1 skip the query and yield the empty table.
                    if (OuIid >= 0 && DeptIid >= 0)
                    {
                        // The stored procedure does the summary work, and only its first result
                        // table is returned.
                        DataSet dstemp = MyEnt.dbr.SpArGetSignRecord(startDate, endDate, keyValue, OuIid, DeptIid);
                        result = dstemp.Tables[0]; 
                    }
                }
                catch (System.Exception ex)
                {
                    throw;
                }
            }
            
            return result;
        }

        /// <summary>
        /// 个人-查询打卡记录
        /// </summary>
        /// <returns></returns>
        public static DataTable GetSignInLst_ByUser(string usercode
                                                    , string startDate
                                                    , string endDate
                                                    , string ouId
                                                    , string deptId)
        {
            DataTable result = new DataTable();

            try
            {
                long OuIid = Int64.Parse(ouId);
                long DeptIid = Int64.Parse(deptId);
                if (OuIid >= 0 && DeptIid >= 0)
                {
                    // Calls the same stored procedure as GetSignInLst, passing usercode where that
                    // method passes the search keyword. No power check is made here, so limiting
                    // the result to one person relies on the value the caller supplies.
                    DataSet dstemp = MyEnt.dbr.SpArGetSignRecord(startDate, endDate, usercode, OuIid, DeptIid);
                    result = dstemp.Tables[0];
                }
            }
            catch (System.Exception ex)
            {
                throw;
            }
            return result;
        }
        #endregion

        #region 考勤打卡详细查询
        /// <summary>
        /// 查询打卡详情
        /// </summary>
        /// <returns></returns>
        public static DataTable GetSignInDetail(string keyvalue
                                                ,string startDate
                                                , string endDate
                                                , string ouId
                                                , string deptId)
        {
            DataTable result = new DataTable();

            // 权限判断
            PowerJson powerTemp = MyCon.MySession.GetMyPower();
            MyBigInt bigintTemp = new MyBigInt(16);
            if (!(powerTemp.Action & bigintTemp).IsZero() || MyCon.MySession.IsSysAdmin())
            {
                try
                {
                    long OuIid = Int64.Parse(ouId);
                    long DeptIid = Int64.Parse(deptId);
                    if (OuIid >= 0 && DeptIid >= 0)
                    {
                        long userIid = ValueProc.AsLong(MyCon.MySession.Get(MyCon.MySessionKey.UserId, true));
                        //Where语句
                        MyOql.WhereClip where = new MyOql.WhereClip();

                        where &= MyEnt.dbr.TarPunchDetail.ActivityStatus == "Y";

                        // The keyword is matched with LIKE %keyword% against remark, position
                        // name, user code and user name. It is also matched against the same
                        // localized punch-type label the query outputs, so searching for the
                        // displayed label finds Company or Outside punches.
                        if (keyvalue != null && keyvalue != "")
                        {
                            where &= MyEnt.dbr.TarPunchDetail.Remark.Like("%" + keyvalue + "%")
                                        | MyOql.dbo.CaseWhen(MyEnt.dbr.TarPunchDetail.PunchType == "Company", new ConstColumn("公司打卡"))
                                            .WhenThen(MyEnt.dbr.TarPunchDetail.PunchType == "Outside", new ConstColumn("外出签到"))
                                            .ElseEnd(MyEnt.dbr.TarPunchDetail.PunchType)
                                            .Like("%" + keyvalue + "%")
                                        | MyEnt.dbr.TarPunchDetail.PositionName.Like("%" + keyvalue + "%")
                                        | MyEnt.dbr.Sys.TsUser.UserCode.Like("%" + keyvalue + "%")
                                        | MyEnt.dbr.Sys.TsUser.UserName.Like("%" + keyvalue + "%");
                        }

                        // The start bound is 06:00 on startDate, so punches between midnight and
                        // 06:00 count toward the previous day.
                        if (startDate != null && startDate != "")
                        {
                            where &= MyEnt.dbr.TarPunchDetail.PunchTime >= (new ConstColumn(startDate).DateAdd(DatePart.Hour, 6));
                        }
                        // The end bound is exclusive at 06:00 on the day after endDate (6 + 24
                        // hours). Using the same date for start and end covers exactly one 24-hour
                        // attendance day starting at 06:00.
                        if (endDate != null && endDate != "")
                        {
                            where &= MyEnt.dbr.TarPunchDetail.PunchTime < (new ConstColumn(endDate).DateAdd(DatePart.Hour, 6 + 24));
                        }
                    
                        // Fetches the department's hierarchy code. The filter built next keeps
                        // punches by enabled station users in any unit whose code plus "->" starts
                        // with that code plus "->". With code "A->B" this matches "A->B" and
                        // "A->B->C" but not "A->BC", so the department and all its descendants are
                        // included without sibling prefixes leaking in. User ids are cast to
                        // AnsiString because the punch UserId is compared as text.
                        string buHierarchy = (string)MyOql.dbo.Select<MyEnt.SysGroup.TsBusinessUnitRule>(MyEnt.dbr.Sys.TsBusinessUnit, 
                                                    o  => o.HierarchyCode).Where(o => o.Iid == DeptIid).SkipPower().ToScalar();
                        where &= MyEnt.dbr.TarPunchDetail.UserId.In(
                                        MyOql.dbo.Select<MyEnt.SysGroup.TsStationUserRule>(MyEnt.dbr.Sys.TsStationUser
                                            , o => new ColumnClip[] { o.UserID.Cast(System.Data.DbType.AnsiString) })
                                    .Where(MyEnt.dbr.Sys.TsStationUser.Buid.In(
                                        MyOql.dbo.Select<MyEnt.SysGroup.TsBusinessUnitRule>(MyEnt.dbr.Sys.TsBusinessUnit
                                            , o => new ColumnClip[] { o.Iid })
                                            .Where((MyEnt.dbr.Sys.TsBusinessUnit.HierarchyCode + "->").Like(buHierarchy + "->%")))
                                    & MyEnt.dbr.Sys.TsStationUser.IsDisabled == 0));

                        // Outputs the localized punch type and a RecordDate moved back one day
                        // when the hour difference between RecordDate and PunchTime is under 6,
                        // matching the 06:00 day boundary of the filter; a 3-hour difference
                        // reports the previous day. The left join adds user code, name and PLevel,
                        // and rows come oldest first. SkipPower bypasses power filtering, since
                        // access was checked above.
                        DataSet ds = MyOql.dbo.Select<MyEnt.TarPunchDetailRule>(MyEnt.dbr.TarPunchDetail
                                                , o   => new ColumnClip[] { 
                                            o.Remark.As("Description")
                                            , MyOql.dbo.CaseWhen(o.PunchType == "Company", new ConstColumn("公司打卡"))
                                                        .WhenThen(o.PunchType == "Outside", new ConstColumn("外出签到"))
                                                        .ElseEnd(o.PunchType).As("PunchType")
                                            , o.PunchTime.As("PunchTime")
                                            , o.PositionName.As("PunchPosition")
                                            , MyOql.dbo.CaseWhen(o.RecordDate.DateDiff(DatePart.Hour, o.PunchTime) < 6, o.RecordDate.DateAdd(DatePart.Day,-1))
                                                        .ElseEnd(o.RecordDate).As("RecordDate")
                                            , o.PositionMap
                                            , o.Describe.As("Reason")
                                        })
                                            .LeftJoin<MyEnt.SysGroup.TsUserRule>(MyEnt.dbr.Sys.TsUser, (a, b) => a.UserId == b.Iid.Cast(System.Data.DbType.AnsiString), o => new ColumnClip[]{ o.UserCode, o.UserName, o.PLevel.As("PLevel")})
                                            .Where(where)
                                            .OrderBy(MyEnt.dbr.TarPunchDetail.PunchTime.Asc)
                                            .SkipPower().ToDataSet();
                        
                    
                        result =  ds.Tables[0];
                    }
                }
                catch (System.Exception ex)
                {
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// 个人-查询打卡详情
        /// </summary>
        /// <returns></returns>
        public static DataTable GetSignInDetail_ByUser(string usercode
                                                        , string startDate
                                                        , string endDate)
        {
            DataTable result = new DataTable();

            try
            {
                // The session user id decides whose punches are returned. It is compared as text
                // because the punch UserId is stored as a string.
                long userIid = ValueProc.AsLong(MyCon.MySession.Get(MyCon.MySessionKey.UserId, true));
                //Where语句
                MyOql.WhereClip where = new MyOql.WhereClip();

                where &= MyEnt.dbr.TarPunchDetail.ActivityStatus == "Y" & MyEnt.dbr.TarPunchDetail.UserId == userIid.ToString();

                // usercode only narrows the result further by LIKE on the joined user code; it
                // cannot widen it beyond the session user.
                if (usercode != null && usercode != "")
                {
                    where &= MyEnt.dbr.Sys.TsUser.UserCode.Like("%" + usercode + "%");
                }

                if (startDate != null && startDate != "")
                {
                    where &= MyEnt.dbr.TarPunchDetail.PunchTime >= (new ConstColumn(startDate).DateAdd(DatePart.Hour, 6));
                }
                if (endDate != null && endDate != "")
                {
                    where &= MyEnt.dbr.TarPunchDetail.PunchTime < (new ConstColumn(endDate).DateAdd(DatePart.Hour, 6 + 24));
                }


                // Same shaping as GetSignInDetail with PunchStatus added, but the newest punches
                // come first.
                DataSet ds = MyOql.dbo.Select<MyEnt.TarPunchDetailRule>(MyEnt.dbr.TarPunchDetail
                                        , o => new ColumnClip[] { o.PunchStatus
                                        , o.Remark.As("Description")
                                        , MyOql.dbo.CaseWhen(o.PunchType == "Company", new ConstColumn("公司打卡"))
                                                    .WhenThen(o.PunchType == "Outside", new ConstColumn("外出签到"))
                                                    .ElseEnd(o.PunchType).As("PunchType")
                                        , o.PunchTime.As("PunchTime")
                                        , o.PositionName.As("PunchPosition")
                                        , MyOql.dbo.CaseWhen(o.RecordDate.DateDiff(DatePart.Hour, o.PunchTime) < 6, o.RecordDate.DateAdd(DatePart.Day,-1))
                                                    .ElseEnd(o.RecordDate).As("RecordDate")
                                        , o.PositionMap
                                        , o.Describe.As("Reason")
                                    })
                                        .LeftJoin<MyEnt.SysGroup.TsUserRule>(MyEnt.dbr.Sys.TsUser, (a, b) => a.UserId == b.Iid.Cast(System.Data.DbType.AnsiString), o => new ColumnClip[]{ o.UserCode, o.UserName, o.PLevel.As("PLevel")})
                                        .Where(where)
                                        .OrderBy(MyEnt.dbr.TarPunchDetail.PunchTime.Desc)
                                        .SkipPower().ToDataSet();

                

                result = ds.Tables[0];
            }
            catch (System.Exception ex)
            {
                throw;
            }

            return result;
        }
        #endregion

        #region 考勤打卡操作
        /// <summary>
        /// 获取指定打卡地址列表
        /// </summary>
        /// <returns></returns>
        public static string GetPunchAnchors()
        {

            // Returns every anchor row, without power filtering, as a JSON array of dictionaries.
            // DoPunch parses it back and reads each item's LatLng, Distance and Name.
            var list = MyOql.dbo.Select<MyEnt.TarPunchAnchorRule>(MyEnt.dbr.TarPunchAnchor)
                          .SkipPower().ToDictList();
            JArray jarray = JArray.FromObject(list);              
            return MyCmn.JsonHelper.ToJson(jarray);
        }

        /// <summary>
        /// 保存打卡数据
        /// </summary>
        /// <returns></returns>
        public static JsonMsg DoPunch(long userId, string userName, string userCode, Double latitude, Double longitude, string address, int type = 1, string reason = "")
        {
            JsonMsg result = new JsonMsg();
            // One timestamp is taken up front and reused for the punch time, the creation and
            // update dates and the message text, so they all agree.
            DateTime punchTime = DateTime.Now;
            bool PunchStatus = false;
            string PunchAnchor = "";
            string AnchorLatLng = "";
            // Type 0 is a company punch and must fall within an anchor's range. Any other type is
            // an outside sign-in and counts as successful without a location check.
            if (type == 0)
            {
                JArray jArray = JArray.Parse(GetPunchAnchors());
                foreach (JToken jItem in jArray)
                {
                    // LatLng is read as "latitude,longitude". A value without a comma, or a
                    // non-numeric Distance, makes parsing throw, and the exception propagates to
                    // the caller.
                    string[] latlng = ((JValue)jItem["LatLng"]).ToString().Split(',');
                    double mLat = double.Parse(latlng[0]);
                    double mLng = double.Parse(latlng[1]);
                    double mDist = double.Parse(((JValue)jItem["Distance"]).ToString());
                    // The GetDistance result is scaled by 1000 before comparison: 0.15 becomes 150
                    // and passes an anchor whose Distance is 200. The first anchor in range wins
                    // and the loop stops.
                    if (MapBiz.GetDistance(latitude, longitude, mLat, mLng) * 1000 <= mDist)
                    {
                        PunchStatus = true;
                        PunchAnchor = ((JValue)jItem["Name"]).ToString();
                        AnchorLatLng = ((JValue)jItem["LatLng"]).ToString();
                        break;
                    }
                }
            }
            else
            {
                PunchStatus = true;
            }
            //保存数据
            string strRemark = "";
            // The remark becomes both the stored Remark and the message text. A failed company
            // punch is still saved, marked with PunchStatus "N".
            if (type == 0)//内部打卡
            {
                if (PunchStatus)
                {
                    strRemark = PunchAnchor + "打卡成功";
                }
                else
                {
                    strRemark = "公司打卡失败，未在指定范围内";
                }
            }
            else
            {
                
                if (PunchStatus)
                {
                    strRemark = "外出签到成功";
                }
                else
                {
                    strRemark = "外出签到失败";
                }
            }

            string strMemo="";
            if (type == 0)//内部打卡
            {
                strMemo = "打卡时间：" + punchTime.ToString(punchTime.ToString("yyyy-MM-dd HH:mm:ss"));
                strMemo += "\r\n打卡地点：" + address;
            }
            else
            {
                strMemo = "签到时间：" + punchTime.ToString(punchTime.ToString("yyyy-MM-dd HH:mm:ss"));
                strMemo += "\r\n签到地点：" + address;
                strMemo += "\r\n外出事由：" + reason;
            }
            string strLatLng = latitude.ToString() + "," + longitude.ToString();
            string mapUrl = MapBiz.StaticAPIUrl();
            // Builds a static map centered on the user's position at zoom 15, with a red marker
            // there. A successful company punch adds a green marker and a label at the matched
            // anchor, with the anchor name URL-encoded.
            mapUrl += "&format=png&size=640*320&center=" + strLatLng + "&zoom=15";
            mapUrl += "&markers=color:red|" + strLatLng;
            if (type == 0 && PunchStatus)
            {
                mapUrl += "&markers=color:green|" + AnchorLatLng + "&labels=border:1|size:8|color:black|bgcolor:white|anchor:0|" + HttpUtility.UrlEncode(PunchAnchor) + "|" + AnchorLatLng;
            }
            // After assembly, every pipe in the whole URL is replaced by its URL-encoded form,
            // including any pipe in the base from StaticAPIUrl.
            mapUrl = mapUrl.Replace("|", HttpUtility.UrlEncode("|"));

            MyEnt.TarPunchDetailRule.Entity entPunchDetail = new MyEnt.TarPunchDetailRule.Entity();
            // Each punch gets a new GUID string as its id, while HeaderId is set to the all-zero
            // GUID string.
            entPunchDetail.Id = System.Guid.NewGuid().ToString();
            entPunchDetail.HeaderId = Guid.Empty.ToString();
            entPunchDetail.PunchType = type==0? "Company" : "Outside";
            entPunchDetail.UserId = userId.ToString();
            entPunchDetail.UserCode = userCode;
            entPunchDetail.PunchTime = punchTime;
            entPunchDetail.PunchStatus = PunchStatus ? "Y" : "N";
            entPunchDetail.PositionName = address;
            // Longitude goes to PositionX and latitude to PositionY, both narrowed to Single.
            entPunchDetail.PositionX = (Single)longitude;
            entPunchDetail.PositionY = (Single)latitude;
            entPunchDetail.PositionMap = mapUrl;
            entPunchDetail.Describe = reason;
            entPunchDetail.Remark = strRemark;
            entPunchDetail.IndexOrder = 1;
            entPunchDetail.ApplicationCode = "TTUTIL";
            entPunchDetail.Tenant = MyCon.MySession.Get(MyCon.MySessionKey.TenantId, true);
            entPunchDetail.Ou = null;
            entPunchDetail.ActivityStatus = "Y";
            entPunchDetail.CreatedBy = userCode;
            entPunchDetail.CreationDate = punchTime;
            entPunchDetail.LastUpdatedAppcode = null;
            entPunchDetail.LastUpdatedBy = userCode;
            entPunchDetail.LastUpdateDate = punchTime;
            entPunchDetail.LastUpdatedLogin = "sa";

            // The WeiXin message is sent only after the insert reports at least one row. A zero
            // count returns the save-failure message and sends nothing.
            int savecount = MyOql.dbo.Insert<MyEnt.TarPunchDetailRule>(MyEnt.dbr.TarPunchDetail, entPunchDetail).Execute();
            if (savecount > 0)
            {
                //同时发微信
                string corpId = (string)MyOql.dbo.Select<MyEnt.ItGroup.TitWeiXinAccountRule>(MyEnt.dbr.It.TitWeiXinAccount
                                        , o => o.CorpId)
                                        .Where(o => o.Code == "Main").Take(1)
                                        .SkipPower().ToScalar();
                string appCode = (string)MyOql.dbo.Select<MyEnt.ItGroup.TitWeiXinAppRule>(MyEnt.dbr.It.TitWeiXinApp
                                        , o => o.Code)
                                        .Where(o => o.Name == "考勤打卡")
                                        .Take(1)
                                        .SkipPower().ToScalar();

                // Passes the remark, memo, map URL and app code, addressed through userCode, to
                // WeiXinBiz.SendNews. The reply is parsed as JSON and its errcode field is read.
                string returnVal = WeiXinBiz.SendNews(strRemark, strMemo, "", mapUrl, appCode, userCode, "", "", corpId);
                JObject jsonObj = JObject.Parse(returnVal);
                // An errcode of "0" counts as success, and msg carries the remark. Any other code
                // returns "发送失败" with the parsed reply in data, even though the punch record has
                // already been saved.
                if (jsonObj["errcode"].ToString() == "0")
                {
                    result.msg = strRemark;
                    result.data = null;
                }
                else
                {
                    result.msg = "发送失败";
                    result.data = jsonObj;
                }
            }
            else
            {
                result.msg = "保存考勤记录失败";
                result.data = null;
            }

            return result;
        }
        #endregion

    }
}
