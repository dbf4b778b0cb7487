using System;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using EvraNix.Service;
using Xunit;

namespace EvraNix.Tests
{
    public class CleanupTests : StandInTest
    {
        [Fact]
        public void XSale_JournalPurgeAndStartDateMoveGoToTheMainDatabaseAndADeadlockIsRetried()
        {
            // The first start date update fails with deadlock 1205; the two updates counted below
            // show it was sent again.
            Main.Replies.Add("when IntegrationStartDate\nonce\nerror 1205 deadlock");

            EvraNixXSaleService.DeleteOldSiteJournalOrders(500, 60);
            EvraNixXSaleService.UpdateIntegrationStartDateInConfiguration(60);

            var purge = Sent(Main, "[WelbelioSEI].[SiteJournalOrders]").Single();
            Assert.Equal(new object[] { 500, 6, 1, 2000 }, purge.Parameters.Values);
            var updates = Sent(Main, "IntegrationStartDate");
            Assert.Equal(2, updates.Count);
            Assert.Equal(39, updates[1].Parameters["@ModulId"]);
            Assert.Empty(Shared.Requests);
        }

        [Fact]
        public void RemoveUncategorizedParams_RunsOnlyForAnActiveWorkerXSalesAndIsNotRetried()
        {
            Main.Replies.Add(@"
when IsXsale
once
columns IsXsale int
row 0
when IsXsale
columns IsXsale int
row 1
when AXN.Parameter
error 1205 deadlock");

            // The first IsXsale reply is 0, so no parameter cleanup is sent; the second is 1, so
            // the next call sends it, gets the deadlock as a SqlException and, with a single
            // request recorded, shows no retry.
            EvraNixXSaleService.RemoveUncategorizedParams(null);
            Assert.Empty(Sent(Main, "AXN.Parameter"));

            Assert.Equal(1205, Assert.Throws<SqlException>(() => EvraNixXSaleService.RemoveUncategorizedParams(null)).Number);
            Assert.Single(Sent(Main, "AXN.Parameter"));
        }

        [Fact]
        public void Scheduler_NothingIsScheduledWhenAutoDeleteIsOff()
        {
            Shared.Replies.Add("when [BooleanValue]\ncolumns BooleanValue bit\nrow 0");
            var scheduler = new EvraNixDeleteProcessExecutionItemsScheduler();

            scheduler.Start();

            Assert.False(scheduler.IsScheduled);
            Assert.Empty(Sent(Shared, "[IntegerValue]"));
        }

        [Fact]
        public void Scheduler_InsideTheWindowTheCleanupRunsAtOnceUntilABatchDeletesNothing()
        {
            // Auto delete on, then printings off; keep 30 days, 100 a batch, window 0 to 24 hours.
            Shared.Replies.Add(@"
when [BooleanValue]
once
columns BooleanValue bit
row 1
when [BooleanValue]
columns BooleanValue bit
row 0" + string.Concat(new[] { 30, 100, 24, 0, 90 }.Select(value => $@"
when [IntegerValue]
once
columns IntegerValue int
row {value}")) + @"
when DECLARE @ids
once
affected 100
when DECLARE @ids
affected 0");
            var scheduler = new EvraNixDeleteProcessExecutionItemsScheduler();

            scheduler.Start();
            // The cleanup runs off the test thread, so wait up to ten seconds until it reaches the
            // main database, then wait for its processing to end.
            Assert.True(SpinWait.SpinUntil(() => Sent(Main, "IsXsale").Any(), 10000));
            scheduler.WaitForProcessing();

            var batches = Sent(Shared, "DECLARE @ids");
            // A first batch deleting the full 100 asks for another; the second deletes 0 and ends
            // the loop.
            Assert.Equal(2, batches.Count);
            Assert.Equal(new object[] { 100, 30 }, batches[0].Parameters.Values);
            Assert.Empty(Sent(Shared, "[Printings]"));
            Assert.Empty(Sent(Main, "SiteJournalOrders"));
            Assert.Equal(DateTime.Today.AddDays(1), scheduler.ScheduledDate);
        }

        [Fact]
        public void DeleteOldExternalEvents_StopsPastTheLimitHourAndDeletesPrintingsAndJournalWhenAsked()
        {
            Shared.Replies.Add("when DECLARE @ids\naffected 100");

            // The limit hour is a minute gone, so only one batch runs although it deleted a full
            // 100, and the printings and journal cleanup still follow.
            EvraNixDatabaseService.DeleteOldExternalEventsWithRelation(30, 100, DateTime.Now.AddMinutes(-1), true, 90, true);

            Assert.Single(Sent(Shared, "DECLARE @ids"));
            Assert.Equal(90, Sent(Shared, "[Printings]").Single().Parameters["@printingsKeepLastDays"]);
            Assert.Equal(100, Sent(Main, "SiteJournalOrders").Single().Parameters["@DeleteTOPInterval"]);
            Assert.Single(Sent(Main, "IntegrationStartDate"));
        }

        [Fact]
        public void Configuration_MissingCodeIsInsertedUnlessTheCallerSaysNot()
        {
            Shared.Replies.Add("when [IntegerValue]\ncolumns IntegerValue int\nrow 15");

            Assert.Equal(15, EvraNixConfigurationService.GetConfigurationValueInteger("A"));
            Assert.Null(EvraNixConfigurationService.GetConfigurationValueBooleanNullable("B"));
            // Only B is inserted: A got a row, and C was asked with record creation turned off.
            Assert.Null(EvraNixConfigurationService.GetConfigurationValueBooleanNullable("C", shouldCreateConfigurationValueRecord: false));

            Assert.Equal(new object[] { "B" }, Sent(Shared, "INSERT INTO [WelbelioWF].[Configuration]").Select(r => r.Parameters["@code"]));
        }
    }
}
