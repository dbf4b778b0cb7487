/*
 * Records external events in the workflow database and later turns them into process executions.
 * The AddExternalEvent overloads fill unsupplied arguments with nulls and forward down a chain to
 * the widest overload, which calls the AddNewExternalEvent procedure. ProcessDelayedEventTask
 * loads or receives an event and polls the state of the event's SQL Server transaction for a
 * bounded time. Unless an error state is read, it then fetches the execution rows for the event,
 * recalculates each row's schedule date from its start condition, and inserts it into
 * ProcessExecution; last, it stores a result code on the event. Failures are converted into result
 * codes by a handler that also reports them, and smaller helpers look up ids by FGUID or module
 * name, read task hold flags, and get or create an FGUID under a named mutex.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json;
using System.Runtime.Serialization.Json;
using System.Data.SqlClient;
using System.Transactions;
using EvraNix.Models;
using EvraNix.Extenstions;
using System.Diagnostics;
using WelbelioConsole;

namespace EvraNix.Service
{
    /// <summary>
    /// Internal Class for EvraNix
    /// </summary>
    public class EvraNixService
    {
        #region #### ProcessDelayedEventTask #####

        /// <summary>
        /// Add ExternalEvent; Use by external system.
        /// </summary>
        public static void AddExternalEvent(int actionCode, int objectId, int? objectTypeId
            , int? systemUserId, string systemUsername, int? eventUserId
            , EvraNixExternalSystem externalSystem = EvraNixExternalSystem.EvraNix)
        {
            // Forwards to a wider overload with the second object, connection string, object text,
            // FGUID and JSON left null.
            AddExternalEvent(actionCode, objectId, objectTypeId, null, null,
                systemUserId, systemUsername, eventUserId, externalSystem
                , null, null, null, null);
        }
        /// <summary>
        /// Add ExternalEvent; Use by external system.
        /// </summary>
        public static void AddExternalEvent(int actionCode, int objectId, int? objectTypeId
            , int? systemUserId, string systemUsername, int? eventUserId, string objectJSON ,  EvraNixExternalSystem externalSystem = EvraNixExternalSystem.EvraNix)

        {
            // The JSON lands in the thirteenth argument of the widest overload, its objectJSON
            // position, while fUserId and SourceId stay null.
            AddExternalEvent(actionCode, objectId, objectTypeId, null, null,
                systemUserId, systemUsername, eventUserId, externalSystem
                , null, null, null, objectJSON, null, null);
        }


        /// <summary>
        /// Add ExternalEvent; Use by external system.
        /// </summary>
        public static void AddExternalEvent(int actionCode, int objectId, int? objectTypeId, int? object2Id, int? objectType2
            , int? systemUserId, string systemUsername, int? eventUserId
            , EvraNixExternalSystem externalSystem = EvraNixExternalSystem.EvraNix)
        {
            // Same as the shortest form but keeps the second object id and type.
            AddExternalEvent(actionCode, objectId, objectTypeId, object2Id, objectType2,
                systemUserId, systemUsername, eventUserId, externalSystem
                , null, null, null, null);
        }

        /// <summary>
        /// Add ExternalEvent; Use by external system.<br />
        /// Note: if connectionString is null then value will be reading from EvraNixSettings
        /// </summary>
        public static void AddExternalEvent(int actionCode, int objectId, int? objectTypeId, int? object2Id, int? objectType2,
            int? systemUserId, string systemUsername, int? eventUserId, EvraNixExternalSystem externalSystem = EvraNixExternalSystem.EvraNix,
            string connectionString = null)
        {
            // Passes connectionString through untouched; object text, FGUID and every later value
            // stay null.
            AddExternalEvent(actionCode, objectId, objectTypeId, object2Id, objectType2,
                systemUserId, systemUsername, eventUserId, externalSystem, connectionString, null, null, null);
        }

        /// <summary>
        /// Add ExternalEvent; Use by external system.<br />
        /// Note: if connectionString is null then value will be reading from EvraNixSettings
        /// </summary>
        public static void AddExternalEvent(int actionCode, int objectId, int? objectTypeId, int? object2Id, int? objectType2,
            int? systemUserId, string systemUsername, int? eventUserId,
            EvraNixExternalSystem externalSystem = EvraNixExternalSystem.EvraNix, string connectionString = null,
            string objectText = null)
        {
            // Adds the object text; FGUID and the later values stay null.
            AddExternalEvent(actionCode, objectId, objectTypeId, object2Id, objectType2,
                systemUserId, systemUsername, eventUserId, externalSystem, connectionString, objectText, null, null);
        }

        /// <summary>
        /// Add ExternalEvent; Use by external system.<br />
        /// Note: if connectionString is null then value will be reading from EvraNixSettings
        /// </summary>
        public static void AddExternalEvent(int actionCode, int objectId, int? objectTypeId, int? object2Id, int? objectType2,
            int? systemUserId, string systemUsername, int? eventUserId,
            EvraNixExternalSystem externalSystem = EvraNixExternalSystem.EvraNix, string connectionString = null,
            string objectText = null,
            string fGUID = null)
        {
            // Adds the FGUID; JSON, fUserId and SourceId stay null.
            AddExternalEvent(actionCode, objectId, objectTypeId, object2Id, objectType2,
                systemUserId, systemUsername, eventUserId, externalSystem, connectionString, objectText, fGUID, null);
        }

        /// <summary>
        /// Add ExternalEvent; Use by external system.<br />
        /// Note: if connectionString is null then value will be reading from EvraNixSettings
        /// </summary>
        public static void AddExternalEvent(int actionCode, int objectId, int? objectTypeId, int? object2Id, int? objectType2,
                                            int? systemUserId, string systemUsername, int? eventUserId,
                                            EvraNixExternalSystem externalSystem = EvraNixExternalSystem.EvraNix, string connectionString = null,
                                            string objectText = null,
                                            string fGUID = null, int? SourceId = null)
        {
            // SourceId goes into the last argument of the widest overload, with objectJSON and
            // fUserId null between FGUID and it.
            AddExternalEvent(actionCode, objectId, objectTypeId, object2Id, objectType2,
                systemUserId, systemUsername, eventUserId, externalSystem, connectionString, objectText, fGUID, null, null, SourceId);
        }


        /// <summary>
        /// Add ExternalEvent; Use by external system.<br />
        /// Note: if connectionString is null then value will be reading from EvraNixSettings
        /// </summary>
        public static void AddExternalEvent(int actionCode, int objectId, int? objectTypeId, int? object2Id, int? objectType2,
                                            int? systemUserId, string systemUsername, int? eventUserId,
                                            EvraNixExternalSystem externalSystem = EvraNixExternalSystem.EvraNix, string connectionString = null,
                                            string objectText = null,
                                            string fGUID = null,
                                            string objectJSON = null,
                                            string fUserId = null,  int? SourceId = null
            )
        {


            // Each argument maps to one named procedure parameter; the external system enum is
            // sent as its integer value, the two ids and the action code are sent as given, and
            // every nullable input goes through GetObjectOrDBNull first.
            List<SqlParameter> paramsList = new List<SqlParameter>()
            {
                new SqlParameter("@ExternalSystemId",  (int)externalSystem),
                new SqlParameter("@ExternalSystemActionCode", actionCode),
                new SqlParameter("@ObjectId", objectId),
                new SqlParameter("@ObjectType", objectTypeId.GetObjectOrDBNull() ),
                new SqlParameter("@Object2Id", object2Id.GetObjectOrDBNull() ),
                new SqlParameter("@ObjectType2",objectType2.GetObjectOrDBNull() ),
                new SqlParameter("@SystemUserId", systemUserId.GetObjectOrDBNull()  ),
                new SqlParameter("@SystemUsername", systemUsername.GetObjectOrDBNull()  ),
                new SqlParameter("@EventUserId", eventUserId.GetObjectOrDBNull()  ),
                new SqlParameter("@ObjectText", objectText.GetObjectOrDBNull()  ),
                new SqlParameter("@FGUID",fGUID.GetObjectOrDBNull()  ),
                new SqlParameter("@ObjectJSON",objectJSON.GetObjectOrDBNull() ),
                  new SqlParameter("@FUserId", fUserId.GetObjectOrDBNull()  ),
                  new SqlParameter("@SourceId", SourceId.GetObjectOrDBNull()  ),
            };

            // A null connectionString makes the database service use the one from
            // EvraNixSettings.
            EvraNixDatabaseService.GetDataTable("[WelbelioWF].[AddNewExternalEvent]", paramsList, null, connectionString, true);
            
        }

        /// <summary>
        /// Add ExternalEvent
        /// </summary>
        public static void AddExternalEvent(EvraNixExternalEvent externalEvent, string connectionstring = null)
        {
            // A null event is rejected before any property is read.
            if (externalEvent == null) throw new ArgumentNullException(nameof(externalEvent));



            // ActionCode and ObjectId must be set, because .Value throws InvalidOperationException
            // when they are null. A missing external system defaults to Erp here, while the
            // parameter overloads default to EvraNix.
            AddExternalEvent(externalEvent.ActionCode.Value, externalEvent.ObjectId.Value, externalEvent.ObjectTypeId,
                externalEvent.Object2Id, externalEvent.ObjectType2Id,
                externalEvent.SystemUserId, externalEvent.SystemUsername, externalEvent.EventUserId,
                externalEvent.ExternalSytem.GetValueOrDefault(EvraNixExternalSystem.Erp), connectionstring, externalEvent.ObjectText, externalEvent.FGUID, externalEvent.ObjectJSON,
                externalEvent.FUserId, externalEvent.SourceId );

        }


        /// <summary>
        /// Process onetime trigger
        /// </summary>
        public static void ProcessDelayedEventTask(EvraNixExternalEvent externalEvent,
                                                   out int responseId, out string responseText,
                                                   int transactionWaitTimeoutMS = 2000)
        {
            // Both outputs get values first because out parameters must be assigned on every path,
            // the exception path included; responseText stays null unless the transaction is
            // polled at least once.
            responseText = null;
            responseId = 0;
            // Taken before any work so the failure handler can pass the start time along with the
            // exception report.
            DateTime startDate = DateTime.Now;


            // One APM service per call; each phase opens its own span and ends it through ?. so a
            // null span from StartSpan is tolerated.
            var apm = new EvraNixApmService();

            try
            {
                var spanCheckTransaction = apm.StartSpan("ProcessDelayedEventTask_CheckSqlTransaction", "exec");


                // waitingForTransaction drives the poll loop and afterwards marks a timeout;
                // transactionFailed alone decides whether execution rows are created.
                bool waitingForTransaction = true;
                bool transactionFailed = false;
                // This default is overwritten on every branch below; a timeout of 0 or less skips
                // the loop and yields TransactionWaitTimeout without a single read.
                responseId = (int)EvraNixExternalEventState.WaitingForExecutionWorker;
                if (externalEvent.TransactionId != null)
                {
                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    // With the default 2000 ms and a 300 ms sleep, the state is read at about 0,
                    // 300, up to 1800 ms, so roughly seven reads plus whatever time the queries
                    // take.
                    while (waitingForTransaction && timer.ElapsedMilliseconds < transactionWaitTimeoutMS)
                    {
                        // The state is read anew each pass and responseText is overwritten each
                        // time, so it ends up describing the last state read, or NULL when none
                        // was returned.
                        var transactionState = EvraNixDatabaseService.GetSqlServerTransactionState(externalEvent.TransactionId.Value);
                        responseText = $"TransactionState: '{(transactionState.HasValue ? transactionState.Value.ToString() : "NULL")}'";
                        // No state, or the value 3, 4 or 6, ends the wait and keeps
                        // WaitingForExecutionWorker; the numbers are compared exactly as written
                        // here.
                        if (!transactionState.HasValue
                            || transactionState.Value == 3
                            || transactionState.Value == 6
                            || transactionState.Value == 4
                            )
                        {
                            waitingForTransaction = false;
                            responseId = (int)EvraNixExternalEventState.WaitingForExecutionWorker;
                        }
                        else if (transactionState.Value == 7 || transactionState.Value == 8)
                        {
                            // The value 7 or 8 ends the wait with TransactionError.
                            responseId = (int)EvraNixExternalEventState.TransactionError;
                            waitingForTransaction = false;
                            // transactionFailed set here is what makes the process start step
                            // below get skipped, so the event is only marked finished with
                            // TransactionError.
                            transactionFailed = true;
                        }
                        else
                        {
                            // Any other state keeps polling until the timeout passes.
                            waitingForTransaction = true;
                        }

                        // The sleep also runs after a settling state was found if time remains, so
                        // a settled transaction still adds 300 ms before the loop exits.
                        if (timer.ElapsedMilliseconds < transactionWaitTimeoutMS) System.Threading.Thread.Sleep(300);
                    }
                    timer.Stop();
                    // waitingForTransaction still true means no settling state was seen in time.
                    // The event is still passed to the process start step, but it is recorded as
                    // TransactionWaitTimeout.
                    if (waitingForTransaction)
                    {
                        responseId = (int)EvraNixExternalEventState.TransactionWaitTimeout;
                    }
                }
                else
                {
                    // Without a transaction id there is nothing to poll; the event goes on to the
                    // process start step with WithoutTransaction and a null responseText.
                    responseId = (int)EvraNixExternalEventState.WithoutTransaction;
                    waitingForTransaction = false;
                }
                spanCheckTransaction?.End();

                var spanAddInstance = apm.StartSpan("ProcessDelayedEventTask_StartProcessExecution", "exec");
                // Only the TransactionError branch sets transactionFailed. Waiting, timed-out and
                // transaction-less events all reach the process start step.
                if (!transactionFailed)
                {
                    // An exception while creating rows skips the finish step below and goes to the
                    // handler, which marks the event with its own code.
                    ExecuteProcessStartAndInsert(externalEvent);
                }
                spanAddInstance?.End();


                var spanSetEventFinished = apm.StartSpan("ProcessDelayedEventTask_SetEventFinished", "exec");
                // The stored code comes only from the transaction check, because the process start
                // step sets none; the in-memory status is updated after the database write, so if
                // that write throws, the handler sets the status instead.
                EvraNixDatabaseService.SetExternalEventFinished(externalEvent.Id, responseId);
                externalEvent.ExecutionStatus = responseId;
                spanSetEventFinished?.End();
            }
            catch (Exception ex)
            {
                var spanHandleException = apm.StartSpan("ProcessDelayedEventTask_HandleException", "exec");
                // responseId is passed by ref so the caller's out value ends up as the code the
                // handler derives from the exception.
                HandleProcessDelayedEventTask(externalEvent, ex, startDate, ref responseId);
                spanHandleException?.End();
            }
        }


        /// <summary>
        /// Sprawdź status transakcji z ExternalEvent.
        /// </summary>
        /// <param name="externalEvent"></param>
        /// <param name="transactionWaitTimeoutMS"></param>
        /// <param name="responseId"></param>
        /// <param name="responseText"></param>
        /// <returns></returns>
        private static bool CheckTransactionStatus(EvraNixExternalEvent externalEvent, int transactionWaitTimeoutMS, ref int responseId, ref string responseText)
        {
            // Applies the same polling rules as ProcessDelayedEventTask and returns true only when
            // 7 or 8 is read; responseId and responseText are left set for the caller through ref.
            bool waitingForTransaction = true;
            bool transactionFailed = false;
            responseId = (int)EvraNixExternalEventState.WaitingForExecutionWorker;
            if (externalEvent.TransactionId != null)
            {
                Stopwatch timer = new Stopwatch();
                timer.Start();
                while (waitingForTransaction && timer.ElapsedMilliseconds < transactionWaitTimeoutMS)
                {
                    var transactionState = EvraNixDatabaseService.GetSqlServerTransactionState(externalEvent.TransactionId.Value);
                    responseText = $"TransactionState: '{(transactionState.HasValue ? transactionState.Value.ToString() : "NULL")}'";
                    if (!transactionState.HasValue
                        || transactionState.Value == 3
                        || transactionState.Value == 6
                        || transactionState.Value == 4)
                    {
                        waitingForTransaction = false;
                        responseId = (int)EvraNixExternalEventState.WaitingForExecutionWorker;
                    }
                    else if (transactionState.Value == 7 || transactionState.Value == 8)
                    {
                        responseId = (int)EvraNixExternalEventState.TransactionError;
                        waitingForTransaction = false;
                        transactionFailed = true;
                    }
                    else
                    {
                        waitingForTransaction = true;
                    }

                    if (timer.ElapsedMilliseconds < transactionWaitTimeoutMS) System.Threading.Thread.Sleep(300);
                }
                timer.Stop();
                // A timeout still returns false, so a caller relying on the return value alone
                // would go on to the start step.
                if (waitingForTransaction)
                {
                    responseId = (int)EvraNixExternalEventState.TransactionWaitTimeout;
                }
            }
            else
            {
                responseId = (int)EvraNixExternalEventState.WithoutTransaction;
                waitingForTransaction = false;
            }
            return transactionFailed;
        }
        /// <summary>
        /// Wykonaj procedurę i wattuj SqlStartProcess
        /// </summary>
        /// <param name="externalEvent"></param>
        private static void ExecuteProcessStartAndInsert(EvraNixExternalEvent externalEvent)
        {
            // The procedure is given the event id; each row it returns becomes one
            // ProcessExecution insert, and a null or empty result inserts nothing.
            string sqlStmt = "[WelbelioWF].[GetProcessExecutionData]";

            List<SqlParameter> paramsList = new List<SqlParameter>();
            paramsList.Add(new SqlParameter("@ExternalEventId", externalEvent.Id));

            var processExecutionData = EvraNixDatabaseService.GetDataTable(sqlStmt, paramsList, null, null, true);

            if (processExecutionData != null && processExecutionData.Rows.Count > 0)
            {
                foreach (DataRow row in processExecutionData.Rows)
                {
                    // Each row is its own insert call, so an exception on one row stops the loop
                    // after the earlier rows were already sent.
                    InsertProcessExecution(row);
                }
            }
        }

        /// <summary>
        /// Insert do ProcessExecution
        /// </summary>
        private static void InsertProcessExecution(DataRow row)
        {
            // Convert.ToInt32 and Convert.ToDateTime throw on DBNull, so these five columns must
            // be non-null in every returned row; only ExternalUserContext and ScheduleDate may be
            // null.
            int sqlStartConditionId = Convert.ToInt32(row["SqlStartConditionId"]);
            int processId = Convert.ToInt32(row["ProcessId"]);
            int currentProcessStepId = Convert.ToInt32(row["CurrentProcessStepId"]);
            int triggeredByExternalEventId = Convert.ToInt32(row["TriggeredByExternalEventId"]);
            DateTime lastUpdate = Convert.ToDateTime(row["LastUpdate"]);
            string externalUserContext = row["ExternalUserContext"] == DBNull.Value ? null : row["ExternalUserContext"].ToString();
            DateTime? scheduleDate = row["ScheduleDate"] != DBNull.Value ? Convert.ToDateTime(row["ScheduleDate"]) : (DateTime?)null;

            // The stored date is only a fallback: when the start condition holds a valid schedule,
            // the calculated date replaces it, possibly turning null into a value.
            scheduleDate = GetCalculatedScheduleDate(sqlStartConditionId, scheduleDate);

            ExecuteProcessExecutionInsert(processId, currentProcessStepId, triggeredByExternalEventId, lastUpdate, externalUserContext, scheduleDate);
        }

        /// <summary>
        /// Wstaw rekord do ProcessExecution
        /// </summary>
        private static void ExecuteProcessExecutionInsert(int processId, int currentProcessStepId, int triggeredByExternalEventId, DateTime lastUpdate, string externalUserContext, DateTime? scheduleDate)
        {
            string sql = @"INSERT INTO [WelbelioWF].[ProcessExecution] 
                        (ProcessId, CurrentProcessStepId, TriggeredByExternalEventId, LastUpdate, ExternalUserContext, ScheduleDate)
                        VALUES (@ProcessId, @CurrentProcessStepId, @TriggeredByExternalEventId, @LastUpdate, @ExternalUserContext, @ScheduleDate)";

            // Null context or schedule date is sent as DBNull.Value explicitly, since SqlClient
            // does not send a parameter whose Value is a C# null as a database null.
            List<SqlParameter> paramsList = new List<SqlParameter>()
            {
                new SqlParameter("@ProcessId", processId),
                new SqlParameter("@CurrentProcessStepId", currentProcessStepId),
                new SqlParameter("@TriggeredByExternalEventId", triggeredByExternalEventId),
                new SqlParameter("@LastUpdate", lastUpdate),
                new SqlParameter("@ExternalUserContext", externalUserContext ?? (object)DBNull.Value),
                new SqlParameter("@ScheduleDate", scheduleDate ?? (object)DBNull.Value)
            };

            // Inline SQL text is run here with false, while the procedure calls in this class pass
            // true.
            EvraNixDatabaseService.ExecuteNonQuery(sql, paramsList, false);
        }

        /// <summary>
        /// Pobierz obliczoną nową datę scheduleDate.
        /// </summary>
        private static DateTime? GetCalculatedScheduleDate(int sqlStartConditionId, DateTime? currentScheduleDate)
        {
            // Only the first returned row is used, and only its four schedule columns; the other
            // selected columns are not read here.
            DataTable sqlStartTable = GetProcessStartCondition(sqlStartConditionId);

            if (sqlStartTable != null && sqlStartTable.Rows.Count > 0)
            {
                DataRow row = sqlStartTable.Rows[0];

                // Each schedule part is read as a nullable byte; Convert.ToByte throws
                // OverflowException for values outside 0 to 255.
                byte? scheduleIsWorkingDay = row["ScheduleIsWorkingDay"] != DBNull.Value ? Convert.ToByte(row["ScheduleIsWorkingDay"]) : (byte?)null;
                byte? scheduleDays = row["ScheduleDays"] != DBNull.Value ? Convert.ToByte(row["ScheduleDays"]) : (byte?)null;
                byte? scheduleHour = row["ScheduleHour"] != DBNull.Value ? Convert.ToByte(row["ScheduleHour"]) : (byte?)null;
                byte? scheduleMinute = row["ScheduleMinute"] != DBNull.Value ? Convert.ToByte(row["ScheduleMinute"]) : (byte?)null;

                // All four parts must be present; if any is null the schedule is ignored and the
                // stored date is returned.
                if (scheduleIsWorkingDay.HasValue && scheduleDays.HasValue && scheduleHour.HasValue && scheduleMinute.HasValue)
                {
                    // Out-of-range parts also fall back to the stored date instead of throwing;
                    // for example an hour of 24 returns currentScheduleDate unchanged.
                    if (!ValidateScheduleData(scheduleIsWorkingDay.Value, scheduleDays.Value, scheduleHour.Value, scheduleMinute.Value))
                    {
                        return currentScheduleDate;
                    }

                    // After validation the bytes are cast straight to the enums, with no mapping
                    // table between the stored values and the members.
                    ScheduleWorkingMode scheduleWorkingMode = (ScheduleWorkingMode)scheduleIsWorkingDay.Value;
                    DaysOfWeekMask scheduleDaysMask = (DaysOfWeekMask)scheduleDays.Value;

                    return WelbelioWorkfolwScheduleService.GetScheduledDateTime(scheduleWorkingMode, scheduleDaysMask, scheduleHour.Value, scheduleMinute.Value, currentScheduleDate);
                }
            }

            return currentScheduleDate;
        }
        /// <summary>
        /// Pobierz SqlStartCondition
        /// </summary>
        private static DataTable GetProcessStartCondition(int sqlStartConditionId)
        {
            string sqlStmt = @"SELECT [Id], [ProcessId], [TriggerSystemActionId], [SqlStartCondition], 
                                   [SqlExternalUserContext], [SqlScheduleCondition], [SqlStartConditionJson],
                                   [ScheduleIsWorkingDay], [ScheduleDays], [ScheduleHour], [ScheduleMinute]
                                   FROM [WelbelioWF].[ProcessStartCondition] 
                                   WHERE [Id] = @SqlStartConditionId";

            List<SqlParameter> paramsList = new List<SqlParameter>
            {
                new SqlParameter("@SqlStartConditionId", sqlStartConditionId)
            };

            return EvraNixDatabaseService.GetDataTable(sqlStmt, paramsList, null, null, false);
        }


        private static bool ValidateScheduleData(byte scheduleIsWorkingDay, byte scheduleDays, byte scheduleHour, byte scheduleMinute)
        {
            // Modes above WorkingDaysAndSaturday are rejected, so that member must remain the
            // highest allowed mode value.
            if (scheduleIsWorkingDay > (byte)ScheduleWorkingMode.WorkingDaysAndSaturday)
            {
                return false;
            }

            // 127 is the value with the low seven bits set; anything from 128 up has the eighth
            // bit set and is rejected.
            if (scheduleDays > 127)
            {
                return false;
            }

            // A mask equal to DaysOfWeekMask.None is rejected as well, so a schedule always has at
            // least one bit set.
            if (scheduleDays == (byte)DaysOfWeekMask.None)
            {
                return false;
            }

            // Hour must be 0 to 23 and minute 0 to 59; bytes cannot be negative, so only the upper
            // bounds are checked.
            if (scheduleHour > 23)
            {
                return false;
            }

            if (scheduleMinute > 59)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Obsłuż błąd.
        /// </summary>
        private static void HandleProcessDelayedEventTask(EvraNixExternalEvent externalEvent, Exception ex, DateTime startDate,  ref int responseId)
        {
            try
            {
                // The exception is written out first; if that write throws, the catch below runs
                // with responseId still holding the code from the transaction check.
                ex.WriteException();
                if (ex is SqlException sqlException)
                {
                    // The database service's deadlock number and the number -2 both map to
                    // DbTransactionDeadLock; every other SqlException and every non-SQL exception
                    // gets -4.
                    if (sqlException.Number == EvraNixDatabaseService.DeadlockErrorNumber || sqlException.Number == -2)
                    {
                        responseId = (int)EvraNixExternalEventState.DbTransactionDeadLock;
                    }
                    else
                    {
                        responseId = -4;
                    }
                }
                else
                {
                    responseId = -4;
                }
                // The status is set on the in-memory event before the message is sent, and the
                // event row is marked finished only after the message succeeds.
                externalEvent.ExecutionStatus = responseId;
                EvraNixWorkerCore.SendEventExecutionMessage(externalEvent, startDate, EvraNixSettings.ModuleName, ex);
                EvraNixDatabaseService.SetExternalEventFinished(externalEvent.Id, responseId);
                
            }
            catch (Exception ex2)
            {
                // A failure while reporting keeps a code of zero or below and turns a positive one
                // into -1, so -4 stays -4; this path sends a second message with the new exception
                // and does not retry marking the event finished.
                ex2.WriteException();
                responseId = responseId > 0 ? -1 : responseId; 
                externalEvent.ExecutionStatus = responseId;
                EvraNixWorkerCore.SendEventExecutionMessage(externalEvent, startDate, EvraNixSettings.ModuleName, ex2);
                
            }
        }

        /// <summary>
        /// Przetwarza ExternalEvent wskazany przez zadanie (ProcessObjectId).
        /// </summary>
        /// <param name="task"></param>
        /// <param name="response"></param>
        /// <param name="transactionWaitTimeoutMS"></param>
        public static void ProcessDelayedEventTask(EvraNixTaskDetails task, EvraNixTaskResponse response,
                                                   int transactionWaitTimeoutMS = 2000)
        {
            int responseId;
            string responseText;

            // ProcessObjectId.Value throws when the task has no object id; results are copied into
            // the response only after processing returns.
            ProcessDelayedEventTask(task.ProcessObjectId.Value, out responseId, out responseText, transactionWaitTimeoutMS);
            response.ResponseId = responseId;
            response.ResponseText = responseText;
        }

        /// <summary>
        /// Przetwarza ExternalEvent.<br />
        /// Pobiera ExternalEvent na podstawie <paramref name="externalEventId"/>
        /// </summary>
        /// <param name="externalEventId"></param>
        /// <param name="responseId"></param>
        /// <param name="responseText"></param>
        /// <param name="transactionWaitTimeoutMS"></param>
        public static void ProcessDelayedEventTask(int externalEventId, out int responseId, out string responseText, int transactionWaitTimeoutMS = 2000)
        {
            // This throw happens before the processing try block, so a missing event reaches the
            // caller instead of the failure handler.
            EvraNixExternalEvent ent = EvraNixDatabaseService.GetExternalEventById(externalEventId);
            if (ent == null) throw new Exception($"Nie znaleziono wpisu ExternalEvent. Id: '{externalEventId}'");

            ProcessDelayedEventTask(ent, out responseId, out responseText, transactionWaitTimeoutMS);
        }

        /// <summary>
        /// Process onetime trigger
        /// </summary>
        public static void ProcessDelayedEventTask(EvraNixExternalEvent externalEvent, int transactionWaitTimeoutMS = 2000)
        {
            int responseId;
            string responseText;
            // Both result values are discarded; the outcome stays visible through
            // externalEvent.ExecutionStatus.
            ProcessDelayedEventTask(externalEvent, out responseId, out responseText, transactionWaitTimeoutMS);
        }
        #endregion
        #region ### Zadania

        /// <summary>
        /// Check Task.Hold
        /// </summary>
        public static bool IsTaskHoldEnabled(int taskId)
        {
            // When the lookup returns null, the comparison with Enabled is false, so the method
            // reports no hold.
            var val = EvraNixDatabaseService.GetIntNullable(
                "SELECT TOP 1 [Hold] FROM [WelbelioWF].[Task] where [Id] = @taskId",
                new List<SqlParameter>
                {
                    new SqlParameter("@taskId", taskId)
                });
            return val == (int)EvraNixEnums.TaskHoldStatuses.Enabled;
        }
        #endregion

        #region External Event
        public static int? GetExternalEventIdByFGUID(string fguid)
        {
            // NOLOCK reads can see uncommitted rows; if several events share one FGUID, this form
            // yields a single id, while GetExternalEventIdsByFGUID returns them all.
            return EvraNixDatabaseService.GetIntNullable(
                               "SELECT ID FROM [WelbelioWF].[ExternalEvent] WITH(NOLOCK) WHERE [FGUID] = @fguid",
                               new List<SqlParameter> { new SqlParameter("fguid", fguid) });
        }


        public static List<int> GetExternalEventIdsByFGUID(string fguid)
        {
            // With no result set the lookup gives null, and the list is empty.
            return EvraNixDatabaseService.GetDataTable(
                               "SELECT ID FROM [WelbelioWF].[ExternalEvent] WITH(NOLOCK) WHERE [FGUID] = @fguid",
                               new List<SqlParameter> { new SqlParameter("fguid", fguid) }, null, null, false)?
                               .AsEnumerable().Select(dr => dr.Field<int>(0)).ToList() ?? new List<int>();
        }

        public static int? GetExternalEventIdByFGUID(string fguid, int externalSystemId)
        {
            // Reads the view instead of the table and narrows the match by external system id.
            return EvraNixDatabaseService.GetIntNullable(
                               "SELECT ID FROM [WelbelioWF].[ExternalEventView] WITH(NOLOCK) WHERE [FGUID] = @fguid AND ExternalSystemId = @externalSystemId ",
                               new List<SqlParameter> { new SqlParameter("fguid", fguid), new SqlParameter("externalSystemId", externalSystemId) });
        }


        public static int? GetExternalEventIdByFGUID(string fguid, int externalSystemId, int actionCode)
        {
            // Narrows the view lookup further by action code.
            return EvraNixDatabaseService.GetIntNullable(
                               "SELECT ID FROM [WelbelioWF].[ExternalEventView] WITH(NOLOCK) WHERE [FGUID] = @fguid AND ExternalSystemId = @externalSystemId AND ActionCode = @actionCode ",
                               new List<SqlParameter> { new SqlParameter("fguid", fguid), new SqlParameter("externalSystemId", externalSystemId) ,
                                   new SqlParameter("actionCode", actionCode)
                               });
        }
        #endregion


        #region ####### ModuleId ########
        /// <summary>
        /// Pobierz Module.Id na podstawie <paramref name="moduleName"/>.<br />
        /// Zwraca null jeżeli nie znajdzie lub ModuleName jest NULL.
        /// </summary>
        public static int? GetProcessModuleIdByName(string moduleName)
        {
            // TOP 1 without ORDER BY picks an unspecified row when several modules share the name.
            return EvraNixDatabaseService.GetIntNullable(
                               "SELECT TOP 1 [Id] FROM [WelbelioWF].[ProcessModule] WITH(NOLOCK) WHERE Name  = @moduleName",
                               new List<SqlParameter> { new SqlParameter("moduleName", moduleName) });
        }
        #endregion

        #region # FGUID #
        public static string GetOrCreateFGUIDbyEvent(EvraNixExternalEvent myEvent, bool addFGUIDIfNotExists)
        {
            // The first call passes false for creation; its result is returned as is when creation
            // is not requested or the event already carries an FGUID.
            var fguid = GetOrCreateFGUIDbyEventExecuteNonQuery(myEvent, false);
            // The test reads myEvent.FGUID, the event's own property, not the value returned just
            // above.
            if (String.IsNullOrWhiteSpace(myEvent.FGUID) &&
                addFGUIDIfNotExists
            )
            {
                bool createdNew;
                // The access rule grants everyone Synchronize and Modify, so processes under other
                // accounts can open and wait on the same named mutex.
                MutexSecurity mutexSecurity = new MutexSecurity();
                mutexSecurity.AddAccessRule(new MutexAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    MutexRights.Synchronize | MutexRights.Modify, 
                    AccessControlType.Allow));
                // The name is formatted from the event's ObjectId, so only calls for the same
                // object id wait for each other; different object ids proceed in parallel.
                Mutex m = new Mutex(false, string.Format(EvraNixSettings.Mutex_GetOrCreateFGUIDbyEvent_Format, myEvent.ObjectId), out createdNew, mutexSecurity);
               
                try
                {
                    // Waits with no timeout until ownership is obtained.
                    m.WaitOne();
                    
                }
                catch (AbandonedMutexException)
                {
                    //exception thrown because the other program exited w/o calling ReleaseMutex()
                    //but you got access to the Mutex and can continue
                }
                try
                {
                        // The second call passes true for creation while the mutex is held, so for
                        // one object id only one caller at a time runs it.
                        fguid = GetOrCreateFGUIDbyEventExecuteNonQuery(myEvent, true);
                }
                finally
                {
                    // The release is in finally, so the mutex is freed even if the procedure
                    // throws. Ownership is also taken when AbandonedMutexException is caught, so
                    // the release is valid then too. The handle is closed after it.
                    m.ReleaseMutex();
                    m.Dispose();
                }
            }

            return fguid;
        }
        private static string GetOrCreateFGUIDbyEventExecuteNonQuery(EvraNixExternalEvent myEvent, bool addFGUIDIfNotExists)
        {

            string sql = "WelbelioWF.GetOrCreateFGUIDByDocument";
            // The output parameter is NVarChar of length 50, which caps the FGUID string that can
            // be read back.
            var fguid = new System.Data.SqlClient.SqlParameter("@FGUID", System.Data.SqlDbType.NVarChar, 50);
            fguid.Direction = System.Data.ParameterDirection.Output;
            List<SqlParameter> paramsList = new List<SqlParameter>()
            {
                new SqlParameter("@DocumentId",  myEvent.ObjectId.GetObjectOrDBNull()),
                new SqlParameter("@DocumentType", myEvent.ObjectTypeId.GetObjectOrDBNull() ),
                new SqlParameter("@AddIfNotExists", addFGUIDIfNotExists ),
                 new SqlParameter("@ExternalEventId", myEvent.Id ),
                fguid,
            };

            EvraNixDatabaseService.ExecuteNonQuery(sql, paramsList, true);
            // A database null comes back as DBNull, whose ToString gives an empty string, so
            // callers can receive an empty string rather than null.
            return fguid.Value?.ToString();
        }
        #endregion
    }
}
