namespace Renbetra.Sasquatch;

/// <summary>R file kind: a workspace (.RData/.rda) or a single serialized object (.rds).</summary>
public enum RFileFormat { Rds, RData }

/// <summary>Compression around an R serialization stream.</summary>
public enum RCompression { None, Gzip, Bzip2, Xz, Zstandard }

/// <summary>Serialization representation named by the stream's format marker.</summary>
public enum RRepresentation { Xdr, Ascii, BinaryLittleEndian, BinaryBigEndian }

/// <summary>Byte order assumed for native binary R streams.</summary>
public enum RByteOrder { LittleEndian, BigEndian }

/// <summary>How R values map to Arrow; the numbering indexes RValueView and the per-frame plans.</summary>
public enum RInterpretation { Semantic, Native, Raw, TemporalOnly, FactorsOnly }

/// <summary>The role a frame plays inside an R file.</summary>
public enum RFrameRole { RdsPayload, Binding, Nested, ListMember, Grouping }

/// <summary>The kind of an R data-frame column.</summary>
public enum RColumnKind { Null, Logical, Integer, Real, Complex, Text, Raw, Factor, Date, Timestamp, Duration, List, Frame, Matrix, Union }

/// <summary>The layout of a grouped data frame's groups attribute.</summary>
public enum RGroupingLayout { Modern, Legacy }

/// <summary>Phase reported by the R reader.</summary>
public enum RProgressPhase { Decompressing, Indexing, Interpreting, Membership, Building }
