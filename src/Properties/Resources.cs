using System.Collections.Generic;
using System.Drawing;
using System.Resources;

namespace PrineVik.Properties
{
    /// <summary>
    /// The program's resources: the tray icons and the strings of Resources.resx.
    /// </summary>
    public static class Resources
    {
        public static ResourceManager ResourceManager { get; } = 
            new ResourceManager("PrineVik.Properties.Resources", typeof(Resources).Assembly);

        // Each icon is read once and kept, so the tray tells the icon it shows by reference.
        static Dictionary<string, Icon> icons = new Dictionary<string, Icon>();

        static Icon GetIcon(string name)
        {
            if (!icons.ContainsKey(name))
                icons[name] = (Icon)ResourceManager.GetObject(name);
            return icons[name];
        }

        public static Icon Tormera { get { return GetIcon("Tormera"); } }
        public static Icon Icon1 { get { return GetIcon("Icon1"); } }
        public static Icon Icon2 { get { return GetIcon("Icon2"); } }
        public static Icon Icon3 { get { return GetIcon("Icon3"); } }
        public static Icon IconMore { get { return GetIcon("IconMore"); } }
    }
}
