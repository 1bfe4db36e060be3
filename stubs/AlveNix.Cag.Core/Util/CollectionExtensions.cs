// Stand-in for the core's collection helpers.
using System;
using System.Collections.Generic;

namespace AlveNix.Cag.Core.Collections
{
    public static class CollectionExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }
    }
}
