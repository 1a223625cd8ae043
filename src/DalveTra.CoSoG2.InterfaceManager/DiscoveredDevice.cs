/*
 * Serves as a bindable row for one discovered device. Each public setter stores its value and
 * raises PropertyChanged with the property name, even when the value is unchanged.
 * LastSuccessfulUpdate is an internal field that raises no notification.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DalveTra.CoSoG2.InterfaceManager {
  public class DiscoveredDevice : INotifyPropertyChanged {
    private String ftdiSerialNumber;
    public String FtdiSerialNumber {
      get { return ftdiSerialNumber; }
      set { ftdiSerialNumber = value; OnPropertyChanged("FtdiSerialNumber"); }
    }

    private String ifString;

    public String IfString {
      get { return ifString; }
      set { ifString = value; OnPropertyChanged("IfString"); }
    }

    private Int32? deviceSerialNumber;

    public Int32? DeviceSerialNumber {
      get { return deviceSerialNumber; }
      set { deviceSerialNumber = value; OnPropertyChanged("DeviceSerialNumber"); }
    }

    private Boolean isFtdiDevice;

    public Boolean IsFtdiDevice {
      get { return isFtdiDevice; }
      set { isFtdiDevice = value; OnPropertyChanged("IsFtdiDevice"); }
    }

    private String info;

    public String Info {
      get { return info; }
      set { info = value; OnPropertyChanged("Info"); }
    }

    private DiscoveredDeviceStatus status;

    public DiscoveredDeviceStatus Status {
      get { return status; }
      set { status = value; OnPropertyChanged("Status"); }
    }

    /// <summary>
    /// Starts at creation time, so a newly added entry counts as freshly updated.
    /// </summary>
    internal DateTime LastSuccessfulUpdate = DateTime.Now;

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged(String name) {
      // Copying to a local means a handler removed between the null check and the call cannot make
      // the call fail on null.
      PropertyChangedEventHandler handler = PropertyChanged;
      if (handler != null) {
        handler(this, new PropertyChangedEventArgs(name));
      }
    }
  }
}
