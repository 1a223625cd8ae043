/*
 * Declares two WindowBase windows that build the same way: each constructor loads its XAML
 * content, then sets Owner to null.
 */
using System.Windows;
using DalveTra.CoSoG2.BasicWindows;

namespace DalveTra.CoSoG2.LDD_113xZy
{
    /// <summary>
    /// PowerWindow
    /// </summary>
    public partial class PowerWindow : WindowBase
    {
        /// <summary>
        /// constructor
        /// </summary>
        public PowerWindow()
        {
            InitializeComponent();
            // With no owner, WPF does not keep this window above another window or minimize or
            // close it along with one.
            Owner = null;
        }
    }

    /// <summary>
    /// SystemWindow
    /// </summary>
    public partial class SystemWindow : WindowBase
    {
        /// <summary>
        /// constructor
        /// </summary>
        public SystemWindow()
        {
            InitializeComponent();
            // Null owner, as in PowerWindow.
            Owner = null;
        }
    }

}
