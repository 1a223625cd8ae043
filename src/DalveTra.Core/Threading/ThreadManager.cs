using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using DalveTra.Core.Diagnostics;
using DalveTra.Core.StreamHelper;

namespace DalveTra.Core.Threading
{
  /// <summary>
  /// Wraps a background thread that is in its ThreadMaster's Threads list from Start until its run
  /// ends, and removes itself even when the method throws.
  /// </summary>
  public class ThreadCreator
  {
    /// <summary>
    /// Threads of this type are automatically handled nicely and especially
    /// added/removed to/from the thread manager.
    /// </summary>
    public Thread ThreadObject = null;

    private ThreadMaster localMaster;
    private ThreadStart externalMethod;      // From parameter to thread starter.
    
    /// <summary>
    /// Use this function instead of Thread.Start.
    /// </summary>
    public void Start()
    {
      // Registered before the thread runs, so WaitTillAllThreadsAreTerminated cannot see a count
      // of zero while a started thread has not yet been scheduled.
      if (localMaster != null)
      {
        lock (localMaster.LockObj)
        {
          localMaster.Threads.Add(ThreadObject);
        }
      }
      ThreadObject.Start();
    }

    public CancellationToken CancellationToken
    {
      get
      {
        return localMaster.InternalCancellationToken;
      }
    }
    public bool IsCancellationRequested
    {
      get
      {
        return CancellationToken.IsCancellationRequested;
      }
    }

    /// <summary>
    /// Helper function to allow the thread to terminate.
    /// </summary>
    /// <param name="millisecondsDelay"></param>
    /// <returns>False if the token was canceled</returns>
    public bool NotCancelled(int millisecondsDelay)
    {
      // Waits up to the delay, but returns at once when cancellation is signalled.
      return !CancellationToken.WaitHandle.WaitOne(millisecondsDelay);
    }
    /// <summary>
    /// Helper function to allow the thread to terminate.
    /// </summary>
    /// <returns>False if the token was canceled</returns>
    public bool NotCancelled()
    {
      return !CancellationToken.WaitHandle.WaitOne(0);
    }

    /// <summary>
    /// Use this function to know if you should exit the thread.
    /// </summary>
    /// <param name="milisecondsDelay"></param>
    /// <returns>True if the token was canceled</returns>
    public bool IsCancelled(int milisecondsDelay)
    {
      return CancellationToken.WaitHandle.WaitOne(milisecondsDelay);
    }

    /// <summary>
    /// Use this function to know if you should exit the thread.
    /// </summary>
    /// <returns>True if the token was canceled</returns>
    public bool IsCancelled()
    {
      return CancellationToken.WaitHandle.WaitOne(0);
    }

    // Constructors
    public ThreadCreator(ThreadStart threadMethod, string threadName)
    {
      // Uses the ThreadMaster most recently set on the calling thread (thread-static). If none was
      // set there, the master is null and the thread exits immediately once started.
      CreateThread(threadMethod, threadName, ThreadMaster.TStaticMaster);
    }
    public ThreadCreator(ThreadStart threadMethod, string threadName, ThreadMaster differentMaster)
    {
      CreateThread(threadMethod, threadName, differentMaster);
    }

    // Creates the background thread which registers itself at the thread master
    private void CreateThread(ThreadStart externalMethod, string name, ThreadMaster newMaster)
    {
      this.externalMethod = externalMethod;
      localMaster = newMaster;
      ThreadObject = new Thread(LocalThreadMethod);
      ThreadObject.IsBackground = true;
      ThreadObject.Name = name;
    }

    private void LocalThreadMethod()
    {
      // Finish if we don't have a master.
      if (localMaster == null)
      {
        return;
      }

      // The master is passed on to the new thread, so ThreadCreator and
      // ThreadMaster.CancellationToken work from inside it without passing it explicitly.
      ThreadMaster.TStaticMaster = localMaster;
      try
      {
        TraceLog.Verbose($"Thread '{ThreadObject.Name}' on '{localMaster.Name}' started.");
        externalMethod();
      }
      catch (Exception e)
      {
        TraceLog.Error($"Thread '{ThreadObject.Name}' terminated because of an unhandled exception! Message {e}");

        UnexpectedThreadEndEventArgs edata = new UnexpectedThreadEndEventArgs() { ThreadName = ThreadObject.Name, ThrownException = e };
        // Exceptions are swallowed here after logging and raising the event. They do not crash the
        // process.
        localMaster.RiseOnUnexpectedThreadEnd(edata);
      }
      finally
      {
        lock (localMaster.LockObj)
        {
          localMaster.Threads.Remove(ThreadObject);
        }
        TraceLog.Verbose($"Thread '{ThreadObject.Name}' finished.");
      }
    }
  }

  public class UnexpectedThreadEndEventArgs : EventArgs
  {
    public string ThreadName { get; set; }
    public Exception ThrownException { get; set; }
  }

  public sealed class ThreadMaster : IDisposable
  {
    /// <summary>
    /// One master per thread. Creating a ThreadMaster sets it for the constructing thread.
    /// </summary>
    [ThreadStatic] internal static ThreadMaster TStaticMaster = null;

    internal object LockObj = new object();
    internal List<Thread> Threads = new List<Thread>();
    internal CancellationToken InternalCancellationToken;
    internal string Name;

    private CancellationTokenSource cancellationTokenSource;
    public event EventHandler<UnexpectedThreadEndEventArgs> OnUnexpectedThreadEnd;

    /// <summary>
    /// Set if the token is already canceled.
    /// </summary>
    public bool IsTerminationRequested
    {
      get
      {
        // The token of either constructor: the own source's or the caller's.
        return InternalCancellationToken.IsCancellationRequested;
      }
    }

    public ThreadMaster(string name = "Default Thread Master")
    {
      cancellationTokenSource = new CancellationTokenSource();
      CreateThreadMaster(cancellationTokenSource.Token, name);
    }
    /// <summary>
    /// Cancellation is controlled by the caller's token. CancelAllThreads throws
    /// NotSupportedException for masters built this way.
    /// </summary>
    public ThreadMaster(CancellationToken cancellationToken, string name = "Default Thread Master")
    {
      CreateThreadMaster(cancellationToken, name);
    }

    /// <summary>
    /// Cancels all threads of this thread master.
    /// </summary>
    public void CancelAllThreads()
    {
      TraceLog.Verbose($"{Name}: Set Token to Cancel.");
      if (cancellationTokenSource == null)
      {
        throw new NotSupportedException("This function can only be used when no cancellation token is fed to the constructor of the ThreadMaster!");
      }
      else
      {        
        cancellationTokenSource.Cancel();
      }
      TraceLog.Verbose($"{Name}: Set Token to Cancel returned.");
    }

    /// <summary>
    /// This function waits for all threads to terminate.
    /// </summary>
    /// <param name="timeout">Timeout to wait for all threads to terminate in milliseconds. Set to 0 for unlimited timeout.</param>
    public void WaitTillAllThreadsAreTerminated(int timeout)
    {
      TraceLog.Verbose($"{Name}: Wait method entered. Timeout: {timeout}ms");
      bool allThreadsFinished = false;
      Stopwatch stopWatch = new Stopwatch();
      stopWatch.Start();

      // A timeout of 0 waits forever. The count is polled every 10 ms, so the measured time is
      // rounded up to about that step.
      while (timeout == 0 || stopWatch.ElapsedMilliseconds < timeout)
      {
        Thread.Sleep(10);
        lock (LockObj)
        {
          if (Threads.Count == 0)
          {
            allThreadsFinished = true;
            break;
          }
        }
      }
      stopWatch.Stop();

      if (allThreadsFinished)
      {
        TraceLog.Verbose($"{Name}: All threads stopped within {stopWatch.ElapsedMilliseconds}ms.");
      }
      else
      {
        TraceLog.Warn($"{Name}: Not all threads stopped within {stopWatch.ElapsedMilliseconds}ms.");
        lock (LockObj)
        {
          foreach (var thread in Threads)
          {
            TraceLog.Warn($"{Name}: Thread '{thread.Name}' is still running!");
          }
        }
      }
    }

    /// <summary>
    /// Starts a thread which terminates the application after the given timeout or when all threads are finished.
    /// </summary>
    /// <param name="timeout">The timeout the new thread will wait.</param>
    /// <param name="callback">The callback function to terminate the application.</param>
    public void StartTerminateApplicationAfterTimeout(int timeout, Action callback)
    {
      // Background thread, so it does not keep the process alive on its own. The callback runs on
      // this thread, not on the caller's.
      Thread thread = new Thread(() => ApplicationTerminatorThread(timeout, callback));
      thread.IsBackground = true;
      thread.Name = "Application Terminator";
      thread.Start();
    }


    // This function acceses one element of the Static member TStaticMaster -> allows the creation of static functions which need cancellationToken
    public static CancellationToken CancellationToken
    {
      get
      {
        // Throws NullReferenceException on a thread where no master was set or inherited.
        return TStaticMaster.InternalCancellationToken;
      }
    }

    public void Dispose()
    {
      try
      {
        cancellationTokenSource.Dispose();
      }
      catch (Exception e)
      {
        TraceLog.Error("Dispose failed: " + e.Message);
      }
    }

    internal void RiseOnUnexpectedThreadEnd(UnexpectedThreadEndEventArgs args)
    {
      if (OnUnexpectedThreadEnd != null)
        OnUnexpectedThreadEnd(this, args);
    }

    // Private methods
    private void CreateThreadMaster(CancellationToken cancellationToken, string name)
    {
      InternalCancellationToken = cancellationToken;
      Name = name;
      ThreadMaster.TStaticMaster = this;
      TraceLog.Verbose("{0}: Registered", Name);
    }

    private void ApplicationTerminatorThread(int timeout, Action callback)
    {
      TraceLog.Verbose($"{Name}: Wait till all threads have terminated. Timeout: {timeout}ms");
      bool allThreadsFinished = false;
      Stopwatch stopWatch = new Stopwatch();
      stopWatch.Start();

      while (timeout == 0 || stopWatch.ElapsedMilliseconds < timeout)
      {
        Thread.Sleep(10);
        lock (LockObj)
        {
          if (Threads.Count == 0)
          {
            allThreadsFinished = true;
            break;
          }
        }
      }
      stopWatch.Stop();

      if (allThreadsFinished)
      {
        TraceLog.Verbose($"{Name}: All threads stopped within {stopWatch.ElapsedMilliseconds}ms.");
      }
      else
      {
        TraceLog.Warn($"{Name}: Not all threads stopped within {stopWatch.ElapsedMilliseconds}ms.");
        lock (LockObj)
        {
          foreach (var thread in Threads)
          {
            TraceLog.Warn($"{Name}: Thread '{thread.Name}' is still running!");
          }
        }
      }

      TraceLog.Verbose($"{Name}: Calling the callback function to exit the application.");
      // Called whether or not all threads finished within the timeout.
      callback();
    }
  }
}
