// Stand-in for Tormera's component TormeraComponents, which can't be had: the application name
// that Tormera's main window carries as its title.
namespace TormeraComponents
{
    public class MainWndStatus
    {
        public static MainWndStatus Instance { get; } = new MainWndStatus();

        public string AppNameForGui
        {
            get { return "Tormera"; }
        }
    }
}
