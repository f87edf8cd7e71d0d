/*
 * Declares a flags enum of task sort kinds whose only member, CreatedTime, has the value zero.
 */
using MyCmn;
using MyEnt;
using static MyEnt.dbr;
using MyOql;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Portal.Areas.Mobile.Models;
using Portal.Models;
using System;
using System.Data.SqlClient;
using System.Web;
using System.Transactions;

namespace Portal.Areas.OA.Models
{
    [Flags]
    public enum TaskModelSortKind
    {
        CreatedTime = 0x0
    }
}
