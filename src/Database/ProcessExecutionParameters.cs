/*
 * Row type holding one execution's value for one definition parameter. It uses the same per-kind
 * value columns as the definition's defaults.
 */
using System;

namespace EvraNix.Database
{
    public class ProcessExecutionParameters
    {
        public int Id { get; set; }
        public int ProcessDefinitionParameterId { get; set; }
        public int ProcessExecutionId { get; set; }
        /// <summary>
        /// These columns mirror the DefaultValue columns of ProcessDefinitionParameter, one per
        /// value kind.
        /// </summary>
        public string ValueString { get; set; }
        public Nullable<int> ValueInteger { get; set; }
        public Nullable<float> ValueNumeric { get; set; }
        public Nullable<System.DateTime> ValueDateTime { get; set; }
    
        public virtual ProcessDefinitionParameter ProcessDefinitionParameter { get; set; }
        public virtual ProcessExecution ProcessExecution { get; set; }
    }
}
