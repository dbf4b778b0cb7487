using System.Collections.Generic;
using System.Linq;
using EvraNix.Stubs;

namespace EvraNix.Tests
{
    /// <summary>
    /// Points the settings at two SQL Server stand-ins, the main database and the shared one,
    /// and clears their replies and requests before each test.
    /// </summary>
    public abstract class StandInTest
    {
        protected static readonly SqlServerStandIn Main = new SqlServerStandIn();
        protected static readonly SqlServerStandIn Shared = new SqlServerStandIn();

        static StandInTest()
        {
            EvraNixSettings.ConnectionString = $"Data Source=127.0.0.1,{Main.Port};Initial Catalog=EvraNix;User ID=worker;Password=worker;Encrypt=False";
            EvraNixSettings.SharedConnectionString = $"Data Source=127.0.0.1,{Shared.Port};Initial Catalog=EvraNixShared;User ID=worker;Password=worker;Encrypt=False";
        }

        protected StandInTest()
        {
            foreach (var standIn in new[] { Main, Shared })
            {
                standIn.Replies.Clear();
                standIn.ClearRequests();
            }
        }

        protected static List<StandInRequest> Sent(SqlServerStandIn standIn, string text)
        {
            return standIn.Requests.Where(r => r.Text.Contains(text)).ToList();
        }
    }
}
