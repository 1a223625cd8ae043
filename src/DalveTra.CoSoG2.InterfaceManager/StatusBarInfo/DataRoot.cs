/*
 * Holds the status bar state shared by every InterfaceStatusBarInfo control: short and detail
 * connection texts, the interface state and the list of discovered devices. Each scalar property
 * raises PropertyChanged when set, even with an unchanged value, and only code in this assembly
 * can set them. The device list is an ObservableCollection, so adds and removes reach bound views.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace DalveTra.CoSoG2.InterfaceManager.StatusBarInfo
{
	internal class DataRoot : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged(string name)
		{
			var tempEvent = PropertyChanged;
			if (tempEvent != null)
				tempEvent(this, new PropertyChangedEventArgs(name));
		}

		private string shortInterfaceConnectionStatusText;

		public string ShortInterfaceConnectionStatusText
		{
			get { return shortInterfaceConnectionStatusText; }
			internal set
			{
				shortInterfaceConnectionStatusText = value;
				OnPropertyChanged("ShortInterfaceConnectionStatusText");
			}
		}

		private string detailInterfaceConnectionStatusText;

		public string DetailInterfaceConnectionStatusText
		{
			get { return detailInterfaceConnectionStatusText; }
			internal set
			{
				detailInterfaceConnectionStatusText = value;
				OnPropertyChanged("DetailInterfaceConnectionStatusText");
			}
		}

		private InterfaceStatus interfaceState;

		public InterfaceStatus InterfaceState
		{
			get { return interfaceState; }
			internal set
			{
				interfaceState = value;
				OnPropertyChanged("InterfaceState");
			}
		}

		public ObservableCollection<DeviceInfo> DiscoveredDevices { get; set; } = new ObservableCollection<DeviceInfo>();
	}
}
