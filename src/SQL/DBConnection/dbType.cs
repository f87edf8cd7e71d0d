using MyEnt;
using MyOql;
using Newtonsoft.Json.Linq;
using MyCmn;
using static MyEnt.dbr;

namespace SQL.DBConnection
{
    /// <summary>
    /// 数据库类型
    /// </summary>
    public enum dbType { Oracle, SQLServer };
}
