/*
 * Code-behind for a XAML-defined window shown after login; its one button resets custom lock
 * settings on the device.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using DalveTra.CoSoG2.BasicWindows;
using DalveTra.CoSoG2.ComControls;
using DalveTra.CoSoG2.ComControls.BasicPar.Option;
using DalveTra.CoSoG2.ComControls.BasicPar;

using DalveTra.Core.Diagnostics;
using DalveTra.Core.Threading;
using DalveTra.CoSoG2.CustLock;


namespace DalveTra.CoSoG2.LDD_113xZy
{
    /// <summary>
    /// Interaction logic for MeSettingsWindow.xaml
    /// </summary>
    public partial class MeSettingsWindow : WindowBase
    {
        public MeSettingsWindow()
        {
            InitializeComponent();
            // Ownerless, so it is not minimized or closed with another window.
            this.Owner = null;
        }

        /// <summary>
        /// Relies on CustLockManager.Current having been initialized with the connector's QuerySet,
        /// which MainWindow does on load.
        /// </summary>
        private void btnResetCustomLockSettings(object sender, RoutedEventArgs e)
        {
            CustLockManager.Current.ResetCustomLockSettingsOnTheDevice();
        }
    }
}
