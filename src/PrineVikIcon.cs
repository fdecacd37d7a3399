/*
 * Shows the application's tray icon and connects it to the menu data model, the Tormera notifier
 * and balloon actions. Display wires the mouse, balloon and model events. From then on the icon
 * image follows the count of bold server menu items each time the model changes. A balloon from
 * ShowSystemBubble remembers an action, and a click on the balloon sends it to the dialog API
 * once. On touch devices a left tap opens the context menu after a short delay, unless a double
 * tap first cancels it and starts or shows Tormera instead.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;

using BelsaTra.Utils;

namespace PrineVik
{
    public class PrineVikIcon : IDisposable
    {
        /// <summary>
        /// Indexes passed to GetSystemMetrics for the width and height of a small icon, so the tray
        /// image is built at the system's small icon size.
        /// </summary>
        const int SM_CXSMICON = 49;
        const int SM_CYSMICON = 50;
        /// <summary>
        /// 30000 ms; not used.
        /// </summary>
        const int POPUP_HINT_REPEAT_INTERVAL = 30000;

        /// <summary>
        /// Milliseconds a single tap waits before the menu opens; a double click inside this window
        /// stops the timer first.
        /// </summary>
        const int MOUSE_CLICK_INTERVAL = 300;

        private NotifyIcon notifyIcon = null;
        System.Timers.Timer mouseClickTimer = null;
        // The timer is started and stopped on the UI thread and stopped on its own thread too.
        private object mouseClickTimerLock = new object();

        /// <summary>
        /// Resource icon last chosen by SetApplicationIconByBoldMenuItems, compared by reference so
        /// the tray image is only rebuilt when the choice differs.
        /// </summary>
        private Icon lastUsedAppIcon = null;

        /// <summary>
        /// Action data from the latest ShowSystemBubble; a later bubble overwrites it, and a
        /// balloon click consumes it by clearing actionUid.
        /// </summary>
        private string actionSource = null;
        private string actionUid = null;

        public PrineVikIcon()
        {
            notifyIcon = new NotifyIcon();
        }

        public void Display()
        {
            notifyIcon.MouseClick += new MouseEventHandler(notifyIcon_MouseClick);
            notifyIcon.MouseDoubleClick += new MouseEventHandler(notifyIcon_MouseDoubleClick);

            notifyIcon.BalloonTipClicked += new EventHandler(notifyIcon_BalloonTipClicked);

            // The tooltip is a resource format string filled in with the GUI application name.
            notifyIcon.Text = string.Format(PrineVikResourceManager.Instance.GetString(
                "IDS_PRINEVIK"), TormeraComponents.MainWndStatus.Instance.AppNameForGui);

            // The icon is set before Visible becomes true, so the tray entry first appears with
            // the image that matches the current bold count.
            SetApplicationIconByBoldMenuItems();

            notifyIcon.Visible = true;

            notifyIcon.ContextMenuStrip = new PrineVikMenu().Create();

            // Dispose removes this handler with a new delegate, which works because delegates to
            // the same instance method compare equal.
            PrineVikMenuDataModel.Instance.DataModelChanged += 
                new EventHandler(Instance_DataModelChanged);
        }
        
        private void SetApplicationIconByBoldMenuItems()
        {
            // The count picks the image: for example 0 bold items give the Tormera icon, 2 give
            // Icon2, and 4 or more fall to IconMore.
            int iBoldItems = 0;

            foreach (Dialog_API.UpdateBlockContextMenu menuItem in 
                PrineVikMenuDataModel.Instance.MenuItemsFromServer)
            {
                if (menuItem.IsBold)
                    iBoldItems++;
            }

            Icon appIcon = null;
            switch (iBoldItems)
            {
                case 0:
                    appIcon = PrineVik.Properties.Resources.Tormera;
                    break;
                case 1:
                    appIcon = PrineVik.Properties.Resources.Icon1;
                    break;
                case 2:
                    appIcon = PrineVik.Properties.Resources.Icon2;
                    break;
                case 3:
                    appIcon = PrineVik.Properties.Resources.Icon3;
                    break;
                default:
                    appIcon = PrineVik.Properties.Resources.IconMore;
                    break;
            }

            if (appIcon != lastUsedAppIcon)
            {
                lastUsedAppIcon = appIcon;
                Icon previousIcon = notifyIcon.Icon;
                // The copy is made at the small icon metrics; the old displayed icon is disposed
                // only after the new one is assigned, so the tray never holds a disposed icon.
                notifyIcon.Icon = new Icon(lastUsedAppIcon, 
                    User32.GetSystemMetrics(SM_CXSMICON), 
                    User32.GetSystemMetrics(SM_CYSMICON));
                if (previousIcon != null)
                    previousIcon.Dispose();
            }
        }

        private void Instance_DataModelChanged(object sender, EventArgs e)
        {
            SetApplicationIconByBoldMenuItems();
        }

        public void Dispose()
        {
            // Unsubscribing first keeps later model changes from touching the tray icon that is
            // disposed below.
            PrineVikMenuDataModel.Instance.DataModelChanged -= 
                new EventHandler(Instance_DataModelChanged);
            // Stopping here nulls the timer field, so an elapsed callback already in flight finds
            // no matching timer and returns.
            StopMouseClickTimer();
            notifyIcon.Dispose();
        }

        public void ShowSystemBubble(string caption, string text, int timeout, 
            string actionUid, string actionSource)
        {
            if (notifyIcon != null)
            {
                notifyIcon.BalloonTipTitle = caption;
                notifyIcon.BalloonTipText = text;
                // A timeout of zero or less becomes 25000 ms; for example a timeout of 0 asks for
                // a 25 second balloon.
                notifyIcon.ShowBalloonTip((timeout > 0) ? timeout : 25000);

                // The action is stored after the balloon is requested; the click handler reads it
                // back from these fields.
                this.actionUid = actionUid;
                this.actionSource = actionSource;
            }
        }

        void notifyIcon_MouseClick(object sender, MouseEventArgs e)
        {
            // Single clicks do nothing on non-touch devices; only the double-click handler acts
            // for them.
            if (!TabletUtils.IsTouchDevice)
                return;

            if (e.Button == MouseButtons.Left)
            {
                StartMouseClickTimer();
            }
        }

        void notifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            StopMouseClickTimer(); //prevent execution of action on left mouse click of double click
            TormeraAppNotifier.startOrShowTormera();
        }

        void notifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            // Only a stored, non-empty uid triggers an action; clearing it afterwards makes a
            // second click on the same balloon do nothing.
            if (!string.IsNullOrEmpty(actionUid))
            {
                Dialog_API.ActionIDObject action = new Dialog_API.ActionIDObject();
                action.source = this.actionSource; //toaster_notification (notification from popup msg)
                action.uid = this.actionUid; //popup URL

                Dialog_API.DialogAPI.Instance.ExecuteAction(action);
                actionUid = null;
            }
        }

        void StartMouseClickTimer()
        {
            // This lock pairs with the one in the elapsed handler, so a start and a stop on
            // different threads see the same timer reference.
            lock (mouseClickTimerLock)
            {
                // The timer is created lazily and reused until StopMouseClickTimer disposes it and
                // sets the field back to null.
                if (mouseClickTimer == null)
                {
                    mouseClickTimer = new System.Timers.Timer();
                    mouseClickTimer.Interval = MOUSE_CLICK_INTERVAL;
                    mouseClickTimer.Elapsed += new System.Timers.ElapsedEventHandler(mouseClickTimer_Elapsed);
                }
                mouseClickTimer.Start();
            }
        }

        void StopMouseClickTimer()
        {
            lock (mouseClickTimerLock)
            {
                if (mouseClickTimer != null)
                {
                    mouseClickTimer.Stop();
                    mouseClickTimer.Dispose();
                    mouseClickTimer = null;
                }
            }
        }

        void mouseClickTimer_Elapsed(object source, System.Timers.ElapsedEventArgs e)
        {
            // A double tap that stopped this timer first cancels the menu.
            lock (mouseClickTimerLock)
            {
                // Monitor locks are reentrant, so calling StopMouseClickTimer inside this lock
                // does not deadlock; stopping here makes each tap fire at most once.
                if (source != mouseClickTimer)
                    return;
                StopMouseClickTimer();
            }

            //see what it does in NotifyIcon.cs. It is private function for some reason...
            UIDispatcher.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Elapsed runs on a thread-pool thread, so the menu is opened through the UI
                // dispatcher, reaching the non-public NotifyIcon method by reflection.
                MethodInfo mi = typeof(NotifyIcon).GetMethod("ShowContextMenu",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                mi.Invoke(notifyIcon, null);
            }));
        }
    }
}
