using System;
using System.Collections.Concurrent;

namespace quaritor.Neptune.Pipeline
{
    /// <summary>
    /// Provides caching for checking if a type implements a specific interface.
    /// </summary>
    public static class TypeInterfaceCache
    {
        /// <summary>
        /// Results are keyed by the pair of types, so each pair is checked only once.
        /// </summary>
        private static readonly ConcurrentDictionary<(Type Type, Type Interface), bool>
            _cache = new ConcurrentDictionary<(Type Type, Type Interface), bool>();

        /// <summary>
        /// Checks if a type implements a specific interface.
        /// </summary>
        /// <param name="type">The type to check.</param>
        /// <param name="interfaceType">The interface to check for implementation.</param>
        /// <returns>True if the type implements the interface, otherwise false.</returns>
        public static bool ImplementsInterface(Type type,
            Type interfaceType)
        {
            // The factory can run more than once under contention; that is harmless because the
            // result never changes.
            return _cache.GetOrAdd((type, interfaceType),
                key => key.Interface.IsAssignableFrom(key.Type));
        }
    }
}
