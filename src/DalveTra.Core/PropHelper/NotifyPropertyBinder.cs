using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace DalveTra.Core.PropHelper
{
	/// <summary>
	/// Allows simple data binding of properties in ViewModel objects.
	/// </summary>
	public static class NotifyPropertyBinder
	{
		#region MakeTwoWayBinding
		/// <summary>
		/// Makes a bidirectional data bind between two properties in two objects that must support property change notifications. 
		/// When either of these two property values change the other property value is automatically changed. 
		/// Copies the initial value of the second object to the first object.
		/// </summary>
		/// <param name="parentOfProperty1">The first object holding the first property</param>
		/// <param name="nameOfProperty1">The name of the property in the first object</param>
		/// <param name="parentOfProperty2">The second object holding the first property</param>
		/// <param name="nameOfProperty2">The name of the property in the second object</param>
		public static void MakeTwoWayBinding(
			object parentOfProperty1, string nameOfProperty1,
			object parentOfProperty2, string nameOfProperty2)
		{
			// GetProperty returns null for an unknown name, and the SetValue call below then
			// throws.
			PropertyInfo propertyInfo1 = parentOfProperty1.GetType().GetProperty(nameOfProperty1);
			PropertyInfo propertyInfo2 = parentOfProperty2.GetType().GetProperty(nameOfProperty2);

			// Set the value of the first property to the value of the second property
			propertyInfo1.SetValue(parentOfProperty1, propertyInfo2.GetValue(parentOfProperty2));

			// When the first property changes, make the second property have the same value as the first
			((INotifyPropertyChanged)parentOfProperty1).PropertyChanged += (sender, e) =>
			{
				// The sender check ignores events whose sender is not this object, even if the
				// property name matches.
				if ((sender == parentOfProperty1) && (e.PropertyName == nameOfProperty1))
				{
					propertyInfo2.SetValue(parentOfProperty2, propertyInfo1.GetValue(parentOfProperty1));
				}
			};

			// When the second property changes, make the first property have the same value as the second
			((INotifyPropertyChanged)parentOfProperty2).PropertyChanged += (sender, e) =>
			{
				if ((sender == parentOfProperty2) && (e.PropertyName == nameOfProperty2))
				{
					propertyInfo1.SetValue(parentOfProperty1, propertyInfo2.GetValue(parentOfProperty2));
				}
			};
		}
		#endregion

		#region MakeOneWayBinding
		/// <summary>
		/// Makes a one-way data bind between a destination property in one object and a source property in another object. 
		/// The object that supports the source property must implement Property Notification (INotifyPropertyChanged). 
		/// When the the source property value changes the destination property is automatically changed. 
		/// Copies the initial value of the source to the destination object.
		/// </summary>
		/// <param name="parentOfDestinationProperty">The destination object holding the first property</param>
		/// <param name="nameOfDestinationProperty">The name of the destination property</param>
		/// <param name="parentOfSourceProperty">The source object holding the source property</param>
		/// <param name="nameOfSourceProperty">The name of the source property name</param>
		public static void MakeOneWayBinding(
			object parentOfDestinationProperty, string nameOfDestinationProperty,
			object parentOfSourceProperty, string nameOfSourceProperty)
		{
			// The destination need not implement INotifyPropertyChanged; only the source is cast
			// below.
			PropertyInfo propertyInfoDestination = parentOfDestinationProperty.GetType().GetProperty(nameOfDestinationProperty);
			PropertyInfo propertyInfoSource = parentOfSourceProperty.GetType().GetProperty(nameOfSourceProperty);

			// Set the value of the destination property to the value of the source property
			propertyInfoDestination.SetValue(parentOfDestinationProperty, propertyInfoSource.GetValue(parentOfSourceProperty));

			// When the source property changes, make the destination property have the same value
			((INotifyPropertyChanged)parentOfSourceProperty).PropertyChanged += (sender, e) =>
			{
				if ((sender == parentOfSourceProperty) && (e.PropertyName == nameOfSourceProperty))
				{
					propertyInfoDestination.SetValue(parentOfDestinationProperty, propertyInfoSource.GetValue(parentOfSourceProperty));
				}
			};
		}
		#endregion


		#region MakeManyToOneWayORBindings
		public static void MakeManyToOneWayORBindings(object parentOfDestinationProperty, string nameOfDestinationProperty, params (object SourceOwner, string SourcePropertyName)[] sourcePropertyPairs)
		{
			PropertyInfo propertyInfoDestination = parentOfDestinationProperty.GetType().GetProperty(nameOfDestinationProperty);

			// Every source property must hold a bool, or the cast throws. With no pairs, Any gives
			// false, so the destination is set to false.
			bool orValue = sourcePropertyPairs.Any(s => (bool)s.SourceOwner.GetType().GetProperty(s.SourcePropertyName).GetValue(s.SourceOwner));

			propertyInfoDestination.SetValue(parentOfDestinationProperty, orValue);

			// Each source's handler recomputes the OR over all sources, not just the one that
			// changed. For example, with sources true and false, changing the second to true still
			// gives true.
			foreach (var sourceProperty in sourcePropertyPairs)
			{
				((INotifyPropertyChanged)sourceProperty.SourceOwner).PropertyChanged += (sender, e) =>
				{
					// The foreach variable is new on each pass, so each handler keeps its own
					// pair.
					if ((sender == sourceProperty.SourceOwner) && (e.PropertyName == sourceProperty.SourcePropertyName))
					{
						var newor = sourcePropertyPairs.Any(s => (bool)s.SourceOwner.GetType().GetProperty(s.SourcePropertyName).GetValue(s.SourceOwner));

						propertyInfoDestination.SetValue(parentOfDestinationProperty, newor);
					}
				};
			}
		}

		#endregion



		public static void MakeManyToOneWayANDBindings(object parentOfDestinationProperty, string nameOfDestinationProperty, params (object SourceOwner, string SourcePropertyName)[] sourcePropertyPairs)
		{
			PropertyInfo propertyInfoDestination = parentOfDestinationProperty.GetType().GetProperty(nameOfDestinationProperty);

			// The AND of all sources. With no pairs, All gives true, so the destination is set to
			// true. A non-bool source throws on the cast.
			bool andValue = sourcePropertyPairs.All(s => (bool)s.SourceOwner.GetType().GetProperty(s.SourcePropertyName).GetValue(s.SourceOwner));

			propertyInfoDestination.SetValue(parentOfDestinationProperty, andValue);

			// Each handler recomputes the AND over all sources. For example, with sources true and
			// true, one turning false sets the destination to false.
			foreach (var sourceProperty in sourcePropertyPairs)
			{
				((INotifyPropertyChanged)sourceProperty.SourceOwner).PropertyChanged += (sender, e) =>
				{
					if ((sender == sourceProperty.SourceOwner) && (e.PropertyName == sourceProperty.SourcePropertyName))
					{
						var newAndValue = sourcePropertyPairs.All(s => (bool)s.SourceOwner.GetType().GetProperty(s.SourcePropertyName).GetValue(s.SourceOwner));

						propertyInfoDestination.SetValue(parentOfDestinationProperty, newAndValue);
					}
				};
			}
		}
	}
}
