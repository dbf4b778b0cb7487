/*
 * Row type for an event reported by an external system action. It carries one required object id
 * and an optional second object reference, plus user, transaction and JSON payload fields. It also
 * holds the process executions that the event triggered.
 */
using System;
using System.Collections.Generic;

namespace EvraNix.Database
{
    public class ExternalEvent
    {
        public ExternalEvent()
        {
            // An event with no triggered executions keeps an empty set here rather than null.
            this.ProcessExecution = new HashSet<ProcessExecution>();
        }
    
        public int Id { get; set; }
        public int ExternalSystemActionId { get; set; }
        public int ObjectId { get; set; }
        /// <summary>
        /// ObjectId is required, but its type may be null; Object2Id and ObjectType2Id are both
        /// optional.
        /// </summary>
        public Nullable<int> ObjectType { get; set; }
        public Nullable<int> SystemUserId { get; set; }
        public System.DateTime Created { get; set; }
        public string SystemUsername { get; set; }
        public Nullable<int> EventUserId { get; set; }
        public Nullable<int> Object2Id { get; set; }
        public Nullable<int> ObjectType2Id { get; set; }
        public Nullable<long> TransactionId { get; set; }
        public Nullable<bool> DelayExecution { get; set; }
        public Nullable<int> ExecutionStatus { get; set; }
        public int Occurrence { get; set; }
        public string ObjectText { get; set; }
        public string FGUID { get; set; }
        public string ObjectJSON { get; set; }
        public string FUserId { get; set; }
        public Nullable<int> SourceId { get; set; }
    
        /// <summary>
        /// SystemAction is the navigation side of ExternalSystemActionId.
        /// </summary>
        public virtual SystemAction SystemAction { get; set; }
        public virtual ICollection<ProcessExecution> ProcessExecution { get; set; }
    }

}
