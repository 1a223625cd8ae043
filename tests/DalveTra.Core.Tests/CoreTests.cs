using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DalveTra.Core.Diagnostics;
using DalveTra.Core.ObjectHelper;
using DalveTra.Core.PropHelper;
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

        private class Item : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            private readonly NotifyProperty Props;
            public Item() { Props = new NotifyProperty(this); }
            public double Value { get => Props.Get(0.5); set => Props.Set(value); }
        }

        [Fact]
        public void NotifyPropertyReturnsTypedValuesAndRaisesOnlyOnChange()
        {
            var item = new Item();
            var changes = new List<string>();
            item.PropertyChanged += (s, e) => changes.Add(e.PropertyName);

            Assert.Equal(0.5, item.Value);
            item.Value = 0.5;
            item.Value = 2.0;

            Assert.Equal(2.0, item.Value);
            Assert.Equal(new[] { "Value" }, changes);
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
        [Serializable]
        public class Criteria
        {
            public bool Cancel;
            public Inner General { get; set; } = new Inner();
            [Serializable]
            public class Inner { public int? BranchId { get; set; } public string Ident { get; set; } }
        }

        [Fact]
        public void DeepCopySharesNoReferenceWithTheSource()
        {
            var source = new Criteria { Cancel = true, General = { BranchId = 7, Ident = "9023-LDD-113x G2    " } };

            var copy = ObjectCopier.DeepCopy(source);
            copy.General.BranchId = 8;

            Assert.True(copy.Cancel);
            Assert.Equal("9023-LDD-113x G2    ", copy.General.Ident);
            Assert.Equal(7, source.General.BranchId);
        }
    }
}
