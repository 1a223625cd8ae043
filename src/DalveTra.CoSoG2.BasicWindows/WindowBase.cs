/*
 * Base window that registers each instance with the shared window-position store under its type
 * name plus an index, and turns closing into hiding until ThreadMaster's cancellation token fires.
 */
using DalveTra.Core.Threading;
using DalveTra.WpfCore.WindowPlace;
using System;
using System.Linq;
using System.Windows;

namespace DalveTra.CoSoG2.BasicWindows
{
    /// <summary>
    /// Base class for auto-saving window positions
    /// </summary>
    public class WindowBase : Window
    {
        private int initWindowIndex;

        public WindowBase()
        {
            Type windowType = GetType();
            // The index counts already-initialized windows of the same type, so a second
            // TraceWindow registers as "TraceWindow1".
            initWindowIndex = Application.Current.Windows.Cast<Window>().Count(win => win.GetType() == windowType && win.IsInitialized);

            WindowPositionHandler.Instance.WindowPlace.Register(this, $"{windowType.Name}{initWindowIndex}");

            this.Closing += Window_Closing;
            ThreadMaster.CancellationToken.Register(() =>
            {
                // The handler is removed first, because otherwise Window_Closing would cancel this
                // Close.
                this.Closing -= Window_Closing;
                this.Close();
            }
            );
            this.Owner = null;
        }
        public void ShowAndFocus()
        {
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Show();
            Activate();
        }

        void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            this.Hide();
            e.Cancel = true;
            // Uses the same key that was registered in the constructor.
            WindowPositionHandler.Instance.WindowPlace.ChangeWindowOpenState($"{GetType().Name}{initWindowIndex}", false);
        }
    }
}
