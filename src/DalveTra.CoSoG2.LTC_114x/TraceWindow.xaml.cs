/*
 * Mirrors Trace output into a text box: the constructor adds a TextBoxTraceListener bound to
 * txtTrace to the process-wide Trace.Listeners, each text change scrolls to the end while
 * auto-scroll is checked, and hovering the text resets the listener's colour.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace DalveTra.CoSoG2.LTC_114x
{
    /// <summary>
    /// Interaction logic for TraceWindow.xaml
    /// </summary>
    public partial class TraceWindow : WindowBase
    {
        private DalveTra.Lib.TextBoxTraceListener traceListener;

        public TraceWindow()
        {
            InitializeComponent();
            this.traceListener = new DalveTra.Lib.TextBoxTraceListener(this.txtTrace);
            Trace.Listeners.Add(this.traceListener);
        }

        private void txtTrace_TextChanged( object sender, System.Windows.Controls.TextChangedEventArgs e )
        {
            // IsChecked is a nullable bool, so an indeterminate check box counts as off.
            if( this.CheckBox_AutoScroll.IsChecked == true )
            {
                this.txtTrace.ScrollToEnd();
            }
        }

        private void txtTrace_MouseEnter( object sender, MouseEventArgs e )
        {
            this.traceListener.ResetColor();
        }
    }
}
