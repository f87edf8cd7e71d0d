/*
 * A plain data holder for syncing a user: code, name, business-unit path and a disable flag kept
 * as an int, with no logic or validation of its own.
 */
namespace PortalBiz.Model
{
    public class UserSyncModel
    {
        private string _usercode;

        public string UserCode
        {
            get { return _usercode; }
            set { _usercode = value; }
        }
        private string _username;

        public string UserName
        {
            get { return _username; }
            set { _username = value; }
        }
        private string _bupath;

        public string BUPath
        {
            get { return _bupath; }
            set { _bupath = value; }
        }
        private int _isdisable;

        public int IsDisable
        {
            get { return _isdisable; }
            set { _isdisable = value; }
        }

    }
}
