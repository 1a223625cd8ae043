using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DalveTra.Core.Diagnostics;
using DalveTra.Core.StartupHelper;
using DalveTra.Core.Threading;

namespace DalveTra.Core.Tests
{
    public class CoreTests
    {
        [Fact]
        public void StartupArgumentsAreGroupedByCategory()
        {
            var parsed = StartupArgumentHandler.ParseStartupArguments(
                new[] { "prog", "stray", "/Scan", "-Start=3", "-NoScan", "/Server", "-Port=50001" });

            Assert.Equal(new List<(string, KeyValuePair<string, string>)>
            {
                ("Scan", new KeyValuePair<string, string>("Start", "3")),
                ("Scan", new KeyValuePair<string, string>("NoScan", "")),
                ("Server", new KeyValuePair<string, string>("Port", "50001")),
            }, parsed);
        }

        [Fact]
        public void ThreadRunsUntilItsMasterCancelsIt()
        {
            var master = new ThreadMaster("test");
            int rounds = 0;
            ThreadCreator creator = null;
            creator = new ThreadCreator(() => { while (creator.NotCancelled(5)) Interlocked.Increment(ref rounds); }, "worker");
            creator.Start();
            Thread.Sleep(100);

            master.CancelAllThreads();
            master.WaitTillAllThreadsAreTerminated(2000);

            Assert.True(rounds > 0);
            Assert.False(creator.ThreadObject.IsAlive);
        }

        [Fact]
        public void ThreadThatThrowsRaisesUnexpectedThreadEnd()
        {
            var master = new ThreadMaster("test");
            var ended = new ManualResetEventSlim();
            UnexpectedThreadEndEventArgs args = null;
            master.OnUnexpectedThreadEnd += (s, e) => { args = e; ended.Set(); };

            new ThreadCreator(() => throw new InvalidOperationException("boom"), "failing").Start();

            Assert.True(ended.Wait(2000));
            Assert.Equal("failing", args.ThreadName);
            Assert.IsType<InvalidOperationException>(args.ThrownException);
        }

        [Fact]
        public void TraceLogWritesLevelsThatAConfiguredSwitchLetsThrough()
        {
            var writer = new StringWriter();
            var listener = new TextWriterTraceListener(writer);
            Trace.Listeners.Add(listener);
            try
            {
                TraceLog.Switches.Add(new TraceSwitch("CoreTests", "test") { Level = TraceLevel.Warning });
                TraceLog.Info("not written {0}", 1);
                TraceLog.Warn(typeof(CoreTests), "value {0}", 42);
                listener.Flush();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
                TraceLog.Switches.Clear();
            }

            var text = writer.ToString();
            Assert.DoesNotContain("not written", text);
            Assert.Contains("WARN    - CoreTests.", text);
            Assert.Contains("value 42", text);
        }
    }
}
