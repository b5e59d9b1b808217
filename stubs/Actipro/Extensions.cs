// Stand-in for Actipro's collection extension methods.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ActiproSoftware.Windows.Extensions
{
    public static class CollectionExtensions
    {
        /// <summary>Adds the items in order; the items are read before the first is added.</summary>
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items.ToList())
                collection.Add(item);
        }

        /// <summary>Removes every item that matches and returns how many were removed.</summary>
        public static int RemoveAll<T>(this IList<T> list, Predicate<T> match)
        {
            int removed = 0;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (match(list[i]))
                {
                    list.RemoveAt(i);
                    removed++;
                }
            }
            return removed;
        }
    }
}
