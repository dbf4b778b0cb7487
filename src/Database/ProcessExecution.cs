/*
 * Row type for one running or finished instance of a process definition. It points at the current
 * step and at the external event that triggered it. It also holds its parameter values and the
 * tasks queued for it.
 */
using System;
using System.Collections.Generic;

namespace EvraNix.Database
{
    public class ProcessExecution
    {
        public ProcessExecution()
        {
            this.ProcessExecutionParameters = new HashSet<ProcessExecutionParameters>();
            this.Task = new HashSet<Task>();
        }
    
        public int Id { get; set; }
        public int ProcessId { get; set; }
        /// <summary>
        /// CurrentProcessStepId backs the ProcessStep navigation property, so it moves as the
        /// execution advances.
        /// </summary>
        public int CurrentProcessStepId { get; set; }
        public System.DateTime Created { get; set; }
        public System.DateTime LastUpdate { get; set; }
        /// <summary>
        /// A non-nullable int, so every execution row stores a triggering event id.
        /// </summary>
        public int TriggeredByExternalEventId { get; set; }
        public bool Finished { get; set; }
        public string ExternalUserContext { get; set; }
        /// <summary>
        /// Nullable, so an execution need not carry a scheduled run time.
        /// </summary>
        public Nullable<System.DateTime> ScheduleDate { get; set; }
    
        public virtual ProcessDefinition ProcessDefinition { get; set; }
        public virtual ProcessStep ProcessStep { get; set; }
        public virtual ICollection<ProcessExecutionParameters> ProcessExecutionParameters { get; set; }
        public virtual ExternalEvent ExternalEvent { get; set; }
        public virtual ICollection<Task> Task { get; set; }
    }
}
