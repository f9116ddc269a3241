namespace Renbetra.Sasquatch;

/// <summary>Storage type of a Stata variable.</summary>
public enum StataStorageType { Byte, Int, Long, Float, Double, String, StrL, Alias }

/// <summary>Byte order of a dta file (MSF or LSF).</summary>
public enum StataByteOrder { Msf, Lsf }

/// <summary>How a Stata value is missing; the default is an ordinary value.</summary>
public enum StataMissingKind
{
    None, System, Tagged, Noncanonical,
    /// <summary>Name used by Renbetra.Data for <see cref="Tagged"/> (the extended codes .a to .z).</summary>
    Generic = Tagged,
}

/// <summary>How Stata values reach Arrow.</summary>
public enum StataValueMode
{
    Raw, SplitMissing, SplitMissingTemporal,
    /// <summary>Name used by Renbetra.Data for <see cref="SplitMissing"/>.</summary>
    Labelled = SplitMissing,
    /// <summary>Name used by Renbetra.Data for <see cref="SplitMissingTemporal"/>.</summary>
    Temporal = SplitMissingTemporal,
}

/// <summary>Whether the writer's Arrow input holds values or raw Stata bits.</summary>
public enum StataInputMode { Values, Raw }

/// <summary>The dta release the writer emits; Automatic picks 118, or 119 past 32,767 variables.</summary>
public enum StataWriteRelease { Automatic = 0, Release118 = 118, Release119 = 119 }

/// <summary>Phase reported by the Stata reader and writer.</summary>
public enum StataProgressPhase { ReadingMetadata, ValidatingReferences, ReadingRecordBatches, ExtractingFrames, CapturingWriteInput, ValidatingWriteInput, PreparingWrite, Writing }
