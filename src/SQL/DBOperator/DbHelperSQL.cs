using System.Data;
using Npgsql;

namespace SQL.DBOperator
{
    /// <summary>
    /// Runs SQL text as given on the database of the connection string (PostgreSQL, through Npgsql).
    /// Errors are thrown to the caller.
    /// </summary>
    public class DbHelperSQL
    {
        readonly string connectionString;

        public DbHelperSQL(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public DataSet Query(string sql)
        {
            var ds = new DataSet();
            using (var connection = new NpgsqlConnection(connectionString))
            using (var adapter = new NpgsqlDataAdapter(sql, connection))
            {
                adapter.Fill(ds);
            }
            return ds;
        }
    }
}
