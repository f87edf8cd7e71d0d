// Stand-in for the maker's utility library MyCmn: puts rows into a JsonMsg as its data.
using System.Collections.Generic;
using System.Web.Mvc;

namespace MyCmn
{
    public class TableConvert2
    {
        readonly JsonMsg msg;
        public TableConvert2(JsonMsg msg) { this.msg = msg; }

        public JsonMsg AddRecs(List<XmlDictionary<string, object>> rows)
        {
            var all = msg.data as List<XmlDictionary<string, object>> ?? new List<XmlDictionary<string, object>>();
            all.AddRange(rows);
            msg.data = all;
            return msg;
        }
    }
}
