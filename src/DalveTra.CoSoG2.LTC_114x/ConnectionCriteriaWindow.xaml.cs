/*
 * Shows a set of connection criteria through data binding and closes with a positive dialog result
 * when Try Connect is pressed.
 */
using System.Windows;

namespace DalveTra.CoSoG2.LTC_114x
{
    public partial class ConnectionCriteriaWindow : Window
    {
        public ConnectionCriteriaWindow(InterfaceManager.ConnectionCriteria.ConnectionCriteria connectionCriteria)
        {
            InitializeComponent();
            parent.DataContext = connectionCriteria;
        }

        private void BtnTryConnect(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to true closes a window opened with ShowDialog and makes
            // ShowDialog return true.
            DialogResult = true;
        }
    }
}
