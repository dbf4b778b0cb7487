/*
 * Row type for an external system, with an active flag and the set of system actions it exposes,
 * which starts empty.
 */
using System.Collections.Generic;

namespace EvraNix.Database
{
    public class ExternalSystem
    {
        public ExternalSystem()
        {
            this.SystemAction = new HashSet<SystemAction>();
        }
    
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Active { get; set; }
    
        public virtual ICollection<SystemAction> SystemAction { get; set; }
    }

}
