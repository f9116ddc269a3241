using Lokad.Quality;

namespace Lokad
{
    /// <summary>
    /// Immutable tuples, with the named shapes Pair, Triple and Quad that
    /// Tuple.From returns.
    /// </summary>
    [Immutable]
    public class Tuple<T1, T2>
    {
        public Tuple(T1 first, T2 second)
        {
            Item1 = first;
            Item2 = second;
        }

        public T1 Item1 { get; }

        public T2 Item2 { get; }
    }

    [Immutable]
    public class Tuple<T1, T2, T3> : Tuple<T1, T2>
    {
        public Tuple(T1 first, T2 second, T3 third) : base(first, second)
        {
            Item3 = third;
        }

        public T3 Item3 { get; }
    }

    [Immutable]
    public class Tuple<T1, T2, T3, T4> : Tuple<T1, T2, T3>
    {
        public Tuple(T1 first, T2 second, T3 third, T4 fourth) : base(first, second, third)
        {
            Item4 = fourth;
        }

        public T4 Item4 { get; }
    }

    [Immutable]
    public class Tuple<T1, T2, T3, T4, T5> : Tuple<T1, T2, T3, T4>
    {
        public Tuple(T1 first, T2 second, T3 third, T4 fourth, T5 fifth) : base(first, second, third, fourth)
        {
            Item5 = fifth;
        }

        public T5 Item5 { get; }
    }

    [Immutable]
    public sealed class Pair<T1, T2> : Tuple<T1, T2>
    {
        public Pair(T1 first, T2 second) : base(first, second)
        {
        }
    }

    [Immutable]
    public sealed class Triple<T1, T2, T3> : Tuple<T1, T2, T3>
    {
        public Triple(T1 first, T2 second, T3 third) : base(first, second, third)
        {
        }
    }

    [Immutable]
    public sealed class Quad<T1, T2, T3, T4> : Tuple<T1, T2, T3, T4>
    {
        public Quad(T1 first, T2 second, T3 third, T4 fourth) : base(first, second, third, fourth)
        {
        }
    }

    /// <summary>
    /// Builds tuples of two to five items.
    /// </summary>
    public static class Tuple
    {
        public static Pair<T1, T2> From<T1, T2>(T1 first, T2 second)
        {
            return new Pair<T1, T2>(first, second);
        }

        public static Triple<T1, T2, T3> From<T1, T2, T3>(T1 first, T2 second, T3 third)
        {
            return new Triple<T1, T2, T3>(first, second, third);
        }

        public static Quad<T1, T2, T3, T4> From<T1, T2, T3, T4>(T1 first, T2 second, T3 third, T4 fourth)
        {
            return new Quad<T1, T2, T3, T4>(first, second, third, fourth);
        }

        public static Tuple<T1, T2, T3, T4, T5> From<T1, T2, T3, T4, T5>(T1 first, T2 second, T3 third, T4 fourth, T5 fifth)
        {
            return new Tuple<T1, T2, T3, T4, T5>(first, second, third, fourth, fifth);
        }
    }
}
