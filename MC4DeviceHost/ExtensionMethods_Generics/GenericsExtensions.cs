/*
 * LINQ-style helpers for a null-or-empty test, pairwise interleaving of two sequences, and a
 * membership test against an inline list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Raize.CodeSiteLogging;

namespace MC4Device_Host.ExtensionMethods_Generics
{
    public static class GenericsExtensions
    {
        //https://stackoverflow.com/questions/13130780/how-to-check-if-ienumerable-is-null-or-empty-in-c

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> enumerable)
        {
            if (enumerable == null)
            {
                return true;
            }
            /* If this is a list, use the Count property for efficiency. 
             * The Count property is O(1) while IEnumerable.Count() is O(N). */
            if (enumerable is ICollection<T> collection)
            {
                return collection.Count < 1;
            }
            // Any() stops after the first element instead of counting them all.
            return !enumerable.Any();
        }

        public static List<T> Interleve<T>(this IEnumerable<T> list1, IEnumerable<T> list2)
        {
            // Zip stops at the shorter sequence, so {1,2,3} with {7,8} yields {1,7,2,8}. Extra
            // items of the longer sequence are dropped.
            return list1.Zip(list2, (val1, val2) => new T[] { val1, val2 })
                 .SelectMany(x => x)
                 .ToList();
        }

        public static bool In<T>(this T item, params T[] list)
        {
            // Uses default equality, so 3.In(1,2,3) is true.
            return list.Contains(item);
        }
    }
}
