/*
 * Window that hosts a connection criteria control and hides itself when that control asks to
 * close.
 */
using System.Windows;

namespace DalveTra.CoSoG2.BasicWindows
{
    /// <summary>
    /// Interaction logic for ConnectionCriteriaWindow.xaml
    /// </summary>
    public partial class ConnectionCriteriaWindow : WindowBase
    {
        public ConnectionCriteriaWindow()
        {
            InitializeComponent();
        }

        private void ConnectionCriteriaUserControl_RaiseCloseWindow(object sender, EventArgs e)
        {
            // Hiding keeps this window instance alive so it can be shown again.
            this.Hide();
        }
    }
}
