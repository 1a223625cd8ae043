/*
 * Describes one discovered device for the status bar: adapter serial, identification string,
 * device serial number, FTDI flag, info text and DeviceStatus, each raising PropertyChanged on
 * every set. StatusHandler fills these values and uses LastSuccessfulUpdate to expire entries.
 */
using System;
using System.ComponentModel;

namespace DalveTra.CoSoG2.InterfaceManager.StatusBarInfo
{
	internal class DeviceInfo : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged(string name)
		{
			var tempEvent = PropertyChanged;
			if (tempEvent != null)
				tempEvent(this, new PropertyChangedEventArgs(name));
		}

		private string ftdiSerialNumber;

		public string FtdiSerialNumber
		{
			get { return ftdiSerialNumber; }
			set
			{
				ftdiSerialNumber = value;
				OnPropertyChanged("FtdiSerialNumber");
			}
		}

		private string ifString;

		public string IfString
		{
			get { return ifString; }
			set
			{
				ifString = value;
				OnPropertyChanged("IfString");
			}
		}

		/// <summary>
		/// Null until the device reports Ready; every other status written by StatusHandler clears
		/// it.
		/// </summary>
		private int? deviceSerialNumber;

		public int? DeviceSerialNumber
		{
			get { return deviceSerialNumber; }
			set
			{
				deviceSerialNumber = value;
				OnPropertyChanged("DeviceSerialNumber");
			}
		}

		private bool isFtdiDevice;

		public bool IsFtdiDevice
		{
			get { return isFtdiDevice; }
			set
			{
				isFtdiDevice = value;
				OnPropertyChanged("IsFtdiDevice");
			}
		}

		private string info;

		public string Info
		{
			get { return info; }
			set
			{
				info = value;
				OnPropertyChanged("Info");
			}
		}

		private DeviceStatus status;

		public DeviceStatus Status
		{
			get { return status; }
			set
			{
				status = value;
				OnPropertyChanged("Status");
			}
		}

		/// <summary>
		/// A plain field without change notification; it starts at creation time and is refreshed
		/// by each accepted status update, and entries older than 30 seconds are removed by
		/// StatusHandler.FtdiUpdateDevices.
		/// </summary>
		internal DateTime LastSuccessfulUpdate = DateTime.Now;
	}
}
