/*
 * Records LD Current and PD Current traces from a connected device, plots them in a chart and
 * saves them to a CSV file. A background thread started in the constructor polls every 300 ms.
 * When auto update, a single-shot request or the device state calls for it, UpdateValues triggers
 * a recording and waits for it to finish. It then reads the point count and averaging, uploads one
 * or both float arrays, validates them, plots them in time-sliced chunks on the UI thread and
 * writes the CSV. Checkbox handlers on the UI thread set the flags the worker reads, and the
 * worker posts progress back through the dispatcher. A one-second timer recomputes the displayed
 * timing values, and the chart's FormatNumber handler turns axis values into scaled time and
 * current labels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.DataVisualization.Charting;
using System.Windows.Threading;
using DalveTra.CoSoG2.BasicWindows;
using DalveTra.CoSoG2.ComControls.BasicPar;
using DalveTra.Core.Diagnostics;
using DalveTra.Core.Threading;
using DalveTra.LanreLio.Core;
using ComboBox = System.Windows.Controls.ComboBox;

namespace DalveTra.CoSoG2.LDD_113xZy
{
    /// <summary>
    /// Interaction logic for LddGraphWindow.xaml
    /// </summary>
    // ReSharper disable RedundantNameQualifier
    public partial class LddGraphWindow : WindowBase
    // ReSharper restore RedundantNameQualifier
    {
        private ThreadCreator threadCreator;
        private readonly DispatcherTimer dispatcherTimer;
        private readonly LanreLioQuerySet querySet;
        /// <summary>
        /// Multiplied by the averaging count to give the time between plotted points, and by the
        /// point count to give the total acquisition time.
        /// </summary>
        private readonly double adcSmplingTime = 1e-6;  // in Seconds
        private LanreLioBasicCmd basicCmd;
        private LanreLioG2Cmd g2Cmd;
        private Chart chart;
        /// <summary>
        /// Set by the single-shot button on the UI thread, then read and cleared by the worker
        /// thread at the start of the next recording.
        /// </summary>
        private bool singleSequenceStart;
        private bool autoUpdate;
        private bool ldCurrentEnable;
        private bool ldChan2Enable;
        /// <summary>
        /// Written by the worker from device values and read by the X-axis label formatter and the
        /// CSV writer. Before the first recording PointToPointTime is zero, so every X label
        /// computes to zero and falls through to the nanosecond branch.
        /// </summary>
        private ChartSettings chartSettings;
        /// <summary>
        /// Ratio of the primary Y view span to the secondary Y view span. Zero means "not yet
        /// computed"; FastChartClear resets it so the next secondary-axis label pass measures it
        /// again.
        /// </summary>
        private double axis_ratio;

        /// <summary>
        /// Describes the most recent recording as read back from the device, not the values
        /// currently entered in the window.
        /// </summary>
        private struct ChartSettings
        {
            internal int NrOfPoints;
            internal int Averaging;
            internal double PointToPointTime;
        }

        public LddGraphWindow(LanreLioQuerySet querySet)
        {
            // ChartInit must run before the worker thread starts, because the worker clears and
            // fills the chart series it creates.
            InitializeComponent();

            this.querySet = querySet;

            ChartInit();

            // The flags start from the checkboxes' initial state; later changes arrive through the
            // Click handlers.
            autoUpdate = CbAutoUpdate.IsChecked.GetValueOrDefault();
            ldCurrentEnable = CbLdCurrentEn.IsChecked.GetValueOrDefault();
            ldChan2Enable = CbLdChan2En.IsChecked.GetValueOrDefault();

            // The worker runs ThreadMethod until the creator's cancellation token is signalled.
            threadCreator = new ThreadCreator(ThreadMethod, "LDD Graph Com");
            threadCreator.Start();

            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += dispatcherTimer_Tick;
            // The timer only refreshes derived display values, so a one-second period is enough.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            dispatcherTimer.Start();

            NrSamplingTime.SetActualDynamicValue(adcSmplingTime, false);
            // A value of 1 lets UpdateValues plot each recording. Any other value skips plotting,
            // but the CSV file is still written.
            dropGraphEnable.SetNewValue(1);
        }

        /// <summary>
        /// Builds one chart area with a primary Y axis for LD Current and a secondary Y axis for PD
        /// Current, plus the two line series the rest of the class addresses by index.
        /// </summary>
        private void ChartInit()
        {
            chart = FindName("wfChart1") as Chart;
            chart!.FormatNumber += chart_FormatNumber;

            ChartArea ca = new ChartArea();

            ca.AxisX.IntervalAutoMode = IntervalAutoMode.VariableCount;
            // These format names are not real .NET format strings; chart_FormatNumber matches them
            // to decide which label text to produce.
            ca.AxisX.LabelStyle.Format = "CustomXAxisFormat";

            ca.AxisY.IntervalAutoMode = IntervalAutoMode.VariableCount;
            ca.AxisY.ScaleView.SmallScrollMinSize = 0.001;
            ca.AxisY.LabelStyle.Format = "CustomYAxisFormat";

            ca.AxisY2.IntervalAutoMode = IntervalAutoMode.VariableCount;
            ca.AxisY2.ScaleView.SmallScrollMinSize = 0.001;
            ca.AxisY2.LabelStyle.Format = "CustomY2AxisFormat";
            ca.AxisY2.MajorGrid.Enabled = false;


            // Cursor selection on both axes lets the user zoom into a region of the trace.
            ca.CursorX.IsUserEnabled = true;
            ca.CursorX.IsUserSelectionEnabled = true;
            ca.CursorX.Interval = 0.01;

            ca.CursorY.IsUserEnabled = true;
            ca.CursorY.IsUserSelectionEnabled = true;
            ca.CursorY.Interval = 0.0001;

            chart.ChartAreas.Add(ca);

            // Series index 0; with IsXValueIndexed the X value is the sample index, which the X
            // label formatter converts to time.
            Series series = new Series("LD Current")
            {
                Color = System.Drawing.Color.Red,
                XValueType = ChartValueType.Int32,
                YValueType = ChartValueType.Double,
                ChartType = SeriesChartType.Line,
                IsXValueIndexed = true,
            };

            chart.Series.Add(series);

            // Series index 1, drawn against the secondary Y axis so its labels go through the
            // CustomY2AxisFormat branch.
            series = new Series("PD Current")
            {
                Color = System.Drawing.Color.Blue,
                XValueType = ChartValueType.Int32,
                YValueType = ChartValueType.Double,
                ChartType = SeriesChartType.Line,
                YAxisType = AxisType.Secondary,
                IsXValueIndexed = true,
            };

            chart.Series.Add(series);
        }

        /// <summary>
        /// Rewrites axis label text. The visible span is divided into a number of steps chosen from
        /// the chart size, and the step size picks the unit and decimal count so neighbouring
        /// labels stay distinguishable.
        /// </summary>
        private void chart_FormatNumber(object sender, FormatNumberEventArgs e)
        {
            if (e.ElementType == ChartElementType.AxisLabels && e.Format == "CustomXAxisFormat")
            {
                // X values are point indices, so the span is converted to seconds. For example, a
                // view of 0 to 10000 points with PointToPointTime 1e-5 gives 0.1 s; at width 800
                // the step is 0.005. That selects the "{0:N0}ms" branch, so an index of 5000 is
                // shown as "50ms".
                double difference = (chart.ChartAreas[0].AxisX.ScaleView.ViewMaximum - chart.ChartAreas[0].AxisX.ScaleView.ViewMinimum) * chartSettings.PointToPointTime;
                double step;
                if (chart.Width < 1000)
                {
                    step = difference / 20;
                }
                else if (chart.Width < 2000)
                {
                    step = difference / 40;
                }
                else
                {
                    step = difference / 100;
                }

                // The thresholds go down by factors of ten. Each unit (s, ms, us) gets 0, 1 or 2
                // decimals before switching to the next smaller unit.
                if (step > 1)
                {
                    e.LocalizedValue = string.Format("{0:N0}s", e.Value * chartSettings.PointToPointTime);
                }
                else if (step > 0.1)
                {
                    e.LocalizedValue = string.Format("{0:N1}s", e.Value * chartSettings.PointToPointTime);
                }
                else if (step > 0.01)
                {
                    e.LocalizedValue = string.Format("{0:N2}s", e.Value * chartSettings.PointToPointTime);
                }
                else if (step > 0.001)
                {
                    e.LocalizedValue = string.Format("{0:N0}ms", e.Value * chartSettings.PointToPointTime * 1000);
                }
                else if (step > 0.0001)
                {
                    e.LocalizedValue = string.Format("{0:N1}ms", e.Value * chartSettings.PointToPointTime * 1000);
                }
                else if (step > 0.00001)
                {
                    e.LocalizedValue = string.Format("{0:N2}ms", e.Value * chartSettings.PointToPointTime * 1000);
                }
                else if (step > 0.000001)
                {
                    e.LocalizedValue = string.Format("{0:N0}us", e.Value * chartSettings.PointToPointTime * 1000000);
                }
                else if (step > 0.0000001)
                {
                    e.LocalizedValue = string.Format("{0:N1}us", e.Value * chartSettings.PointToPointTime * 1000000);
                }
                else if (step > 0.00000001)
                {
                    e.LocalizedValue = string.Format("{0:N2}us", e.Value * chartSettings.PointToPointTime * 1000000);
                }
                else
                {
                    e.LocalizedValue = string.Format("{0:N0}ns", e.Value * chartSettings.PointToPointTime * 1000000000);
                }
            }
            else if (e.ElementType == ChartElementType.AxisLabels && e.Format == "CustomYAxisFormat")
            {
                // Same scheme as the X axis, but the values are already in amperes and only the
                // chart height picks the step count.
                double difference = chart.ChartAreas[0].AxisY.ScaleView.ViewMaximum - chart.ChartAreas[0].AxisY.ScaleView.ViewMinimum;
                double step;
                if (chart.Height < 700)
                {
                    step = difference / 40;
                }
                else
                {
                    step = difference / 100;
                }

                if (step > 1)
                {
                    e.LocalizedValue = string.Format("{0:N0}A", e.Value);
                }
                else if (step > 0.1)
                {
                    e.LocalizedValue = string.Format("{0:N1}A", e.Value);
                }
                else if (step > 0.01)
                {
                    e.LocalizedValue = string.Format("{0:N2}A", e.Value);
                }
                else if (step > 0.001)
                {
                    e.LocalizedValue = string.Format("{0:N0}mA", e.Value * 1000);
                }
                else if (step > 0.0001)
                {
                    e.LocalizedValue = string.Format("{0:N1}mA", e.Value * 1000);
                }
                else if (step > 0.00001)
                {
                    e.LocalizedValue = string.Format("{0:N2}mA", e.Value * 1000);
                }
                else if (step > 0.000001)
                {
                    e.LocalizedValue = string.Format("{0:N0}uA", e.Value * 1000000);
                }
                else if (step > 0.0000001)
                {
                    e.LocalizedValue = string.Format("{0:N1}uA", e.Value * 1000000);
                }
                else if (step > 0.00000001)
                {
                    e.LocalizedValue = string.Format("{0:N2}uA", e.Value * 1000000);
                }
                else
                {
                    e.LocalizedValue = string.Format("{0:N0}nA", e.Value * 1000000000);
                }
            }
            else if (e.ElementType == ChartElementType.AxisLabels && e.Format == "CustomY2AxisFormat")
            {
                // The secondary axis range is tied to the primary axis view so that zooming or
                // scrolling the LD Current axis moves the PD Current axis by the same proportion.
                double difference1 = chart.ChartAreas[0].AxisY.ScaleView.ViewMaximum - chart.ChartAreas[0].AxisY.ScaleView.ViewMinimum;
                double difference2 = chart.ChartAreas[0].AxisY2.ScaleView.ViewMaximum - chart.ChartAreas[0].AxisY2.ScaleView.ViewMinimum;
                // The ratio is measured once after each clear. For example, a primary span of 2 A
                // and a secondary span of 0.02 A give 100, so a primary view of -1 to 1 later maps
                // to a secondary range of -0.01 to 0.01.
                if (axis_ratio == 0)
                {
                    axis_ratio = difference1 / difference2;
                }

                // A NaN ratio, such as from two zero spans, leaves the secondary axis on its own
                // scaling.
                if (!double.IsNaN(axis_ratio))
                {
                    chart.ChartAreas[0].AxisY2.Minimum = chart.ChartAreas[0].AxisY.ScaleView.ViewMinimum / axis_ratio;
                    chart.ChartAreas[0].AxisY2.Maximum = chart.ChartAreas[0].AxisY.ScaleView.ViewMaximum / axis_ratio;
                }

                // The step uses the secondary span measured before the range was reassigned above.
                double step;
                if (chart.Height < 700)
                {
                    step = difference2 / 40;
                }
                else
                {
                    step = difference2 / 100;
                }

                if (step > 1)
                {
                    e.LocalizedValue = string.Format("{0:N0}A", e.Value);
                }
                else if (step > 0.1)
                {
                    e.LocalizedValue = string.Format("{0:N1}A", e.Value);
                }
                else if (step > 0.01)
                {
                    e.LocalizedValue = string.Format("{0:N2}A", e.Value);
                }
                else if (step > 0.001)
                {
                    e.LocalizedValue = string.Format("{0:N0}mA", e.Value * 1000);
                }
                else if (step > 0.0001)
                {
                    e.LocalizedValue = string.Format("{0:N1}mA", e.Value * 1000);
                }
                else if (step > 0.00001)
                {
                    e.LocalizedValue = string.Format("{0:N2}mA", e.Value * 1000);
                }
                else if (step > 0.000001)
                {
                    e.LocalizedValue = string.Format("{0:N0}uA", e.Value * 1000000);
                }
                else if (step > 0.0000001)
                {
                    e.LocalizedValue = string.Format("{0:N1}uA", e.Value * 1000000);
                }
                else if (step > 0.00000001)
                {
                    e.LocalizedValue = string.Format("{0:N2}uA", e.Value * 1000000);
                }
                else
                {
                    e.LocalizedValue = string.Format("{0:N0}nA", e.Value * 1000000000);
                }
            }
        }

        /// <summary>
        /// Removes all points from both series with updates suspended, so the chart redraws once
        /// instead of once per point. It then restores automatic secondary-axis scaling.
        /// </summary>
        private void FastChartClear()
        {
            chart.Series[0].Points.SuspendUpdates();
            chart.Series[1].Points.SuspendUpdates();
            // Removing from the end avoids shifting the remaining points on each removal.
            while (chart.Series[0].Points.Count > 0)
            {
                chart.Series[0].Points.RemoveAt(chart.Series[0].Points.Count - 1);
            }
            while (chart.Series[1].Points.Count > 0)
            {
                chart.Series[1].Points.RemoveAt(chart.Series[1].Points.Count - 1);
            }
            chart.Series[0].Points.ResumeUpdates();
            chart.Series[1].Points.ResumeUpdates();

            // Zeroing the ratio and setting the limits to NaN makes the next label pass recompute
            // the axis coupling from the new data.
            axis_ratio = 0;
            chart.ChartAreas[0].AxisY2.Minimum = Double.NaN;
            chart.ChartAreas[0].AxisY2.Maximum = Double.NaN;

            chart.ChartAreas[0].RecalculateAxesScale();
        }

        /// <summary>
        /// Worker loop. The command objects are created on this thread and are only used here, in
        /// UpdateValues.
        /// </summary>
        private void ThreadMethod()
        {
            basicCmd = new LanreLioBasicCmd(querySet);
            g2Cmd = new LanreLioG2Cmd(querySet);

            while (true)
            {
                // WaitOne returns true as soon as cancellation is signalled, so the loop both
                // paces polling at 300 ms and exits promptly.
                if (threadCreator.CancellationToken.WaitHandle.WaitOne(300))
                {
                    return;
                }

                UpdateValues();
            }
            // ReSharper disable once FunctionNeverReturns
        }

        /// <summary>
        /// Runs one recording cycle on the worker thread: trigger, wait, read settings, upload,
        /// validate, plot and save. Any validation failure returns before plotting and before the
        /// CSV is written.
        /// </summary>
        private void UpdateValues()
        {
            dynamic currentValues = null;
            dynamic chan2Values = null;

            // Without a matching device version nothing is queried.
            if (!querySet.VersionIsOK)
            {
                return;
            }

            try
            {
                // Let device update values only will querying is needed
                if (autoUpdate || singleSequenceStart || basicCmd.GetINT32Value(null, 0x5BCC, 1) == 0)
                {
                    singleSequenceStart = false;
                    // Writing 0 starts the sequence; the loop below polls every 100 ms until the
                    // value reads 2. Cancellation or a version change ends the wait without
                    // plotting.
                    basicCmd.SetINT32Value(null, 0x5BCC, 1, 0);
                    do
                    {
                        if (threadCreator.CancellationToken.WaitHandle.WaitOne(100))
                        {
                            return;
                        }
                        if (!querySet.VersionIsOK)
                        {
                            return;
                        }
                    }
                    while (basicCmd.GetINT32Value(null, 0x5BCC, 1) != 2);
                    chartSettings.NrOfPoints = basicCmd.GetINT32Value(null, 0x5BE0, 1);
                    chartSettings.Averaging = basicCmd.GetINT32Value(null, 0x5BE1, 1);
                    // For example, averaging 10 with a 1e-6 s sampling time gives 1e-5 s between
                    // plotted points.
                    chartSettings.PointToPointTime = chartSettings.Averaging * adcSmplingTime;

                    // LD Current
                    if (ldCurrentEnable)
                    {
                        SetUploadProgressText("Loading current values...");
                        // The upload is sized by the point count just read, and the check that
                        // follows rejects arrays of any other length.
                        currentValues = g2Cmd.GetBigData(null, 0x5BD6, 1, LanreLioG2Cmd.MeParType.Float, GraphUploadProgressUpdate, chartSettings.NrOfPoints);
                        SetUploadProgressText("Checking current values...");
                        if (!CheckLddChartData(currentValues, "Current"))
                        {
                            return;
                        }
                    }

                    // Ch2 values
                    if (ldChan2Enable)
                    {
                        SetUploadProgressText("Loading channel 2 values...");
                        chan2Values = g2Cmd.GetBigData(null, 0x5BD7, 1, LanreLioG2Cmd.MeParType.Float, GraphUploadProgressUpdate, chartSettings.NrOfPoints);
                        SetUploadProgressText("Checking channel 2 values...");
                        if (!CheckLddChartData(chan2Values, "PDCurrent"))
                        {
                            return;
                        }
                    }

                    // A disabled channel leaves its array null, so plotting skips that series and
                    // the CSV shows N/A for it.
                    if ((int?)dropGraphEnable.GetNewValue() == 1)
                    {
                        SetUploadProgressText("Plotting graph...");
                        Thread.Sleep(10);
                        // Invoke is synchronous, so the old points are gone before the first chunk
                        // is added.
                        Application.Current.Dispatcher.Invoke(
                            DispatcherPriority.ApplicationIdle,
                            new Action(
                            () =>
                            {
                                FastChartClear();
                            }));

                        // plottedPoints is captured by the lambda below and shared across
                        // successive dispatcher calls, so each call resumes where the last one
                        // stopped.
                        int plottedPoints = 0;
                        Stopwatch stopwatch = new Stopwatch();
                        while (plottedPoints < chartSettings.NrOfPoints)
                        {
                            GraphUploadProgressUpdate((100.0 / chartSettings.NrOfPoints) * plottedPoints);
                            Application.Current.Dispatcher.Invoke(
                                DispatcherPriority.ApplicationIdle,
                                new Action(
                                () =>
                                {
                                    stopwatch.Restart();
                                    chart.Series[0].Points.SuspendUpdates();
                                    chart.Series[1].Points.SuspendUpdates();
                                    // Each dispatcher call adds points for at most about 100 ms,
                                    // then returns control to the UI at ApplicationIdle priority.
                                    // This keeps the window responsive for large recordings and
                                    // lets the progress bar update between chunks.
                                    while (plottedPoints < chartSettings.NrOfPoints)
                                    {
                                        if (currentValues != null)
                                        {
                                            chart.Series[0].Points.AddXY(plottedPoints, (double)currentValues[plottedPoints]);
                                        }

                                        if (chan2Values != null)
                                        {
                                            chart.Series[1].Points.AddXY(plottedPoints, (double)chan2Values[plottedPoints]);
                                        }

                                        plottedPoints++;

                                        // The check runs after at least one point is added, so
                                        // every call makes progress.
                                        if (stopwatch.ElapsedMilliseconds > 100)
                                        {
                                            break;
                                        }
                                    }
                                    chart.Series[0].Points.ResumeUpdates();
                                    chart.Series[1].Points.ResumeUpdates();
                                }));

                        }
                        GraphUploadProgressUpdate(100);
                    }

                    // The file is written whether or not plotting was enabled.
                    SetUploadProgressText("Writing data to .csv file...");
                    WriteResultsToFile(currentValues, chan2Values);
                    SetUploadProgressText("Finished.");
                }
            }
            catch (ComCommandException ex)
            {
                TraceLog.Warn("Exception: {0}", ex.Message);
            }

        }

        /// <summary>
        /// Writes one semicolon-separated line per point: index, LD Current, PD Current, each
        /// followed by a semicolon, with N/A for a channel that was not uploaded.
        /// </summary>
        private void WriteResultsToFile(dynamic currentValues, dynamic chan2Values)
        {
            int updateCounter = 0;
            try
            {
                // The relative path resolves against the process working directory, and each
                // recording overwrites the previous file.
                using (StreamWriter outputFile = new StreamWriter("LddChartOutput.csv"))
                {
                outputFile.WriteLine("Point;LD Current;PD Current;");
                    for (int i = 0; i < chartSettings.NrOfPoints; i++)
                    {
                        outputFile.Write("{0};", i);
                        if (currentValues != null)
                        {
                            outputFile.Write("{0};", currentValues[i]);
                        }
                        else
                        {
                            outputFile.Write("N/A;");
                        }
                        if (chan2Values != null)
                        {
                            outputFile.Write("{0};", chan2Values[i]);
                        }
                        else
                        {
                            outputFile.Write("N/A;");
                        }
                        outputFile.WriteLine();

                        // Progress is reported at i = 100000, then 300000, 500000 and so on,
                        // because the counter is set one past the current block each time.
                        if (updateCounter < i / 100000)
                        {
                            updateCounter = (i / 100000) + 1;
                            GraphUploadProgressUpdate((100.0 / chartSettings.NrOfPoints) * i);
                        }
                    }
                }
                GraphUploadProgressUpdate(100);
            }
            catch (Exception ex)
            {
                // Write failures are only logged, so the recording cycle still reports "Finished."
                TraceLog.Warn("Exception while writing to LddChartOutput.csv: " + ex.Message);
            }
        }

        /// <summary>
        /// Accepts the upload only if it is a float array whose length matches the recorded point
        /// count and whose values are finite and within -1000 to 1000 inclusive. A null upload
        /// fails the type test.
        /// </summary>
        private bool CheckLddChartData(object receivedObject, string name)
        {
            if (!(receivedObject is float[] sensorValues))
            {
                TraceLog.Warn("The received {0} data is not a float[] array!", name);
                ShowGeneralErrorMessage();
                return false;
            }

            // Count() on an array gives its length.
            if (sensorValues.Count() != chartSettings.NrOfPoints)
            {
                TraceLog.Warn("The received {0} data does not contain the expected Nr. of points! Expected {1}; Received {2}", name, chartSettings.NrOfPoints, sensorValues.Count());
                ShowGeneralErrorMessage();
                return false;
            }

            for (int i = 0; i < sensorValues.Count(); i++)
            {
                float value = sensorValues[i];
                if (float.IsNaN(value))
                {
                    TraceLog.Warn("The received {0} data contains NaN at index {1}", name, i);
                    ShowGeneralErrorMessage();
                    return false;
                }

                if (float.IsInfinity(value))
                {
                    TraceLog.Warn("The received {0} data contains Infinity at index {1}", name, i);
                    ShowGeneralErrorMessage();
                    return false;
                }

                // Values of exactly 1000 or -1000 still pass.
                if (value > 1000)
                {
                    TraceLog.Warn("The received {0} data contains {1} at index {2}", name, value, i);
                    ShowGeneralErrorMessage();
                    return false;
                }

                if (value < -1000)
                {
                    TraceLog.Warn("The received {0} data contains {1} at index {2}", name, value, i);
                    ShowGeneralErrorMessage();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Posted asynchronously so the worker thread is not blocked by the modal message box.
        /// Turning auto update off stops the next poll from repeating a failing recording.
        /// </summary>
        private void ShowGeneralErrorMessage()
        {
            Application.Current.Dispatcher.BeginInvoke(
                DispatcherPriority.Normal,
                new Action(() =>
                {
                    autoUpdate = false;
                    CbAutoUpdate.IsChecked = false;
                    autoUpdate = false;
                    MessageBox.Show("The received data contains errors!\nCheck the trace for additional information.", Application.Current.MainWindow.Title);
                }));
        }

        /// <summary>
        /// Recomputes the displayed point spacing and total acquisition time from the values
        /// entered in the window, independent of the last recording.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (IsLoaded)
            {
                try
                {
                    object nrPointsObj = NrNrOfPoints.GetActualValue();
                    if (nrPointsObj == null)
                    {
                        return;
                    }

                    double nrOfPoints = NrNrOfPoints.GetActualValue();
                    // For example, 1000 points with averaging 10 give a point spacing of 1e-5 s
                    // and a total time of 0.01 s.
                    double averaging = (double)NrAveraging.GetActualValue() * adcSmplingTime;
                    double totalTime = nrOfPoints * averaging;
                    NrPointToPointTime.SetActualDynamicValue(averaging, false);
                    NrTotalAcqTime.SetActualDynamicValue(totalTime, false);
                }
                catch (Exception exc)
                {
                    // Any failure here also turns auto update off.
                    autoUpdate = false;
                    CbAutoUpdate.IsChecked = false;
                    TraceLog.Error("Unhandled Exception occurred in LDD Graph Dispatcher Timer :{0}", exc.Message);
                }
            }
        }

        private void BtnAutoUpdateClick(object sender, RoutedEventArgs e)
        {
            // A single shot triggers one recording on the next poll and turns auto update off. The
            // checkbox's Click handler does not run on a programmatic change, so the field is set
            // here too.
            singleSequenceStart = true;
            autoUpdate = false;
            CbAutoUpdate.IsChecked = false;
        }

        /// <summary>
        /// Click is raised only by user interaction, which is why code that unchecks the box
        /// programmatically also clears the field.
        /// </summary>
        private void CbAutoUpdate_Click(object sender, RoutedEventArgs e)
        {
            autoUpdate = CbAutoUpdate.IsChecked.GetValueOrDefault();
        }

        private void CbLdCurrentEn_Click(object sender, RoutedEventArgs e)
        {
            ldCurrentEnable = CbLdCurrentEn.IsChecked.GetValueOrDefault();
        }

        private void CbLdChan2En_Click(object sender, RoutedEventArgs e)
        {
            ldChan2Enable = CbLdChan2En.IsChecked.GetValueOrDefault();
        }

        /// <summary>
        /// Called from the worker thread; BeginInvoke posts the update without waiting for the UI
        /// thread.
        /// </summary>
        private void GraphUploadProgressUpdate(double progress)
        {
            Application.Current.Dispatcher.BeginInvoke(
                DispatcherPriority.Normal,
                new Action(() => GraphUploadProgress.Value = progress));
        }

        /// <summary>
        /// Same posting pattern as the progress bar, so status text appears in call order.
        /// </summary>
        private void SetUploadProgressText(string text)
        {
            Application.Current.Dispatcher.BeginInvoke(
               DispatcherPriority.Normal,
               new Action(() => txtGraphUploadProgressText.Text = text));
        }
    }
}
