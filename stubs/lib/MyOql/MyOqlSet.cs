// Stand-in for the maker's ORM MyOql, written from its callers in src/: rows of a procedure's result.
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MyCmn;

namespace MyOql
{
    public class MyOqlSet
    {
        DataTable table;

        public MyOqlSet Load(DataTable table) { this.table = table; return this; }

        /// <summary>The rows, keyed by the column names as the procedure returns them.</summary>
        public IEnumerable<XmlDictionary<string, object>> ToDictArray() => table.Rows.Cast<DataRow>()
            .Select(r => { var d = new XmlDictionary<string, object>(); foreach (DataColumn c in table.Columns) d[c.ColumnName] = r[c]; return d; }).ToList();

        public XmlDictionary<string, object> ToDictModel(int index) => ToDictArray().ElementAtOrDefault(index);
    }
}
