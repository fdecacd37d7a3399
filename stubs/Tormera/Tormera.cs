// Stand-in for Tormera, the main application, which can't be had: one window titled
// AppNameForGui that lists every message it gets and answers PrineVik as Tormera would.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

using BelsaTra.Utils;
using TormeraComponents;

namespace Tormera
{
    public class TormeraForm : Form
    {
        static string[] messageNames = { "WM_PRINEVIK_READY", "WM_SHOW_TORMERA", 
            "WM_SHOW_UPDATE_DIALOG", "WM_PLAYER_COMMAND", "WM_STOP_ALL", 
            "WM_CHANGE_MINIMIZE_BEHAVIOR", "WM_MINIMIZE_TORMERA", "WM_SHUTDOWN_TORMERA" };
        static string[] playerCommands = { "Play", "Stop", "Pause", "Next", "Previous" };

        private ListBox messageList = new ListBox { Dock = DockStyle.Fill };
        private IntPtr prineVikWindow = IntPtr.Zero;
        private bool playing = false;
        private bool paused = false;

        [STAThread]
        static void Main()
        {
            Application.Run(new TormeraForm());
        }

        public TormeraForm()
        {
            Text = MainWndStatus.Instance.AppNameForGui;
            Controls.Add(messageList);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            foreach (string name in new[] { "WM_CLOSE_TORMERA_TRAY", "WM_TORMERA_ACCOUNT_CHANGED", 
                "WM_TORMERA_LICENSE_CHANGED" })
            {
                Button button = new Button { Text = name, AutoSize = true };
                button.Click += (s, e) => SendToPrineVik(name, 0, null);
                buttons.Controls.Add(button);
            }
            Controls.Add(buttons);
            Shown += (s, e) => SendStartup();
        }

        private void List(string text)
        {
            messageList.Items.Add(text);
            Console.WriteLine(text);
        }

        private void SendStartup()
        {
            SendToPrineVik("WM_STARTUP_COMPLETE", 0, null);
            SendPlayerState();
        }

        private void SendPlayerState()
        {
            // Flags: play, stop, pause, next, previous, paused.
            bool active = playing || paused;
            SendToPrineVik("WM_PLAYER_FUNCTION_AVAILABLE", 6, new byte[] { (byte)(playing ? 0 : 1), 
                (byte)(active ? 1 : 0), (byte)(playing ? 1 : 0), 1, 1, (byte)(paused ? 1 : 0) });
            SendToPrineVik("WM_STOP_ALL_AVAILABLE", active ? 1 : 0, null);
        }

        private void SendToPrineVik(string name, int cbData, byte[] data)
        {
            if (prineVikWindow == IntPtr.Zero)
                User32.EnumWindows(FindPrineVik, ref prineVikWindow);

            Win32Structures.COPYDATASTRUCT copyData;
            copyData.dwData = (IntPtr)User32.RegisterWindowMessage(name);
            copyData.cbData = cbData;
            copyData.lpData = IntPtr.Zero;
            if (data != null)
            {
                copyData.lpData = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, copyData.lpData, data.Length);
            }
            IntPtr result = ProcessUtils.SendCopyDataMessage(prineVikWindow, Handle, copyData);
            Marshal.FreeHGlobal(copyData.lpData);
            List("sent " + name + " cbData=" + cbData + (data == null ? "" : 
                " data=" + string.Join(",", data)) + " to " + prineVikWindow + ": " + result);
        }

        private static bool FindPrineVik(IntPtr hWnd, ref IntPtr found)
        {
            StringBuilder title = new StringBuilder(User32.GetWindowTextLength(hWnd) + 1);
            User32.GetWindowText(hWnd, title, title.Capacity);
            if (title.ToString() != "PrineVik")
                return true;
            found = hWnd;
            return false;
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == User32.WM_POWERBROADCAST)
                List("WM_POWERBROADCAST wParam=" + m.WParam);
            if (m.Msg != User32.WM_COPYDATA)
            {
                base.WndProc(ref m);
                return;
            }

            Win32Structures.COPYDATASTRUCT copyData = (Win32Structures.COPYDATASTRUCT)
                Marshal.PtrToStructure(m.LParam, typeof(Win32Structures.COPYDATASTRUCT));
            string name = messageNames.FirstOrDefault(n => User32.RegisterWindowMessage(n) == 
                (uint)copyData.dwData) ?? copyData.dwData.ToString();
            int value = copyData.cbData;
            List("got " + name + " wParam=" + m.WParam + " cbData=" + value + 
                (name == "WM_PLAYER_COMMAND" ? " (" + playerCommands[value] + ")" : ""));
            prineVikWindow = m.WParam;
            m.Result = (IntPtr)1;
            // PrineVik waits for this message to return: the answers go afterwards.
            BeginInvoke(new Action(() => Answer(name, value)));
        }

        private void Answer(string name, int value)
        {
            switch (name)
            {
                case "WM_PRINEVIK_READY":
                    SendStartup();
                    break;
                case "WM_SHOW_TORMERA":
                    Show();
                    WindowState = FormWindowState.Normal;
                    Activate();
                    break;
                case "WM_MINIMIZE_TORMERA":
                    WindowState = FormWindowState.Minimized;
                    break;
                case "WM_PLAYER_COMMAND":
                    if (value == 0 || value == 2 && playing)
                    {
                        paused = (value == 2);
                        playing = !paused;
                    }
                    else if (value == 1)
                        playing = paused = false;
                    SendPlayerState();
                    break;
                case "WM_STOP_ALL":
                    playing = paused = false;
                    SendPlayerState();
                    break;
                case "WM_SHUTDOWN_TORMERA":
                    SendToPrineVik("WM_SHUTTING_DOWN", 0, null);
                    Close();
                    break;
            }
        }
    }
}
