using System.Collections.Generic;

namespace EvraNix.Database
{
    /// <summary>
    /// Step of a process definition that runs one action; executions point at the step they have
    /// reached.
    /// </summary>
    public class ProcessStep
    {
        public ProcessStep()
        {
            this.ProcesDefinitionStepActionParameter = new HashSet<ProcesDefinitionStepActionParameter>();
            this.ProcessExecution = new HashSet<ProcessExecution>();
        }
    
        public int Id { get; set; }
        public int ProcessId { get; set; }
        public int ProcessActionId { get; set; }
    
        public virtual ProcessDefinition ProcessDefinition { get; set; }
        public virtual ProcessAction ProcessAction { get; set; }
        public virtual ICollection<ProcesDefinitionStepActionParameter> ProcesDefinitionStepActionParameter { get; set; }
        public virtual ICollection<ProcessExecution> ProcessExecution { get; set; }
    }

}
