/*
 * Code-behind for a window whose content is all in XAML; MainWindow creates one instance and shows
 * it from its advanced menu item.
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
            // Ownerless, so it is not minimized or closed along with another window.
            this.Owner = null;
        }
    }
}
