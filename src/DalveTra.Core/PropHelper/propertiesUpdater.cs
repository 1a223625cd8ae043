using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Collections;

namespace DalveTra.Core.PropHelper
{
    public static class PropertiesUpdater
    {
        /// <summary>
        /// Shallow copy of every writable public property except indexers, which take an index.
        /// Reference values end up shared, and nothing is compared or reported.
        /// </summary>
        public static void UpdatePublicProperties(Object destination, Object source)
        {
            if (destination.GetType().FullName != source.GetType().FullName)
            {
                throw new NotSupportedException("UpdatePublicProperties can only handle two objects of the same type");
            }

            foreach (var property in source.GetType().GetProperties())
            {
                if (property.CanWrite && property.GetIndexParameters().Length == 0)
                {
                    property.SetValue(destination, property.GetValue(source));
                }
            }
        }

        /// <summary>
        /// Receives the work that changes a list (its elements or its membership), so the caller
        /// can run it on the thread that owns the list.
        /// </summary>
        public delegate void DispatcherCallback(Action callback);

        /// <summary>
        /// will udpate all properties of destionationObject with the values of sourceObject
        /// </summary>
        /// <param name="destinationObject"></param>
        /// <param name="sourceObject"></param>
        /// <param name="dispatcher">a delegate for executing the callback on the right thread</param>
        /// <returns>false if destination changed</returns>
        public static bool UpdatePropertiesTree(object destinationObject, object sourceObject, DispatcherCallback dispatcher)
        {
            // True means no difference was found so far. Any difference flips it to false, and it
            // never flips back.
            bool noChanges = true;

            //check if base is enumerable

            if (destinationObject.GetType().FullName != sourceObject.GetType().FullName)
            {
                throw new NotSupportedException("UpdatePropertiesTree can only handle two objects of the same type");
            }

            // Both arguments must be non-null, since GetType is called on them; a nested null is
            // compared and copied whole instead of recursed into.
            if (typeof(IList).IsAssignableFrom(destinationObject.GetType()))
            {
                if (!UpdateList(destinationObject, sourceObject, dispatcher))
                {
                    noChanges = false;
                }
            }
            else
            {

                foreach (var property in sourceObject.GetType().GetProperties())
                {
                    // Indexers take an index and are left out.
                    if (property.GetIndexParameters().Length > 0)
                    {
                        continue;
                    }

                    // List properties are synced in place even when they have no setter, so the
                    // destination list must already exist.
                    if (typeof(IList).IsAssignableFrom(property.PropertyType))
                    {
                        dynamic sourceList = property.GetValue(sourceObject);
                        dynamic destList = property.GetValue(destinationObject);

                        if (UpdateList(destList, sourceList, dispatcher) == false)
                        {
                            noChanges = false;
                        }
                        continue;
                    }

                    // Types implementing IComparable, such as primitives, strings and enums, and
                    // nullables of them are treated as leaf values. Other properties are recursed
                    // into.
                    if ((Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType).GetInterface("IComparable") != null)
                    {
                        // Read-only leaf properties are neither compared nor reported.
                        if (property.CanWrite)
                        {
                            dynamic sourceValue = property.GetValue(sourceObject);
                            dynamic destValue = property.GetValue(destinationObject);

                            if (sourceValue != destValue)
                            {
                                noChanges = false;
                                // A null dispatcher makes this a dry run that reports differences
                                // without writing.
                                if (dispatcher != null)
                                {
                                    property.SetValue(destinationObject, property.GetValue(sourceObject));
                                }
                            }
                        }
                        continue;
                    }

                    object destinationValue = property.GetValue(destinationObject);
                    object sourceObjectValue = property.GetValue(sourceObject);
                    // A null on either side has no properties to walk: the value is compared and
                    // written whole.
                    if (destinationValue == null || sourceObjectValue == null)
                    {
                        if (destinationValue != sourceObjectValue)
                        {
                            noChanges = false;
                            if (dispatcher != null && property.CanWrite)
                            {
                                property.SetValue(destinationObject, sourceObjectValue);
                            }
                        }
                    }
                    else if (!UpdatePropertiesTree(destinationValue, sourceObjectValue, dispatcher))
                    {
                        noChanges = false;
                        // A struct (a point, a thickness) was updated as a boxed copy, which is
                        // written back.
                        if (dispatcher != null && property.PropertyType.IsValueType && property.CanWrite)
                        {
                            property.SetValue(destinationObject, destinationValue);
                        }
                    }
                }
            }

            return noChanges;
        }


        private static bool UpdateList(dynamic destinationList, dynamic sourceList, DispatcherCallback dispatcher)
        {
            bool noChanges = true;

            // An empty source empties the destination through the dispatcher.
            if (sourceList.Count == 0 && destinationList.Count != 0)
            {
                noChanges = false;

                if (dispatcher != null)
                {
                    dispatcher(() => destinationList.Clear());
                }

                return noChanges;
            }

            var sameNumberOfElements = 0;

            if (sourceList.Count < destinationList.Count)
            {
                sameNumberOfElements = sourceList.Count;
            }
            else
            {
                sameNumberOfElements = destinationList.Count;
            }

            // The first source element alone decides whether elements are compared as values or
            // recursed into.
            if (sourceList.Count > 0 && sourceList[0].GetType().GetInterface("IComparable") != null)
            {
                for (int i = 0; i < sameNumberOfElements; i++)
                {
                    if (destinationList[i] != sourceList[i])
                    {
                        noChanges = false;
                        if (dispatcher != null)
                        {
                            int index = i;
                            dispatcher(() => destinationList[index] = sourceList[index]);
                        }
                    }
                }
            }
            else
            {
                for (int i = 0; i < sameNumberOfElements; i++)
                {
                    if (UpdatePropertiesTree(destinationList[i], sourceList[i], dispatcher) == false)
                    {
                        noChanges = false;
                    }
                }
            }

            // With a source of 5 and a destination of 3, indexes 0 to 2 are synced above and 3 and
            // 4 are appended here.
            if (sourceList.Count > destinationList.Count)
            {
                noChanges = false;
                //this method may be called from outside the UI thread.
                //if so, we need to marshall the call to the UI thread
                if (dispatcher != null)
                {
                    dispatcher(delegate
                    {
                        for (int i = sameNumberOfElements; i < sourceList.Count; i++)
                        {
                            destinationList.Add(sourceList[i]);
                        }
                    });
                }
            }
            else if (destinationList.Count - 1 >= sameNumberOfElements)
            {
                noChanges = false;
                if (dispatcher != null)
                {
                    dispatcher(delegate
                    {
                        // Removing from the end keeps the lower indexes valid. With a destination
                        // of 5 and a source of 2, indexes 4, 3 and 2 go.
                        for (int i = destinationList.Count - 1; i >= sameNumberOfElements; i--)
                        {
                            destinationList.RemoveAt(i);
                        }
                    });
                }
            }


            return noChanges;
        }
    }
}
