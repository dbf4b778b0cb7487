/*
 * Row type for a process definition. It owns four sets: its declared parameters, its executions,
 * the start conditions that launch it, and its ordered steps. All four start empty in the
 * constructor.
 */
using System;
using System.Collections.Generic;

namespace EvraNix.Database
{
    public class ProcessDefinition
    {
        public ProcessDefinition()
        {
            this.ProcessDefinitionParameter = new HashSet<ProcessDefinitionParameter>();
            this.ProcessExecution = new HashSet<ProcessExecution>();
            this.ProcessStartCondition = new HashSet<ProcessStartCondition>();
            this.ProcessStep = new HashSet<ProcessStep>();
        }
    
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public System.DateTime Created { get; set; }
        /// <summary>
        /// Active is always set; ActiveDefault is nullable, so it may be true, false or absent.
        /// </summary>
        public bool Active { get; set; }
        public Nullable<bool> ActiveDefault { get; set; }
        /// <summary>
        /// A plain integer type code, with no navigation property.
        /// </summary>
        public int TypeId { get; set; }
    
        public virtual ICollection<ProcessDefinitionParameter> ProcessDefinitionParameter { get; set; }
        public virtual ICollection<ProcessExecution> ProcessExecution { get; set; }
        public virtual ICollection<ProcessStartCondition> ProcessStartCondition { get; set; }
        public virtual ICollection<ProcessStep> ProcessStep { get; set; }
    }

}
