/*
 * Holds a parameter control whose value is chosen from a list of OptionItems, each pairing a
 * Number with its display text Option. A control takes its values from a sibling through
 * UpdateValuesFromSibling: Initialize copies names and shares the sibling's OptionItems
 * collection, while later calls copy metadata, the actual value or the user's selected index. XML
 * export writes the option text of the current value, or a hex number for LogicGate. XML import
 * maps text back to an index in UserSelectedIndex.
 */
using DalveTra.Lib;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
using DalveTra.Core.Diagnostics;

namespace DalveTra.CoSoG2.ComControls.BasicPar
{
    public class OptionBase : BasicParBase
    {
        /// <summary>
        /// Any assignment to OptionItems, including the constructor's first one, raises
        /// OptionItemsReplaced through this callback.
        /// </summary>
        public static readonly DependencyProperty OptionItemsProperty = DependencyProperty.Register("OptionItems", typeof(ObservableCollection<OptionItem>), typeof(OptionBase), new UIPropertyMetadata(null, (d, e) => ((OptionBase)d).OptionItemsReplaced()));

        /// <summary>
        /// OptionItems got another collection (a sibling takes its main control's): a control that
        /// follows the collection's changes subscribes to the new one.
        /// </summary>
        internal event Action OptionItemsReplaced = delegate { };


        public OptionBase()
        {
            OptionItems = new ObservableCollection<OptionItem>();
            // The value starts at -1, which lies outside every valid index of OptionItems.
            UserSelectedIndex = new PropObservable<int>(-1);
        }

        public object GetActualValue()
        {
            return this.ParActual;
        }

        [Category("CoSo Detail")]
        public ObservableCollection<OptionItem> OptionItems
        {
            get
            {
                return (ObservableCollection<OptionItem>)GetValue(OptionItemsProperty);
            }

            set
            {
                SetValue(OptionItemsProperty, value);
            }
        }

        public PropObservable<int> UserSelectedIndex { get; set; }

        internal override void UpdateValuesFromSibling(ComControlBase sibling, ComControlBase.UpdateSiblingsEventArgs e)
        {
            // VerifyAccess throws unless this is called on the control's dispatcher thread.
            Dispatcher.VerifyAccess();
            OptionBase siblingAsOption = (OptionBase)sibling;

            SuppressUpdateSiblings = true;

            switch (e.Option)
            {
                case ComControlBase.UpdateSiblingsEventArgs.Options.ActualValueChanged:
                    // When a control is its own sibling, there is nothing to copy, so the value
                    // copy is skipped.
                    if (this != siblingAsOption)
                    {
                        this.SetActualValue(siblingAsOption.ParActual, true);
                    }
                    break;
                case ComControlBase.UpdateSiblingsEventArgs.Options.UserInputChanged:
                    if (this != siblingAsOption)
                    {
                        this.UserSelectedIndex.Value = siblingAsOption.UserSelectedIndex.Value;
                    }
                    break;
                case ComControlBase.UpdateSiblingsEventArgs.Options.MetaDataChanged:
                    this.MetaData = siblingAsOption.MetaData;
                    this.MeParTypeName = siblingAsOption.MeParTypeName;
                    // The copy still takes place when Min is not an int; the mismatch is only
                    // logged.
                    if (siblingAsOption.MetaData.Min.GetType() != typeof(int))
                    {
                        TraceLog.Error("Option type must be INT32! MeParID: {0}.{1}", this.MeParID, this.MeParInst);
                    }
                    break;

                case ComControlBase.UpdateSiblingsEventArgs.Options.Initialize:
                    // IsMonitor comes from this control's own ParIsMonitor, not from the sibling.
                    this.IsMonitor = this.ParIsMonitor;
                    this.ParName = sibling.ParName;
                    this.ParDescription = sibling.ParDescription;
                    // The same collection instance is now shared with the sibling, so later
                    // changes to its items show in both controls.
                    this.OptionItems = siblingAsOption.OptionItems;
                    foreach (OptionItem item in OptionItems)
                    {
                        // The range is inclusive, and only the first item outside it is logged
                        // before the loop stops.
                        if (item.Number > this.MetaData.Max || item.Number < this.MetaData.Min)
                        {
                            TraceLog.Error("Defined Number is out of Range! MeParID: {0}.{1}", this.MeParID, this.MeParInst);
                            break;
                        }
                    }
                    break;
            }

            SuppressUpdateSiblings = false;
        }

        internal override string GetXmlExportString()
        {
            // The exact-type check excludes subclasses of LogicGate; for example, ParActual 255
            // exports as 0x000000FF.
            if (this.GetType() == typeof(LogicGate))
            {
                return string.Format("0x{0:X8}", this.ParActual);
            }
            else
            {
                return GetActualOptionText();
            }
        }

        internal override void SetXmlImportString(string newXmlValue)
        {
            if (this.DoNotXmlImport) { return; }

            // Hex values exported for LogicGate are never read back here.
            if (this.GetType() == typeof(LogicGate)) { return; }

            // SingleOrDefault throws if two items have the same Option text.
            OptionItem optionItem = OptionItems.Where(p => p.Option == newXmlValue).SingleOrDefault();
            if (optionItem == null)
            {
                TraceLog.Warn("Parameter {0}; MeParID {1}.{2}; Value '{3}' not found!", this.ParName, this.MeParID, this.MeParInst, newXmlValue);
            }
            else
            {
                this.UserSelectedIndex.Value = this.OptionItems.IndexOf(optionItem);
            }
        }

        internal string GetActualOptionText()
        {
            // LastOrDefault means that, when several items share a Number, the text of the last
            // one is used.
            OptionItem actItem = OptionItems.Where(p => p.Number == this.ParActual).LastOrDefault();
            if (actItem == null)
                return String.Format("unknown value {0}!", this.ParActual);
            else
                return actItem.Option;
        }
    }
}
