/*
 * Maps registered window messages from Tormera to state changes in the tray application.
 * DispatchCommand compares the incoming command with each registered ID and logs the match. It
 * then updates the player state, the stop-all flag, Tormera's run state or the dialog API
 * initializer, or it exits the application. It returns false for any command it does not know.
 * Parameters arrive as a size and a pointer, and each handler reads them in its own way.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

using BelsaTra.Utils;

namespace PrineVik
{
    public class TormeraAppCommandDispatcher
    {

        /// <summary>
        /// RegisterWindowMessage returns the same ID for the same string in every process of the
        /// session, so these values match those registered by a sender using the same names.
        /// </summary>
        static uint WM_PLAYER_FUNCTION_AVAILABLE  = User32.RegisterWindowMessage("WM_PLAYER_FUNCTION_AVAILABLE");
        static uint WM_STOP_ALL_AVAILABLE         = User32.RegisterWindowMessage("WM_STOP_ALL_AVAILABLE");
        static uint WM_STARTUP_COMPLETE           = User32.RegisterWindowMessage("WM_STARTUP_COMPLETE");
        static uint WM_SHUTTING_DOWN              = User32.RegisterWindowMessage("WM_SHUTTING_DOWN");
        static uint WM_CLOSE_TORMERA_TRAY         = User32.RegisterWindowMessage("WM_CLOSE_TORMERA_TRAY");
        static uint WM_TORMERA_ACCOUNT_CHANGED = User32.RegisterWindowMessage("WM_TORMERA_ACCOUNT_CHANGED");
        static uint WM_TORMERA_LICENSE_CHANGED = User32.RegisterWindowMessage("WM_TORMERA_LICENSE_CHANGED");


        /// <summary>
        /// A true result means the command was recognized, not that its handler succeeded.
        /// </summary>
        public bool DispatchCommand(uint command, int commandParamSize, IntPtr commandParams)
        {
            bool valueToReturn = true;

            if (WM_PLAYER_FUNCTION_AVAILABLE == command)
            {
                Logger.Instance().PrineVikLog(LogLevels.TraceOnly,
                    "Received WM_PLAYER_FUNCTION_AVAILABLE message from Tormera");
                OnPlayerFunctionAvailable(commandParamSize, commandParams);
            }
            else if (WM_STOP_ALL_AVAILABLE == command)
            {
                Logger.Instance().PrineVikLog(LogLevels.TraceOnly,
                    "Received WM_STOP_ALL_AVAILABLE message from Tormera");
                OnStopAllAvailable(commandParamSize, commandParams);
            }
            else if (WM_STARTUP_COMPLETE == command)
            {
                Logger.Instance().PrineVikLog(LogLevels.TraceOnly,
                    "Received WM_STARTUP_COMPLETE message from Tormera");
                TormeraAppState.Instance.setTormeraIsReady();
            }
            else if (WM_SHUTTING_DOWN == command)
            {
                Logger.Instance().PrineVikLog(LogLevels.TraceOnly,
                    "Received WM_SHUTTING_DOWN message from Tormera");
                TormeraAppState.Instance.setTormeraIsShuttingDown();
            }
            else if (WM_CLOSE_TORMERA_TRAY == command)
            {
                Logger.Instance().PrineVikLog(LogLevels.TraceOnly,
                    "Received WM_CLOSE_TORMERA_TRAY message from Tormera");
                OnCloseTormeraTray();
            }
            else if (WM_TORMERA_ACCOUNT_CHANGED == command)
            {
                Logger.Instance().PrineVikLog(LogLevels.TraceOnly,
                    "Received WM_TORMERA_ACCOUNT_CHANGED message from Tormera");
                DialogAPIDelayedInitializer.Instance.OnTormeraAccountChanged();                
            }
            else if (WM_TORMERA_LICENSE_CHANGED == command)
            {
                Logger.Instance().PrineVikLog(LogLevels.TraceOnly,
                    "Received WM_TORMERA_LICENSE_CHANGED message from Tormera");
                DialogAPIDelayedInitializer.Instance.OnTormeraLicenseChanged();
            }
            else
            {
                // Unknown commands leave all state untouched and report false to the caller.
                valueToReturn = false;
            }

            return valueToReturn;
        }

        private void OnPlayerFunctionAvailable(int commandParamSize, IntPtr commandParams)
        {

            // Six flag bytes are expected; a null pointer or fewer bytes logs an error and leaves
            // the player state as it was, while extra bytes are ignored.
            const int playerStateSize = 6;
            if (commandParams == IntPtr.Zero || commandParamSize < playerStateSize)
            {
                Logger.Instance().PrineVikLog(LogLevels.Error,
                    "WM_PLAYER_FUNCTION_AVAILABLE message has unexpected size: " + commandParamSize);
                return;
            }

            byte[] playerState = new byte[playerStateSize];
            // Any nonzero byte means true; for example bytes 1,0,1,1,0,0 enable Play, Pause and
            // Next, disable Stop and Previous, and mark the player as not paused.
            Marshal.Copy(commandParams, playerState, 0, playerStateSize);

            PrineVikMenuDataModel.Instance.PlayerState.PlayEnabled = (playerState[0] != 0);
            PrineVikMenuDataModel.Instance.PlayerState.StopEnabled = (playerState[1] != 0);
            PrineVikMenuDataModel.Instance.PlayerState.PauseEnabled = (playerState[2] != 0);
            PrineVikMenuDataModel.Instance.PlayerState.NextEnabled = (playerState[3] != 0);
            PrineVikMenuDataModel.Instance.PlayerState.PreviousEnabled = (playerState[4] != 0);
            PrineVikMenuDataModel.Instance.PlayerState.IsPaused = (playerState[5] != 0);
        }

        private void OnStopAllAvailable(int commandParamSize, IntPtr commandParams)
        {
            // No data is read here: the parameter size itself is the flag, so any nonzero size
            // makes stop-all available and zero hides it.
            PrineVikMenuDataModel.Instance.StopAllAvailable = (commandParamSize != 0);
        }

        private void OnCloseTormeraTray()
        {
            // Ends the tray application's message loops; Tormera itself is not told anything here.
            System.Windows.Forms.Application.Exit();
        }
    }
}
