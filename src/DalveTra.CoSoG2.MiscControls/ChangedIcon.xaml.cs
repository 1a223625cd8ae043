using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DalveTra.CoSoG2.MiscControls
{
    /// <summary>
    /// Marks a parameter control whose new value differs from the device's actual value (orange)
    /// or whose input is wrong (red). The tooltip tells the details; a click raises
    /// RaiseIconClicked, on which the control restores the actual value.
    /// </summary>
    public partial class ChangedIcon : UserControl
    {
        public event EventHandler RaiseIconClicked;

        private string iconText = "";

        public ChangedIcon()
        {
            InitializeComponent();
        }

        public void IconHide()
        {
            Visibility = Visibility.Hidden;
            iconText = "";
            borIcon.ToolTip = null;
        }

        public void IconShowChanged(string newValue, string actualValue)
        {
            IconShow(Brushes.Orange, $"New value: {newValue}\nActual value: {actualValue}\n\nClick to restore the actual value.");
        }

        public void IconShowErrorText(string errorText, string rangeText)
        {
            IconShow(Brushes.Red, string.IsNullOrEmpty(rangeText) ? errorText : $"{errorText}\nRange: {rangeText}");
        }

        /// <summary>
        /// isEqual is true while the icon is hidden, i.e. nothing differs from the actual value;
        /// text is the tooltip shown.
        /// </summary>
        public void GetIconStatus(out bool isEqual, out string text)
        {
            isEqual = Visibility != Visibility.Visible;
            text = iconText;
        }

        private void IconShow(Brush background, string text)
        {
            iconText = text;
            borIcon.Background = background;
            borIcon.ToolTip = text;
            Visibility = Visibility.Visible;
        }

        private void BorIcon_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            RaiseIconClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
