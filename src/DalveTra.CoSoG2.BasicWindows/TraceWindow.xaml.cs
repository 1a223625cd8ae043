/*
 * Shows Trace output in listBoxTrace: the constructor adds a TextBoxTraceListener bound to that
 * list to the global Trace listeners, and a 300 ms dispatcher timer polls the listener's
 * NewMessagesAvailable flag. When it is set and auto-scroll is checked, the last item is scrolled
 * into view.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace DalveTra.CoSoG2.BasicWindows
{
    /// <summary>
    /// Interaction logic for TraceWindow.xaml
    /// </summary>
    public partial class TraceWindow : WindowBase
    {
        TextBoxTraceListener traceListener;

        public TraceWindow()
        {
            InitializeComponent();
            traceListener = new TextBoxTraceListener(listBoxTrace);
            Trace.Listeners.Add(traceListener);
            var dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = TimeSpan.FromMilliseconds(300);
            dispatcherTimer.Start();
        }

        private void dispatcherTimer_Tick(object? sender, EventArgs e)
        {
            if (traceListener.NewMessagesAvailable)
            {
                // The flag is cleared even when auto-scroll is off, so messages that arrived
                // meanwhile cause no scroll until newer ones arrive.
                traceListener.NewMessagesAvailable = false;
                int cnt = listBoxTrace.Items.Count;

                // IsChecked is nullable, and a null state counts as unchecked.
                if (CheckBox_AutoScroll.IsChecked ?? false)
                {
                    if (cnt > 0)
                    {
                        var item = listBoxTrace.Items[cnt - 1];
                        if (item == null)
                        {
                            return;
                        }
                        listBoxTrace.ScrollIntoView(item);
                    }
                }
            }
        }

        private void txtTrace_MouseEnter(object sender, MouseEventArgs e)
        {
            traceListener.ResetColor();
        }
    }
}
