using System;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// Extension methods for working with observable collections
    /// </summary>
    public static class ObservableCollectionExtensions
    {
        #region Public Methods

        /// <summary>
        /// Finds the index of an element of a set that fulfills a certain condition
        /// </summary>
        public static int FindIndex<T>(this ObservableCollection<T> ts, Predicate<T> match)
        {
            return FindIndex(ts, 0, ts.Count, match);
        }

        /// <summary>
        /// Finds the index of an element of a set that fulfills a certain condition
        /// and begins the search at a certain index
        /// </summary>
        public static int FindIndex<T>(this ObservableCollection<T> ts, int startIndex, Predicate<T> match)
        {
            // Passing ts.Count as the count relies on the cap below to trim it to the items after
            // startIndex.
            return FindIndex(ts, startIndex, ts.Count, match);
        }

        /// <summary>
        /// Finds the index of an element of a set that fulfills a certain condition
        /// and begins the search at a certain index with a given count of items
        /// </summary>
        public static int FindIndex<T>(this ObservableCollection<T> ts, int startIndex, int count, Predicate<T> match)
        {
            // A negative startIndex clamps to 0, and count is capped at the items remaining.
            // Example: with Count 5, startIndex 3 and count 10, indexes 3 and 4 are searched.
            // Returns -1 when nothing matches, including when startIndex is at or past Count.
            if (startIndex < 0) startIndex = 0;
            if (count > ts.Count - startIndex) count = ts.Count - startIndex;

            for (int i = startIndex; i < startIndex + count; i++)
            {
                if (match(ts[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        #endregion Public Methods
    }
}
