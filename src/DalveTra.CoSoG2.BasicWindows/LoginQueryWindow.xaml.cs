/*
 * Shows a dialog that asks for a secret value in a password box, with a bindable instruction
 * string, and hands the entered text back through ResultText. OK or Return copies the password
 * into ResultText and sets DialogResult to true, which closes the window; Cancel sets it to false
 * and leaves ResultText null. It must be opened with ShowDialog for DialogResult to be settable.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace DalveTra.CoSoG2.BasicWindows
{
    /// <summary>
    /// Interaction logic for LoginQueryWindow.xaml
    /// </summary>
    public partial class LoginQueryWindow : Window
    {
        public static readonly DependencyProperty InstructionProperty = DependencyProperty.Register(
            "Instruction",
            typeof(string),
            typeof(LoginQueryWindow),
            new UIPropertyMetadata("")
        );
        public string Instruction
        {
            get { return (string)GetValue(InstructionProperty); }
            set { SetValue(InstructionProperty, value); }
        }

        public string ResultText
        {
            get;
            private set;
        }

        public LoginQueryWindow()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            ResultText = this.txtValue.Password;
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void txtValue_KeyDown(object sender, KeyEventArgs e)
        {
            // Return is honoured only while the OK button is enabled, so Enter cannot get past
            // whatever disables OK; other keys pass through unhandled.
            if ((e.Key == Key.Return) && btnOK.IsEnabled)
            {
                // Repeats btnOK_Click, so both paths must stay in step when result handling
                // changes.
                ResultText = txtValue.Password;
                DialogResult = true;
            }
        }
    }
}
