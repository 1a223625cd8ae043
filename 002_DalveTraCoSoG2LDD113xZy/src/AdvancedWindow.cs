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
using DalveTra.CoSoG2.HexLoaderLibrary;

namespace DalveTra.CoSoG2.LDD_113xZy
{
    /// <summary>
    /// Interaction logic for AdvancedSettingsWindow.xaml
    /// </summary>
    public partial class AdvancedWindow : WindowBase
    {
        public AdvancedWindow()
        {
            InitializeComponent();
            this.Owner = null;
        }
    }
}
