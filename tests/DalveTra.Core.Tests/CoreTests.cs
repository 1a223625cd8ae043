/*
 * Exercises the core helpers through their public entry points: startup arguments grouped into
 * (category, key/value) tuples, worker threads that stop on their ThreadMaster's cancellation or
 * report a throw through its event, trace output gated by registered switches, and reflective
 * property copying. TraceLog.Switches, Trace.Listeners and AppSettings.Configuration are static,
 * so the tests that touch them undo what they added in a finally block. The property-tree tests
 * pass a dispatcher delegate. Running each callback at once makes an update synchronous, while
 * collecting the callbacks shows which changes wait for the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DalveTra.Core.Diagnostics;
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
            // The expected list shows what parsing keeps. Tokens before the first "/" category
            // ("prog", "stray") are dropped. Each "-Key=Value" is paired with the most recent
            // category, without its sign. A key with no "=" gets an empty value, so "-NoScan"
            // becomes ("Scan", ("NoScan", "")).
            var parsed = StartupArgumentHandler.ParseStartupArguments(
                new[] { "prog", "stray", "/Scan", "-Start=3", "-NoScan", "/Server", "-Port=50001" });

            // Assert.Equal compares the lists element by element, so the entries must also keep
            // their command-line order.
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
            // The creator is never handed to this master, yet cancelling the master stops it. The
            // test therefore relies on a thread started after a ThreadMaster exists being governed
            // by it.
            var master = new ThreadMaster("test");
            int rounds = 0;
            // creator is declared and set to null first so that the lambda can capture it. The
            // lambda only runs after Start, when the variable already holds the instance.
            ThreadCreator creator = null;
            // The loop runs only while NotCancelled returns true. rounds is raised with
            // Interlocked because the test thread reads it afterwards.
            creator = new ThreadCreator(() => { while (creator.NotCancelled(5)) Interlocked.Increment(ref rounds); }, "worker");
            creator.Start();
            // The pause lets the worker go round at least once, so that rounds > 0 can hold.
            Thread.Sleep(100);

            master.CancelAllThreads();
            // Waiting for termination before checking IsAlive keeps the assertion from racing the
            // worker's last round.
            master.WaitTillAllThreadsAreTerminated(2000);

            Assert.True(rounds > 0);
            Assert.False(creator.ThreadObject.IsAlive);
        }

        [Fact]
        public void MasterBuiltOnATokenReportsItsCancellation()
        {
            var source = new CancellationTokenSource();
            // The master takes an external token, and its state must follow the token live:
            // cancelling the source after construction flips IsTerminationRequested.
            var master = new ThreadMaster(source.Token, "test");

            Assert.False(master.IsTerminationRequested);
            source.Cancel();
            Assert.True(master.IsTerminationRequested);
        }

        [Fact]
        public void ThreadThatThrowsRaisesUnexpectedThreadEnd()
        {
            var master = new ThreadMaster("test");
            var ended = new ManualResetEventSlim();
            UnexpectedThreadEndEventArgs args = null;
            // The handler stores the arguments before it sets the event, so args is filled once
            // Wait returns true.
            master.OnUnexpectedThreadEnd += (s, e) => { args = e; ended.Set(); };

            // The creator is not kept. The only trace of the throw is the master's event, which
            // carries the thread name and the exception.
            new ThreadCreator(() => throw new InvalidOperationException("boom"), "failing").Start();

            // Wait with a timeout returns false if the event never comes, so the test fails
            // instead of hanging.
            Assert.True(ended.Wait(2000));
            Assert.Equal("failing", args.ThreadName);
            Assert.IsType<InvalidOperationException>(args.ThrownException);
        }

        [Fact]
        public void TraceLogWritesLevelsThatAConfiguredSwitchLetsThrough()
        {
            var writer = new StringWriter();
            var listener = new TextWriterTraceListener(writer);
            // The listener joins the global Trace.Listeners collection and is removed in finally,
            // so later tests do not write into this writer.
            Trace.Listeners.Add(listener);
            try
            {
                // The switch is named like the class passed to Warn and set to Warning. Info must
                // be filtered out and Warn let through, and the output shows the padded level name
                // followed by the type name.
                TraceLog.Switches.Add(new TraceSwitch("CoreTests", "test") { Level = TraceLevel.Warning });
                TraceLog.Info("not written {0}", 1);
                TraceLog.Warn(typeof(CoreTests), "value {0}", 42);
                // Flush pushes buffered text into the StringWriter before it is read.
                listener.Flush();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
                // Clear empties the whole static list, so later tests start without this Warning
                // switch.
                TraceLog.Switches.Clear();
            }

            var text = writer.ToString();
            Assert.DoesNotContain("not written", text);
            Assert.Contains("WARN    - CoreTests.", text);
            Assert.Contains("value 42", text);
        }

        [Fact]
        public void TraceConfigWithAnUnknownListenerTypeStillRegistersItsSwitches()
        {
            // The keys are colon-separated configuration paths. The listener type name resolves to
            // nothing, while the lowercase "warning" is expected to become TraceLevel.Warning. The
            // switch must be registered despite the failing listener.
            AppSettings.Configuration["TraceConfig:Listeners:Misspelled:Type"] = "System.Diagnostics.NoSuchTraceListener";
            AppSettings.Configuration["TraceConfig:Switches:CoreTestsConfig"] = "warning";
            try
            {
                AppSettings.LoadTraceConfig();

                Assert.Contains(TraceLog.Switches, s => s.DisplayName == "CoreTestsConfig" && s.Level == TraceLevel.Warning);
            }
            finally
            {
                TraceLog.Switches.Clear();
            }
        }

        public class Settings
        {
            public string Name { get; set; }
            public int? Limit { get; set; }
            public List<int> Values { get; set; } = new List<int>();
        }

        public class Frame
        {
            public Settings Inner { get; set; }
            public Spot Corner { get; set; }
        }

        /// <summary>
        /// A struct, so a change to X reaches the destination only if the whole value is assigned
        /// back.
        /// </summary>
        public struct Spot
        {
            public int X { get; set; }
        }

        /// <summary>
        /// An indexer appears as a public property that needs an index argument. The tests check
        /// that Name is still copied when such a property is present.
        /// </summary>
        public class IndexedSettings : Settings
        {
            private readonly string[] slots = new string[2];
            public string this[int i] { get => slots[i]; set => slots[i] = value; }
        }

        [Fact]
        public void PropertiesAreCopiedPastAnIndexer()
        {
            var copy = new IndexedSettings();
            var tree = new IndexedSettings();

            PropertiesUpdater.UpdatePublicProperties(copy, new IndexedSettings { Name = "LDD" });
            // callback => callback() runs each deferred change at once, making the tree update
            // synchronous.
            PropertiesUpdater.UpdatePropertiesTree(tree, new IndexedSettings { Name = "LDD" }, callback => callback());

            Assert.Equal("LDD", copy.Name);
            Assert.Equal("LDD", tree.Name);
        }

        [Theory]
        [InlineData(null, 5)]
        [InlineData(3, 5)]
        [InlineData(3, null)]
        public void TreeUpdateFindsAndCopiesAChangedNullableValue(int? old, int? now)
        {
            var destination = new Settings { Limit = old };

            // The rows cover null to value, value to value and value to null. The result is false
            // in each case, while Limit still takes the source value.
            Assert.False(PropertiesUpdater.UpdatePropertiesTree(destination, new Settings { Limit = now }, callback => callback()));
            Assert.Equal(now, destination.Limit);
        }

        [Fact]
        public void TreeUpdateCopiesANullObjectAndAChangedStructWhole()
        {
            var destination = new Frame { Inner = new Settings() };

            // The source Frame has Inner null, so the destination's Settings object is replaced by
            // null rather than descended into. Corner differs and is copied whole.
            Assert.False(PropertiesUpdater.UpdatePropertiesTree(destination, new Frame { Corner = new Spot { X = 4 } }, callback => callback()));
            Assert.Null(destination.Inner);
            Assert.Equal(4, destination.Corner.X);

            // Inner is null in the destination now, so this update has to assign the source's
            // Settings object.
            Assert.False(PropertiesUpdater.UpdatePropertiesTree(destination, new Frame { Inner = new Settings { Name = "TEC" } }, callback => callback()));
            Assert.Equal("TEC", destination.Inner.Name);
        }

        [Fact]
        public void TreeUpdateReplacesListElementsOnlyThroughTheDispatcher()
        {
            var destination = new Settings { Values = { 1, 2, 3 } };
            var pending = new List<Action>();

            // The lists differ in elements and length. With pending.Add as the dispatcher, nothing
            // is applied yet, so the destination still holds { 1, 2, 3 }.
            Assert.False(PropertiesUpdater.UpdatePropertiesTree(destination, new Settings { Values = { 1, 7, 8, 9 } }, pending.Add));
            Assert.Equal(new[] { 1, 2, 3 }, destination.Values);

            pending.ForEach(callback => callback());
            // Only after the collected callbacks run does the list equal the source, including the
            // added fourth element.
            Assert.Equal(new[] { 1, 7, 8, 9 }, destination.Values);
        }
    }
}
