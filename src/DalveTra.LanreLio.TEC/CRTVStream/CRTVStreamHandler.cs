/*
 * Starts the stream decoder and keeps its samples for later queries. Each decoded sample is passed
 * to NewSampleCallback on the stream thread and put into a 512-slot private buffer; a second
 * thread moves them every 100 ms into a user buffer of NrOfSamplesToBuffer slots, which
 * GetSamplesSince reads. QuerySet, DeviceAddress and NrOfSamplesToBuffer must be set before
 * Initialize, and the configure and sync methods need Initialize to have run. Both buffers are
 * guarded by locking the buffer objects themselves.
 */
using DalveTra.Core.ObjectHelper;
using DalveTra.Core.Threading;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.TEC.CRTVStream;
using System;
using System.Collections.Generic;
using System.Threading;

namespace DalveTra.LanreLio.TEC.CRTVStream
{
    public class CRTVStreamHandler
    {
        public LanreLioQuerySet QuerySet;
        public byte? DeviceAddress;

        /// <summary>
        /// Only read by Initialize, so later changes do not resize the user buffer.
        /// </summary>
        public int NrOfSamplesToBuffer = 100000;

        /// <summary>
        /// Starts with an empty handler, so invoking it needs no null check.
        /// </summary>
        internal event CRTVStreamData.NewSampleDelegate NewSampleCallback = delegate { };

        /// <summary>
        /// Replaced by each configure call with the caller's list, before the device confirms it.
        /// </summary>
        internal List<CRTVStreamCaptureItem> CurrentCaptures = new List<CRTVStreamCaptureItem>();

        private ThreadCreator threadCreator;
        private CRTVStreamData cRTVStreamData;
        /// <summary>
        /// The stream thread locks only this buffer, so it does not wait while GetSamplesSince
        /// holds the user buffer.
        /// </summary>
        private CircularBuffer<CRTVStreamSample> privateBuffer = new CircularBuffer<CRTVStreamSample>(512);
        private CircularBuffer<CRTVStreamSample> userBuffer;

        public void Initialize()
        {
            userBuffer = new CircularBuffer<CRTVStreamSample>(NrOfSamplesToBuffer);
            threadCreator = new ThreadCreator(new ThreadStart(BufferFillerThread), "CRTVStreamCSV User Buffer filler");
            threadCreator.Start();
            cRTVStreamData = new CRTVStreamData();
            cRTVStreamData.QuerySet = QuerySet;
            cRTVStreamData.DeviceAddress = DeviceAddress;
            cRTVStreamData.NewSampleCallback += CRTVStreamData_NewSampleCallback;
            cRTVStreamData.Initialize();
        }

        public void ConfigureCapture(ushort captureConfigId, List<CRTVStreamCaptureItem> captures, Action configureSuccessfulCallback = null)
        {
            CurrentCaptures = captures;
            cRTVStreamData.TriggerConfigureCapture(captureConfigId, captures, configureSuccessfulCallback);
        }
        
        public void ConfigureCaptureWait(ushort capId, List<CRTVStreamCaptureItem> captures, CancellationToken? cancellationToken = null)
        {
            AutoResetEvent autoReset = new AutoResetEvent(false);
            CancellationToken ct = cancellationToken ?? new CancellationToken();

            CurrentCaptures = captures;
            cRTVStreamData.TriggerConfigureCapture(capId, captures, () => autoReset.Set());
            // Returns when the configure command has completed or the token is cancelled, without
            // telling which; with no token it waits until the command succeeds.
            WaitHandle.WaitAny(new WaitHandle[] { autoReset, ct.WaitHandle });
        }

        private void CRTVStreamData_NewSampleCallback(CRTVStreamSample sample)
        {
            NewSampleCallback(sample);
            lock (privateBuffer)
            {
                privateBuffer.PushBack(sample);
            }
        }

        private void BufferFillerThread()
        {
            while (false == threadCreator.CancellationToken.WaitHandle.WaitOne(100))
            {
                // Takes userBuffer before privateBuffer; code locking both must keep this order.
                lock (userBuffer)
                {
                    lock (privateBuffer)
                    {
                        // Moves every waiting sample in one pass, oldest first, then sleeps 100
                        // ms.
                        while (!threadCreator.CancellationToken.IsCancellationRequested)
                        {
                            if (privateBuffer.IsEmpty)
                            {
                                //buffers empty -> wait some ms
                                break;
                            }
                            var val = privateBuffer[0];
                            privateBuffer.PopFront();
                            userBuffer.PushBack(val);
                        }
                    }
                }
            }
        }

        public List<CRTVStreamSample> GetSamplesSince(DateTime since, bool andSinceLastSync)
        {
            List<CRTVStreamSample> ret = new List<CRTVStreamSample>();
            lock (userBuffer)
            {
                int startIndex = 0;
                // Scans from the newest sample backwards and stops at the first sample older than
                // since, or with andSinceLastSync also at the newest sync sample; that boundary
                // sample is included. If neither is found, the whole buffer is returned.
                for (int i = userBuffer.Size - 1; i >= 0; i--)
                {
                    if (andSinceLastSync && userBuffer[i].IsSync)
                    {
                        startIndex = i;
                        break;
                    }
                    if (userBuffer[i].Time < since)
                    {
                        startIndex = i;
                        break;
                    }
                }
                // Example: times 1, 2, 3, 4 and since 2.5 stop the scan at time 2, so 2, 3 and 4
                // are returned.
                for (int i = startIndex; i < userBuffer.Size; i++)
                {
                    ret.Add(userBuffer[i]);
                }
            }

            return ret;
        }

        public void SendSyncSignal()
        {
            // Sent by the stream thread at its next poll.
            cRTVStreamData.SendSyncSignal();
        }
    }
}
