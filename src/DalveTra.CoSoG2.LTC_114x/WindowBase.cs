/*
 * A base window owned by the main window that hides when the user closes it, so the instance can
 * be shown again. It really closes only when the application's ThreadMaster cancellation fires. It
 * also offers a way to show itself centred on the mouse pointer.
 */
using DalveTra.Core.Threading;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace DalveTra.CoSoG2.LTC_114x
{
    public class WindowBase : Window
    {
        public WindowBase()
        {
            Owner = Application.Current.MainWindow;
            Closing += Window_Closing;
            ThreadMaster.CancellationToken.Register(() =>
            {
                // The handler is removed before Close; otherwise Window_Closing would cancel the
                // close and the window would only be hidden.
                Closing -= Window_Closing;
                Close();
            });
        }

        public void ShowAndCenter()
        {
            Point mousePosition = Application.Current.MainWindow.PointToScreen(Mouse.GetPosition(Application.Current.MainWindow));
            // Centres the window on the pointer and then limits Left and Top to at least 50. With
            // the pointer at x = 100 and a width of 400, Left would be -100 and becomes 50.
            Left = mousePosition.X - (Width / 2.0);
            Top = mousePosition.Y - (Height / 2.0);
            if (Left < 50)
            {
                Left = 50;
            }
            if (Top < 50)
            {
                Top = 50;
            }
            Show();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Hide();
            // Cancelling the close keeps the window object usable, so its state is kept for the
            // next Show.
            e.Cancel = true;
        }
    }
}
