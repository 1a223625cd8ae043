/*
 * Maps a few text commands onto parameter reads and writes on a device reached through the first
 * FTDI interface. With arguments, it connects on the calling thread, runs the first one or two
 * arguments as one command and exits. Without arguments, a background thread opens the interface,
 * connects and polls the device every 100 ms. When connecting or polling throws a communication
 * exception, that thread clears the ready flag and retries after one second. Meanwhile the main
 * thread reads console lines and runs them only while the shared query set reports ready.
 */
using DalveTra.Core.Threading;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.PhyWrapper;
using DalveTra.Core.Diagnostics;
using System;
using System.Linq;
using System.Threading;

namespace DalveTra.LanreLio.SCPI
{
    class Program
    {
        /// <summary>
        /// Created only in the constructor, so it stays null in argument mode; used on exit to
        /// cancel the connect thread and wait for it.
        /// </summary>
        static ThreadMaster threadMaster;
        /// <summary>
        /// Runs ConnectThread; its cancellation token ends both the retry loop and the polling
        /// loop.
        /// </summary>
        ThreadCreator threadCreator;

        /// <summary>
        /// Shared between the connect thread and the command loop; ConnectFtdi replaces it on every
        /// reconnect.
        /// </summary>
        static ILanreLioPhy lanreLioPhy;
        /// <summary>
        /// Null until the first ConnectDevice; its IsReady flag decides whether the interactive
        /// loop runs commands.
        /// </summary>
        static LanreLioQuerySet lanreLioQuerySet;
        /// <summary>
        /// Recreated by each ConnectDevice around the new query set, so commands always go through
        /// the latest connection.
        /// </summary>
        static LanreLioBasicCmd lanreLioBasicCmd;

               
        static void Main(string[] args)
        {
            // Arguments run as one command; without arguments the interactive loop reads standard
            // input.
            if (args.Length > 0){
                if (args.Length > 0) {
                    ConnectFtdi();
                    ConnectDevice(lanreLioPhy);
                    String command = args[0];
                    // Only two arguments are joined, so "…TargetObjectTemp:CH1" "25.5" becomes
                    // "…TargetObjectTemp:CH1 25.5", which matches the set path ending in a space;
                    // further arguments are ignored.
                    if (1 < args.Count()) { // there is a 2. word
                        command = command + " " +args[1];
                    }
                    TecCommandExecution(command);
                    return;
                }    
            }
            else{
                // The constructor runs the interpreter loop itself and returns only after exit.
                new Program();
            }
        }

        public Program()
        {
            threadMaster = new ThreadMaster("Default Thread Master");
            this.threadCreator = new ThreadCreator(this.ConnectThread, "Connect Thread");
            // The connect thread starts before the loop, so early commands may get the not-ready
            // error until the first connection succeeds.
            this.threadCreator.Start();
            ScpiCommandInterpreterLoop();
        }

        private static void ScpiCommandInterpreterLoop()
        {
            while (true)
            {
                try
                {
                    // read line from cmd line interface
                    string lineRead = Console.ReadLine();
                    TraceLog.Info("Executing Command: " + lineRead);

                    // Console.ReadLine returns null at end of input, which ends the program like ">>>EXIT".
                    if (lineRead == null || lineRead.StartsWith(">>>EXIT"))
                    {
                        Console.WriteLine("OK");
                        // Cancelling signals the token the connect thread waits on; the program
                        // then waits up to 1000 ms for it to end.
                        threadMaster.CancelAllThreads();
                        threadMaster.WaitTillAllThreadsAreTerminated(1000);
                        break;
                    }
                    else
                    {
                        // This is false before the first connection and after any failed one,
                        // because ConnectThread clears the flag.
                        if ((lanreLioQuerySet != null) && (lanreLioQuerySet.IsReady))
                        {
                            TecCommandExecution(lineRead);
                        }
                        else
                        {
                            Console.WriteLine(">>>ERROR: Interface not Ready!");
                        }
                    }

                }
                catch (ComCommandException ex)
                {
                    // Each exception is reported with the ">>>ERROR" prefix, and the loop
                    // continues with the next line.
                    TraceLog.Warn("ComCommandException occurred: " + ex.Message);
                    Console.WriteLine(">>>ERROR: ComCommandException occurred: " + ex.Message);
                }
                catch (DalveTra.LanreLio.PhyWrapper.LanreLioPhyIntefaceException ex)
                {
                    TraceLog.Warn("LanreLioPhyIntefaceException occurred: " + ex.Message);
                    Console.WriteLine(">>>ERROR: LanreLioPhyIntefaceException occurred: " + ex.Message);
                }
                catch (Exception ex)
                {
                    TraceLog.Warn("Unknown exception occurred: " + ex.Message);
                    Console.WriteLine(">>>ERROR: Unknown exception occurred: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Prefixes are tried in order and the first match wins. For the set command, the text
        /// after the path is parsed with the invariant culture, so "…CH1 25.5" yields 25.5; text
        /// that is not a number makes float.Parse throw.
        /// </summary>
        private static void TecCommandExecution(string commandString)
        {
            if (IsPath("TEC0:TempControl:NominalTemp:TargetObjectTemp:CH1 ", ref commandString))
            {
                lanreLioBasicCmd.SetFloatValue(null, 3000 /*par_TargetObjectTemperature*/, 1, float.Parse(commandString, System.Globalization.CultureInfo.InvariantCulture));
                Console.WriteLine("OK");
                return;
            }
            if (IsPath("TEC0:TempControl:NominalTemp:TargetObjectTemp:CH1?", ref commandString))
            {
                Console.WriteLine(lanreLioBasicCmd.GetFloatValue(null, 3000 /*par_TargetObjectTemperature*/, 1));
                return;
            }
            if (IsPath("TEC0:Monitor:TempMeasurement:ObjectTemp:CH1?", ref commandString))
            {
                Console.WriteLine(lanreLioBasicCmd.GetFloatValue(null, 1000 /*par_ObjectTemperature*/, 1));
                return;
            }
            if (IsPath("TEC0:Monitor:TempMeasurement:SinkTemp:CH1?", ref commandString))
            {
                Console.WriteLine(lanreLioBasicCmd.GetFloatValue(null, 1001 /*par_SinkTemperature*/, 1));
                return;
            }
            if (IsPath("TEC0:Monitor:DeviceStatus?", ref commandString))
            {
                // Status 1 prints Ready, 2 prints Run, 3 reads three more parameters, and any
                // other value prints the unknown message.
                switch (lanreLioBasicCmd.GetINT32Value(null, 104 /*par_DeviceStatus*/, 1))
                {
                    case 1:
                        {
                            Console.WriteLine("Ready");
                            return;
                        }
                    case 2:
                        {
                            Console.WriteLine("Run");
                            return;
                        }
                    case 3:
                        {
                            int deviceError = lanreLioBasicCmd.GetINT32Value(null, 105 /*par_DeviceError*/, 1);
                            int deviceModule = lanreLioBasicCmd.GetINT32Value(null, 106 /*par_DeviceModule*/, 1);
                            int deviceLine = lanreLioBasicCmd.GetINT32Value(null, 107 /*par_DeviceLine*/, 1);
                            Console.WriteLine("Error {0}.{1}.{2}", deviceError, deviceModule, deviceLine);
                            return;
                        }
                    default:
                        {
                            Console.WriteLine("Unknown Device Status");
                            return;
                        }
                }
            }

            Console.WriteLine(">>>ERROR: Unknown SCPI command");

        }

        /// <summary>
        /// Uses a case-sensitive StartsWith. On a match, the path is cut off the command, so "…CH1
        /// 25.5" leaves "25.5". On no match, the command is unchanged.
        /// </summary>
        private static bool IsPath(string path, ref string rawCommand)
        {
            if (rawCommand.StartsWith(path))
            {
                rawCommand = rawCommand.Substring(path.Length);
                return true;
            }
            else
            {
                return false;
            }
        }

        private void ConnectThread()
        {
            // WaitOne(1000) at the loop end returns true once cancelled, which ends the loop.
            // Otherwise it delays the next connection attempt by one second.
            do
            {
                try
                {
                    ConnectFtdi();
                    ConnectDevice(lanreLioPhy);
                    CheckConnectionLoop();
                }
                catch (ComCommandException ex)
                {
                    TraceLog.Warn("ComCommandException occurred: " + ex.Message);
                }
                catch (DalveTra.LanreLio.PhyWrapper.LanreLioPhyIntefaceException ex)
                {
                    TraceLog.Warn("LanreLioPhyIntefaceException occurred: " + ex.Message);
                }

                // Clearing the flag makes the interpreter refuse commands until ConnectDevice
                // succeeds again.
                if (lanreLioQuerySet != null)
                {
                    lanreLioQuerySet.SetIsReady(false);
                }
            }
            while (!threadCreator.CancellationToken.WaitHandle.WaitOne(1000));
            // cleanup
            if (lanreLioPhy != null) { 
                // The interface is closed when the thread ends.
                TraceLog.Info("Close open FTDI interface");
                ((LanreLioPhyFTDI)lanreLioPhy).Close();
            }
        }

        /// <summary>
        /// Closes any interface that is already open before opening the FTDI device at index 0 and
        /// applying default settings with 57600.
        /// </summary>
        private static void ConnectFtdi()
        {
            if (lanreLioPhy != null)
            {
                TraceLog.Info("Close open FTDI interface");
                ((LanreLioPhyFTDI)lanreLioPhy).Close();
            }

            TraceLog.Info("Try to open the FTDI first FTDI interface....");
            LanreLioPhyFTDI lanreLioPhyFtdi = new LanreLioPhyFTDI();
            lanreLioPhyFtdi.OpenByIndex(0);
            lanreLioPhyFtdi.LanreLioSetDefaultSettings(57600);
            lanreLioPhy = lanreLioPhyFtdi;
        }


        /// <summary>
        /// The parameter hides the static field of the same name. The query set and the command
        /// object are rebuilt each time, and every command uses device address 0.
        /// </summary>
        private static void ConnectDevice(ILanreLioPhy lanreLioPhy)
        {
            lanreLioQuerySet = new LanreLioQuerySet(lanreLioPhy);

            //About non addressable controllers: 
            // Do not use any address modifier when addressing non addressable controllers (aka 'broadcast the address'). 
            // To achieve this, you have to set the default address to an unmodified address: lanreLioQuerySet.SetDefaultDeviceAddress(0)

            //About addressable controllers: 
            //On addressable controllers, build the device address as described in 'The Thermoelectric Controller - Device Addressing'. 
            //For test purpose always put 0 for multi-drop and VirtualEEPROMaddress and set to 0 for single instance devices. 
            lanreLioQuerySet.SetDefaultDeviceAddress(0);

            lanreLioBasicCmd = new LanreLioBasicCmd(lanreLioQuerySet);
            string identString = lanreLioBasicCmd.GetIdentString(null);
            // The flag is set only after the identity read returns, so a device that does not
            // answer never becomes ready.
            lanreLioQuerySet.SetIsReady(true);

            TraceLog.Info("Device Connected: '{0}'", identString);
        }        
             

        /// <summary>
        /// Reads the identity string every 100 ms as a liveness check. A communication exception
        /// ends the loop and passes to ConnectThread, which reconnects; cancellation returns
        /// normally.
        /// </summary>
        private void CheckConnectionLoop()
        {

            while (true)
            {

                if (this.threadCreator.CancellationToken.WaitHandle.WaitOne(100))
                {
                    return;
                }
                
                lanreLioBasicCmd.GetIdentString(null);
            }

        }

    }
}
