/*
 * Shows a logic gate whose input and output states are read from the bits of one integer actual
 * value. Each option item names a bit position that feeds one input status, and bit 31 drives the
 * output and the rectangle's colour. The input status list is rebuilt whenever the option items
 * change or are replaced, so both lists keep matching indexes. The export text lists each option
 * with its input state, followed by the output.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalveTra.Core.Diagnostics;
using DalveTra.Core.PropHelper;

namespace DalveTra.CoSoG2.ComControls.BasicPar.Option
{
	/// <summary>
	/// Interaction logic for LogicGate.xaml
	/// </summary>
	public partial class LogicGate : OptionBase
	{
		public LogicGate()
		{
			GateInputStatus = new ();
			GateOutputStatus = new (false);
			InitializeComponent();
			OptionItems.CollectionChanged += OptionItems_CollectionChanged;
			// A replaced collection needs its own subscription, and the direct call with null
			// arguments rebuilds the inputs for the new items at once.
			OptionItemsReplaced += () => { OptionItems.CollectionChanged += OptionItems_CollectionChanged; OptionItems_CollectionChanged(null, null); };
		}

		[Category("CoSo Detail")]
		public string FunctionText
		{
			get { return Props.Get("&", "FunctionText"); }
			set { Props.Set(value); }
		}
		public ObservableCollection<PropObservable<bool>> GateInputStatus { get; set; }
		public PropObservable<bool> GateOutputStatus { get; set; }

		public override string GetXmlExportString()
		{
			string exportString = "";
			// Indexing relies on GateInputStatus holding one entry per option item, which the
			// rebuild below keeps true.
			for (int i = 0; i < OptionItems.Count; i++) {
				exportString += $"{OptionItems[i].Option}:{GateInputStatus[i].Value}; ";
			}

			exportString += $"Out:{GateOutputStatus.Value}";
			return exportString;
		}

		protected override void UpdateWithChangedActualValue()
		{
			if (ParActual is not int) { TraceLog.Error("Source Switch can only handle INT32 values! MeParID: {1}.{2}", ParActual, MeParID, MeParInst); return; }
			// A BitArray over one int holds 32 bits with bit 0 as the least significant, so the
			// value 5 sets bits 0 and 2.
			BitArray bits = new BitArray(new int[] { (int)ParActual });
			for (int i = 0; i < OptionItems.Count; i++) {
				int bitPos = OptionItems[i].Number;
				// Bit 31 is kept for the output, so a higher position stops the update and leaves
				// later inputs and the output unchanged.
				if (bitPos > 30) { TraceLog.Error("Bit number > 30 is not possible for LogicGate!"); return; }
				GateInputStatus[i].Value = bits[bitPos];
			}
			GateOutputStatus.Value = bits[31];
			Rectangle1.Fill = GateOutputStatus.Value ? Brushes.LimeGreen : Brushes.LightGray;
			if (!SuppressUpdateSiblings) OnRiseUpdateSiblings(new UpdateSiblingsEventArgs(UpdateSiblingsEventArgs.Options.ActualValueChanged));
		}

		private void OptionItems_CollectionChanged(object? Sender, NotifyCollectionChangedEventArgs? Args)
		{
			// After a rebuild every input reads false until the next actual value arrives.
			GateInputStatus.Clear();
			for (int i = 0; i < OptionItems.Count; i++) {
				GateInputStatus.Add(new PropObservable<bool>(false));
			}
		}
		private void Rectangle1_MouseEnterLeave(object sender, MouseEventArgs Args)
		{
			PopUpToolTipInfo.OpenPopUp(Rectangle1);
		}
	}
}
