/*
 * Every 10 seconds, while the window is loaded, fetches communication statistics from the query
 * set as XML and shows the first table in a grid, with the total command count beside it. Any
 * failure shows the exception message in place of the count.
 */
using DalveTra.LanreLio.Core;
using System;
using System.Data;
using System.IO;
using System.Windows.Threading;

namespace DalveTra.CoSoG2.LTC_114x
{
    public partial class ComStatWindow : WindowBase
    {
        private readonly DispatcherTimer dispatcherTimer;
        private readonly LanreLioQuerySet querySet;

        public ComStatWindow(LanreLioQuerySet querySet)
        {
            InitializeComponent();
            this.querySet = querySet;

            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            // DispatcherTimer ticks run on the UI thread, so the tick handler can set the grid and
            // text block directly.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 10);
            dispatcherTimer.Start();
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (IsLoaded)
            {
                try
                {
                    querySet.GetStatistics(out string xml, out string totalCommands);

                    MemoryStream memStrm = new MemoryStream();
                    StreamWriter writer = new StreamWriter(memStrm);
                    writer.Write(xml);
                    writer.Flush();
                    // The stream is rewound after writing so that ReadXml parses from the start of
                    // the XML.
                    memStrm.Position = 0;

                    DataSet dSet = new DataSet();
                    dSet.ReadXml(memStrm);
                    dataGrid.ItemsSource = dSet.Tables[0].DefaultView;
                    txtBlock.Text = totalCommands;
                }
                catch (Exception ex)
                {
                    txtBlock.Text = ex.Message;
                }
            }
        }
    }
}
