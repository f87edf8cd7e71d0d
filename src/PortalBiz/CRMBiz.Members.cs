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

        /// <summary>The open loan fees (贷款类房款 with a balance) of the sale the template names, with the columns GenAjLines reads.</summary>
        static List<XmlDictionary<string, object>> LoanFees(XmlDictionary<string, object> ent) => dbo.SkipPower(dbr.Crm.TrFee
            .Select(a => new ColumnClip[] { a.ItemType, a.ItemName, a.LastDate.IsNull(System.DateTime.Now), a.Amount, a.RmbAmount, a.TradeID })
            .LeftJoin(dbr.Crm.TrTrade, (a, b) => a.TradeID == b.Iid, o => new ColumnClip[] { o.CstAllName.As("CstName"), o.RoomID })
            .LeftJoin(dbr.Crm.TrRoom, (a, b) => dbr.Crm.TrTrade.RoomID == b.Iid, o => new ColumnClip[] { o.RoomCode })
            .Where(dbr.Crm.TrFee.TradeID == ent["SaleID"].AsInt() & dbr.Crm.TrFee.ItemType == "贷款类房款" & dbr.Crm.TrFee.RmbYe > 0)).ToDictList();

        /// <summary>
        /// Re-inserts a fee row as a detail line of the request it names (DsfeeQkdID); rows that
        /// name none are passed over. Always true, so All visits every row.
        /// </summary>
        static bool InsertQkMx(XmlDictionary<string, object> row)
        {
            if (row.ContainsKey("DsfeeQkdID"))
                dbo.Insert(dbr.Crm.TrDsfeeQkMx, TrDsfeeQkMxRule.ToEntity(row)).Execute();
            return true;
        }
    }
}
