/*
 * Finds and caches the handle of Tormera's main window for the notifier. GetHandle searches the
 * top-level windows only when no handle is cached and Tormera is marked running. When
 * TormeraAppState switches to not running, the cache is cleared so the next call searches again.
 * Access to the cached handle goes through one lock because the state change can arrive on another
 * thread.
 */
using System;
using System.Text;
using System.Diagnostics;

using BelsaTra.Utils;

namespace PrineVik
{
    public class TormeraMainWindow
    {
        static TormeraMainWindow()
        {
            Instance = new TormeraMainWindow();
        }
        
        private object syncObject = new object();
        public static TormeraMainWindow Instance { get; private set; }

        private IntPtr mainWndHandle = IntPtr.Zero;
        private IntPtr TormeraWndHandle 
        {
            get 
            {
                lock (syncObject)
                {
                    return mainWndHandle;
                }
            }
            set 
            {
                lock (syncObject)
                {
                    mainWndHandle = value;
                }
            }
        }      
        
        /// <summary>
        /// Subscribing here touches TormeraAppState.Instance, so that singleton and its initial
        /// process check exist before this one.
        /// </summary>
        private TormeraMainWindow()
        {
            TormeraAppState.Instance.TormeraRunningStateChanged += new EventHandler(
                TormeraRunningStateChanged);
        }

        public IntPtr GetHandle()
        {
            if (TormeraWndHandle == IntPtr.Zero && TormeraAppState.Instance.IsTormeraRunning)
            {
                IntPtr tormeraWindow = GetTormeraWindow();
                // Kept only if Tormera still runs: a stop during the search has cleared the handle.
                lock (syncObject)
                {
                    if (TormeraAppState.Instance.IsTormeraRunning)
                        mainWndHandle = tormeraWindow;
                }
            }

            return TormeraWndHandle;
        }    

        private void InvalidateHandle()
        {
            TormeraWndHandle = IntPtr.Zero;
        }

        void TormeraRunningStateChanged(object sender, EventArgs e)
        {            
            if (TormeraAppState.Instance.IsTormeraRunning == false)
                InvalidateHandle();
        }
        #region find window
        private static bool EnumWindowsProc(IntPtr hWnd, ref IntPtr lParam)
        {
            // Capacity is the title length plus one for the terminating null that GetWindowText
            // writes.
            StringBuilder windowTitle = new StringBuilder(User32.GetWindowTextLength(hWnd) + 1);
            User32.GetWindowText(hWnd, windowTitle, windowTitle.Capacity);                       
            
            // A match needs the exact GUI application name as the title and a process whose major
            // version equals this process's; returning false stops EnumWindows at the first match.
            if (windowTitle.ToString() == TormeraComponents.MainWndStatus.Instance.AppNameForGui) 
            {
                uint processId = 0;
                User32.GetWindowThreadProcessId(hWnd, ref processId);
                if (processId != 0) 
                {
                    if (ProcessUtils.GetProcessMajorVersion((int)processId) == 
                        ProcessUtils.GetProcessMajorVersion(Process.GetCurrentProcess().Id)) 
                    {
                        lParam = hWnd;
                        return false;
                    }
                }
            }
            
            return true;
        }

        /// <summary>
        /// Held in a field so the delegate passed to native code stays referenced while EnumWindows
        /// calls it.
        /// </summary>
        User32.EnumWindowsProc enumWindowsProc;

        private IntPtr GetTormeraWindow()
        {
            IntPtr tormeraWindow = IntPtr.Zero;
            enumWindowsProc = new User32.EnumWindowsProc(TormeraMainWindow.EnumWindowsProc);
            // Leaves IntPtr.Zero when no window matches.
            User32.EnumWindows(enumWindowsProc, ref tormeraWindow);
            return tormeraWindow;
        }

        #endregion
    }
}
