#nullable enable
using System;
using System.Collections.Generic;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

public sealed class StataWriterOptions
{
    /// <summary>Parsed numeric promotions per field (column order); <c>null</c> until capture resolves SMCL overrides (internal).</summary>
    internal bool[]? NumericPromotions { get; private set; }

    /// <summary>
    /// This copies the options instead of changing them, so a shared instance keeps its own
    /// promotions.
    /// </summary>
    internal StataWriterOptions WithNumericPromotions(bool[] promotions)
    {
        var clone = (StataWriterOptions)MemberwiseClone();
        clone.NumericPromotions = promotions;
        return clone;
    }
    /// <summary>The strict 14-byte Stata timestamp for this write, exactly as stored.</summary>
    internal Renbetra.Sasquatch.Internal.StataWriteTimestamp? WriteTimestamp => _writeTimestamp;

    private WriterResourceOptions? _resources;
    private Renbetra.Sasquatch.Internal.StataWriteTimestamp? _writeTimestamp;

    /// <summary>
    /// Capture the single per-write creation timestamp (internal). The
    /// definition's timestamp wins, then the metadata's, then the
    /// TimestampClock.
    /// </summary>
    internal StataWriterOptions CaptureTimestamp(
        DataFrameDescription metadata)
    {
        // Once a timestamp has been captured, later calls return this same instance, so every part
        // of one write stores the same time.
        if (_writeTimestamp is not null)
        {
            return this;
        }
        // The definition's timestamp comes first, then the metadata's, and the clock only when
        // neither one is set.
        var source = Definition?.Timestamp ?? metadata.Stata?.Timestamp;
        var local = source ?? TimestampClock.GetLocalNow().DateTime;
        var clone = (StataWriterOptions)MemberwiseClone();
        // The second argument tells Normalize whether the time was supplied by the caller or taken
        // from the clock.
        clone._writeTimestamp = Renbetra.Sasquatch.Internal.StataTimestampCodec
            .Normalize(local, source is not null);
        return clone;
    }

    /// <summary>Share the source's captured creation timestamp (internal).</summary>
    internal StataWriterOptions WithTimestampState(StataWriterOptions source)
    {
        // Unlike the other With methods, this one changes the current instance. It is meant for a
        // fresh copy that must share the source's captured time.
        _writeTimestamp = source._writeTimestamp;
        return this;
    }

    /// <summary>The global resource limits; <c>null</c> uses the defaults.</summary>
    public WriterResourceOptions? Resources
    {
        get => _resources;
        init => _resources = value;
    }

    /// <summary>A copy with <see cref="Resources"/> replaced (internal).</summary>
    internal StataWriterOptions WithResources(WriterResourceOptions resources)
    {
        var clone = (StataWriterOptions)MemberwiseClone();
        clone._resources = resources;
        return clone;
    }

    /// <summary>
    /// A missing Resources value falls back to the defaults, so code inside the library never has
    /// to check for null.
    /// </summary>
    internal WriterResourceOptions Limits =>
        Resources ?? WriterResourceOptions.Default;

    public StataInputMode? InputMode { get; init; }
    public StataWriteRelease Release { get; init; }
    public MissingValueConversionOptions MissingValueConversion { get; init; } = new();
    public int MaximumValueBytes { get; init; } = 64 * 1024 * 1024;
    public StataLeapSecondTable LeapSeconds { get; init; } = StataLeapSecondTable.Bundled;

    /// <summary>
    /// Exact release, GSO, extended-format, value-label, expansion, and
    /// characteristic metadata for native Stata writing.
    /// </summary>
    public StataWriteDefinition? Definition { get; init; }

    internal WriterMissingPlan? ConversionPlan { get; init; }

    /// <summary>Share temporary-space reservations across paired writes (internal).</summary>
    internal Renbetra.Sasquatch.Internal.WriterTemporaryBudget? SharedBudget { get; init; }

    public IReadOnlyDictionary<string, StataBusinessCalendar>? BusinessCalendars { get; init; }

    /// <summary>The clock supplying the default timestamp (production <see cref="System.TimeProvider.System" />);
    /// an explicit <see cref="Definition" /> <c>Timestamp</c> still wins.</summary>
    internal System.TimeProvider TimestampClock { get; init; } = System.TimeProvider.System;
}

public sealed class StataFramesetOptions
{
    public StataReaderOptions ReaderOptions { get; init; } = new();
    public string? TemporaryDirectory { get; init; }
    public int MaximumFrames { get; init; } = 1024;
    public long MaximumExpandedBytes { get; init; } = 64L * 1024 * 1024 * 1024;
    public int MaximumManifestBytes { get; init; } = 1024 * 1024;
}
