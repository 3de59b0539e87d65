using System;
using System.Collections.Generic;

namespace GenericMessagingPlugin.Utilities
{
    /// <summary>
    /// Extensions Util Class
    /// </summary> 
    public static class Extensions
    {
        /// <summary>
        /// Extension method for enumerable types - performance action for each record in the enumeration
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="enumeration"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        public static IEnumerable<T> ForEach<T>(this IEnumerable<T> enumeration, Action<T> action)
        {
            // Runs the action eagerly, not deferred, and returns the same sequence for chaining.
            // Enumerating the result again enumerates the source again.
            foreach (T item in enumeration)
            {
                action(item);
            }
            return enumeration;
        }
    }
}
