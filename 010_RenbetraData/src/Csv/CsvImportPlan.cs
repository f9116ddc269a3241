/*
 * Holds the evaluated facts of one delimited-text import: the dialect, one plan per column, row
 * counts, ragged-row examples and warnings. ApplyToFrame and Reconcile pair each plan with a frame
 * column by source index through FindColumn. Reconcile rebuilds a plan when an override or the
 * frame's storage type no longer matches it. Both methods record the language they used in
 * AppliedLanguage, so a later Reconcile can tell whether category labels need rewriting. ToProfile
 * turns the same facts into a CsvSourceProfile.
 */
using Renbetra.Catalog.Domain;
using Renbetra.Data.Metadata.Model;

namespace Renbetra.Data.Csv;

public sealed class CsvImportPlan
{
    /// <summary>
    /// The constructor keeps only this many ragged-row examples and drops the rest of a longer
    /// list.
    /// </summary>
    private const int RaggedExampleCount = 5;
    /// <summary>Create a plan from already-evaluated import facts.</summary>
    public CsvImportPlan(
        CsvDialect dialect,
        IReadOnlyList<CsvColumnPlan> columns,
        long rowCount,
        long raggedRowCount,
        IReadOnlyList<long> raggedRowExamples,
        IReadOnlyList<string> warnings,
        string language )
    {
        // The spread copies the columns into a new array, so Reconcile can replace entries without
        // touching the caller's list.
        Dialect = dialect; Columns = [.. columns]; RowCount = rowCount; RaggedRowCount = raggedRowCount;
        // Only the first five examples survive, e.g. seven ragged rows keep rows one to five;
        // Warnings is a separate list that can be changed later.
        RaggedRowExamples = raggedRowExamples.Take( RaggedExampleCount ).ToList(); Warnings = warnings.ToList();
        // Starting from the construction language means Reconcile treats the language as changed
        // only when it receives a different one.
        AppliedLanguage = language;
    }

    public CsvDialect Dialect { get; }
    public CsvColumnPlan[] Columns { get; }
    public long RowCount { get; }
    public long RaggedRowCount { get; }
    public IReadOnlyList<long> RaggedRowExamples { get; }
    public List<string> Warnings { get; }
    public string AppliedLanguage { get; private set; }

    /// <summary>
    /// Applies each column plan to the matching column of one frame.
    /// </summary>
    /// <param name="frame">Frame to update; its columns are matched to this plan by source index.</param>
    /// <param name="language">Language used for user-facing value labels.</param>
    public void ApplyToFrame( DataFrameEntity frame, string language )
    {
        ArgumentNullException.ThrowIfNull( frame );
        // If a plan finds no column, InvalidDataFileException stops the loop, and the columns
        // already updated stay changed.
        foreach( CsvColumnPlan plan in Columns ) plan.ApplyTo( FindColumn( frame, plan ), frame, language );
        AppliedLanguage = language;
    }

    /// <summary>Reconcile the planned column types with the frame's column types and the requested overrides.</summary>
    public void Reconcile( DataFrameEntity frame, CsvImportOptions options, string language )
    {
        ArgumentNullException.ThrowIfNull( frame ); ArgumentNullException.ThrowIfNull( options );
        // The comparison is ordinal, so "en" and "EN" count as different languages and force
        // category labels to be applied again.
        bool categoriesChanged = !string.Equals( AppliedLanguage, language, StringComparison.Ordinal );
        for( int i = 0; i < Columns.Length; i++ )
        {
            CsvColumnPlan plan = Columns[i];
            DataColumn column = FindColumn( frame, plan );
            // Overrides are keyed by source index; a column without an entry behaves as Auto.
            CsvColumnKind requested = options.ColumnOverrides.TryGetValue( plan.SourceIndex, out CsvColumnKind kind ) ? kind : CsvColumnKind.Auto;
            if( requested != CsvColumnKind.Auto )
            {
                // A plan is rebuilt from its stored evidence when the requested kind differs or
                // when the frame column's type differs from the plan's storage type; the new plan
                // replaces the old one in Columns and is then applied.
                if( requested != plan.Kind || column.DataType != plan.StorageType )
                {
                    CsvColumnPlan replacement = CsvColumnPlan.Create( plan.Evidence, requested, options );
                    Columns[i] = replacement;
                    replacement.ApplyTo( column, frame, language );
                }
                else if( categoriesChanged && plan.Categories is not null ) plan.ApplyTo( column, frame, language );
            }
            else if( column.DataType != plan.StorageType )
            {
                // Without an override, the kind is derived from the frame column's existing type,
                // e.g. Int32 gives Integer and Double gives Text; types with no mapping throw.
                CsvColumnKind replacementKind = ImplicitKind( column.DataType );
                if( replacementKind == CsvColumnKind.Auto )
                    throw new InvalidDataFileException( $"Column '{plan.Name}' cannot be written as {column.DataType} from delimited text." );
                CsvColumnPlan replacement = plan;
                // A new plan is built only when the derived kind differs, so an unchanged kind
                // keeps the old plan and its evidence.
                if( replacementKind != plan.Kind ) { replacement = CsvColumnPlan.Create( plan.Evidence, replacementKind, options ); Columns[i] = replacement; }
                // When the plan can hold the frame's type, it takes that type and the column's
                // decimal precision and scale instead of its own.
                if( replacement.CanStoreAs( column.DataType ) ) replacement.AdoptStorageType( column.DataType, column.DecimalPrecision, column.DecimalScale );
                // A replaced plan is applied in full; a kept plan copies its precision and scale
                // back onto a Decimal column without applying anything else.
                if( !ReferenceEquals( replacement, plan ) ) replacement.ApplyTo( column, frame, language );
                else if( column.DataType == DataType.Decimal ) { column.DecimalPrecision = replacement.DecimalPrecision; column.DecimalScale = replacement.DecimalScale; }
            }
            else if( categoriesChanged && plan.Categories is not null ) plan.ApplyTo( column, frame, language );
        }
        // The frame's language list is replaced by the single new language only when the language
        // actually changed.
        if( categoriesChanged ) frame.Languages = [language];
        AppliedLanguage = language;
    }

    /// <summary>Project the import facts of this plan into a source profile.</summary>
    public CsvSourceProfile ToProfile() => new(
        Dialect.DelimiterName, Dialect.EncodingName, Dialect.HasHeaderRow, RowCount, Columns.Length,
        RaggedRowCount, RaggedRowExamples, Warnings,
        [.. Columns.Select( plan => plan.ToProfile() )] );

    /// <summary>
    /// Returns the first column with the plan's source index that is not flagged for missing
    /// values, so columns flagged that way are never matched.
    /// </summary>
    private static DataColumn FindColumn( DataFrameEntity frame, CsvColumnPlan plan )
    {
        foreach( DataColumn column in frame.Columns )
            if( !column.IsFlaggedMissingValues && column.OriginalIndex == plan.SourceIndex ) return column;
        throw new InvalidDataFileException( $"The frame has no column for source column {plan.SourceIndex} ('{plan.Name}')." );
    }

    /// <summary>
    /// Maps a storage type to the kind Reconcile rebuilds with; Decimal, Float and Double map to
    /// Text, and any type not listed gives Auto, which Reconcile rejects.
    /// </summary>
    private static CsvColumnKind ImplicitKind( DataType dataType ) => dataType switch
    {
        DataType.Boolean => CsvColumnKind.Boolean,
        DataType.Int8 or DataType.Int16 or DataType.Int32 or DataType.Int64 or
        DataType.UInt8 or DataType.UInt16 or DataType.UInt32 or DataType.UInt64 => CsvColumnKind.Integer,
        DataType.String or DataType.Decimal or DataType.Float or DataType.Double => CsvColumnKind.Text,
        DataType.DateOnly or DataType.DateTime or DataType.DateTime64 or
        DataType.DateTime96 or DataType.TimeSpan or DataType.TimeSpan64 => CsvColumnKind.Date,
        DataType.Uuid => CsvColumnKind.Identifier,
        _ => CsvColumnKind.Auto,
    };
}
