using System;

namespace Lokad.Quality
{
    /// <summary>
    /// Attribute to indicate that type is immutable and threadsafe. Even if it contains
    /// mutable internal state.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false, AllowMultiple = false)]
    public sealed class ImmutableAttribute : Attribute
    {
    }
}
