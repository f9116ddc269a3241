using System;
using System.Collections.Generic;

namespace Lokad
{
    /// <summary>
    /// Helpers that build a tuple one item longer, or add a tuple to a collection from its separate
    /// parts.
    /// </summary>
    public static class TupleExtensions
    {
        /// <summary>
        /// Returns a new value built by Tuple.From and leaves the input tuple as it is. A null
        /// tuple throws NullReferenceException when Item1 is read.
        /// </summary>
        public static Triple<T1, T2, T3> Append<T1, T2, T3>(this Tuple<T1, T2> tuple, T3 item)
        {
            return Tuple.From(tuple.Item1, tuple.Item2, item);
        }

        /// <summary>
        /// Works the same way as the overload above, one position longer.
        /// </summary>
        public static Quad<T1, T2, T3, T4> Append<T1, T2, T3,T4>(this Tuple<T1, T2, T3> tuple, T4 item)
        {
            return Tuple.From(tuple.Item1, tuple.Item2, tuple.Item3, item);
        }

        /// <summary>
        /// This overload returns the generic five-item Tuple form, not a named shape like Triple or
        /// Quad.
        /// </summary>
        public static Tuple<T1, T2, T3, T4, T5> Append<T1, T2, T3, T4,T5>(this Tuple<T1, T2, T3, T4> tuple, T5 item)
        {
            return Tuple.From(tuple.Item1, tuple.Item2, tuple.Item3, tuple.Item4, item);
        }

        /// <summary>
        /// Adds the specified first.
        /// </summary>
        /// <typeparam name="T1">The type of the 1.</typeparam>
        /// <typeparam name="T2">The type of the 2.</typeparam>
        /// <param name="collection">The collection.</param>
        /// <param name="first">The first.</param>
        /// <param name="second">The second.</param>
        public static void Add<T1, T2>(this ICollection<Tuple<T1, T2>> collection, T1 first, T2 second)
        {
            // Extension methods do not check the receiver, so a null collection throws here.
            collection.Add(Tuple.From(first, second));
        }


        /// <summary>
        /// Adds the specified first.
        /// </summary>
        /// <typeparam name="T1">The type of the 1.</typeparam>
        /// <typeparam name="T2">The type of the 2.</typeparam>
        /// <param name="collection">The collection.</param>
        /// <param name="first">The first.</param>
        /// <param name="second">The second.</param>
        public static void Add<T1, T2>(this ICollection<Pair<T1, T2>> collection, T1 first, T2 second)
        {
            // This overload compiles because the two-item value from Tuple.From can also be added
            // to a collection of Pair.
            collection.Add(Tuple.From(first, second));
        }

        /// <summary>
        /// Adds the specified first.
        /// </summary>
        /// <typeparam name="T1">The type of the 1.</typeparam>
        /// <typeparam name="T2">The type of the 2.</typeparam>
        /// <typeparam name="T3">The type of the 3.</typeparam>
        /// <param name="collection">The collection.</param>
        /// <param name="first">The first.</param>
        /// <param name="second">The second.</param>
        /// <param name="third">The third.</param>
        public static void Add<T1,T2,T3>(this ICollection<Tuple<T1, T2, T3>> collection, T1 first, T2 second, T3 third)
        {
            collection.Add(Tuple.From(first, second, third));
        }


        /// <summary>
        /// Adds the specified first.
        /// </summary>
        /// <typeparam name="T1">The type of the 1.</typeparam>
        /// <typeparam name="T2">The type of the 2.</typeparam>
        /// <typeparam name="T3">The type of the 3.</typeparam>
        /// <typeparam name="T4">The type of the 4.</typeparam>
        /// <param name="collection">The collection.</param>
        /// <param name="first">The first.</param>
        /// <param name="second">The second.</param>
        /// <param name="third">The third.</param>
        /// <param name="fourth">The fourth.</param>
        public static void Add<T1, T2, T3, T4>(
            this ICollection<Tuple<T1, T2, T3, T4>> collection,
            T1 first,
            T2 second,
            T3 third,
            T4 fourth)
        {
            collection.Add(Tuple.From(first, second, third, fourth));
        }

        /// <summary>
        /// Adds the specified first.
        /// </summary>
        /// <typeparam name="T1">The type of the 1.</typeparam>
        /// <typeparam name="T2">The type of the 2.</typeparam>
        /// <typeparam name="T3">The type of the 3.</typeparam>
        /// <typeparam name="T4">The type of the 4.</typeparam>
        /// <typeparam name="T5">The type of the 5.</typeparam>
        /// <param name="collection">The collection.</param>
        /// <param name="first">The first.</param>
        /// <param name="second">The second.</param>
        /// <param name="third">The third.</param>
        /// <param name="fourth">The fourth.</param>
        /// <param name="fifth">The fifth.</param>
        public static void Add<T1, T2, T3, T4, T5>(
            this ICollection<Tuple<T1, T2, T3, T4, T5>> collection,
            T1 first,
            T2 second,
            T3 third,
            T4 fourth,
            T5 fifth)
        {
            collection.Add(Tuple.From(first, second, third, fourth, fifth));
        }
    }
}
