/*
 * Window that lists the confirmable messages through the MessageDataView collection view in its
 * XAML resources. Closing only hides it unless cancellation has been requested through
 * ThreadMaster, so the same instance can be shown again. A checkbox attaches or detaches a filter
 * on the view. The confirm button opens a non-modal dialog that confirms the selected messages.
 */
using System.ComponentModel;
using System.Windows;
using DalveTra.Core.PropHelper;
using System.Windows.Data;
using DalveTra.Core.Threading;

namespace DalveTra.WpfCore.ConfirmableMessages
{
    /// <summary>
    /// Interaction logic for CMessageWindow.xaml
    /// </summary>
    public partial class CMessageWindow : Window, INotifyPropertyChanged
    {
        private readonly CollectionViewSource MessageDataView;
        protected NotifyProperty Props;
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        public CMessageWindow()
        {
            Props = new NotifyProperty(this);

            InitializeComponent();

            // The resource key must match the CollectionViewSource declared in the XAML, or the
            // cast or later use fails.
            MessageDataView = (CollectionViewSource)this.Resources["MessageDataView"];

            // Needs Application.Current.MainWindow to be set when this window is built.
            this.Title += "    " + Application.Current.MainWindow.Title;
        }

        private void btnConfirmMessage(object sender, RoutedEventArgs e)
        {
            var cMessageBox = new CMessageConfirmWindow();
            cMessageBox.Owner = this;
            // Show, not ShowDialog, so this window stays usable while the dialog is open.
            cMessageBox.Show();
        }

        private void parent_Closing(object sender, CancelEventArgs e)
        {
            // Once cancellation is requested, the close goes ahead, so the window can close at
            // shutdown.
            if (ThreadMaster.CancellationToken.IsCancellationRequested)
                return;

            this.Hide();
            e.Cancel = true;
        }

        private void cbShowConfirmedMessages_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (((System.Windows.Controls.CheckBox)sender).IsChecked.GetValueOrDefault())
            {
                // Adding the handler refreshes the view with it; removing it shows all items
                // again.
                MessageDataView.Filter += ShowConfirmedMessagesFilter;
            }
            else
            {
                MessageDataView.Filter -= ShowConfirmedMessagesFilter;
            }
        }

        private void ShowConfirmedMessagesFilter(object sender, FilterEventArgs e)
        {
            // Items that are not CMessageViewModel stay accepted. Only unconfirmed messages are
            // hidden, so with the box checked only confirmed ones remain.
            e.Accepted = true;
            var vm = e.Item as CMessageViewModel;
            if (vm != null && !vm.IsConfirmed)
            {
                e.Accepted = false;
            }
        }

    }
}
