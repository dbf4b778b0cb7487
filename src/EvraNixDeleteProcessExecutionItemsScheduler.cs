/*
 * Runs a cleanup of old external events once a day inside a configured hour window, driven by a
 * one-shot timer. Start reads the settings once into fields and computes the first run. Each timer
 * tick runs the deletion under a static lock, then computes and arms the next run, so only the
 * tick itself rearms the timer. CalculateAndScheduleNextStart keeps the window end in _limitHour
 * for the deletion call, along with the flag that stops a second run in the same window.
 * WaitForProcessing lets a caller block until a running deletion finishes.
 */
using WelbelioConsole;
using EvraNix.Service;
using Elastic.Apm.Api;
using System;
using System.Timers;

namespace EvraNix
{
    public class EvraNixDeleteProcessExecutionItemsScheduler
    {
        private readonly Timer _timer;
        /// <summary>
        /// Nullable and read without creating a configuration record, so it may stay null and is
        /// passed to the deletion as it is.
        /// </summary>
        private bool? _shouldDeleteOldSiteJournalOrders;
        private int _deleteExternalEventsKeepLastDays;
        private int _deleteExternalEventsTopInterval;
        private int _deleteExternalEventsHourLimit;
        private int _deleteExternalEventsStartHour;
        private int _deleteExternalEventsPrintingsKeepLastDays;
        private bool _deleteExternalEventsPrintings;
        /// <summary>
        /// Set once a run in the current window has started or been triggered, and never cleared,
        /// so an immediate start happens at most once per instance.
        /// </summary>
        private bool _currentTimeSchedulerStarted;
        /// <summary>
        /// End of the current window, recomputed on each scheduling and passed to the deletion as
        /// its time limit.
        /// </summary>
        private DateTime? _limitHour;
        private readonly EvraNixApmService _apmService;

        /// <summary>
        /// Static, so runs from every instance of the scheduler are serialised, and
        /// WaitForProcessing waits on all of them.
        /// </summary>
        private static readonly object _processingObjectLock = new object();


        private static bool _isAnyProcessingActive;
        public static bool IsAnyProcessingActive => _isAnyProcessingActive;

        /// <summary>
        /// Set only when a future start is computed; an immediate start leaves the previous value.
        /// </summary>
        public DateTime? ScheduledDate { get; private set; }
        public bool IsScheduled => ScheduledDate.HasValue;

        public EvraNixDeleteProcessExecutionItemsScheduler()
        {
            _timer = new Timer();
            // One-shot timer: each tick reschedules in OnTimerElapsed, which sets a new interval
            // and starts the timer again.
            _timer.AutoReset = false;
            _timer.Elapsed += OnTimerElapsed;
            _apmService = new EvraNixApmService();
        }

        public void Start()
        {
            var transaction = _apmService.StartTransaction(EvraNixSettings.Apm.TransactionName_DeleteExternalEvents_Start);
            try
            {
                var deleteExternalEvents = EvraNixConfigurationService.GetConfigurationValueBooleanNullable("WelbelioWFAutoDeleteExternalEvents");
                // Returning here still ends the transaction in finally, but no timer is armed, so
                // no deletion ever runs for this instance.
                if (!deleteExternalEvents.Value)
                    return;

                _deleteExternalEventsKeepLastDays = EvraNixConfigurationService.GetConfigurationValueInteger("WelbelioWFDeleteExternalEventsKeepLastDays").Value;
                _deleteExternalEventsTopInterval = EvraNixConfigurationService.GetConfigurationValueInteger("WelbelioWFDeleteExternalEventsTopInterval").Value;
                _deleteExternalEventsHourLimit = EvraNixConfigurationService.GetConfigurationValueInteger("WelbelioWFDeleteExternalEventsHourLimit").Value;
                _deleteExternalEventsStartHour = EvraNixConfigurationService.GetConfigurationValueInteger("WelbelioWFDeleteExternalEventsStartHour").Value;

                _deleteExternalEventsPrintingsKeepLastDays = EvraNixConfigurationService.GetConfigurationValueInteger("WelbelioWFDeleteExternalEventsPrintingsKeepLastDays").Value;
                _deleteExternalEventsPrintings = EvraNixConfigurationService.GetConfigurationValueBooleanNullable("WelbelioWFDeleteExternalEventsPrintings").Value;
                _shouldDeleteOldSiteJournalOrders = EvraNixConfigurationService.GetConfigurationValueBooleanNullable("WelbelioWFDeleteOldSiteJournalOrders", shouldCreateConfigurationValueRecord: false);
                // Scheduling errors are logged and captured on the span inside the method, not
                // rethrown to the catch below.
                CalculateAndScheduleNextStart(transaction);
            }
            catch (Exception ex)
            {
                ex.WriteException($"[{EvraNixSettings.DatabaseName}] Błąd rozpoczęcia usuwanie zdarzeń");
                transaction?.CaptureException(ex);
            }
            finally
            {
                transaction?.End();
            }
        }

        public void WaitForProcessing()
        {
            // An empty lock body only blocks until a running OnTimerElapsed releases the lock,
            // then returns at once.
            lock (_processingObjectLock) { }
        }

        private void OnTimerElapsed(object source, ElapsedEventArgs e)
        {
            lock (_processingObjectLock)
            {
                var transaction = _apmService.StartTransaction(EvraNixSettings.Apm.TransactionName_DeleteExternalEvents_OnTimerElapsed);
                // A run at the window's start counts too, so rescheduling inside the window goes to the next day.
                _currentTimeSchedulerStarted = true;
                try
                {
                    $"[{EvraNixSettings.DatabaseName}] Rozpoczęto usuwanie zdarzeń".WriteMessage();
                    EvraNixDatabaseService.DeleteOldExternalEventsWithRelation(
                        _deleteExternalEventsKeepLastDays,
                        _deleteExternalEventsTopInterval,
                        _limitHour,
                        _deleteExternalEventsPrintings,
                        _deleteExternalEventsPrintingsKeepLastDays,
                        _shouldDeleteOldSiteJournalOrders
                        );
                }
                catch (Exception ex)
                {
                    transaction?.CaptureException(ex);
                    ex.WriteException();
                }
                finally
                {
                    // Nested try so a failure while scheduling is logged and the transaction is
                    // still ended; without the reschedule the one-shot timer would stop for good.
                    try
                    {
                        $"[{EvraNixSettings.DatabaseName}] Zakończono usuwanie zdarzeń".WriteMessage();
                        CalculateAndScheduleNextStart(transaction);
                    }
                    catch (Exception ex)
                    {
                        transaction?.CaptureException(ex);
                        ex.WriteException();
                    }

                    transaction?.End();
                }
            }
        }

        private void CalculateAndScheduleNextStart(ITransaction apmTransaction)
        {
            var apmSpan = apmTransaction?.StartSpan(EvraNixSettings.Apm.TransactionName_DeleteExternalEvents_ScheduleNextDate, "exec");
            try
            {
                var now = DateTime.Now;

                // Example: start hour 22 and limit hour 4 give start today 22:00; limit today
                // 04:00 is earlier, so it moves to tomorrow 04:00 and the window crosses midnight.
                // Before 04:00 the window that began yesterday at 22:00 is still open, so the start
                // moves back a day instead.
                var start = now.Date.AddHours(_deleteExternalEventsStartHour);
                var limit = now.Date.AddHours(_deleteExternalEventsHourLimit);
                if (start > limit)
                {
                    if (now < limit)
                        start = start.AddDays(-1);
                    else
                        limit = limit.AddDays(1);
                }

                DateTime newStart;
                // Starts right away only on a call inside the window before any run; the flag
                // stays true afterwards, so later calls inside the window go to the next day.
                if (now >= start && now < limit && !_currentTimeSchedulerStarted)
                {
                    // Example: with window 01:00-05:00 and a first call at 03:00, newStart equals
                    // now, and the check below leaves the interval unchanged, so the timer fires
                    // after its current interval, which is 100 ms on a fresh System.Timers.Timer.
                    newStart = now;
                    _currentTimeSchedulerStarted = true;
                }
                else if (now <= start)
                {
                    // Before the window: with window 01:00-05:00 and now 00:30, the run is at
                    // 01:00, 30 minutes away.
                    newStart = start;
                }
                else
                {
                    // Past the window, or already run in it: at 06:00, or at 03:00 after a run,
                    // the next run is tomorrow at 01:00 with the limit tomorrow at 05:00.
                    newStart = start.AddDays(1);
                    limit = limit.AddDays(1);
                }
                _limitHour = limit;

                // Exact equality holds only in the immediate-start branch, which reuses the now
                // captured above.
                if (newStart != now)
                {
                    ScheduledDate = newStart;
                    _timer.Interval = (newStart - now).TotalMilliseconds;
                }

                _apmService.SetLabelOnTransaction(apmTransaction, "LimitHours", $"{_deleteExternalEventsStartHour}-{_deleteExternalEventsHourLimit}");
                _apmService.SetLabelOnTransaction(apmTransaction, "NextStartHour", newStart.ToString());
                _apmService.SetLabelOnTransaction(apmTransaction, "Interval", _timer.Interval.ToString());
                _apmService.SetLabelOnTransaction(apmTransaction, "SchedulerAlreadyStarted", _currentTimeSchedulerStarted.ToString());

                $"[{EvraNixSettings.DatabaseName}] Usuwanie zdarzeń start: {newStart}, Interval: {_timer.Interval}".WriteMessage();
                _timer.Start();
            }
            catch (Exception ex)
            {
                ex.WriteException($"[{EvraNixSettings.DatabaseName}] Błąd kolejkowania usuwanie zdarzeń");
                apmSpan?.CaptureException(ex);
            }
            finally
            {
                apmSpan?.End();
            }
        }
    }
}
