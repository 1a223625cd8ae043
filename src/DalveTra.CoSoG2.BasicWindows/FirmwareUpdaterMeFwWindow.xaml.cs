/*
 * Drives a device firmware update from a window: a background thread polls the device's updater
 * status, progress and status-text counter, and a separate download thread streams a selected
 * .mefw file to the device in fixed-size pieces. The two threads coordinate only through the
 * shared firmwareUpdaterStatus field. The download thread writes the Activated request, but it
 * waits for the polling thread to report Activated before sending data, and it stops as soon as
 * the polled status changes. A reset request is recorded as a flag and carried out by the polling
 * thread on its next pass. All UI updates go to the application dispatcher through BeginInvoke.
 */
using DalveTra.Core.Diagnostics;
using DalveTra.Core.Threading;
using DalveTra.LanreLio.Core;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace DalveTra.CoSoG2.BasicWindows
{
    public partial class FirmwareUpdaterMeFwWindow : WindowBase, FirmwareUpdateHandler
    {
        /// <summary>
        /// The value -1 means that no status text has been fetched since start or since the
        /// connection was lost, so the next successful poll reads the text unless the device's
        /// counter itself is -1.
        /// </summary>
        private int StatusTextCounter = -1;
        private readonly ThreadCreator threadCreatorStatusUpdate;
        private ThreadCreator threadCreatorDownload;
        private readonly LanreLioQuerySet querySet;
        private readonly LanreLioBasicCmd basicCmd;
        private readonly LanreLioG2Cmd g2Cmd;
        private string selectedMeFwFile;
        /// <summary>
        /// Written by the polling thread and by ComLost, and read by the download thread and the
        /// public query methods, so it is the handshake between the threads.
        /// </summary>
        private FirmwareUpdaterStatus firmwareUpdaterStatus = FirmwareUpdaterStatus.Unknown;
        private readonly AutoResetEvent syncDownloadThread = new AutoResetEvent(false);
        /// <summary>
        /// Set by TriggerReset and consumed by CheckForReset on the polling thread, so the reset
        /// command is issued from the same thread as the status reads.
        /// </summary>
        private bool resetDeviceClicked;

        public FirmwareUpdaterMeFwWindow(LanreLioQuerySet querySet)
        {
            InitializeComponent();
            this.querySet = querySet;
            basicCmd = new LanreLioBasicCmd(querySet);
            g2Cmd = new LanreLioG2Cmd(querySet);

            // Polling starts as soon as the window is constructed and does not depend on the
            // window being shown.
            threadCreatorStatusUpdate = new ThreadCreator(StatusUpdateThread, "Firmware Updater, Status Update");
            threadCreatorStatusUpdate.Start();
        }

        private void StatusUpdateThread()
        {
            while (true)
            {
                if (firmwareUpdaterStatus == FirmwareUpdaterStatus.Activated)
                {
                    // Waiting on the token's handle instead of sleeping lets cancellation end the
                    // wait early; the 300 ms interval applies during an update so that progress
                    // and status changes are seen quickly.
                    threadCreatorStatusUpdate.CancellationToken.WaitHandle.WaitOne(300);
                }
                else
                {
                    threadCreatorStatusUpdate.CancellationToken.WaitHandle.WaitOne(2000);
                }

                if (threadCreatorStatusUpdate.CancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // The status is refreshed before the reset check, so a failed read has already set
                // the status to Unknown before any reset is attempted.
                UpdateStatusValues();
                CheckForReset();
            }
        }

        private void UpdateStatusValues()
        {
            if (querySet.IsReady)
            {
                try
                {
                    // The results are read back by position (0 counter, 1 status, 2 progress), so
                    // the order of this list must match the indexes used below.
                    List<LanreLioG2Cmd.BulkParElement> bulkParElementList = new()
                    {
                        new LanreLioG2Cmd.BulkParElement(9001, 1, LanreLioG2Cmd.MeParType.INT32, null), //StatusText Counter
                        new LanreLioG2Cmd.BulkParElement(9002, 1, LanreLioG2Cmd.MeParType.INT32, null), //Update Status
                        new LanreLioG2Cmd.BulkParElement(9003, 1, LanreLioG2Cmd.MeParType.INT32, null), //Update Progress
                    };

                    g2Cmd.BulkParRead(null, bulkParElementList);

                    firmwareUpdaterStatus = (FirmwareUpdaterStatus)bulkParElementList[1].Value;

                    SetUpdateProgress(bulkParElementList[2].Value);

                    // The status text is read only when the device's counter changes, so an Error
                    // status raises one message box per new text and not one per poll.
                    if (StatusTextCounter != bulkParElementList[0].Value)
                    {
                        StatusTextCounter = bulkParElementList[0].Value;

                        string statusText = ReadStatusTextTolerant();

                        SetStatusText(statusText);

                        if (firmwareUpdaterStatus == FirmwareUpdaterStatus.Error)
                        {
                            TraceLog.Error(statusText);
                            ShowErrorMessageBox(null);
                        }
                    }
                }
                catch (ComCommandException ex)
                {
                    TraceLog.Warn("Exception: {0}", ex.Message);
                    // A failed command is handled like a lost connection: the status becomes
                    // Unknown and the text counter is cleared so the text is read again later.
                    ComLost();
                }
            }
            else
            {
                ComLost();
            }

            // This also runs after ComLost, so the progress bars drop to zero when the connection
            // is lost. A total of 1 with position 0 gives 100.0 / 1 * 0 = 0 and keeps the division
            // defined.
            if (firmwareUpdaterStatus == FirmwareUpdaterStatus.Error || firmwareUpdaterStatus == FirmwareUpdaterStatus.Unknown || firmwareUpdaterStatus == FirmwareUpdaterStatus.Idle)
            {
                SetFileDownloadProgress(1, 0);
                SetUpdateProgress(0);
            }
        }

        /// <summary>
        /// Reads the status text as a string from parameter 9000. On a command failure it returns a
        /// fixed message instead of throwing, so the counter update in UpdateStatusValues still
        /// takes effect.
        /// </summary>
        private string ReadStatusTextTolerant()
        {
            object statusText;
            try
            {
                g2Cmd.GetBigData(null, 9000, 1, LanreLioG2Cmd.MeParType.STRING, out statusText);
            }
            catch (ComCommandException ex)
            {
                statusText = "Error during status text read!";
                TraceLog.Warn("Exception: {0}", ex.Message);
            }
            return (string)statusText;
        }

        private void ComLost()
        {
            firmwareUpdaterStatus = FirmwareUpdaterStatus.Unknown;
            // Shows "Connection lost!" only on the transition away from a known counter, so
            // repeated failed polls do not repost the text.
            if (StatusTextCounter != -1)
            {
                SetStatusText("Connection lost!");
            }
            StatusTextCounter = -1;
        }

        private void CheckForReset()
        {
            if (querySet.IsReady)
            {
                try
                {
                    if (resetDeviceClicked)
                    {
                        // The flag is cleared before the command is sent, so a reset that throws
                        // is not retried on later passes.
                        resetDeviceClicked = false;
                        basicCmd.ResetDevice(null);
                    }
                }
                catch (ComCommandException ex)
                {
                    TraceLog.Warn("Exception: {0}", ex.Message);
                    ComLost();
                }
            }
        }

        /// <summary>
        /// Runs on its own ThreadCreator thread. A cancellation or a status other than Activated
        /// ends it silently. Other exceptions show the generic error box and are rethrown.
        /// </summary>
        private void DownloadDataThread()
        {
            try
            {
                if (!querySet.IsReady)
                {
                    ShowErrorMessageBox("The Configuration Software must be connected to Start Firmware Update!");
                    return;
                }

                // Idle is only known from the polling thread, so a status still Unknown right
                // after connecting blocks the start here.
                if (firmwareUpdaterStatus != FirmwareUpdaterStatus.Idle)
                {
                    ShowErrorMessageBox("The 'Update Status' must be in Idle State to start the Firmware Update Process.\nYou may need to reset the device before!");
                    return;
                }

                //Start firmware Update Process
                basicCmd.SetINT32Value(null, 9010, 1, (int)FirmwareUpdaterStatus.Activated);

                //Wait for the Activated State
                Stopwatch sw = new();
                sw.Restart();
                // Polls every 100 ms for up to 5 s. While the status is not Activated the polling
                // thread reads only every 2000 ms, so the first poll that can see Activated may
                // come up to about 2 s after the request.
                while (true)
                {
                    Thread.Sleep(100);

                    if (threadCreatorDownload.CancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    if (firmwareUpdaterStatus == FirmwareUpdaterStatus.Activated)
                    {
                        break;
                    }

                    if (sw.Elapsed.TotalSeconds > 5)
                    {
                        throw new TimeoutException($"Activation timeout! Current firmwareUpdaterStatus: {firmwareUpdaterStatus}");
                    }
                }

                //Download the data
                byte[] data = new byte[LanreLioG2Cmd.FirmwarePieceSize];

                using (BinaryReader binReader = new(File.Open(selectedMeFwFile, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    int numRead;
                    // Each pass sends one piece. A short read ends the loop: with a piece size N,
                    // a 2.5N file is sent as N, N and 0.5N bytes. A 2N file ends with a third pass
                    // that reads and sends 0 bytes.
                    do
                    {
                        if (threadCreatorDownload.CancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

                        // The device leaving Activated, for example by reporting Error, stops the
                        // transfer without the generic message box. The Error status text is
                        // reported by the polling thread instead.
                        if (firmwareUpdaterStatus != FirmwareUpdaterStatus.Activated)
                        {
                            return;
                        }

                        numRead = binReader.Read(data, 0, data.Length);

                        g2Cmd.DownloadFirmwareData(null, data, numRead);

                        // Progress is based on the stream position, so after the first piece of a
                        // 4N file the bar shows 100.0 / 4N * N = 25.
                        SetFileDownloadProgress(binReader.BaseStream.Length, binReader.BaseStream.Position);

                    } while (numRead >= data.Length);
                }
            }
            catch
            {
                ShowErrorMessageBox(null);
                throw;
            }
            finally
            {
                // Runs on every exit, early returns included, so TriggerBootloaderStart can start
                // a new download afterwards.
                threadCreatorDownload = null;
            }
        }
        private void btnSelectFileClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new()
            {
                Filter = "Dalvato Engineering Firmware (.mefw)|*.mefw"
            };

            if (dlg.ShowDialog() == true)
            {
                selectedMeFwFile = dlg.FileName;

                // The Start button is enabled only after a file has been picked, so the button
                // path does not start a download without a path.
                btnStartUpdate.IsEnabled = true;
            }
        }

        private void btnStartUpdateClick(object sender, RoutedEventArgs e)
        {
            TriggerBootloaderStart(selectedMeFwFile);
        }

        /// <summary>
        /// Starts the download of a *.mefw file, as the Start Update button does; call it on a thread
        /// with a ThreadMaster (the UI thread or a ThreadCreator thread).
        /// </summary>
        public void TriggerBootloaderStart(string filePath)
        {
            // A call made while a download thread still exists is ignored, and filePath is then
            // not stored.
            if (threadCreatorDownload == null)
            {
                selectedMeFwFile = filePath;
                threadCreatorDownload = new ThreadCreator(DownloadDataThread, "Firmware Updater, download");
                threadCreatorDownload.Start();
            }
        }

        public FirmwareUpdaterStatus GetStatusInformation()
        {
            return firmwareUpdaterStatus;
        }

        /// <summary>
        /// Reads version (e.g. 1.42), revision and branch id with ?VI; false without a connection or answer.
        /// </summary>
        public bool ReadFirmwareInformation(out float version, out int revision, out int? branchId)
        {
            version = 0;
            revision = 0;
            branchId = null;
            if (querySet.IsReady)
            {
                try
                {
                    var info = basicCmd.GetFirmwareVersionInfo(null);
                    // The device reports the version in hundredths, so a raw value of 142 gives
                    // 1.42.
                    version = info.Version / 100f;
                    revision = info.Revision;
                    branchId = info.BranchId;
                    return true;
                }
                catch (ComCommandException ex)
                {
                    TraceLog.Warn("Exception: {0}", ex.Message);
                }
            }
            // Reached when the device is not connected or the command failed, and the outputs keep
            // their reset values of 0, 0 and null.
            return false;
        }

        /// <summary>
        /// Ready to take a firmware file as DownloadDataThread requires it (Idle); null while the
        /// status is unknown.
        /// </summary>
        public bool? IsFlashReady()
        {
            // Unknown maps to null so that callers can tell "not connected or no answer yet" apart
            // from "connected but busy".
            if (firmwareUpdaterStatus == FirmwareUpdaterStatus.Unknown)
            {
                return null;
            }
            return firmwareUpdaterStatus == FirmwareUpdaterStatus.Idle;
        }

        private void SetStatusText(string text)
        {
            TraceLog.Info(text);

            // Called from worker threads, so the control update is queued on the UI dispatcher and
            // the caller does not wait for it.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                txtStatus.Text = text;
            }));
        }
        private void SetFileDownloadProgress(long totalBytes, long position)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // Scales the position to a 0 to 100 value; for example, 512 of 2048 bytes gives
                // 25.
                progFileDownload.Value = 100.0 / totalBytes * position;
            }));
        }
        private void SetUpdateProgress(int progress)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                progUpdate.Value = progress;
            }));
        }

        private void ShowErrorMessageBox(string message)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // A null message selects the generic update-failure text, which the catch in
                // DownloadDataThread and the Error path in UpdateStatusValues use.
                if (message == null)
                {
                    message = "An unexpected error occurred during the Firmware Update process!\nPlease check the Trace and the Update Status for additional information.\n\nYou may need to Reset your system to release the error condition!";
                }

                MessageBox.Show(message, Application.Current.MainWindow.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }));
        }

        private void btnResetDevice(object sender, RoutedEventArgs e)
        {
            TriggerReset();
        }

        /// <summary>
        /// Resets only when connected, and the reset itself waits for the next polling pass, up to
        /// 300 ms or 2000 ms later.
        /// </summary>
        public void TriggerReset()
        {
            if (querySet.IsReady)
            {
                resetDeviceClicked = true;
            }
            else
            {
                ShowErrorMessageBox("The Configuration Software must be connected to reset the Device!");
            }
        }
    }
}
