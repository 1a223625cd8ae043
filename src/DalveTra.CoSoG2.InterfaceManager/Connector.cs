/*
 * Reads connection settings from startup arguments into LiveConnectionCriteria, then runs a
 * background thread that keeps trying to reach a device over FTDI, Ethernet or a serial port. Once
 * connected, the thread watches the link until it drops, is cancelled or the device reboots.
 * StartConnecting blocks until that thread has built the shared LanreLioQuerySet, so QuerySet is
 * set by the time it returns. The connectors and basicCmd all work through that one query set, and
 * each connector plugs its own physical channel into it. CheckConnectedDevice then checks the
 * firmware version and drives the status bar through StatusHandler, and cancelling the thread's
 * token stops both polling loops within about 300 ms.
 */
using DalveTra.CoSoG2.InterfaceManager.ConnectionCriteria;
using DalveTra.CoSoG2.InterfaceManager.StatusBarInfo;
using DalveTra.Core.Diagnostics;
using DalveTra.Core.StartupHelper;
using DalveTra.Core.Threading;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.PhyWrapper;
using DalveTra.WpfCore.Controls;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace DalveTra.CoSoG2.InterfaceManager
{
    public class Connector
    {
        /// <summary>
        /// Shared with the FTDI connector and the window elements; CheckConnectedDevice reads its
        /// interface state back to tell when parameter loading is still pending.
        /// </summary>
        private StatusHandler statusHandler = new StatusHandler();

        /// <summary>
        /// Accepted firmware range, compared with the device version in CheckConnectedDevice;
        /// versions are floats such as 2.15, derived from the device's integer version divided by
        /// 100.
        /// </summary>
        public float FirmwareVersionMin { get; set; }
        public float FirmwareVersionMax { get; set; }
        /// <summary>
        /// Firmware below FirmwareVersionMin but inside this range gets the OnlyFirmwareUpdater
        /// status instead of TooOld; the minimum can also come from the InterfaceManager
        /// FirmwareVersionFwUpdaterMin startup argument.
        /// </summary>
        public float FirmwareVersionFwUpdaterMin { get; set; }
        public float FirmwareVersionFwUpdaterMax { get; set; }

        /// <summary>
        /// Connection settings shared by the UI, the startup arguments and the worker thread; the
        /// Use flags of Ftdi, Ethernet and Serial pick the transport, and CancelCurrentConnection
        /// lets another thread end the current session.
        /// </summary>
        public CriteriaParameters LiveConnectionCriteria = new CriteriaParameters();

        private LanreLioQuerySet _QuerySet;
        private LanreLioBasicCmd basicCmd;
        private FtdiDiscovererAndConnector ftdiDiscovererAndConnector;
        private EthernetConnector ethernetConnector;

        /// <summary>
        /// Polled while the status is LoadingParameters; with no subscriber the parameters count as
        /// loaded at once, and with several subscribers only the last one's return value counts.
        /// </summary>
        public event Func<bool> AreParameterLoadedCheck;

        public LanreLioQuerySet QuerySet
        {
            get { return _QuerySet; }
            private set { _QuerySet = value; }
        }

        /// <summary>
        /// Hands the window elements to the status handler and to the criteria control handler,
        /// which also receives LiveConnectionCriteria.
        /// </summary>
        public void CollectAllWindowElements()
        {
            statusHandler.CollectAllWindowElements();

            DalveTra.CoSoG2.InterfaceManager.ConnectionCriteria.CriteriaUserControlHandler.CollectAllgraphicalElementsAndSetData(LiveConnectionCriteria);
        }

        private ThreadCreator threadCreator;

        /// <summary>
        /// Signalled by the worker thread once QuerySet and the connectors exist; StartConnecting
        /// waits on it.
        /// </summary>
        private AutoResetEvent querySetIsInitialized = new AutoResetEvent(false);

        /// <summary>
        /// Arguments are read before the thread starts, so the first connection attempt already
        /// sees them. The cancellation callback sets CancelCurrentConnection and clears the query
        /// set's ready flag, which makes the loop in CheckConnectedDevice leave on its next pass.
        /// The final wait keeps callers from seeing a null QuerySet.
        /// </summary>
        public void StartConnecting()
        {
            ReadAppStartupArguments();

            threadCreator = new ThreadCreator(ThreadMethod, "Interface Connector");
            threadCreator.Start();
            threadCreator.CancellationToken.Register(() =>
            {
                LiveConnectionCriteria.CancelCurrentConnection = true;
                QuerySet.SetIsReady(false);
            });

            querySetIsInitialized.WaitOne();
        }

        /// <summary>
        /// Each argument is looked up by group and key and applied only when present. Integer
        /// values that fail to parse are ignored, while FirmwareVersionFwUpdaterMin and
        /// IgnoreBranchId use Parse and throw on bad text. Order matters: a Speed key is read after
        /// LowSpeed and HighSpeed and overrides both.
        /// </summary>
        private void ReadAppStartupArguments()
        {
            string firmwareVersionFwUpdaterMin = StartupArgumentHandler.Arguments.FirstOrDefault(p => p.Argument == "InterfaceManager" && p.Param.Key == "FirmwareVersionFwUpdaterMin").Param.Value;
            if (firmwareVersionFwUpdaterMin != null)
            {
                FirmwareVersionFwUpdaterMin = float.Parse(firmwareVersionFwUpdaterMin);
            }

            string ignoreBranchIdString = StartupArgumentHandler.Arguments.FirstOrDefault(p => p.Argument == "InterfaceManager" && p.Param.Key == "IgnoreBranchId").Param.Value;
            if (ignoreBranchIdString != null)
            {
                if (bool.Parse(ignoreBranchIdString))
                {
                    // A null BranchId makes EthernetConnector skip its branch ID check.
                    LiveConnectionCriteria.General.BranchId = null;
                }
            }

            string addrString = StartupArgumentHandler.Arguments.FirstOrDefault(p => p.Argument == "Connection" && p.Param.Key == "DevAddr").Param.Value;
            if (addrString != null)
            {
                if (byte.TryParse(addrString, out byte addr))
                {
                    LiveConnectionCriteria.General.DeviceAddress = addr;
                    LiveConnectionCriteria.General.DeviceAddressUse = true;
                }
            }

            string deviceSerialString = StartupArgumentHandler.Arguments.FirstOrDefault(p => p.Argument == "Connection" && p.Param.Key == "DevSerialNr").Param.Value;
            if (deviceSerialString != null)
            {
                if (int.TryParse(deviceSerialString, out int deviceSerial))
                {
                    LiveConnectionCriteria.General.DeviceSerialNumber = deviceSerial;
                    LiveConnectionCriteria.General.DeviceSerialNumberUse = true;
                }
            }

            //currently, either TCP or serial is used, these two settings are considered mutually exclusive
            string ipString = StartupArgumentHandler.Arguments.FirstOrDefault(p => p.Argument == "Ethernet" && p.Param.Key == "IP").Param.Value;
            // Choosing Ethernet turns FTDI off. If a serial port name is also given, Serial.Use
            // becomes true as well, but ThreadMethod tests Ethernet before Serial, so Ethernet is
            // used.
            if (ipString != null)
            {
                // If Port fails to parse, an error is logged and the default 50000 stays.
                int port = 50000; // default
                string portString = StartupArgumentHandler.Arguments.FirstOrDefault(p => p.Argument == "Ethernet" && p.Param.Key == "Port").Param.Value;
                if (portString != null)
                {
                    if (!int.TryParse(portString, out port))
                    {
                        port = 50000; // default
                        TraceLog.Error("Cannot parse the /Ethernet -Port=xxx argument");
                    }
                }

                LiveConnectionCriteria.Ethernet.Port = port;
                LiveConnectionCriteria.Ethernet.Host = ipString;
                LiveConnectionCriteria.Ethernet.Use = true;
                LiveConnectionCriteria.Ftdi.Use = false;
            }

            string ftdiSerialNumberString = StartupArgumentHandler.Arguments.FirstOrDefault(p => p.Argument == "Ftdi" && p.Param.Key == "SerialNr").Param.Value;
            if (ftdiSerialNumberString != null)
            {
                LiveConnectionCriteria.Ftdi.SerialNumber = ftdiSerialNumberString;
                LiveConnectionCriteria.Ftdi.SerialNumberUse = true;
            }

            string ftdiSpeedLow = StartupArgumentHandler.Arguments.FirstOrDefault(p => p.Argument == "Ftdi" && p.Param.Key == "LowSpeed").Param.Value;
            if (ftdiSpeedLow != null)
            {
                if (int.TryParse(ftdiSpeedLow, out int ftdiSpeed))
                {
                    LiveConnectionCriteria.Ftdi.SpeedChangeLow = ftdiSpeed;
                    LiveConnectionCriteria.Ftdi.SpeedChangeUse = true;
                }
            }

            string ftdiSpeedHigh = StartupArgumentHandler.Arguments.FirstOrDefault(p => p.Argument == "Ftdi" && p.Param.Key == "HighSpeed").Param.Value;
            if (ftdiSpeedHigh != null)
            {
                if (int.TryParse(ftdiSpeedHigh, out int ftdiSpeed))
                {
                    LiveConnectionCriteria.Ftdi.SpeedChangeHigh = ftdiSpeed;
                    LiveConnectionCriteria.Ftdi.SpeedChangeUse = true;
                }
            }

            string ftdiSpeedSingle = StartupArgumentHandler.Arguments.FirstOrDefault(p => p.Argument == "Ftdi" && p.Param.Key == "Speed").Param.Value;
            if (ftdiSpeedSingle != null)
            {
                if (int.TryParse(ftdiSpeedSingle, out int ftdiSpeed))
                {
                    LiveConnectionCriteria.Ftdi.SpeedChangeLow = ftdiSpeed;
                    LiveConnectionCriteria.Ftdi.SpeedChangeHigh = ftdiSpeed;
                    // A single speed fixes both limits and switches speed changing off, even if
                    // LowSpeed or HighSpeed switched it on above.
                    LiveConnectionCriteria.Ftdi.SpeedChangeUse = false;
                }
            }

            string serialPortName = StartupArgumentHandler.Arguments.FirstOrDefault(p => p.Argument == "Serial" && p.Param.Key == "Name").Param.Value;
            if (serialPortName != null)
            {
                LiveConnectionCriteria.Serial.PortName = serialPortName;
                // Serial replaces FTDI as the transport.
                LiveConnectionCriteria.Ftdi.Use = false;
                LiveConnectionCriteria.Serial.Use = true;
            }

            string serialSpeedLow = StartupArgumentHandler.Arguments.FirstOrDefault(p => p.Argument == "Serial" && p.Param.Key == "LowSpeed").Param.Value;
            if (serialSpeedLow != null)
            {
                if (int.TryParse(serialSpeedLow, out int serialSpeed))
                {
                    LiveConnectionCriteria.Serial.SpeedChangeLow = serialSpeed;
                }
            }

            string serialSpeedHigh = StartupArgumentHandler.Arguments.FirstOrDefault(p => p.Argument == "Serial" && p.Param.Key == "HighSpeed").Param.Value;
            if (serialSpeedHigh != null)
            {
                if (int.TryParse(serialSpeedHigh, out int serialSpeed))
                {
                    LiveConnectionCriteria.Serial.SpeedChangeHigh = serialSpeed;
                }
            }

            string serialSpeedSingle = StartupArgumentHandler.Arguments.FirstOrDefault(p => p.Argument == "Serial" && p.Param.Key == "Speed").Param.Value;
            if (serialSpeedSingle != null)
            {
                if (int.TryParse(serialSpeedSingle, out int serialSpeed))
                {
                    LiveConnectionCriteria.Serial.SpeedChangeLow = serialSpeed;
                    LiveConnectionCriteria.Serial.SpeedChangeHigh = serialSpeed;
                    LiveConnectionCriteria.Serial.SpeedChangeUse = false;
                }
            }

            // For a serial port the speed-change flag is recomputed from the final limits, so it
            // is on only when they differ: LowSpeed=9600 and HighSpeed=115200 give true, while
            // Speed=57600 sets both to 57600 and gives false. Without a port name the flag keeps
            // the value the Speed key set, if any.
            if (serialPortName != null)
            {
                LiveConnectionCriteria.Serial.SpeedChangeUse = !(LiveConnectionCriteria.Serial.SpeedChangeLow == LiveConnectionCriteria.Serial.SpeedChangeHigh);
            }

        }

        /// <summary>
        /// Runs on the worker thread. Builds the query set and connectors, releases
        /// StartConnecting, then retries a connection every 300 ms. A successful connect hands
        /// control to CheckConnectedDevice, which blocks until the session ends; the connection is
        /// closed after it returns and the loop tries again.
        /// </summary>
        private void ThreadMethod()
        {
            QuerySet = new LanreLioQuerySet(null);
            basicCmd = new LanreLioBasicCmd(QuerySet);

            ftdiDiscovererAndConnector = new FtdiDiscovererAndConnector(QuerySet, statusHandler);
            ethernetConnector = new EthernetConnector(QuerySet);

            querySetIsInitialized.Set();

            // Only FTDI gets a status before the first attempt; for the other transports the
            // status bar changes after the first attempt.
            if (LiveConnectionCriteria.Ftdi.Use)
            {
                statusHandler.SetStatus(StatusBarInfo.InterfaceStatus.Connecting, "Scanning USB...", "Searching for a device that meets the set connection criteria parameters...");
            }

            while (true)
            {
                // The 300 ms wait paces the retries and also serves as the cancellation check.
                if (threadCreator.CancellationToken.WaitHandle.WaitOne(300))
                { //client cancels

                    return;
                }

                // Reset before each attempt so that a cancel request from the previous session
                // does not end the new one at once.
                LiveConnectionCriteria.CancelCurrentConnection = false;

                // Transports are tried in fixed priority: FTDI, then Ethernet, then serial.
                if (LiveConnectionCriteria.Ftdi.Use)
                {
                    if (ftdiDiscovererAndConnector.Execute(LiveConnectionCriteria, out string connectedToString))
                    {
                        TraceLog.Verbose("Connected to FTDI");

                        #region ComDeviceSelector Settings
                        // The COM port assigned to the FTDI device is copied into the serial
                        // settings.
                        LiveConnectionCriteria.Serial.PortName = LiveConnectionCriteria.Ftdi.AssignedVirtualComPort;
                        #endregion

                        CheckConnectedDevice(connectedToString);

                        ftdiDiscovererAndConnector.CloseCurrentConnection();
                    }
                    else
                    {
                        // On failure the connector's own messages tell which check failed.
                        statusHandler.SetStatus(StatusBarInfo.InterfaceStatus.Connecting, ftdiDiscovererAndConnector.ShortMessage, ftdiDiscovererAndConnector.DetailMessage);
                    }
                }
                else if (LiveConnectionCriteria.Ethernet.Use)
                {
                    if (ethernetConnector.Connect(LiveConnectionCriteria, out var connectedToString))
                    {
                        TraceLog.Verbose("Connected to Ethernet");
                        CheckConnectedDevice(connectedToString);

                        ethernetConnector.CloseCurrentConnection();
                    }
                    else
                    {
                        statusHandler.SetStatus(StatusBarInfo.InterfaceStatus.Connecting, ethernetConnector.ShortMessage, ethernetConnector.DetailMessage);
                    }
                }
                else if (LiveConnectionCriteria.Serial.Use)
                {
                    // A new serial connector is built for every attempt, while the FTDI and
                    // Ethernet connectors live for the whole thread.
                    SerialConnector serialConnector = new SerialConnector(QuerySet);

                    if (serialConnector.Connect(LiveConnectionCriteria, out var connectedToString))
                    {
                        TraceLog.Verbose("Connected via SerialPort");
                        CheckConnectedDevice(connectedToString);

                        serialConnector.CloseCurrentConnection();
                    }
                    else
                    {
                        statusHandler.SetStatus(StatusBarInfo.InterfaceStatus.Connecting, serialConnector.ShortMessage, serialConnector.DetailMessage);
                    }

                }
            }
        }

        /// <summary>
        /// Runs while a link is open and returns when it ends. It first classifies the firmware
        /// version, then polls every 300 ms for finished parameter loading, cancellation, a lost
        /// link or a reboot. Any ComCommandException, including one from the fallback version
        /// query, is caught at the end and reported as a lost connection.
        /// </summary>
        private void CheckConnectedDevice(string connectedToString)
        {
            try
            {
                bool firmwareVersionIsOk = false;

                float deviceFirmwareVersion;
                try
                {
                    var firmwareVersionInfo = basicCmd.GetFirmwareVersionInfo();
                    // The version arrives as an integer in hundredths: 215 becomes 2.15.
                    deviceFirmwareVersion = firmwareVersionInfo.Version / 100f;
                }
                catch (ComCommandException)
                {
                    TraceLog.Info("Query firmware Version with ?VI did not work. Try to read the float version with ID 112");
                    // Fallback for devices that do not answer the first query: the version is read
                    // as a float parameter instead.
                    deviceFirmwareVersion = basicCmd.GetFloatValue(null, 112);
                }

                if (deviceFirmwareVersion > FirmwareVersionMax)
                {
                    statusHandler.SetStatus(StatusBarInfo.InterfaceStatus.TooNew, "Version conflict!", $"Device Firmware too new (v{deviceFirmwareVersion:0.00}), please use a newer Configuration Software version!");
                }
                else if (deviceFirmwareVersion < FirmwareVersionMin)
                {
                    // Example: with FirmwareVersionMin 2.00 and an updater range of 1.50 to 1.99,
                    // version 1.80 gives OnlyFirmwareUpdater and 1.20 gives TooOld.
                    bool specialFW = deviceFirmwareVersion >= FirmwareVersionFwUpdaterMin && deviceFirmwareVersion <= FirmwareVersionFwUpdaterMax;
                    if (!specialFW)
                    {
                        statusHandler.SetStatus(StatusBarInfo.InterfaceStatus.TooOld, "Version conflict!", $"Device Firmware too old (v{deviceFirmwareVersion:0.00}), please use an older Configuration Software version!");
                    }
                    else
                    {
                        statusHandler.SetStatus(StatusBarInfo.InterfaceStatus.OnlyFirmwareUpdater, "Firmware too old!", $"Device Firmware too old (v{deviceFirmwareVersion:0.00}), please use an older Configuration Software version or update the device firmware!");
                    }
                }
                else
                {
                    statusHandler.SetStatus(StatusBarInfo.InterfaceStatus.LoadingParameters, "Loading...", "Loading parameters from " + connectedToString);
                    firmwareVersionIsOk = true;
                }

                // The query set is marked ready even on a version conflict; SetVersionIsOK records
                // whether the version check passed.
                QuerySet.SetIsReady(true);
                QuerySet.SetVersionIsOK(firmwareVersionIsOk);

                int devTimer = 0;
                if (firmwareVersionIsOk)
                {
                    // Baseline read of parameter 115; a different value read later in the loop is
                    // reported as a device reboot.
                    devTimer = basicCmd.GetINT32Value(null, 115, specs: null);
                }

                while (true)
                {
                    if (threadCreator.CancellationToken.WaitHandle.WaitOne(300))
                    { //client cancels
                        return;
                    }

                    // The Connected status is set once, because after it the state is no longer
                    // LoadingParameters.
                    if (statusHandler.GetInterfaceState() == StatusBarInfo.InterfaceStatus.LoadingParameters)
                    {
                        if (AreParameterLoadedCheck == null || AreParameterLoadedCheck())
                        {
                            var deviceInfo = LanreLioDeviceInfo.UpdateDetailsFromInfoString(QuerySet, LiveConnectionCriteria.General.DeviceIdentification);

                            // Example text: "Connected (Name S/N: 1234, #5)"; the address part
                            // appears only when DeviceAddressUse is set.
                            statusHandler.SetStatus(StatusBarInfo.InterfaceStatus.Connected, $"Connected ({deviceInfo.DeviceName} S/N: {deviceInfo.SerialNumber}{(LiveConnectionCriteria.General.DeviceAddressUse ? ", #" + LiveConnectionCriteria.General.DeviceAddress.ToString() : "")})", "Successfully connected to " + connectedToString +
                                                                                                                    "Device Type: " + deviceInfo.DeviceName);
                        }
                    }

                    // Set by the cancellation callback or by other code to force a new connection;
                    // after the return, ThreadMethod closes the link and reconnects.
                    if (LiveConnectionCriteria.CancelCurrentConnection)
                    {
                        QuerySet.SetIsReady(false); //Finish the com loop

                        statusHandler.SetStatus(StatusBarInfo.InterfaceStatus.Error, "Connection canceled", "Connection canceled to establish a new one.");
                        return;
                    }
                    // The ready flag can also be cleared from outside this loop, for example by
                    // the cancellation callback registered in StartConnecting.
                    if (!QuerySet.IsReady)
                    {
                        statusHandler.SetStatus(StatusBarInfo.InterfaceStatus.Error, "Connection lost", "Connection lost unexpected.");
                        return;
                    }
                    if (firmwareVersionIsOk)
                    {
                        if (devTimer != basicCmd.GetINT32Value(null, 115, specs: null))
                        {
                            QuerySet.SetIsReady(false); //Finish the com loop

                            statusHandler.SetStatus(StatusBarInfo.InterfaceStatus.Error, "Device has rebooted", "Device has rebooted: Connection canceled to establish a new one.");
                            return;
                        }
                    }
                    else
                    {
                        // With a rejected version parameter 115 is not polled; the ident query
                        // still talks to the device, so a com failure reaches the catch below.
                        basicCmd.GetIdentString();
                    }
                }
            }
            catch (ComCommandException comE)
            {
                statusHandler.SetStatus(StatusBarInfo.InterfaceStatus.Error, "Connection lost", "Connection lost unexpected.");
                TraceLog.Warn("FTDI: Com problem during connecting: {0}", comE.Message);
            }
        }




    }
}
