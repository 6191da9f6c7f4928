/*
 * Adds an extension method that reads the element at a position in a sequence of objects and casts
 * it to the caller's type, or falls back to a default.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.NetworkProxy.Collection.Utils
{
    static class EnumerableUtils
    {
        public static T GetEnumerableValue<T>(this IEnumerable<object> data, int index, T defaultValue = default)
        {
            if (data != null && data.Count() > 0)
            {
                object value = data?.ElementAtOrDefault(index);
                // A null element, an index out of range or a null or empty sequence all yield
                // defaultValue, while a non-null element of another type makes the cast throw
                // InvalidCastException.
                if (value != null) { return (T)value; }
            }

            return defaultValue;
        }
    }
}
