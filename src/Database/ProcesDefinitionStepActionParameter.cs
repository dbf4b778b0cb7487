/*
 * Join row that maps one process definition parameter onto one action parameter within one process
 * step. Each of its three ids is paired with a navigation property to the matching row.
 */
namespace EvraNix.Database
{
    public class ProcesDefinitionStepActionParameter
    {
        public int Id { get; set; }
        public int ProcessDefinitionParameterId { get; set; }
        public int ProcessActionParameterId { get; set; }
        public int ProcessStepId { get; set; }
    
        public virtual ProcessActionParameter ProcessActionParameter { get; set; }
        public virtual ProcessDefinitionParameter ProcessDefinitionParameter { get; set; }
        public virtual ProcessStep ProcessStep { get; set; }
    }
}
