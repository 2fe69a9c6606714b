/*
 * Returns the value stored under key, or defaultValue when the key is absent; defaultValue is
 * default(TValue) if omitted.
 */
using System.Collections.Generic;

namespace Renlerio.CalcEngine.Extensions
{
    internal static class IDictionaryExtensions
    {
        public static TValue GetOrDefault<TKey, TValue> (this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default) =>
            !dictionary.TryGetValue (key, out TValue value) ? defaultValue : value;
    }
}
