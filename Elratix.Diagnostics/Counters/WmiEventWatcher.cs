/*
 * Runs a WMI event query on a dedicated thread and raises NewEvent once per event received. Start
 * starts the inner watcher and then a thread that blocks in WaitForNextEvent with a one-second
 * timeout, so the active flag is rechecked about once a second. Stop clears the flag, waits for
 * the thread to end and then stops the inner watcher, so it can take up to about a second. Handler
 * exceptions are logged and swallowed, so the loop keeps running. Dispose calls Stop and then
 * releases the inner watcher.
 */
using System;
using System.ComponentModel;
using System.Management;
using System.Threading;
using log4net;

namespace Elratix.Diagnostics.Counters
{
    public class WmiEventWatcher : Component
    {
        private static ILog Log = LogManager.GetLogger(typeof(WmiEventWatcher));

        private readonly ManagementEventWatcher _innerWatcher;
        private Thread _waitThread;
        /// <summary>
        /// Set by Start and Stop on the caller's thread and read by the wait thread.
        /// </summary>
        private bool _isActive;

        public event EventHandler<WmiEventArgs> NewEvent;

        private void InvokeNewEvent(WmiEventArgs args)
        {
            // Copying to a local means a concurrent unsubscribe cannot clear the event between the
            // null check and the call.
            var handler = NewEvent;
            if (handler == null)
                return;

            try
            {
                handler(this, args);
            }
            catch (Exception e)
            {
                Log.Error("Error while invoking \"NewEvent\" handler", e);
            }
        }

        public WmiEventWatcher(EventQuery query)
        {
            _innerWatcher = new ManagementEventWatcher(query);
            // This bounds each blocking wait, and so bounds how long Stop waits for the thread.
            _innerWatcher.Options.Timeout = TimeSpan.FromSeconds(1.0);
        }

        public void Start()
        {
            Log.Info("Starting ...");
            
            _innerWatcher.Start();
            
            _isActive = true;
            _waitThread = new Thread(WaitForEvent);
            _waitThread.Start();

            Log.Info("Started");
        }

        private void WaitForEvent()
        {
            while(_isActive)
            {
                try
                {
                    // The event object is disposed once the handlers return, so handlers must not
                    // keep it.
                    using (var eventObject = _innerWatcher.WaitForNextEvent())
                    {
                        InvokeNewEvent(new WmiEventArgs(eventObject));
                    }
                }
                catch (ManagementException e)
                {
                    // A timeout only lets the loop recheck _isActive; any other error ends the wait.
                    if (e.ErrorCode == ManagementStatus.Timedout)
                        continue;
                    Log.Error("Error while waiting for events", e);
                    return;
                }
            }
        }

        public void Stop()
        {
            Log.Info("Stopping ...");

            _isActive = false;
            // Allows Stop on a watcher that was never started; the thread is joined before the
            // inner watcher stops, so no wait is still in progress.
            if (_waitThread != null)
                _waitThread.Join();

            _innerWatcher.Stop();

            Log.Info("Stopped");
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Cleanup runs only when disposed explicitly, not from a finalizer.
            if (!disposing)
                return;

            Log.Info("Shutting down ...");
            try
            {
                Stop();
                _innerWatcher.Dispose();
            }
            catch (Exception e)
            {
                // Failures during shutdown are logged as warnings so Dispose itself does not
                // throw.
                Log.Warn(e.Message);
            }
            Log.Info("Shutdown complete");
        }
    }
}
