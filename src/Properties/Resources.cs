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

        public static Icon Tormera { get { return (Icon)ResourceManager.GetObject("Tormera"); } }
        public static Icon Icon1 { get { return (Icon)ResourceManager.GetObject("Icon1"); } }
        public static Icon Icon2 { get { return (Icon)ResourceManager.GetObject("Icon2"); } }
        public static Icon Icon3 { get { return (Icon)ResourceManager.GetObject("Icon3"); } }
        public static Icon IconMore { get { return (Icon)ResourceManager.GetObject("IconMore"); } }
    }
}
