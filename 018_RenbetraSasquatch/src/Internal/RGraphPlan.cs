/*
 * Plain mutable holders describe R data structures mapped to Apache Arrow types: frames own column
 * plans, grouping plans and diagnostics, while columns nest child plans and share attribute sets.
 * There are no methods, so the containing code must fill fields in itself, and the -1 defaults are
 * negative values no count of rows or levels takes.
 */
namespace Renbetra.Sasquatch.Internal;

using System.Collections.Generic;

internal readonly record struct RCompactSequence(
    int StorageType,
    long Length,
    double First,
    double Increment);

internal sealed class RAttributes
{
    /// <summary>
    /// A single shared instance whose collections are still mutable, so anything added through it
    /// is seen by every column left on this default.
    /// </summary>
    internal static readonly RAttributes Empty = new();
    internal readonly List<RAttributeDescription> Descriptions = [];
    /// <summary>
    /// Ordinal comparers make attribute names match only on exact, case-sensitive characters.
    /// </summary>
    internal readonly Dictionary<string, long> Values =
        new Dictionary<string, long>(System.StringComparer.Ordinal);
    internal readonly HashSet<string> Conflicts =
        new HashSet<string>(System.StringComparer.Ordinal);
    internal string[] Classes = System.Array.Empty<string>();
    internal string? Issue;
}

internal sealed class RColumnPlan
{
    internal long Id;
    internal RNode Node;
    internal RColumnKind Kind;
    internal Apache.Arrow.Types.IArrowType Type = Apache.Arrow.Types.NullType.Default;
    internal string Name = "";
    internal bool NameResolved = true;
    internal RAttributes Attributes = RAttributes.Empty;
    internal RColumnPlan[] Children = System.Array.Empty<RColumnPlan>();
    internal int[] Dimensions = System.Array.Empty<int>();
    internal string? Issue;
    internal long Size;
    internal long Variants;
    internal long Levels = -1;
    internal bool Sequence;
    internal double First;
    internal double Increment;
    internal double Scale = 1;
    internal RInterpretation Mode;
    internal int SequenceType;
    internal long TotalValueBytes;
    internal long MaximumRowBytes = 32;
}

internal sealed class RFrame
{
    internal long Id;
    internal string Binding;
    internal RFrameRole Role;
    internal int? Parent;
    internal string Path = "";
    internal long Rows = -1;
    internal string RowNameKind = "unresolved";
    internal long RowNames = -1;
    /// <summary>
    /// Each frame gets its own set, unlike column plans, which start on the shared empty one.
    /// </summary>
    internal RAttributes Attributes = new();
    /// <summary>
    /// Both arrays have five slots, so an index valid for one is valid for the other.
    /// </summary>
    internal RColumnPlan[][] Columns = new RColumnPlan[5][];
    internal DataFrameDescription?[] Metadata = new DataFrameDescription?[5];
    internal Dictionary<string, int>? NameIndexes;
    internal readonly List<RDiagnostic> Diagnostics = new();
    internal readonly List<RGroupingPlan> Groups = new();
    internal string? Issue;
}

internal sealed class RGroupingPlan
{
    internal RGroupingLayout Layout;
    internal long Source;
    internal int KeyFrame = -1;
    internal int[] KeyColumns = System.Array.Empty<int>();
    internal long Rows;
    internal long Count;
    internal long MembershipCount;
    internal int Base;
    /// <summary>
    /// Nullable, so an unset value stays distinct from an explicit false.
    /// </summary>
    internal bool? Drop;
    internal bool Rowwise;
    internal string? Issue;
}
