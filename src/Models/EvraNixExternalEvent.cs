namespace EvraNix.Models
{
    /// <summary>
    /// External system that raised an event; the number is the ExternalSystem Id.
    /// </summary>
    public enum EvraNixExternalSystem
    {
        EvraNix = 1,
        Erp = 2
    }

    /// <summary>
    /// Execution status written to ExternalEvent; negative values are failures, apart from the
    /// -1 and -4 that the service writes itself.
    /// </summary>
    public enum EvraNixExternalEventState
    {
        WaitingForExecutionWorker = 1,
        WithoutTransaction = 2,
        TransactionWaitTimeout = 3,
        TransactionError = -2,
        DbTransactionDeadLock = -3
    }

    /// <summary>
    /// External event as read from ExternalEventView and passed to AddExternalEvent.
    /// </summary>
    public class EvraNixExternalEvent
    {
        public int Id { get; set; }
        public int? ActionCode { get; set; }
        public int? ObjectId { get; set; }
        public int? ObjectTypeId { get; set; }
        public int? Object2Id { get; set; }
        public int? ObjectType2Id { get; set; }
        public int? SystemUserId { get; set; }
        public string SystemUsername { get; set; }
        public int? EventUserId { get; set; }
        public EvraNixExternalSystem? ExternalSytem { get; set; }
        public string ObjectText { get; set; }
        public string FGUID { get; set; }
        public string ObjectJSON { get; set; }
        public string FUserId { get; set; }
        public int? SourceId { get; set; }
        public long? TransactionId { get; set; }
        public int? ExecutionStatus { get; set; }
    }
}
