namespace Renbetra.Sasquatch.Internal;

/// <summary>Holds the coordinates and decoded value of a .wk1 cell record.</summary>
internal struct LotusCell
{
    /// <summary>The record ordinal.</summary>
    internal int Record;

    /// <summary>The text record ordinal.</summary>
    internal int TextRecord;

    /// <summary>The original sheet index.</summary>
    internal int Sheet;

    /// <summary>The zero-based row.</summary>
    internal int Row;

    /// <summary>The zero-based column.</summary>
    internal int Column;

    /// <summary>The string pool offset.</summary>
    internal int TextOffset;

    /// <summary>The string length in bytes.</summary>
    internal int TextLength;

    /// <summary>The compiled formula offset.</summary>
    internal int FormulaOffset;

    /// <summary>The declared formula length in bytes.</summary>
    internal int FormulaLength;

    /// <summary>The stored parsed length in bytes.</summary>
    internal int ParsedFormulaLength;

    /// <summary>The Lotus style byte.</summary>
    internal byte Format;

    /// <summary>The decoded value kind.</summary>
    internal LotusValueKind Kind;

    /// <summary>The decoded numeric payload.</summary>
    internal double Number;

    /// <summary>Whether fixed decimal formatting was applied.</summary>
    internal bool Rounded;

    /// <summary>Whether the text failed validation.</summary>
    internal bool InvalidText;

    /// <summary>Whether the record is a cached value.</summary>
    internal bool IsCache;

    /// <summary>Whether the record is a comment.</summary>
    internal bool IsComment;

    /// <summary>Gets a value indicating whether the row may affect output.</summary>
    internal bool Effective => !IsCache && !IsComment;
}
