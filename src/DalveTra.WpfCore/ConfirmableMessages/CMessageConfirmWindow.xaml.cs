/*
 * Dialog that collects an operator name and a reason. On confirm it marks every currently selected
 * message as confirmed with those two values, then closes.
 */
using DalveTra.Core.PropHelper;
using System.ComponentModel;
using System.Windows;

namespace DalveTra.WpfCore.ConfirmableMessages
{
    /// <summary>
    /// Interaction logic for CMessageConfirmWindow.xaml
    /// </summary>
    public partial class CMessageConfirmWindow : Window, INotifyPropertyChanged
    {
        protected NotifyProperty Props;
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        public CMessageConfirmWindow()
        {
            // Props must exist before InitializeComponent, since the property getters call into it
            // and XAML bindings may read them during initialization.
            Props = new NotifyProperty(this);
            InitializeComponent();
        }

        public string ConfirmOpratorName { get => Props.Get("", nameof(ConfirmOpratorName)); set => Props.Set(value, nameof(ConfirmOpratorName)); }
        public string ConfirmReason { get => Props.Get("", nameof(ConfirmReason)); set => Props.Set(value, nameof(ConfirmReason)); }

        private void BtnConfirm(object sender, RoutedEventArgs e)
        {
            CMessage.SetAllSelectedMessagesToConfirmed(ConfirmOpratorName, ConfirmReason);
            this.Close();
        }
    }
}
