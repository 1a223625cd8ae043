/*
 * Keeps a value for each property of an owner object and raises the owner's PropertyChanged event
 * when a stored value changes. The owner's getters call Get with a default and its setters call
 * Set, and both key the shared concurrent dictionary by the calling member's name. On a first
 * write or a changed value, Set raises the event through the owner's event backing field, which it
 * finds by reflection.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DalveTra.Core.ObjectHandling
{
    public class NotifyProperty
    {
        private dynamic parent;
        private ConcurrentDictionary<string, PropertyValues> dictionary = new ConcurrentDictionary<string, PropertyValues>();

        public NotifyProperty(object parent)
        {
            this.parent = parent;
        }

        internal class PropertyValues
        {
            internal dynamic OldValue;
            internal dynamic currentValue;
        }

        /// <summary>
        /// A first read stores the default as both the old and the current value, so a later Set of
        /// that same value raises no event.
        /// </summary>
        public object Get(object defaultValue, [CallerMemberName] string propertyName = "")
        {
            if (dictionary.TryGetValue(propertyName, out var values))
            {
                return values.currentValue;
            }
            else
            {
                values = new PropertyValues();
                values.currentValue = defaultValue;
                values.OldValue = defaultValue;
                dictionary.TryAdd(propertyName, values);
                return defaultValue;
            }
        }

        public void Set(dynamic newValue, [CallerMemberName] string propertyName = "")
        {
            if (dictionary.TryGetValue(propertyName, out var values))
            {
                values.currentValue = newValue;
                // Dynamic != compares by runtime type, so boxed numbers compare by value: setting
                // 5 twice notifies only once.
                if (values.OldValue != values.currentValue)
                {
                    values.OldValue = values.currentValue;
                    NotifyPropertyChanged(propertyName);
                }
            }
            else
            {
                // A first write with no earlier Get always notifies, even when the value equals
                // the default.
                values = new PropertyValues();
                values.currentValue = newValue;
                values.OldValue = newValue;
                dictionary.TryAdd(propertyName, values);
                NotifyPropertyChanged(propertyName);
            }
        }

        private void NotifyPropertyChanged(string callerName)
        {
            // Walks up from the owner's runtime type because the non-public backing field of the
            // event belongs to the class that declares the event, which may be a base class.
            System.Type type = parent.GetType();
            dynamic field;
            while (true)
            {
                field = type.GetField("PropertyChanged", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (field != null)
                {
                    break;
                }
                type = type.BaseType;
            }
            // The field holds null while no handler is attached; then nobody is notified.
            field.GetValue(parent)?.Invoke(parent, new PropertyChangedEventArgs(callerName));
        }

        private dynamic GetDynamicDefault(dynamic dynamicValue)
        {
            System.Type type = dynamicValue.GetType();
            if (!type.IsValueType)
            {
                return null;
            }
            return System.Activator.CreateInstance(type);
        }
    }
}
