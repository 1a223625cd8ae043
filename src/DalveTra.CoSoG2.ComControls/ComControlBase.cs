/*
 * Holds three related pieces. ComControlBase is a WPF base class for parameter controls. It keeps
 * each identity dependency property (ID, instance, names) mirrored in a plain field, so getters
 * never touch the dependency object, while setters go through the dispatcher. DirectAccess builds
 * sorted lookup lists from SynchronizeSiblings.MainComControls in Initialize, which must run
 * before any lookup and before LogHandler.Initialize, because LogHandler iterates
 * NumbersNoTextUpdateAlways. LogHandler stages incoming monitor values in small private buffers,
 * which a background thread drains every 100 ms into large public buffers. It also stores full
 * settings snapshots keyed by time.
 */
using DalveTra.Core.Diagnostics;
using DalveTra.Core.PropHelper;
using DalveTra.Core.ObjectHelper;
using DalveTra.Core.Threading;
using DalveTra.LanreLio.Core;
using OxyPlot;
using OxyPlot.Axes;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using DalveTra.CoSoG2.ComControls.XmlExportImport;
using static DalveTra.CoSoG2.ComControls.ComControlBase;

// ReSharper disable ArrangeAttributes

namespace DalveTra.CoSoG2.ComControls
{
    /// <summary>
    /// Base for parameter controls. Identity properties are read from cache fields that the static
    /// change callbacks update, so reading them from a worker thread does not need the dispatcher.
    /// </summary>
    public class ComControlBase : UserControl, INotifyPropertyChanged
    {
        public class UpdateSiblingsEventArgs : EventArgs
        {
            public enum Options
            {
                ActualValueChanged,
                UserInputChanged,
                MetaDataChanged,
                Initialize
            }

            public UpdateSiblingsEventArgs(Options option)
            {
                Option = option;
            }
            /// <summary>
            /// Public field rather than property, set once by the constructor.
            /// </summary>
            public Options Option;
        }

        /// <summary>
        /// Initialised with an empty delegate so raising the event never meets a null invocation
        /// list.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        /// <summary>
        /// The default 0 matches the initial value of meParIDCache, so the getter agrees with the
        /// dependency property before any set.
        /// </summary>
        public static readonly DependencyProperty MeParIDProperty =
            DependencyProperty.Register("MeParID", typeof(UInt16), typeof(ComControlBase), new PropertyMetadata((UInt16)0, MeParIDChanged));
        private UInt16 meParIDCache;

        [Category("CoSo General")]
        public UInt16 MeParID
        {
            get
            {
                return meParIDCache;
            }
            set 
            {
                // Dispatcher.Invoke runs SetValue synchronously on the UI thread and blocks the
                // caller until it finishes. MeParIDChanged then refreshes the cache, so a read
                // right after the set sees the new value. Setting the value it already has fires
                // no callback.
                Dispatcher.Invoke(() => SetValue(MeParIDProperty, value));
            }
        }
        
        static void MeParIDChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ComControlBase b = ((ComControlBase)d);
            // This callback is the only place the cache is written. Calling SetValue directly on
            // the UI thread also keeps it in sync.
            b.meParIDCache = (UInt16)e.NewValue;
        }

        public static readonly DependencyProperty MeParInstProperty =
            DependencyProperty.Register("MeParInst", typeof(byte), typeof(ComControlBase), new PropertyMetadata((byte)1, MeParInstChanged));
        /// <summary>
        /// Starts at 1 to match the dependency property's default of 1 registered above.
        /// </summary>
        private byte meParInstCache = 1;

        [Category("CoSo General")]
        public byte MeParInst
        {
            get
            {
                return meParInstCache;
            }
            set
            {
                Dispatcher.Invoke(() => SetValue(MeParInstProperty, value));
            }
        }

        static void MeParInstChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ComControlBase b = ((ComControlBase)d);
            b.meParInstCache = (byte)e.NewValue;
        }

        [Category("CoSo General")]
        public bool ParIsPassive
        {
            get
            {
                // Unlike its neighbours, this is stored through the Props helper instead of a
                // dependency property, with false passed to Get.
                return Props.Get(false);
            }
            set
            {
                Props.Set(value);
            }
        }

        [Category("CoSo General")]
        public XmlImportMode XmlImportModeConfig { get; set; }

        public static readonly DependencyProperty ParNameProperty =
            DependencyProperty.Register("ParName", typeof(string), typeof(ComControlBase), new PropertyMetadata("", ParNameChanged));
        /// <summary>
        /// Starts as the empty string to match the registered default, so the getter never returns
        /// null before a set.
        /// </summary>
        private string parNameCache = "";

        [Category("CoSo General")]
        public string ParName
        {
            get
            {
                return parNameCache;
            }
            set
            {
                Dispatcher.Invoke(() => SetValue(ParNameProperty, value));
            }
        }

        static void ParNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ComControlBase b = ((ComControlBase)d);
            b.parNameCache = (string)e.NewValue;
            
        }

        public static readonly DependencyProperty ParShortNameProperty =
            DependencyProperty.Register("ParShortName", typeof(string), typeof(ComControlBase), new PropertyMetadata("", ParShortNameChanged));
        private string parShortNameCache = "";

        [Category("CoSo General")]
        public string ParShortName
        {
            get
            {
                return parShortNameCache;
            }
            set
            {
                Dispatcher.Invoke(() => SetValue(ParShortNameProperty, value));
            }
        }

        static void ParShortNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ComControlBase b = ((ComControlBase)d);
            b.parShortNameCache = (string)e.NewValue;
            
        }

        public static readonly DependencyProperty ParDescriptionProperty =
            DependencyProperty.Register("ParDescription", typeof(string), typeof(ComControlBase), new PropertyMetadata("", ParDescriptionChanged));
        private string parDescriptionCache = "";

        [Category("CoSo General")]
        public string ParDescription
        {
            get
            {
                return parDescriptionCache;
            }
            set
            {
                Dispatcher.Invoke(() => SetValue(ParDescriptionProperty, value));
            }
        }

        static void ParDescriptionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ComControlBase b = ((ComControlBase)d);
            b.parDescriptionCache = (string)e.NewValue;
            
        }

        /// <summary>
        /// Created in the constructor with this control as owner.
        /// </summary>
        protected NotifyProperty Props;

        protected bool SuppressUpdateSiblings;
        protected bool SuppressUserInputDetection;
        internal Window ParentWindow;
        internal ComControlBase MainControl;
        internal List<ComControlBase> SubControls;

        public event EventHandler<UpdateSiblingsEventArgs> RaiseUpdateSiblings;

        /// <summary>
        /// The null-conditional call makes raising with no subscribers a no-op.
        /// </summary>
        protected virtual void OnRiseUpdateSiblings(UpdateSiblingsEventArgs e)
        {
            RaiseUpdateSiblings?.Invoke(this, e);
        }

        /// <summary>
        /// The base version throws NotImplementedException, so any subclass that receives sibling
        /// updates must override it.
        /// </summary>
        internal virtual void UpdateValuesFromSibling(ComControlBase sibling, UpdateSiblingsEventArgs e)
        {
            throw new NotImplementedException("This method should be overwritten by the inheriting classes");
        }


        /// <summary>
        /// Empty by default, so overriding is optional.
        /// </summary>
        internal virtual void RegisterNotifyPropertyBinders(ComControlBase main, ComControlBase sibling)
        {
        }

        public ComControlBase()
        {
            Props = new NotifyProperty(this);
        }


        public void InitializeGraphicalElements()
        {
            // Sends the Initialize option to every RaiseUpdateSiblings subscriber, letting
            // siblings set up their graphics from this control.
            OnRiseUpdateSiblings(new UpdateSiblingsEventArgs(UpdateSiblingsEventArgs.Options.Initialize));
        }


        public DateTime LastReadTime => LastReadTimeInternal;

        /// <summary>
        /// Stays DateTime.MinValue until code in this assembly sets it. The public LastReadTime
        /// exposes it read-only.
        /// </summary>
        internal DateTime LastReadTimeInternal = DateTime.MinValue;
    }

    public static class DirectAccess
    {
        /// <summary>
        /// SynchronizeSiblings and QuerySet must be assigned before Initialize or any lookup here
        /// runs; a null value makes these members throw NullReferenceException.
        /// </summary>
        internal static SynchronizeSiblings SynchronizeSiblings;
        internal static LanreLioQuerySet QuerySet;
        public static List<BasicPar.BasicParBase>BasicParBases;

        ///<summary>Contains all Number controls</summary>
        public static List<BasicPar.Number> Numbers;

        ///<summary>Contains all Number controls that have UpdatePolicy Always and NumberStyle != Latin</summary>
        public static List<BasicPar.Number> NumbersNoTextUpdateAlways;


        /// <summary>
        /// Get the ComControlbase of the element by its parameter name
        /// </summary>
        /// <param name="parameterName"></param>
        public static ComControlBase GetComControlBaseByName(string parameterName)
        {
            // Single throws InvalidOperationException when no control, or more than one, has this
            // name.
            return SynchronizeSiblings.MainComControls.Single(p => p.ParName == parameterName);
        }
        /// <summary>
        /// Get the ComControlbase of the element
        /// </summary>
        /// <param name="meParID"></param>
        public static ComControlBase GetComControlBaseById(UInt16 meParID, byte meParInst)
        {
            // Matches on both ID and instance. A missing pair or a duplicated pair throws
            // InvalidOperationException.
            return SynchronizeSiblings.MainComControls.Single(p => p.MeParID == meParID && p.MeParInst == meParInst);
        }


        public static bool SetImportValue(UInt16 meParID, byte meParInst, string value)
        { 
            // SingleOrDefault gives null for an unknown ID/instance pair but throws if two
            // parameters share the pair.
            var basicPar = BasicParBases.Where(p => p.MeParID == meParID && p.MeParInst == meParInst).SingleOrDefault();
            if (basicPar == null)
                return false;

            // The result is whatever the parameter reports for the XML string; an unknown pair
            // already returned false above.
            return basicPar.SetXmlImportString(value);
        }



        /// <summary>
        /// Set the value of the monitor object. This doesn't change the js definition. Only call this method in a dynamically mode,
        /// not NodeREde/JS-Tool!
        /// </summary>
        /// <param name="meParID"></param>
        public static bool SetValue(UInt16 meParID, byte meParInst, object inputValue)
        {
            var basicPar = BasicParBases.Where(p => p.MeParID == meParID && p.MeParInst == meParInst).SingleOrDefault();

            if (basicPar == null)
                return false;

            if (basicPar is BasicPar.Number number)
            {
                // The dynamic cast defers overload choice to run time, based on the boxed
                // argument's actual type.
                number.SetNewDynamicValue((dynamic)inputValue);
            }
            else if (basicPar is BasicPar.Option.OptionBase option && inputValue is int)
            {
                // Option parameters take only a boxed int. An option given a string, for example,
                // falls to the else branch and throws rather than returning false.
                option.SetNewValue((dynamic)inputValue);
            }
            else
                throw new NotImplementedException("Setting value for this type of ComControl is not implemented");

            return true;
        }

        public static object GetValue(UInt16 meParID, byte meParInst)
        {
            // Unlike SetValue and SetImportValue, an unknown pair throws KeyNotFoundException here
            // instead of returning a flag.
            var basicPar = BasicParBases.Where(p => p.MeParID == meParID && p.MeParInst == meParInst).SingleOrDefault();
            if (basicPar == null)
                throw new KeyNotFoundException("Parameter not found");

            if (basicPar is BasicPar.BasicParBase par)
            {
                return par.GetActualValue();
            }
            else
                throw new NotImplementedException("Getting value of this type of ComControl is not implemented");
        }



        /// <summary>
        /// A parameter as the data logger records it.
        /// </summary>
        public class Item
        {
            /// <summary>
            /// Holds a reference to the control, so every property read and GetExportValue call
            /// reflects the control's state at that moment, not when the Item was made.
            /// </summary>
            private readonly BasicPar.BasicParBase basicPar;

            internal Item(BasicPar.BasicParBase basicPar)
            {
                this.basicPar = basicPar;
            }

            public bool ParIsMonitor => basicPar.ParIsMonitor;
            public UInt16 MeParID => basicPar.MeParID;
            public byte MeParInst => basicPar.MeParInst;
            public string ParName => basicPar.ParName;

            public object GetExportValue()
            {
                return basicPar.GetSettingsLoggerValue();
            }
        }

        public static List<Item> GetAllItems()
        {
            // Creates fresh wrappers on each call, in BasicParBases order (ascending MeParID).
            return BasicParBases.Select(p => new Item(p)).ToList();
        }

        public static void Initialize()
        {
            // OrderBy is a stable sort, so instances sharing one MeParID keep their
            // MainComControls order. Calling Initialize again replaces all three lists.
            BasicParBases = SynchronizeSiblings.MainComControls.OfType<BasicPar.BasicParBase>().OrderBy(p => p.MeParID).ToList();


            // Left in MainComControls order, unsorted.
            Numbers = SynchronizeSiblings.MainComControls.OfType<BasicPar.Number>().ToList();

            // Keeps only numbers whose style is not Latin1 and whose policy is Always, sorted by
            // MeParID. LogHandler builds one buffer pair per entry of this list.
            NumbersNoTextUpdateAlways = Numbers.Where(i => i.NumberStyle != BasicPar.Number.NumberStyles.Latin1 &&
                    i.UpdatePolicy == BasicPar.ParUpdatePolicy.Always).OrderBy(i => i.MeParID).ToList();
        }

        public static bool IsConnected()
        {
            return QuerySet.VersionIsOK;
        }
        public static bool IsComInterfaceReady()
        {
            return QuerySet.IsReady;
        }
        public static bool AreBasicParComsInitialized()
        {
            return BasicPar.ComInterface.IsInitializedAfterConnect && StatusDisplay.ComInterface.IsInitializedAfterConnect;
        }

    }

    public static class LogHandler
    {
        public delegate void OnLogBufferMonitorDataAddedDelegate(int nrOfAddedValues);
        /// <summary>
        /// Per-number buffers of 270000 points that readers consume. BufferFillerThread writes them
        /// while holding a lock on this dictionary, so readers should lock it too.
        /// </summary>
        public static readonly Dictionary<BasicPar.Number, CircularBuffer<DataPoint>> LogBufferMonitor = new Dictionary<BasicPar.Number, CircularBuffer<DataPoint>>();

        /// <summary>
        /// Staging buffers of 360 points, filled by the monitor-value handler and the not-connected
        /// timer, then drained by BufferFillerThread.
        /// </summary>
        private static readonly Dictionary<BasicPar.Number, CircularBuffer<DataPoint>> logBufferMonitorPrivate =
            new Dictionary<BasicPar.Number, CircularBuffer<DataPoint>>();

        /// <summary>
        /// One snapshot of every BasicParBase's logger value per DateTime key. Writers lock this
        /// dictionary.
        /// </summary>
        public static readonly Dictionary<DateTime, Dictionary<BasicPar.BasicParBase, object>> LogBufferSettings =
            new Dictionary<DateTime, Dictionary<BasicPar.BasicParBase, object>>();
        public static event OnLogBufferMonitorDataAddedDelegate OnLogBufferMonitorDataAdded = delegate { };
        public static event Action OnLogBufferSettingsDataAdded = delegate { };
        /// <summary>
        /// While enabled after a lost connection, adds a NaN point per number every 500 ms. The
        /// next batch of monitor values disables it.
        /// </summary>
        private static System.Timers.Timer notConnectedTimer = new System.Timers.Timer();
        private static ThreadCreator threadCreator;
        /// <summary>
        /// Must follow DirectAccess.Initialize, and may run only once: Dictionary.Add throws
        /// ArgumentException on the second call, since the keys already exist.
        /// </summary>
        public static void Initialize()
        {
            foreach (var number in DirectAccess.NumbersNoTextUpdateAlways)
            {
                LogBufferMonitor.Add(number, new CircularBuffer<DataPoint>(270000));
                logBufferMonitorPrivate.Add(number, new CircularBuffer<DataPoint>(360));
            }
            notConnectedTimer.Elapsed += NotConnectedTimer_Elapsed;
            notConnectedTimer.Interval = 500; // ms
            // Unterlasse das Loggen, falls die Verbindung mit PR abbricht
            BasicPar.ComInterface.OnConnectionLost += delegate
            {
                notConnectedTimer.Enabled = true;
            };
            // The same snapshot routine runs after metadata reads, successful config writes and
            // completed config reads.
            BasicPar.ComInterface.OnMetaDataRead += LogSettings;
            BasicPar.ComInterface.OnWriteConfigSuccess += LogSettings;
            BasicPar.ComInterface.OnReadConfigCompleted += LogSettings;
            BasicPar.ComInterface.OnNewMonitorValues += ComInterface_OnNewMonitorValues;
            // The thread loops until threadCreator's cancellation token is signalled.
            threadCreator = new ThreadCreator(BufferFillerThread, "Monitor Log User Buffer filler");
            threadCreator.Start();
        }


        /// <summary>
        /// Log new monitor values to private log buffer
        /// - Signal/event to inform about new raw values
        /// The monitor values are moved to the user monitor retrospectively
        /// </summary>
        private static void ComInterface_OnNewMonitorValues(List<LanreLioG2Cmd.BulkParElement> bulkElements)
        {
            var now = DateTime.Now;
            // Any arriving values end the NaN gap filling started by OnConnectionLost.
            notConnectedTimer.Enabled = false;
            // Shared with the timer handler and BufferFillerThread, which may run on other
            // threads.
            lock (logBufferMonitorPrivate)
            {
                foreach (var number in DirectAccess.NumbersNoTextUpdateAlways)
                {
                    // Numbers missing from this batch are skipped. Two elements with the same
                    // Parent make SingleOrDefault throw.
                    var element = bulkElements.Where(p => p.Parent == number).SingleOrDefault();
                    if (element == null)
                        continue;

                    // The dynamic value lets the DataPoint(double, double) constructor convert
                    // whatever numeric type the element holds at run time.
                    logBufferMonitorPrivate[number].PushBack(new DataPoint(DateTimeAxis.ToDouble(now), (dynamic)element.Value));
                }
            }
        }
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, hence the lock.
        /// </summary>
        private static void NotConnectedTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            var now = DateTime.Now;
            lock (logBufferMonitorPrivate)
            {
                foreach (var number in DirectAccess.NumbersNoTextUpdateAlways)
                {
                    // NaN points appear as gaps in OxyPlot line series, marking time without a
                    // connection.
                    logBufferMonitorPrivate[number].PushBack(new DataPoint(DateTimeAxis.ToDouble(now), double.NaN));
                }
            }
        }


        private static void BufferFillerThread()
        {
            // WaitOne returns true once cancellation is signalled, ending the loop. Otherwise it
            // times out after 100 ms and a pass runs.
            while (!threadCreator.CancellationToken.WaitHandle.WaitOne(100))
            {
                int nrOfAddedValues = 0;
                // Lock order is LogBufferMonitor, then logBufferMonitorPrivate. Other code taking
                // both must use the same order to avoid deadlock.
                lock (LogBufferMonitor)
                {
                    lock (logBufferMonitorPrivate)
                    {
                        bool first = true;
                        foreach (var number in DirectAccess.NumbersNoTextUpdateAlways)
                        {
                            var privateBuf = logBufferMonitorPrivate[number];
                            var userBuf = LogBufferMonitor[number];

                            if (first)
                            {
                                // More than one staged point means several batches arrived since
                                // the last pass. This is only traced.
                                if (privateBuf.Size > 1)
                                {
                                    // Zu diesem Zeitpunkt sollte immer nur ein Element drin stehen
                                    TraceLog.Verbose("privateBuf.Size {0}", privateBuf.Size);
                                }
                                first = false;
                                // Falls bei der Connection eine Pause von mehreren Sekunden ist, wäre die Netto-Datenrate höher als 2/s
                                // Dann bleiben bei privateBuf gesammelt werden. Um überlaufen zu vermeiden wird privateBuf geleert
                                nrOfAddedValues = privateBuf.Size;
                            }
                            // Drains oldest-first into the user buffer. A cancellation request
                            // stops mid-drain and leaves the rest staged.
                            while (!privateBuf.IsEmpty && !threadCreator.CancellationToken.IsCancellationRequested)
                            {
                                var valueToAdd = privateBuf[0];
                                privateBuf.PopFront();
                                userBuf.PushBack(valueToAdd);
                            }
                        }
                    }
                }
                // Raised outside both locks on every pass, with 0 when nothing arrived or the
                // number list is empty.
                OnLogBufferMonitorDataAdded(nrOfAddedValues);
            }
        }

        /// <summary>
        /// Logs all basic settings in log buffer
        /// </summary>
        private static void LogSettings()
        {
            // The snapshot is built before the lock, so the lock is held only for the dictionary
            // write.
            var logValues = new Dictionary<BasicPar.BasicParBase, dynamic>();
            foreach (BasicPar.BasicParBase comControl in DirectAccess.BasicParBases)
            {
                logValues.Add(comControl, comControl.GetSettingsLoggerValue());
            }
            lock (LogBufferSettings)
            {
                // Keyed by DateTime.Now. A second snapshot taken at the same tick replaces the
                // first.
                LogBufferSettings[DateTime.Now] = logValues;
            }
            // Raised after the lock is released, so handlers can lock LogBufferSettings to read
            // the new entry.
            OnLogBufferSettingsDataAdded();
        }
    }

}
