// Stand-in for the agent core's dictionary look-up helper.
using System.Collections.Generic;

namespace AlveNix.Cag.Core.Util
{
    public static class DictionaryExtensions
    {
        public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
        {
            TValue value;
            return dictionary.TryGetValue(key, out value) ? value : defaultValue;
        }
    }
}
