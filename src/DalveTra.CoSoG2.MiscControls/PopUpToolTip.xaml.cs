using System.Windows;
using System.Windows.Controls;

namespace DalveTra.CoSoG2.MiscControls
{
    /// <summary>
    /// Tool tip popup with the name, description, range and ID of the parameter control that
    /// holds it.
    /// </summary>
    public partial class PopUpToolTip : UserControl
    {
        public PopUpToolTip()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Called on MouseEnter and MouseLeave of the target: the popup stays open below the
        /// target while the mouse is over it.
        /// </summary>
        public void OpenPopUp(FrameworkElement target)
        {
            popInfo.PlacementTarget = target;
            popInfo.IsOpen = target.IsMouseOver;
        }
    }
}
