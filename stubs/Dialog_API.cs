// Stand-in for the client of the maker's dialog service and its server, which can't be had.
// The server's content is a text file, read anew at each Init, one entry a line, tab-separated:
//   menu  uid  text  bold (true or false)
//   popup  uid  caption  text  timeout (ms)
// at the path in the setting DIALOG_API_CONTENT (an environment variable), by default
// DialogContent.txt beside the programs; no file means no items and no messages. Each action
// is appended to DialogActions.txt beside the content file, as the server would receive it.
using System;
using System.Collections.Generic;
using System.IO;

using BelsaTra.Utils;

namespace Dialog_API
{
    public class ActionIDObject
    {
        public string source;
        public string uid;
    }

    public class UpdateBlockContextMenu
    {
        public string Uid;
        public string Text;
        public bool IsBold;
    }

    public class PopupMessage
    {
        public string Uid;
        public string Caption;
        public string Text;
        public int Timeout;
    }

    public class DialogAPI
    {
        public static DialogAPI Instance { get; } = new DialogAPI();

        public List<UpdateBlockContextMenu> ContextMenuItems { get; private set; }
        public List<PopupMessage> PopupMessages { get; private set; }

        private static string ContentFile
        {
            get
            {
                return Environment.GetEnvironmentVariable("DIALOG_API_CONTENT") ?? 
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DialogContent.txt");
            }
        }

        public void Init()
        {
            ContextMenuItems = new List<UpdateBlockContextMenu>();
            PopupMessages = new List<PopupMessage>();
            if (!File.Exists(ContentFile))
                return;

            foreach (string line in File.ReadAllLines(ContentFile))
            {
                string[] fields = line.Split('\t');
                if (fields[0] == "menu")
                    ContextMenuItems.Add(new UpdateBlockContextMenu { Uid = fields[1], 
                        Text = fields[2], IsBold = bool.Parse(fields[3]) });
                else if (fields[0] == "popup")
                    PopupMessages.Add(new PopupMessage { Uid = fields[1], Caption = fields[2], 
                        Text = fields[3], Timeout = int.Parse(fields[4]) });
            }
        }

        public void ExecuteAction(ActionIDObject action)
        {
            Logger.Instance().PrineVikLog(LogLevels.Debug, 
                "Dialog API action: " + action.source + " " + action.uid);
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(ContentFile), "DialogActions.txt"), 
                action.source + "\t" + action.uid + Environment.NewLine);
        }
    }
}
