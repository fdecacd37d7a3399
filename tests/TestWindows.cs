/*
 * Helpers shared by the tests. TormeraWindow is a shown form with Tormera's GUI title that records
 * the WM_COPYDATA and WM_POWERBROADCAST messages it receives. TestStart creates the main window
 * and sends it commands as WM_COPYDATA, where dwData is the id registered for the command name.
 * Parallel test runs are turned off because the tests share Program statics and singletons.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using BelsaTra.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrineVik.Tests
{
    /// <summary>
    /// A shown window titled AppNameForGui that stands for Tormera's main window and keeps the
    /// messages it gets: message, wParam or dwData, cbData.
    /// </summary>
    public class TormeraWindow : Form
    {
        public List<Tuple<int, long, int>> Received = new List<Tuple<int, long, int>>();

        public TormeraWindow()
        {
            Text = TormeraComponents.MainWndStatus.Instance.AppNameForGui;
            Show();
        }

        protected override void WndProc(ref Message m)
        {
            // LParam points to a COPYDATASTRUCT that is valid only during this call, so its fields
            // are copied out at once.
            if (m.Msg == User32.WM_COPYDATA)
            {
                Win32Structures.COPYDATASTRUCT copyData = 
                    Marshal.PtrToStructure<Win32Structures.COPYDATASTRUCT>(m.LParam);
                Received.Add(Tuple.Create(m.Msg, (long)copyData.dwData, copyData.cbData));
            }
            else if (m.Msg == User32.WM_POWERBROADCAST)
                Received.Add(Tuple.Create(m.Msg, (long)m.WParam, 0));
            // Every message, recorded or not, still gets the default form handling.
            base.WndProc(ref m);
        }
    }

    public static class TestStart
    {
        /// <summary>
        /// A fresh, shown main window on this test's thread, and Tormera not running.
        /// </summary>
        public static void StartPrineVik()
        {
            // Replacing Program.mainForm makes SendToMainWindow target this test's window, and the
            // shutting-down call clears any running state left by an earlier test.
            Program.mainForm = new PrineVikMainForm();
            Program.mainForm.Show();
            TormeraAppState.Instance.setTormeraIsShuttingDown();
        }

        public static bool SendToMainWindow(string message, byte[] data, int size)
        {
            Win32Structures.COPYDATASTRUCT copyData;
            copyData.dwData = (IntPtr)User32.RegisterWindowMessage(message);
            copyData.cbData = size;
            // The payload stays pinned while SendMessage runs synchronously; when data is null,
            // lpData is set to zero instead.
            GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
            copyData.lpData = (data == null) ? IntPtr.Zero : pinned.AddrOfPinnedObject();
            IntPtr result = ProcessUtils.SendCopyDataMessage(Program.mainForm.Handle, IntPtr.Zero, copyData);
            pinned.Free();
            return result != IntPtr.Zero;
        }
    }
}
