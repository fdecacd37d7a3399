// Stand-in for User32 of the maker's utility library BelsaTra.Utils, which calls user32.dll on
// Windows. Under Mono there is none, so this keeps a window station over loopback: each process
// that uses User32 serves its top-level windows, and takes messages for them, on 127.0.0.1 at a
// port of its own, announced in a file named by its process id in a folder under the temp folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BelsaTra.Utils
{
    public static class User32
    {
        public const uint WM_COPYDATA = 0x004A;
        public const uint WM_POWERBROADCAST = 0x0218;

        /// <summary>
        /// How long a sender waits for the answer, so that two windows sending to each other
        /// can't hold each other for ever.
        /// </summary>
        const int ANSWER_TIMEOUT = 5000;

        public delegate bool EnumWindowsProc(IntPtr hWnd, ref IntPtr lParam);

        static string stationDir = Path.Combine(Path.GetTempPath(), "BelsaTra.WindowStation");
        static TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        /// <summary>
        /// Process id and title of each window of the last enumeration, by handle.
        /// </summary>
        static Dictionary<IntPtr, KeyValuePair<int, string>> windows = 
            new Dictionary<IntPtr, KeyValuePair<int, string>>();

        static User32()
        {
            listener.Start();
            Directory.CreateDirectory(stationDir);
            File.WriteAllText(Path.Combine(stationDir, 
                System.Diagnostics.Process.GetCurrentProcess().Id.ToString()), 
                ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The same name gives the same id in every process: a hash of the name in the range
        /// that Windows keeps for registered messages.
        /// </summary>
        public static uint RegisterWindowMessage(string name)
        {
            uint hash = 0;
            foreach (char c in name)
                hash = hash * 31 + c;
            return 0xC000 + hash % 0x4000;
        }

        /// <summary>
        /// Answers SM_CXSMICON (49) and SM_CYSMICON (50), the only metrics that are asked.
        /// </summary>
        public static int GetSystemMetrics(int index)
        {
            return (index == 49) ? SystemInformation.SmallIconSize.Width : 
                SystemInformation.SmallIconSize.Height;
        }

        public static bool EnumWindows(EnumWindowsProc callback, ref IntPtr lParam)
        {
            foreach (IntPtr hWnd in ListWindows())
            {
                if (!callback(hWnd, ref lParam))
                    break;
            }
            return true;
        }

        public static int GetWindowTextLength(IntPtr hWnd)
        {
            return GetWindow(hWnd).Value.Length;
        }

        public static int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount)
        {
            string title = GetWindow(hWnd).Value;
            text.Append(title, 0, Math.Min(title.Length, maxCount - 1));
            return text.Length;
        }

        public static uint GetWindowThreadProcessId(IntPtr hWnd, ref uint processId)
        {
            processId = (uint)GetWindow(hWnd).Key;
            return 0;
        }

        public static IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            return Send(hWnd, msg, wParam, lParam, new Win32Structures.COPYDATASTRUCT());
        }

        /// <summary>
        /// Sends a message to a window of any process of the station and returns its result; a
        /// window that is gone gives zero. For WM_COPYDATA the receiver gets its own copy of the
        /// data.
        /// </summary>
        internal static IntPtr Send(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, 
            Win32Structures.COPYDATASTRUCT copyData)
        {
            string data = "-";
            if (msg == WM_COPYDATA && copyData.lpData != IntPtr.Zero)
            {
                byte[] bytes = new byte[copyData.cbData];
                Marshal.Copy(copyData.lpData, bytes, 0, bytes.Length);
                data = Convert.ToBase64String(bytes);
            }

            if (Control.FromHandle(hWnd) != null)
                return Deliver(hWnd, msg, wParam, lParam, copyData.dwData, copyData.cbData, data);

            string answer = Ask(GetWindow(hWnd).Key, string.Join(" ", "S", hWnd, msg, wParam, 
                lParam, copyData.dwData, copyData.cbData, data));
            return new IntPtr(string.IsNullOrEmpty(answer) ? 0 : long.Parse(answer));
        }

        static KeyValuePair<int, string> GetWindow(IntPtr hWnd)
        {
            KeyValuePair<int, string> window;
            lock (windows)
            {
                if (!windows.ContainsKey(hWnd))
                    ListWindows();
                windows.TryGetValue(hWnd, out window);
            }
            return new KeyValuePair<int, string>(window.Key, window.Value ?? "");
        }

        /// <summary>
        /// Asks every process of the station for its windows; dead entries are removed.
        /// </summary>
        static List<IntPtr> ListWindows()
        {
            List<IntPtr> handles = new List<IntPtr>();
            lock (windows)
            {
                windows.Clear();
                foreach (string entry in Directory.GetFiles(stationDir))
                {
                    int processId = int.Parse(Path.GetFileName(entry));
                    foreach (string line in (Ask(processId, "L") ?? "").Split(
                        new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] window = line.Split(new[] { '\t' }, 2);
                        IntPtr hWnd = new IntPtr(long.Parse(window[0]));
                        windows[hWnd] = new KeyValuePair<int, string>(processId, window[1]);
                        handles.Add(hWnd);
                    }
                }
            }
            return handles;
        }

        /// <summary>
        /// One request line to a process of the station; its answer, or null when it can't be had.
        /// </summary>
        static string Ask(int processId, string request)
        {
            string entry = Path.Combine(stationDir, processId.ToString());
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, int.Parse(File.ReadAllText(entry)));
                    client.ReceiveTimeout = ANSWER_TIMEOUT;
                    byte[] bytes = Encoding.UTF8.GetBytes(request + "\n");
                    client.GetStream().Write(bytes, 0, bytes.Length);
                    return new StreamReader(client.GetStream()).ReadToEnd();
                }
            }
            catch (SocketException)
            {
                // Nobody listens there any more: the process has gone.
                File.Delete(entry);
                return null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        static void Serve()
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                // Each request on its own thread: a message waits for its window's UI thread,
                // a listing must not wait behind it.
                ThreadPool.QueueUserWorkItem(state => Answer(client));
            }
        }

        static void Answer(TcpClient client)
        {
            using (client)
            {
                try
                {
                    string[] request = new StreamReader(client.GetStream()).ReadLine().Split(' ');
                    StringBuilder answer = new StringBuilder();
                    if (request[0] == "L")
                    {
                        foreach (Form form in Application.OpenForms)
                            answer.Append(form.Handle + "\t" + form.Text + "\n");
                    }
                    else
                    {
                        answer.Append(Deliver(new IntPtr(long.Parse(request[1])), 
                            uint.Parse(request[2]), new IntPtr(long.Parse(request[3])), 
                            new IntPtr(long.Parse(request[4])), new IntPtr(long.Parse(request[5])), 
                            int.Parse(request[6]), request[7]));
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString());
                    client.GetStream().Write(bytes, 0, bytes.Length);
                }
                catch (Exception)
                {
                    // A broken request or a window that went away meanwhile: the sender gets no
                    // answer, which is zero.
                }
            }
        }

        /// <summary>
        /// Runs the window's WndProc on its own UI thread and gives back m.Result.
        /// </summary>
        static IntPtr Deliver(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, 
            IntPtr dwData, int cbData, string data)
        {
            Control control = Control.FromHandle(hWnd);
            if (control == null)
                return IntPtr.Zero;

            Win32Structures.COPYDATASTRUCT copyData;
            copyData.dwData = dwData;
            copyData.cbData = cbData;
            copyData.lpData = IntPtr.Zero;
            if (msg == WM_COPYDATA)
            {
                if (data != "-")
                {
                    byte[] bytes = Convert.FromBase64String(data);
                    copyData.lpData = Marshal.AllocHGlobal(bytes.Length);
                    Marshal.Copy(bytes, 0, copyData.lpData, bytes.Length);
                }
                lParam = Marshal.AllocHGlobal(Marshal.SizeOf(copyData));
                Marshal.StructureToPtr(copyData, lParam, false);
            }

            Message m = Message.Create(hWnd, (int)msg, wParam, lParam);
            try
            {
                if (control.InvokeRequired)
                    control.Invoke(new Action(() => control.WindowTarget.OnMessage(ref m)));
                else
                    control.WindowTarget.OnMessage(ref m);
            }
            finally
            {
                if (msg == WM_COPYDATA)
                {
                    Marshal.FreeHGlobal(copyData.lpData);
                    Marshal.FreeHGlobal(lParam);
                }
            }
            return m.Result;
        }
    }
}
