using System;
using System.Collections.Generic;

namespace PrineVik
{
    /// <summary>
    /// What the tray menu shows: Tormera's player state and stop-all flag, whether start/show may
    /// be used, and the dialog server's menu items. Every change raises DataModelChanged.
    /// </summary>
    public class PrineVikMenuDataModel
    {
        public static PrineVikMenuDataModel Instance { get; } = new PrineVikMenuDataModel();

        public event EventHandler DataModelChanged;

        private bool stopAllAvailable = false;
        private bool startOrShowAvailable = true;
        private List<Dialog_API.UpdateBlockContextMenu> menuItemsFromServer = 
            new List<Dialog_API.UpdateBlockContextMenu>();

        public PlayerState PlayerState { get; } = new PlayerState();

        public bool StopAllAvailable
        {
            get { return stopAllAvailable; }
            set { stopAllAvailable = value; RaiseDataModelChanged(); }
        }

        public bool StartOrShowAvailable
        {
            get { return startOrShowAvailable; }
            set { startOrShowAvailable = value; RaiseDataModelChanged(); }
        }

        public List<Dialog_API.UpdateBlockContextMenu> MenuItemsFromServer
        {
            get { return menuItemsFromServer; }
            set { menuItemsFromServer = value; RaiseDataModelChanged(); }
        }

        private PrineVikMenuDataModel()
        {
            // Tormera has reported back or gone: start/show may be used again.
            TormeraAppState.Instance.TormeraRunningStateChanged += 
                new EventHandler((s, e) => { StartOrShowAvailable = true; });
        }

        internal void RaiseDataModelChanged()
        {
            // The running state changes on a thread-pool thread when Tormera's process exits; the
            // menu follows on the UI thread only.
            if (Program.mainForm != null && Program.mainForm.InvokeRequired)
                Program.mainForm.BeginInvoke(new Action(RaiseDataModelChanged));
            else if (DataModelChanged != null)
                DataModelChanged(this, new EventArgs());
        }
    }

    /// <summary>
    /// Tormera's player: which commands it takes now, and whether it is paused.
    /// </summary>
    public class PlayerState
    {
        private bool playEnabled, stopEnabled, pauseEnabled, nextEnabled, previousEnabled, isPaused;

        public bool PlayEnabled { get { return playEnabled; } set { playEnabled = value; Changed(); } }
        public bool StopEnabled { get { return stopEnabled; } set { stopEnabled = value; Changed(); } }
        public bool PauseEnabled { get { return pauseEnabled; } set { pauseEnabled = value; Changed(); } }
        public bool NextEnabled { get { return nextEnabled; } set { nextEnabled = value; Changed(); } }
        public bool PreviousEnabled 
        { 
            get { return previousEnabled; } 
            set { previousEnabled = value; Changed(); } 
        }
        public bool IsPaused { get { return isPaused; } set { isPaused = value; Changed(); } }

        private void Changed()
        {
            PrineVikMenuDataModel.Instance.RaiseDataModelChanged();
        }
    }
}
