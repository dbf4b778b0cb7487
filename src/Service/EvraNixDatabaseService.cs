/*
 * Runs SQL against the workflow databases through SqlClient: every call opens its own connection,
 * gets its command from CreateCommand and disposes both before returning. GetConnectionString maps
 * the target to EvraNixSettings, the shared string by default, and GetDataTable alone also takes
 * an explicit connection string. Reads go through GetDataTable, on which GetIntNullable and the
 * event and transaction lookups build. Writes go through ExecuteNonQuery, whose deadlock retry
 * also covers each batch of the purge in DeleteOldExternalEventsWithRelation, which ends by
 * calling EvraNixXSaleService.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using EvraNix.Models;
using WelbelioConsole;

namespace EvraNix.Service
{
    /// <summary>
    /// SQL Server access through SqlClient. Commands go to the shared database unless the caller
    /// names the main one.
    /// </summary>
    public static class EvraNixDatabaseService
    {
        internal const int DeadlockErrorNumber = 1205;
        /// <summary>
        /// Counts the first try, so a command that deadlocks every time runs three times and fails
        /// on the third.
        /// </summary>
        private const int DeadlockAttempts = 3;

        /// <summary>
        /// First result set, or null when none comes back.
        /// </summary>
        public static DataTable GetDataTable(string sql, List<SqlParameter> parameters, int? commandTimeout = null,
            string connectionString = null, bool isStoredProcedure = false,
            EvraNixEnums.WorkflowDatabaseContext targetDatabase = EvraNixEnums.WorkflowDatabaseContext.SharedDatabase)
        {
            // A non-null connectionString wins, and targetDatabase is then ignored.
            using (var connection = new SqlConnection(connectionString ?? GetConnectionString(targetDatabase)))
            using (var command = CreateCommand(connection, sql, parameters, isStoredProcedure, commandTimeout))
            using (var adapter = new SqlDataAdapter(command))
            {
                var dataSet = new DataSet();
                // No Open here: Fill opens a closed connection itself and closes it again
                // afterwards.
                adapter.Fill(dataSet);
                // Only the first result set is kept; a batch that returns none, such as a lone
                // UPDATE, gives null rather than an empty table.
                return dataSet.Tables.Count > 0 ? dataSet.Tables[0] : null;
            }
        }

        /// <summary>
        /// Returns the rows affected. A deadlock (1205) is tried again, up to three attempts in
        /// all, unless <paramref name="enableRetry"/> is false.
        /// </summary>
        public static int ExecuteNonQuery(string sql, List<SqlParameter> parameters, bool isStoredProcedure = false,
            int? commandTimeout = null,
            EvraNixEnums.WorkflowDatabaseContext targetDatabase = EvraNixEnums.WorkflowDatabaseContext.SharedDatabase,
            bool enableRetry = true)
        {
            using (var connection = new SqlConnection(GetConnectionString(targetDatabase)))
            using (var command = CreateCommand(connection, sql, parameters, isStoredProcedure, commandTimeout))
            {
                // Opened once before the loop, so every retry reuses the same open connection and
                // the same command with its parameters.
                connection.Open();
                // The loop ends only by a return or by an exception the filter lets through.
                // Example: deadlocks on attempts 1 and 2 are logged and retried; a deadlock on
                // attempt 3 fails the filter, as 3 < 3 is false, and is thrown. Any other error is
                // thrown on the first attempt, as is a deadlock when enableRetry is false.
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        return command.ExecuteNonQuery();
                    }
                    catch (SqlException ex) when (enableRetry && ex.Number == DeadlockErrorNumber && attempt < DeadlockAttempts)
                    {
                        // Logs the number of the attempt that deadlocked; the next attempt follows
                        // at once, with no delay.
                        ex.WriteException($"Deadlock, ponowienie {attempt}");
                    }
                }
            }
        }

        /// <summary>
        /// First column of the first row; null when there is no row or the value is NULL.
        /// </summary>
        public static int? GetIntNullable(string sql, List<SqlParameter> parameters)
        {
            var dt = GetDataTable(sql, parameters);
            if (dt == null || dt.Rows.Count == 0 || dt.Rows[0][0] == DBNull.Value)
                return null;

            // Convert.ToInt32 also accepts a bigint or decimal value but throws OverflowException
            // when it lies outside the int range.
            return Convert.ToInt32(dt.Rows[0][0]);
        }

        /// <summary>
        /// transaction_state of an active SQL Server transaction; null when it is gone.
        /// </summary>
        public static int? GetSqlServerTransactionState(long transactionId)
        {
            // The view lists only transactions still active on the server, so a committed or
            // rolled-back id finds no row and gives null.
            return GetIntNullable("SELECT [transaction_state] FROM sys.dm_tran_active_transactions WHERE [transaction_id] = @transactionId",
                new List<SqlParameter> { new SqlParameter("@transactionId", transactionId) });
        }

        public static void SetExternalEventFinished(int externalEventId, int executionStatus)
        {
            // The count of rows affected is dropped, so an id with no event changes nothing and
            // raises nothing.
            ExecuteNonQuery("UPDATE [WelbelioWF].[ExternalEvent] SET [ExecutionStatus] = @executionStatus WHERE [Id] = @externalEventId",
                new List<SqlParameter>
                {
                    new SqlParameter("@executionStatus", executionStatus),
                    new SqlParameter("@externalEventId", externalEventId)
                });
        }

        /// <summary>
        /// Null when there is no such event.
        /// </summary>
        public static EvraNixExternalEvent GetExternalEventById(int externalEventId)
        {
            var dt = GetDataTable(@"SELECT [Id], [ActionCode], [ObjectId], [ObjectType], [Object2Id], [ObjectType2Id], [SystemUserId],
                                   [SystemUsername], [EventUserId], [ExternalSystemId], [ObjectText], [FGUID], [ObjectJSON],
                                   [FUserId], [SourceId], [TransactionId], [ExecutionStatus]
                                   FROM [WelbelioWF].[ExternalEventView] WHERE [Id] = @externalEventId",
                new List<SqlParameter> { new SqlParameter("@externalEventId", externalEventId) });
            if (dt == null || dt.Rows.Count == 0)
                return null;

            DataRow row = dt.Rows[0];
            // Field<T> throws when a column's type differs from T, for example a smallint read as
            // int?. ExternalSystemId is cast to the enum unchecked, so a value such as 3 stays 3,
            // with no named member.
            return new EvraNixExternalEvent
            {
                Id = row.Field<int>("Id"),
                ActionCode = row.Field<int?>("ActionCode"),
                ObjectId = row.Field<int?>("ObjectId"),
                ObjectTypeId = row.Field<int?>("ObjectType"),
                Object2Id = row.Field<int?>("Object2Id"),
                ObjectType2Id = row.Field<int?>("ObjectType2Id"),
                SystemUserId = row.Field<int?>("SystemUserId"),
                SystemUsername = row.Field<string>("SystemUsername"),
                EventUserId = row.Field<int?>("EventUserId"),
                ExternalSytem = (EvraNixExternalSystem?)row.Field<int?>("ExternalSystemId"),
                ObjectText = row.Field<string>("ObjectText"),
                FGUID = row.Field<string>("FGUID"),
                ObjectJSON = row.Field<string>("ObjectJSON"),
                FUserId = row.Field<string>("FUserId"),
                SourceId = row.Field<int?>("SourceId"),
                TransactionId = row.Field<long?>("TransactionId"),
                ExecutionStatus = row.Field<int?>("ExecutionStatus"),
            };
        }

        /// <summary>
        /// Deletes external events older than <paramref name="keepLastDays"/> with their process
        /// executions, execution parameters and tasks, <paramref name="topInterval"/> events a
        /// batch, until a batch deletes nothing or <paramref name="limitHour"/> passes. Then the
        /// old printings when asked, the xsale journal when the flag is set, and the uncategorized
        /// parameters.
        /// </summary>
        public static void DeleteOldExternalEventsWithRelation(int keepLastDays, int topInterval, DateTime? limitHour,
            bool deletePrintings, int printingsKeepLastDays, bool? shouldDeleteOldSiteJournalOrders)
        {
            // A do-while, so one batch always runs, even when limitHour has already passed. The
            // hour is compared with local DateTime.Now after each batch, and a null limitHour lets
            // the loop run until a batch deletes nothing.
            int deleted;
            do
            {
                // Each batch collects up to topInterval ids into a table variable. It then deletes
                // the parameters and tasks found through those events' executions, then the
                // executions, then the events; once the executions are gone, those joins would
                // find nothing. The returned count adds up the rows of every statement, the INSERT
                // included. Example: 1200 old events with topInterval 500 take batches of 500, 500
                // and 200, then one more that finds nothing.
                deleted = ExecuteNonQuery(@"
                    DECLARE @ids TABLE ([Id] INT);
                    INSERT INTO @ids SELECT TOP (@topInterval) [Id] FROM [WelbelioWF].[ExternalEvent]
                        WHERE [Created] < DATEADD(DAY, -@keepLastDays, GETDATE());
                    DELETE P FROM [WelbelioWF].[ProcessExecutionParameters] P
                        JOIN [WelbelioWF].[ProcessExecution] E ON E.[Id] = P.[ProcessExecutionId]
                        WHERE E.[TriggeredByExternalEventId] IN (SELECT [Id] FROM @ids);
                    DELETE T FROM [WelbelioWF].[Task] T
                        JOIN [WelbelioWF].[ProcessExecution] E ON E.[Id] = T.[ProcessExecutionId]
                        WHERE E.[TriggeredByExternalEventId] IN (SELECT [Id] FROM @ids);
                    DELETE FROM [WelbelioWF].[ProcessExecution] WHERE [TriggeredByExternalEventId] IN (SELECT [Id] FROM @ids);
                    DELETE FROM [WelbelioWF].[ExternalEvent] WHERE [Id] IN (SELECT [Id] FROM @ids);",
                    new List<SqlParameter>
                    {
                        new SqlParameter("@topInterval", topInterval),
                        new SqlParameter("@keepLastDays", keepLastDays)
                    });
            }
            while (deleted > 0 && (!limitHour.HasValue || DateTime.Now < limitHour.Value));

            if (deletePrintings)
            {
                // Runs once, not in batches, after the event loop stops, even when it stopped
                // because limitHour passed.
                ExecuteNonQuery("DELETE FROM [WelbelioWF].[Printings] WHERE [Date] < DATEADD(DAY, -@printingsKeepLastDays, GETDATE())",
                    new List<SqlParameter> { new SqlParameter("@printingsKeepLastDays", printingsKeepLastDays) });
            }

            // A null flag counts as false.
            if (shouldDeleteOldSiteJournalOrders == true)
            {
                EvraNixXSaleService.DeleteOldSiteJournalOrders(topInterval, null);
                EvraNixXSaleService.UpdateIntegrationStartDateInConfiguration(null);
            }

            // Runs on every call, whatever the printing and journal arguments.
            EvraNixXSaleService.RemoveUncategorizedParams(null);
        }

        private static string GetConnectionString(EvraNixEnums.WorkflowDatabaseContext targetDatabase)
        {
            // Any value other than MainDatabase selects the shared string, which itself falls back
            // to the main one when EvraNixShared is not configured.
            return targetDatabase == EvraNixEnums.WorkflowDatabaseContext.MainDatabase
                ? EvraNixSettings.ConnectionString
                : EvraNixSettings.SharedConnectionString;
        }

        private static SqlCommand CreateCommand(SqlConnection connection, string sql, List<SqlParameter> parameters,
            bool isStoredProcedure, int? commandTimeout)
        {
            var command = new SqlCommand(sql, connection)
            {
                CommandType = isStoredProcedure ? CommandType.StoredProcedure : CommandType.Text
            };
            // A null timeout leaves the SqlClient default of 30 seconds.
            if (commandTimeout.HasValue)
                command.CommandTimeout = commandTimeout.Value;
            if (parameters != null)
                command.Parameters.AddRange(parameters.ToArray());
            return command;
        }
    }
}
