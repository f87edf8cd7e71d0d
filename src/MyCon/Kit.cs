namespace MyCon
{
    /// <summary>The signed-in user as the CRM documents name it.</summary>
    public static class Kit
    {
        public static AppUserInfo AppUser => new AppUserInfo();

        public class AppUserInfo
        {
            /// <summary>The name written as the handler (开票人) of a document.</summary>
            public string Kpr => MySession.Get(MySessionKey.UserName);
        }
    }
}
