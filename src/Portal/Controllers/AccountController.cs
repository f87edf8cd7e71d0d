// Stands in for the portal's sign-in, which is not in the repository: it signs a user in by code
// alone (no password) and fills the session keys the business layer reads.
using System.Web.Mvc;
using MyCon;
using MyCon.Sys;
using MyEnt;
using MyEnt.SysGroup;
using MyOql;
using PortalBiz;

namespace Portal.Controllers
{
    public class AccountController : Controller
    {
        public ActionResult Login(string userCode)
        {
            var msg = new JsonMsg();
            Session.Clear(); // a refused sign-in leaves no one signed in
            var user = dbo.SelectWhere(dbr.Sys.TsUser, o => o.UserCode == userCode).ToEntity<TsUserRule.Entity>();
            if (user == null) { msg.msg = "用户不存在"; return msg; }
            if (user.IsDisabeld == 1) { msg.msg = "用户已停用"; return msg; }

            // The tenant is the code of the company the user's department belongs to.
            var dept = dbr.Sys.TsBusinessUnit.FindByIid(user.DepartmentID);
            var company = dept == null ? null : dbr.Sys.TsBusinessUnit.FindByIid(dept.CompanyID);
            MySession.Set(MySessionKey.UserId, user.Iid);
            MySession.Set(MySessionKey.UserCode, user.UserCode);
            MySession.Set(MySessionKey.UserName, user.UserName);
            MySession.Set(MySessionKey.TenantCode, company?.BUCode);
            MySession.Set(MySessionKey.IsSysAdmin, user.IsAdmin == 1);
            // The user's rights in the company (the OR of the posts' powers; everything for an admin).
            MySession.Set(MySessionKey.MyPower, company == null ? new PowerJson() : AdminBiz.GetBuPower((int)user.Iid, (int)company.Iid));
            msg.success = true;
            msg.data = new { user.Iid, user.UserCode, user.UserName, TenantCode = company?.BUCode };
            return msg;
        }

        public ActionResult Logout()
        {
            Session.Clear();
            return new JsonMsg { success = true };
        }
    }
}
