using System;
using System.Windows.Forms;

using BelsaTra.Utils;

namespace PrineVik
{
    /// <summary>
    /// Starts the Dialog API a short delay after the program's start, so that the start is not
    /// held up, and again when Tormera's account or licence changes.
    /// </summary>
    public class DialogAPIDelayedInitializer
    {
        const int INIT_DELAY = 2000;

        public static DialogAPIDelayedInitializer Instance { get; } = 
            new DialogAPIDelayedInitializer();

        private Timer initTimer = null;

        public void Start()
        {
            initTimer = new Timer();
            initTimer.Interval = INIT_DELAY;
            initTimer.Tick += new EventHandler((s, e) => { initTimer.Stop(); InitDialogAPI(); });
            initTimer.Start();
        }

        public void OnTormeraAccountChanged()
        {
            InitDialogAPI();
        }

        public void OnTormeraLicenseChanged()
        {
            InitDialogAPI();
        }

        private void InitDialogAPI()
        {
            Logger.Instance().PrineVikLog(LogLevels.Debug, "Starting the Dialog API");
            Dialog_API.DialogAPI.Instance.Init();

            PrineVikMenuDataModel.Instance.MenuItemsFromServer = 
                Dialog_API.DialogAPI.Instance.ContextMenuItems;
            foreach (Dialog_API.PopupMessage popup in Dialog_API.DialogAPI.Instance.PopupMessages)
                Program.prineVikIcon.ShowSystemBubble(popup.Caption, popup.Text, popup.Timeout, 
                    popup.Uid, "toaster_notification");
        }
    }
}
