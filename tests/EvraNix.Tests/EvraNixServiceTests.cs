using System;
using System.Linq;
using EvraNix.Models;
using EvraNix.Service;
using EvraNix.Stubs;
using Xunit;

namespace EvraNix.Tests
{
    public class EvraNixServiceTests : StandInTest
    {
        /// <summary>
        /// One view row for event 10 with action 1, object 20 and external system 1; every other
        /// column is NULL.
        /// </summary>
        private const string EventView = @"
when [ExternalEventView]
columns Id int, ActionCode int, ObjectId int, ObjectType int, Object2Id int, ObjectType2Id int, SystemUserId int, SystemUsername nvarchar, EventUserId int, ExternalSystemId int, ObjectText nvarchar, FGUID nvarchar, ObjectJSON nvarchar, FUserId nvarchar, SourceId int, TransactionId bigint, ExecutionStatus int
row 10 | 1 | 20 | NULL | NULL | NULL | NULL | NULL | NULL | 1 | NULL | NULL | NULL | NULL | NULL | NULL | NULL";

        /// <summary>
        /// Turns a request into its parameter values joined by commas, a null value shown as a
        /// dash.
        /// </summary>
        private static string Values(StandInRequest request)
        {
            return string.Join(",", request.Parameters.Values.Select(v => v ?? "-"));
        }

        [Fact]
        public void AddExternalEvent_EveryOverloadSendsTheProcedureWithNullsAsDBNull()
        {
            EvraNixService.AddExternalEvent(10, 20, 30, 5, "u", 6);
            EvraNixService.AddExternalEvent(10, 20, 30, 5, "u", 6, "{}");
            EvraNixService.AddExternalEvent(10, 20, 30, 40, 50, 5, "u", 6, EvraNixExternalSystem.Erp);
            // This overload is given the main connection string, so its request goes to Main,
            // which is why eight lines, not nine, are expected from Shared and Main holds exactly
            // one request.
            EvraNixService.AddExternalEvent(10, 20, 30, 40, 50, 5, "u", 6, EvraNixExternalSystem.Erp, EvraNixSettings.ConnectionString);
            EvraNixService.AddExternalEvent(10, 20, 30, 40, 50, 5, "u", 6, EvraNixExternalSystem.Erp, null, "t");
            EvraNixService.AddExternalEvent(10, 20, 30, 40, 50, 5, "u", 6, EvraNixExternalSystem.Erp, null, "t", "g");
            EvraNixService.AddExternalEvent(10, 20, 30, 40, 50, 5, "u", 6, EvraNixExternalSystem.Erp, null, "t", "g", 8);
            EvraNixService.AddExternalEvent(10, 20, 30, 40, 50, 5, "u", 6, EvraNixExternalSystem.Erp, null, "t", "g", "j", "f", 8);
            // An event object with only ActionCode, ObjectId and FUserId set leaves NULL in every
            // other parameter but the first.
            EvraNixService.AddExternalEvent(new EvraNixExternalEvent { ActionCode = 10, ObjectId = 20, FUserId = "f" });

            Assert.Equal(new[]
            {
                "1,10,20,30,-,-,5,u,6,-,-,-,-,-",
                "1,10,20,30,-,-,5,u,6,-,-,{},-,-",
                "2,10,20,30,40,50,5,u,6,-,-,-,-,-",
                "2,10,20,30,40,50,5,u,6,t,-,-,-,-",
                "2,10,20,30,40,50,5,u,6,t,g,-,-,-",
                "2,10,20,30,40,50,5,u,6,t,g,-,-,8",
                "2,10,20,30,40,50,5,u,6,t,g,j,f,8",
                "2,10,20,-,-,-,-,-,-,-,-,-,f,-",
            }, Sent(Shared, "[WelbelioWF].[AddNewExternalEvent]").Select(Values));
            // The parameter names, in the order that each line above follows.
            Assert.Equal("@ExternalSystemId,@ExternalSystemActionCode,@ObjectId,@ObjectType,@Object2Id,@ObjectType2,@SystemUserId,@SystemUsername,@EventUserId,@ObjectText,@FGUID,@ObjectJSON,@FUserId,@SourceId",
                string.Join(",", Main.Requests.Single().Parameters.Keys));
        }

        [Fact]
        public void ProcessDelayedEventTask_EventWithoutTransactionInsertsTheExecutionsWithTheScheduleDate()
        {
            Shared.Replies.Add(EventView + @"
when GetProcessExecutionData
columns SqlStartConditionId int, ProcessId int, CurrentProcessStepId int, TriggeredByExternalEventId int, LastUpdate datetime, ExternalUserContext nvarchar, ScheduleDate datetime
row 7 | 3 | 4 | 10 | 2026-12-01 08:00:00 | ctx | NULL
when [ProcessStartCondition]
columns Id int, ScheduleIsWorkingDay int, ScheduleDays int, ScheduleHour int, ScheduleMinute int
row 7 | 0 | 127 | 23 | 59");
            var response = new EvraNixTaskResponse();

            EvraNixService.ProcessDelayedEventTask(new EvraNixTaskDetails { ProcessObjectId = 10 }, response);

            var insert = Sent(Shared, "INSERT INTO [WelbelioWF].[ProcessExecution]").Single();
            var todayAt2359 = DateTime.Today.AddHours(23).AddMinutes(59);
            // Days mask 127 with hour 23 and minute 59 gives today at 23:59 unless that has
            // passed, then tomorrow.
            Assert.Equal(DateTime.Now < todayAt2359 ? todayAt2359 : todayAt2359.AddDays(1), insert.Parameters["@ScheduleDate"]);
            // The first five insert values come from the execution data row: process, step,
            // triggering event, last update and user context.
            Assert.Equal(new object[] { 3, 4, 10, new DateTime(2026, 12, 1, 8, 0, 0), "ctx" }, insert.Parameters.Values.Take(5));
            Assert.Equal(7, Sent(Shared, "[ProcessStartCondition]").Single().Parameters["@SqlStartConditionId"]);
            Assert.Equal((int)EvraNixExternalEventState.WithoutTransaction, response.ResponseId);
            // The status returned in the response is the one written back to the event.
            Assert.Equal(response.ResponseId, Sent(Shared, "SET [ExecutionStatus]").Single().Parameters["@executionStatus"]);
        }

        [Fact]
        public void ProcessDelayedEventTask_TransactionState7EndsWithTransactionErrorAndStartsNothing()
        {
            Shared.Replies.Add("when dm_tran_active_transactions\ncolumns transaction_state int\nrow 7");
            var externalEvent = new EvraNixExternalEvent { Id = 11, TransactionId = 5000000000 };

            EvraNixService.ProcessDelayedEventTask(externalEvent);

            // 5000000000 is above the int range, so the transaction id must go out as a bigint.
            Assert.Equal(5000000000L, Sent(Shared, "dm_tran_active_transactions").First().Parameters["@transactionId"]);
            Assert.Empty(Sent(Shared, "GetProcessExecutionData"));
            Assert.Equal((int)EvraNixExternalEventState.TransactionError, externalEvent.ExecutionStatus);
            Assert.Equal(externalEvent.ExecutionStatus, Sent(Shared, "SET [ExecutionStatus]").Single().Parameters["@executionStatus"]);
        }

        /// <summary>
        /// Deadlock 1205 maps to its own status; another error number, here 50000, gives -4.
        /// </summary>
        [Theory]
        [InlineData(1205, (int)EvraNixExternalEventState.DbTransactionDeadLock)]
        [InlineData(50000, -4)]
        public void ProcessDelayedEventTask_DatabaseErrorIsWrittenAsTheEventStatus(int errorNumber, int status)
        {
            Shared.Replies.Add($"when GetProcessExecutionData\nerror {errorNumber} failed");

            EvraNixService.ProcessDelayedEventTask(new EvraNixExternalEvent { Id = 12 }, out int responseId, out string _);

            Assert.Equal(status, responseId);
            var finished = Sent(Shared, "SET [ExecutionStatus]").Single();
            Assert.Equal(status, finished.Parameters["@executionStatus"]);
            Assert.Equal(12, finished.Parameters["@externalEventId"]);
        }

        [Fact]
        public void ProcessDelayedEventTask_UnknownEventIdThrows()
        {
            // With no reply for event 99 no row is found; Assert.Throws demands exactly Exception,
            // and no status is written.
            Assert.Throws<Exception>(() => EvraNixService.ProcessDelayedEventTask(99, out _, out _));
            Assert.Empty(Sent(Shared, "SET [ExecutionStatus]"));
        }

        [Fact]
        public void Lookups_TaskHoldExternalEventIdsAndModuleId()
        {
            // The Hold reply answers once, so the second hold check finds no row. The FGUID blocks
            // are listed most specific first, since the query with the action code condition also
            // holds the external system and FGUID text.
            Shared.Replies.Add(@"
when [Hold]
once
columns Hold int
row 1
when AND ActionCode = @actionCode
columns ID int
row 3
when AND ExternalSystemId = @externalSystemId
columns ID int
row 2
when [FGUID] = @fguid
columns ID int
row 1
row 4
when [ProcessModule]
columns Id int
row 39");

            Assert.True(EvraNixService.IsTaskHoldEnabled(5));
            Assert.False(EvraNixService.IsTaskHoldEnabled(6));
            Assert.Equal(1, EvraNixService.GetExternalEventIdByFGUID("g"));
            Assert.Equal(2, EvraNixService.GetExternalEventIdByFGUID("g", 1));
            Assert.Equal(3, EvraNixService.GetExternalEventIdByFGUID("g", 1, 10));
            Assert.Equal(new[] { 1, 4 }, EvraNixService.GetExternalEventIdsByFGUID("g"));
            Assert.Equal(39, EvraNixService.GetProcessModuleIdByName("WorkerXSales"));
            Assert.Equal("WorkerXSales", Sent(Shared, "[ProcessModule]").Single().Parameters["@moduleName"]);
        }

        [Fact]
        public void GetOrCreateFGUIDbyEvent_ReturnsTheOutputParameterOfTheCreatingCall()
        {
            // The first call gets no output value; the second sets the @FGUID output parameter.
            Shared.Replies.Add("when GetOrCreateFGUIDByDocument\nonce\nwhen GetOrCreateFGUIDByDocument\noutput @FGUID = 6d0c9e1a");

            var fguid = EvraNixService.GetOrCreateFGUIDbyEvent(new EvraNixExternalEvent { Id = 10, ObjectId = 20, ObjectTypeId = 30 }, true);

            Assert.Equal("6d0c9e1a", fguid);
            // The service first asks without creating, then with AddIfNotExists true.
            Assert.Equal(new object[] { false, true }, Sent(Shared, "GetOrCreateFGUIDByDocument").Select(r => r.Parameters["@AddIfNotExists"]));
        }

        [Fact]
        public void Shipment_FirstRowIsMappedAndNoRowGivesNull()
        {
            // Errors reply once with a row, then only with a column and no row, so the second
            // errors call gets null.
            Shared.Replies.Add(@"
when [GetShippmentDetails]
columns Name nvarchar, Waybill nvarchar, Date datetime, ReturnWaybill nvarchar
row Paczka | W1 | 2026-12-01 10:00:00 | NULL
when [GetShippmentErrors]
once
columns ErrorMessage nvarchar, StackTrace nvarchar, Date datetime, objectId int, objectTypeId int, DocumentOrderNumber nvarchar, DocumentStorageNumber nvarchar, DocumentStorageId int
row Brak adresu | NULL | NULL | 5 | 6 | ZO/1 | MM/2 | NULL
when [GetShippmentErrors]
columns ErrorMessage nvarchar");

            var details = EvraNixShipmentService.GetShipmentDetails(1, 2);
            var errors = EvraNixShipmentService.GetShipmentErrors(1, 2);

            // NULL text maps to a null string and to a null nullable id.
            Assert.Equal(("Paczka", "W1", (DateTime?)new DateTime(2026, 12, 1, 10, 0, 0), (string)null), (details.Name, details.Waybill, details.Date, details.ReturnWaybill));
            Assert.Equal(("Brak adresu", 5, 6, "ZO/1", "MM/2", (int?)null), (errors.ErrorMessage, errors.ObjectId, errors.ObjectTypeId, errors.DocumentOrderNumber, errors.DocumentStorageNumber, errors.DocumentStorageId));
            Assert.Equal(2, Sent(Shared, "[GetShippmentDetails]").Single().Parameters["@shipmentTypeId"]);
            Assert.Null(EvraNixShipmentService.GetShipmentErrors(1, 2));
        }
    }
}
