/*
 * Holds one value whose setter raises PropertyChanged and a typed event carrying Index, the old
 * value and the new value.
 */
using System;
using System.ComponentModel;

namespace DalveTra.Core.PropHelper
{
	public class PropObservable<T> : INotifyPropertyChanged
	{
		private T value;
		public int Index { get; private set; }
		/// <summary>
		/// Empty delegates let the setter raise both events without a null check.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged = delegate { };
		public event EventHandler<PropObservableEventArgs<T>> PropObservableChanged = delegate { };
		public PropObservable()
		{
		}

		public PropObservable(T value)
		{
			this.value = value;
		}

		public PropObservable(T value, int index)
		{
			Index = index;
			this.value = value;
		}

		public T Value
		{
			get { return value; }
			set {
				T oldVal = this.value;
				this.value = value;
				// The field is updated before comparing, so handlers of both events already see
				// the new value.
				if( !AreEqual( oldVal, value ) ) {
					PropertyChanged( this, new PropertyChangedEventArgs( "Value" ) );
					PropObservableChanged( this, new PropObservableEventArgs<T>( Index, oldVal, this.value ) );
				}
			}
		}
		/// <summary>
		/// Only bool? and int are compared; any other T returns false, so each assignment of it
		/// raises both events.
		/// </summary>
		private bool AreEqual( T a, T b )
		{
			if( typeof( T ) == typeof( bool? ) ) {
				bool? b1 = a as bool?;
				bool? b2 = b as bool?;
				if( b1 != b2 )
					return false;
				return b1.HasValue == b2.HasValue;
			}
			if( typeof( T ) == typeof( int ) ) {
				return Convert.ToInt32( a ) == Convert.ToInt32( b );
			}
			return false;
		}
	}
	public class PropObservableEventArgs<T> : EventArgs
	{
		public int Index;
		public T OldValue;
		public T NewValue;
		public PropObservableEventArgs( int index, T oldValue, T newValue )
		{
			Index = index;
			OldValue = oldValue;
			NewValue = newValue;
		}
	}
}
