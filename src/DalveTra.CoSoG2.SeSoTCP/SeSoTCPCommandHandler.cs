using DalveTra.CoSoG2.BasicWindows;
using DalveTra.Core.Diagnostics;
using DalveTra.Core.StartupHelper;
using DalveTra.Core.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Threading;

namespace DalveTra.CoSoG2.SeSoTCP
{
    /// <summary>
    /// Remote commands over TCP on the loopback address, port from the startup argument
    /// /SeSoTCP -Port=... (default 50300). A command is one line of fields separated by ';', the
    /// first field its name; the answer is one line of fields separated by ';', starting with OK
    /// or ERROR (custom commands answer what their handler returns). Clients are served one
    /// after the other.
    /// </summary>
    public class SeSoTCPCommandHandler
    {
        /// <summary>
        /// ImportConfig;path. Raised on the thread that created the handler (the UI thread).
        /// </summary>
        public event EventHandler<string> OnImportConfigCommand;

        /// <summary>
        /// ExportConfig;path. Raised on the thread that created the handler.
        /// </summary>
        public event EventHandler<string> OnExportConfigCommand;

        /// <summary>
        /// Custom;name;argument...: gets all fields ([1] the name) and returns the answer's fields.
        /// Raised on the thread that created the handler.
        /// </summary>
        public event Func<List<string>, List<string>> OnProcessCustomCommand;

        /// <summary>
        /// Reached by FirmwareUpdate;path, FirmwareReset, FirmwareStatus and FirmwareInfo.
        /// </summary>
        public FirmwareUpdateHandler FirmwareUpdaterWindow { get; set; }

        private int port = 50300;

        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
        private ThreadCreator threadCreator;

        /// <summary>
        /// Starts the server thread; call it on the UI thread once the handlers are attached.
        /// </summary>
        public void Initialize()
        {
            string portString = StartupArgumentHandler.Arguments.Find(p => p.Argument == "SeSoTCP" && p.Param.Key == "Port").Param.Value;
            if (portString != null)
            {
                port = int.Parse(portString);
            }

            threadCreator = new ThreadCreator(ServerThread, "SeSoTCP Server");
            threadCreator.Start();
        }

        private void ServerThread()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            TraceLog.Info("SeSoTCP: listening on port {0}", port);

            using (threadCreator.CancellationToken.Register(listener.Stop))
            {
                while (!threadCreator.IsCancellationRequested)
                {
                    try
                    {
                        using TcpClient client = listener.AcceptTcpClient();
                        using var closeOnCancel = threadCreator.CancellationToken.Register(client.Close);
                        using StreamReader reader = new StreamReader(client.GetStream());
                        using StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };

                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            writer.WriteLine(string.Join(";", ProcessCommand(new List<string>(line.Split(';')))));
                        }
                    }
                    catch (Exception ex) when (ex is SocketException || ex is IOException || ex is ObjectDisposedException)
                    {
                        if (!threadCreator.IsCancellationRequested)
                        {
                            TraceLog.Warn("SeSoTCP: connection ended: {0}", ex.Message);
                        }
                    }
                }
            }
        }

        private List<string> ProcessCommand(List<string> rxFields)
        {
            try
            {
                switch (rxFields[0])
                {
                    case "ImportConfig":
                        dispatcher.Invoke(() => OnImportConfigCommand(this, rxFields[1]));
                        return new List<string> { "OK" };

                    case "ExportConfig":
                        dispatcher.Invoke(() => OnExportConfigCommand(this, rxFields[1]));
                        return new List<string> { "OK" };

                    case "Custom":
                        return dispatcher.Invoke(() => OnProcessCustomCommand(rxFields));

                    case "FirmwareUpdate":
                        // Runs on this ThreadCreator thread, as the updater's download thread needs.
                        FirmwareUpdaterWindow.TriggerBootloaderStart(rxFields[1]);
                        return new List<string> { "OK" };

                    case "FirmwareReset":
                        FirmwareUpdaterWindow.TriggerReset();
                        return new List<string> { "OK" };

                    case "FirmwareStatus":
                        bool? flashReady = FirmwareUpdaterWindow.IsFlashReady();
                        return new List<string> { "OK", FirmwareUpdaterWindow.GetStatusInformation().ToString(), flashReady?.ToString() ?? "Unknown" };

                    case "FirmwareInfo":
                        if (!FirmwareUpdaterWindow.ReadFirmwareInformation(out float version, out int revision, out int? branchId))
                        {
                            return new List<string> { "ERROR", "No firmware information, is the device connected?" };
                        }
                        return new List<string> { "OK", version.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), revision.ToString(), branchId?.ToString() ?? "" };

                    default:
                        return new List<string> { "ERROR", "Unknown command: " + rxFields[0] };
                }
            }
            catch (Exception ex)
            {
                TraceLog.Warn("SeSoTCP: '{0}' failed: {1}", string.Join(";", rxFields), ex.Message);
                return new List<string> { "ERROR", ex.Message };
            }
        }
    }
}
