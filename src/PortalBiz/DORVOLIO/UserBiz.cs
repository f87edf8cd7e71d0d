using System.Linq;
using MyEnt;
using MyEnt.DorvolioGroup;
using MyOql;
using static MyEnt.dbr;
using MyCmn;
using System.Web.Mvc;
using System.Web;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using PortalEnt;
using System.Net.Mail;
using System.Data;
using Portal.Areas.DORVOLIO.Models;
using System.Security.Cryptography;
using MyCon;
using Portal.Models;
using PortalBiz.DORVOLIO;

namespace PortalBiz.DORVOLIO
{
    public static class UserBiz
    {
        public static string findGroupDateTime(long groupId)
        {
            // Take(1) keeps only the first matching detail row; with no match there is no row and
            // the result is an empty JSON object.
            XmlDictionary<string, object> dictionary = dbo.Select<TameGroupDetailRule>(dbr.Dorvolio.TameGroupDetail).Where(dbr.Dorvolio.TameGroupDetail.GroupId == groupId).Take(1).ToDictionary();
            JObject obj = JObject.FromObject(dictionary ?? new XmlDictionary<string, object>());
            return JsonHelper.ToJson(obj);
        }
    }
}
