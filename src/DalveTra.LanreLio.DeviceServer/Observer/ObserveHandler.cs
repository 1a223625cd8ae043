/*
 * Runs a background thread that builds a query set, a command wrapper and a TCP server over
 * PhyCom, then cycles: raise OnInterfaceConnect, optionally switch the bus to the high baud rate,
 * and every Interval poll each device in DevicesToObserve for its ident string, drawing one
 * console row per device plus a statistics row. Any exception that escapes the cycle marks the
 * shared query set not ready, raises OnInterfaceFailed, waits up to five seconds and starts again
 * from the connect step, until the thread's cancellation token is set. consoleLine is shared by
 * the polling and statistics steps to place their output.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using DalveTra.Core.ConsoleHelper;
using DalveTra.Core.Threading;
using DalveTra.LanreLio.PhyWrapper;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.DeviceServer.TcpService;

namespace DalveTra.LanreLio.DeviceServer.Observer;

public class ObserveHandler
{
    /// <summary>
    /// Read on the observer thread during every pass, so changes made after Initialize take effect
    /// on the next pass.
    /// </summary>
    public List<LanreLioDeviceInfo> DevicesToObserve = new();
    public bool SpeedChangeInitial = true;
    public bool SpeedChangeOnObserveTimeout = true;
    public bool SpeedChangeDoPeriodic = false;
    public bool SpeedChangeOldDoPeriodic = false;
    /// <summary>
    /// Passed as TemporaryBaudRate on the periodic and timeout-triggered speed commands; the port
    /// itself is switched only to SpeedChangeHighSpeed.
    /// </summary>
    public int SpeedChangeLowSpeed = 57600;
    public int SpeedChangeHighSpeed = 1000000;
    public TimeSpan Interval = TimeSpan.FromSeconds(1.0);
    public TcpServerSpecs ServerSpecs = new();

    public ILanreLioPhy PhyCom;

    private Stopwatch lastLineStopwatch = Stopwatch.StartNew();

    private ThreadCreator threadCreator;
    private LanreLioQuerySet querySet;
    private LanreLioBasicCmd basicCmd;
    private TcpServer tcpServer;
    /// <summary>
    /// Row of the next console line; DoObserveDevices resets it to 0 each pass and WriteStatistics
    /// places its line below the last device row.
    /// </summary>
    private int consoleLine;

    public event Action OnInterfaceConnect;
    public event Action OnInterfaceFailed;

    public void Initialize()
    {
        // PhyCom and ServerSpecs are read when the thread starts, so set them before calling
        // Initialize.
        threadCreator = new ThreadCreator(MangerThread, "Device Observer");
        threadCreator.Start();
    }

    public void ExternalCallOnInterfaceFailed()
    {
        // Unlike CallOnInterfaceFailed, exceptions from the handlers reach the caller here.
        OnInterfaceFailed();
    }

    private void MangerThread()
    {
        Console.CursorVisible = false;

        querySet = new LanreLioQuerySet(PhyCom);
        basicCmd = new LanreLioBasicCmd(querySet);
        tcpServer = new TcpServer(querySet, ServerSpecs);
        tcpServer.Initialize();
        do
        {
            try
            {
                // States Control
                StateControl();
            }
            catch (Exception ex)
            {
                // The query set is shared with the TCP server, so it is marked not ready before
                // the failure is reported.
                querySet.SetIsReady(false);
                Console.Clear();
                ConsoleIO.WriteRed("Exception: " + ex.Message);
                CallOnInterfaceFailed();
            }
            finally
            {
                // Doubles as the retry delay and the shutdown check: it returns at once when
                // cancellation is requested, so the do-while ends without the five-second pause.
                threadCreator.CancellationToken.WaitHandle.WaitOne(5000);
                Console.Clear();
            }
        } while (!threadCreator.CancellationToken.IsCancellationRequested);
    }

    private void StateControl()
    {
        // Phy not open. Try Connect Phy.
        Console.WriteLine("Trying to connect the physical interface");
        // The subscribed handler is expected to open PhyCom; if it throws, the outer catch reports
        // the failure and the next attempt follows after the pause.
        OnInterfaceConnect();
        Console.WriteLine("Physical interface successfull connected");

        //State Connected
        DoInitialSpeedChange();
        if (SpeedChangeDoPeriodic)
        {
            Console.WriteLine($"Sending periodic speed changes every {Interval.TotalMilliseconds}ms");
        }

        if (SpeedChangeOldDoPeriodic)
        {
            Console.WriteLine($"Sending periodic old speed changes every {Interval.TotalMilliseconds}ms");
        }

        // Leaves the startup messages readable for a second before the screen is cleared for the
        // status rows.
        Thread.Sleep(1000);
        Console.Clear();

        WorkingLoop();
    }

    private void WorkingLoop()
    {
        while (true)
        {
            // Waiting on the cancellation handle paces the passes and allows shutdown in the same
            // call; with the default Interval each pass starts one second after the previous one
            // ended.
            if (threadCreator.CancellationToken.WaitHandle.WaitOne(Interval))
            {
                return;
            }

            CheckConsolClear();

            DoPeriodicSpeedChange();

            DoPeriodicOldSpeedChange();

            DoObserveDevices();

            // Set after every completed pass, including ones where devices timed out, because
            // those errors are handled inside DoObserveDevices.
            querySet.SetIsReady(true);

            if (!PhyCom.IsConnectionOpen())
            {
                // Caught in MangerThread, which restarts from the connect step.
                throw new Exception("Interface is not connected");
            }

            //Statistics
            WriteStatistics();
        }
    }

    private void DoInitialSpeedChange()
    {
        if (!SpeedChangeInitial)
        {
            return;
        }

        Console.WriteLine("Do Initial Speed change");
        // Both commands and the 100 ms pauses run at the port's current rate; only at the end is
        // the local port itself switched to the new rate.
        basicCmd.ChangeComSpeed(255, SpeedChangeHighSpeed);
        Thread.Sleep(100);
        basicCmd.ChangeComSpeed(255, SpeedChangeHighSpeed);
        Thread.Sleep(100);

        // The additional command is sent only when at least one observed device is flagged
        // NeedsServiceChangeSpeed.
        if (DevicesToObserve.Where(p => p.NeedsServiceChangeSpeed).Count() > 0)
        {
            basicCmd.ChangeComSpeedSeSo(255, SpeedChangeHighSpeed);
            Thread.Sleep(100);
        }

        PhyCom.ChangeSpeed(SpeedChangeHighSpeed);
        Console.WriteLine($"Speed change sent. New Baud Rate is: {SpeedChangeHighSpeed}");
    }


    private void DoPeriodicSpeedChange()
    {
        if (!SpeedChangeDoPeriodic)
        {
            return;
        }

        basicCmd.ChangeComSpeed(255, SpeedChangeHighSpeed, new LanreLioQuerySetSpecs
        {
            TemporaryBaudRate = SpeedChangeLowSpeed
        });
    }

    private void DoPeriodicOldSpeedChange()
    {
        if (!SpeedChangeOldDoPeriodic)
        {
            return;
        }

        basicCmd.ChangeComSpeedSeSo(255, SpeedChangeHighSpeed);
    }

    private void DoObserveDevices()
    {
        Stopwatch sw = new Stopwatch();
        var didOneChangeSpeed = false;
        // Restarting at row 0 keeps each device on the same row every pass, so rows are
        // overwritten in place.
        consoleLine = 0;
        foreach (LanreLioDeviceInfo device in DevicesToObserve)
        {
            try
            {
                // Address text at column 0, status at column 50; "??" shows until the query ends,
                // and the trailing spaces blank out longer text from the previous pass.
                ConsoleIO.WriteTo(0, consoleLine, $"Address {device.DeivceAddress}\t{device}           ");
                ConsoleIO.WriteTo(50, consoleLine, "??           ");

                sw.Restart();
                // One retry and no ready-flag reset, so a single silent device neither stalls the
                // pass long nor marks the whole query set not ready.
                basicCmd.GetIdentString(device.DeivceAddress, new LanreLioQuerySetSpecs()
                {
                    NrOfReTrials = 1,
                    ResetReadyFlagOnFail = false
                });
                sw.Stop();

                ConsoleIO.WriteTo(50, consoleLine, $"OK {sw.ElapsedMilliseconds,4:F0} ms            ");
            }
            catch (ComCommandException ex)
            {
                // Only a timeout or a wrong sequence number wrapped in GeneralException is handled
                // per device; any other failure is rethrown, aborting the pass and leading to a
                // reconnect.
                if (ex.InnerException is LanreLioQuerySet.GeneralException)
                {
                    if (ex.InnerException.InnerException is LanreLioPhyTimeoutException)
                    {
                        ConsoleIO.WriteTo(50, consoleLine, "Timeout         ");

                        if (SpeedChangeOnObserveTimeout)
                        {
                            // Flagged devices get their own addressed command; for other devices
                            // the address-255 command is sent at most once per pass, so three
                            // timeouts among them send one command.
                            if (device.NeedsServiceChangeSpeed)
                            {
                                basicCmd.ChangeComSpeedSeSo(device.DeivceAddress, SpeedChangeHighSpeed, new LanreLioQuerySetSpecs
                                {
                                    TemporaryBaudRate = SpeedChangeLowSpeed,
                                    NrOfReTrials = 1,
                                    ResetReadyFlagOnFail = false
                                });
                                Thread.Sleep(100);
                            }
                            else if (!didOneChangeSpeed)
                            {
                                basicCmd.ChangeComSpeed(255, SpeedChangeHighSpeed, new LanreLioQuerySetSpecs
                                {
                                    TemporaryBaudRate = SpeedChangeLowSpeed
                                });
                                Thread.Sleep(100);
                                didOneChangeSpeed = true;
                            }
                        }
                    }
                    else if (ex.Message.Contains("Wrong Sequence Number"))
                    {
                        ConsoleIO.WriteTo(50, consoleLine, "Wrong Sequence Nr   ");
                    }
                    else
                    {
                        throw;
                    }
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                // Runs even when the exception is rethrown, keeping the row count in step with the
                // device list.
                consoleLine++;
            }
        }
    }

    private void WriteStatistics()
    {
        string stat = querySet.GetCliStatistics();
        stat += $"  TCP Con: {tcpServer.NrOfOpenConnections}";

        // Leaves one blank row: with three devices, rows 0 to 2 hold devices and the statistics go
        // on row 4.
        consoleLine++;
        ConsoleIO.WriteTo(0, consoleLine, stat);
        lastLineStopwatch.Restart();
    }

    /// <summary>
    /// -1 means the window geometry has not been recorded yet; the first call only records it.
    /// </summary>
    private int consoleOldWinHeight = -1;
    private int consoleOldWinLeft;
    private int consoleOldWinTop;
    private int consoleOldWinWidth;

    private void CheckConsolClear()
    {
        if (consoleOldWinHeight == -1)
        {
            consoleOldWinHeight = Console.WindowHeight;
            consoleOldWinLeft = Console.WindowLeft;
            consoleOldWinTop = Console.WindowTop;
            consoleOldWinWidth = Console.WindowWidth;
            return;
        }

        if (consoleOldWinHeight != Console.WindowHeight ||
            consoleOldWinLeft != Console.WindowLeft ||
            consoleOldWinTop != Console.WindowTop ||
            consoleOldWinWidth != Console.WindowWidth)
        {
            consoleOldWinHeight = Console.WindowHeight;
            consoleOldWinLeft = Console.WindowLeft;
            consoleOldWinTop = Console.WindowTop;
            consoleOldWinWidth = Console.WindowWidth;
            // Clearing after a resize or scroll removes text that was written at absolute
            // positions and would otherwise remain out of place.
            Console.Clear();
        }
    }

    private void CallOnInterfaceFailed()
    {
        try
        {
            // Exceptions from the handlers are caught so failure reporting cannot end the observer
            // loop.
            OnInterfaceFailed();
        }
        catch (Exception e)
        {
            ConsoleIO.WriteRed("OnInterfaceFailed returned: " + e.Message);
        }
    }
}
