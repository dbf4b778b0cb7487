/*
 * Row type for a parameter declared on a process definition. It has one default-value column per
 * value kind and links to the step mappings and per-execution values that use it.
 */
using System;
using System.Collections.Generic;

namespace EvraNix.Database
{
    public class ProcessDefinitionParameter
    {
        public ProcessDefinitionParameter()
        {
            this.ProcesDefinitionStepActionParameter = new HashSet<ProcesDefinitionStepActionParameter>();
            this.ProcessExecutionParameters = new HashSet<ProcessExecutionParameters>();
        }
    
        public int Id { get; set; }
        public int ProcessDefinitionId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Only the column that matches the parameter's kind needs to hold a value; the others stay
        /// null.
        /// </summary>
        public string DefaultValueString { get; set; }
        public Nullable<int> DefaultValueInteger { get; set; }
        /// <summary>
        /// Nullable&lt;float&gt; maps to single precision, so decimal defaults can lose precision.
        /// </summary>
        public Nullable<float> DefaultValueNumeric { get; set; }
        public Nullable<System.DateTime> DefaultValueDateTime { get; set; }
        /// <summary>
        /// ParameterTypeId is the key behind the ParameterType navigation property.
        /// </summary>
        public int ParameterTypeId { get; set; }
    
        public virtual ParameterType ParameterType { get; set; }
        public virtual ICollection<ProcesDefinitionStepActionParameter> ProcesDefinitionStepActionParameter { get; set; }
        public virtual ProcessDefinition ProcessDefinition { get; set; }
        public virtual ICollection<ProcessExecutionParameters> ProcessExecutionParameters { get; set; }
    }

}
