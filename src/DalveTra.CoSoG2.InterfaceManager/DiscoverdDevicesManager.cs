/*
 * Keeps an observable list of discovered devices for the WPF UI, and posts every change through
 * the application dispatcher with BeginInvoke, so the collection is only touched on the UI thread
 * and callers return before the change runs. FtdiUpdateDevices brings the list in line with the
 * current FTDI serial numbers and drops entries idle for over 30 seconds. FtdiUpdateValues records
 * the probe result for one entry. Both post at Normal priority, so a value update queued after the
 * refresh that adds its entry finds that entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Collections.ObjectModel;

namespace DalveTra.CoSoG2.InterfaceManager {
  public class DiscoverdDevicesManager {
    public ObservableCollection<DiscoveredDevice> DiscoveredDevices = new ObservableCollection<DiscoveredDevice>();

    internal void FtdiUpdateValues(string ftdiSerialNumber, DiscoveredDeviceStatus status, string ifString = "", int? DeviceSerialNumber = null, string deviceName = "") {
      Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
        new Action(() => {
          // A device that the refresh already removed has no entry, and its update is dropped.
          var device = DiscoveredDevices.Where(p => p.IsFtdiDevice && p.FtdiSerialNumber == ftdiSerialNumber).SingleOrDefault();
          if (device == null) return;
          ifString = ifString.Trim();
          // Status only rises or stays equal. A Ready entry that later reports DoesNotAnswer keeps
          // Ready, and because LastSuccessfulUpdate is not refreshed, the next refresh more than
          // 30 s after the last accepted update removes it.
          if (status >= device.Status) {
            device.Status = status;
            switch (status) {
              case DiscoveredDeviceStatus.Unknown:
                device.Info = "Unknown, not asked yet";
                device.IfString = "";
                device.DeviceSerialNumber = null;
                break;
              case DiscoveredDeviceStatus.CanNotOpen:
                device.Info = "USB Port busy";
                device.IfString = "";
                device.DeviceSerialNumber = null;
                break;
              case DiscoveredDeviceStatus.DoesNotAnswer:
                device.Info = "No answer from device";
                device.IfString = "";
                device.DeviceSerialNumber = null;
                break;
              case DiscoveredDeviceStatus.IfStringNotMatch:
                device.Info = "Unknown device detected";
                device.IfString = ifString;
                device.DeviceSerialNumber = null;
                break;
              case DiscoveredDeviceStatus.Ready:
                device.Info = "Ready to connect";
                device.IfString = ifString;
                device.DeviceSerialNumber = DeviceSerialNumber;
                break;
              // All five statuses are handled above, so this only fires for a value cast from
              // outside the enum.
              default:
                throw new NotImplementedException();
            }

            // This timestamp is what FtdiUpdateDevices checks against its 30-second limit.
            device.LastSuccessfulUpdate = DateTime.Now;
          }
        }));
    }

    internal void FtdiUpdateDevices(List<string> currentSerialNumbers) {
      Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
        new Action(() => {
          // Removals are collected first, because removing from the collection inside its own
          // foreach throws.
          List<DiscoveredDevice> toRemove = new List<DiscoveredDevice>();
          foreach (var device in DiscoveredDevices) {
            // An entry goes if it is an FTDI entry no longer in the list, or if any entry was last
            // updated more than 30 s ago, e.g. an entry last updated 31 s before this refresh.
            if ((device.IsFtdiDevice && !currentSerialNumbers.Contains(device.FtdiSerialNumber))
              || device.LastSuccessfulUpdate < DateTime.Now - TimeSpan.FromSeconds(30)) {
              toRemove.Add(device);
            }
          }
          foreach (var device in toRemove) {
            DiscoveredDevices.Remove(device);
          }

          // New entries start as Unknown with LastSuccessfulUpdate set to now, giving them 30 s to
          // receive a status update.
          foreach (var serialNumber in currentSerialNumbers) {
            if (DiscoveredDevices.FirstOrDefault(p => p.FtdiSerialNumber == serialNumber) == null) {
              DiscoveredDevices.Add(new DiscoveredDevice() { IsFtdiDevice = true, FtdiSerialNumber = serialNumber });
            }
          }
        }));
    }
  }
}
