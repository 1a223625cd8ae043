/*
 * Two classes turn a device type, and for one device its hardware version, into fixed hardware
 * facts: measurement channel counts and presence, the HR ADC type, the LrVps value and the labels
 * of three UARTs. Each class keeps its properties in a NotifyProperty helper that its constructor
 * creates, so the helper exists before any property is read. Each UpdateInfo call overwrites every
 * property its switches set, so the object holds only the latest device type passed in and nothing
 * from earlier calls.
 */
using System.Collections.Generic;
using DalveTra.LanreLio.Core;
using DalveTra.Core.PropHelper;
using DalveTra.Core.Diagnostics;
using System.Runtime.CompilerServices;
using System.ComponentModel;

// This file is used to cache the content of the hardware info record on the TEC.

namespace DalveTra.LanreLio.TEC.HwInfoProvider
{
    public class HwInfoHrLrMeas : INotifyPropertyChanged
    {
        protected NotifyProperty Props;
        public event PropertyChangedEventHandler PropertyChanged = new PropertyChangedEventHandler((i, p) => { });

        public int HrNrOf
        {
            get { return Props.Get(0); }
            set { Props.Set(value); }
        }
        public int LrNrOf
        {
            get { return Props.Get(0); }
            set { Props.Set(value); }
        }
        public HwInfoAdcTypes HrAdcType
        {
            get { return Props.Get(HwInfoAdcTypes.ADS1220); }
            set { Props.Set(value); }
        }
        public float LrVps
        {
            get { return Props.Get(0.0f); }
            set { Props.Set(value); }
        }

        /// <summary>
        /// Keys are channel numbers, 1 to 2 for HR and 1 to 4 for LR. These are public fields, not
        /// Props properties, so changing an entry does not go through a property setter.
        /// </summary>
        public Dictionary<int, bool> HrChPresent = new Dictionary<int, bool>();
        public Dictionary<int, bool> LrChPresent = new Dictionary<int, bool>();

        /// <summary>
        /// All keys are filled with false up front, so lookups of channels 1..2 and 1..4 find a key
        /// even before UpdateInfo runs.
        /// </summary>
        public HwInfoHrLrMeas()
        {
            Props = new NotifyProperty(this);

            HrChPresent[1] = false;
            HrChPresent[2] = false;
            LrChPresent[1] = false;
            LrChPresent[2] = false;
            LrChPresent[3] = false;
            LrChPresent[4] = false;
        }

        /// <summary>
        /// Two independent switches run in turn: the first sets counts and channel presence, the
        /// second sets the ADC type and LrVps. In the first switch every branch writes all six
        /// dictionary entries, so the key set never changes.
        /// </summary>
        internal void UpdateInfo(HwInfoDeviceTypes deviceType, int hardwareVersion)
        {
            switch (deviceType)
            {
                case HwInfoDeviceTypes.Tec1091: //OEM Quad V2
                case HwInfoDeviceTypes.Tec1089: // OEM Quad V1
                case HwInfoDeviceTypes.Tec1090: //OEM Dual
                case HwInfoDeviceTypes.Tec1092: //Dual OEM for new VSource
                    HrNrOf = 1;
                    LrNrOf = 1;
                    HrChPresent[1] = true;
                    HrChPresent[2] = false;
                    LrChPresent[1] = true;
                    LrChPresent[2] = false;
                    LrChPresent[3] = false;
                    LrChPresent[4] = false;
                    break;
                // Present channels are not always contiguous: here LrNrOf is 2, but the present LR
                // channels are 1 and 3, not 1 and 2.
                case HwInfoDeviceTypes.Tec1162:
                case HwInfoDeviceTypes.Tec1163:
                    HrNrOf = 1;
                    LrNrOf = 2;
                    HrChPresent[1] = true;
                    HrChPresent[2] = false;
                    LrChPresent[1] = true;
                    LrChPresent[2] = false;
                    LrChPresent[3] = true;
                    LrChPresent[4] = false;
                    break;
                case HwInfoDeviceTypes.Tec1122: // TEC-1122 (Cinch)
                case HwInfoDeviceTypes.Tec1123: // TEC-1123 (ERNI)
                    HrNrOf = 2;
                    LrNrOf = 2;
                    HrChPresent[1] = true;
                    HrChPresent[2] = true;
                    LrChPresent[1] = true;
                    LrChPresent[2] = true;
                    LrChPresent[3] = false;
                    LrChPresent[4] = false;
                    break;
                // Any device type not listed above, including values with no named case, gets the
                // full layout of 2 HR and 4 LR channels.
                default: //TEC-1161, TEC-1166, TEC-1167
                    HrNrOf = 2;
                    LrNrOf = 4;
                    HrChPresent[1] = true;
                    HrChPresent[2] = true;
                    LrChPresent[1] = true;
                    LrChPresent[2] = true;
                    LrChPresent[3] = true;
                    LrChPresent[4] = true;
                    break;
            }

            switch (deviceType)
            {
                case HwInfoDeviceTypes.Tec1091:
                    // Only this device reads hardwareVersion. For example, 299 gives ADS1247A5V
                    // with 3.3, while 300 or more gives ADS1220 with 3.0.
                    if (hardwareVersion >= 300)
                    {
                        HrAdcType = HwInfoAdcTypes.ADS1220;
                        LrVps = 3.0f;
                    }
                    else
                    {
                        HrAdcType = HwInfoAdcTypes.ADS1247A5V;
                        LrVps = 3.3f;
                    }
                    break;
                case HwInfoDeviceTypes.Tec1089:
                case HwInfoDeviceTypes.Tec1090:
                case HwInfoDeviceTypes.Tec1122:
                case HwInfoDeviceTypes.Tec1123:
                    HrAdcType = HwInfoAdcTypes.ADS1247A3V;
                    LrVps = 3.3f;
                    break;
                case HwInfoDeviceTypes.Tec1092:
                    HrAdcType = HwInfoAdcTypes.ADS1220;
                    LrVps = 3.3f;
                    break;
                // Tec1162 and Tec1163, which had their own case in the first switch, take this
                // branch here and get ADS1220 with 3.0.
                default: // TEC-1161, TEC-1162, TEC-1163, TEC-1166, TEC-1167
                    HrAdcType = HwInfoAdcTypes.ADS1220;
                    LrVps = 3.0f;
                    break;
            }
        }
    }

    public class HwInfoInterfaces : INotifyPropertyChanged
    {
        protected NotifyProperty Props;
        public event PropertyChangedEventHandler PropertyChanged = new PropertyChangedEventHandler((i, p) => { });

        /// <summary>
        /// Each label reads as an empty string until UpdateInfo sets it.
        /// </summary>
        public string Uart1InterfaceType
        {
            get { return Props.Get(""); }
            set { Props.Set(value); }
        }
        public string Uart2InterfaceType
        {
            get { return Props.Get(""); }
            set { Props.Set(value); }
        }
        public string Uart3InterfaceType
        {
            get { return Props.Get(""); }
            set { Props.Set(value); }
        }

        public HwInfoInterfaces()
        {
            Props = new NotifyProperty(this);
        }

        /// <summary>
        /// The labels depend only on deviceType. Each branch sets all three UARTs, with "N/A"
        /// marking a UART the device does not have.
        /// </summary>
        internal void UpdateInfo(HwInfoDeviceTypes deviceType, int hardwareVersion)
        {
            switch (deviceType)
            {
                case HwInfoDeviceTypes.Tec1091: // OEM Quad V2
                    Uart1InterfaceType = "USB";
                    Uart2InterfaceType = "RS232 TTL";
                    Uart3InterfaceType = "RS485";
                    break;
                case HwInfoDeviceTypes.Tec1092: // New VSource OEM
                    Uart1InterfaceType = "RS232 TTL";
                    Uart2InterfaceType = "RS485";
                    Uart3InterfaceType = "N/A";
                    break;
                case HwInfoDeviceTypes.Tec1089: // OEM Quad V1
                case HwInfoDeviceTypes.Tec1090: // OEM Dual
                case HwInfoDeviceTypes.Tec1122: // TEC-1122 (Cinch)
                case HwInfoDeviceTypes.Tec1123: // TEC-1123 (ERNI) 
                case HwInfoDeviceTypes.Tec1161: // TEC-1161
                    Uart1InterfaceType = "USB";
                    Uart2InterfaceType = "RS485 CH1";
                    Uart3InterfaceType = "RS485 CH2";
                    break;
                case HwInfoDeviceTypes.Tec1162: // TEC-1162
                case HwInfoDeviceTypes.Tec1163: // TEC-1163
                case HwInfoDeviceTypes.Tec1166: // TEC-1166
                case HwInfoDeviceTypes.Tec1167: // TEC-1167
                    Uart1InterfaceType = "USB";
                    Uart2InterfaceType = "RS485 CH1";
                    Uart3InterfaceType = "RS232 TTL";
                    break;
                // Unlike the channel layout above, an unlisted device type gets "Unknown" labels
                // rather than the settings of some known device.
                default:
                    Uart1InterfaceType = "Unknown";
                    Uart2InterfaceType = "Unknown";
                    Uart3InterfaceType = "Unknown";
                    break;
            }
        }
    }
}
