using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using DalveTra.CoSoG2.BasicWindows;
using DalveTra.CoSoG2.ComControls;
using DalveTra.CoSoG2.ComControls.BasicPar.Option;
using DalveTra.CoSoG2.ComControls.BasicPar;
using DalveTra.CoSoG2.ComControls.Expression;

using DalveTra.Core.Communication;
using DalveTra.Core.Diagnostics;
using DalveTra.Core.Fluxcompensator;
using DalveTra.Core.Periodic;
using DalveTra.Core.Statistics;
using DalveTra.Core.Threading;
using DalveTra.Core.User;
using DalveTra.CoSoG2.CustLock;

using DalveTra.CoSoG2.HexLoaderLibrary;
using DalveTra.CoSoG2.ComControls.XmlExportImportConfigBase;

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
            this.Owner = null;
        }

        private void btnResetCustomLockSettings(object sender, RoutedEventArgs e)
        {
            CustLockManager.Current.ResetCustomLockSettingsOnTheDevice();
        }
    }
}
