/*
 * Samples parameter values into two fixed-size ring buffers and exports them to an Excel workbook.
 * A background loop started by Initialize waits for a connection, then reads every monitor
 * parameter into monitorLog once per interval. settingLog gets a snapshot at startup, after each
 * successful config write and after a clear. Button handlers on the UI thread only raise flags and
 * store the file name, and the loop acts on those flags between samples, so clearing and exporting
 * happen on the logger thread. Each sheet's column order comes from the same filter and sort used
 * when sampling, which keeps headers aligned with values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GemBox.Spreadsheet;
using DalveTra.Core;
using DalveTra.Core.Diagnostics;
using DalveTra.Core.PropHelper;
using DalveTra.Core.Threading;
using DalveTra.CoSoG2.ComControls;
using DalveTra.CoSoG2.ComControls.BasicPar;
using static DalveTra.CoSoG2.ComControls.DirectAccess;
using DalveTra.LanreLio.Core;
using Microsoft.Win32;
using Number = DalveTra.CoSoG2.ComControls.BasicPar.Number;

namespace DalveTra.CoSoG2.BasicWindows
{
    public partial class DataLoggerWindow : WindowBase, INotifyPropertyChanged
    {
        #region Public member

        /// <summary>
        /// Seconds between monitor samples; the logger multiplies it by 1000 for its wait, so 2.5
        /// gives 2500 ms.
        /// </summary>
        public float IntervalTime
        {
            get { return Props.Get(1); }
            set { Props.Set(value); }
        }

        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        #endregion


        #region Private member

        private const int MAX_LOG_ENTRIES = 36000; // 36 000 = 1 entry/s * 3600 s/h * 10 h

        /// <summary>
        /// Filled in Initialize and read by every logging method, so Initialize must run before
        /// sampling or the config-write event can use it.
        /// </summary>
        private List<Item> items;
        /// <summary>
        /// Ring buffer: slots never written keep the default key, DateTime.MinValue, and a null
        /// value array.
        /// </summary>
        private KeyValuePair<DateTime, object[]>[] monitorLog = new KeyValuePair<DateTime, object[]>[MAX_LOG_ENTRIES]; // { DateTime, [ParValues] }[]
        private KeyValuePair<DateTime, object[]>[] settingLog = new KeyValuePair<DateTime, object[]>[MAX_LOG_ENTRIES]; // { DateTime, [ParValues] }[]

        /// <summary>
        /// Static, so one field is shared by every instance of the window; the loop reads its
        /// cancellation token on each pass.
        /// </summary>
        private static ThreadCreator threadCreatorParLogger;
        private int monitorArrayIndex = 0;
        private int settingArrayIndex = 0;

        /// <summary>
        /// Counts samples since the last clear; unlike the array index it doesn't wrap, so the
        /// display clamps it to MAX_LOG_ENTRIES.
        /// </summary>
        private int monitorLogCounter = 0;
        private int settingLogCounter = 0;

        private int nrOfMonitorPar = 0;
        private int nrOfSettingPar = 0;

        private string exportFileName;
        /// <summary>
        /// Set on the UI thread by the buttons and reset by the logger thread once the work is
        /// done.
        /// </summary>
        private bool exportReady = false;
        private bool clearLogReady = false;
        /// <summary>
        /// Age limit for exported rows; FillWorksheet keeps entries no older than now minus this
        /// span.
        /// </summary>
        private TimeSpan exportLimitTime;

        protected NotifyProperty Props;

        #endregion


        #region Init

        public DataLoggerWindow()
        {
            SpreadsheetInfo.SetLicense("YOUR-GEMBOX-LICENSE-KEY");

            this.Props = new NotifyProperty(this);
            this.InitializeComponent();

            // Each successful config write appends a settings snapshot.
            ComInterface.OnWriteConfigSuccess += UpdateSettingLog;
        }

        public void Initialize()
        {
            items = DirectAccess.GetAllItems();

            // The loop runs until this creator's token is cancelled, and every wait in it uses
            // that token's wait handle, so cancelling wakes it at once.
            threadCreatorParLogger = new ThreadCreator(LogParameters, "Parameter Data Logger");
            threadCreatorParLogger.Start();
        }

        #endregion


        #region Logging

        private void LogParameters()
        {
            // Built once per thread run, so parameters added to items later are not sampled.
            // OrderBy is stable and the second call replaces the first key, so the list is ordered
            // by MeParInst with MeParID breaking ties.
            List<Item> monitorParameters = items.Where(p => p.ParIsMonitor == true).OrderBy(p => p.MeParID).OrderBy(p => p.MeParInst).ToList();
            nrOfMonitorPar = monitorParameters.Count;
            TraceLog.Verbose("Monitor Parameters Count: {0}", nrOfMonitorPar);

            // Spins without sleeping until connected or cancelled.
            while (!threadCreatorParLogger.CancellationToken.IsCancellationRequested && !DirectAccess.IsConnected()) // Don't log until a connection is established
            {}
            // Then gives the connection one more second, ending early if cancelled.
            threadCreatorParLogger.CancellationToken.WaitHandle.WaitOne(1000);
            if (threadCreatorParLogger.CancellationToken.IsCancellationRequested) return;

            UpdateSettingLog();


            while (!threadCreatorParLogger.CancellationToken.IsCancellationRequested)
            {
                #region Clear log button

                // Clearing before sampling makes this pass's sample the first entry of the new
                // log.
                if (clearLogReady)
                {
                    ClearLogs();
                }

                #endregion


                #region Monitor Log

                var monitorData = new object[nrOfMonitorPar];
                int i = 0;
                foreach (var parameter in monitorParameters)
                {
                    monitorData[i++] = parameter.GetExportValue();
                }

                // The wrap happens before the write: with index 36000 the sample goes to slot 0
                // and the index becomes 1, overwriting the oldest entry.
                if (monitorArrayIndex == MAX_LOG_ENTRIES) { monitorArrayIndex = 0; }
                monitorLog[monitorArrayIndex] = new KeyValuePair<DateTime, object[]>(DateTime.Now, monitorData);
                monitorArrayIndex++;

                // Invoke blocks until the UI thread has shown the count, and the increment runs
                // inside the lambda on that thread. After 36 001 samples the counter holds 36 001
                // but 36 000 is shown.
                Dispatcher?.Invoke(() => { TextBlock_MonitorEntries.SetNewDynamicValue(Clamp(++monitorLogCounter, 0, MAX_LOG_ENTRIES)); });

                #endregion


                #region Export

                // Export runs after the current sample is stored, so the file includes it; the
                // next wait starts only once the file is saved.
                if (exportReady)
                {
                    ExportExcelFile(exportFileName);
                    exportReady = false;
                }

                #endregion

                // The wait returns early on cancellation, and the loop then ends at its next
                // check.
                threadCreatorParLogger.CancellationToken.WaitHandle.WaitOne((int)(IntervalTime * 1000));
            }
        }

        /// <summary>
        /// Runs on the logger thread or from the config-write event; unlike the monitor list, the
        /// settings list is rebuilt on every call.
        /// </summary>
        private void UpdateSettingLog()
        {
            List<Item> settingParameters = items.Where(p => p.ParIsMonitor == false).OrderBy(p => p.MeParID).OrderBy(p => p.MeParInst).ToList();
            nrOfSettingPar = settingParameters.Count;
            TraceLog.Verbose("Setting Parameters Count: {0}", nrOfSettingPar);


            #region Setting Log

            var settingData = new object[nrOfSettingPar];
            int i = 0;
            foreach (var parameter in settingParameters)
            {
                settingData[i++] = parameter.GetExportValue();
            }

            // Same wrap-before-write rule as the monitor ring.
            if (settingArrayIndex == MAX_LOG_ENTRIES) { settingArrayIndex = 0; }
            settingLog[settingArrayIndex] = new KeyValuePair<DateTime, object[]>(DateTime.Now, settingData);
            settingArrayIndex++;

            Dispatcher?.Invoke(() => { TextBlock_SettingEntries.SetNewDynamicValue(Clamp(++settingLogCounter, 0, MAX_LOG_ENTRIES)); });

            #endregion
        }

        private void ExportExcelFile(string fileName)
        {
            var sw = new Stopwatch();
            sw.Start();

            TraceLog.Info("Exporting data to Excel file (*.xlsx)...");
            // All that was logged since the program started: the whole ring, less its unused slots.
            exportLimitTime = DateTime.Now - Process.GetCurrentProcess().StartTime;

            // Two sheets: monitor samples first, then settings snapshots.
            var excelFile = new ExcelFile();
            ExcelWorksheet monitorWorksheet = excelFile.Worksheets.Add("Monitor");
            ExcelWorksheet settingWorksheet = excelFile.Worksheets.Add("Settings");

            FillWorksheet(monitorWorksheet, monitorLog, true);
            FillWorksheet(settingWorksheet, settingLog, false);

            excelFile.Save(fileName, SaveOptions.XlsxDefault);

            TraceLog.Info("Saved Excel file ({0}). ({1}ms)", fileName, sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Row 0 holds the headers, column 0 the sample time, and columns 1 to n the values in
        /// sampling order; the rows below are log entries sorted by time.
        /// </summary>
        private void FillWorksheet(ExcelWorksheet worksheet, KeyValuePair<DateTime, object[]>[] logData, bool isMonitor)
        {
            worksheet.Cells[0, 0].Value = "DateTime";
            worksheet.Columns[0].Style.NumberFormat = "[$-409]yyyy\\-mm\\-dd\\ hh:mm:ss;@"; // Write DateTime as "yyyy-MM-dd hh:mm:ss"

            // Must match the filter and sort in LogParameters and UpdateSettingLog so each header
            // sits above the value sampled for it.
            List<string> nameList = items
                        .Where(p => p.ParIsMonitor == isMonitor)
                        .OrderBy(p => p.MeParID)
                        .OrderBy(p => p.MeParInst)
                        .Select(p => p.ParName)
                        .ToList();

            foreach (string n in nameList)
            {
                worksheet.Cells[0, nameList.IndexOf(n) + 1].Value = n;
            }

            // Drops entries older than the limit, including unused slots, and sorts the rest by
            // time so wrapped data comes out oldest first.
            Dictionary<DateTime, object[]> filteredData = logData
                        .Where(e => e.Key >= DateTime.Now - exportLimitTime)
                        .OrderBy(e => e.Key)
                        .ToDictionary(dict => dict.Key, dict => dict.Value);

            for (int row = 1; row <= filteredData.Count; row++)
            {
                worksheet.Cells[row, 0].Value = filteredData.ElementAt(row - 1).Key;
                object[] rowData = filteredData.ElementAt(row - 1).Value;
                // The column count is the current parameter count, not the length of the stored
                // row.
                int numOfColumns = isMonitor ? nrOfMonitorPar : nrOfSettingPar;
                for (int col = 1; col <= numOfColumns; col++)
                {
                    dynamic cellValue = rowData[col - 1];

                    if (cellValue != null) // Write data to cell only if Value isn't null
                    {
                        // Only some data types are accepted in SetValue method!
                        var type = cellValue.GetType();
                        if (type == typeof(long) || type == typeof(ulong) || type == typeof(char) || type == typeof(decimal) || type == typeof(string))
                        {
                            worksheet.Cells[row, col].Value = cellValue; // Can pass generic "type As Object"
                        }
                        else
                        {
                            // cellValue is dynamic, so the SetValue overload is chosen at run time
                            // from the value's actual type.
                            worksheet.Cells[row, col].SetValue(cellValue); // Have to use matching method of class for each type
                        }
                    }
                }
            }

            worksheet.Columns[0].AutoFit();
        }

        /// <summary>
        /// Runs on the logger thread when the clear flag is set.
        /// </summary>
        private void ClearLogs()
        {
            Array.Clear(monitorLog, 0, monitorLog.Length);
            Array.Clear(settingLog, 0, settingLog.Length);

            monitorArrayIndex = 0;
            settingArrayIndex = 0;
            monitorLogCounter = 0;
            settingLogCounter = 0;

            clearLogReady = false;

            // Takes a fresh settings snapshot so the settings sheet still has a row after a clear.
            UpdateSettingLog();
        }

        /// <summary>
        /// Example: Clamp(36001, 0, 36000) returns 36000, while values in range come back
        /// unchanged.
        /// </summary>
        private static T Clamp<T>(T value, T min, T max) where T : IComparable<T>
        {
            // If input value lower than min or higher than max, set to min or max accordingly
            if (value.CompareTo(min) < 0) return min;
            if (value.CompareTo(max) > 0) return max;
            return value;
        }

        #endregion


        #region UI Buttons

        /// <summary>
        /// Only raises the flag; LogParameters clears on its next pass, which can be up to one
        /// interval later.
        /// </summary>
        private void btnClearLogClick(object sender, RoutedEventArgs e)
        {
            clearLogReady = true;
        }
        private void btnExportToExcelClick(object sender, RoutedEventArgs e)
        {
            // The suggested file name is the current local time as
            // year-month-day_hour-minute-second.
            SaveFileDialog saveFileDialog = new SaveFileDialog()
            {
                Title = "Export Log",
                Filter = "Excel files (*.xlsx)|*.xlsx",
                RestoreDirectory = true,
                FileName = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".xlsx"
            };

            // ShowDialog returns false or null when the dialog is cancelled, and then no export is
            // queued.
            if (saveFileDialog.ShowDialog() == true)
            {
                exportFileName = saveFileDialog.FileName;
                exportReady = true;
            }
        }


        /// <summary>
        /// Rejects any input that contains a non-digit, so decimal points and signs cannot be
        /// typed.
        /// </summary>
        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex(@"[^0-9]+"); // regex that matches disallowed text
            e.Handled = regex.IsMatch(e.Text);
        }

        private void TextBlock_Interval_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Values that parse to below 1, such as 0, are undone; empty or unparsable text is
            // left as is.
            if (float.TryParse(TextBlock_Interval.Text, out float f) && f < 1)
            {
                // BeginInvoke defers the Undo until after this handler has returned.
                Dispatcher.BeginInvoke(new Action(() => TextBlock_Interval.Undo()));
            }
        }

        #endregion
    }
}
