using System.Collections.Generic;

namespace EvraNix.Database
{
    /// <summary>
    /// Action of an external system, identified by its action code; external events and start
    /// conditions refer to it.
    /// </summary>
    public class SystemAction
    {
        public SystemAction()
        {
            this.ExternalEvent = new HashSet<ExternalEvent>();
            this.ProcessStartCondition = new HashSet<ProcessStartCondition>();
        }
    
        public int Id { get; set; }
        public int ExternalSystemId { get; set; }
        public int ActionCode { get; set; }
    
        public virtual ExternalSystem ExternalSystem { get; set; }
        public virtual ICollection<ExternalEvent> ExternalEvent { get; set; }
        public virtual ICollection<ProcessStartCondition> ProcessStartCondition { get; set; }
    }

}
