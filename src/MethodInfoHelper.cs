using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace quaritor.Neptune.Pipeline
{
    /// <summary>
    /// Helper class for getting method information, with caching.
    /// </summary>
    public static class MethodInfoHelper
    {
        /// <summary>
        /// The key includes an attribute type, but GetMethod always stores null there.
        /// </summary>
        private static readonly
            ConcurrentDictionary<(Type ClassType, string MethodName, Type ExecutionAttributeType),
                MethodInfo>
            _methodCache =
                new ConcurrentDictionary<(Type ClassType, string MethodName,
                    Type ExecutionAttributeType), MethodInfo>();

        /// <summary>
        /// Gets the name of the only method defined in the behaviour type.
        /// </summary>
        /// <param name="behaviourType">The behaviour type.</param>
        /// <returns>The name of the method.</returns>
        /// <exception cref="Exception">
        /// Thrown if no methods or multiple methods are found.
        /// </exception>
        public static string GetMethodName(Type behaviourType)
        {
            // GetMethods includes the public instance methods inherited from object, so any class
            // type returns more than one method and this throws.
            MethodInfo[] methods = behaviourType.GetMethods();
            if (methods.Length == 0)
            {
                throw new Exception($"No methods found in {behaviourType}");
            }
            else if (methods.Length > 1)
            {
                throw new Exception($"Multiple methods found in {behaviourType}");
            }

            return methods[0].Name;
        }

        /// <summary>
        /// Gets the method info from a class type based on the behaviour type.
        /// </summary>
        /// <param name="classType">The class type.</param>
        /// <param name="behaviourType">The behaviour type.</param>
        /// <returns>The method info.</returns>
        public static MethodInfo GetMethod(Type classType,
            Type behaviourType)
        {
            string methodName = GetMethodName(behaviourType);
            // The cache stores whatever the factory returns, so a null for a missing method is
            // cached and returned again later.
            return _methodCache.GetOrAdd((classType, methodName, null),
                key => key.ClassType.GetMethod(key.MethodName,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic));
        }

        /// <summary>
        /// Gets methods from a class type that have a specific attribute and match required attribute types.
        /// </summary>
        /// <param name="classType">The class type.</param>
        /// <param name="executionAttribute">The execution attribute.</param>
        /// <param name="requiredAttributeTypes">The required attribute types.</param>
        /// <returns>A list of method info.</returns>
        public static List<MethodInfo> GetMethodWithAttribute(Type classType,
            Type executionAttribute,
            List<Type> requiredAttributeTypes)
        {
            // First keeps the methods that carry all required attributes, then keeps those that
            // also have executionAttribute, with inherited attributes included.
            List<MethodInfo> behaviourMethodInfos = GetMethodWithAttribute(classType,
                requiredAttributeTypes);

            return behaviourMethodInfos.Where(methodInfo =>
                                           methodInfo.GetCustomAttributes(executionAttribute,
                                                         true)
                                                     .Any())
                                       .ToList();
        }

        /// <summary>
        /// Gets methods from a class type that match required attribute types.
        /// </summary>
        /// <param name="classType">The class type.</param>
        /// <param name="requiredAttributeTypes">The required attribute types.</param>
        /// <returns>A list of method info.</returns>
        public static List<MethodInfo> GetMethodWithAttribute(Type classType,
            List<Type> requiredAttributeTypes)
        {
            MethodInfo[] methodInfos = classType.GetMethods();
            List<MethodInfo> matchingMethodInfos = new List<MethodInfo>();

            foreach (MethodInfo methodInfo in methodInfos)
            {
                // Only attributes declared directly on the method count here. A subclass of a
                // required attribute still matches.
                List<Type> methodAttributes = methodInfo.GetCustomAttributes(false)
                                                        .Select(attr => attr.GetType())
                                                        .ToList();

                // An empty required list matches every public method.
                bool allAttributesMatch = requiredAttributeTypes.All(requiredAttrType =>
                    methodAttributes.Any(attrType => requiredAttrType.IsAssignableFrom(attrType)));

                if (allAttributesMatch)
                {
                    matchingMethodInfos.Add(methodInfo);
                }
            }

            return matchingMethodInfos;
        }
    }
}
