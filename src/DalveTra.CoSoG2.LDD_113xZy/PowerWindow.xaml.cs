/*
 * Builds the window from its XAML markup, then clears Owner so it stands unowned.
 */
using DalveTra.CoSoG2.BasicWindows;

namespace DalveTra.CoSoG2.LDD_113xZy
{
    public partial class PowerWindow : WindowBase
    {
        public PowerWindow()
        {
            this.InitializeComponent();

            this.Owner = null;
        }
    }
}
