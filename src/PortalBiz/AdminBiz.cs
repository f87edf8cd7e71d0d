/*
 * Static helpers that answer permission and profile questions, write log rows and list the menus
 * the current user clicks most. A permission check resolves a business unit or project and returns
 * true at once when the SpIsAdmin procedure reports the user as admin. Otherwise it maps an
 * application, function and action name to an action id and tests that id as a bit position in the
 * user's PowerJson. That PowerJson is the OR of the powers of all stations the user holds in the
 * unit and its descendants, which are matched by HierarchyCode. Wherever userid defaults to 0, the
 * id is read from the session instead.
 */
using MyCon;
using MyCmn;
using MyCon.Init;
using MyCon.Sys;
using MyEnt;
using MyOql;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Data;
using System;
using NPOI.HSSF.UserModel;
using Newtonsoft.Json.Linq;
using System.Web.Mvc;
using System.Web;
using System.Reflection;
using MyCon.Common;
using NPOI.SS.UserModel;
using System.Transactions;
using NPOI.HSSF.Util;
using Discuz.Common;
using MyEnt.SysGroup;
using MyEnt.FinGroup;
using System.Web.Script.Serialization;
using PortalType;
using System.Security.Policy;
using System.Runtime.Serialization.Json;

namespace PortalBiz
{
    public class AdminBiz
    {
        /// <summary>
        /// Returns at most topnum leaf menus with a non-empty Url that appear in the current user's
        /// click records, each grouped with its highest ClickCount and sorted by that count,
        /// highest first.
        /// </summary>
        public static IEnumerable<MenuRule.Entity> GetMenuList(int topnum = 10)
        {
            var where = new WhereClip();

            #region User 权限判断
            string userCode = MySession.Get(MySessionKey.UserCode, true);
            where &= dbr.Menu.Url != "" & dbr.Menu.IfEnd == 1;
            where &= dbr.Sys.TsSysPowerClick.UserCode == userCode;
            #endregion
            var listMenu = new List<MenuRule.Entity>();
            // The query runs inside a MyOqlConfigScope with ReConfigEnum.NotLicence, and the scope
            // ends when the using block exits.
            using (new MyOqlConfigScope(ReConfigEnum.NotLicence))
            {
                listMenu = dbo.Select<MenuRule>(dbr.Menu)
                            .LeftJoin<SysGroup.TsSysPowerClickRule>(dbr.Sys.TsSysPowerClick, (a, b) => a.Code == b.MenuCode, o => o.ClickCount.Max()
                            )
                            .Take(topnum)
                            .AutoGroup()
                            .Where(where)
                            .OrderBy(o => dbr.Sys.TsSysPowerClick.ClickCount.Desc)
                            .ToEntityList<MenuRule.Entity>(dbr.Menu._);
            }
            return listMenu;
        }

        /// <summary>
        /// 获取配置信息
        /// </summary>
        /// <param name="name">配置名字</param>
        /// <param name="userid">用户ID</param>
        /// <param name="orgid">0、系统默认 1、组织机构默认</param>
        public static JsonMsg GetProfileValue(string name, int userid = 0, int orgid = 0)
        {
            string value = "";
            string msg = "";
            JsonMsg j = new JsonMsg();
            // A userid of 0 means the current session user; any other value is passed through
            // unchanged.
            if (userid == 0)
            {
                userid = MySession.Get(MySessionKey.UserId, true).AsInt();
            }
            // The stored procedure hands back both the value and a message through out parameters,
            // and both are copied into the JsonMsg so the caller sees either one.
            dbr.SpProfileGetValue(name, userid, orgid, out value, out msg);
            j.data = value;
            j.msg = msg;
            return j;
        }

        /// <summary>
        /// 获取用户配置
        /// </summary>
        /// <param name="name"></param>
        /// <param name="userid"></param>
        public static JsonMsg GetUserValue(string name, int userid = 0)
        {
            string value = "";
            string msg = "";
            JsonMsg j = new JsonMsg();
            if (userid == 0)
            {
                userid = MySession.Get(MySessionKey.UserId, true).AsInt();
            }
            // Same pattern as GetProfileValue, but without the orgid level: value goes to data and
            // the procedure's message goes to msg.
            dbr.SpProfileGetUser(name, userid, out value, out msg);
            j.data = value;
            j.msg = msg;
            return j;
        }

        /// <summary>
        /// 用户配置
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="userid"></param>
        public static JsonMsg SaveUserValue(string name, string value, int userid = 0)
        {
            string msg = "";
            JsonMsg j = new JsonMsg();
            if (userid == 0)
            {
                userid = MySession.Get(MySessionKey.UserId, true).AsInt();
            }
            // Only the message is returned; data is left as the new JsonMsg holds it.
            dbr.SpProfileSaveUser(name, value, userid, out msg);
            j.msg = msg;
            return j;
        }

        /// <summary>
        /// 对象复制
        /// </summary>
        /// <param name="o"></param>
        public static object CloneObject(object o)
        {
            //反射得到类的类型
            Type t = o.GetType();
            //反射得 Class类的属性
            PropertyInfo[] pi = t.GetProperties();
            //动态创建一个对象，
            object newobj = t.InvokeMember("", BindingFlags.CreateInstance, null, o, null);
            //复制
            foreach (PropertyInfo p in pi)
            {
                // Read-only properties are skipped, so they keep whatever the constructor gave the
                // new object.
                if (p.CanWrite)//判断属性是否可写
                {
                    //得到源对象的属新值
                    object value = p.GetValue(o, null);
                    //将新值赋给创建的类
                    p.SetValue(newobj, value, null);
                }
            }
            return newobj;
        }
        /// <summary>
        /// 获取服务器调用时间戳
        /// </summary>
        /// <returns></returns>
        public static long GetTimeTickets()
        {
            // Milliseconds from 1970-01-01 to the local current time; for example, one second
            // after midnight of that date gives 1000.
            return ((DateTime.Now) - DateTime.Parse("1970-1-1")).TotalMilliseconds.AsLong();
        }

        /// <summary>
        /// 判断是否是管理员
        /// </summary>
        /// <returns></returns>
        public static bool IsAdmin(int userid, long buid)
        {
            string isAdmin = "";
            dbr.SpIsAdmin(userid, buid, out isAdmin);
            // Only the exact string "Y" counts as admin; an empty or any other output yields
            // false.
            if (isAdmin == "Y")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 判断是否存在功能操作权限
        /// </summary>
        /// <param name="appname"></param>
        /// <param name="funcname"></param>
        /// <param name="actname"></param>
        /// <param name="userid"></param>
        /// <returns></returns>
        public static bool HavePower(string appname, string funcname, string actname, int userid = 0)
        {
            // Selects the business unit whose ParentID is null or 0 and uses its Iid as the unit
            // for the whole check.
            XmlDictionary<string, object> dictbu = dbo.Select<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit,
                                                                a => new ColumnClip[] { 
                                                                   a.Iid
                                                                }
                                                                ).Where(dbr.Sys.TsBusinessUnit.ParentID.IsNull(0) == 0
                                                                ).ToDictionary();
            // With no such unit, permission is denied before the user is even resolved.
            if (dictbu == null) return false;

            int buid = ((Dictionary<string, object>)dictbu)["Iid"].AsInt();

            userid = userid == 0 ? MySession.Get(MySessionKey.UserId, true).AsInt() : userid;
            // The admin check runs before the action lookup, so an admin gets true even when the
            // names match no action.
            if (IsAdmin(userid, buid)) return true;
            int actid = GetActIdByName(appname, funcname, actname);
            // An action id of 0 means the three names matched nothing, which denies access.
            if (actid == 0) return false;
            return HasBuPower(userid, buid, actid);
        }

        /// <summary>
        /// Returns the union of station powers the user holds in the unit or any unit below it; an
        /// admin of the unit gets PowerJson.MaxValue.
        /// </summary>
        public static PowerJson GetBuPower(int userid, int buid)
        {
            if (IsAdmin(userid, buid))
                return PowerJson.MaxValue;

            PowerJson power = new PowerJson();
            var bu = dbr.Sys.TsBusinessUnit.FindByIid(buid);
            // An unknown unit yields an empty PowerJson, which grants no bit.
            if (bu == null) return power;
            // The Like pattern matches descendants only: for HierarchyCode "A" it matches "A->B"
            // and "A->B->C" but not "AB". The equality test in the join adds the unit itself.
            var str = bu.HierarchyCode + "->%";
            // Joins the user's station assignments to the user, to units inside the subtree and to
            // the station, reading the station's Power as a RoleEntity. Users whose IsDisabled is
            // null are treated as enabled (0).
            var lst = dbo.Select<TsStationUserRule>(dbr.Sys.TsStationUser, o => new ColumnClip[0])
                         .Join<TsUserRule>(dbr.Sys.TsUser, (a, b) => a.UserID == b.Iid)
                         .Join<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit, (a, b) => a.Buid == b.Iid & (b.HierarchyCode == bu.HierarchyCode | b.HierarchyCode.Like(str)))
                         .Join<TsStationRule>(dbr.Sys.TsStation, (a, b) => a.StationID == b.Iid, o => new ColumnClip[]{
                                        o.Iid.As("StandardRoleId"),
                                        o.StationCode.As("StandardRoleCode"),
                                        o.StationType.As("StandardRoleType"),
                                        o.Power.As("Power") 
                         })
                        .Where(o => o.UserID == userid & o.IsDisabled.IsNull(0) == 0)
                        .SkipPower()
                        .ToEntityList<RoleEntity>(new RoleEntity());
            // Powers are OR-ed, so a bit granted by any station is granted; no matching stations
            // leaves the power empty.
            foreach (var v in lst)
            {
                power |= new PowerJson(v.Power);
            }
            return power;
        }

        /// <summary>
        /// Project power is the union of GetBuPower over every unit tied to the project (ProjGUID)
        /// inside the subtree of the project's own unit.
        /// </summary>
        public static PowerJson GetProjPower(int userid, int projid)
        {
            PowerJson power = new PowerJson();

            var proj = dbr.Fin.TkProject.FindByIid(projid);
            if (proj == null) return power;

            var bu = dbr.Sys.TsBusinessUnit.FindByIid(proj.Buid);
            if (bu == null) return power;

            // The admin check uses the project's unit; GetBuPower repeats an admin check for each
            // unit it is called on.
            if (IsAdmin(userid, bu.Iid))
                return PowerJson.MaxValue;

            var str = bu.HierarchyCode + "->%";
            var lst = dbo.Select<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit, o => new ColumnClip[]
                    {
                        o.Iid
                    }).Where(
                        dbr.Sys.TsBusinessUnit.ProjGUID == projid &
                                    (dbr.Sys.TsBusinessUnit.HierarchyCode == bu.HierarchyCode |
                                    dbr.Sys.TsBusinessUnit.HierarchyCode.Like(str))
                    )
                    .SkipPower()
                    .ToDictList();
            // All is used as a loop: the lambda always returns true, so every unit row is visited.
            lst.All(o =>
            {
                power |= GetBuPower(userid, ((Dictionary<string, object>)o)["Iid"].AsInt());
                return true;
            });
            return power;
        }

        /// <summary>
        /// f判断用户是在指定的项目是否拥有指定的操作权限
        /// </summary>
        /// <param name="userid">用户ID</param>
        /// <param name="projid">项目ID</param>
        /// <param name="pwid">权限操作bit位</param>
        /// <returns></returns>
        public static bool HasProjPower(int userid, int projid, int pwid)
        {
            PowerJson userPower = GetProjPower(userid, projid);
            // pwid is a bit position: for pwid 5 the mask has only bit 5 set, and a non-zero AND
            // with the user's Action bits grants the action.
            MyBigInt pw = MyBigInt.CreateByBitPositon((uint)pwid);
            if (!(userPower.Action & pw).IsZero())
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 判断用户是在指定的组织单元是否拥有指定的操作权限
        /// </summary>
        /// <param name="userid">用户ID</param>
        /// <param name="ouid">组织单元</param>
        /// <param name="pwid">权限操作bit位</param>
        /// <returns></returns>
        public static bool HasBuPower(int userid, int ouid, int pwid)
        {
            PowerJson userPower = GetBuPower(userid, ouid);
            // Same bit test as HasProjPower, on the unit-level power.
            MyBigInt pw = MyBigInt.CreateByBitPositon((uint)pwid);
            if (!(userPower.Action & pw).IsZero())
            {
                return true;
            }
            return false;
        }

        public static void wb(string msg, string url = "")
        {
            // Writes a log row with the type "Weibo" and an empty remark.
            Log(msg, url, "", "Weibo");
        }

        public static void Log(string msg, string url = "", string remark = "", string ty = "")
        {
            // The user name and user id are read from the session when the row is built; the id is
            // stored in the Value column.
            dbo.Insert<LogRule>(dbr.Log, o =>
                    o.AddTime == DateTime.Now &
                    o.UserName == MySession.Get(MySessionKey.UserName, true).AsString() &
                    o.Value == MySession.Get(MySessionKey.UserId, true).AsLong() &
                    o.Msg == msg &
                    o.Type == ty & o.Remark == remark & o.Url == url
                )
                .Execute();
        }

        /// <summary>
        /// 通过应用程序名、功能名、操作名来获取操作ID
        /// </summary>
        /// <param name="appname"></param>
        /// <param name="funcname"></param>
        /// <param name="actname"></param>
        /// <returns></returns>
        public static int GetActIdByName(string appname, string funcname, string actname)
        {
            int actid = 0;
            // Joins action to function to application and matches all three names; the Iid of the
            // returned row is the action id, and 0 means no match.
            XmlDictionary<string, object> dict = dbo.Select<TsActionRule>(dbr.Sys.TsAction,
                                                                a => new ColumnClip[] { 
                                                                   a.Iid
                                                                }
                                                                ).Join<TsFunctionRule>(dbr.Sys.TsFunction, (a, b) => dbr.Sys.TsFunction.Iid == dbr.Sys.TsAction.FunctionID, o => new ColumnClip[0])
                                                                .Join<TsApplicationRule>(dbr.Sys.TsApplication, (a, b) => dbr.Sys.TsApplication.Iid == dbr.Sys.TsFunction.Applicationid, o => new ColumnClip[0])
                                                                .Where(dbr.Sys.TsApplication.ApplicationName == appname & dbr.Sys.TsFunction.FunctionName == funcname & dbr.Sys.TsAction.ActionName == actname
                                                                ).SkipPower()
                                                                .ToDictionary();
            if (dict != null)
            {
                actid = ((Dictionary<string, object>)dict)["Iid"].AsInt();
            }
            return actid;
        }
        /// <summary>
        /// 判断用户是否有操作权限By组织单元
        /// </summary>
        /// <param name="userid"></param>
        /// <returns></returns>
        public static bool HaveBUPower(int buid, string appname, string funcname, string actname, int userid = 0)
        {
            var bu = dbr.Sys.TsBusinessUnit.FindByIid(buid);
            if (bu == null)
            {
                return false;
            }
            // Unlike HavePower, the action is resolved before the admin check, so an unknown
            // action denies even admins.
            int pwid = GetActIdByName(appname, funcname, actname);
            if (pwid == 0) return false;

            userid = userid == 0 ? MySession.Get(MySessionKey.UserId, true).AsInt() : userid;
            // Admin rights are checked against the unit's CompanyID, not against buid itself.
            if (IsAdmin(userid, (int)bu.CompanyID)) return true;
            return HasBuPower(userid, buid, pwid);
        }

        /// <summary>
        /// 判断用户是否有操作权限By项目
        /// </summary>
        /// <param name="userid"></param>
        /// <returns></returns>
        public static bool HaveProjPower(int projid, string appname, string funcname, string actname, int userid = 0)
        {
            var proj = dbr.Fin.TkProject.FindByIid(projid);
            if (proj == null) return false;
            // Prefers the unit linked to the project through ProjGUID and falls back to the unit
            // stored on the project.
            var bu = dbo.Select<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit, o => new ColumnClip[] { o.Iid, o.CompanyID }).Where(dbr.Sys.TsBusinessUnit.ProjGUID == projid).ToDictionary();
            if (bu == null)
            {
                bu = dbo.Select<TsBusinessUnitRule>(dbr.Sys.TsBusinessUnit, o => new ColumnClip[] { o.Iid, o.CompanyID }).Where(dbr.Sys.TsBusinessUnit.Iid == proj.Buid).ToDictionary();
                if (bu == null) return false;
            }

            int pwid = GetActIdByName(appname, funcname, actname);
            if (pwid == 0) return false;
            userid = userid == 0 ? MySession.Get(MySessionKey.UserId, true).AsInt() : userid;
            // The admin check uses that unit's CompanyID; the bit test then runs over the
            // project's units through HasProjPower.
            if (IsAdmin(userid, (int)((Dictionary<string, object>)bu)["CompanyID"].AsLong())) return true;
            return HasProjPower(userid, projid, pwid);
        }

        /// <summary>
        /// 获取指定权限参数的权限的配置
        /// </summary>
        /// <param name="userid"></param>
        /// <param name="buid"></param>
        /// <param name="app"></param>
        /// <param name="fun"></param>
        /// <param name="act"></param>
        /// <returns></returns>
        public static string GetPowerLst(long userid, long buid, string app = "", string fun = "", string act = "")
        {
            // Only the first result table of the procedure is used; each row becomes a dictionary,
            // and the list is returned as a JSON array string.
            var ds = dbr.SpGetPowerLst(userid, buid, app, fun, act);
            var set = new MyOqlSet().Load(ds.Tables[0]);
            IEnumerable<XmlDictionary<string, object>> lst = set.ToDictArray();
            JArray jArray = JArray.FromObject(lst);
            return JsonHelper.ToJson(jArray);
        }

    }
}
