/*
 * Turns import options into a missing-value policy for cell text. Normalize returns null for cells
 * that count as missing: blank cells when the options say so, and strong tokens matched without
 * regard to case. Weak tokens are kept in a separate case-sensitive set and are checked only
 * through IsWeakMissing.
 */
using System.Collections.Generic;

namespace Renbetra.Data.Csv;

public sealed class CsvMissingValuePolicy
{
    private readonly HashSet<string> strongTokens;
    private readonly HashSet<string> weakTokens;
    private readonly bool emptyIsMissing;
    private readonly bool trimWhitespace;

    public CsvMissingValuePolicy( CsvImportOptions options )
    {
        ArgumentNullException.ThrowIfNull( options );
        emptyIsMissing = options.TreatEmptyStringsAsSystemMissing;
        trimWhitespace = options.TrimWhitespace;
        // Strong tokens ignore case, so a token "NA" also matches "na"; blank tokens are dropped.
        strongTokens = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
        foreach( string token in options.MissingValueTokens )
        {
            string trimmed = token.Trim();
            if( trimmed.Length > 0 ) strongTokens.Add( trimmed );
        }
        // The case-insensitive set means this removal also drops "null" or "Null" when they were
        // supplied.
        if( !options.TreatNullStringAsMissing )
        {
            strongTokens.Remove( "NULL" );
            strongTokens.Remove( "(null)" );
        }

        // Weak tokens match case-sensitively.
        weakTokens = new HashSet<string>( StringComparer.Ordinal );
        foreach( string token in options.WeakMissingValueTokens )
        {
            string trimmed = token.Trim();
            if( trimmed.Length > 0 ) weakTokens.Add( trimmed );
        }
    }

    public string Normalize( string raw )
    {
        if( raw is null ) return null;
        string value = trimWhitespace ? raw.Trim() : raw;
        // Whitespace-only text counts as empty even when trimming is off; it is then returned
        // untrimmed when empty strings are not missing.
        if( string.IsNullOrWhiteSpace( value ) ) return emptyIsMissing ? null : value;
        // Without trimming, " NA" does not match the token "NA" and is kept as a value.
        return strongTokens.Contains( value ) ? null : value;
    }

    /// <summary>
    /// The value is neither trimmed nor lowered here, so callers compare exactly what they pass.
    /// </summary>
    public bool IsWeakMissing( string value ) => weakTokens.Contains( value );
}
