/*
 * Gives the program's strings by name from Properties.Resources through one shared instance;
 * ResourceManager.GetString returns null for a name it lacks.
 */
namespace PrineVik
{
    /// <summary>
    /// The program's string resources (Properties/Resources.resx).
    /// </summary>
    public class PrineVikResourceManager
    {
        public static PrineVikResourceManager Instance { get; } = new PrineVikResourceManager();

        public string GetString(string name)
        {
            return Properties.Resources.ResourceManager.GetString(name);
        }
    }
}
