/*
 * Entry point of the console tool. The user picks a physical interface (FTDI, TCP or serial port),
 * which is wrapped in a LanreLioQuerySet and handed to a top-level menu that dispatches to the
 * command sub-menus. Each command object is built once on that one query set and reused every time
 * its sub-menu is entered. Control returns only when 0 is chosen, after which the using block
 * disposes the interface. Any exception from opening the interface or from a sub-menu unwinds all
 * loops and is printed in red before the final key prompt.
 */
using System;
using DalveTra.Core.Threading;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.PhyWrapper;

/// <summary>
/// Declared outside the namespace, so it sits in the global namespace. The parts are strings, which
/// keeps the leading zero in 04.
/// </summary>
static class VersionDefinition
{
    public const string Major = "3";
    public const string Minor = "04";
}

namespace DalveTra.LanreLio.Test
{
    class Program
    {
        static void Main(string[] args)
        {
            // Constructed first, before the thread is named and before any interface is opened.
            new ThreadMaster("Default Thread Master");
            System.Threading.Thread.CurrentThread.Name = "Demo App";

            try
            {
                Console.WriteLine("Test and demonstration tool for the .Net communication libs.");
                Console.WriteLine("Author: Dalvato Engineering GmbH ");
                Console.WriteLine("Description: It mainly uses the USB FTDI or Ethernet physical Interface to communicate with the Dalvato Engineering devices.");
                Console.WriteLine("");

                Console.WriteLine("Choose an option to connect the physical interface:");
                Console.WriteLine("01: FTDI");
                Console.WriteLine("02: Ethernet");
                Console.WriteLine("03: SerialPort (Comport like COM1, COM2...)");

                // If ChooseInterface returns null, the using block skips Dispose without error,
                // but LanreLioQuerySet then receives null.
                using (var comhandler = ChooseInterface())
                {
                    Console.WriteLine("Generating the LanreLioQuerySet with the selected physical interface.");
                    var lanreLioQuerySet = new LanreLioQuerySet(comhandler);
                    // These three settings are applied before MainFunctionLoop creates any command
                    // object, so every command starts from this state. The two flags are set to
                    // true directly, not from any check in this code.
                    lanreLioQuerySet.SetDefaultDeviceAddress(0);
                    lanreLioQuerySet.SetIsReady(true);
                    lanreLioQuerySet.SetVersionIsOK(true);

                    Console.WriteLine("Physical interface is ready");

                    MainFunctionLoop(lanreLioQuerySet);
                }
            }
            catch (Exception ex)
            {
                ConsoleHelper.WriteRed(ex.ToString());
            }

            Console.WriteLine("Press any key to exit.");
            Console.ReadKey();
        }

        static void MainFunctionLoop(LanreLioQuerySet lanreLioQuerySet)
        {
            // Instantiate all the Lanrelio Commands
            var lanreLioG1Basic = new G1SimpleBasicCommands(lanreLioQuerySet);
            var lanreLioG2 = new G2Commands(lanreLioQuerySet);
            var lanreLioLut = new LutG1Commands(lanreLioQuerySet);
            var lanreLioSpecialCmd = new DebugSpecialCommands(lanreLioQuerySet);
            var lanreLioMaintenance = new MaintenanceCommands(lanreLioQuerySet);
            var lanreLioLutLdd112x = new LutLDD112xCommands(lanreLioQuerySet);
            var lanreLioGeneralApi = new GeneralApiCommands(lanreLioQuerySet);

            var isRunning = true;
            while (isRunning)
            {
                Console.WriteLine("Select a Function:");
                Console.WriteLine("00: For exit");
                Console.WriteLine("01: G1 Simple Commands");
                Console.WriteLine("02: G2 Commands");
                Console.WriteLine("03: TEC Controller Specific Commands");
                Console.WriteLine("04: LDD-112x Specific Commands");
                Console.WriteLine("05: Debug Special Commands");
                Console.WriteLine("06: Maintenance Commands");
                Console.WriteLine("07: General API Commands");
                // Menu numbers don't follow the class order: 3 opens LutG1Commands and 4 opens
                // LutLDD112xCommands.
                var consoleLine = ConsoleHelper.ReadInt(0, 7, "Write an integer value and press enter: ");

                switch (consoleLine)
                {
                    case 0:
                        isRunning = false;
                        break;
                    case 1:
                        lanreLioG1Basic.SubLoop();
                        break;
                    case 2:
                        lanreLioG2.SubLoop();
                        break;
                    case 3:
                        lanreLioLut.SubLoop();
                        break;
                    case 4:
                        lanreLioLutLdd112x.SubLoop();
                        break;
                    case 5:
                        lanreLioSpecialCmd.SubLoop();
                        break;
                    case 6:
                        lanreLioMaintenance.SubLoop();
                        break;
                    case 7:
                        lanreLioGeneralApi.SubLoop();
                        break;
                }
            }
        }

        static ILanreLioPhy ChooseInterface()
        {
            // The default branch returns null for any value other than 1 to 3.
            switch (ConsoleHelper.ReadInt(1, 3, "Write an integer value and press enter: "))
            {
                case 1:
                    return ConnectFtdi();
                case 2:
                    return ConnectEthernet();
                case 3:
                    return ConnectSerialPort();
                default:
                    return null;
            }
        }

        static ILanreLioPhy ConnectFtdi()
        {
            Console.WriteLine("Try to open the FTDI first FTDI interface...");

            var phyWrapperFtdi = new LanreLioPhyFTDI();
            // Index 0 is passed to OpenByIndex; the 57600 below is the same value the serial port
            // path uses.
            phyWrapperFtdi.OpenByIndex(0);

            phyWrapperFtdi.LanreLioSetDefaultSettings(57600);

            return phyWrapperFtdi;
        }

        static ILanreLioPhy ConnectEthernet()
        {
            Console.WriteLine("Connecting to Ethernet interface");
            Console.Write("Enter the IP Address like 192.168.1.220 and press enter: ");
            // The text is passed on without checks; a null from ReadLine at end of input goes
            // straight to OpenClient.
            var ip = Console.ReadLine();

            var phyWrapperTcp = new LanreLioPhyTcp();
            // The port 50000 is fixed; only the host comes from the user.
            phyWrapperTcp.OpenClient(ip, 50000);


            return phyWrapperTcp;
        }

        static ILanreLioPhy ConnectSerialPort()
        {
            Console.WriteLine("Connecting to SerialPort");
            Console.Write("Please enter the PortName (like COM1) and press enter: ");
            var portName = Console.ReadLine();

            var phyWrapperSerialPort = new LanreLioPhySerialPort();

            // Uses the same 57600 as the FTDI path, with the port name passed on exactly as typed.
            phyWrapperSerialPort.OpenWithDefaultSettings(portName, 57600);

            return phyWrapperSerialPort;
        }
    }
}
