namespace Renbetra.Sasquatch;

/// <summary>Summary of a completed value label catalog write.</summary>
/// <param name="FormatCount">Number of serialized value label formats.</param>
/// <param name="LabelCount">Number of serialized value labels.</param>
/// <param name="PageCount">Catalog pages written.</param>
/// <param name="Diagnostics">Non-fatal serialization diagnostics.</param>
public sealed record Sas7bcatWriteResult(
    int FormatCount,
    long LabelCount,
    long PageCount,
    IReadOnlyList<Sas7bcatDiagnostic> Diagnostics);
