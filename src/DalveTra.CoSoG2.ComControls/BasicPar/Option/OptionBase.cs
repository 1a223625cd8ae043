/*
 * Maps a parameter's numbered options to a selection and to text for export, import and logging.
 * UserSelectedIndex holds the user's choice as a position in OptionItems, while ParActual is
 * compared against item Numbers, so SetNewValue and SetXmlImportString turn a number or text into
 * an index. Sibling controls are kept in step by UpdateValuesFromSibling. During Initialize, a
 * sibling takes the other control's OptionItems instance, which raises OptionItemsReplaced through
 * the property callback.
 */
using DalveTra.Core.PropHelper;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace DalveTra.CoSoG2.ComControls.BasicPar.Option
{
    public class OptionBase : BasicParBase
    {
        #region Public Members

        #region Dependency Props

        /// <summary>
        /// The callback runs whenever the property gets a different collection, including the
        /// assignment in the constructor; it only raises OptionItemsReplaced.
        /// </summary>
        public static readonly DependencyProperty OptionItemsProperty =
            DependencyProperty.Register("OptionItems", typeof(ObservableCollection<OptionItem>),
                                        typeof(OptionBase), new UIPropertyMetadata(null, (d, e) => ((OptionBase)d).OptionItemsReplaced()));

        /// <summary>
        /// OptionItems got another collection (a sibling takes its main control's): a control that
        /// follows the collection's changes subscribes to the new one.
        /// </summary>
        internal event Action OptionItemsReplaced = delegate { };

        [Category("CoSo Detail")]
        public ObservableCollection<OptionItem> OptionItems
        {
            get { return (ObservableCollection<OptionItem>)GetValue(OptionItemsProperty); }
            set { SetValue(OptionItemsProperty, value); }
        }

        #endregion

        #region Properties

        public PropObservable<int> UserSelectedIndex { get; set; }

        public PropObservable<int?> UserSelectedNumber { get; set; }

        #endregion

        #endregion

        #region Constructors

        public OptionBase()
        {
            // The property's registered default is null, so each instance creates its own
            // collection here.
            OptionItems = new ObservableCollection<OptionItem>();
            // -1 means no item is selected.
            UserSelectedIndex = new PropObservable<int>(-1);
            UserSelectedNumber = new PropObservable<int?>(null);
        }

        #endregion

        #region Public Methods

        public object GetNewValue()
        {
            return this.ParNew;
        }

        public void SetNewValue(int number)
        {
            // SingleOrDefault throws if two items carry the same Number, so item numbers must be
            // unique. An unknown number leaves the selection unchanged and only writes a warning.
            var selectedItem = OptionItems.SingleOrDefault(item => item.Number == number);
            if (selectedItem == null)
            {
                Core.Diagnostics.TraceLog.Warn("Parameter {0}; MeParID {1}.{2}; Value '{3}' not found!", this.ParName, this.MeParID, this.MeParInst, number);
                return;
            }
            // The selection is stored as a position, not a number: with items numbered 10, 20 and
            // 30, number 20 gives index 1.
            this.UserSelectedIndex.Value = OptionItems.IndexOf(selectedItem);
        }

        #endregion

        #region Overrides

        public override object GetSettingsLoggerValue()
        {
            // OptionItems is a dependency property and is read on the dispatcher thread. A caller
            // on another thread waits for a synchronous Invoke.
            if (Dispatcher.CheckAccess())
                return GetActualOptionText();

            return Dispatcher.Invoke<string>(() => GetActualOptionText());
        }

        public override string GetXmlExportString()
        {
            return GetActualOptionText();
        }

        public override bool SetXmlImportString(string newXmlValue)
        {
            // Only the exact LogicGate type is skipped, not types derived from it, and it reports
            // success without changing anything.
            if (GetType() == typeof(LogicGate))
                return true;
            // Matching uses ordinal string equality on the option text. Duplicate texts throw, and
            // an unknown text returns false after a warning.
            var opt = OptionItems.SingleOrDefault(p => p.Option == newXmlValue);
            if (opt == null)
            {
                DalveTra.Core.Diagnostics.TraceLog.Warn("Parameter {0}; MeParID {1}.{2}; Value '{3}' not found!", this.ParName, this.MeParID, this.MeParInst, newXmlValue);
                return false;
            }
            this.UserSelectedIndex.Value = OptionItems.IndexOf(opt);
            return true;
        }

        internal override void UpdateValuesFromSibling(ComControlBase sibling, ComControlBase.UpdateSiblingsEventArgs e)
        {
            // Throws if called off the dispatcher thread; the cast below throws if the sibling is
            // not an OptionBase.
            Dispatcher.VerifyAccess();

            var myBaseSibling = (OptionBase)sibling;

            // Set for the whole update and cleared at the end, after every branch.
            SuppressUpdateSiblings = true;

            switch (e.Option)
            {
                case ComControlBase.UpdateSiblingsEventArgs.Options.ActualValueChanged:
                    {
                        if (this != myBaseSibling) // Das Sibling Flag verhindert nicht in jedem Fall das gegenseitige triggern des Events
                        {
                            SetActualValue(myBaseSibling.ParActual, true);
                        }
                        break;
                    }
                case ComControlBase.UpdateSiblingsEventArgs.Options.UserInputChanged:
                    {
                        if (this != myBaseSibling) // Das Sibling Flag verhindert nicht in jedem Fall das gegenseitige triggern des Events
                        {
                            this.UserSelectedIndex.Value = myBaseSibling.UserSelectedIndex.Value;
                        }
                        break;
                    }
                case ComControlBase.UpdateSiblingsEventArgs.Options.MetaDataChanged:
                    {
                        MetaData = myBaseSibling.MetaData;
                        MeParTypeName = myBaseSibling.MeParTypeName;

                        if (MetaData.Min.GetType() != typeof(int)) // Wird ggf. durch Maybe nicht korrekt erkannt, hier hilft nur typeof
                        {
                            Core.Diagnostics.TraceLog.Error("Option type must be INT32! MeParID: {0}.{1}", MeParID, MeParInst);
                            break;
                        }
                        // An out-of-range item is only logged. The loop still checks every item:
                        // with Min 0 and Max 3, an item numbered 5 is reported.
                        foreach (var item in OptionItems)
                        {

                            if (item.Number > MetaData.Max
                                || item.Number < MetaData.Min)
                            {
                                Core.Diagnostics.TraceLog.Error("Option Item defined Number is out of Range! MeParID: {0}.{1}. Option Item Name: {2}, Number: {3}. Meta Min: {4} Max: {5}", MeParID, MeParInst, item.Option, item.Number, MetaData.Min, MetaData.Max);
                            }
                        }
                        break;
                    }
                case ComControlBase.UpdateSiblingsEventArgs.Options.Initialize:
                    {
                        this.ParIsMonitor = myBaseSibling.ParIsMonitor;
                        this.ParName = sibling.ParName;
                        this.ParShortName = sibling.ParShortName;
                        this.ParDescription = sibling.ParDescription;
                        // The same collection instance is shared with the sibling, not copied, so
                        // changes to items show up in both controls.
                        this.OptionItems = myBaseSibling.OptionItems;
                        break;
                    }
            }
            SuppressUpdateSiblings = false;
        }

        internal string GetActualOptionText()
        {
            // If several items share a Number, the last one wins.
            OptionItem actualItem = OptionItems.LastOrDefault(p => p.Number == ParActual);

            // When nothing matches and ParActual is null, the empty string is returned.
            string codomainValue = string.Empty;

            if (actualItem != null)
            {
                codomainValue = actualItem.Option;
            }
            else if (ParActual != null)
            {
                // For example, a ParActual of 7 with no item numbered 7 gives "unknown value 7!".
                codomainValue = String.Format("unknown value {0}!", ParActual);
            }

            return codomainValue;
        }

        #endregion
    }
}
