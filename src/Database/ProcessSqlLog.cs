/*
 * Plain log row for an SQL error. It records message, number, severity, state, procedure and line,
 * with optional task and object references.
 */
using System;

namespace EvraNix.Database
{
    public class ProcessSqlLog
    {
        public int Id { get; set; }
        public string ErrorMessage { get; set; }
        public Nullable<int> ErrorNumber { get; set; }
        public Nullable<int> ErrorSeverity { get; set; }
        public Nullable<int> ErrorState { get; set; }
        public string ErrorProcedure { get; set; }
        public Nullable<int> ErrorLine { get; set; }
        /// <summary>
        /// Created is the only required column besides Id; every error detail may be null.
        /// </summary>
        public System.DateTime Created { get; set; }
        public Nullable<int> TaskId { get; set; }
        public Nullable<int> ObjectId { get; set; }
        public Nullable<int> ObjectType { get; set; }
        public Nullable<int> Object2Id { get; set; }
        public Nullable<int> ObjectType2 { get; set; }
    }

}
