using System.Configuration;
using System.Data.SqlClient;

namespace EvraNix
{
    /// <summary>
    /// Settings given by the host program's App.config: the connection strings "EvraNix" and
    /// "EvraNixShared" (optional) and the appSetting "ModuleName".
    /// </summary>
    public static class EvraNixSettings
    {
        private static string _sharedConnectionString = ConfigurationManager.ConnectionStrings["EvraNixShared"]?.ConnectionString;

        /// <summary>
        /// Main database, the one the worker works on.
        /// </summary>
        public static string ConnectionString { get; set; } = ConfigurationManager.ConnectionStrings["EvraNix"]?.ConnectionString;

        /// <summary>
        /// Shared database of a workflow on several databases; the main one when not given.
        /// </summary>
        public static string SharedConnectionString
        {
            get { return _sharedConnectionString ?? ConnectionString; }
            set { _sharedConnectionString = value; }
        }

        public static string DatabaseName => new SqlConnectionStringBuilder(ConnectionString).InitialCatalog;

        public static string ModuleName { get; set; } = ConfigurationManager.AppSettings["ModuleName"];

        /// <summary>
        /// Named mutex per document; Global makes it visible to every session of the machine.
        /// </summary>
        public const string Mutex_GetOrCreateFGUIDbyEvent_Format = @"Global\EvraNix_GetOrCreateFGUIDbyEvent_{0}";

        public static class Apm
        {
            public const string TransactionName_DeleteExternalEvents_Start = "DeleteExternalEvents_Start";
            public const string TransactionName_DeleteExternalEvents_OnTimerElapsed = "DeleteExternalEvents_OnTimerElapsed";
            public const string TransactionName_DeleteExternalEvents_ScheduleNextDate = "DeleteExternalEvents_ScheduleNextDate";
        }
    }
}
