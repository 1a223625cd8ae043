/*
 * Keeps properties of two objects in step through reflection and their PropertyChanged events.
 * Each binding copies the source value once when it is made, then subscribes a handler that copies
 * the value again whenever the source reports a change to the named property.
 */
using System.ComponentModel;

namespace DalveTra.Core.ObjectHandling
{
    public static class NotifyPropertyBinder
    {
        public static void MakeTwoWayBinding(object parentOfProperty1, string nameOfProperty1, object parentOfProperty2, string nameOfProperty2)
        {
            var propertyInfo1 = parentOfProperty1.GetType().GetProperty(nameOfProperty1);
            var propertyInfo2 = parentOfProperty2.GetType().GetProperty(nameOfProperty2);
            // The second object's value wins at setup, and property1 is overwritten before any
            // handler exists, so this write does not echo back.
            propertyInfo1.SetValue(parentOfProperty1, propertyInfo2.GetValue(parentOfProperty2));
            ((INotifyPropertyChanged)parentOfProperty1).PropertyChanged += (sender, e) => {
                if(sender == parentOfProperty1 && e.PropertyName == nameOfProperty1)
                {
                    // Writing property2 raises its own event, which writes property1 back with the
                    // same value; this echo ends only if the setter does not notify on an
                    // unchanged value, as NotifyProperty.Set does.
                    propertyInfo2.SetValue(parentOfProperty2, propertyInfo1.GetValue(parentOfProperty1));
                }
            };
            ((INotifyPropertyChanged)parentOfProperty2).PropertyChanged += (sender, e) => {
                if (sender == parentOfProperty2 && e.PropertyName == nameOfProperty2)
                {
                    propertyInfo1.SetValue(parentOfProperty1, propertyInfo2.GetValue(parentOfProperty2));
                }
            };
        }

        public static void MakeOneWayBinding
            (object parentOfDestinationProperty, string nameOfDestinationProperty,
            object parentOfSourceProperty, string nameOfSourceProperty)
        {
            var propertyInfoDestination = parentOfDestinationProperty.GetType().GetProperty(nameOfDestinationProperty);
            var propertyInfoSource = parentOfSourceProperty.GetType().GetProperty(nameOfSourceProperty);
            propertyInfoDestination.SetValue(parentOfDestinationProperty, propertyInfoSource.GetValue(parentOfSourceProperty));
            ((INotifyPropertyChanged)parentOfSourceProperty).PropertyChanged += (sender, e) => {
                if (sender == parentOfSourceProperty && e.PropertyName == nameOfSourceProperty)
                {
                    propertyInfoDestination.SetValue(parentOfDestinationProperty, propertyInfoSource.GetValue(parentOfSourceProperty));
                }
            };
        }
    }
}
