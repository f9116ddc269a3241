namespace Renbetra.Sasquatch;

/// <summary>The Lotus worksheet family named by the BOF record.</summary>
public enum LotusFileFormat { Wks, Wk1, Wj1, Wj3, Wk3, Wk4, Lotus123, Fmt, Fm3 }

/// <summary>The kind of a Lotus cell value.</summary>
public enum LotusValueKind { Blank, Number, Text, Boolean, Error, NotAvailable, StringCache, UnknownCache, Unrepresentable, Comment, Annotation }

/// <summary>Phase reported by the Lotus reader.</summary>
public enum LotusProgressPhase { ReadingMetadata, ArrowSemantics, SparseSemantics }

/// <summary>Stable code of a Lotus diagnostic.</summary>
public enum LotusDiagnosticCode
{
    UnknownRecord, UnknownMetadata, UnknownFormula, DuplicateCell, DuplicateName, MixedColumn, InvalidText,
    InexactNumber, UnrepresentableNumber, TemporalRounding, InternalEof, HistoricalVariant, ProvisionalRevision,
    PasswordVerifierVariant, CompanionEncodingUnknown, UnassociatedCache, UnresolvedSemantics,
}
