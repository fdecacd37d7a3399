/*
 * Drives the program through its main window and checks what each command changes. Each test first
 * calls StartPrineVik for a fresh shown main window with Tormera marked as not running. It then
 * sends registered commands with SendToMainWindow, or calls the notifier directly. Results are
 * read from the shared TormeraAppState and PrineVikMenuDataModel singletons, from the context menu
 * items, from the messages a TormeraWindow recorded, or from the tray icon. Because these
 * singletons outlive a test, each test resets them at its start, and the order of sends inside a
 * test matters.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using BelsaTra.Utils;
using Xunit;

using static PrineVik.Tests.TestStart;

namespace PrineVik.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindowHandsCommandsToTheDispatcher()
        {
            StartPrineVik();

            // The startup-complete command is handled, so the send returns nonzero, and it marks
            // Tormera as running; a name the window does not handle gives a zero result, which
            // SendToMainWindow reports as false.
            Assert.True(SendToMainWindow("WM_STARTUP_COMPLETE", null, 0));
            Assert.True(TormeraAppState.Instance.IsTormeraRunning);
            Assert.False(SendToMainWindow("WM_NOT_A_COMMAND", null, 0));
        }

        [Fact]
        public void LoggerTakesTheFirstUsableConfigFile()
        {
            // The config is written to the LogConfig folder under common application data, which
            // the test treats as the first folder InitLogger searches.
            string folder = GenUtils.GetSpecialFolder(
                Environment.SpecialFolder.CommonApplicationData, true, "LogConfig");
            string name = "test-" + Guid.NewGuid() + ".config";
            string file = Path.Combine(folder, name);
            File.WriteAllText(file, "<log4net />");
            try
            {
                Assert.True(PrineVikLogger.InitLogger(name));
                // Once the file is read-only, InitLogger returns false for that name, so a found
                // but read-only file does not count as usable.
                File.SetAttributes(file, FileAttributes.ReadOnly);
                Assert.False(PrineVikLogger.InitLogger(name));
                Assert.False(PrineVikLogger.InitLogger("missing-" + name));
                // Not in the first folder: the program's own LogConfig beside bin/.
                Assert.True(PrineVikLogger.InitLogger("PrineVikLog.config"));
            }
            finally
            {
                // The read-only flag is cleared first because File.Delete throws
                // UnauthorizedAccessException on a read-only file.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }
        }
    }

    public class TormeraWindowTests
    {
        [Fact]
        public void HandleIsFoundWhileTormeraRunsAndDroppedWhenItStops()
        {
            StartPrineVik();
            using (TormeraWindow tormera = new TormeraWindow())
            {
                // The window already exists here, yet GetHandle returns zero, so the lookup
                // depends on the app state and not only on finding the window.
                Assert.Equal(IntPtr.Zero, TormeraMainWindow.Instance.GetHandle());
                TormeraAppState.Instance.setTormeraIsReady();
                Assert.Equal(tormera.Handle, TormeraMainWindow.Instance.GetHandle());
                TormeraAppState.Instance.setTormeraIsShuttingDown();
                Assert.Equal(IntPtr.Zero, TormeraMainWindow.Instance.GetHandle());
            }
        }

        [Fact]
        public void CommandsReachTormeraOnlyWhileItRuns()
        {
            StartPrineVik();
            using (TormeraWindow tormera = new TormeraWindow())
            {
                // While Tormera is not running, NotifyPlayerCommand returns IntPtr.Zero, and
                // neither it nor the suspend notification reaches the window.
                Assert.Equal(IntPtr.Zero, TormeraAppNotifier.NotifyPlayerCommand(PlayerCommand.Next));
                TormeraAppNotifier.SimulateSystemIsSuspending();
                Assert.Empty(tormera.Received);

                TormeraAppState.Instance.setTormeraIsReady();
                TormeraAppNotifier.NotifyPlayerCommand(PlayerCommand.Next);
                TormeraAppNotifier.SimulateSystemIsSuspending();
                // The player command arrives as WM_COPYDATA, with dwData holding the registered
                // message id and cbData holding the command value rather than a size; the suspend
                // follows as WM_POWERBROADCAST with wParam 4.
                Assert.Equal(new[] { 
                    Tuple.Create((int)User32.WM_COPYDATA, 
                        (long)User32.RegisterWindowMessage("WM_PLAYER_COMMAND"), (int)PlayerCommand.Next),
                    Tuple.Create((int)User32.WM_POWERBROADCAST, 4L, 0) }, tormera.Received);
            }
        }
    }

    public class MenuTests
    {
        /// <summary>
        /// Matches the exact item text; First throws InvalidOperationException when no item
        /// matches, which fails the test.
        /// </summary>
        static ToolStripItem Item(ContextMenuStrip menu, string text)
        {
            return menu.Items.Cast<ToolStripItem>().First(item => item.Text == text);
        }

        [Fact]
        public void PlayerFunctionsEnableTheMatchingItems()
        {
            StartPrineVik();
            ContextMenuStrip menu = new PrineVikMenu().Create();
            SendToMainWindow("WM_STARTUP_COMPLETE", null, 0);

            // Bytes 0 to 4 map in order to the Enabled state of Play, Stop, Pause, Next and
            // Previous, so {0,1,1,0,1} gives {false,true,true,false,true}; the sixth byte, 1,
            // leaves Pause checked.
            SendToMainWindow("WM_PLAYER_FUNCTION_AVAILABLE", new byte[] { 0, 1, 1, 0, 1, 1 }, 6);
            string[] names = { "Play", "Stop", "Pause", "Next", "Previous" };
            bool[] expected = { false, true, true, false, true };
            Assert.Equal(expected, names.Select(name => Item(menu, name).Enabled));
            Assert.True(((ToolStripMenuItem)Item(menu, "Pause")).Checked);

            // A five-byte payload is not applied, so the items keep the states set by the six-byte
            // message.
            SendToMainWindow("WM_PLAYER_FUNCTION_AVAILABLE", new byte[] { 1, 1, 1, 1, 1 }, 5);
            Assert.Equal(expected, names.Select(name => Item(menu, name).Enabled));

            SendToMainWindow("WM_SHUTTING_DOWN", null, 0);
            Assert.False(Item(menu, "Stop").Enabled);
        }

        /// <summary>
        /// Reads the process command line from Linux procfs; when that read throws an IOException,
        /// the process counts as having an empty command line and is never matched.
        /// </summary>
        static string CommandLine(Process process)
        {
            try
            {
                return File.ReadAllText("/proc/" + process.Id + "/cmdline");
            }
            catch (IOException)
            {
                return "";
            }
        }

        [Fact]
        public void StartOrShowWaitsForTormeraToReportBack()
        {
            StartPrineVik();
            PrineVikMenuDataModel model = PrineVikMenuDataModel.Instance;

            // Not running: Tormera.exe is started from the program's folder.
            TormeraAppNotifier.startOrShowTormera();
            // Starting Tormera turns StartOrShowAvailable off until Tormera reports back.
            Assert.False(model.StartOrShowAvailable);
            Process tormera = null;
            // Polls for up to 5000 ms for a process whose command line contains the full
            // Tormera.exe path; if none appears, tormera stays null and the Kill call throws,
            // failing the test.
            SpinWait.SpinUntil(() => (tormera = Process.GetProcesses().FirstOrDefault(process =>
                CommandLine(process).Contains(Path.Combine(GenUtils.GetAppDir(), "Tormera.exe"))))
                != null, 5000);
            tormera.Kill();

            // Startup-complete re-enables the item, closeTormera disables it again, and
            // shutting-down enables it once more.
            SendToMainWindow("WM_STARTUP_COMPLETE", null, 0);
            Assert.True(model.StartOrShowAvailable);
            TormeraAppNotifier.closeTormera();
            Assert.False(model.StartOrShowAvailable);
            SendToMainWindow("WM_SHUTTING_DOWN", null, 0);
            Assert.True(model.StartOrShowAvailable);
        }

        [Fact]
        public void StopAllReachesTormeraWhenAvailable()
        {
            StartPrineVik();
            ContextMenuStrip menu = new PrineVikMenu().Create();
            using (TormeraWindow tormera = new TormeraWindow())
            {
                SendToMainWindow("WM_STARTUP_COMPLETE", null, 0);
                // The flag travels in cbData with no data, so size 0 disables Stop all and size 1
                // enables it.
                SendToMainWindow("WM_STOP_ALL_AVAILABLE", null, 0);
                Assert.False(Item(menu, "Stop all").Enabled);
                SendToMainWindow("WM_STOP_ALL_AVAILABLE", null, 1);

                // Single requires that the click sent exactly one message, and its dwData must be
                // the registered WM_STOP_ALL id.
                Item(menu, "Stop all").PerformClick();
                Assert.Equal((long)User32.RegisterWindowMessage("WM_STOP_ALL"), 
                    tormera.Received.Single().Item2);
            }
        }
    }

    public class DialogApiTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder, and
        /// DIALOG_API_CONTENT points at a content.txt inside it.
        /// </summary>
        string folder = Path.Combine(Path.GetTempPath(), "dialog-" + Guid.NewGuid());

        public DialogApiTests()
        {
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("DIALOG_API_CONTENT", Path.Combine(folder, "content.txt"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DIALOG_API_CONTENT", null);
            // Assumes that StartWithIcon ran; in the first test the icon has already been disposed
            // once before this call.
            Program.prineVikIcon.Dispose();
            Directory.Delete(folder, true);
        }

        void WriteContent(params string[] lines)
        {
            File.WriteAllLines(Path.Combine(folder, "content.txt"), lines);
        }

        void StartWithIcon()
        {
            StartPrineVik();
            Program.prineVikIcon = new PrineVikIcon();
            Program.prineVikIcon.Display();
        }

        Icon TrayIcon()
        {
            // Reads the private notifyIcon field by reflection; if that field is renamed, GetField
            // returns null and the call throws.
            return ((NotifyIcon)typeof(PrineVikIcon).GetField("notifyIcon", 
                BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Program.prineVikIcon)).Icon;
        }

        Color TrayIconColor()
        {
            // Compares only the pixel at (8,8), which is enough to tell the bundled icons apart.
            return TrayIcon().ToBitmap().GetPixel(8, 8);
        }

        [Fact]
        public void ServerItemsFillTheMenuAndPickTheTrayIcon()
        {
            // Each line is tab-separated: the kind, a uid, then its fields; these three lines give
            // three menu entries.
            WriteContent("menu\ta\tA\ttrue", "menu\tb\tB\tfalse", "menu\tc\tC\ttrue");
            StartWithIcon();
            // Start loads the items asynchronously, so the loop pumps messages every 50 ms until
            // items arrive or 10 seconds pass.
            DialogAPIDelayedInitializer.Instance.Start();
            Stopwatch waited = Stopwatch.StartNew();
            while (PrineVikMenuDataModel.Instance.MenuItemsFromServer.Count == 0 && 
                waited.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }

            Assert.Equal(3, PrineVikMenuDataModel.Instance.MenuItemsFromServer.Count);
            // With three server items the tray shows Icon2; after the reload below, a single item
            // gives Icon1.
            Assert.Equal(Properties.Resources.Icon2.ToBitmap().GetPixel(8, 8), TrayIconColor());

            WriteContent("menu\td\tD\ttrue");
            // The account-change command reloads content.txt during the send, so the new item is
            // present as soon as the call returns.
            SendToMainWindow("WM_TORMERA_ACCOUNT_CHANGED", null, 0);
            Assert.Equal("d", PrineVikMenuDataModel.Instance.MenuItemsFromServer.Single().Uid);
            Assert.Equal(Properties.Resources.Icon1.ToBitmap().GetPixel(8, 8), TrayIconColor());

            // The same count keeps the tray icon; a disposed tray icon follows the model no more.
            Icon trayIcon = TrayIcon();
            PrineVikMenuDataModel.Instance.StopAllAvailable = true;
            Assert.Same(trayIcon, TrayIcon());
            Program.prineVikIcon.Dispose();
            WriteContent();
            SendToMainWindow("WM_TORMERA_ACCOUNT_CHANGED", null, 0);
            Assert.Null(TrayIcon());
        }

        [Fact]
        public void BalloonClickRunsItsActionOnce()
        {
            // A popup line holds the kind, uid, caption, text and a trailing 0.
            WriteContent("popup\tp1\tCaption\tText\t0");
            StartWithIcon();
            // The license-change command loads the popup from content.txt.
            SendToMainWindow("WM_TORMERA_LICENSE_CHANGED", null, 0);

            MethodInfo click = typeof(PrineVikIcon).GetMethod("notifyIcon_BalloonTipClicked", 
                BindingFlags.NonPublic | BindingFlags.Instance);
            // The handler is called twice with a null sender, yet only one line is expected, so a
            // second click records nothing.
            click.Invoke(Program.prineVikIcon, new object[] { null, EventArgs.Empty });
            click.Invoke(Program.prineVikIcon, new object[] { null, EventArgs.Empty });
            // Each recorded action is a tab-separated action name and popup uid, written to
            // DialogActions.txt beside content.txt.
            Assert.Equal(new[] { "toaster_notification\tp1" }, 
                File.ReadAllLines(Path.Combine(folder, "DialogActions.txt")));
        }
    }
}
