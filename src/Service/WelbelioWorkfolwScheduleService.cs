/*
 * Computes the next run time for a schedule from a working-day mode, a day-of-week flag mask, and
 * an hour and minute. GetScheduledDateTime checks today's slot first and then walks forward day by
 * day. It uses IsDayInMask to test the mask and IsValidDay to test the mode, and IsValidDay relies
 * on the IsWorkingDay extension. The optional now argument replaces the clock, so results can be
 * reproduced for a fixed reference time.
 */
using EvraNix.Extenstions;
using System;

namespace EvraNix.Service
{
    public static class WelbelioWorkfolwScheduleService
    {
        /// <summary>
        /// Pobieranie dnia kolejnego uruchomienia dla tego procesu
        /// </summary>
        public static DateTime GetScheduledDateTime(
            ScheduleWorkingMode workingMode,
            DaysOfWeekMask daysMask,
            int scheduleHour,
            int scheduleMinute,
            DateTime? now = null)
        {
            DateTime currentTime = now ?? DateTime.Now;
            DateTime currentDate = currentTime.Date;
            // Seconds are always 0. An hour or minute outside the ranges DateTime accepts makes
            // this constructor throw ArgumentOutOfRangeException.
            var todaySchedule = new DateTime(currentDate.Year, currentDate.Month, currentDate.Day, scheduleHour, scheduleMinute, 0);

            // Sprawdź czy dzisiaj jest odpowiedni dzień tygodnia według maski i trybu pracy i czy nie jest za późno
            if (currentTime < todaySchedule && IsDayInMask(currentDate.DayOfWeek, daysMask) && IsValidDay(currentDate, workingMode))
            {
                // The comparison is strict, so a call made exactly at the scheduled minute skips
                // today. For example, with a Monday-only mask and an 08:00 slot, Monday 07:59
                // returns today, while Monday 08:00 or later goes on to search from Tuesday.
                return todaySchedule;
            }

            // Sprawdzamy kolejne dni (max 14 dni w przód)
            currentDate = currentDate.AddDays(1);

            // Scans up to 14 days starting tomorrow. In the Monday-only example called on a Monday
            // after 08:00, the match is found at i = 6 and the result is next Monday at 08:00. If
            // no day matches, the loop leaves currentDate 15 days after today, and the fallback
            // returns that day's slot.
            for (int i = 0; i < 14; i++)
            {
                if (IsDayInMask(currentDate.DayOfWeek, daysMask))
                {
                    if (IsValidDay(currentDate, workingMode))
                    {
                        // The day passes both the mask and the working mode, so its slot is
                        // returned.
                        return new DateTime(currentDate.Year, currentDate.Month, currentDate.Day, scheduleHour, scheduleMinute, 0);
                    }
                    else
                    {
                        // Jeśli dzień nie jest odpowiedni według trybu pracy, szukamy dalej
                        var nextValidDay = currentDate.AddDays(1);
                        // This walk tests only the working mode, not the mask. It shares the outer
                        // counter i, so it also ends once i reaches 14.
                        while (!IsValidDay(nextValidDay, workingMode) && i < 14)
                        {
                            nextValidDay = nextValidDay.AddDays(1);
                            i++;
                        }
                        // The result is returned even if the walk stopped on the counter limit
                        // rather than on a valid day.
                        return new DateTime(nextValidDay.Year, nextValidDay.Month, nextValidDay.Day, scheduleHour, scheduleMinute, 0);
                    }
                }
                currentDate = currentDate.AddDays(1);
            }

            // Fallback - pierwszy dzień po sprawdzonym okresie o ustalonej godzinie
            return new DateTime(currentDate.Year, currentDate.Month, currentDate.Day, scheduleHour, scheduleMinute, 0);
        }

        /// <summary>
        /// AllDays accepts every date; the two working-day modes differ only in whether Saturday
        /// counts. Any other mode value rejects every day.
        /// </summary>
        private static bool IsValidDay(DateTime date, ScheduleWorkingMode workingMode)
        {
            switch (workingMode)
            {
                case ScheduleWorkingMode.AllDays:
                    return true;

                case ScheduleWorkingMode.WorkingDaysOnly:
                    return date.IsWorkingDay(includeSaturday: false);

                case ScheduleWorkingMode.WorkingDaysAndSaturday:
                    return date.IsWorkingDay(includeSaturday: true);

                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps System.DayOfWeek onto the matching mask flag. A day is in the mask when all bits of
        /// its flag are set.
        /// </summary>
        private static bool IsDayInMask(DayOfWeek dayOfWeek, DaysOfWeekMask mask)
        {
            DaysOfWeekMask dayFlag;

            switch (dayOfWeek)
            {
                case DayOfWeek.Monday:
                    dayFlag = DaysOfWeekMask.Monday;
                    break;
                case DayOfWeek.Tuesday:
                    dayFlag = DaysOfWeekMask.Tuesday;
                    break;
                case DayOfWeek.Wednesday:
                    dayFlag = DaysOfWeekMask.Wednesday;
                    break;
                case DayOfWeek.Thursday:
                    dayFlag = DaysOfWeekMask.Thursday;
                    break;
                case DayOfWeek.Friday:
                    dayFlag = DaysOfWeekMask.Friday;
                    break;
                case DayOfWeek.Saturday:
                    dayFlag = DaysOfWeekMask.Saturday;
                    break;
                case DayOfWeek.Sunday:
                    dayFlag = DaysOfWeekMask.Sunday;
                    break;
                default:
                    dayFlag = DaysOfWeekMask.None;
                    break;
            }

            // Testing (mask & dayFlag) == dayFlag lets a mask combine several days, so Monday
            // together with Friday matches both of them.
            return (mask & dayFlag) == dayFlag;
        }
    }
}
