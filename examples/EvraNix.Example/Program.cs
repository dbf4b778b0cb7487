/*
 * Runs each library entry point once in a fixed order and prints what comes back: the
 * external-event calls of EvraNixService, one shipment lookup and the three xsale clean-up calls.
 * Last, it starts the cleanup scheduler and waits on it before printing the next run date.
 */
using System;
using System.Threading;
using EvraNix;
using EvraNix.Models;
using EvraNix.Service;

namespace EvraNix.Example
{
    /// <summary>
    /// A host program: App.config gives the library its settings, and each database call is
    /// called once against the SQL Server stand-in that run.sh starts with replies.txt.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            EvraNixService.AddExternalEvent(10, 20, 30, 5, "jan", 6);
            Console.WriteLine("AddExternalEvent: sent");

            // A responseId that matches no member of EvraNixExternalEventState, such as the -1 or
            // -4 the enum's comment mentions, prints as its bare number in the parentheses; 2
            // prints WithoutTransaction.
            EvraNixService.ProcessDelayedEventTask(10, out int responseId, out string responseText);
            Console.WriteLine($"ProcessDelayedEventTask(10): responseId {responseId} ({(EvraNixExternalEventState)responseId}), responseText {responseText ?? "NULL"}");

            Console.WriteLine($"IsTaskHoldEnabled(5): {EvraNixService.IsTaskHoldEnabled(5)}");
            Console.WriteLine($"GetExternalEventIdByFGUID: {EvraNixService.GetExternalEventIdByFGUID("6d0c9e1a")}");
            Console.WriteLine($"GetProcessModuleIdByName(WorkerXSales): {EvraNixService.GetProcessModuleIdByName("WorkerXSales")}");
            var externalEvent = new EvraNixExternalEvent { Id = 10, ObjectId = 20, ObjectTypeId = 30 };
            Console.WriteLine($"GetOrCreateFGUIDbyEvent: {EvraNixService.GetOrCreateFGUIDbyEvent(externalEvent, true)}");

            var shipment = EvraNixShipmentService.GetShipmentDetails(1, 2);
            Console.WriteLine($"GetShipmentDetails(1, 2): {shipment.Name}, waybill {shipment.Waybill}, {shipment.Date}");

            // These are the same three calls that DeleteOldExternalEventsWithRelation makes after
            // its batches when its journal flag is true, here with 500 where it passes
            // topInterval.
            EvraNixXSaleService.DeleteOldSiteJournalOrders(500, null);
            EvraNixXSaleService.UpdateIntegrationStartDateInConfiguration(null);
            EvraNixXSaleService.RemoveUncategorizedParams(null);
            Console.WriteLine("EvraNixXSaleService: journal purged, integration start date moved, uncategorized parameters removed");

            var scheduler = new EvraNixDeleteProcessExecutionItemsScheduler();
            scheduler.Start();
            // Inside the cleanup window the run starts at once and schedules the next one.
            SpinWait.SpinUntil(() => scheduler.IsScheduled, 10000);
            // SpinUntil gives up after 10000 ms and its result is ignored, so WaitForProcessing is
            // reached whether or not a next run was scheduled.
            scheduler.WaitForProcessing();
            Console.WriteLine($"Cleanup scheduler: run done, next run {scheduler.ScheduledDate}");
        }
    }
}
