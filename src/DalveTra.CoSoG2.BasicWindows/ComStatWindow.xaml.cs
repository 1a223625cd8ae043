/*
 * Shows statistics from a query set and refreshes them on a timer. The constructor starts the
 * timer. Each tick pulls XML and hint text from the query set, parses the XML into a DataSet and
 * binds the first table to the grid. Mouse wheel events over the grid are re-raised on its parent
 * so the grid does not swallow scrolling.
 */
using DalveTra.LanreLio.Core;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;


namespace DalveTra.CoSoG2.BasicWindows
{
    /// <summary>
    /// Interaction logic for ComStatWindow.xaml
    /// </summary>
    public partial class ComStatWindow : WindowBase
    {
        DispatcherTimer dispatcherTimer;
        LanreLioQuerySet querySet;

        public ComStatWindow(LanreLioQuerySet querySet)
        {
            InitializeComponent();

            this.querySet = querySet;

            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            // TimeSpan(0, 0, 10) is hours, minutes and seconds, so ticks come every ten seconds
            // and the grid stays empty until the first one.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 10);
            dispatcherTimer.Start();
        }

        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Ticks that arrive while the window is not loaded are ignored.
            if (this.IsLoaded == false) { return; }
            try
            {
                string xml;
                string hints;

                querySet.GetStatistics(out xml, out hints);

                // ReadXml reads from a stream, so the XML string is written into a memory stream
                // and rewound to position 0. Without the rewind, reading would start at the end
                // and find no data.
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                System.IO.StreamWriter writer = new System.IO.StreamWriter(ms);
                writer.Write(xml);
                writer.Flush();
                ms.Position = 0;

                DataSet ds = new DataSet();
                ds.ReadXml(ms);

                dataGrid.ItemsSource = ds.Tables[0].DefaultView;

                txtBlock.Text = hints;
            }
            catch (Exception ex)
            {
                // Any failure, including XML that yields no table, shows the exception message in
                // place of the hints and leaves the previous grid contents.
                txtBlock.Text = ex.Message;
            }

        }

        // On each scroll event create a new event with the correct routed event
        // and pass it to a parent
        private void dataGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is DataGrid && e.Handled == false)
            {
                e.Handled = true;

                var forwardedEvent = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
                forwardedEvent.RoutedEvent = UIElement.MouseWheelEvent;
                forwardedEvent.Source = sender;

                var parent = ((Control)sender).Parent as UIElement;
                parent.RaiseEvent(forwardedEvent);
            }
        }
    }

}
