/*
 * Looks up a configuration row by code and returns one typed column of it, converted to a nullable
 * bool or int. A code with no row reads as null and, by default, gets a new row holding only the
 * code.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace EvraNix.Service
{
    /// <summary>
    /// Reads the values of [WelbelioWF].[Configuration] by their code.
    /// </summary>
    public static class EvraNixConfigurationService
    {
        public static bool? GetConfigurationValueBooleanNullable(string code, bool shouldCreateConfigurationValueRecord = true)
        {
            var value = GetConfigurationValue(code, "[BooleanValue]", shouldCreateConfigurationValueRecord);
            return value == null ? (bool?)null : Convert.ToBoolean(value);
        }

        public static int? GetConfigurationValueInteger(string code)
        {
            var value = GetConfigurationValue(code, "[IntegerValue]", true);
            return value == null ? (int?)null : Convert.ToInt32(value);
        }

        /// <summary>
        /// A missing code reads as null; it is inserted with no value unless
        /// <paramref name="shouldCreateConfigurationValueRecord"/> is false.
        /// </summary>
        private static object GetConfigurationValue(string code, string column, bool shouldCreateConfigurationValueRecord)
        {
            // Only the two readers above call this, with fixed column literals, so the spliced
            // column name never comes from a caller's data; TOP 1 takes one row if a code appears
            // twice.
            var dt = EvraNixDatabaseService.GetDataTable($"SELECT TOP 1 {column} FROM [WelbelioWF].[Configuration] WHERE [Code] = @code",
                new List<SqlParameter> { new SqlParameter("@code", code) });

            // Example: reading an unknown code X as an integer finds no row, inserts X and gives
            // null; the next read finds that row with a NULL value and gives null without
            // inserting.
            if (dt != null && dt.Rows.Count > 0)
                return dt.Rows[0][0] == DBNull.Value ? null : dt.Rows[0][0];

            if (shouldCreateConfigurationValueRecord)
            {
                EvraNixDatabaseService.ExecuteNonQuery("INSERT INTO [WelbelioWF].[Configuration] ([Code]) VALUES (@code)",
                    new List<SqlParameter> { new SqlParameter("@code", code) });
            }
            return null;
        }
    }
}
