/*
 * Lets the user view, import, export and save the custom lock configuration of a connected device
 * through the shared lock manager. CheckPasswordAndShow is the entry point: it requires locks to
 * be read and applied, asks for the stored password if one is set, shows the window, sets the
 * manager's IgnoreLocks and ShowLockSettings flags and collects the current locks. The buttons
 * refresh, import, export or save that list. Closing the window, including on device disconnect,
 * clears both flags and reapplies the list.
 */
using DalveTra.CoSoG2.CustLock;
using DalveTra.CoSoG2.CustLock.Descriptors;
using Microsoft.Win32;
using System.ComponentModel;
using System.Text;
using System.Windows;

namespace DalveTra.CoSoG2.BasicWindows
{
    /// <summary>
    /// Interaction logic for CustLockConfigWindow.xaml
    /// </summary>
    public partial class CustLockConfigWindow : Window
    {
        /// <summary>
        /// Working copy of the locks shown in the list box. It is replaced on each collect and
        /// passed to the manager on save, export and close.
        /// </summary>
        List<CustLockBase> collectedLocks;

        public CustLockConfigWindow()
        {
            InitializeComponent();

            CustLockManager.Current.OnDisconnected += OnDisconnectHandler;
        }

        public void CheckPasswordAndShow(Window parentWindow)
        {
            if (!CustLockManager.Current.LocksReadAndApplied)
            {
                MessageBox.Show("This option is only available when a device is connected.", Application.Current.MainWindow.Title);
                return;
            }

            this.collectedLocks = CustLockManager.Current.CurrentlyAppliedLocks;

            // SingleOrDefault gives null when there is no password descriptor and throws if there
            // is more than one. A null or empty password skips the prompt.
            var passwordDescriptor = collectedLocks.OfType<PasswordDescriptor>().SingleOrDefault();
            if (passwordDescriptor != null && !String.IsNullOrEmpty(passwordDescriptor.Password))
            {
                LoginQueryWindow qw = new LoginQueryWindow();
                qw.Owner = parentWindow;
                qw.Instruction = "The Custom Lock feature is enabled and has been locked by a password. Please enter the password to unlock it.";
                if (qw.ShowDialog() != true)
                {
                    return;
                }

                // Exact, case-sensitive comparison with the stored password.
                if (qw.ResultText != passwordDescriptor.Password)
                {
                    MessageBox.Show("The password does not match, sorry.", Application.Current.MainWindow.Title);
                    return;
                }
            }

            this.Owner = parentWindow;
            this.Show();

            // The flags are set before the apply and collect calls below, so those calls see them
            // already switched on.
            CustLockManager.Current.IgnoreLocks = true;
            CustLockManager.Current.ShowLockSettings = true;

            CustLockManager.Current.ApplyNewLocks(collectedLocks);

            // The list box shows the list gathered by the collect event, not the list read from
            // the manager earlier.
            var args = CustLockManager.Current.RiseOnCollectLocks();
            collectedLocks = args.Locks;
            lbLocksOverview.ItemsSource = collectedLocks;
        }


        private void btnCollectNewSettingsClick(object sender, RoutedEventArgs e)
        {
            var args = CustLockManager.Current.RiseOnCollectLocks();
            collectedLocks = args.Locks;

            // Clearing ItemsSource first makes the list box rebuild even when the collected list
            // is the same instance.
            lbLocksOverview.ItemsSource = null;
            lbLocksOverview.ItemsSource = collectedLocks;
        }

        private void btnSaveAndApplyClick(object sender, RoutedEventArgs e)
        {
            if (txtPassword1.Text != txtPassword2.Text)
            {
                MessageBox.Show("The passwords do not match!", Application.Current.MainWindow.Title);
                return;
            }

            // Round-tripping through ASCII turns every non-ASCII character into '?'. For example,
            // "pässword" comes back as "p?ssword", does not equal the input and is rejected.
            if (Encoding.ASCII.GetString(Encoding.ASCII.GetBytes(txtPassword1.Text)) != txtPassword1.Text)
            {
                MessageBox.Show("The password can only contain ASCII chars.", Application.Current.MainWindow.Title);
                return;
            }

            // If the list has no password descriptor, one is added, so the saved list always
            // carries the password, which may be empty.
            var firstPasswordDescriptor = collectedLocks.OfType<PasswordDescriptor>().SingleOrDefault();
            if (firstPasswordDescriptor == null)
            {
                firstPasswordDescriptor = new PasswordDescriptor();
                collectedLocks.Add(firstPasswordDescriptor);
            }


            firstPasswordDescriptor.Password = txtPassword1.Text;

            // The save task is not awaited, so applying and closing go ahead while the save may
            // still be running.
            CustLockManager.Current.SaveNewLocksToDeviceAsync(collectedLocks);
            CustLockManager.Current.ApplyNewLocks(collectedLocks);

            this.Close();
        }

        private void btnExportConfigClick(object sender, RoutedEventArgs e)
        {
            var saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Custom Lock Configuration (.bin)|*.bin";

            if (saveFileDialog.ShowDialog() == true)
                CustLockManager.Current.SaveLocksToFile(collectedLocks, saveFileDialog.FileName);
        }

        private void btnImportconfigClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = "Custom Lock Configuration (.bin)|*.bin";

            if (dialog.ShowDialog() == true)
            {
                var newLocks = CustLockManager.Current.ReadLocksFromFile(dialog.FileName);

                // A null result from reading the file leaves the current list unchanged.
                if (newLocks == null)
                    return;

                CustLockManager.Current.ApplyNewLocks(newLocks);

                var args = CustLockManager.Current.RiseOnCollectLocks();
                collectedLocks = args.Locks;

                lbLocksOverview.ItemsSource = null;
                lbLocksOverview.ItemsSource = collectedLocks;
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Every close, including one from the disconnect handler, clears both flags and
            // reapplies the working list.
            CustLockManager.Current.IgnoreLocks = false;
            CustLockManager.Current.ShowLockSettings = false;

            CustLockManager.Current.ApplyNewLocks(collectedLocks);

            CustLockManager.Current.OnDisconnected -= OnDisconnectHandler;
        }

        private void OnDisconnectHandler(object sender, EventArgs e)
        {
            this.Close();
        }
    }

}
