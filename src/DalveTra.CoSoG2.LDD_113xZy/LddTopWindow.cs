namespace DalveTra.CoSoG2.LDD_113xZy;

using DalveTra.CoSoG2.ComControls.BasicPar.Option;
using System.Windows.Controls;
using GemBox.Spreadsheet;
using Microsoft.Win32;
using System;
using static DalveTra.Core.Diagnostics.TraceLog;
using DalveTra.LanreLio.Core;
using System.Threading;
using DalveTra.Core.Threading;
using System.Windows;
using NumberPar = DalveTra.CoSoG2.ComControls.BasicPar.Number;

public partial class LddTopWindow
{
    #region public variables
    public BasicWindows.WindowBase SubWindowGraph;
    #endregion
        
    #region private variables
    private const ushort LookupTableParameterId = 22200;
    private ThreadCreator threadCreator;
    private LanreLioQuerySet querySet;
    private LanreLioBasicCmd basicCmd;
    private LanreLioG2Cmd g2Cmd;
    private string filePath;
    private bool newFileSelected = false;
    #endregion

    /// <summary>
    /// Constructor
    /// </summary>
    public LddTopWindow(LanreLioQuerySet querySet)
    {
        InitializeComponent();

        SpreadsheetInfo.SetLicense("GEMBOX-LICENSE-KEY");

        this.querySet = querySet;

        this.Owner = null;
        // The worker thread starts in the constructor and then runs for the life of the window,
        // waiting for a file.
        this.threadCreator = new ThreadCreator(ThreadMethod, "LDD Lookup Table");
        this.threadCreator.Start();
    }

    /// <summary>
    /// Starts the download of the lookup table in the given .xlsx file
    /// </summary>
    /// <param name="path">path of the .xlsx</param>
    public void StartDownloadLookupTable(string path)
    {
        // This only sets the request. The worker picks it up on its next poll, and the download
        // runs off the UI thread.
        filePath = path;
        newFileSelected = true;
    }

    /// <summary>
    /// Thread method
    /// </summary>
    private void ThreadMethod()
    {
        basicCmd = new LanreLioBasicCmd(querySet);
        g2Cmd = new LanreLioG2Cmd(querySet);

        while (true)
        {
            // This polls every 300 ms. A cancelled token ends the loop, so a file chosen after
            // cancellation is never downloaded.
            if (threadCreator.CancellationToken.WaitHandle.WaitOne(300))
                break;

            if (newFileSelected)
            {
                // The flag is cleared before the download starts, so a new file picked during a
                // running download is picked up on the next poll.
                newFileSelected = false;
                try
                {
                    // The device maximum is read before the file so that a disconnected device or
                    // a failed metadata query stops the download before any file is loaded. Any
                    // OperationCanceledException from the read or the send ends up here after its
                    // message has been shown.
                    DownloadLookupTable(ReadValuesFromTable(filePath, ReadMaximumNrOfValues()));
                }
                catch (OperationCanceledException)
                {
                    ShowErrorMessage("Operation canceled, please try again.");
                }
                catch (Exception ex)
                {
                    // A failed send, or a file that failed to load (shown already), ends this
                    // download only; the thread goes on waiting for the next file.
                    ShowErrorMessage($"The lookup table was not downloaded: {ex.Message}");
                }
            }

        }
    }

    /// <summary>
    /// Find the max length of lookup table from the  device.
    /// </summary>
    /// <returns></returns>
    /// <exception cref="OperationCanceledException"></exception>
    private int ReadMaximumNrOfValues()
    {
        // A cancel from here is shown once by this method and once more by the thread loop.
        if (querySet.IsReady == false)
        {
            ShowErrorMessage("The device must be connected to download the Table!");
            throw new OperationCanceledException();
        }

        try
        {
            // The metadata of instance 1 of the table parameter holds the number of elements the
            // device can hold.
            var meta = this.g2Cmd.GetMetaData(null, LookupTableParameterId, 1);
            return meta.MaxNrOfElements;
        }
        catch (ComCommandException ex)
        {
            Warn("Exception: {0}", ex.Message);
            throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// Sends the lookup table to the device
    /// </summary>
    /// <param name="values">values as Float32 to be sent to device</param>
    private void DownloadLookupTable(float[] values)
    {
        // Send process with progress report
        g2Cmd.SetBigData(null, LookupTableParameterId, 1, LanreLioG2Cmd.MeParType.Float32,
            values, LookupTableProgressUpdate);
    }

    /// <summary>
    /// Reads the excle file
    /// </summary>
    /// <param name="filePath"> path of the .xlsx</param>
    /// <returns></returns>
    /// <exception cref="OperationCanceledException"></exception>
    private float[] ReadValuesFromTable(string filePath, int maxNrOfValues)
    {
        try
        {
            //Check "Table Instance" cell and TableNumber cell for correctness
            ExcelWorksheet ws = ExcelFile.Load(filePath).Worksheets[0];
            // The A1 check is case-sensitive and exact, so extra spaces or other text are
            // rejected.
            if (((ws.Cells[0, 0]).ValueType != CellValueType.String) || ((ws.Cells[0, 0]).StringValue != "Table Instance"))
            {
                ShowErrorMessage("The cell A1 must contain 'Table Instance'!");
                throw new OperationCanceledException();
            }
            // The header must be exactly the integer 1. A text "1" or a double value fails this
            // check.
            if ((ws.Cells[0, 1].ValueType != CellValueType.Int) || (ws.Cells[0, 1].IntValue != 1))
            {
                ShowErrorMessage("The cell B1 must contain '1'!");
                throw new OperationCanceledException();
            }

            //Read the values and check the cell validity
            int arrLength = ws.Rows.Count - 1;
            if (arrLength > maxNrOfValues)
            {
                ShowErrorMessage($"The table holds {arrLength} values, the device takes at most {maxNrOfValues}!");
                throw new OperationCanceledException();
            }
            float[] values = new float[arrLength];

            // Row 0 holds the header, so data row i is read from sheet row i+1 (cell B(i+2)).
            // Example: 11 rows give 10 values taken from B2 to B11.
            for (int rowIndex = 0; rowIndex < arrLength; rowIndex++)
            {
                // Only numeric cells are accepted. Text, an empty cell or a formula error stops
                // the whole read at the first bad row, and nothing is sent.
                if (ws.Cells[rowIndex + 1, 1].ValueType == CellValueType.Double || ws.Cells[rowIndex + 1, 1].ValueType == CellValueType.Int)
                {
                    // The value is narrowed to float because the table is sent as Float32, so a
                    // double loses precision here.
                    values[rowIndex] = Convert.ToSingle(((ws.Cells[rowIndex + 1, 1].Value)));
                }
                else
                {
                    ShowErrorMessage($"Cell B{rowIndex + 2} does not contain a floating point value!");
                    throw new OperationCanceledException();
                }
            }

            return values;
        }
        catch (OperationCanceledException ex)
        {
            Info($"OperationCanceledException while reading the excel sheet: {ex.Message}");
            // A cancel has already shown its message, so it is only logged and rethrown. Other
            // exceptions are both logged and shown before they propagate.
            throw;
        }

        catch (Exception ex)
        {
            Warn($"Unhandled exception while reading the excel sheet: {ex.Message}");
            ShowErrorMessage($"Unhandled exception while reading the excel sheet: {ex.Message}");
            throw;
        }
    }
   
    /// <summary>
    /// Show the graph window !
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void btn_GraphClick(object sender, RoutedEventArgs e)
    {
        // Going from minimized to normal after Show restores the window even if it was already
        // open and minimized.
        SubWindowGraph.WindowState = System.Windows.WindowState.Minimized;
        SubWindowGraph.Show();
        SubWindowGraph.WindowState = System.Windows.WindowState.Normal;
    }

    /// <summary>
    /// Open the file dialogue on clicking the "Search" button. Displays the .xlsx file selected.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void LookupTableSelect_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog();
        dlg.Filter = "Excel documents (.xlsx)|*.xlsx";

        if (dlg.ShowDialog() == true)
        {
            filePath = dlg.FileName;
            newFileSelected = true;
        }
    }

    /// <summary>
    /// show error
    /// </summary>
    /// <param name="message"></param>
    private void ShowErrorMessage(string message)
    {
        // The thread loop calls this, so the message box is marshalled onto the UI thread. Invoke
        // blocks the worker until the box is closed.
        Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
        {
            MessageBox.Show(message, Application.Current.MainWindow.Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }));
    }

    /// <summary>
    /// update progerss lookup table
    /// </summary>
    /// <param name="progress"></param>
    private void LookupTableProgressUpdate(double progress)
    {
        // BeginInvoke does not wait, so progress reports do not hold up the transfer while the bar
        // updates on the UI thread.
        Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
        {
            LookupTableProgress.Value = progress;
        }));
    }
}
