/*
 * Row type for an entity type that belongs to an external system. Each entity type can be
 * referenced by any number of process action parameters.
 */
using System.Collections.Generic;

namespace EvraNix.Database
{
    public class EntityType
    {
        public EntityType()
        {
            // The collection starts as an empty set, so callers can add linked parameters without
            // checking for null.
            this.ProcessActionParameter = new HashSet<ProcessActionParameter>();
        }
    
        public int Id { get; set; }
        public int ExternalSystemId { get; set; }
        public int TypeId { get; set; }
        public string TypeName { get; set; }
    
        public virtual ICollection<ProcessActionParameter> ProcessActionParameter { get; set; }
    }

}
