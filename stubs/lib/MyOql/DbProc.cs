// Stand-in for the maker's ORM MyOql, written from its callers in src/: stored procedures, as
// PostgreSQL functions called with every argument as a parameter.
using System.Data;
using System.Linq;

namespace MyOql
{
    public static class DbProc
    {
        static string CallSql(SqlContext c, string name, object[] args) =>
            "SELECT * FROM " + Db.Quote(name) + "(" + string.Join(", ", args.Select(a => c.Param(a))) + ")";

        /// <summary>The rows the function returns.</summary>
        public static DataSet Query(string name, params object[] args)
        {
            var c = new SqlContext();
            return Db.DataSet(CallSql(c, name, args), c);
        }

        /// <summary>The values of the function's OUT and INOUT parameters, in order.</summary>
        public static object[] Call(string name, params object[] args)
        {
            var c = new SqlContext();
            var row = Db.Rows(CallSql(c, name, args), c).FirstOrDefault();
            return row == null ? new object[0] : row.Values.ToArray();
        }
    }
}
