using System;

namespace EvraNix.Service
{
    /// <summary>
    /// Which days a schedule may fall on; stored as a byte, 0 to 2.
    /// </summary>
    public enum ScheduleWorkingMode : byte
    {
        AllDays = 0,
        WorkingDaysOnly = 1,
        WorkingDaysAndSaturday = 2
    }

    /// <summary>
    /// Days of the week as bits; 127 is every day.
    /// </summary>
    [Flags]
    public enum DaysOfWeekMask : byte
    {
        None = 0,
        Monday = 1,
        Tuesday = 2,
        Wednesday = 4,
        Thursday = 8,
        Friday = 16,
        Saturday = 32,
        Sunday = 64
    }
}
