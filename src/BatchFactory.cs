/*
 * Splits one pipeline context into several smaller contexts of the same shape, and merges
 * processed batches back, all by reflection over public properties. CreateBatches sizes the split
 * from the longest array, List<> or ICollection<> property. It then creates one context per batch
 * through a parameterless constructor, gives each collection-like property its slice, and copies
 * every other non-ignored property as is. Merge empties the collection properties of the base
 * context, then appends each batch's collections in list order, so batches must be passed in their
 * original order to keep items in sequence.
 */
namespace quaritor.Neptune.Pipeline
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    public static class BatchFactory
    {
        /// <summary>IMPORTANT :Extract as IContext, as some context might not need Items/Batch prop and therefore not applicable to IEnumerable</summary>
        public static List<TContext> CreateBatches<TContext>(IContext baseObj, int batchSize)
        => CreateBatches(typeof(TContext), baseObj, batchSize)?.Cast<TContext>().ToList();

        /// <summary>
        /// Returns null, not an empty list, when no counted collection holds any item, so callers
        /// have to treat null as "nothing to split".
        /// </summary>
        public static List<IContext> CreateBatches(Type contextType, IContext baseObj, int batchSize)
        {
            Logger.Spam($"BatchFactory.CreateBatches: BatchSize[{batchSize}]");

            PropertyInfo[] props = baseObj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            // Only array, List<> and ICollection<> properties decide the number of batches;
            // dictionaries and other sequences are still sliced below, but their size never raises
            // the batch count.
            List<PropertyInfo> batchListProps = props.Where(p => p.PropertyType.IsArray || (p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(List<>)) || (p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(ICollection<>))).ToList();

            Logger.Spam($"BatchFactory.FindingMaxBatch: Properties[{batchListProps.Count}]");
            (PropertyInfo maxBatchProperty, int maxItemCount) = FindMaxBatchProperty(baseObj, batchListProps);

            // Both parts are checked: maxBatchProperty is null exactly when every counted
            // collection is null or empty, and a zero count would give zero batches.
            if (maxBatchProperty == null || maxItemCount == 0)
            {
                List<string> propNames = batchListProps.Select(p => p.Name).ToList();
                string typeName = baseObj.GetType().Name;
                string msg = $"No batchable collections[{typeName}] with items found.\n" + $" maxBatchPropertyIsNull[{maxBatchProperty == null}]" + $" maxItemCount[{maxItemCount}]" + $".\n{string.Join(",", propNames)}";
                Logger.Spam(msg);
                return null;
            }

            // Example: 25 items with batch size 10 gives Ceiling(2.5) = 3 batches; the division is
            // done in double so the partial last batch is not truncated away.
            int totalBatches = (int)Math.Ceiling(maxItemCount / (double)batchSize);
            List<IContext> ret = new List<IContext>(totalBatches);

            for (int batchIndex = 0; batchIndex < totalBatches; batchIndex++)
            {
                object ctx = null;
                try
                {
                    // This should work for all IContext subclasses cause IContext doesn't have constructors
                    ctx = Activator.CreateInstance(contextType);
                }
                catch (Exception e)
                {
                    // Wraps the failure so the message names the context type that lacks a usable
                    // parameterless constructor.
                    throw new Exception($"Requires a empty default constructor {contextType}()", e);
                }

                //Then need to populate the feedData with all fields
                foreach (PropertyInfo prop in props)
                {
                    // Ignored properties are not copied at all, so each batch keeps whatever value
                    // the contextType constructor gives them.
                    if (Attribute.IsDefined(prop, typeof(BatchIgnoreAttribute))) continue;

                    if (IsListArrayCollection(prop))
                    {
                        // prop is a IEnumerable or Array
                        object propValue = prop.GetValue(baseObj);
                        // A collection shorter than the longest one gives empty slices once it
                        // runs out: with 5 list items and size 10, batch 1 gets start 10 and
                        // length -5, so the copy loop adds nothing.
                        object batch = GetBatchForProperty(prop, propValue, batchIndex, batchSize);
                        prop.SetValue(ctx, batch);
                    }
                    else
                    {
                        // prop is a primitive
                        object value = prop.GetValue(baseObj);
                        // Values are assigned as they are, so a reference-type value is the same
                        // object in the base context and in every batch.
                        prop.SetValue(ctx, value);
                    }
                }

                ret.Add((IContext)ctx);
            }

            return ret;

            // The last test accepts interface-typed properties such as IReadOnlyList<T>, which
            // List<T> implements; string is not a generic type and matches no test, so it is
            // copied whole instead of sliced.
            bool IsListArrayCollection(PropertyInfo prop)
            {
                bool isList = prop.PropertyType.IsArray ||
                 (prop.PropertyType.IsGenericType && prop.PropertyType.GetGenericTypeDefinition() == typeof(List<>)) ||
                 (prop.PropertyType.IsGenericType && prop.PropertyType.GetGenericTypeDefinition() == typeof(ICollection<>)) ||
                 (prop.PropertyType.IsGenericType && prop.PropertyType.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                 || (typeof(IDictionary).IsAssignableFrom(prop.PropertyType) && prop.PropertyType != typeof(PropData))
                 || (typeof(IList).IsAssignableFrom(prop.PropertyType) && prop.PropertyType.GetConstructor(Type.EmptyTypes) != null)
                 || (prop.PropertyType.IsGenericType && prop.PropertyType.IsAssignableFrom(typeof(List<>).MakeGenericType(prop.PropertyType.GetGenericArguments()[0])))
                 ;
                return isList;
            }

            (PropertyInfo prop, int count) FindMaxBatchProperty(IContext baseObj, List<PropertyInfo> batchListProperties)
            {
                Logger.Spam($"BatchFactory.FindMaxBatch: Count[{batchListProperties.Count}]");
                PropertyInfo maxBatchProperty = null;
                int maxItemCount = 0;


                foreach (PropertyInfo prop in batchListProperties)
                {
                    object collection = prop.GetValue(baseObj);
                    int count = GetCollectionCount(collection);

                    // The strict comparison keeps the first property when two collections have the
                    // same count.
                    if (count <= maxItemCount) continue;

                    maxItemCount = count;
                    maxBatchProperty = prop;
                }

                return (maxBatchProperty, maxItemCount);

                // ICollection gives its count directly; any other sequence is enumerated once to
                // count it, and a null value counts as 0.
                int GetCollectionCount(object collection)
                {
                    if (collection == null)
                        return 0;
                    if (collection is ICollection iCollection)
                        return iCollection.Count;
                    if (collection is IEnumerable iEnumerable)
                        return iEnumerable.Cast<object>().Count();
                    throw new InvalidOperationException("Property is not a collection.");
                }
            }

            // Branch order matters: arrays are also IList, so they are caught first and copied
            // into a fixed-size array of the right length instead of going through Activator.
            object GetBatchForProperty(PropertyInfo prop, object originalCollection, int batchIndex, int batchSize)
            {
                if (originalCollection == null)
                {
                    return null;
                }

                Type propertyType = prop.PropertyType;

                // Handle arrays
                if (propertyType.IsArray)
                {
                    Array originalArray = (Array)originalCollection;
                    // Clamping the start keeps Array.Copy in range for a shorter array: length 5
                    // with batch 1 and size 10 gives start 5 and length 0, an empty array.
                    int batchStartIndex = Math.Min(batchIndex * batchSize, originalArray.Length);
                    // Example: length 25, batch 2, size 10 gives start 20 and length 5.
                    int batchLength = Math.Min(batchSize, originalArray.Length - batchStartIndex);
                    Array batchArray = Array.CreateInstance(propertyType.GetElementType(), batchLength);
                    Array.Copy(originalArray, batchStartIndex, batchArray, 0, batchLength);
                    return batchArray;
                }

                // Handle dictionaries
                if (typeof(IDictionary).IsAssignableFrom(propertyType))
                {
                    IDictionary originalDictionary = (IDictionary)originalCollection;
                    int index = 0;
                    // Entries are picked by their position in the dictionary's enumeration order,
                    // and the slice is a new instance of the property's own type, which needs a
                    // parameterless constructor.
                    int batchStartIndex = batchIndex * batchSize;
                    int batchLength = Math.Min(batchSize, originalDictionary.Count - batchStartIndex);
                    IDictionary batchDictionary = (IDictionary)Activator.CreateInstance(propertyType);

                    foreach (DictionaryEntry entry in originalDictionary)
                    {
                        if (index >= batchStartIndex && index < batchStartIndex + batchLength)
                        {
                            batchDictionary.Add(entry.Key, entry.Value);
                        }

                        index++;
                    }

                    return batchDictionary;
                }

                // Handle lists
                if (typeof(IList).IsAssignableFrom(propertyType))
                {
                    IList originalList = (IList)originalCollection;
                    int batchStartIndex = batchIndex * batchSize;
                    int batchLength = Math.Min(batchSize, originalList.Count - batchStartIndex);
                    // The slice is created from the declared property type, so that type has to be
                    // concrete with a parameterless constructor.
                    IList batchList = (IList)Activator.CreateInstance(propertyType);

                    for (int i = batchStartIndex; i < batchStartIndex + batchLength; i++)
                    {
                        batchList.Add(originalList[i]);
                    }

                    return batchList;
                }


                // Handle other IEnumerable types
                if (propertyType.IsGenericType && typeof(IEnumerable<>).MakeGenericType(propertyType.GetGenericArguments()[0]).IsAssignableFrom(propertyType))
                {
                    // Example: an ICollection<int> property with batch size 10; batch 1 collects
                    // items 10 to 19 into a List<int>, and since ICollection<int> accepts a
                    // List<int>, that list is returned as is.
                    Type itemType = propertyType.GetGenericArguments()[0];
                    Type listType = typeof(List<>).MakeGenericType(itemType);
                    IList batchList = (IList)Activator.CreateInstance(listType);
                    IEnumerable enumerable = (IEnumerable)originalCollection;
                    int batchStartIndex = batchIndex * batchSize;
                    int batchEndIndex = batchStartIndex + batchSize;
                    int index = 0;
                    foreach (object item in enumerable)
                    {
                        if (index >= batchStartIndex && index < batchEndIndex)
                        {
                            batchList.Add(item);
                        }

                        index++;
                        // Enumeration stops at the batch end, so later items are not read; earlier
                        // items are still walked past for every batch.
                        if (index >= batchEndIndex)
                        {
                            break;
                        }
                    }


                    //If tgeneric is directly Type, then returns. Else, need to convert to a ICollection or any other type that isn't simply a list
                    if (propertyType.IsAssignableFrom(listType)) return batchList;
                    else
                    {
                        //Create an instance of the target collection type
                        object targetCollection = Activator.CreateInstance(propertyType);

                        //Copy the feed through Add method
                        MethodInfo addMethod = propertyType.GetMethod("Add");
                        // Concrete types that a List<T> cannot be assigned to, such as HashSet<T>,
                        // are created empty and filled item by item through their public Add
                        // method.
                        if (addMethod != null)
                        {
                            foreach (object item in batchList)
                            {
                                addMethod.Invoke(targetCollection, new object[] { item });
                            }
                            return targetCollection;
                        }
                        else
                        {
                            throw new InvalidOperationException($"Cannot add items to collection type {propertyType.Name}.");
                        }
                    }
                }

                throw new InvalidOperationException("Property " + prop.Name + " with [BatchListAttribute] is not a supported collection type.");
            }
        }
        /// <summary>
        /// With a single batch, that batch itself is returned and baseContext is left untouched;
        /// otherwise baseContext is changed in place and returned, so the caller gets back the
        /// object it passed in.
        /// </summary>
        public static IContext Merge(IContext baseContext, List<IContext> batches)
        {
            if (batches.Count <= 1)
            {
                return batches[0];
            }

            // reset all enumerable properties such as list to be empty and recreate
            ClearIEnumerableProperties(baseContext);

            // Clearing first is needed because baseContext still holds the full original
            // collections; without it every item would appear twice after merging.
            foreach (IContext batch in batches)
            {
                MergeIEnumerableProperties(baseContext, batch);
            }

            return baseContext;
        }
        // Helper to determine if a property type is primitive or special
        private static bool IsPrimitive(PropertyInfo prop)
            => prop.PropertyType.IsPrimitive || prop.PropertyType == typeof(string) || prop.PropertyType == typeof(Decimal) || prop.PropertyType == typeof(PropData);

        /// <summary>
        /// Strings, PropData and [BatchIgnore] properties are skipped, so only batched collections
        /// are reset; interface-typed properties are set to null, so Merge takes in the first
        /// batch's collection.
        /// </summary>
        private static void ClearIEnumerableProperties(IContext context)
        {
            PropertyInfo[] properties = context.GetType().GetProperties();
            foreach (PropertyInfo prop in properties)
            {
                if (IsPrimitive(prop) || Attribute.IsDefined(prop, typeof(BatchIgnoreAttribute)))
                {
                    continue;
                }

                if (typeof(IEnumerable).IsAssignableFrom(prop.PropertyType) || prop.PropertyType.IsArray)
                {
                    if (prop.PropertyType.IsArray)
                    {
                        // Arrays become zero-length arrays of the same element type, so the merge
                        // step can concatenate each batch's array onto them.
                        prop.SetValue(context, Array.CreateInstance(prop.PropertyType.GetElementType(), 0), null);
                    }
                    else
                    {
                        // Concrete collections get a fresh empty instance, which needs a
                        // parameterless constructor; an interface-typed property is set to null,
                        // and MergeIEnumerableProperties then fills that slot with the first
                        // batch's collection.
                        prop.SetValue(context, prop.PropertyType.IsInterface ? null : Activator.CreateInstance(prop.PropertyType), null);
                    }
                }
            }
        }
        /// <summary>
        /// Leaves out string and PropData, which are not merged item by item.
        /// </summary>
        private static bool IsIEnumerable(PropertyInfo prop)
            => typeof(IEnumerable).IsAssignableFrom(prop.PropertyType) && prop.PropertyType != typeof(string) && prop.PropertyType != typeof(PropData);

        private static void MergeIEnumerableProperties(IContext baseContext, IContext batch)
        {
            PropertyInfo[] properties = batch.GetType().GetProperties();
            foreach (PropertyInfo prop in properties)
            {
                if (!IsIEnumerable(prop)) continue;

                object batchValue = prop.GetValue(batch);
                object baseValue = prop.GetValue(baseContext);

                // The first batch's collection object itself becomes the base's, and later batches
                // then append into that same object.
                if (baseValue == null)
                {
                    prop.SetValue(baseContext, batchValue);
                    continue;
                }

                // Lists and ICollection<> types are appended in place; only a false result falls
                // through to the array branch below.
                bool addedToCollection = TryAddItemsToCollection(baseValue, batchValue);
                if (addedToCollection) continue;

                // If base is array and batch is array
                if (baseValue is Array baseArray && batchValue is Array batchArray)
                {
                    Logger.Debug($"{baseArray.Length} + {batchArray.Length} = {baseArray.Length + batchArray.Length}");

                    // Determine lengths of both arrays
                    int baseLength = baseArray.Length;
                    int batchLength = batchArray.Length;
                    // Example: a base array of 10 items and a batch array of 5 give a new array of
                    // 15, with the batch's items after the base's.
                    int newLength = baseLength + batchLength;

                    // Create a new combined array
                    Type elementType = baseArray.GetType().GetElementType();
                    Array combinedArray = Array.CreateInstance(elementType, newLength);

                    // Copy elements from baseArray and batchArray to the combined array
                    Array.Copy(baseArray, 0, combinedArray, 0, baseLength);
                    Array.Copy(batchArray, 0, combinedArray, baseLength, batchLength);

                    // Assign the combined array back to the base context
                    prop.SetValue(baseContext, combinedArray);
                }
                else
                {
                    throw new InvalidOperationException($"Cannot merge collections for {batch.GetType()}.{prop.Name}.");
                }
            }


        }

        /// <summary>Either collections successfully added or not</summary>
        private static bool TryAddItemsToCollection(object baseValue, object batchValue)
        {
            // From MergeIEnumerableProperties baseValue is never null, so the type comes from the
            // base; a null batchValue is replaced by a new instance of that type.
            Type type = baseValue?.GetType() ?? batchValue?.GetType();
            if (type == null)
            {
                throw new InvalidOperationException("Cannot merge collections as the type are unknown. Both base and batch values are null.");
            }

            if (baseValue == null) baseValue = Activator.CreateInstance(type);
            if (batchValue == null) batchValue = Activator.CreateInstance(type);

            // Arrays are fixed-size, so the caller combines them into a new array
            if (baseValue is Array && batchValue is Array)
            {
                return false;
            }

            // Handle if baseValue or batchValue is a list
            if (baseValue is IList baseList)
            {
                // If the batchValue is enumerable, add all items from it to baseValue
                if (batchValue is IEnumerable batchEnumerable)
                {
                    foreach (object item in batchEnumerable)
                    {
                        baseList.Add(item);
                    }
                    return true;
                }
            }
            else
            {
                // Otherwise, use reflection to find the Add method if baseValue implements ICollection<T>
                Type baseValueType = baseValue.GetType();
                // Non-list collections such as HashSet<T> are filled through their ICollection<T>
                // Add via reflection, so duplicates follow that type's own Add: a HashSet<T> keeps
                // one copy.
                Type genericCollectionType = baseValueType.GetInterfaces().FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ICollection<>));

                if (genericCollectionType != null)
                {
                    MethodInfo addMethod = genericCollectionType.GetMethod("Add");
                    if (addMethod != null && batchValue is IEnumerable batchEnumerable)
                    {
                        foreach (object item in batchEnumerable)
                        {
                            addMethod.Invoke(baseValue, new object[] { item });
                        }
                        return true;
                    }
                }
            }
            // False also covers a base that is neither an IList nor an ICollection<>, leaving the
            // caller to concatenate arrays or throw.
            return false;
        }
    }
}
