// Stand-in for the maker's utility library BelsaTra.Utils, which can't be had: only the members
// that PrineVik calls. User32 and ProcessUtils stand in their own files.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using log4net;
using log4net.Core;

namespace BelsaTra.Utils
{
    public static class GenUtils
    {
        /// <summary>
        /// The running program's folder.
        /// </summary>
        public static string GetAppDir()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public static string GetSpecialFolder(Environment.SpecialFolder folder, bool create, 
            string subFolder)
        {
            string path = Path.Combine(Environment.GetFolderPath(folder), subFolder);
            if (create)
                Directory.CreateDirectory(path);
            return path;
        }
    }

    public enum LogLevels
    {
        TraceOnly,
        Debug,
        Error
    }

    public class Logger
    {
        private static Logger instance = new Logger();
        private ILog log = LogManager.GetLogger("PrineVik");

        public static Logger Instance()
        {
            return instance;
        }

        public void PrineVikLog(LogLevels level, string text)
        {
            if (level == LogLevels.Error)
                log.Error(text);
            else if (level == LogLevels.Debug)
                log.Debug(text);
            else
                log.Logger.Log(typeof(Logger), Level.Trace, text, null);
        }
    }

    public static class TabletUtils
    {
        /// <summary>
        /// False: the X display this runs on has no touch digitizer.
        /// </summary>
        public static bool IsTouchDevice
        {
            get { return false; }
        }
    }

    public class UIDispatcher
    {
        public static UIDispatcher Dispatcher { get; } = new UIDispatcher();

        /// <summary>
        /// Runs the action on the WinForms UI thread, the thread of the program's first form.
        /// </summary>
        public void BeginInvoke(Delegate method)
        {
            Application.OpenForms[0].BeginInvoke(method);
        }
    }

    public static class Win32Structures
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }
    }
}
