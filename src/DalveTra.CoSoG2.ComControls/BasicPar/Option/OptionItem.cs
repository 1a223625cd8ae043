/*
 * Describes one numbered option with text, description, selectability and text brush; Option,
 * IsSelectable and TextColor go through a NotifyProperty helper built on this object.
 */
using System.ComponentModel;
using DalveTra.Core.PropHelper;
using System.Windows.Media;
using System.Windows;
using Media = System.Windows.Media;

namespace DalveTra.CoSoG2.ComControls.BasicPar.Option {
	public class OptionItem : INotifyPropertyChanged {
		//Fields
		protected NotifyProperty Props;
		//Attribute
		public int Number { get; set; }
		public string Option {
			get => Props.Get("", "Option");
			set => Props.Set(value, "Option");
		}
		public string Description { get; set; }
		public bool IsSelectable {
			get => Props.Get(true, "IsSelectable");
			set => Props.Set(value, "IsSelectable");
		}
		public Brush TextColor {
			get => Props.Get(SystemColors.ControlTextBrush, "TextColor");
			set => Props.Set(value, "TextColor");
		}
		/// <summary>
		/// The empty handler keeps the event non-null when raised.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged = delegate { };
		//Constructors
		public OptionItem() {
			// Must run before any helper-backed property is used.
			Props = new NotifyProperty(this);
		}
		//Misc Methods
		public override string ToString() {
			// Number 3 and Option "Red" give "3: Red".
			return $"{Number}: {Option}";
		}
	}
}
