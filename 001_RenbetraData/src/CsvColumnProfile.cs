using System.Diagnostics.CodeAnalysis;
using Renbetra.Catalog.Domain;

namespace Renbetra.Data;

/// <summary>
/// The profile of one source column: what it is called, what kinds it could be, and what was found in it.
/// </summary>
public sealed record CsvColumnProfile(
    int SourceIndex,
    string Name,
    string OriginalName,
    CsvColumnKind DetectedKind,
    DataType DetectedDataType,
    LevelOfMeasurement? DetectedLevel,
    bool DetectedIdentifier,
    string Description,
    IReadOnlyList<string> SampleValues,
    IReadOnlyList<CsvValueCount> TopValues,
    long NonMissingCount,
    long MissingCount,
    int? DistinctCount,
    bool DistinctCapped,
    int LongestValueLength,
    int ParseFailureCount,
    IReadOnlyList<string> ParseFailureExamples,
    string FormatDescription,
    IReadOnlyList<CsvColumnKind> AvailableKinds,
    IReadOnlyList<CsvKindPreview> Options,
    IReadOnlyList<string> Notes);
