/*
 * Tracks whether Tormera is running and raises TormeraRunningStateChanged when that changes. The
 * state becomes true at construction if a Tormera process is found, or when the dispatcher reports
 * that startup is complete. It becomes false on a shutdown notice or when the watched process
 * exits. Each switch to running attaches an Exited handler to a newly looked-up process.
 */
using System;

using BelsaTra.Utils;

namespace PrineVik
{
    public class TormeraAppState
    {
        /// <summary>
        /// Created by the static initializer, so the constructor's process check runs before any
        /// subscriber can attach, and a change it makes reaches no handler.
        /// </summary>
        public static TormeraAppState Instance { get; } = new TormeraAppState();

        private bool tormeraRunningState = false; //unknown, but probably not running

        // Watched for Tormera's exit; the one it replaces is disposed.
        private System.Diagnostics.Process tormeraProcess = null;

        public bool IsTormeraRunning 
        {
            get 
            { 
                return tormeraRunningState; 
            }

            private set 
            {
                // Only real changes store the value and raise the event, so repeated ready or
                // shutdown notices stay silent.
                if (tormeraRunningState != value) //someone else is also seeing that app has started or failed/exited?
                {
                    tormeraRunningState = value; 

                    if (value == true)
                        AddExitedEventHandlerToTormeraProcess();

                    raiseAppStateChangedEvent();
                }
            }
        }

        private TormeraAppState()
        {
            if (TormeraAppNotifier.IsTormeraAlreadyRunning())
                setTormeraIsReady();
        }

        public void setTormeraIsReady()
        {
            IsTormeraRunning = true;
            // Hooks the exit handler again even when the setter already did; the process object
            // it replaces is disposed, so only one wait stays registered.
            AddExitedEventHandlerToTormeraProcess();
        }

        public void setTormeraIsShuttingDown()
        {
            IsTormeraRunning = false;
        }

        private void AddExitedEventHandlerToTormeraProcess()
        {
            if (tormeraProcess != null)
                tormeraProcess.Dispose();
            tormeraProcess = ProcessUtils.getProcessWithSameMajorVersion("Tormera");
            if (tormeraProcess != null)
            {
                try
                {
                    tormeraProcess.EnableRaisingEvents = true;
                    // Exited is raised on a thread-pool thread, so the change event can fire off
                    // the UI thread; an exception while enabling it is swallowed, leaving the
                    // state running without an exit watch.
                    tormeraProcess.Exited += new EventHandler((s, e) => { IsTormeraRunning = false; } );
                }
                catch (System.Exception) { }
            }
        }

        private event EventHandler TormeraRunningStateChangedEvent;

        public event EventHandler TormeraRunningStateChanged
        {
            // The first subscriber creates the delegate; later ones are combined while the current
            // delegate instance is locked, and removal is skipped when there are no subscribers.
            add
            {
                if (TormeraRunningStateChangedEvent != null)
                {
                    lock (TormeraRunningStateChangedEvent)
                        TormeraRunningStateChangedEvent += value;
                }
                else
                    TormeraRunningStateChangedEvent = new EventHandler(value);
            }
            remove
            {
                if (TormeraRunningStateChangedEvent != null)
                {
                    lock (TormeraRunningStateChangedEvent)
                        TormeraRunningStateChangedEvent -= value;
                }
            }
        }

        void raiseAppStateChangedEvent()
        {
            if (TormeraRunningStateChangedEvent != null)
                TormeraRunningStateChangedEvent(this, new EventArgs());
        }
    }
}
