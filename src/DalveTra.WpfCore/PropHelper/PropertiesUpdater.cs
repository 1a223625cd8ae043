/*
 * Copies public property values from one object into another of the same runtime type, either
 * flatly or as a recursive walk that also reports whether anything differed. UpdatePropertiesTree
 * sends each property down one of three paths: IList values go to UpdateList, simple values (as
 * judged by IsSimpleType) are compared and assigned, and everything else is walked recursively.
 * UpdateList calls back into UpdatePropertiesTree for non-simple elements. The DispatcherCallback
 * argument also acts as a mode switch: when it is null nothing is written, and the return value
 * only says whether the two trees match. When it is given, list clears, appends and removals run
 * inside it, while other assignments happen directly on the calling thread.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;
using System.Windows;

namespace DalveTra.WpfCore.PropHelper
{
    /// <summary>
    /// Stateless; every method works only on its arguments.
    /// </summary>
    public static class PropertiesUpdater
    {
        //シンプルにパブリックプロパティのみの更新のみを行う
        //かならず、同じタイプが求められる
        public static void UpdatePublicProperties(
            Object destination,
            Object source)
        {
            // Types are matched by full name, so a derived instance paired with its base type
            // throws, and a null argument fails here on GetType.
            if (destination.GetType().FullName != source.GetType().FullName)
                throw new NotSupportedException("UpdatePublicProperties can only handle two objects of the same type");

            // Properties come from the source type and are applied to the destination, which the
            // name check makes valid. Read-only properties are skipped, and reference-typed values
            // are assigned as is, so both objects end up sharing them.
            foreach (var srcProp in source.GetType().GetProperties())
            {
                if (srcProp.CanWrite)
                    srcProp.SetValue(destination, srcProp.GetValue(source));
            }
        }

        //再帰的なパブリックプロパティの更新
        //いろんなタイプのオブジェクトを処理できる
        public delegate void DispatcherCallback(Action callback);

        public static bool UpdatePropertiesTree(
            object destinationObject,
            object sourceObject,
            DispatcherCallback dispatcher)
        {
            // Starts true and is only ever cleared, so the method returns true only when no
            // difference was found anywhere below this object.
            bool noChanges = true;

            if (destinationObject.GetType().FullName != sourceObject.GetType().FullName)
                throw new NotSupportedException("UpdatePropertiesTree can only handle two objects of the same type");

            // A list passed as the root, or reached as a list element, goes to UpdateList instead
            // of having its own properties such as Count walked.
            if (typeof(IList).IsAssignableFrom(destinationObject.GetType()))
            {
                //リストやコレクション、この部分だけを完全に上書きする
                if (!UpdateList(destinationObject, sourceObject, dispatcher))
                    noChanges = false;
            }
            else
            {
                // 遍历源对象的所有属性
                foreach (PropertyInfo sourceProp in sourceObject.GetType().GetProperties())
                {
                    // The declared property type decides the list path, while the simple and
                    // object paths below look at runtime values.
                    if (typeof(IList).IsAssignableFrom(sourceProp.PropertyType))
                    {
                        //リストやコレクション、この部分だけを完全に上書きする
                        dynamic sourceList = sourceProp.GetValue(sourceObject);
                        // Both lists are dynamic so that UpdateList can bind Count, indexing, Add
                        // and RemoveAt at run time on whatever list type the property holds.
                        dynamic destinationList = sourceProp.GetValue(destinationObject);

                        if (UpdateList(destinationList, sourceList, dispatcher) == false)
                            noChanges = false;
                    }
                    else if (IsSimpleType(sourceProp.PropertyType))
                    {
                        //標準タイプ
                        //かならず、読み込みと書き込みの権限が求められる
                        if (sourceProp.CanWrite)
                        {
                            dynamic srcData = sourceProp.GetValue(sourceObject);
                            dynamic dstData = sourceProp.GetValue(destinationObject);
                            // With dynamic operands this uses the runtime types' != operator, so
                            // strings and boxed numbers compare by value; for example, two boxed
                            // ints that are both 5 count as equal.
                            if (srcData != dstData)
                            {
                                noChanges = false;
                                // A null dispatcher makes this a comparison only: the difference
                                // is recorded but the value is not copied.
                                if (dispatcher != null)
                                {
                                    //目的のオブジェクトを更新する
                                    sourceProp.SetValue(destinationObject, sourceProp.GetValue(sourceObject));
                                }
                            }
                        }
                    }
                    else
                    {
                        //オブジェクトタイプ
                        //ターゲットプロパティは、ターゲットオブジェクトとソースオブジェクトは同様のプロパティを持っています
                        //このプロパティを更新する必要がある場合は、同じ方法でこのプロパティのすべてのプロパティを更新する

                        object destinationValue = sourceProp.GetValue(destinationObject);
                        object sourceValue = sourceProp.GetValue(sourceObject);
                        // A null on either side has no properties to walk: the value is compared
                        // and written whole.
                        if (destinationValue == null || sourceValue == null)
                        {
                            // With object operands this is a reference comparison, and since one
                            // side is null it is true exactly when the other side is not null.
                            if (destinationValue != sourceValue)
                            {
                                noChanges = false;
                                if (dispatcher != null && sourceProp.CanWrite)
                                    sourceProp.SetValue(destinationObject, sourceValue);
                            }
                        }
                        else if (!UpdatePropertiesTree(
                            destinationValue,
                            sourceValue,
                            dispatcher))
                        {
                            // Reference-typed values were already changed in place by the nested
                            // call and need no assignment here.
                            noChanges = false;
                            // A struct (a point, a thickness) was updated as a boxed copy, which is
                            // written back.
                            if (dispatcher != null && sourceProp.PropertyType.IsValueType && sourceProp.CanWrite)
                                sourceProp.SetValue(destinationObject, destinationValue);
                        }
                    }
                }
            }
            return noChanges;
        }

        /// <summary>
        /// Matches destinationList to sourceList by position and returns true when they already
        /// matched. It empties the destination when the source is empty, updates the overlapping
        /// leading elements, then appends the source's extra tail or removes the destination's
        /// extra tail.
        /// </summary>
        private static bool UpdateList(
            dynamic destinationList,
            dynamic sourceList,
            DispatcherCallback dispatcher)
        {
            bool noChanges = true;

            //このコレクションが空ではない場合は、消去する
            if (sourceList.Count == 0 && destinationList.Count != 0)
            {
                noChanges = false;
                if (dispatcher != null)
                {
                    // The clear runs inside the callback, so the caller decides where and when the
                    // list is modified.
                    dispatcher(() => destinationList.Clear());
                }
            }
            else
            {
                //二つは同じようではない場合は、書き替える必要がある
                int sameNumberOfElements = 0;
                // The overlap is the smaller count; for example, a source of 5 and a destination
                // of 3 give 3. When both are empty the overlap is 0, nothing below changes, and
                // true is returned.
                if (sourceList.Count < destinationList.Count)
                {
                    sameNumberOfElements = sourceList.Count;
                }
                else
                {
                    sameNumberOfElements = destinationList.Count;
                }

                //フィールドのタイプを決める
                bool simpleType = sourceList.Count > 0 && IsSimpleType(sourceList[0].GetType());

                //同じ部分の変化を確認する
                if (simpleType)
                {
                    // Every element is treated by the kind of the first source element's runtime
                    // type.
                    for (int i = 0; i < sameNumberOfElements; i++)
                    {
                        //値の比較
                        if (destinationList[i] != sourceList[i])
                        {
                            noChanges = false;
                            //異なる場合は、コレクションを更新する
                            if (dispatcher != null)
                            {
                                // Element replacement is assigned directly, not through the
                                // dispatcher, unlike the structural changes below.
                                destinationList[i] = sourceList[i];
                            }
                        }
                    }
                }
                else
                {
                    // The dispatcher is passed down, so a null one keeps the whole nested pass
                    // read-only.
                    for (int i = 0; i < sameNumberOfElements; i++)
                    {
                        //オブジェクトタイプの要素は、再帰的に更新する
                        if (!UpdatePropertiesTree(
                            destinationList[i],
                            sourceList[i],
                            dispatcher))
                            noChanges = false;
                    }
                }

                //二つコレクションのサイズは一致しておらず、増補が必要
                if (sourceList.Count > destinationList.Count)
                {
                    noChanges = false;
                    if (dispatcher != null)
                    {
                        // The append starts at the overlap: with a source of 5 and a destination
                        // of 3 it adds source elements 3 and 4, and reference-typed ones are the
                        // same instances.
                        dispatcher(() =>
                        {
                            //目的のリストに新たな要素が含まれています
                            for (int i = sameNumberOfElements; i < sourceList.Count; i++)
                                destinationList.Add(sourceList[i]);
                        });
                    }
                }
                //二つコレクションのサイズは一致しておらず、削除が必要
                else if (destinationList.Count - 1 >= sameNumberOfElements)
                {
                    // Reached when the destination is longer, since Count - 1 >= overlap is the
                    // same as Count > overlap.
                    noChanges = false;
                    if (dispatcher != null)
                    {
                        dispatcher(() =>
                        {
                            // Removal runs from the last index down, so with a destination of 4
                            // and an overlap of 2 it removes index 3 and then index 2, and no
                            // index shifts before it is used.
                            for (int i = destinationList.Count - 1; i >= sameNumberOfElements; i--)
                                destinationList.RemoveAt(i);
                        });
                    }
                }
            }
            return noChanges;
        }
        //パブリックプロパティのシンプルなタイプを検出する
        private static bool IsSimpleType(System.Type type)
        {
            // Primitive covers bool, char and the built-in numeric types other than decimal. Enums
            // and DateTime are added, while other structs such as decimal fall through to the
            // recursive property walk.
            if (type.IsPrimitive ||
                type == typeof(string) ||
                typeof(Enum).IsAssignableFrom(type) ||
                type == typeof(DateTime))
            {
                return true;
            }
            return false;
        }
        
    }
}
