/*
 * Row type that ties a process definition to the system action that can start it. It stores SQL
 * text for the start check, user context and schedule, plus optional schedule fields.
 */
using System;

namespace EvraNix.Database
{
    public class ProcessStartCondition
    {
        public int Id { get; set; }
        public int ProcessId { get; set; }
        public int TriggerSystemActionId { get; set; }
        public string SqlStartCondition { get; set; }
        public string SqlExternalUserContext { get; set; }
        public string SqlScheduleCondition { get; set; }
        public string SqlStartConditionJson { get; set; }
        /// <summary>
        /// The four schedule settings are nullable bytes, so each can be absent independently.
        /// </summary>
        public Nullable<byte> ScheduleIsWorkingDay { get; set; }
        public Nullable<byte> ScheduleDays { get; set; }
        public Nullable<byte> ScheduleHour { get; set; }
        public Nullable<byte> ScheduleMinute { get; set; }
    
        /// <summary>
        /// ProcessDefinition backs ProcessId, and SystemAction backs TriggerSystemActionId.
        /// </summary>
        public virtual ProcessDefinition ProcessDefinition { get; set; }
        public virtual SystemAction SystemAction { get; set; }
    }
}
