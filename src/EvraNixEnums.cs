/*
 * Groups the program's enumerations with helpers for them: GetDescription reads the Description
 * attribute text from any enum value, and GetEndedSessionStatus lists the session statuses treated
 * as ended.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace EvraNix
{
    public static class EvraNixEnums
    {
        public enum WorkflowEnvironments
        {
            Unset = 0,
            Devel = 1,
            Production = 2,
            xDevel = 3,
            xProduction = 4,
            Tests = 5
        }

        public enum TaskHoldStatuses : int
        {
            /// <summary>
            /// The Description texts here and in the other enums are what GetDescription returns.
            /// </summary>
            [Description("Ignoruj")]
            Ignore = -1,
            [Description("Wyłączony")]
            Disabled = 0,
            [Description("Włączony")]
            Enabled = 1

        }
        public enum TaskStatuses : int
        {
            [Description("Nieokreślony")]
            Unknown = 0,

            [Description("Oczekujacy")]
            Waiting = 1,

            [Description("Oczekujący (ponawianie)")]
            Waiting_WithReNew = 2,

            [Description("Duplikat")]
            Duplicate = 3,

            [Description("Przetwarzanie")]
            Processing = 4,

            [Description("OK")]
            Finished_OK = 5,

            [Description("OK (ponawianie)")]
            Finished_OK_WithReNew = 6,

            [Description("Anulowany")]
            Canceled = 7,

            [Description("Bład")]
            Finished_Error = 8
        }

        public enum WorkerSessionStatus
        {
            /// <summary>
            /// Only Active is numbered; the rest follow as 2 to 7 in order (Closing 2 through
            /// ClosingMultiply 7), so reordering or inserting members changes their values.
            /// </summary>
            Active = 1, Closing, Updating, UpdatingMaster, Finished, Terminated, ClosingMultiply
        }

        public static string GetDescription(this Enum value)
        {
            var enumType = value.GetType();
            // Enum.GetName returns null for a value with no defined member, such as
            // (TaskStatuses)42, which makes the method return null.
            var name = Enum.GetName(enumType, value);
            if (name != null)
            {
                var field = enumType.GetField(name);
                if (field != null)
                {
                    if (Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) is DescriptionAttribute attr)
                    {
                        return attr.Description;
                    }
                }
            }
            // Also reached when the member has no Description attribute, for example
            // WorkflowEnvironments.Devel.
            return null;
        }

        public static IEnumerable<WorkerSessionStatus> GetEndedSessionStatus()
        {
            // Lazy iterator yielding only Finished and Terminated; the closing and updating states
            // are not counted as ended.
            yield return WorkerSessionStatus.Finished;
            yield return WorkerSessionStatus.Terminated;
        }

        public enum WorkflowDatabaseContext
        {
            [Description("Baza głowna na, której pracuje worker")]
            MainDatabase = 1,
            [Description("Baza współdzielona w wariancie pracy workflow na wielu bazach")]
            SharedDatabase = 2
        }
    }
}
