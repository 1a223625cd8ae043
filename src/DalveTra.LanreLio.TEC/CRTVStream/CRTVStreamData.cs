/*
 * Polls a device's stream on a background thread, cuts the received bytes into frames and turns
 * each frame into a timestamped CRTVStreamSample raised through NewSampleCallback. Initialize
 * starts ThreadMethod, which waits one second between attempts and runs ReadStream while the query
 * set is ready. ReadStream polls new bytes every 100 ms and passes them through ProcessNewBytes,
 * ProcessPayload and the decode steps in order. Sync and capture configuration requests from other
 * threads only set flags, and the commands go out on the stream thread between polls. Losing the
 * connection sets reset, which ends ReadStream so the next attempt starts with fresh buffer and
 * time state.
 */
using DalveTra.Core.Diagnostics;
using DalveTra.Core.ObjectHelper;
using DalveTra.Core.Threading;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.TEC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DalveTra.LanreLio.TEC.CRTVStream
{
    internal class CRTVStreamData
    {
        /// <summary>
        /// Must be assigned before Initialize, which subscribes to its connection event.
        /// </summary>
        internal LanreLioQuerySet QuerySet;
        internal byte? DeviceAddress;
        //Values from definitions.html
        private const byte CONTROL_CHARACTER = 0x88;
        /// <summary>
        /// A frame is 0x88 then START_CHARACTER or START_CHARACTER_SYNC, the payload, then 0x88
        /// END_CHARACTER; inside the payload a 0x88 is followed by a byte that is kept, so 0x88
        /// 0x88 stands for one 0x88.
        /// </summary>
        private const byte START_CHARACTER = 0x00;
        private const byte START_CHARACTER_SYNC = 0x01;
        private const byte END_CHARACTER = 0x10;

        private ThreadCreator threadCreator;
        private bool reset;
        /// <summary>
        /// Holds received bytes that do not yet form a complete frame, carried across polls;
        /// recreated on each ReadStream.
        /// </summary>
        private CircularBuffer<byte> circularBuffer;
        /// <summary>
        /// Estimated time of the current frame, advanced by device timestamp deltas rather than
        /// read from the clock per frame.
        /// </summary>
        private DateTime packageTime;

        /// <summary>
        /// Null until the first frame of a ReadStream run; that frame anchors packageTime to the
        /// current time.
        /// </summary>
        private int? lastTimeStamp = null;
        /// <summary>
        /// Set by each sync frame and stamped on every following sample until the next sync.
        /// </summary>
        private ushort lastReadCaptureConfigId;

        internal delegate void NewSampleDelegate(CRTVStreamSample sample);

        internal event NewSampleDelegate NewSampleCallback;

        internal void Initialize()
        {
            QuerySet.OnConnectionReadyFalse += QuerySet_OnConnectionReadyFalse;
            threadCreator = new ThreadCreator(new ThreadStart(ThreadMethod), "CRTV Stream Data");
            threadCreator.Start();
        }

        private void ThreadMethod()
        {
            // WaitOne returns true once cancellation is requested, ending the loop; otherwise each
            // pass waits one second, which also spaces out restarts after an error or a reset.
            while (false == threadCreator.CancellationToken.WaitHandle.WaitOne(1000))
            {
                if (QuerySet.IsReady && QuerySet.VersionIsOK)
                {
                    try
                    {
                        // Runs until reset or cancellation; a ComCommandException aborts it and
                        // the next pass starts again with a new buffer and position.
                        ReadStream();
                    }
                    catch (ComCommandException e)
                    {
                        TraceLog.Warn("Stream Read error: " + e.Message);
                    }
                }
            }
        }

        private void ReadStream()
        {
            TraceLog.Info("Init Read Stream.");
            // Clears state so no partial frame or old timestamp from an earlier run is mixed into
            // the new one.
            reset = false;
            lastTimeStamp = null;
            circularBuffer = new CircularBuffer<byte>(2048);

            // Reading starts at the device's current position, so data from before this call is
            // not decoded.
            uint pos = CRTVStreamCmd.GetCurrentPosition(QuerySet, DeviceAddress);
            while (!reset && !threadCreator.CancellationToken.WaitHandle.WaitOne(100))
            {
                // pos is advanced by the call, so each poll asks only for bytes after the previous
                // ones.
                var newBytes = CRTVStreamCmd.GetNewData(QuerySet, DeviceAddress, ref pos);
                ProcessNewBytes(newBytes);

                // Flags are served after the bytes are processed; if SendSync or
                // ConfigureCapturePoints throws, the flag stays set and the request is sent again
                // in the next ReadStream run.
                if (sendSyncSignalTrigger)
                {
                    CRTVStreamCmd.SendSync(QuerySet, DeviceAddress);
                    sendSyncSignalTrigger = false;
                }

                if (triggerConfigureCapture)
                {
                    CRTVStreamCmd.ConfigureCapturePoints(QuerySet, DeviceAddress, captureConfigIdToUpdate, capturesToUpdate);
                    triggerConfigureCapture = false;
                    // Runs on the stream thread, and only after the configure command returned.
                    configureSuccessfulCallback?.Invoke();
                }
            }
        }

        private bool sendSyncSignalTrigger = false;
        /// <summary>
        /// Only sets a flag; the sync command is sent by the stream thread at its next 100 ms poll
        /// while a stream is being read.
        /// </summary>
        internal void SendSyncSignal()
        {
            sendSyncSignalTrigger = true;
        }


        private bool triggerConfigureCapture = false;
        private List<CRTVStreamCaptureItem> capturesToUpdate;
        private ushort captureConfigIdToUpdate;
        private Action configureSuccessfulCallback;

        /// <summary>
        /// Holds one pending request: a second call before the stream thread picks it up replaces
        /// the first, whose callback is then never invoked.
        /// </summary>
        internal void TriggerConfigureCapture(ushort captureConfigId, List<CRTVStreamCaptureItem> captures, Action configureSuccessfulCallback)
        {
            this.capturesToUpdate = captures;
            this.captureConfigIdToUpdate = captureConfigId;
            this.configureSuccessfulCallback = configureSuccessfulCallback;
            triggerConfigureCapture = true;
        }

        private void ProcessNewBytes(List<byte> newBytes)
        {
            bool someBytesProcessed = false;

            // New bytes are appended after any incomplete frame left from earlier polls.
            circularBuffer.PushBack(newBytes);

            //Start processing
            for (int i = 0; i < circularBuffer.Size; i++)
            {
                // Bytes before a 0x88 start pair are skipped here and dropped only when a frame
                // after them completes.
                if (circularBuffer[i] == CONTROL_CHARACTER)
                {
                    // Steps past the end when 0x88 is the final buffered byte; the frame then waits
                    // for more data.
                    i++;
                    if (i < circularBuffer.Size && (circularBuffer[i] == START_CHARACTER || circularBuffer[i] == START_CHARACTER_SYNC))
                    {
                        //found valid start of package
                        bool isSync = (circularBuffer[i++] == START_CHARACTER_SYNC);
                        int beginOfPayloadIndex = i;
                        // If no end pair is found, i reaches Size, the outer loop ends too and the
                        // partial frame stays buffered for the next poll.
                        for (; i < circularBuffer.Size; i++)
                        {
                            // A 0x88 followed by anything but END_CHARACTER is an escape; the loop
                            // increment then steps over the escaped byte, so it is never read as a
                            // control character.
                            if (circularBuffer[i] == CONTROL_CHARACTER)
                            {
                                //check end or replaced character (past the end: wait for more data)
                                i++;
                                // Example: buffer 88 00 A B C 88 10 gives beginOfPayloadIndex 2
                                // and the end byte at index 6, so payloadLength is 6 - 2 - 1 = 3
                                // (A B C), leaving out the closing 0x88.
                                if (i < circularBuffer.Size && circularBuffer[i] == END_CHARACTER)
                                {
                                    //found valid end of package
                                    int payloadLength = i - beginOfPayloadIndex - 1;
                                    // A payload needs at least the two timestamp bytes; shorter
                                    // frames are logged and discarded but still removed from the
                                    // buffer below.
                                    if (payloadLength >= 2)
                                    {
                                        //contains external data
                                        byte[] payload = new byte[payloadLength];
                                        for (int j = 0; j < payloadLength; j++)
                                        {
                                            payload[j] = circularBuffer[beginOfPayloadIndex + j];
                                        }

                                        //process
                                        ProcessPayload(payload, isSync);
                                        someBytesProcessed = true;
                                    }
                                    else
                                    {
                                        TraceLog.Warn("payloadLength <= 2: payloadLength = {0}", payloadLength);
                                    }

                                    // Drops everything through the end byte, including skipped
                                    // bytes before the frame; i = -1 restarts the scan at index 0
                                    // of the shortened buffer after the outer increment.
                                    circularBuffer.PopFront(i + 1);
                                    i = -1;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            if (someBytesProcessed)
            {
                //reset packageTime counting to reduce time jitter
                //jittering occurs for example when the application is paused by debug level with breakpoints
                TimeSpan due = packageTime - DateTime.Now;
                // Example: if packageTime runs 2 s ahead of the clock, due is 2 s and packageTime
                // moves back 2 ms, so each processed batch pulls it slightly toward real time.
                packageTime -= TimeSpan.FromSeconds(due.TotalSeconds * 0.001); //reduce due by 0.1%
            }
        }

        private void ProcessPayload(byte[] payload, bool isSync)
        {
            // Escapes are removed first so the offsets read by the following steps count data
            // bytes only.
            payload = ReplaceControlCharacter(payload);
            ProcessUpdateCaptureConfigId(payload, isSync);
            ProcessTimeStamp(payload, isSync);
            ProcessSamples(payload, isSync);
        }

        private void ProcessUpdateCaptureConfigId(byte[] payload, bool isSync)
        {
            if (isSync)
            {
                // Little-endian: bytes 0x34 0x12 give 0x1234.
                lastReadCaptureConfigId = (ushort)(payload[0] + (payload[1] << 8));
            }
        }

        private void ProcessTimeStamp(byte[] payload, bool isSync)
        {
            int index = 0;
            if (isSync)
            {
                index = 2; // 2 Byte are Capture ID
            }
            // Little-endian 16-bit tick counter, read after the capture ID in sync frames and at
            // the start otherwise.
            int timeStamp = payload[index] + (payload[index + 1] << 8);
            if (!(lastTimeStamp.HasValue))
            {
                // The first frame of a run gets the wall-clock time; later frames add tick
                // differences to it.
                packageTime = DateTime.Now;
            }
            else
            {
                double addTime;
                if (timeStamp > lastTimeStamp)
                {
                    addTime = timeStamp - lastTimeStamp.Value;
                }
                else
                {
                    // Wraps after 0xFFFF, e.g. last 0xFFF0 and now 0x0010 gives 0x10 + 0x10 = 32
                    // ticks = 320 us.
                    addTime = 0x10000 - lastTimeStamp.Value + timeStamp;
                }
                // Example: a delta of 500 ticks adds 500 / 100000 s = 5 ms.
                packageTime += TimeSpan.FromSeconds(addTime / 100000.0); //Timestamp step is 10us = 100kHz
            }
            lastTimeStamp = timeStamp;
        }

        private byte[] ReplaceControlCharacter(byte[] input)
        {
            // Drops each 0x88 and keeps the byte that follows, so the pair 88 88 yields one 88 and
            // the output can be shorter than the input.
            List<byte> output = new List<byte>(input.Length);

            //consider possible two 88 88
            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == CONTROL_CHARACTER)
                {
                    i++;
                }
                output.Add(input[i]);
            }

            return output.ToArray();
        }

        private void ProcessSamples(byte[] payload, bool isSync)
        {
            // A frame holding only its timestamp, or capture ID and timestamp, carries no items
            // and raises no sample.
            if (payload.Length <= 2 || (isSync && payload.Length <= 4))
            {
                return;
            }

            // Every sample gets the frame's estimated time and the capture ID from the latest sync
            // frame.
            CRTVStreamSample sample = new CRTVStreamSample();
            sample.Time = packageTime;
            sample.CaptureConfigId = lastReadCaptureConfigId;
            sample.IsSync = isSync;
            int startIndex = 2; //2 byte timestamp
            if (isSync)
            {
                startIndex = 4; //2 byte captureInfoId
            }

            // Each item is a header byte, an optional type byte and a value whose width follows
            // from the type; the loop ends when the payload is used up.
            for (int i = startIndex; i < payload.Length; )
            {
                // Bit 7 clear marks a TEC device item with no type byte, so type keeps the enum's
                // zero value; bit 7 set means a type byte follows. The low seven bits are the item
                // ID.
                bool isTecDevice = ((payload[i] & 0x80) == 0);
                byte id = (byte)(payload[i] & 0x7f);
                i++;
                LanreLioG2Cmd.MeParType type = 0;
                if (!isTecDevice)
                {
                    // The type byte is stored one higher than the enum value, so a byte of 1 maps
                    // to value 0.
                    type = (LanreLioG2Cmd.MeParType)(payload[i++] - 1);
                }
                object data;
                switch (type)
                {
                    case LanreLioG2Cmd.MeParType.Float:
                        // BitConverter reads in the machine's byte order.
                        data = BitConverter.ToSingle(payload, i);
                        i += 4;
                        break;
                    case LanreLioG2Cmd.MeParType.Int32:
                        data = BitConverter.ToInt32(payload, i);
                        i += 4;
                        break;
                    case LanreLioG2Cmd.MeParType.Double:
                        data = BitConverter.ToDouble(payload, i);
                        i += 8;
                        break;
                    case LanreLioG2Cmd.MeParType.Int64:
                        data = BitConverter.ToInt64(payload, i);
                        i += 8;
                        break;
                    default:
                        TraceLog.Warn("Package rejected: type {0} is not supported", type);
                        // One unsupported type discards the whole sample, including items already
                        // decoded.
                        return;
                }

                sample.Items.Add(id, data);
            }
            // Raised on the stream thread.
            NewSampleCallback(sample);
        }

        private void QuerySet_OnConnectionReadyFalse()
        {
            // Read by ReadStream at its next poll, which then returns so ThreadMethod restarts
            // reading once the connection is ready again.
            reset = true;
        }
    }
}
