/*
 * Starts the tray program: logging, the hidden main window, the tray icon, a ready notice to
 * Tormera and the delayed Dialog API start, then the message loop. The hidden window takes every
 * WM_COPYDATA and unpacks it into id, value and data pointer for the command dispatcher. It
 * returns the dispatcher's answer to the sender as 1 or 0.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using BelsaTra.Utils;

namespace PrineVik
{
    public static class Program
    {
        public static Form mainForm = null;
        public static PrineVikIcon prineVikIcon = null;

        [STAThread]
        static void Main()
        {
            PrineVikLogger.InitLogger("PrineVikLog.config");
            Logger.Instance().PrineVikLog(LogLevels.Debug, "PrineVik starts");

            // Shown once and hidden, so that it is a listed top-level window that Tormera finds.
            mainForm = new PrineVikMainForm();
            mainForm.Show();
            mainForm.Hide();

            using (prineVikIcon = new PrineVikIcon())
            {
                prineVikIcon.Display();
                TormeraAppNotifier.NotifyPrineVikReady();
                DialogAPIDelayedInitializer.Instance.Start();
                // Run without a form keeps the loop going until Application.Exit is called; the
                // using block then disposes the tray icon.
                Application.Run();
            }
            Logger.Instance().PrineVikLog(LogLevels.Debug, "PrineVik exits");
        }
    }

    /// <summary>
    /// The hidden main window: Tormera sends its commands to it as WM_COPYDATA.
    /// </summary>
    public class PrineVikMainForm : Form
    {
        private TormeraAppCommandDispatcher dispatcher = new TormeraAppCommandDispatcher();

        public PrineVikMainForm()
        {
            Text = "PrineVik";
            ShowInTaskbar = false;
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == User32.WM_COPYDATA)
            {
                Win32Structures.COPYDATASTRUCT copyData = (Win32Structures.COPYDATASTRUCT)
                    Marshal.PtrToStructure(m.LParam, typeof(Win32Structures.COPYDATASTRUCT));
                // cbData may hold a plain value rather than a byte count, as for player commands,
                // so it is passed on unchanged beside the pointer.
                m.Result = (IntPtr)(dispatcher.DispatchCommand((uint)copyData.dwData, 
                    copyData.cbData, copyData.lpData) ? 1 : 0);
            }
            else
                base.WndProc(ref m);
        }
    }
}
