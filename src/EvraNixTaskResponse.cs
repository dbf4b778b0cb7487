/*
 * Carries the outcome of one task run: identifiers of the produced object, text or binary result,
 * error and user-action details, release information and an optional reschedule date. A response
 * can start empty, start from task details (taking only Id and action text), or be cloned from
 * another response, with an option to leave the binary payload behind. ScheduleExecution reuses
 * the system-error fields to ask for a later run instead of a restart. Most members are plain
 * nullable get/set pairs with no checks, so null means "not reported".
 */
using System;

namespace EvraNix
{
    public class EvraNixTaskResponse : EvraNixTaskBase
    {
        #region private variables

        private int? _responseId;
        private int? _responseObjectId;
        private int? _responseObjectTypeId;
        private string _responseText;
        private byte[] _responseData;
        private bool? _responseSystemError;
        private string _responseErrorMessage;
        private string _responseErrorStacktrace;
        private bool? _responseUserActionRequired;
        private string _responseUserActionRequiredMessagae;
        private int? _releaseCount;
        private string _releaseErrorMessage;
        private DateTime? _processScheduleDate;
        private DateTime? _responseDate;

        // this indicates that after a system error the process restarting logic is performed
        // and is set to false if scheduling is requested.
        public bool ResponseSystemErrorIsRestartingProcess = true;

        #endregion

        #region constructors

        /// <summary>
        /// Leaves every nullable member null, while ResponseSystemErrorIsRestartingProcess keeps
        /// its initializer value of true.
        /// </summary>
        public EvraNixTaskResponse()
        { }

        /// <summary>
        /// Copies only Id and ProcessActionText from the details. A null argument throws
        /// NullReferenceException on the first member access.
        /// </summary>
        public EvraNixTaskResponse(EvraNixTaskDetails evraNixTaskDetails)
        {
            Id = evraNixTaskDetails.Id;
            ProcessActionText = evraNixTaskDetails.ProcessActionText;
        }

        /// <summary>
        /// Copies every property declared in this class plus Id, after the base constructor has
        /// copied its own part. Arrays are reference types, so when ResponseData is copied both
        /// responses share the same byte array, and a change to its contents shows in both.
        /// </summary>
        public EvraNixTaskResponse(
            EvraNixTaskResponse taskResponse
            , bool preventFromCopyingLargeObjects = false)
            : base(taskResponse, preventFromCopyingLargeObjects)
        {
            // The base constructor has already run with the null argument. This check only skips
            // the member copying below, leaving a default-state response.
            if (taskResponse == null)
                return;

            Id = taskResponse.Id;
            ResponseId = taskResponse.ResponseId;
            ResponseObjectId = taskResponse.ResponseObjectId;
            ResponseObjectTypeId = taskResponse.ResponseObjectTypeId;
            // ResponseData is the large object: it is left null only when the caller asks for that.
            if (!preventFromCopyingLargeObjects)
                ResponseData = taskResponse.ResponseData;
            ResponseText = taskResponse.ResponseText;
            ResponseSystemError = taskResponse.ResponseSystemError;
            // Copied explicitly because it is a public field, not a property, so a cloned
            // scheduled response keeps its false value and is not restarted.
            ResponseSystemErrorIsRestartingProcess = taskResponse.ResponseSystemErrorIsRestartingProcess;
            ResponseErrorMessage = taskResponse.ResponseErrorMessage;
            ResponseErrorStacktrace = taskResponse.ResponseErrorStacktrace;
            ResponseUserActionRequired = taskResponse.ResponseUserActionRequired;
            ResponseUserActionRequiredMessagae = taskResponse.ResponseUserActionRequiredMessagae;
            ReleaseCount = taskResponse.ReleaseCount;
            ProcessScheduleDate = taskResponse.ProcessScheduleDate;
            ProcessActionText = taskResponse.ProcessActionText;
            ResponseDate = taskResponse.ResponseDate;
            ResponseObject2Id = taskResponse.ResponseObject2Id;
            ResponseObjectType2Id = taskResponse.ResponseObjectType2Id;
            ReleaseErrorMessage = taskResponse.ReleaseErrorMessage;
        }

        #endregion

        #region public properties

        public int? ResponseId
        {
            get { return _responseId; }
            set { _responseId = value; }
        }
        public int? ResponseObjectId
        {
            get { return _responseObjectId; }
            set { _responseObjectId = value; }
        }
        public int? ResponseObjectTypeId
        {
            get { return _responseObjectTypeId; }
            set { _responseObjectTypeId = value; }
        }
        public string ResponseText
        {
            get { return _responseText; }
            set { _responseText = value; }
        }
        /// <summary>
        /// Holds the binary result. It is the only member the copy constructor can skip, so a copy
        /// made with preventFromCopyingLargeObjects set to true has ResponseData null even when the
        /// source had data.
        /// </summary>
        public byte[] ResponseData
        {
            get { return _responseData; }
            set { _responseData = value; }
        }
        public bool? ResponseSystemError
        {
            get { return _responseSystemError; }
            set { _responseSystemError = value; }
        }
        public string ResponseErrorMessage
        {
            get { return _responseErrorMessage; }
            set { _responseErrorMessage = value; }
        }
        public string ResponseErrorStacktrace
        {
            get { return _responseErrorStacktrace; }
            set { _responseErrorStacktrace = value; }
        }
        public bool? ResponseUserActionRequired
        {
            get { return _responseUserActionRequired; }
            set { _responseUserActionRequired = value; }
        }
        public string ResponseUserActionRequiredMessagae
        {
            get { return _responseUserActionRequiredMessagae; }
            set { _responseUserActionRequiredMessagae = value; }
        }
        public int? ReleaseCount
        {
            get { return _releaseCount; }
            set { _releaseCount = value; }
        }
        public DateTime? ProcessScheduleDate
        {
            get { return _processScheduleDate; }
            set { _processScheduleDate = value; }
        }
        public string ProcessActionText { get; set; }

        public DateTime? ResponseDate
        {
            get { return _responseDate; }
            set { _responseDate = value; }
        }

        public string ReleaseErrorMessage
        {
            get { return _releaseErrorMessage; }
            set { _releaseErrorMessage = value; }
        }

        public int? ResponseObject2Id { get; set; }

        public int? ResponseObjectType2Id { get; set; }

        #endregion

        /// <summary>
        /// Marks the response as a system error with restart disabled, so the error path schedules
        /// instead of restarting. For example, calling it with a date one hour ahead sets
        /// ProcessScheduleDate to that date, ResponseSystemError to true and the restart flag to
        /// false. A later call overwrites the date, and nothing here sets the two flags back.
        /// </summary>
        public void ScheduleExecution(DateTime scheduleDatetime)
        {
            ProcessScheduleDate = scheduleDatetime;
            ResponseSystemError = true;
            ResponseSystemErrorIsRestartingProcess = false;
        }
    }
}
