namespace Renbetra.Sasquatch;

/// <summary>Byte order of a SAS file.</summary>
public enum SasByteOrder { LittleEndian, BigEndian }

/// <summary>Row compression of a sas7bdat file.</summary>
public enum SasCompressionKind { None, Rle, Rdc }

/// <summary>Word layout of a sas7bdat file (32- or 64-bit).</summary>
public enum Sas7bdatLayout { Narrow, Wide }

/// <summary>Storage class of a SAS variable.</summary>
public enum SasColumnStorageKind { Unknown, Numeric, Character }

/// <summary>How a SAS numeric value is missing.</summary>
public enum SasMissingKind { None, System, Tagged }

/// <summary>How the Arrow type of a SAS numeric column was chosen.</summary>
public enum SasNumericTypeDeterminationMethod { NotApplicable, Float64, SmallestExactIntegralType, SasDateFormat, SasTimeFormat, SasDateTimeFormat }

/// <summary>The logical kind of a SAS value or value-label key.</summary>
public enum SasLogicalValueKind
{
    Float64, Int8, Int16, Int32, Int64, UInt8, UInt16, UInt32, UInt64,
    Date32, TimestampMicroseconds, TimestampNanoseconds, DurationMicroseconds,
    Character, Utf8, SystemMissing, SpecialMissing, TaggedMissing, UnknownMissing, UndersizedCharacterMissing,
}

/// <summary>Outcome of resolving a column's format to catalog value labels.</summary>
public enum SasValueLabelResolutionStatus { Resolved, NotReferenced, NotFound, Ambiguous, Duplicate, Incompatible, TypeMismatch }

/// <summary>Whether a value-label key converts to the column's Arrow value.</summary>
public enum SasValueLabelConversionStatus { Converted, NotConvertible }

/// <summary>Phase reported by the SAS writers.</summary>
public enum SasWriterPhase { Preparing, Writing }

/// <summary>Phase reported by the sas7bdat reader.</summary>
public enum Sas7bdatProgressPhase { ReadingMetadata, InferringNumericTypes, ReadingRecordBatches }

/// <summary>Phase reported by the sas7bcat reader and writer.</summary>
public enum Sas7bcatProgressPhase { ReadingCatalogIndex, ReadingCatalogEntries, WritingCatalog }

/// <summary>Word layout of a sas7bcat file.</summary>
public enum Sas7bcatLayout { Narrow32, Wide32 }

/// <summary>Whether a catalog format applies to numeric or character values.</summary>
public enum Sas7bcatFormatKind { Numeric, Character }

/// <summary>The kind of a catalog value-label key.</summary>
public enum Sas7bcatKeyKind
{
    Numeric, Character, SystemMissing, TaggedMissing, UnknownMissing,
    /// <summary>Name used by Renbetra.Data for <see cref="Numeric"/>.</summary>
    Number = Numeric,
}

/// <summary>How character keys are stored in a catalog format.</summary>
public enum Sas7bcatCharacterKeyLayout { NotApplicable, FixedSlot, ExtendedLength, Unknown }

/// <summary>How a format's used label count relates to its capacity.</summary>
public enum Sas7bcatCountRelationship { Equal, UsedLessThanCapacity, UsedOneGreaterThanCapacity, Other }

/// <summary>Whether an OTHER (default) label was found.</summary>
public enum Sas7bcatDefaultLabelStatus { Absent, Resolved, InterpretationConflict }

/// <summary>How catalog keys match values.</summary>
public enum Sas7bcatMatchSemantics { Unresolved }

/// <summary>The kind of a value written to a catalog.</summary>
public enum SasCatalogWriteValueKind { Numeric, Character, Missing, Binary }

/// <summary>The transport dialect named by an XPORT library.</summary>
public enum SasXportVersion { Version5, Version8 }

/// <summary>The long-name label section an XPORT member carries.</summary>
public enum SasXportLabelSectionKind { None, LabelV8, LabelV9 }

/// <summary>Where an XPORT member's row count came from.</summary>
public enum SasXportRowCountSource { ObservationCountHeader, DataLength, AmbiguousByPolicy }

/// <summary>How an XPORT reader settles a row count that padding leaves ambiguous.</summary>
public enum SasXportAmbiguousRowCountPolicy { RequireUnambiguous, MaximumRows, MinimumRows }

/// <summary>What the XPORT writer does with text longer than its field.</summary>
public enum SasXportTextOverflowPolicy { Throw }

/// <summary>Phase reported by the XPORT reader and writer.</summary>
public enum SasXportProgressPhase { ReadingMetadata, InferringNumericTypes, ReadingRecordBatches, ValidatingOutput, WritingFile }

/// <summary>How character values reach Arrow.</summary>
public enum CharacterOutput
{
    String, Binary, DictionaryEncoded,
    /// <summary>Name used by Renbetra.Data for <see cref="String"/>.</summary>
    Text = String,
    /// <summary>Name used by Renbetra.Data for <see cref="Binary"/>.</summary>
    Bytes = Binary,
}

/// <summary>The format a data frame was read from.</summary>
public enum DataFrameSourceFormat { Authored, Sas7bdat, SasCatalog, SasXport, SpssSav, SpssZsav, SpssPor, StataDta, Rds, RData, FeatherV2, Lotus }

/// <summary>The native type of a missing-value code.</summary>
public enum MissingValueCodeKind { Boolean, Int8, UInt8, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float32, Float64, String, Binary }

/// <summary>How missing codes are carried to another format.</summary>
public enum MissingValueConversionMode { StrictNative }

/// <summary>What becomes of a missing value the target cannot represent.</summary>
public enum UnrepresentableMissingValuePolicy { KeepSeparate }

/// <summary>The format a writer's missing-value plan targets.</summary>
public enum WriterMissingTarget { Sas, Xport, Spss, Stata }

/// <summary>Phase reported while a writer's input is prepared.</summary>
public enum WriterPreparationPhase { CapturingInput, ValidatingTarget, Planning }

/// <summary>Compression of Feather (Arrow IPC) record batches.</summary>
public enum FeatherCompression { Uncompressed, Lz4Frame, Zstandard }

/// <summary>Phase reported by the Feather reader.</summary>
public enum FeatherProgressPhase { IndexingBlocks, ReadingRows }

/// <summary>What the Excel writer does with rows past one worksheet.</summary>
public enum ExcelRowOverflowPolicy { Error, SplitNamedSheets }

/// <summary>What the Excel writer does with numbers Excel cannot hold exactly.</summary>
public enum ExcelPrecisionPolicy { Reject, Round }
