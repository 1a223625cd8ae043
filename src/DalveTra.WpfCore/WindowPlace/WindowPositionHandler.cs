using System.IO;
using DalveTra.Core.StartupHelper;

namespace DalveTra.WpfCore.WindowPlace
{
    /// <summary>
    /// Holds the places of the application's windows in WindowPlace.xml in the application's
    /// config folder (AppSettings.ConfigPath).
    /// </summary>
    public class WindowPositionHandler
    {
        public static WindowPositionHandler Instance { get; } = new WindowPositionHandler();

        public WindowPlaces WindowPlace { get; } = new WindowPlaces(Path.Combine(AppSettings.ConfigPath, "WindowPlace.xml"));
    }
}
