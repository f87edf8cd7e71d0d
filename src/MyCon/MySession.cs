using System.Web;
using MyCon.Sys;

namespace MyCon
{
    /// <summary>
    /// The signed-in user's values, kept in the ASP.NET session under their MySessionKey.
    /// </summary>
    public static class MySession
    {
        public static string Name(MySessionKey key) => "MySessionKey." + (int)key;

        public static string Get(MySessionKey key)
        {
            var session = HttpContext.Current?.Session;
            return session?[Name(key)]?.ToString();
        }

        public static string Get(MySessionKey key, bool fromSession) => Get(key);

        public static void Set(MySessionKey key, object value) => HttpContext.Current.Session[Name(key)] = value;

        public static bool IsSysAdmin() => Get(MySessionKey.IsSysAdmin) == bool.TrueString;

        public static PowerJson GetMyPower() => HttpContext.Current?.Session?[Name(MySessionKey.MyPower)] as PowerJson ?? new PowerJson();
    }

    /// <summary>
    /// Session keys. Names that the code reads for one value are aliases of one member, so the
    /// sign-in sets each value once.
    /// </summary>
    public enum MySessionKey
    {
        UserId = 1, UserID = UserId, userid = UserId, userID = UserId, USER_ID = UserId,
        CurrentUserID = UserId, LoginUSRID = UserId, EmpID = UserId, me = UserId,
        UserCode = 2, LOGIN_CODE = UserCode, WorkflowCode = UserCode, LoginName = UserCode,
        UserName = 3, username = UserName, RealName = UserName,
        TenantCode = 4, tenantCode = TenantCode, TenantID = TenantCode, TenantId = TenantCode,
        OrgCode = TenantCode, CompanyCode = TenantCode,
        ProcUser = 5,
        IsSysAdmin = 6,
        MyPower = 7,
    }

    public static class MyBC
    {
        /// <summary>The signed-in contact, i.e. the current user's id.</summary>
        public const MySessionKey SERVICE_CONTACTID = MySessionKey.UserId;
    }
}
