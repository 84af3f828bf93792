using System.Collections.Generic;

namespace AltaZa.Util
{
    /// <summary>
    /// Set operations on sequences.
    /// </summary>
    public static class EnumerableExtension
    {
        /// <summary>
        /// The distinct items that are in only one of the two sequences.
        /// </summary>
        public static IEnumerable<T> SymmetricExcept<T>(this IEnumerable<T> first, IEnumerable<T> second)
        {
            var result = new HashSet<T>(first);
            result.SymmetricExceptWith(second);
            return result;
        }
    }
}
