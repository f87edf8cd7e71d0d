using System.Collections.Generic;
using System.Web.Mvc;
using MyCmn;
using MyEnt;
using MyEnt.CrmGroup;
using MyOql;

namespace PortalBiz
{
    /// <summary>The members the CRMBiz instance methods share; the dispatcher makes a new CRMBiz per call.</summary>
    public partial class CRMBiz
    {
        /// <summary>The message of the last instance call.</summary>
        JsonMsg jm = new JsonMsg();
        /// <summary>Rows touched by the last statement.</summary>
        int res;
        /// <summary>The loan items GenAjLines makes receipt lines of.</summary>
        List<XmlDictionary<string, object>> getin = new List<XmlDictionary<string, object>>();
        /// <summary>The time stamp GenAjLines takes from its template.</summary>
        string tks;

        /// <summary>
        /// Re-inserts a fee row as a detail line of the request it names (DsfeeQkdID); rows that
        /// name none are passed over. Always true, so All visits every row.
        /// </summary>
        static bool jtail(XmlDictionary<string, object> row)
        {
            if (row.ContainsKey("DsfeeQkdID"))
                dbo.Insert(dbr.Crm.TrDsfeeQkMx, TrDsfeeQkMxRule.ToEntity(row)).Execute();
            return true;
        }
    }
}
