// Stand-in for ProcessUtils of the maker's utility library BelsaTra.Utils, which can't be had:
// messages go through User32's stand-in, processes are read from /proc.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace BelsaTra.Utils
{
    public static class ProcessUtils
    {
        public static IntPtr SendCopyDataMessage(IntPtr hWndTarget, IntPtr hWndSender, 
            Win32Structures.COPYDATASTRUCT copyData)
        {
            return User32.Send(hWndTarget, User32.WM_COPYDATA, hWndSender, IntPtr.Zero, copyData);
        }

        /// <summary>
        /// Under Mono every managed process is named mono-sgen: the program it runs is the .exe in
        /// its command line, else its main module; null when the process can't be read.
        /// </summary>
        private static string GetProgramPath(int processId)
        {
            try
            {
                string proc = "/proc/" + processId;
                string exe = File.ReadAllText(proc + "/cmdline").Split('\0').FirstOrDefault(
                    arg => arg.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
                return (exe != null) ? Path.Combine(proc + "/cwd", exe) : 
                    Process.GetProcessById(processId).MainModule.FileName;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static int GetProcessMajorVersion(int processId)
        {
            try
            {
                return FileVersionInfo.GetVersionInfo(GetProgramPath(processId)).FileMajorPart;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Another process that runs processName.exe of this program's major version, else null.
        /// </summary>
        public static Process getProcessWithSameMajorVersion(string processName)
        {
            int ownId = Process.GetCurrentProcess().Id;
            int ownVersion = GetProcessMajorVersion(ownId);

            return Process.GetProcesses().FirstOrDefault(process => process.Id != ownId &&
                string.Equals(Path.GetFileNameWithoutExtension(GetProgramPath(process.Id)),
                    processName, StringComparison.OrdinalIgnoreCase) &&
                GetProcessMajorVersion(process.Id) == ownVersion);
        }

        public static bool IsAnotherProcessOfSameVersionStillRunning(string processName)
        {
            return getProcessWithSameMajorVersion(processName) != null;
        }
    }
}
