using System;
using System.Collections.Generic;
using System.Windows;
using DalveTra.Core.Diagnostics;
using DalveTra.Core.StartupHelper;

namespace DalveTra.WpfCore.WindowPlace
{
    /// <summary>
    /// Registered windows get their stored place back when they are first shown; their place is
    /// stored again when they close, their open state when they are shown or hidden.
    /// </summary>
    public class WindowPlaces
    {
        private readonly XmlSettingManager<Dictionary<string, WindowPlaceData>> settingManager;
        private readonly Dictionary<string, WindowPlaceData> places;

        public WindowPlaces(string filePath)
        {
            settingManager = new XmlSettingManager<Dictionary<string, WindowPlaceData>>(filePath);
            try
            {
                places = settingManager.LoadXml();
            }
            catch (Exception ex)
            {
                // First run or an unreadable file: all windows start at their own place.
                TraceLog.Info("No stored window places in {0}: {1}", filePath, ex.Message);
                places = new Dictionary<string, WindowPlaceData>();
            }
        }

        public void Register(Window window, string name)
        {
            bool isStored = places.TryGetValue(name, out WindowPlaceData place);
            if (!isStored)
            {
                place = new WindowPlaceData();
                places[name] = place;
            }

            // SourceInitialized comes after the XAML has set its values and before the window is
            // placed on the screen.
            window.SourceInitialized += (s, e) =>
            {
                if (!isStored)
                {
                    return;
                }
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Left = place.Left;
                window.Top = place.Top;
                if (window.SizeToContent == SizeToContent.Manual)
                {
                    window.Width = place.Width;
                    window.Height = place.Height;
                }
            };
            window.IsVisibleChanged += (s, e) =>
            {
                if (window.IsVisible)
                {
                    place.IsOpen = true;
                }
            };
            window.Closing += (s, e) =>
            {
                // Empty for a window that was never shown; its stored place stays.
                Rect bounds = window.RestoreBounds;
                if (bounds.IsEmpty)
                {
                    return;
                }
                place.Left = bounds.Left;
                place.Top = bounds.Top;
                place.Width = bounds.Width;
                place.Height = bounds.Height;
                isStored = true;
                settingManager.SaveXml(places);
            };
        }

        public void ChangeWindowOpenState(string name, bool isOpen)
        {
            if (places.TryGetValue(name, out WindowPlaceData place))
            {
                place.IsOpen = isOpen;
                settingManager.SaveXml(places);
            }
        }
    }
}
