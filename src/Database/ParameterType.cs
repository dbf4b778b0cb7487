/*
 * Lookup row for a parameter type, naming the kind shared by process definition parameters and
 * process action parameters.
 */
using System.Collections.Generic;

namespace EvraNix.Database
{
    public class ParameterType
    {
        /// <summary>
        /// Both back-reference collections start empty, so a new type has no parameters until some
        /// are linked.
        /// </summary>
        public ParameterType()
        {
            this.ProcessDefinitionParameter = new HashSet<ProcessDefinitionParameter>();
            this.ProcessActionParameter = new HashSet<ProcessActionParameter>();
        }
    
        public int Id { get; set; }
        public string Name { get; set; }
    
        public virtual ICollection<ProcessDefinitionParameter> ProcessDefinitionParameter { get; set; }
        public virtual ICollection<ProcessActionParameter> ProcessActionParameter { get; set; }
    }

}
