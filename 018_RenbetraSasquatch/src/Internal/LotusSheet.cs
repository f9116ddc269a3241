namespace Renbetra.Sasquatch.Internal;

/// <summary>Holds decoded .wk1 cell indexes and worksheet bounds.</summary>
internal sealed class LotusSheet
{
    /// <summary>The original sheet index.</summary>
    internal required int SourceSheet { get; init; }

    /// <summary>The logical stream index.</summary>
    internal required int Stream { get; init; }

    /// <summary>The worksheet name, or <see langword="null"/>.</summary>
    internal string? Name;

    /// <summary>The maximum row present.</summary>
    internal int MaximumRow = -1;

    /// <summary>The maximum column present.</summary>
    internal int MaximumColumn = -1;

    /// <summary>Row-major effective cell indexes.</summary>
    internal int[] Cells = [];

    /// <summary>The reusable worksheet options.</summary>
    internal LotusWorksheetOptions? Options;

    /// <summary>The reusable worksheet metadata.</summary>
    internal DataFrameDescription? Metadata;
}
