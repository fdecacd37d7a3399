/*
 * Sends commands from the tray application to Tormera's main window, and starts Tormera when it is
 * not running. Each Notify method fills a COPYDATASTRUCT and passes it to SendMessage. Its dwData
 * is a registered message ID, its cbData carries a small integer value or zero, and it has no data
 * buffer. SendMessage finds Tormera's window through TormeraMainWindow and uses the main form as
 * the sender. It sends nothing when either handle is missing. The start and close paths also mark
 * start-or-show as unavailable in the menu model.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

using BelsaTra.Utils;
using TormeraComponents;

namespace PrineVik
{
    public static class TormeraAppNotifier
    {
        /// <summary>
        /// Registered by name, so any process that registers the same strings gets the same IDs.
        /// </summary>
        static uint WM_PRINEVIK_READY   = User32.RegisterWindowMessage("WM_PRINEVIK_READY");
        static uint WM_SHOW_TORMERA             = User32.RegisterWindowMessage("WM_SHOW_TORMERA");
        static uint WM_SHOW_UPDATE_DIALOG       = User32.RegisterWindowMessage("WM_SHOW_UPDATE_DIALOG");
        static uint WM_PLAYER_COMMAND           = User32.RegisterWindowMessage("WM_PLAYER_COMMAND");
        static uint WM_STOP_ALL                 = User32.RegisterWindowMessage("WM_STOP_ALL");
        static uint WM_CHANGE_MINIMIZE_BEHAVIOR = User32.RegisterWindowMessage("WM_CHANGE_MINIMIZE_BEHAVIOR");
        static uint WM_MINIMIZE_TORMERA         = User32.RegisterWindowMessage("WM_MINIMIZE_TORMERA");
        static uint WM_SHUTDOWN_TORMERA         = User32.RegisterWindowMessage("WM_SHUTDOWN_TORMERA");

        /// <summary>
        /// Chooses by the cached run state in TormeraAppState: running means a show request,
        /// otherwise a new Tormera process is launched.
        /// </summary>
        public static void startOrShowTormera()
        {
            if (TormeraAppState.Instance.IsTormeraRunning)
                NotifyShowTormera();
            else
                StartTormera();
        }

        /// <summary>
        /// Returns Tormera's reply, or IntPtr.Zero when nothing was sent because a handle was
        /// missing.
        /// </summary>
        public static IntPtr NotifyPrineVikReady()
        {
            Win32Structures.COPYDATASTRUCT copyDataStruct;
            copyDataStruct.dwData = (IntPtr)WM_PRINEVIK_READY;
            copyDataStruct.cbData = 0;
            copyDataStruct.lpData = IntPtr.Zero;

            Logger.Instance().PrineVikLog(LogLevels.TraceOnly,
                "Sending WM_PRINEVIK_READY message to Tormera");

            return SendMessage(copyDataStruct);
        }

        public static IntPtr NotifyShowTormera()
        {
            Win32Structures.COPYDATASTRUCT copyDataStruct;
            copyDataStruct.dwData = (IntPtr)WM_SHOW_TORMERA;
            copyDataStruct.cbData = 0;
            copyDataStruct.lpData = IntPtr.Zero;

            Logger.Instance().PrineVikLog(LogLevels.TraceOnly,
                "Sending WM_SHOW_TORMERA message to Tormera");

            return SendMessage(copyDataStruct);
        }

        public static IntPtr NotifyShowUpdateDialog()
        {
            Win32Structures.COPYDATASTRUCT copyDataStruct;
            copyDataStruct.dwData = (IntPtr)WM_SHOW_UPDATE_DIALOG;
            copyDataStruct.cbData = 0;
            copyDataStruct.lpData = IntPtr.Zero;

            Logger.Instance().PrineVikLog(LogLevels.TraceOnly,
                "Sending WM_SHOW_UPDATE_DIALOG message to Tormera");

            return SendMessage(copyDataStruct);
        }

        public static IntPtr NotifyPlayerCommand(PlayerCommand playerCommand)
        {
            Win32Structures.COPYDATASTRUCT copyDataStruct;
            copyDataStruct.dwData = (IntPtr)WM_PLAYER_COMMAND;
            // cbData holds the command value itself rather than a byte count, since lpData is
            // empty; the minimize behavior below travels the same way.
            copyDataStruct.cbData = (int)playerCommand;
            copyDataStruct.lpData = IntPtr.Zero;

            Logger.Instance().PrineVikLog(LogLevels.TraceOnly,
                "Sending WM_PLAYER_COMMAND message to Tormera: " + 
                playerCommand.ToString());

            return SendMessage(copyDataStruct);
        }

        public static IntPtr NotifyStopAll()
        {
            Win32Structures.COPYDATASTRUCT copyDataStruct;
            copyDataStruct.dwData = (IntPtr)WM_STOP_ALL;
            copyDataStruct.cbData = 0;
            copyDataStruct.lpData = IntPtr.Zero;

            Logger.Instance().PrineVikLog(LogLevels.TraceOnly,
                "Sending WM_STOP_ALL message to Tormera");

            return SendMessage(copyDataStruct);
        }

        public static IntPtr NotifyChangeMinimizeBehavior(MinimizeBehavior minimizeBehavior)
        {
            Win32Structures.COPYDATASTRUCT copyDataStruct;
            copyDataStruct.dwData = (IntPtr)WM_CHANGE_MINIMIZE_BEHAVIOR;
            copyDataStruct.cbData = (int)minimizeBehavior;
            copyDataStruct.lpData = IntPtr.Zero;

            Logger.Instance().PrineVikLog(LogLevels.TraceOnly,
                "Sending WM_CHANGE_MINIMIZE_BEHAVIOR message to Tormera");

            return SendMessage(copyDataStruct);
        }

        public static IntPtr NotifyMinimizeTormera()
        {
            Win32Structures.COPYDATASTRUCT copyDataStruct;
            copyDataStruct.dwData = (IntPtr)WM_MINIMIZE_TORMERA;
            copyDataStruct.cbData = 0;
            copyDataStruct.lpData = IntPtr.Zero;

            Logger.Instance().PrineVikLog(LogLevels.TraceOnly,
                "Sending WM_MINIMIZE_TORMERA message to Tormera");

            return SendMessage(copyDataStruct);
        }

        /// <summary>
        /// Private: only closeTormera sends the shutdown request, after updating the menu model.
        /// </summary>
        private static IntPtr NotifyShutdownTormera()
        {
            Win32Structures.COPYDATASTRUCT copyDataStruct;
            copyDataStruct.dwData = (IntPtr)WM_SHUTDOWN_TORMERA;
            copyDataStruct.cbData = 0;
            copyDataStruct.lpData = IntPtr.Zero;

            Logger.Instance().PrineVikLog(LogLevels.TraceOnly,
                "Sending WM_SHUTDOWN_TORMERA message to Tormera");

            return SendMessage(copyDataStruct);
        }

        public static void SimulateSystemIsSuspending()
        {
            IntPtr hWndTormera = TormeraMainWindow.Instance.GetHandle();
            // Sends a power broadcast straight to Tormera's window, bypassing the copy-data path
            // and the notifier-handle check that SendMessage performs.
            User32.SendMessage(hWndTormera, User32.WM_POWERBROADCAST, new IntPtr(4), IntPtr.Zero); //Windows standard for this message
        }

        private static IntPtr SendMessage(Win32Structures.COPYDATASTRUCT copyDataStruct)
        {
            IntPtr resultMessage = IntPtr.Zero;

            IntPtr hWndTormera = TormeraMainWindow.Instance.GetHandle();
            // The main form is the sender; while it does not exist the handle is zero and nothing
            // is sent.
            IntPtr hWndNotifier = (Program.mainForm != null) ? Program.mainForm.Handle : IntPtr.Zero;

            // A zero result looks the same whether sending was skipped or Tormera replied with
            // zero, so callers cannot tell the two apart from the return value.
            if (hWndTormera == IntPtr.Zero)
            {
                Logger.Instance().PrineVikLog(LogLevels.Error, 
                    "SendMessage: Tormera main window handle is NULL");
            }
            else if (hWndNotifier == IntPtr.Zero)
            {
                Logger.Instance().PrineVikLog(LogLevels.Error, 
                    "SendMessage: Notifier window handle is NULL");
            }
            else 
            {
                resultMessage = ProcessUtils.SendCopyDataMessage(
                    hWndTormera, hWndNotifier, copyDataStruct);
            }

            return resultMessage;
        }

        public static bool IsTormeraAlreadyRunning()
        {
            return ProcessUtils.IsAnotherProcessOfSameVersionStillRunning("Tormera");
        }

        private static void StartTormera()
        {
            // Start-or-show is marked unavailable before the launch; nothing in this method makes
            // it available again.
            PrineVikMenuDataModel.Instance.StartOrShowAvailable = false;

            // Tormera.exe is looked for in this application's own directory; Process.Start throws
            // if the file cannot be started, and that exception is not caught here.
            string tormeraExePath = System.IO.Path.Combine(GenUtils.GetAppDir(), "Tormera.exe");

            Logger.Instance().PrineVikLog(LogLevels.Debug, "Starting Tormera..." + tormeraExePath);
            Process.Start(tormeraExePath);
        }

        public static void closeTormera()
        {
            PrineVikMenuDataModel.Instance.StartOrShowAvailable = false;
            // The shutdown request goes through SendMessage, so when no Tormera window is known
            // only the model flag changes.
            NotifyShutdownTormera();
        }
    }
}
