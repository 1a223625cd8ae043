/*
 * Shows an Int32 parameter value as a logic gate. Each option item names a bit whose state becomes
 * one input indicator, and bit 31 becomes the output. The input list is rebuilt with one false
 * entry per option item whenever the item collection changes or is replaced, so both lists stay in
 * step. After decoding, sibling controls are notified unless that is suppressed.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

using DalveTra.Core.Diagnostics;
using DalveTra.Lib;

namespace DalveTra.CoSoG2.ComControls.BasicPar
{
    /// <summary>
    /// Interaction logic for LogicGate.xaml
    /// </summary>
    public partial class LogicGate : OptionBase
    {
        public LogicGate()
        {
            this.GateInputStatus = new ObservableCollection<PropObservable<bool>>();
            this.GateOutputStatus = new PropObservable<bool>(false);
            this.InitializeComponent();
            this.OptionItems.CollectionChanged += this.OptionItems_CollectionChanged;
            // A replaced collection has no handler yet, so it is subscribed here and the inputs
            // are rebuilt at once; the handler ignores both null arguments.
            this.OptionItemsReplaced += () => { this.OptionItems.CollectionChanged += this.OptionItems_CollectionChanged; this.OptionItems_CollectionChanged(null, null); };
        }

        public static readonly DependencyProperty FunctionTextProperty =
            DependencyProperty.Register("FunctionText", typeof(String), typeof(LogicGate), new UIPropertyMetadata("&"));

        [System.ComponentModel.Category("CoSo Detail")]
        public String FunctionText
        {
            get { return (String)GetValue(FunctionTextProperty); }
            set { SetValue(FunctionTextProperty, value); }
        }

        public ObservableCollection<PropObservable<bool>> GateInputStatus { set; get; }
        public PropObservable<bool> GateOutputStatus { set; get; }

        protected override void UpdateWithChangedActualValue()
        {
            if (ParActual.GetType() != typeof(Int32))
            {
                TraceLog.Error("Source Switch can only handle INT32 values! MeParID: {1}.{2}", ParActual, MeParID, MeParInst);
                return;
            }
            // A BitArray built from one int holds 32 bits, with index 0 the least significant; for
            // example, 5 sets bits 0 and 2, and bit 31, the sign bit, is false.
            var bitArray = new BitArray(new int[] { (int)ParActual });

            for (int i = 0; i < OptionItems.Count; ++i)
            {
                var bitPos = OptionItems[i].Number;
                // Bit 31 is kept for the output. Returning here leaves earlier inputs updated and
                // the output unchanged.
                if (bitPos > 30)
                {
                    TraceLog.Error("Bit number > 30 is not possible for LogicGate!");
                    return;
                }
                // Indexing by i relies on GateInputStatus holding one entry per option item.
                GateInputStatus[i].Value = bitArray[bitPos];
            }
            GateOutputStatus.Value = bitArray[31];

            if (!this.SuppressUpdateSiblings)
            {
                OnRiseUpdateSiblings(new ComControlBase.UpdateSiblingsEventArgs(ComControlBase.UpdateSiblingsEventArgs.Options.ActualValueChanged));
            }
        }

    #region Event handling

        private void OptionItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // New entries start false and stay so until the next actual value update.
            this.GateInputStatus.Clear();
            for (int i = 0; i < OptionItems.Count; ++i)
            {
                this.GateInputStatus.Add(new PropObservable<bool>(false));
            }
        }
    }
    #endregion
}
