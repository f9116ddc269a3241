using System.Text;

namespace Renbetra.Sasquatch;

/// <summary>Options controlling SAS value label catalog serialization.</summary>
public sealed class Sas7bcatWriterOptions
{
    private WriterResourceOptions? _resources;

    /// <summary>Gets optional resource limits.</summary>
    public WriterResourceOptions? Resources
    {
        get => _resources;
        init => _resources = value;
    }

    /// <summary>
    /// Makes a shallow copy, so the encoding and diagnostics sink stay shared with the source and
    /// only the resource limits differ.
    /// </summary>
    internal Sas7bcatWriterOptions WithResources(WriterResourceOptions resources)
    {
        var result = (Sas7bcatWriterOptions)MemberwiseClone();
        result._resources = resources;
        return result;
    }

    /// <summary>
    /// Falls back to the default limits when no Resources value was given.
    /// </summary>
    internal WriterResourceOptions Limits => Resources ?? WriterResourceOptions.Default;
    /// <summary>Gets text encoding. Defaults to UTF-8 without byte-order marks.</summary>
    public Encoding TextEncoding { get; init; } = new UTF8Encoding(false, true);
    /// <summary>Gets whether an existing destination may be overwritten.</summary>
    public bool Overwrite { get; init; }

    /// <summary>Gets an optional creation timestamp serialized as UTC.</summary>
    public DateTime? Created { get; init; }
    /// <summary>Gets an optional modification timestamp serialized as UTC.</summary>
    public DateTime? Modified { get; init; }
    /// <summary>Gets an optional progress sink for non-fatal serialization diagnostics.</summary>
    public IProgress<Sas7bcatDiagnostic>? Diagnostics { get; init; }
}
