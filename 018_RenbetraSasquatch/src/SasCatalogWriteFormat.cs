/*
 * Defines one value label format and builds a detached snapshot of it: the label list is copied
 * into a new read-only array, and each binary key gets a fresh byte array.
 */
namespace Renbetra.Sasquatch;

/// <summary>Immutable value label format.</summary>
public sealed class SasCatalogWriteFormat
{
    /// <summary>Gets the format name.</summary>
    public required string Name { get; init; }
    /// <summary>Gets whether this format has character keys.</summary>
    public bool IsCharacter { get; init; }

    /// <summary>Gets the immutable key/label entries in definition order.</summary>
    public IReadOnlyList<SasCatalogWriteLabel> Labels { get; init; } = Array.Empty<SasCatalogWriteLabel>();

    internal SasCatalogWriteFormat Snapshot()
    {
        ArgumentNullException.ThrowIfNull(Labels);
        var labels = new SasCatalogWriteLabel[Labels.Count];
        for (var index = 0; index < labels.Length; index++)
        {
            // A null entry stops the snapshot with an ArgumentNullException.
            var label = Labels[index] ?? throw new ArgumentNullException("label");
            // Binary keys are rebuilt so the copy holds its own bytes; other kinds hold only a
            // number or a string.
            var value = label.Value.Kind == SasCatalogWriteValueKind.Binary
                ? SasCatalogWriteValue.Binary(label.Value.Bytes)
                : label.Value;
            labels[index] = new SasCatalogWriteLabel(value, label.Label);
        }

        return new SasCatalogWriteFormat
        {
            Name = Name,
            IsCharacter = IsCharacter,
            Labels = Array.AsReadOnly(labels)
        };
    }
}
