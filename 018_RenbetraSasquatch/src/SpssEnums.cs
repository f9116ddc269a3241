namespace Renbetra.Sasquatch;

/// <summary>The SPSS file container.</summary>
public enum SpssFileFormat
{
    Sav, Zsav, Por,
    /// <summary>Name used by Renbetra.Data for <see cref="Por"/>.</summary>
    Portable = Por,
}

/// <summary>Compression named by a system file header; the values are the header's word.</summary>
public enum SpssCompression { None = 0, Bytecode = 1, Zlib = 2 }

/// <summary>Byte order of a system file.</summary>
public enum SpssByteOrder { LittleEndian, BigEndian }

/// <summary>Floating-point representation of numeric slots.</summary>
public enum SpssFloatingPointFormat { IeeeLittleEndian, IeeeBigEndian, Ibm370, VaxD, VaxG }

/// <summary>How long-string missing values are laid out in extension record 22.</summary>
public enum SpssLongStringMissingLayout { Contiguous, LegacyRepeatedLength }

/// <summary>What the portable writer does with a character its table lacks.</summary>
public enum SpssPorUnsupportedCharacterPolicy { Error }

/// <summary>Phase reported by the SPSS reader and writer.</summary>
public enum SpssProgressPhase { ReadingMetadata, ScanningRows, ReadingRecordBatches, PreparingWrite, Writing }

/// <summary>Where an SPSS row count came from.</summary>
public enum SpssRowCountSource { Unknown, Declared, Scanned }

/// <summary>Storage of an SPSS variable.</summary>
public enum SpssStorageKind { Numeric, String, Datetime }
