using System.Collections.Generic;
using System;
using System.Linq;
using DalveTra.LanreLio.Core;
using DalveTra.Core.Threading;
using System.Threading;
using DalveTra.Core.Diagnostics;
using System.Runtime.CompilerServices;
using System.IO;
using DalveTra.Core.PropHelper;
using System.ComponentModel;
using DalveTra.Core.ObjectHelper;

namespace DalveTra.LanreLio.TEC.CRTVStream
{
    /// <summary>
    /// One value the controller is asked to stream: parameter id, instance, the minimum time
    /// between updates, and a label used for the CSV header.
    /// </summary>
    public class CRTVStreamCaptureItem
    {
        public ushort MeParId;
        public byte Inst;
        public TimeSpan InhibitTime;
        public string Description = "";

        public override string ToString()
        {
            // Format "id.inst: description", for example 1000.1: Object Temperature; it is used
            // verbatim as the CSV column header.
            return string.Format("{0}.{1}: {2}", MeParId, Inst, Description);
        }
    }

    /// <summary>
    /// Wrappers for the "?RS" stream command with sub command 0. The byte that follows selects the
    /// action: none for the position query, 1 to read data, 2 to configure captures, 3 to send
    /// sync.
    /// </summary>
    internal static class CRTVStreamCmd
    {
        /// <summary>
        /// Read the current position of this stream
        /// </summary>
        /// <param name="querySet"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        internal static uint GetCurrentPosition(LanreLioQuerySet querySet, byte? address)
        {
            try
            {
                var req = new LanreLioPacket('#', address);
                LanreLioVarConvert.AddString(req.Payload, "?RS");
                LanreLioVarConvert.AddUint8(req.Payload, 0); // Sub command
                LanreLioVarConvert.AddUint8(req.Payload, 0); // Reserved

                var resp = querySet.Query(req);

                return LanreLioVarConvert.ReadUint32(resp.Payload); // Current Position
            }
            catch (Exception ex)
            {
                // Every failure, including a malformed reply, is rethrown as ComCommandException
                // with the address in the message.
                throw new ComCommandException(string.Format("GetCurrentPosition failed: Address: {0}, Detail: {1}", address, ex.Message), ex);
            }
        }

        /// <summary>
        /// Read new data from the ring buffer
        /// </summary>
        /// <param name="querySet"></param>
        /// <param name="address"></param>
        /// <param name="startPosition">This variable is used to input the startposition to read data and it returns
        /// the position after the last bit read. Therefore it is import that the startPosition is initialized and
        /// changed just with this returning value.</param>
        /// <returns></returns>
        internal static List<byte> GetNewData(LanreLioQuerySet querySet, byte? address, ref uint startPosition)
        {
            // Bytes from all chunks are concatenated in the order they were received.
            var retVal = new List<byte>();
            try
            {
                byte continueFlag;
                do
                {
                    var req = new LanreLioPacket('#', address);
                    LanreLioVarConvert.AddString(req.Payload, "?RS");
                    LanreLioVarConvert.AddUint8(req.Payload, 0); // Sub command
                    LanreLioVarConvert.AddUint8(req.Payload, 1); // Action (Get data)
                    LanreLioVarConvert.AddUint32(req.Payload, startPosition); // Start position
                    // 0xFFFF asks for as much as possible; the controller decides the actual chunk
                    // size.
                    LanreLioVarConvert.AddUint16(req.Payload, 0xFFFF); // Length to read (max)

                    var resp = querySet.Query(req);

                    var chunkLength = LanreLioVarConvert.ReadUint16(resp.Payload); // chunk length
                    continueFlag = LanreLioVarConvert.ReadUint8(resp.Payload); // continue flag

                    // A flag of 2 means the controller's ring buffer overran. All bytes collected
                    // so far are discarded with the exception.
                    if (continueFlag == 2)
                        throw new OverflowException("Circular buffer overflow on MCU");

                    for (var i = 0; i < chunkLength; i++)
                    {
                        retVal.Add(LanreLioVarConvert.ReadUint8(resp.Payload));
                    }
                    // startPosition is advanced after every chunk, not only at the end. If a later
                    // chunk throws, the caller's position already points past data that is not
                    // returned. uint arithmetic lets the position wrap past 2^32.
                    startPosition += chunkLength;
                } while (continueFlag == 1);
            }
            catch (Exception ex)
            {
                throw new ComCommandException(string.Format("Failed: Address: {0}, Detail: {1}", address, ex.Message), ex);
            }

            return retVal;
        }

        /// <summary>
        /// Send all capture points at once
        /// </summary>
        /// <param name="querySet"></param>
        /// <param name="address"></param>
        /// <param name="captures"></param>
        internal static void ConfigureCapturePoints(LanreLioQuerySet querySet, byte? address, ushort captureConfigId, List<CRTVStreamCaptureItem> captures)
        {
            TraceLog.Verbose("Capture Config ID: {0}; NrOfCaptures: {1}", captureConfigId, captures.Count);
            try
            {
                var req = new LanreLioPacket('#', address);
                LanreLioVarConvert.AddString(req.Payload, "?RS");
                LanreLioVarConvert.AddUint8(req.Payload, 0); // Sub command
                LanreLioVarConvert.AddUint8(req.Payload, 2); // Configure Captures
                LanreLioVarConvert.AddUint16(req.Payload, captureConfigId); // Configuration Id (just used with response)
                LanreLioVarConvert.AddUint8(req.Payload, (byte)captures.Count); // Number of Captures

                foreach (var capture in captures)
                {
                    LanreLioVarConvert.AddUint16(req.Payload, capture.MeParId); // Parameter ID
                    LanreLioVarConvert.AddUint8(req.Payload, capture.Inst); // Parameter Instance

                    // Inhibit time is sent in units of 10 microseconds. 1.5 ms becomes 150, and
                    // 655 ms becomes 65500. 656 ms would be 65600, which no longer fits the 16-bit
                    // field and is rejected below.
                    var inhibitTimeInt = (int)(capture.InhibitTime.TotalMilliseconds * 100);

                    if (inhibitTimeInt > 0xFFFF)
                        throw new ArgumentOutOfRangeException("Max InhibitTime is 655ms");

                    LanreLioVarConvert.AddUint16(req.Payload, (ushort)inhibitTimeInt); // Update interval
                }

                var resp = querySet.Query(req);

                // The reply holds one Uint8 error code per capture, two hex characters each (the
                // payload's length counts characters).
                if (captures.Count > 0)
                { // With one or more captures the response is the list of error codes
                    if (resp.Payload.Length != (captures.Count * 2))
                        throw new FormatException(string.Format("Received length does not match the expected length. Expected {0}; Received:{1}", captures.Count * 2, resp.Payload.Length));

                    // Every failing element is logged before the exception is thrown, so the log
                    // lists all rejected captures while the exception carries only the last code.
                    byte lastErrorCode = 0;
                    for (var i = 0; i < captures.Count; i++)
                    {
                        var errorCode = LanreLioVarConvert.ReadUint8(resp.Payload);
                        if (errorCode != 0)
                        {
                            TraceLog.Error("Received a Server Error Code for Element: {0}; Code: {1}; MeId: {2}.{3}", i, errorCode, captures[i].MeParId, captures[i].Inst);
                            lastErrorCode = errorCode;
                        }
                    }
                    if (lastErrorCode != 0)
                    {
                        throw new LanreLioQuerySet.ServerException(string.Format("Received at least one Server Error Code. Last Code {0}", lastErrorCode), lastErrorCode);
                    }
                }
                else
                { // After setting no Captures a error code is returned because the response is always requesting the lenght of captures  
                    // With zero captures, the reply is still two bytes long and carries a single
                    // error code.
                    if (resp.Payload.Length != 2)
                        throw new FormatException(string.Format("Received length does not match the expected length. Expected {0}; Received:{1}", 2, resp.Payload.Length));

                    var errorCode = LanreLioVarConvert.ReadUint8(resp.Payload);
                    if (errorCode != 0)
                    {
                        throw new LanreLioQuerySet.ServerException(string.Format("Server Error Code {0} received after setting no captures.", errorCode), errorCode);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ComCommandException(string.Format("Failed: Address: {0}, Detail: {1}", address, ex.Message), ex);
            }
        }

        /// <summary>
        /// Sends the sync signal
        /// </summary>
        /// <param name="querySet"></param>
        /// <param name="address"></param>
        internal static void SendSync(LanreLioQuerySet querySet, byte? address)
        {
            TraceLog.Verbose("SendSync");
            try
            {
                var req = new LanreLioPacket('#', address);
                LanreLioVarConvert.AddString(req.Payload, "?RS");
                LanreLioVarConvert.AddUint8(req.Payload, 0); // Sub command
                LanreLioVarConvert.AddUint8(req.Payload, 3); // Send sync

                // The reply is not inspected; only a failed query raises an error.
                querySet.Query(req);
            }
            catch (Exception ex)
            {
                throw new ComCommandException(string.Format("Failed: Address: {0}, Detail: {1}", address, ex.Message), ex);
            }
        }

    }

    /// <summary>
    /// Records streamed samples to a semicolon-separated file on a background thread. Lines are
    /// written only after the sync marker sent at start has come back through the stream, so older
    /// samples never appear.
    /// </summary>
    public class CRTVStreamCSV : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged = new PropertyChangedEventHandler((i, p) => { });
        private object circularBufferLock = new object();
        private object statusLock = new object();

        protected NotifyProperty Props;

        private CRTVStreamHandler streamHandler = null;
        private ThreadCreator threadCreator = null;
        private CircularBuffer<CRTVStreamSample> circularBuffer = null;
        /// <summary>
        /// Line count kept by the writer thread. It is copied to the notifying property once per
        /// polling pass rather than once per line.
        /// </summary>
        private int nrOfLinesWritten = 0;

        /// <summary>
        /// Save the .csv file here
        /// </summary>
        public string CsvPath { get; set; }

        /// <summary>
        /// If a column  is empty because the value of a parameter did not change, the last
        /// sample of the parameter is used. This creates a value change in every line of the .csv file
        /// and makes it more readable in tools like excel or octave. It is also easier to analyze the data
        /// because usually you export the data for postprocessing. Because of that it is important to keep 
        /// track of minimized files to save space.
        /// </summary>
        public bool FillValues { get; set; }

        /// <summary>
        /// Creates a line in the csv file only if that capture index has changed.
        /// This is useful for debugging a TEC connection when the firmware is sending a lot of capturepoints.
        /// </summary>
        public int? WriteOnChangedCaptureIndex { get; set; }

        /// <summary>
        /// Number of lines written
        /// </summary>
        public int NrOfLinesWritten
        {
            get { return Props.Get(0); }
            set { Props.Set(value); }
        }

        public CRTVStreamCsvStatus Status
        {
            get { return Props.Get(CRTVStreamCsvStatus.Idle); }
            private set { Props.Set(value); }
        }

        public enum CRTVStreamCsvStatus
        {
            Idle,
            Started,
            DoStop
        };

        public CRTVStreamCSV(CRTVStreamHandler handler)
        {
            Props = new NotifyProperty(this);
            streamHandler = handler;
        }

        /// <summary>
        /// Starts a Thread to record all Capturepoints in the csv file
        /// </summary>
        public void StartRecording()
        {
            // The status check and update are made atomic so two concurrent starts cannot both
            // pass. Once the writer thread ends, Status is Idle again, which allows a new start.
            lock (statusLock)
            {
                if (Status != CRTVStreamCsvStatus.Idle)
                    throw new NotSupportedException("You cannot start twice the same instance");

                Status = CRTVStreamCsvStatus.Started;
            }

            // The buffer must exist before subscribing, because the callback pushes into it
            // immediately. A capacity of 512 means a slow writer can fall behind the callback.
            circularBuffer = new CircularBuffer<CRTVStreamSample>(512);
            streamHandler.NewSampleCallback += StreamHandler_NewSampleCallback;

            threadCreator = new ThreadCreator(CsvWriterThread, "CRTVStreamCSV Writer");
            threadCreator.Start();
        }

        /// <summary>
        /// Stops the csv recording thread
        /// </summary>
        public void StopRecording()
        {
            lock (statusLock)
            {
                if (Status != CRTVStreamCsvStatus.Started)
                    throw new NotSupportedException("Instance is not running");

                // Only a flag is set here. The writer thread notices it within about 100 ms,
                // closes the file and resets Status to Idle.
                Status = CRTVStreamCsvStatus.DoStop;
            }

            streamHandler.NewSampleCallback -= StreamHandler_NewSampleCallback;
        }

        /// <summary>
        /// Runs on the thread from ThreadCreator. It owns the file for its whole lifetime and ends
        /// when Status leaves Started or the token is cancelled.
        /// </summary>
        void CsvWriterThread()
        {
            var lastNotEmptyItems = new Dictionary<int, object>();
            StreamWriter file = null;

            // Whatever ends the writing (a stop, a cancel or an exception, e.g. a folder that does
            // not exist), the file is closed and the instance can be started again.
            try
            {
                // Open file
                file = new StreamWriter(CsvPath);

                // Write Header
                file.Write("Time;" +
                           "Milliseconds;" +
                           "OLE Automation Date;" +
                           "ID;");

                // Header columns follow CurrentCaptures at the moment the thread starts; data columns
                // are later written by capture index from 0.
                foreach (var item in streamHandler.CurrentCaptures)
                {
                    file.Write("{0};", item.ToString());
                }
                file.Write(";" + "In Excel use the 'Custom Cell Format' for row C: TT.MM.JJ hh:mm:ss.000 or TT.MM.JJ hh:mm:ss,000");
                file.WriteLine();
                // The header counts as the first line.
                nrOfLinesWritten = 1;

                // Send Sync
                // It is important that after sending the sync there is no handling inside the thread
                // Otherwise the sync can come to late because it was sent before stopping to pick up
                // new samples 
                streamHandler.SendSyncSignal();

                // Wait till Sync received
                TraceLog.Verbose("Start waiting for Sync");
                // Samples popped before the sync sample arrives are dropped.
                bool isSynched = false;
                // The outer loop polls every 100 ms; the inner loop drains everything currently
                // buffered. Only the dequeue is locked, so writing to the file never blocks the stream
                // callback.
                while (!threadCreator.CancellationToken.WaitHandle.WaitOne(100) && Status == CRTVStreamCsvStatus.Started)
                {
                    // Handle all samples in the buffer
                    while (!threadCreator.CancellationToken.IsCancellationRequested && Status == CRTVStreamCsvStatus.Started)
                    {
                        CRTVStreamSample item;

                        lock (circularBufferLock)
                        {
                            if (circularBuffer.IsEmpty)
                                break;

                            item = circularBuffer[0];
                            circularBuffer.PopFront();
                        }

                        // Wait until Sync is received
                        if (!isSynched)
                        {
                            if (!item.IsSync)
                                continue;

                            TraceLog.Verbose("Sync received");
                            isSynched = true;
                        }

                        // Store valid items
                        foreach (var capturedValue in item.Items)
                        {
                            // The latest values are updated before the change filter runs, so skipped
                            // samples still feed the filled values of later lines.
                            lastNotEmptyItems[capturedValue.Key] = item.Items[capturedValue.Key];
                        }

                        // Write on change
                        if (WriteOnChangedCaptureIndex.HasValue && !item.Items.ContainsKey(WriteOnChangedCaptureIndex.Value))
                        {
                            continue;
                        }

                        // Columns are: time, its millisecond part, OLE automation date (column C, as
                        // the header hint says), and the capture configuration id.
                        file.Write("{0};{1};{2};{3};",
                            item.Time,
                            item.Time.Millisecond,
                            item.Time.ToOADate(),
                            item.CaptureConfigId);

                        // Columns run from 0 to the highest index ever seen, so missing indexes
                        // produce empty cells and the columns stay aligned across lines.
                        var last = lastNotEmptyItems.Max(p => p.Key);
                        for (int i = 0; i <= last; i++)
                        {
                            // Show the latest value for each capture
                            Dictionary<int, object> dict;
                            // In change-triggered mode the values are always filled, because the
                            // triggering sample alone usually carries only a few values.
                            if (FillValues || WriteOnChangedCaptureIndex.HasValue)
                                dict = lastNotEmptyItems; // Write the latest value of all captures
                            else
                                dict = item.Items; // Write empty cells for values that didn't come in this sample

                            if (dict.ContainsKey(i))
                                file.Write("{0};", dict[i]);
                            else
                                file.Write(";");
                        }
                        file.WriteLine();
                        nrOfLinesWritten++;
                    }

                    // Save number of lines
                    NrOfLinesWritten = nrOfLinesWritten;
                }
            }
            finally
            {
                // Close file
                file?.Close();
                // Writing that ended on an exception takes no more samples, as after a stop.
                streamHandler.NewSampleCallback -= StreamHandler_NewSampleCallback;
                // Status is set to Idle last, so a new StartRecording cannot create a new thread until
                // this one has finished with the file.
                threadCreator = null;

                Status = CRTVStreamCsvStatus.Idle;
                TraceLog.Verbose("Writing terminated");
            }
        }

        /// <summary>
        /// Called from the stream handler's thread; the lock is the only synchronisation with the
        /// writer.
        /// </summary>
        void StreamHandler_NewSampleCallback(CRTVStreamSample sample)
        {
            lock (circularBufferLock)
            {
                circularBuffer.PushBack(sample);
            }
        }
    }
}
