/*
 * Lists the devices found by a discovery manager by binding the items control to the manager's
 * collection, so the list follows changes in that collection.
 */
using DalveTra.CoSoG2.InterfaceManager;
using DalveTra.CoSoG2.InterfaceManager.ConnectionCriteria;
using System.Windows;

namespace DalveTra.CoSoG2.LTC_114x
{
    public partial class DeviceDiscoveryWindow : Window
    {
        private readonly DiscoverdDevicesManager discoverdDevicesManager;
        public ConnectionCriteria CurrentConnectionCriteria;

        public DeviceDiscoveryWindow(DiscoverdDevicesManager discoverdDevicesManager)
        {
            InitializeComponent();

            this.discoverdDevicesManager = discoverdDevicesManager;

            // The list is bound to the manager's collection itself, with no copy, so the window
            // shows devices as the manager discovers them.
            DevicesItemsControl.ItemsSource = discoverdDevicesManager.DiscoveredDevices;
        }
    }
}
