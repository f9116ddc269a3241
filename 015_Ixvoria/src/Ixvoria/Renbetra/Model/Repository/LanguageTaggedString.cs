/*
 * A string value with an optional language tag that converts implicitly to and from plain strings.
 */
using Ixvoria.Renbetra.Model.Utility;
using System.Xml.Serialization;

namespace Ixvoria.Renbetra.Model.Repository;

public class LanguageTaggedString
{
    public string Value { get; set; }
    public string LanguageTag { get; set; }

    /// <summary>
    /// Returns null for a null instance, so the conversion never throws.
    /// </summary>
    public static implicit operator string(LanguageTaggedString taggedString)
    {
        if (taggedString == null)
        {
            return null;
        }

        return taggedString.Value;
    }

    /// <summary>
    /// LanguageTag is left null, so a round trip from string to object and back keeps only the
    /// value.
    /// </summary>
    public static implicit operator LanguageTaggedString(string value)
    {
        return new LanguageTaggedString
        {
            Value = value,
        };
    }
}
