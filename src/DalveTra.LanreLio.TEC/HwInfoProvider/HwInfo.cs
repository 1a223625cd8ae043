/*
 * Reads a device's identity over the query set once its version check passes, then derives
 * capability flags from the device type and raises a change notification. Initialize hooks the
 * version-OK event and, if the version is already OK, starts the read at once. The read runs on a
 * thread-pool task, so property changes and HwInfoChanged are raised off the calling thread. The
 * device type and hardware version feed HrLrMeas, Interfaces and the local capability mapping, so
 * they must be read before those updates run.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using DalveTra.Core.Diagnostics;
using DalveTra.Core.PropHelper;
using DalveTra.LanreLio.Core;

namespace DalveTra.LanreLio.TEC.HwInfoProvider
{
    public class HwInfo : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        public LanreLioQuerySet QuerySet;
        public byte? DeviceAddress;
        public delegate void HwInfoChangedEventHandler(HwInfo info);
        /// <summary>
        /// Like PropertyChanged, this starts with an empty handler so it can be raised without a
        /// null check; it is raised only after a complete, successful read.
        /// </summary>
        public event HwInfoChangedEventHandler HwInfoChanged = i => { };
        protected NotifyProperty Props;


        public HwInfoDeviceTypes DeviceType
        {
            get => Props.Get(HwInfoDeviceTypes.Unknown);
            set => Props.Set(value);
        }

        public int SerialNumber
        {
            get => Props.Get(0);
            set => Props.Set(value);
        }

        public int DeviceHardwareVersion
        {
            get => Props.Get(0);
            set => Props.Set(value);
        }

        public bool IsDoubleBipolar
        {
            get => Props.Get(true);
            set => Props.Set(value);
        }

        public int GpioNrOf
        {
            get => Props.Get(10);
            set => Props.Set(value);
        }

        public bool InitiallyLoaded
        {
            get => Props.Get(false);
            set => Props.Set(value);
        }

        public HwInfoHrLrMeas HrLrMeas = new HwInfoHrLrMeas();
        public HwInfoInterfaces Interfaces = new HwInfoInterfaces();

        public HwInfo()
        {
            Props = new NotifyProperty(this);
        }

        /// <summary>
        /// QuerySet must be assigned before this call. Subscribing first and then checking
        /// VersionIsOK means the read also runs when the version was confirmed earlier. Each later
        /// raise of the event starts another read.
        /// </summary>
        public void Initialize()
        {
            QuerySet.OnVersionIsOKTrue += QuerySet_OnVersionIsOKTrue;

            if (QuerySet.VersionIsOK)
            {
                QuerySet_OnVersionIsOKTrue();
            }
        }

        private void QuerySet_OnVersionIsOKTrue()
        {
            Task.Run(ReadDeviceInfo);
        }

        /// <summary>
        /// Any exception is logged and swallowed, so a failed read leaves InitiallyLoaded unchanged
        /// and HwInfoChanged unraised.
        /// </summary>
        private void ReadDeviceInfo()
        {
            try
            {
                var cmd = new LanreLioBasicCmd(QuerySet);
                DeviceType = (HwInfoDeviceTypes) cmd.GetINT32Value(DeviceAddress, 100);
                SerialNumber = cmd.GetINT32Value(DeviceAddress, 102);
                DeviceHardwareVersion = cmd.GetINT32Value(DeviceAddress, 101);

                HrLrMeas.UpdateInfo(DeviceType, DeviceHardwareVersion);
                Interfaces.UpdateInfo(DeviceType, DeviceHardwareVersion);

                UpdateInfo();

                InitiallyLoaded = true;
                HwInfoChanged(this);
            }
            catch (Exception ex)
            {
                TraceLog.Error("Unexpected terminated: " + ex.Message);
                TraceLog.Verbose(ex.ToString());
            }
        }

        /// <summary>
        /// Example: Tec1092 gives IsDoubleBipolar false and 8 GPIOs, while Tec1122 gives
        /// IsDoubleBipolar true and also 8 GPIOs. A type in neither list gets true and 10.
        /// </summary>
        private void UpdateInfo()
        {
            switch (DeviceType)
            {
                case HwInfoDeviceTypes.Tec1089:
                case HwInfoDeviceTypes.Tec1090:
                case HwInfoDeviceTypes.Tec1091:
                case HwInfoDeviceTypes.Tec1092:
                case HwInfoDeviceTypes.Tec1162:
                case HwInfoDeviceTypes.Tec1163:
                    IsDoubleBipolar = false;
                    break;
                default:
                    IsDoubleBipolar = true;
                    break;
            }

            switch (DeviceType)
            {
                case HwInfoDeviceTypes.Tec1089:
                case HwInfoDeviceTypes.Tec1090:
                    GpioNrOf = 4;
                    break;
                case HwInfoDeviceTypes.Tec1091:
                    GpioNrOf = 6;
                    break;
                case HwInfoDeviceTypes.Tec1092:
                case HwInfoDeviceTypes.Tec1122:
                case HwInfoDeviceTypes.Tec1123:
                    GpioNrOf = 8;
                    break;
                default:
                    GpioNrOf = 10;
                    break;
            }
        }
    }
}
