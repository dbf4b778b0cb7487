using System;
using System.Linq;
using EvraNix;
using EvraNix.Service;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvraNix.Tests
{
    public class CoreTests
    {
        // 2026-12-14 is a Monday.
        [Theory]
        [InlineData("2026-12-14 08:00", ScheduleWorkingMode.AllDays, DaysOfWeekMask.Monday, "2026-12-14 10:30")]
        [InlineData("2026-12-14 12:00", ScheduleWorkingMode.AllDays, DaysOfWeekMask.Monday | DaysOfWeekMask.Wednesday, "2026-12-16 10:30")]
        [InlineData("2026-12-18 12:00", ScheduleWorkingMode.WorkingDaysOnly, (DaysOfWeekMask)127, "2026-12-21 10:30")]
        [InlineData("2026-12-18 12:00", ScheduleWorkingMode.WorkingDaysAndSaturday, (DaysOfWeekMask)127, "2026-12-19 10:30")]
        [InlineData("2026-12-14 08:00", ScheduleWorkingMode.AllDays, DaysOfWeekMask.None, "2026-12-29 10:30")]
        public void GetScheduledDateTime_PicksTheDayByMaskAndWorkingMode(string now, ScheduleWorkingMode mode, DaysOfWeekMask mask, string expected)
        {
            // From Monday 2026-12-14: at 08:00 the Monday slot at 10:30 is still ahead; at 12:00
            // with Monday and Wednesday the next is Wednesday; from Friday noon, working days only
            // move to Monday and working days with Saturday give Saturday; an empty mask expects
            // 2026-12-29.
            Assert.Equal(DateTime.Parse(expected), WelbelioWorkfolwScheduleService.GetScheduledDateTime(mode, mask, 10, 30, DateTime.Parse(now)));
        }

        [Fact]
        public void TaskResponse_CopyKeepsTheScheduleStateAndTheDataUnlessPrevented()
        {
            var response = new EvraNixTaskResponse { Id = 4, ResponseText = "ok", ResponseData = new byte[] { 1, 2 } };
            response.ScheduleExecution(new DateTime(2026, 12, 20, 6, 0, 0));

            var copy = new EvraNixTaskResponse(response);

            Assert.Equal(4, copy.Id);
            Assert.Equal("ok", copy.ResponseText);
            Assert.Equal(new DateTime(2026, 12, 20, 6, 0, 0), copy.ProcessScheduleDate);
            // Besides the date, scheduling leaves the copy flagged as a system error that does not
            // restart the process.
            Assert.True(copy.ResponseSystemError);
            Assert.False(copy.ResponseSystemErrorIsRestartingProcess);
            Assert.Equal(new byte[] { 1, 2 }, copy.ResponseData);
            Assert.Null(new EvraNixTaskResponse(response, preventFromCopyingLargeObjects: true).ResponseData);
        }

        [Fact]
        public void Enums_DescriptionAndEndedSessionStatuses()
        {
            Assert.Equal("Włączony", EvraNixEnums.TaskHoldStatuses.Enabled.GetDescription());
            Assert.Null(((EvraNixEnums.TaskStatuses)99).GetDescription());
            Assert.Equal(new[] { EvraNixEnums.WorkerSessionStatus.Finished, EvraNixEnums.WorkerSessionStatus.Terminated },
                EvraNixEnums.GetEndedSessionStatus().ToArray());
        }

        [Fact]
        public void DelegateCommand_CanExecuteAndExecute()
        {
            int runs = 0;
            var command = new DelegateCommand(() => runs++, () => false);

            Assert.False(command.CanExecute(null));
            Assert.True(new DelegateCommand(() => runs++).CanExecute(null));
            command.Execute(null);
            new DelegateCommand(null).Execute(null);
            // Execute ran the action although CanExecute returned false, the null action did
            // nothing and the second command was never executed, so the count is 1.
            Assert.Equal(1, runs);
        }
    }
}
