using System.Diagnostics.CodeAnalysis;

namespace Renbetra.Data;

/// <summary>
/// The profile of an entire text file: how it was decoded, how it is structured, and what each column holds.
/// </summary>
public sealed record CsvSourceProfile(
    string Delimiter,
    string EncodingName,
    bool HasHeaderRow,
    long RowCount,
    int ColumnCount,
    long RaggedRowCount,
    IReadOnlyList<long> RaggedRowExamples,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<CsvColumnProfile> Columns);
