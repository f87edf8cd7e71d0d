using MyEnt;
using MyOql;
using Newtonsoft.Json.Linq;
using MyCmn;

namespace SQL.DBConnection
{
    /// <summary>
    /// 数据库类型
    /// </summary>
    public enum dbType { Oracle, SQLServer };
}
