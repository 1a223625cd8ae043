/*
 * Code-behind for a XAML-defined window; MainWindow creates one instance and shows it from a menu
 * item or a rectangle click.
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
    /// Interaction logic for CommunicationWindow.xaml
    /// </summary>
    public partial class CommunicationWindow : WindowBase
    {
        public CommunicationWindow()
        {
            InitializeComponent();
            // Ownerless, so it is not minimized or closed with another window.
            this.Owner = null;
        }
    }
}
