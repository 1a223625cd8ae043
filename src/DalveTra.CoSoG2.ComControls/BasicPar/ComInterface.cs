/*
 * Runs a background worker that reads parameter values from a device through a query set, writes
 * changed values back, and hands the results to the WPF dispatcher. The constructor collects the
 * BasicParBase controls of the sibling set and starts a dedicated thread and a 333 ms timer. The
 * thread waits on five handles and runs a two-state loop. In Reset it reads metadata. In Running
 * it reads values on each timer tick or read-config trigger and sends any pending write config. A
 * failure or a connection-ready-false signal sends it back to Reset and raises OnConnectionLost.
 * UI updates are queued with Dispatcher.BeginInvoke, and completion events are raised on Task.Run.
 */
using DalveTra.Core.Diagnostics;
using DalveTra.Core.Threading;
using DalveTra.LanreLio.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Timers;

namespace DalveTra.CoSoG2.ComControls.BasicPar
{
    public class ComInterface
    {
        /// <summary>
        /// Owns the worker thread; its cancellation token is handle 0 of the wait and is also
        /// polled inside the long per-item loops.
        /// </summary>
        private ThreadCreator threadCreator;
        private LanreLioQuerySet querySet;
        /// <summary>
        /// The three command objects are created on the worker thread in ThreadMethod, not in the
        /// constructor.
        /// </summary>
        private LanreLioBasicCmd basicCmd;
        private LanreLioG2Cmd g2Cmd;
        private ExtendedCommands extendedCmd;

        private SynchronizeSiblings synchronizeSiblings;
        /// <summary>
        /// A snapshot taken in the constructor; controls added to the sibling set later are not
        /// polled.
        /// </summary>
        private List<BasicParBase> basicParItems;

        /// <summary>
        /// Set when any item answers metadata with server code 5; while set,
        /// IsInitializedAfterConnect is never raised to true.
        /// </summary>
        private bool someMetaDataCouldNotBeLoaded;

        public delegate void NewMonitorValuesDelegate(List<LanreLioG2Cmd.BulkParElement> bulkElements);

        /// <summary>
        /// Static, so it is shared by every instance. It drops to false on every reset and goes
        /// back to true at the end of a Running iteration that completed.
        /// </summary>
        public static bool IsInitializedAfterConnect = false;

        /// <summary>
        /// Each event starts with an empty handler so it can be raised without a null check.
        /// </summary>
        public static event Action OnWriteConfigSuccess = () => { };
        public static event Action OnMetaDataRead = () => { };
        public static event Action OnConnectionLost = () => { };
        public static event Action OnReadConfigCompleted = () => { };
        public static event NewMonitorValuesDelegate OnNewMonitorValues = (List <LanreLioG2Cmd.BulkParElement> d) => { };

        /// <summary>
        /// Handle 4 of the wait. Several TriggerReadConfig calls made before the thread wakes
        /// collapse into a single read.
        /// </summary>
        private static AutoResetEvent readAllParameters = new AutoResetEvent(false);

        /// <summary>
        /// If the thread is still in Reset, the signal is consumed by a metadata attempt and no
        /// full read follows.
        /// </summary>
        public static void TriggerReadConfig()
        {
            readAllParameters.Set();
        }

        private AutoResetEvent timer333msEvent = new AutoResetEvent(false);

        internal ComInterface(LanreLioQuerySet querySet, SynchronizeSiblings syncSiblings)
        {
            this.synchronizeSiblings = syncSiblings;
            this.basicParItems = synchronizeSiblings.MainComControls.OfType<BasicParBase>().ToList();

            this.querySet = querySet;
            // The thread is started before the timer exists, so its first wakes come only from the
            // other handles.
            this.threadCreator = new ThreadCreator(this.ThreadMethod, "ComControls.BasicPar");
            this.threadCreator.Start();

            // initialize timer
            System.Timers.Timer timer = new System.Timers.Timer(333.0);
            // Elapsed fires on a pool thread and only sets the event, so ticks that arrive while
            // the loop is busy merge into one wake.
            timer.Elapsed += (object sender, ElapsedEventArgs e) => { this.timer333msEvent.Set(); };
            timer.AutoReset = true;
            timer.Enabled = true;
        }

        private void ThreadMethod()
        {
            // Set from the query set's OnConnectionReadyFalse handler; it is handle 3 of the wait.
            AutoResetEvent connectionReadyFalseEvent = new AutoResetEvent(false);

            // main thread loop control builder
            RunStates runState = RunStates.Reset;

            // Runs once on the worker thread before any metadata is read, so every item has a
            // concrete update policy before the first filter uses it.
            InitializeDefaultSettings();

            basicCmd = new LanreLioBasicCmd(querySet);
            g2Cmd = new LanreLioG2Cmd(querySet);
            extendedCmd = new ExtendedCommands(querySet);

            querySet.OnConnectionReadyFalse += () => { connectionReadyFalseEvent.Set(); };

            // statistic test
            Stopwatch stopwatchPeriodeCheck = new Stopwatch();

            while (true)
            {
                // WaitAny returns the lowest signaled index and resets only that handle.
                // Cancellation therefore wins over everything. If the timer (2) and a read-config
                // trigger (4) are both set, the tick is handled now and the trigger stays set for
                // the next pass.
                int eventWaitState = WaitHandle.WaitAny(new WaitHandle[] { threadCreator.CancellationToken.WaitHandle, BasicParBase.WriteConfig.Event, this.timer333msEvent, connectionReadyFalseEvent, readAllParameters });

                // thread cancellation
                if (eventWaitState == 0)
                {
                    break;
                }

                switch (runState)
                {
                    // Any wake, including a plain timer tick, retries the version check and the
                    // metadata read. A device that is not ready is therefore polled again about
                    // every 333 ms.
                    case RunStates.Reset:
                        // check for com version supporting our needs
                        if (!querySet.VersionIsOK)
                        {
                            continue;
                        }

                        // read parameter configurations 
                        this.someMetaDataCouldNotBeLoaded = false;
                        // Returns false when the query set is not ready, on cancellation, or on a
                        // server error other than code 5.
                        if (!ReadMetaDataFromDevice())
                        {
                            continue;
                        }

                        // initialize thread
                        runState = RunStates.Running;

                        // statistic test
                        stopwatchPeriodeCheck.Restart();

                        // The wake that finishes the reset reads no values; the first values are
                        // read on the next wake.
                        continue;

                    case RunStates.Running:
                        break;

                    default:
                        continue;
                }

                // connection state changed
                if (eventWaitState == 3)
                {
                    // initiate reset of thread sequence
                    runState = RunStates.Reset;
                    IsInitializedAfterConnect = false;
                    // Raised synchronously on the worker thread, so the loop waits for the
                    // handlers to return.
                    OnConnectionLost();
                    continue;
                }

                // process input values
                if (eventWaitState == 2 || eventWaitState == 4)
                {
                    // statistic test
                    if (stopwatchPeriodeCheck.ElapsedMilliseconds > 500)
                    {
                        TraceLog.Verbose("stopwatchPeriodeCheck: {0}ms", stopwatchPeriodeCheck.ElapsedMilliseconds);
                    }
                    stopwatchPeriodeCheck.Restart();

                    // set up filter
                    bool ignoreUpdatePolicy = false;
                    // Only a read-config trigger also reads items with the Once policy; timer
                    // ticks read only the other items.
                    if (eventWaitState == 4)
                    {
                        ignoreUpdatePolicy = true;
                    }

                    // read cyclic parameter values
                    if (!(UpdateByteArrayValues(ignoreUpdatePolicy) && UpdateLatin1Values(ignoreUpdatePolicy) && UpdateNormalValues(ignoreUpdatePolicy)))
                    {
                        // initiate reset of thread sequence
                        runState = RunStates.Reset;
                        // Reached when any reader fails. The && chain short-circuits: a byte-array
                        // failure skips the string and bulk reads, and a string failure skips the
                        // bulk read.
                        IsInitializedAfterConnect = false;
                        OnConnectionLost();
                        continue;
                    }
                }

                // process output values
                if (BasicParBase.WriteConfig.IsTriggeredSetRunning())
                {
                    // Checked on every Running wake whatever handle fired, so a pending write is
                    // picked up by the next tick at the latest. The state is set back to idle even
                    // when the write failed.
                    bool result = WriteConfig();
                    BasicParBase.WriteConfig.SetIdleIfRunning();

                    if (!result)
                    {
                        // initiate reset of thread sequence
                        runState = RunStates.Reset;
                        IsInitializedAfterConnect = false;
                        OnConnectionLost();

                        // Called from the worker thread, after the loop has already returned to
                        // Reset.
                        Registration.ShowMessage("Write Config failed", MessageBoxImage.Error);
                        continue;
                    }
                }

                if (!this.someMetaDataCouldNotBeLoaded)
                {
                    // Reached only when no branch above restarted the loop.
                    IsInitializedAfterConnect = true;
                }
            }
        }

        // for special parameters existing in all types of devices as defined within this application
        void InitializeDefaultSettings()
        {
            // Only items left at Default are changed; an explicit policy is kept. A monitor
            // becomes Cyclic. Any other item becomes Once and is hidden from the graph, so it is
            // read only after a read-config trigger.
            foreach (BasicParBase parItem in this.basicParItems.Where(parItem => parItem.UpdatePolicy == ParUpdatePolicy.Default))
            {
                parItem.UpdatePolicy = parItem.ParIsMonitor ? ParUpdatePolicy.Cyclic : ParUpdatePolicy.Once;

                if (parItem.UpdatePolicy == ParUpdatePolicy.Once)
                {
                    parItem.ShowInGraphVisibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Queries each item's metadata one by one. For C_STRING and BYTEARRAY items, the current
        /// value is fetched separately with GetBigData and stored on MetaData.Value. Code 5 marks
        /// the item and goes on; any other ComCommandException aborts with false. On success the
        /// metadata is handed to the UI thread.
        /// </summary>
        private bool ReadMetaDataFromDevice()
        {
            if (!querySet.IsReady)
            {
                return false;
            }

            foreach (BasicParBase parItem in this.basicParItems)
            {
                // Polled per item so that shutdown does not wait for the remaining device queries.
                if (threadCreator.CancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                // read meta data first
                try
                {
                    // Cleared before each query so that an item that was unsupported before is
                    // tried again on every reconnect.
                    parItem.MetaDataCouldNotBeLoaded = false;
                    // MetaData is replaced on every reconnect. It stays null for an item that failed
                    // with code 5 on the first connect, so the filters below test that flag first.
                    parItem.MetaData = g2Cmd.GetMetaData(null, parItem.MeParID, parItem.MeParInst);

                    // read big configs
                    if (parItem.MetaData.Type == LanreLioG2Cmd.MeParType.C_STRING || parItem.MetaData.Type == LanreLioG2Cmd.MeParType.BYTEARRAY)
                    {
                        parItem.MetaData.Value = g2Cmd.GetBigData(null, parItem.MeParID, parItem.MeParInst, parItem.MetaData.Type);
                    }
                }
                catch (ComCommandException ex)
                {
                    // In a software that hides a lot of parameters it can happen that the device flagged is not supporting it.
                    if (ex.InnerException is LanreLioQuerySet.ServerException && ((LanreLioQuerySet.ServerException)ex.InnerException).ServerErrorCode == 5)
                    {
                        parItem.MetaDataCouldNotBeLoaded = true;
                        // Tells ThreadMethod to keep IsInitializedAfterConnect false for this
                        // connection.
                        this.someMetaDataCouldNotBeLoaded = true;
                        TraceLog.Warn("Exception: {0}", ex.Message);
                    }
                    else
                    {
                        TraceLog.Error("Exception: {0}", ex.Message);
                        // The loop stays in Reset and the whole read is retried on the next wake.
                        return false;
                    }
                }
            }

            SetAllMetaData();

            return true;
        }

        // normal parameter
        private bool UpdateNormalValues(bool ignoreUpdatePolicy)
        {
            // Builds one bulk request from every item with loaded metadata that is not a string or
            // byte array. The item is passed as parent so each value can be routed back to its
            // control. With ignoreUpdatePolicy false, Once items are left out; with true, all of
            // them are included.
            if (!querySet.IsReady)
            {
                return false;
            }

            List<LanreLioG2Cmd.BulkParElement> bulkElements = this.basicParItems
                .Where(p => !p.MetaDataCouldNotBeLoaded && p.MetaData.Type != LanreLioG2Cmd.MeParType.C_STRING && p.MetaData.Type != LanreLioG2Cmd.MeParType.BYTEARRAY && (ignoreUpdatePolicy || p.UpdatePolicy != ParUpdatePolicy.Once))
                .Select(parItem => new LanreLioG2Cmd.BulkParElement(parItem.MeParID, parItem.MeParInst, parItem.MetaData.Type, parItem)).ToList();

            try
            {
                // The elements' Value fields are read after this call, both by the event handlers
                // and by the UI update.
                g2Cmd.BulkParRead(null, bulkElements);
            }
            catch (ComCommandException ex)
            {
                TraceLog.Warn("Exception: {0}", ex.Message);
                return false;
            }

            // Raised on the worker thread with the same list that is then queued to the
            // dispatcher.
            OnNewMonitorValues(bulkElements);

            // The policy flag doubles as the marker that this read came from a read-config
            // trigger.
            SetActualValueToGraphicalElementPeriodic(bulkElements, ignoreUpdatePolicy);

            return true;
        }

        // string parameter
        private bool UpdateLatin1Values(bool ignoreUpdatePolicy)
        {
            // Sends one GetBigData call per string item. The first error stops the remaining items
            // and returns false.
            if (!querySet.IsReady)
            {
                return false;
            }

            foreach (BasicParBase parItem in this.basicParItems.Where(p => !p.MetaDataCouldNotBeLoaded && p.MetaData.Type == LanreLioG2Cmd.MeParType.C_STRING && (ignoreUpdatePolicy || p.UpdatePolicy != ParUpdatePolicy.Once)))
            {
                try
                {
                    if (threadCreator.CancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    string value = g2Cmd.GetBigData(null, parItem.MeParID, parItem.MeParInst, LanreLioG2Cmd.MeParType.C_STRING);
                    SetActualValueToGraphicalElement(parItem, value);
                }
                catch (ComCommandException ex)
                {
                    TraceLog.Warn("Exception: {0}", ex.Message);
                    return false;
                }
            }

            return true;
        }

        // byte array parameter
        private bool UpdateByteArrayValues(bool ignoreUpdatePolicy)
        {
            // Same pattern as the string reader, but for byte-array items. It runs first in the
            // caller's chain.
            if (!querySet.IsReady)
            {
                return false;
            }

            foreach (BasicParBase parItem in this.basicParItems.Where(p => !p.MetaDataCouldNotBeLoaded && p.MetaData.Type == LanreLioG2Cmd.MeParType.BYTEARRAY && (ignoreUpdatePolicy || p.UpdatePolicy != ParUpdatePolicy.Once)))
            {
                try
                {
                    if (threadCreator.CancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    byte[] value = g2Cmd.GetBigData(null, parItem.MeParID, parItem.MeParInst, LanreLioG2Cmd.MeParType.BYTEARRAY);
                    SetActualValueToGraphicalElement(parItem, value);
                }
                catch (ComCommandException ex)
                {
                    TraceLog.Warn("Exception: {0}", ex.Message);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sends each non-monitor item whose new value differs from its actual value and whose
        /// metadata loaded. WRITABLE items go through SetBigData or SetValue depending on type;
        /// other items go through SetMeValue. On an exception, no flash save is triggered and no UI
        /// update is queued.
        /// </summary>
        private bool WriteConfig()
        {
            if (!querySet.IsReady)
            {
                return false;
            }

            // Collects the items that were sent, so the UI can copy their new values into their
            // actual values.
            List<BasicParBase> writeConfigItems = new List<BasicParBase>();

            try
            {
                bool paramaterSaveToFlashNeeded = false;

                foreach (BasicParBase parItem in this.basicParItems)
                {
                    if (threadCreator.CancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    // write parameter if not a monitor, known to the device and its value is changed
                    if (!parItem.ParIsMonitor && parItem.ActualIsUnequalNew && !parItem.MetaDataCouldNotBeLoaded)
                    {
                        if (parItem.MetaData.Flags.HasFlag(LanreLioG2Cmd.MeParFlags.WRITABLE))
                        {
                            // writable parameter
                            if (parItem.MetaData.Type == LanreLioG2Cmd.MeParType.C_STRING || parItem.MetaData.Type == LanreLioG2Cmd.MeParType.BYTEARRAY)
                            {
                                g2Cmd.SetBigData(null, parItem.MeParID, parItem.MeParInst, parItem.MetaData.Type, parItem.ParNew);
                            }
                            else
                            {
                                g2Cmd.SetValue(null, parItem.MeParID, parItem.MeParInst, parItem.MetaData.Type, parItem.ParNew);
                            }
                        }
                        else
                        {
                            // special case ME parameter that must be set with parameters external to the device
                            TraceLog.Info("ME Value Set. MeParID: {0}.{1}", parItem.MeParID, parItem.MeParInst);
                            extendedCmd.SetMeValue(null, parItem.MeParID, parItem.MeParInst, parItem.MetaData.Type, parItem.ParNew);
                        }

                        writeConfigItems.Add(parItem);

                        // For example, if one VOLATIL item and one other item are written, the
                        // single save call after the loop still runs once.
                        if (!parItem.MetaData.Flags.HasFlag(LanreLioG2Cmd.MeParFlags.VOLATIL))
                        {
                            paramaterSaveToFlashNeeded = true;
                        }
                    }
                }

                if (paramaterSaveToFlashNeeded)
                {
                    basicCmd.TriggerParameterSaveToFlash(null);
                }

                SetActualValueToGraphicalElementWriteConfig(writeConfigItems);
            }
            catch (ComCommandException ex)
            {
                TraceLog.Warn("Exception: {0}", ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The value is dynamic, so a string or byte[] picks the matching SetActualValue overload
        /// at run time. BeginInvoke returns at once, so the worker does not wait for the UI.
        /// </summary>
        private void SetActualValueToGraphicalElement(BasicParBase element, dynamic value)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                element.SetActualValue(value, false);
            }));
        }

        private void SetActualValueToGraphicalElementPeriodic(List<LanreLioG2Cmd.BulkParElement> bulkElements, bool readConfig)
        {
            // Values are applied in list order on the UI thread.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                foreach (var bulkElement in bulkElements)
                {
                    ((BasicParBase)bulkElement.Parent).SetActualValue(bulkElement.Value, false);
                }

                if (readConfig)
                {
                    // Queued only after all values are applied, so handlers see the updated
                    // controls. Task.Run keeps the handlers off the dispatcher.
                    Task.Run(() => OnReadConfigCompleted());
                }
            }));
        }

        /// <summary>
        /// ParNew is read on the UI thread when the action runs, not when the write was sent.
        /// </summary>
        private void SetActualValueToGraphicalElementWriteConfig(List<BasicParBase> elements)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                foreach (BasicParBase element in elements)
                {
                    if (!element.MetaDataCouldNotBeLoaded)
                    {
                        element.SetActualValue(element.ParNew, true);
                    }
                }

                // Raised only through this path, after a write pass that threw no
                // ComCommandException.
                Task.Run(() => OnWriteConfigSuccess());
            }));
        }

        private void SetAllMetaData()
        {
            // Reads each item's MetaData on the UI thread and skips items marked as unsupported.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                foreach (BasicParBase element in this.basicParItems)
                {
                    if (!element.MetaDataCouldNotBeLoaded)
                    {
                        element.SetMetaData(element.MetaData);
                    }
                }

                // Raised once per successful metadata read, so once per reset.
                Task.Run(() => OnMetaDataRead());
            }));
        }

        // main thread loop control enumerations
        private enum RunStates
        {
            /// <summary>
            /// Waiting for a supported version and a complete metadata read.
            /// </summary>
            Reset,
            /// <summary>
            /// Reading values on ticks and triggers and sending pending write configs.
            /// </summary>
            Running
        }
    }
}
