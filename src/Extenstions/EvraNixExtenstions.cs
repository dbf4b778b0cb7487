using System;

namespace EvraNix.Extenstions
{
    public static class EvraNixExtenstions
    {
        /// <summary>
        /// Monday to Friday, and Saturday when <paramref name="includeSaturday"/> is set.
        /// </summary>
        public static bool IsWorkingDay(this DateTime date, bool includeSaturday)
        {
            if (date.DayOfWeek == DayOfWeek.Sunday)
                return false;

            return includeSaturday || date.DayOfWeek != DayOfWeek.Saturday;
        }

        /// <summary>
        /// The value, or DBNull.Value for null, so a SqlParameter sends SQL NULL.
        /// </summary>
        public static object GetObjectOrDBNull(this object value)
        {
            return value ?? DBNull.Value;
        }
    }
}
