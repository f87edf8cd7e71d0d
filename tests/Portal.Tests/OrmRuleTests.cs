using System;
using System.Net;
using Xunit;
using static Portal.Tests.PortalHost;

namespace Portal.Tests
{
    /// <summary>Rules of the ORM stand-in that the jobs rest on, through the code that relies on them.</summary>
    [Collection("portal")]
    public class OrmRuleTests
    {
        readonly PortalHost host;
        public OrmRuleTests(PortalHost host) { this.host = host; host.Login(); }

        [Fact]
        public void A_transaction_scope_left_uncompleted_writes_nothing()
        {
            Sql("INSERT INTO \"TsUser\" (\"Iid\",\"UserCode\",\"UserName\",\"DepartmentID\",\"IsAdmin\",\"IsDisabeld\") VALUES (9600001,'orm9600001','原顾问',1,0,0),(9600002,'orm9600002','新顾问',1,0,0)");
            Sql("INSERT INTO \"TrOpportunity\" (\"Iid\",\"ProjID\",\"Buid\",\"UserID\") VALUES (9600001,9600001,1,9600001)");
            Sql("INSERT INTO \"TrOpp2Cst\" (\"OppID\",\"CstID\") VALUES (9600001,9600001)");
            Sql("INSERT INTO \"TrCstAttach\" (\"Iid\",\"CstID\",\"UserID\") VALUES (9600001,9600001,9600001)");
            // AssignSaler's third write, the handover record, is refused, so its first two writes roll back with it.
            Sql("ALTER TABLE \"TrOpp2Fpjl\" ADD CONSTRAINT \"NoHandover9600001\" CHECK (\"OppID\" <> 9600001)");
            try { Assert.Equal(HttpStatusCode.InternalServerError, host.Get("CRMBiz/AssignSaler?oppid=9600001&userid=9600002").StatusCode); }
            finally { Sql("ALTER TABLE \"TrOpp2Fpjl\" DROP CONSTRAINT \"NoHandover9600001\""); }
            Assert.Equal(9600001L, Convert.ToInt64(Sql("SELECT \"UserID\" FROM \"TrOpportunity\" WHERE \"Iid\" = 9600001")));
            Assert.Equal(9600001L, Convert.ToInt64(Sql("SELECT \"UserID\" FROM \"TrCstAttach\" WHERE \"Iid\" = 9600001")));
        }
    }
}
