/*
 * Provides a null-or-empty check as an extension on IList<T>, so a list that may be null can be
 * tested in one call.
 */
using System.Collections.Generic;

namespace Oblatix.ManicTime.Server
{
    /// <summary>
    /// Contains extension methods for interface <see cref="IList{T}" />.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Determines whether collection it null or empty.
        /// </summary>
        /// <typeparam name="T">Type of element in collection.</typeparam>
        /// <param name="collection">Collection to examine.</param>
        /// <returns>True if collection is null or empty.</returns>
        public static bool IsNullOrEmpty<T>(this IList<T> collection)
        {
            // The null test short-circuits, so Count is never read on a null reference; an
            // extension method can be called on null without throwing.
            return collection == null || collection.Count == 0;
        }
    }
}
