/*
 * Provides equality comparers that decide when two model objects count as the same item in set
 * operations such as Except. Each comparer first requires both objects to have the same runtime
 * type, then compares a single key: the best item name, the identifier, or for activities a name
 * chosen by GetNameForConstruct. Each GetHashCode is built from the same key its Equals compares.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Ixvoria.Renbetra.Commands.DifferenceDetection
{
    public class DescribableNameComparer : IEqualityComparer<IDescribable>
    {
        public bool Equals(IDescribable x, IDescribable y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null) return false;
            if (x.GetType() != y.GetType()) return false;

            // String.Compare without options is case-sensitive, so names that differ only in case
            // count as different items.
            return String.Compare(x.ItemName.Best, y.ItemName.Best) == 0;
        }

        public int GetHashCode(IDescribable obj)
        {
            return new Tuple<Type, string>(obj.GetType(), obj.ItemName.Best)
                .GetHashCode();
        }
    }

    public class IdentifiableComparer : IEqualityComparer<IIdentifiable>
    {
        public bool Equals(IIdentifiable x, IIdentifiable y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null) return false;
            if (x.GetType() != y.GetType()) return false;

            return x.Identifier == y.Identifier;
        }

        public int GetHashCode(IIdentifiable obj)
        {
            return obj.Identifier.GetHashCode();
        }
    }

    public class ActivityNameComparer : IEqualityComparer<ActivityBase>
    {
        public bool Equals(ActivityBase x, ActivityBase y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null) return false;
            if (x.GetType() != y.GetType()) return false;

            var xName = GetNameForConstruct(x);
            var yName = GetNameForConstruct(y);

            return String.Compare(xName, yName) == 0;
        }

        public int GetHashCode(ActivityBase obj)
        {
            var name = GetNameForConstruct(obj);
            return new Tuple<Type, string>(obj.GetType(), name).GetHashCode();
        }

        /// <summary>
        /// Picks the name an activity is known by. For a question activity, this is its own best
        /// item name if that is not blank; otherwise it is the name of its question, question grid
        /// or question block, checked in that order. Any other activity, or a question activity
        /// with none of these set, falls back to its own best item name, which may be blank.
        /// </summary>
        public static string GetNameForConstruct(ActivityBase construct)
        {
            if (construct is QuestionActivity q)
            {
                if(!string.IsNullOrWhiteSpace(q.ItemName.Best))
                    return q.ItemName.Best;
                if (q.Question != null)
                {
                    return q.Question.ItemName.Best;
                }
                if (q.QuestionGrid != null)
                {
                    return q.QuestionGrid.ItemName.Best;
                }
                if (q.QuestionBlock != null)
                {
                    return q.QuestionBlock.ItemName.Best;
                }
            }

            return construct.ItemName.Best;
        }
    }
}
