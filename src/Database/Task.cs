/*
 * Row type for a unit of queued work. Its request side names a process action with data, text,
 * schedule and object references. A worker claim is held in WorkerId and WorkerDate. Response
 * columns hold the result or error, release columns hold release errors and a count, and hold
 * columns carry a flag and an expiry.
 */
using System;

namespace EvraNix.Database
{
    public class Task
    {
        public int Id { get; set; }
        public System.DateTime ProcessDate { get; set; }
        /// <summary>
        /// ProcessActionId is required, but ProcessExecutionId is nullable, so a task can exist
        /// without an owning execution.
        /// </summary>
        public int ProcessActionId { get; set; }
        /// <summary>
        /// Input can travel as bytes, as text, or both.
        /// </summary>
        public byte[] ProcessActionData { get; set; }
        public string ProcessActionText { get; set; }
        public Nullable<System.DateTime> ProcessScheduleDate { get; set; }
        public Nullable<int> ProcessExecutionId { get; set; }
        public Nullable<int> ProcessObjectId { get; set; }
        public Nullable<int> ProcessObjectTypeId { get; set; }
        public Nullable<int> ProcessObject2Id { get; set; }
        public Nullable<int> ProcessType2Id { get; set; }
        public Nullable<int> SystemUserId { get; set; }
        public string ExternalUsername { get; set; }
        /// <summary>
        /// Both worker columns are nullable, so an unclaimed task has neither.
        /// </summary>
        public Nullable<int> WorkerId { get; set; }
        public Nullable<System.DateTime> WorkerDate { get; set; }
        public Nullable<int> ResponseId { get; set; }
        public Nullable<int> ResponseObjectId { get; set; }
        public Nullable<int> ResponseObjectTypeId { get; set; }
        /// <summary>
        /// Response columns are all nullable and hold a result id, objects, text or data, or an
        /// error message and stack trace.
        /// </summary>
        public Nullable<bool> ResponseSystemError { get; set; }
        public string ResponseText { get; set; }
        public byte[] ResponseData { get; set; }
        public string ResponseErrorMessage { get; set; }
        public string ResponseErrorStacktrace { get; set; }
        public Nullable<System.DateTime> ResponseDate { get; set; }
        public Nullable<int> EventUserId { get; set; }
        /// <summary>
        /// A nullable counter kept next to the release error message and stack trace.
        /// </summary>
        public Nullable<int> ReleaseCount { get; set; }
        public string ReleaseErrorMessage { get; set; }
        public string ReleaseErrorStacktrace { get; set; }
        public int ProcessPriority { get; set; }
        public string FGUID { get; set; }
        public string ObjectJSON { get; set; }
        /// <summary>
        /// Hold is a non-nullable int, while HoldExpiryDate is optional.
        /// </summary>
        public int Hold { get; set; }
        public Nullable<System.DateTime> HoldExpiryDate { get; set; }
        public Nullable<int> ResponseObject2Id { get; set; }
        public Nullable<int> ResponseObjectType2Id { get; set; }
        public string FUserId { get; set; }
        public Nullable<int> SourceId { get; set; }
    
        public virtual ProcessAction ProcessAction { get; set; }
        public virtual ProcessExecution ProcessExecution { get; set; }
    }

}
