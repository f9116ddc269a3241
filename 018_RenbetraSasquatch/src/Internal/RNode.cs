namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// One parsed R object: its SEXP type, flags and byte span, with edges into the index. RIndex
/// stores each node as a 128-byte record; -1 marks an absent attribute, reference or parent.
/// </summary>
internal sealed class RNode
{
    public long Offset;
    public long End;
    public long Payload;
    public long Length;
    public long Children;
    public long Attributes;
    public long Reference;
    public long Parent;
    public long ParentSlot;
    public long Auxiliary;
    public int Type;
    public uint Flags;
    public long SemanticVariants;
    public long NativeVariants;
    public long RawVariants;
    public long TemporalVariants;
    public long FactorVariants;
}

/// <summary>SEXP type codes of the R serialization format.</summary>
internal static class RSexpTypes
{
    internal const int NIL = 0;
    internal const int LIST = 2;
    internal const int INTSXP = 13;
    internal const int REALSXP = 14;
    internal const int RAWSXP = 24;
    internal const int ALTREP = 238;
    internal const int NILVALUE_SXP = 254;
}

/// <summary>SEXP codes of the vector element types the accessor reads.</summary>
internal static class RTypes
{
    internal const int Character = 9;
    internal const int Logical = 10;
    internal const int Integer = 13;
    internal const int Complex = 15;
    internal const int Raw = 24;
}

/// <summary>Bit patterns of R's double NA: a NaN whose low word is 1954.</summary>
internal static class RValues
{
    internal const long DoubleTag = 0x7FF0000000000000L;
    internal const uint MissingWord = 1954;
}
