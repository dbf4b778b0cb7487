/*
 * Runs maintenance SQL against the main database for a sale integration. It trims old site journal
 * orders in batches, moves a configuration start date forward to a cutoff, and deletes unused
 * parameters in pages. The first two share the offsets held in the static fields, so their cutoff
 * is the same: six months and one day before the current server time. Parameter removal first
 * checks that the WorkerXSales module is active and does nothing otherwise.
 */
using EvraNix.Service;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using EvraNix.Extenstions;

namespace EvraNix.Service
{
    public static class EvraNixXSaleService
    {
        /// <summary>
        /// The cutoff is built as GETDATE() minus LastDayOffset days, then minus LastMonthOffset
        /// months. With 6 and 1, a row is old once it is more than six months and one day old.
        /// </summary>
        private static int LastMonthOffset = 6;
        private static int LastDayOffset = 1;
        /// <summary>
        /// The number of newest rows per AccountId that are kept whatever their age.
        /// </summary>
        private static int RecordOffset = 2000;
        /// <summary>
        /// The update in UpdateIntegrationStartDateInConfiguration only touches configuration rows
        /// whose ModulId equals this value.
        /// </summary>
        private static int ModulId = 39;


        /// <summary>
        /// Wyczyść stare zdarzenia xsale, działa analogicznie jak zdarzenie bazodanowe
        /// </summary>
        public static void DeleteOldSiteJournalOrders(int deleteTOPInterval, int? commandTimeout)
        {
            // DeleteTOPInterval sets the batch size; the other three values come from the static
            // fields.
            List<SqlParameter> sqlParameters = new List<SqlParameter>()
            {
                new SqlParameter("@DeleteTOPInterval", deleteTOPInterval),
                new SqlParameter("@LastMonthOffset",LastMonthOffset),
                new SqlParameter("@LastDayOffset",LastDayOffset),
                new SqlParameter("@RecordOffset",RecordOffset),
            };

            // The loop ranks each account's rows newest first. It deletes up to DeleteTOPInterval
            // rows that rank above RecordOffset and are older than the cutoff, and it stops once a
            // pass deletes nothing (@@ROWCOUNT is 0). For example, an account with 2500 rows keeps
            // its 2000 newest; the 500 oldest go if they predate the cutoff. A batch size of 0
            // ends after one empty pass. Ranking is recomputed each pass, so rows already deleted
            // never shift the kept 2000.
            EvraNixDatabaseService.ExecuteNonQuery(
            @"
                DECLARE @r INT;
                DECLARE @EventDate DATETIME = (SELECT DATEADD(MONTH, -@LastMonthOffset, DATEADD(DAY, -@LastDayOffset, GETDATE())));
                SET @r = 1;

                WHILE @r > 0
                BEGIN
                    WITH EntriesToDelete AS (
                        SELECT 
                            Id,
                            AccountId,
                            CreateDate,
                            ROW_NUMBER() OVER (PARTITION BY AccountId ORDER BY CreateDate DESC) AS rn
                        FROM 
                            [WelbelioSEI].[SiteJournalOrders] WITH (NOLOCK)
                    )
                    DELETE FROM [WelbelioSEI].[SiteJournalOrders]
                    WHERE Id IN (
                        SELECT TOP (@DeleteTOPInterval) Id 
                        FROM EntriesToDelete 
                        WHERE rn > @RecordOffset
                        AND CreateDate < @EventDate
                    );

                    SET @r = @@ROWCOUNT;
                END;"
            , sqlParameters, commandTimeout: commandTimeout, targetDatabase: EvraNixEnums.WorkflowDatabaseContext.MainDatabase);
        }

        /// <summary>
        /// Moves the IntegrationStartDate setting up to the shared cutoff.
        /// </summary>
        public static void UpdateIntegrationStartDateInConfiguration(int? commandTimeout)
        {
            List<SqlParameter> sqlParameters = new List<SqlParameter>()
            {
                new SqlParameter("@LastMonthOffset",LastMonthOffset),
                new SqlParameter("@LastDayOffset",LastDayOffset),
                 new SqlParameter("@ModulId",ModulId)
            };

            // The WHERE clause only replaces a value older than the cutoff, so the stored date can
            // move forward but never back. A date already inside the last six months and one day
            // is left alone.
            EvraNixDatabaseService.ExecuteNonQuery(
            @"
                UPDATE [WelbelioWF].[Configuration]
                SET [DatetimeValue] = DATEADD(MONTH, -@LastMonthOffset, DATEADD(DAY, -@LastDayOffset, GETDATE()))
                WHERE 
                    [Code] = 'IntegrationStartDate'
                    AND [DatetimeValue] < DATEADD(MONTH, -@LastMonthOffset, DATEADD(DAY, -@LastDayOffset, GETDATE()))
                    AND [ModulId] = @ModulId;"
            , sqlParameters, commandTimeout: commandTimeout, targetDatabase: EvraNixEnums.WorkflowDatabaseContext.MainDatabase);
        }

        /// <summary>
        /// Usuwa parametry z alokacją uncategorized; typu makieta
        /// </summary>
        public static void RemoveUncategorizedParams(int? commandTimeout)
        {
            // Returns at once when the WorkerXSales module is not active, so no SQL runs.
            if (!IsxSale()) { return; }

            // Each pass removes at most 10 parameters, and there are at most 10000 passes. That
            // caps one call at 100000 parameters, after skipping the 10000 newest unused ones.
            List<SqlParameter> sqlParameters = new List<SqlParameter>()
            {
                new SqlParameter("@deletedPageSize", 10),
                new SqlParameter("@loopRepetitions", 10000),
                new SqlParameter("@preserveNewestParameters", 10000)
            };

            // A parameter is unused when it has no category, no offer value and no variant
            // definition row. Ordering by Id descending and skipping @preserveNewestParameters
            // rows leaves the highest-Id unused parameters in place. The loop breaks when a page
            // comes back empty. Multi-values are deleted before their parameters, and the table
            // variable is cleared after each pass so the next count sees only the new page.
            // Retries are switched off for this call.
            EvraNixDatabaseService.ExecuteNonQuery(
        @"
            declare @i int = 0;
            declare @parameterIds table(id INT)
            WHILE @i < @loopRepetitions
            BEGIN
            set @i = @i + 1
            /*--------------*/
            insert into @parameterIds SELECT P.Id
            FROM AXN.Parameter P with(nolock)
            left join AXN.ParameterCategory PC with(nolock) on P.Id = PC.ParameterId
              left join AXN.OfferParameterValue OPV with(nolock) on OPV.ParameterId = P.Id
              left join AXN.OfferVariantDefinition OVD with(nolock) on OVD.ParameterId = P.Id
               where 
              PC.Id is null and 
              OVD.Id is null and  
              OPV.Id is  null
            ORDER BY P.Id desc
            OFFSET @preserveNewestParameters ROWS
            FETCH NEXT @deletedPageSize ROWS ONLY
            if (select count(0) from @parameterIds) = 0
            begin 
	            break
            end            
            /*--Deleting--*/
            delete from AXN.ParameterMultiValue where ParameterId in (select id from @parameterIds)
            delete from AXN.Parameter where Id in (select id from @parameterIds)
            /*--------------*/
            delete from @parameterIds
            END", sqlParameters, commandTimeout: commandTimeout, targetDatabase: EvraNixEnums.WorkflowDatabaseContext.MainDatabase, enableRetry:false);
        }


        /// <summary>
        /// Sprawdza czy aktywny worker potrzebny dla Xsale
        /// </summary>
        private static bool IsxSale()
        {
            // The query always returns a single IsXsale column: 1 when an active ProcessModule row
            // named WorkerXSales exists, otherwise 0.
            var result = EvraNixDatabaseService.GetDataTable(@"IF EXISTS (SELECT 1 FROM [WelbelioWF].[ProcessModule] WHERE [Active] = 1 AND [Name] = 'WorkerXSales')
            BEGIN
                SELECT 1 AS IsXsale
            END
            ELSE
            BEGIN
                SELECT 0 AS IsXsale
            END", null, targetDatabase: EvraNixEnums.WorkflowDatabaseContext.MainDatabase);

            // A null result counts as not enabled.
            if (result == null) { return false; }

            // FirstOrDefault gives 0 for an empty table, so a missing row also counts as not
            // enabled.
            var enabled = result.AsEnumerable()
                .Select(dr => dr.Field<Int32>("IsXsale"))
                .FirstOrDefault();

            if (enabled == 0) { return false; }
            return true;
        }

    }
}
