/*
 * One decoded stream frame: its estimated time, the capture configuration ID in force, whether it
 * came from a sync frame, and its values keyed by item ID.
 */
using System;
using System.Collections.Generic;

namespace DalveTra.LanreLio.TEC.CRTVStream
{
    public class CRTVStreamSample
    {
        public DateTime Time;
        public ushort CaptureConfigId;

        public bool IsSync;

        /// <summary>
        /// Values are boxed float, int, double or long as decoded from the frame.
        /// </summary>
        public Dictionary<int, object> Items = new Dictionary<int, object>();

        public override string ToString()
        {
            return string.Format("{0}: Sync: {1}; ID: {2}; ItemsCount: {3}", Time.ToString("mm:ss.fff"), IsSync, CaptureConfigId, Items.Count);
        }
    }
}
