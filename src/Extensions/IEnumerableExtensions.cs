/*
 * Sequence helpers: one picks elements by position, the other splits a sequence into two lists by
 * a predicate.
 */
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renlerio.CalcEngine.Extensions
{
    internal static class IEnumerableExtensions
    {
        /// <summary>
        /// Pairs each element with its zero-based position and joins on the wanted positions.
        /// Results keep source order, a repeated index repeats its pair, and an index out of range
        /// matches nothing.
        /// </summary>
        public static IEnumerable<KeyValuePair<Int32, T>> SubsequenceByIndex<T> (this IEnumerable<T> source, IEnumerable<Int32> indexes)
        {
            return source
                    .Index()
                    .Join(indexes,
                          key => key.Key,
                          index => index,
                          (x, index) => x);
        }

        public static (List<T> TrueSet, List<T> FalseSet) SplitToLists<T> (this IEnumerable<T> source, Func<T, Boolean> condition)
        {
            List<T> trueSet = new ();
            List<T> falseSet = new ();

            // The condition is called once per element, and each element goes to exactly one list
            // in source order.
            source.ForEach(x => (condition(x) ? trueSet : falseSet).Add(x));

            return (trueSet, falseSet);
        }

    }
}
