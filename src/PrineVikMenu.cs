/*
 * Builds the tray menu and keeps it in step with the menu data model. Items that need Tormera are
 * collected as they are created, and every DataModelChanged reruns UpdateItems. UpdateItems first
 * enables or disables those items by whether Tormera runs. It then narrows the player and stop-all
 * items by the model's flags and rebuilds the server's items just below start/show. Clicks only
 * forward commands, through TormeraAppNotifier or the Dialog API.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using TormeraComponents;

namespace PrineVik
{
    /// <summary>
    /// The tray's context menu: commands to Tormera and the dialog server's items, following
    /// PrineVikMenuDataModel.
    /// </summary>
    public class PrineVikMenu
    {
        private ContextMenuStrip menu = new ContextMenuStrip();
        private ToolStripMenuItem startOrShow, play, pause, stop, previous, next, stopAll;
        // Items that only make sense while Tormera runs.
        private List<ToolStripItem> tormeraItems = new List<ToolStripItem>();
        /// <summary>
        /// The items made from the server's list; every update disposes them and builds them anew.
        /// </summary>
        private List<ToolStripItem> serverItems = new List<ToolStripItem>();

        public ContextMenuStrip Create()
        {
            startOrShow = AddItem(menu.Items, "IDS_START_OR_SHOW", false, 
                (s, e) => TormeraAppNotifier.startOrShowTormera());
            menu.Items.Add(new ToolStripSeparator());
            play = AddPlayerItem("IDS_PLAY", PlayerCommand.Play);
            pause = AddPlayerItem("IDS_PAUSE", PlayerCommand.Pause);
            stop = AddPlayerItem("IDS_STOP", PlayerCommand.Stop);
            previous = AddPlayerItem("IDS_PREVIOUS", PlayerCommand.Previous);
            next = AddPlayerItem("IDS_NEXT", PlayerCommand.Next);
            stopAll = AddItem(menu.Items, "IDS_STOP_ALL", true, 
                (s, e) => TormeraAppNotifier.NotifyStopAll());
            menu.Items.Add(new ToolStripSeparator());
            AddItem(menu.Items, "IDS_MINIMIZE", true, 
                (s, e) => TormeraAppNotifier.NotifyMinimizeTormera());
            // The submenu's two entries aren't in tormeraItems; only their parent is enabled or
            // disabled with Tormera.
            ToolStripMenuItem behavior = AddItem(menu.Items, "IDS_MINIMIZE_BEHAVIOR", true, null);
            AddItem(behavior.DropDownItems, "IDS_MINIMIZE_TO_TRAY", false, 
                (s, e) => TormeraAppNotifier.NotifyChangeMinimizeBehavior(MinimizeBehavior.ToTray));
            AddItem(behavior.DropDownItems, "IDS_MINIMIZE_TO_TASKBAR", false, 
                (s, e) => TormeraAppNotifier.NotifyChangeMinimizeBehavior(MinimizeBehavior.ToTaskbar));
            AddItem(menu.Items, "IDS_CHECK_FOR_UPDATES", true, 
                (s, e) => TormeraAppNotifier.NotifyShowUpdateDialog());
            AddItem(menu.Items, "IDS_CLOSE", true, (s, e) => TormeraAppNotifier.closeTormera());

            // RaiseDataModelChanged passes itself to the UI thread, so this handler runs there. A
            // second Create call would add every item again to the same menu and subscribe a
            // second time.
            PrineVikMenuDataModel.Instance.DataModelChanged += new EventHandler(
                (s, e) => UpdateItems());
            UpdateItems();
            return menu;
        }

        private ToolStripMenuItem AddItem(ToolStripItemCollection items, string textId, 
            bool needsTormera, EventHandler onClick)
        {
            // The resource text is a format string, and the application name goes in as its first
            // argument.
            ToolStripMenuItem item = new ToolStripMenuItem(string.Format(
                PrineVikResourceManager.Instance.GetString(textId), 
                MainWndStatus.Instance.AppNameForGui), null, onClick);
            items.Add(item);
            if (needsTormera)
                tormeraItems.Add(item);
            return item;
        }

        private ToolStripMenuItem AddPlayerItem(string textId, PlayerCommand command)
        {
            return AddItem(menu.Items, textId, true, 
                (s, e) => TormeraAppNotifier.NotifyPlayerCommand(command));
        }

        private void UpdateItems()
        {
            PrineVikMenuDataModel model = PrineVikMenuDataModel.Instance;

            foreach (ToolStripItem item in tormeraItems)
                item.Enabled = TormeraAppState.Instance.IsTormeraRunning;
            startOrShow.Enabled = model.StartOrShowAvailable;
            // &= relies on the reset just above, so an item is enabled only when Tormera runs and
            // the player allows the command; without that reset, an item once disabled would stay
            // disabled.
            play.Enabled &= model.PlayerState.PlayEnabled;
            pause.Enabled &= model.PlayerState.PauseEnabled;
            pause.Checked = model.PlayerState.IsPaused;
            stop.Enabled &= model.PlayerState.StopEnabled;
            previous.Enabled &= model.PlayerState.PreviousEnabled;
            next.Enabled &= model.PlayerState.NextEnabled;
            stopAll.Enabled &= model.StopAllAvailable;

            // The server's items stand after start/show, made anew from the model.
            foreach (ToolStripItem item in serverItems)
            {
                menu.Items.Remove(item);
                // Only a bold item's font is its own.
                if (item.Font.Bold)
                    item.Font.Dispose();
                item.Dispose();
            }
            serverItems.Clear();
            foreach (Dialog_API.UpdateBlockContextMenu serverItem in model.MenuItemsFromServer)
            {
                // foreach gives each pass its own serverItem, so every click sends the uid of its
                // own entry.
                ToolStripMenuItem item = new ToolStripMenuItem(serverItem.Text, null, 
                    (s, e) => Dialog_API.DialogAPI.Instance.ExecuteAction(
                        new Dialog_API.ActionIDObject { source = "context_menu", uid = serverItem.Uid }));
                if (serverItem.IsBold)
                    item.Font = new Font(item.Font, FontStyle.Bold);
                // Start/show sits at index 0, so the server's items go to 1, 2 and onward in list
                // order, before the first separator; with two items they land at 1 and 2.
                menu.Items.Insert(1 + serverItems.Count, item);
                serverItems.Add(item);
            }
        }
    }
}
