/*
 * Owns the one DataRoot behind every InterfaceStatusBarInfo control in the application's open
 * windows. SetStatus records the overall interface state and texts, while the FTDI scan calls
 * FtdiUpdateDevices to sync the device list and FtdiUpdateValues to report each probe. Both FTDI
 * methods queue their work on the UI dispatcher at Normal priority, so they can be called from a
 * worker thread and run in call order; this puts a listing's new entries in place before that
 * scan's value updates.
 */
using DalveTra.Core.Diagnostics;
using DalveTra.CoSoG2.InterfaceManager.StatusBarInfo;
using DalveTra.WpfCore.ObjectHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DalveTra.CoSoG2.InterfaceManager.StatusBarInfo
{
	internal class StatusHandler
	{
		private DataRoot dataRoot = new DataRoot();

		/// <summary>
		/// Only controls present in open windows at call time receive the DataContext; a control
		/// created later stays unbound until this is called again.
		/// </summary>
		internal void CollectAllWindowElements()
		{
			CollectAllgraphicalElementsAndAssignDataContext();
		}

		internal void SetStatus(InterfaceStatus newState, string shortText, string detailText)
		{
			// An identical state and texts return early, so nothing is logged or notified again.
			if (newState == dataRoot.InterfaceState && shortText == dataRoot.ShortInterfaceConnectionStatusText && detailText == dataRoot.DetailInterfaceConnectionStatusText)
				return;

			dataRoot.ShortInterfaceConnectionStatusText = shortText;
			dataRoot.DetailInterfaceConnectionStatusText = detailText;
			dataRoot.InterfaceState = newState;

			switch (newState)
			{
				case InterfaceStatus.NotConnected:
					break;
				case InterfaceStatus.Connecting:
				case InterfaceStatus.LoadingParameters:
				case InterfaceStatus.Connected:
					TraceLog.Info("Status: {0}, Text: {1}", newState, detailText);
					break;
				case InterfaceStatus.Error:
				case InterfaceStatus.TooNew:
				case InterfaceStatus.TooOld:
				case InterfaceStatus.OnlyFirmwareUpdater:
					TraceLog.Warn("Status: {0}, Text: {1}", newState, detailText);
					break;
				default:
					break;
			}
		}

		internal InterfaceStatus GetInterfaceState()
		{
			return dataRoot.InterfaceState;
		}

		/// <summary>
		/// The matching FTDI entry must exist exactly once when the queued action runs, because
		/// Single throws otherwise.
		/// </summary>
		internal void FtdiUpdateValues(string ftdiSerialNumber, DeviceStatus status, string ifString = "", int? DeviceSerialNumber = null, string deviceName = "")
		{
			Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action) (() =>
			{
				var dev = dataRoot.DiscoveredDevices.Where(p => p.IsFtdiDevice && p.FtdiSerialNumber == ftdiSerialNumber).Single();

				ifString = ifString.Trim();

				// Statuses only move up in DeviceStatus order; a lower one is ignored and does not
				// refresh LastSuccessfulUpdate. A new entry starts at the enum's default value.
				if (status >= dev.Status) //update if status is same or higher
				{
					dev.Status = status;
					switch (status)
					{
						case DeviceStatus.Unknown:
							dev.Info = "Unknown, not asked yet";
							dev.IfString = "";
							dev.DeviceSerialNumber = null;
							break;
						case DeviceStatus.CanNotOpen:
							dev.Info = "USB port busy";
							dev.IfString = "";
							dev.DeviceSerialNumber = null;
							break;
						case DeviceStatus.DoesNotAnswer:
							dev.Info = "No answer from device";
							dev.IfString = "";
							dev.DeviceSerialNumber = null;
							break;
						case DeviceStatus.IfStringNotMatch:
							dev.Info = "Unknown device detected";
							dev.IfString = ifString;
							dev.DeviceSerialNumber = null;
							break;
						case DeviceStatus.BranchIdNotMatch:
							dev.Info = "Branch ID does not match";
							dev.IfString = ifString;
							dev.DeviceSerialNumber = null;
							break;
						case DeviceStatus.ServerErrorReceived:
							dev.Info = "Server error received";
							dev.IfString = ifString;
							dev.DeviceSerialNumber = null;
							break;
						case DeviceStatus.FtdiSerialNumberNoMatch:
							dev.Info = "FTDI Serial Number does not match";
							dev.IfString = "";
							dev.DeviceSerialNumber = null;
							break;
						case DeviceStatus.Ready:
							dev.Info = "Ready to connect";
							dev.IfString = ifString;
							dev.DeviceSerialNumber = DeviceSerialNumber;
							break;
						default:
							break;
					}
					dev.LastSuccessfulUpdate = DateTime.Now; //das sagt aus, dass ein updatevorgang stattfand und das device noch da ist
				}
			}));
		}

		internal void FtdiUpdateDevices(List<string> currentSerialNumbers)
		{
			Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action) (() =>
			{
				var entriesToRemove = new System.Collections.Generic.List<DeviceInfo>();
				foreach (var device in dataRoot.DiscoveredDevices)
				{
					// && binds tighter than ||: an entry is removed when it is an FTDI entry no
					// longer listed, or when it has not been updated for 30 seconds.
					if (device.IsFtdiDevice && !currentSerialNumbers.Contains(device.FtdiSerialNumber) || device.LastSuccessfulUpdate < DateTime.Now - TimeSpan.FromSeconds(30))
					{
						entriesToRemove.Add(device);
					}
				}

				foreach (var entry in entriesToRemove)
				{
					dataRoot.DiscoveredDevices.Remove(entry);
				}

				// A stale entry whose serial is still listed is re-added here as a fresh entry
				// with default status and a new timestamp; blank serials never get an entry.
				foreach (var serialNumber in currentSerialNumbers)
				{
					if (string.IsNullOrWhiteSpace(serialNumber))
						continue;

					if (dataRoot.DiscoveredDevices.FirstOrDefault(p => p.FtdiSerialNumber == serialNumber) == null)
					{
						var di = new DeviceInfo();
						di.IsFtdiDevice = true;
						di.FtdiSerialNumber = serialNumber;
						dataRoot.DiscoveredDevices.Add(di);
					}
				}
			}));
		}

		private void CollectAllgraphicalElementsAndAssignDataContext()
		{
			foreach (Window window in Application.Current.Windows)
			{
				foreach (var statusBarInfo in ObjectSearch.FindLogicalChildren<InterfaceStatusBarInfo>(window))
				{
					statusBarInfo.SetDataContext(dataRoot);
				}
			}
		}
	}
}
