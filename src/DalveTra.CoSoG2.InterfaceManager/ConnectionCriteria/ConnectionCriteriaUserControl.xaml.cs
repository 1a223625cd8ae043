/*
 * Lets the user edit connection criteria on a private deep copy of a shared CriteriaParameters
 * object, so the live object is untouched until Connect is pressed. CriteriaUserControlHandler
 * assigns LiveCriteriaParameters to every open instance. Each time a control becomes visible it
 * re-copies that object and binds the copy to its dock panel. On Connect the copy is checked and
 * handed with the live object to PropertiesUpdater. Then the close event is raised and the live
 * object's cancel flag is set.
 */
using DalveTra.CoSoG2.InterfaceManager.StatusBarInfo;
using DalveTra.Core.ObjectHelper;
using DalveTra.Core.PropHelper;
using DalveTra.WpfCore.ObjectHelper;
using System;
using System.Windows;
using System.Windows.Controls;

namespace DalveTra.CoSoG2.InterfaceManager.ConnectionCriteria
{
    /// <summary>
    /// Interaction logic for ConnectionCriteriaUserControl.xaml
    /// </summary>
    public partial class ConnectionCriteriaUserControl : UserControl
    {
        /// <summary>
        /// Edited copy bound to the UI; it only reaches the live object through btnConnect_Click.
        /// </summary>
        private CriteriaParameters localParameterCopy;

        public ConnectionCriteriaUserControl()
        {
            InitializeComponent();
        }
        public CriteriaParameters LiveCriteriaParameters { get; set; }

        public event EventHandler RaiseCloseWindow;

        /// <summary>
        /// Only the change to visible matters; if no live object is set, the previous copy (or
        /// null) is bound again unchanged.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                if (LiveCriteriaParameters != null)
                {
                    localParameterCopy = ObjectCopier.DeepCopy(LiveCriteriaParameters);
                }
                dockPannel.DataContext = localParameterCopy;
            }
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            // DeviceAddress is a byte, so this only rejects 255; values 0 to 254 pass.
            if (localParameterCopy.General.DeviceAddress >= 255)
            {
                MessageBox.Show("Device Address >= 255 is not allowed", Application.Current.MainWindow.Title);
                return;
            }
            PropertiesUpdater.UpdatePublicProperties(LiveCriteriaParameters, localParameterCopy);
            // Close window to make the connection take over the window
            RaiseCloseWindow?.Invoke(this, EventArgs.Empty);
            // Set on the live object after the close handlers have run; it is a public field, not
            // a property.
            LiveCriteriaParameters.CancelCurrentConnection = true;
        }
    }

    [Serializable]
    public class CriteriaParameters
    {
        public bool CancelCurrentConnection;

        /// <summary>
        /// Each nested section is created at construction, so a new instance has no null sections.
        /// </summary>
        public GeneralParameters General { get; set; } = new GeneralParameters();
        public EthernetParameters Ethernet { get; set; } = new EthernetParameters();
        public FtdiParameters Ftdi { get; set; } = new FtdiParameters();
        public SerialParameters Serial { get; set; } = new SerialParameters();
        /// <summary>
        /// MemberwiseClone copies references, so the clone shares the same General, Ethernet, Ftdi
        /// and Serial instances.
        /// </summary>
        public CriteriaParameters ShallowCopy()
        {
            return (CriteriaParameters)MemberwiseClone();
        }

        [Serializable]
        public class GeneralParameters
        {
            /// <summary>
            /// Can be null - e.g. ping or interfaceNumber
            /// </summary>
            public string DeviceIdentification { get; set; }
            public int? BranchId { get; set; }
            public bool DeviceAddressUse { get; set; }
            public byte DeviceAddress { get; set; }
            public bool DeviceSerialNumberUse { get; set; }
            public int DeviceSerialNumber { get; set; }
        }

        [Serializable]
        public class FtdiParameters
        {
            public bool Use { get; set; }
            public bool SpeedChangeUse { get; set; } = true;
            public int SpeedChangeLow { get; set; } = 57600;
            public int SpeedChangeHigh { get; set; } = 1000000;
            public bool TryConnecting { get; set; }
            public bool SerialNumberUse { get; set; }
            public string SerialNumber { get; set; }
            public string AssignedVirtualComPort { get; set; }
        }

        [Serializable]
        public class EthernetParameters
        {
            public bool Use { get; set; }
            public string Host { get; set; }
            public int Port { get; set; } = 50000;
        }

        [Serializable]
        public class SerialParameters
        {
            public bool Use { get; set; }
            public string PortName { get; set; } = "COM1";
            public bool SpeedChangeUse { get; set; }
            public int SpeedChangeLow { get; set; } = 57600;
            public int SpeedChangeHigh { get; set; } = 921600;
        }
    }


    internal static class CriteriaUserControlHandler
    {
        /// <summary>
        /// Walks every open window and points each ConnectionCriteriaUserControl in its logical
        /// tree at the same parameters object; a control's copy only refreshes when it next becomes
        /// visible.
        /// </summary>
        internal static void CollectAllgraphicalElementsAndSetData(CriteriaParameters parameters)
        {
            foreach (object window in Application.Current.Windows)
            {
                foreach (ConnectionCriteriaUserControl item in ObjectSearch.FindLogicalChildren<ConnectionCriteriaUserControl>((Window)window))
                {
                    item.LiveCriteriaParameters = parameters;
                }
            }
        }
    }
}
