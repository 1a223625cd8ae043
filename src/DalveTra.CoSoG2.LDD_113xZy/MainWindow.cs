/*
 * Main window that sets up the device connection and a set of tool windows, then routes menu,
 * button, mouse and remote commands to them. Window_Loaded configures the Connector with firmware
 * version bounds and connection criteria and starts connecting. It then creates every sub window,
 * several of them sharing the connector's QuerySet, and creates the Registration that writes,
 * imports and exports configuration. Remote commands from the SeSoTCP handler reuse the same
 * import and export paths as the buttons. Sub windows are built once and only shown on demand, and
 * Window_Closing stops the threads tracked by the ThreadMaster.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.IO;
using System.Windows.Threading;

using DalveTra.CoSoG2.BasicWindows;
using DalveTra.CoSoG2.ComControls;
using DalveTra.CoSoG2.ComControls.BasicPar.Option;

using DalveTra.Core.Diagnostics;
using DalveTra.Core.Threading;

using DalveTra.CoSoG2.InterfaceManager;
using DalveTra.LanreLio.Core;
using DalveTra.CoSoG2.CustLock;
using System.ComponentModel;
using DalveTra.CoSoG2.SeSoTCP;
using static DalveTra.LanreLio.Core.LanreLioG2Cmd;


namespace DalveTra.CoSoG2.LDD_113xZy
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created in the constructor, so Window_Closing can reach it even if Window_Loaded failed;
        /// closing cancels its threads and waits for them.
        /// </summary>
        ThreadMaster threadMaster;

        /// <summary>
        /// The sub window management
        /// </summary>
        ConnectionCriteriaWindow connectionWindow;
        /// <summary>
        /// Each sub window is created once in Window_Loaded and reused by the Show handlers, so
        /// these fields stay null until the window has loaded.
        /// </summary>
        MeSettingsWindow meSettingsWindow;
        SystemWindow systemWindow;
        PowerWindow powerWindow;
        IoWindow ioWindow;
        DebugWindow debugWindow;
        TraceWindow traceWindow;
        ComStatWindow comStatWindow;
        CommunicationWindow communicationWindow;
        FirmwareUpdaterMeFwWindow firmwareUpdaterWindow;
        TLLWindow tllWindow;
        AdvancedWindow advancedWindow;

        /// <summary>
        /// The overview window is given the graph window as its SubWindowGraph during loading.
        /// </summary>
        LddTopWindow lddTopWindow;
        LddGraphWindow lddGraphWindow;

        /// <summary>
        /// Owns the device link; its QuerySet is shared by the query-based windows, the
        /// Registration, the custom lock manager and the error list export.
        /// </summary>
        Connector interfaceConnector;

        /// <summary>
        /// Created after CollectAllWindowElements; serves the write, import and export buttons and
        /// the remote import and export commands.
        /// </summary>
        Registration CoSoG2ComControlsRegistration;

        public MainWindow()
        {
            this.threadMaster = new ThreadMaster("Default Thread Master");
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Created before the first TraceLog call below.
            traceWindow = new TraceWindow();
            TraceLog.Info("Window_Loaded"); 

            // Interface connector 
            interfaceConnector = new Connector();
            // The application and the firmware updater each have their own version bounds, all
            // taken from GlobalSettings.
            interfaceConnector.FirmwareVersionMin = GlobalSettings.FirmwareVersionMin;
            interfaceConnector.FirmwareVersionMax = GlobalSettings.FirmwareVersionMax;

            interfaceConnector.FirmwareVersionFwUpdaterMin = GlobalSettings.FirmwareVersionFwUpdaterMin;
            interfaceConnector.FirmwareVersionFwUpdaterMax = GlobalSettings.FirmwareVersionFwUpdaterMax;

            // Enables the FTDI path, lets it try connecting, and sets 921600 baud as its high
            // speed.
            interfaceConnector.LiveConnectionCriteria.Ftdi.Use = true;
            interfaceConnector.LiveConnectionCriteria.Ftdi.TryConnecting = true;
            interfaceConnector.LiveConnectionCriteria.Ftdi.SpeedChangeHigh = 921600;

            // Identification string and branch id from GlobalSettings are passed to the connector
            // as general connection criteria.
            interfaceConnector.LiveConnectionCriteria.General.DeviceIdentification = GlobalSettings.IdentificationString;
            interfaceConnector.LiveConnectionCriteria.General.BranchId = GlobalSettings.BranchId;

            // Start connecting
            interfaceConnector.StartConnecting();
            
            // Sub windows
            connectionWindow = new ConnectionCriteriaWindow();
            meSettingsWindow = new MeSettingsWindow();
            systemWindow = new SystemWindow();
            powerWindow = new PowerWindow();
            ioWindow = new IoWindow();
            debugWindow = new DebugWindow();
            communicationWindow = new CommunicationWindow();
            tllWindow = new TLLWindow();
            advancedWindow = new AdvancedWindow();
            // These four take the connector's QuerySet, so they must be created after the
            // connector above.
            firmwareUpdaterWindow = new FirmwareUpdaterMeFwWindow(interfaceConnector.QuerySet);
            lddTopWindow = new LddTopWindow(interfaceConnector.QuerySet);
            lddGraphWindow = new LddGraphWindow(interfaceConnector.QuerySet);
            comStatWindow = new ComStatWindow(interfaceConnector.QuerySet);

            // Collect all window elements...
            interfaceConnector.CollectAllWindowElements();

            // Setup the configuration registration object
            CoSoG2ComControlsRegistration = new Registration(interfaceConnector.QuerySet);

            // Set the window title 
            Title += DalveTra.Core.VersionControl.VersionHelper.GetTitleExtension();
            
            // Both windows exist at this point, so the overview window can hold a reference to the
            // graph window.
            lddTopWindow.SubWindowGraph = lddGraphWindow;

            // CustomLock 
            CustLockManager.Current.Initialize(interfaceConnector.QuerySet, "9023-LDD-113x G2    ");

            // SeSoTCP Server
            SeSoTCPCommandHandler seSoTCPHandler = new SeSoTCPCommandHandler()
            {
                FirmwareUpdaterWindow = firmwareUpdaterWindow
            };

            // The remote import and export handlers build the same settings as the buttons, but
            // without a try/catch, so their exceptions reach the command handler.
            seSoTCPHandler.OnImportConfigCommand += SeSoTCPCommandHandler_OnImportConfigCommand;
            seSoTCPHandler.OnExportConfigCommand += SeSoTCPCommandHandler_OnExportConfigCommand;
            seSoTCPHandler.OnProcessCustomCommand += SeSoTCPCommandHandler_OnProcessCustomCommand;
            // All three handlers are attached before Initialize is called.
            seSoTCPHandler.Initialize();
        }

        /// <summary>
        /// Dispatches on the command name in rxFields[1]; any unknown name gets a single-field
        /// reply naming it. Example: a second field "Foo" yields ["Custom Command not supported:
        /// Foo"]. rxFields needs at least two entries, and the import command needs a third.
        /// </summary>
        private List<string> SeSoTCPCommandHandler_OnProcessCustomCommand(List<string> rxFields)
        {
            List<string> txFields = null;

            if (rxFields[1] == "LDD Import Lookup Table")
            {
                txFields = ImportLddLookupTable(rxFields);
            }

            // Reached whenever no branch above produced a reply.
            if (txFields == null)
            {
                txFields = new List<string>();
                txFields.Add("Custom Command not supported: " + rxFields[1]);
            }

            return txFields;
        }

        /// <summary>
        /// Hands the third field to the overview window and answers "OK" as soon as
        /// StartDownloadLookupTable returns; nothing here checks how the download turns out.
        /// </summary>
        private List<string> ImportLddLookupTable(List<string> rxFields)
        {
            List<string> txFields = new List<string>();

            lddTopWindow.StartDownloadLookupTable(rxFields[2]);

            txFields.Add("OK");

            return txFields;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancel first, then wait up to 5000 ms for the threads to end; e.Cancel is never set,
            // so the window closes whatever the outcome of the wait.
            threadMaster.CancelAllThreads();
            threadMaster.WaitTillAllThreadsAreTerminated(5000);
        }

        private void BtnWriteConfig(object sender, RoutedEventArgs e)
        {
            CoSoG2ComControlsRegistration.BeginWriteConfig();
        }

        private void SeSoTCPCommandHandler_OnExportConfigCommand(object sender, string path)
        {
            // Settings are built from the given path, the device identification string and this
            // assembly's version, then exported.
            XmlExportImportConfigBase.XSettings xsettings = new XmlExportImportConfigBase.XSettings();
            xsettings.Path = path;
            xsettings.IdentificationString = GlobalSettings.IdentificationString;
            xsettings.ConfigurationSoftwareVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            CoSoG2ComControlsRegistration.ExportConfig(xsettings);
        }

        private void SeSoTCPCommandHandler_OnImportConfigCommand(object sender, string path)
        {
            // Same settings as export, but the file at path is read into the configuration.
            XmlExportImportConfigBase.XSettings xsettings = new XmlExportImportConfigBase.XSettings();
            xsettings.Path = path;
            xsettings.IdentificationString = GlobalSettings.IdentificationString;
            xsettings.ConfigurationSoftwareVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            CoSoG2ComControlsRegistration.ImportConfig(xsettings);
        }

        private void BtnExportConfig(object sender, RoutedEventArgs e)
        {
            // Nothing is exported unless ShowDialog returns true; false or null skips the export.
            Microsoft.Win32.SaveFileDialog dlgSave = new Microsoft.Win32.SaveFileDialog();
            dlgSave.Filter = "XML documents (.xml)|*.xml";

            bool? result = dlgSave.ShowDialog();
            if (result == true)
            {
                XmlExportImportConfigBase.XSettings xsettings = new XmlExportImportConfigBase.XSettings();
                xsettings.Path = dlgSave.FileName;
                xsettings.IdentificationString = GlobalSettings.IdentificationString;
                xsettings.ConfigurationSoftwareVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

                // A failed export is shown in a message box titled with the application's main
                // window title instead of propagating.
                try
                {
                    CoSoG2ComControlsRegistration.ExportConfig(xsettings);
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message, System.Windows.Application.Current.MainWindow.Title);
                }
            }
        }

        private void BtnImportConfig(object sender, RoutedEventArgs e)
        {
            // Nothing is imported unless the user confirms the dialog.
            Microsoft.Win32.OpenFileDialog dlgOpen = new Microsoft.Win32.OpenFileDialog();
            dlgOpen.Filter = "XML documents (.xml)|*.xml";

            bool? result = dlgOpen.ShowDialog();
            if (result == true)
            {
                XmlExportImportConfigBase.XSettings xsettings = new XmlExportImportConfigBase.XSettings() { };
                xsettings.Path = dlgOpen.FileName;
                xsettings.IdentificationString = GlobalSettings.IdentificationString;
                xsettings.ConfigurationSoftwareVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

                // A failed import is reported in a message box instead of propagating.
                try
                {
                    CoSoG2ComControlsRegistration.ImportConfig(xsettings);
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message, System.Windows.Application.Current.MainWindow.Title);
                }
            }
        }

        /// <summary>
        /// Show handlers reuse the instances created in Window_Loaded.
        /// </summary>
        private void MenuView_ShowTraceWindow(object sender, RoutedEventArgs e)
        {
            traceWindow.Show();
        }

        private void MenuView_ShowPowerWindow(object sender, RoutedEventArgs e)
        {
            powerWindow.Show();
        }

        private void MenuItem_ShowTLLWindow(object sender, RoutedEventArgs e)
        {
            tllWindow.Show();
        }

        private void MenuItem_ShowComStatWindow(object sender, RoutedEventArgs e)
        {
            comStatWindow.Show();
        }

        private void MenuView_ConnectionCriteriaWindow(object sender, RoutedEventArgs e)
        {
            connectionWindow.Show();
        }

        /// <summary>
        /// The login dialog is modal and owned by this window; a cancelled dialog shows nothing,
        /// and only matching text opens the ME settings and debug windows together.
        /// </summary>
        private void MenuTools_Login(object sender, RoutedEventArgs e)
        {
            LoginQueryWindow loginwindow = new LoginQueryWindow();
            loginwindow.Owner = this;
            loginwindow.Instruction = "Please enter your password and click OK.";
            if (loginwindow.ShowDialog() == true)
            {
                if (loginwindow.ResultText == "<hardware-config-password>")
                {
                    meSettingsWindow.Show();
                    debugWindow.Show();
                }
                else
                    System.Windows.MessageBox.Show("Wrong Password!",
                        System.Windows.Application.Current.MainWindow.Title,
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
            }
        }

        private void MenuItem_ShowCustomLockConfiguration(object sender, RoutedEventArgs e)
        {
            // A new configuration window is built on every click, and the password check happens
            // inside CheckPasswordAndShow, which receives this window.
            CustLockConfigWindow cw = new CustLockConfigWindow();
            cw.CheckPasswordAndShow(this);
        }

        private void BtnExportErrorList(object sender, RoutedEventArgs e)
        {
            // The export needs VersionIsOK on the shared QuerySet; when it is false the user is
            // told to connect the device and nothing else happens.
            if (!interfaceConnector.QuerySet.VersionIsOK)
            {
                System.Windows.MessageBox.Show("The device must be connected.", this.Title);
                return;
            }

            try
            {
                Microsoft.Win32.SaveFileDialog dlgSave = new Microsoft.Win32.SaveFileDialog();
                dlgSave.Filter = "TXT documents (.txt)|*.txt";

                bool? result = dlgSave.ShowDialog();
                if (result == false) return;

                
                // A fresh command object is built on the shared QuerySet for each export.
                DalveTra.LanreLio.Core.LanreLioG2Cmd lanreLioG2Cmd = new DalveTra.LanreLio.Core.LanreLioG2Cmd(interfaceConnector.QuerySet);

                // The whole error log is read as one string through GetBigData in read mode.
                string errorlog = lanreLioG2Cmd.GetBigData(null, 0x0460, 1, LanreLioG2Cmd.MeParType.read, null, 0);

                // Converts bare line feeds to CRLF for the text file, e.g. "a\nb" becomes
                // "a\r\nb".
                errorlog = errorlog.Replace("\n", "\r\n");

                // append is false, so an existing file is overwritten.
                StreamWriter streamWriter = new StreamWriter(dlgSave.FileName, false);
                streamWriter.Write(errorlog);
                streamWriter.Close();        
            }

            catch (Exception ex)
            {
                // Any failure in the dialog, the read or the write is shown to the user and logged
                // as a warning with the full exception text.
                System.Windows.MessageBox.Show("An unexpected error occurred + "+ ex.Message, this.Title);
                TraceLog.Warn(ex.ToString());
            }
        }

        private void MenuItem_ShowSystemWindow(object sender, RoutedEventArgs e)
        {
            systemWindow.Show();
        }

        private void MenuItem_ShowLddOverview(object sender, RoutedEventArgs e)
        {
            lddTopWindow.Show();
        }
        private void MenuItem_ShowLddGraph(object sender, RoutedEventArgs e)
        {
            lddGraphWindow.Show();
        }


        private void MenuItem_ShowIOWindow(object sender, RoutedEventArgs e)
        {
            ioWindow.Show();
        }

        private void MenuItem_ShowCommunicationWindow(object sender, RoutedEventArgs e)
        {
            communicationWindow.Show();
        }

        private void MenuItem_ShowAdvancedWindow(object sender, RoutedEventArgs e)
        {
            advancedWindow.Show();
        }

        private void BtnFirmwarUpdate(object sender, RoutedEventArgs e)
        {
            firmwareUpdaterWindow.Show();
        }

        /// <summary>
        /// The rectangle clicks open the same single instances as the matching menu items.
        /// </summary>
        private void RectLdd_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            lddTopWindow.Show();
        }

        private void RectSystem_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            systemWindow.Show();
        }

        private void RectPower_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            powerWindow.Show();
        }

        private void RectIo_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ioWindow.Show();
        }

        private void RectTll_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            tllWindow.Show();
        }

        private void RectCommunication_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            communicationWindow.Show();
        }
    }
}
