using System.Collections.Generic;
using System.Linq;

namespace PokerGameServer
{
    /// <summary>
    /// A generic combination generator
    /// </summary>
    internal static class Combinator
    {
        /// <summary>
        /// Generates a combination of k elements from the elements IEnumerable collection
        /// </summary>
        /// <typeparam name="T">The type of object you wish to generate combinations for</typeparam>
        /// <param name="elements">A collection of elements to generate combinations for</param>
        /// <param name="k">The size/cardinality of the combinations to generate for one pass</param>
        /// <returns>Collection of combinations that can be iterated over</returns>
        public static IEnumerable<IEnumerable<T>> Combinations<T>(this IEnumerable<T> elements, int k)
        {
            // k of 0 yields one empty combination, which ends the recursion.
            if (k == 0)
            {
                return new[] { new T[0] };
            }

            // Each element is joined to combinations drawn only from elements after it, so each
            // set appears once in source order. For example a,b,c with k=2 gives ab, ac, bc. k
            // larger than the count yields nothing. The source is enumerated repeatedly and
            // lazily.
            return elements.SelectMany((e, i) =>
            {
                return elements.Skip(i + 1).Combinations(k - 1).Select(c =>
                {
                    return (new[] { e }).Concat(c);
                });
            });
        }
    }
}
