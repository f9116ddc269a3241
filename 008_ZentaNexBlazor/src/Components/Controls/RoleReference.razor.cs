/*
 * Defines an immutable record holding a section's key, label and three flags.
 */
namespace ZentaNex.Blazor.Components.Controls;

/// <summary>
/// Aggregatable and Optional default to false when the caller omits them.
/// </summary>
public sealed record RoleSection(string Key, string Label, bool Numeric, bool Aggregatable = false, bool Optional = false);
