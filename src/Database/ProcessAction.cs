/*
 * Row type for an action that a process module offers. Its steps, parameters and queued tasks all
 * point back to it.
 */
using System;
using System.Collections.Generic;

namespace EvraNix.Database
{
    public class ProcessAction
    {
        /// <summary>
        /// All three collections start empty, so a new action has no steps, parameters or tasks
        /// until some are attached.
        /// </summary>
        public ProcessAction()
        {
            this.ProcessStep = new HashSet<ProcessStep>();
            this.ProcessActionParameter = new HashSet<ProcessActionParameter>();
            this.Task = new HashSet<Task>();
        }
    
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public System.DateTime Created { get; set; }
        /// <summary>
        /// ProcessModuleId is the key behind the ProcessModule navigation property below.
        /// </summary>
        public int ProcessModuleId { get; set; }
        public int ActionCode { get; set; }
        /// <summary>
        /// Nullable, so the stored value may be true, false or absent.
        /// </summary>
        public Nullable<bool> AllowRestartSuspended { get; set; }
    
        public virtual ProcessModule ProcessModule { get; set; }
        public virtual ICollection<ProcessStep> ProcessStep { get; set; }
        public virtual ICollection<ProcessActionParameter> ProcessActionParameter { get; set; }
        public virtual ICollection<Task> Task { get; set; }
    }
}
