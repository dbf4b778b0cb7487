/*
 * Row type for one input or output parameter that a process action declares. It names the
 * parameter's type and, optionally, an entity type, and lists the step mappings that feed it from
 * definition parameters.
 */
using System;
using System.Collections.Generic;

namespace EvraNix.Database
{
    public class ProcessActionParameter
    {
        public ProcessActionParameter()
        {
            this.ProcesDefinitionStepActionParameter = new HashSet<ProcesDefinitionStepActionParameter>();
        }
    
        public int Id { get; set; }
        public int ParameterTypeId { get; set; }
        /// <summary>
        /// Out separates output parameters from input ones; Required is a separate flag.
        /// </summary>
        public bool Out { get; set; }
        public string Name { get; set; }
        public int ProcessActionId { get; set; }
        public bool Required { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Nullable, so EntityType is only set for parameters tied to an entity type.
        /// </summary>
        public Nullable<int> EntityTypeId { get; set; }
    
        public virtual ParameterType ParameterType { get; set; }
        public virtual ICollection<ProcesDefinitionStepActionParameter> ProcesDefinitionStepActionParameter { get; set; }
        public virtual ProcessAction ProcessAction { get; set; }
        public virtual EntityType EntityType { get; set; }
    }

}
