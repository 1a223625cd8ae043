/*
 * Keeps per-property values for an owner object, keyed by the calling member's name, and raises
 * the owner's PropertyChanged event when Set stores a new or different value. Get seeds the store
 * with a default on first read. Set compares against the last stored value and, on change, looks
 * up the owner's event backing field by reflection and invokes it.
 */
using System;
using System.Reflection;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DalveTra.Core.PropHelper
{
	public class NotifyProperty
	{
		internal class PropertyValues
		{
			internal dynamic	OldValue;
			internal dynamic	currentValue;
		}

		private dynamic	parent;

		private ConcurrentDictionary<string, PropertyValues>		dictionary = new ConcurrentDictionary<string, PropertyValues>();

		public NotifyProperty(object parent)
		{
			this.parent = parent;
		}

		public dynamic Get(object defaultValue, [CallerMemberName] string propertyName = "")
		{
			// On a first read, defaultValue is stored as both current and old value, so a later
			// Set of that same value raises no event.
			if (dictionary.TryGetValue(propertyName, out PropertyValues values))
				return values.currentValue;

			values = new PropertyValues()
			{
				currentValue = defaultValue,
				OldValue = defaultValue
			};
			dictionary.TryAdd(propertyName, values);

			return defaultValue;
		}

		public void Set(object newValue, [CallerMemberName] string propertyName = "")
		{
			if (dictionary.TryGetValue(propertyName, out PropertyValues values))
			{
				values.currentValue = newValue;

				// Uses the dynamic runtime != operator, so ints compare by value.
				if (values.OldValue != values.currentValue)
				{
					values.OldValue = values.currentValue;

					NotifyPropertyChanged(propertyName);
				}
			}
			else
			{
				values = new PropertyValues()
				{
					currentValue = newValue,
					OldValue = newValue
				};
				dictionary.TryAdd(propertyName, values);

				NotifyPropertyChanged(propertyName);
			}
		}

		private void NotifyPropertyChanged(string callerName)
		{
			Type type = parent.GetType();

			dynamic eventField;
			// Walks up base types until a non-public instance field named PropertyChanged is
			// found, which is how a field-like event is stored.
			do
			{
				eventField = type.GetField("PropertyChanged", BindingFlags.Instance | BindingFlags.NonPublic);

				if (eventField != null)
					break;//while

				type = type.BaseType;

			} while (true);

			dynamic eventDelegate = eventField.GetValue(parent);
			// A null delegate means the event has no subscribers.
			if (eventDelegate != null)
				eventDelegate.Invoke(parent, new PropertyChangedEventArgs(callerName));
		}

	}
}
