/*
 * Gives portal pages forum data: a paged JSON list of recent topics, and a login cookie for the
 * forum site. TopicQuery reads the view VFRMTopic and turns topic and board ids into links routed
 * through the portal's GoToForum.aspx page. AddCookie looks up a forum user by code and writes a
 * "dnt" cookie holding the user id and the DES-encoded password.
 */
using System.Configuration;
using System.Linq;
using System.Transactions;
using MyCmn;
using MyEnt;
using MyOql;
using static MyEnt.dbr;
using System.Web.Mvc;
using MyEnt.ViewGroup;
using Discuz.Common;
using System.Web;

namespace PortalBiz
{
    /// <summary>
    /// 论坛相关
    /// </summary>
    public class ForumBiz
    {
        public static string TopicQuery(int page, int rows)
        {
            string forumBoardUrl = ConfigurationManager.AppSettings["ForumBoardUrl"];
            string forumTopicUrl = ConfigurationManager.AppSettings["ForumTopicUrl"];
            string forumEntry = ConfigurationManager.AppSettings["ForumEntry"];
            // Links join ForumEntry, GoToForum.aspx?url=, the configured URL pattern with
            // "{n}.aspx" removed, the id and ".aspx"; with pattern showtopic-{n}.aspx and Tid 42
            // the link ends url=showtopic-42.aspx. Newest last post comes first; page 3 with rows
            // 10 skips 20 rows and takes 10, so page is 1-based.
            var query = dbo.SkipPower(dbo.Select(View.VFRMTopic, o => new ColumnClip[]
                                   {
                                                o.Title.As("Title")
                                                , ((ColumnClip)new ConstColumn(forumEntry + "portal/OA/Forum/GoToForum.aspx?url=" + forumTopicUrl.Replace("{n}.aspx", "")) + o.Tid + ".aspx").As("Url")
                                                , o.Poster.As("Poster")
                                                , o.Views.As("Views")
                                                , o.Replies.As("Replies")
                                                , o.Lastposter.As("Lastposter")
                                                , o.Lastpost.As("Lastpost")
                                                , o.ForumName
                                                , ((ColumnClip)new ConstColumn(forumEntry + "portal/OA/Forum/GoToForum.aspx?url=" + forumBoardUrl.Replace("{n}.aspx", "")) + o.ForumId + ".aspx").As("ForumUrl")
                                   }).OrderBy(o => o.Lastpost.Desc).Skip((page - 1) * rows).Take(rows));
            var dictList = query.ToDictList();
            var jArr = Newtonsoft.Json.Linq.JArray.FromObject(dictList);
            // The total counts every row of the view regardless of paging, so the caller can work
            // out the page count.
            var total = dbo.Select(View.VFRMTopic, o => o.Count()).ToScalar().AsInt();

            var jObject = new Newtonsoft.Json.Linq.JObject();
            jObject.Add(new Newtonsoft.Json.Linq.JProperty("total", total));
            jObject.Add(new Newtonsoft.Json.Linq.JProperty("rows", jArr));
            // The result has the shape {"total": n, "rows": [...]}, with each row keyed by the
            // aliases above.
            return jObject.ToJson();
        }
        /// <summary>
        /// 增加客户端cookie
        /// </summary>
        /// <param name="usercode">用户名</param>
        /// <returns></returns>
        public static int AddCookie(string usercode)
        {
            string key = ConfigurationManager.AppSettings["ForumPasswordKey"];
            var user = MyOql.dbo.SkipPower(dbo.Select(View.VFRMUser).Where(View.VFRMUser.Usercode == usercode)).Take(1).ToEntity<View.VFRMUserRule.Entity>();
            if (user != null)
            {
                // Any "[" in the encoded password becomes "+" before it is URL-encoded below.
                var desPassword = DES.Encode(user.Password, key).Replace("[", "+");
                var cookie = new HttpCookie("dnt");
                // The cookie domain comes from the TsConfig row whose key is ForumDomain.
                cookie.Domain = (string)MyOql.dbo.SkipPower(dbo.Select(Sys.TsConfig, o => new ColumnClip[] { o.Value }).Where(o => o.Key == "ForumDomain")).Take(1).ToScalar();
                cookie["userid"] = user.Uid.ToString();
                cookie["password"] = HttpUtility.UrlEncode(desPassword);
                cookie.HttpOnly = true;

                // Needs a live HTTP request, since it writes through HttpContext.Current.
                HttpContext.Current.Response.Cookies.Add(cookie);
                return 0;
            }
            else
            {
                // 1 means no user matched, so no cookie was written; 0 means success.
                return 1;
            }
        }
    }
}
