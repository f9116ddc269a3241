using System.ComponentModel;
using System.Globalization;

namespace Renbetra.Reporting.Typst.Addins;

/// <summary>One value a choice field may take.</summary>
public sealed class OptionChoice
{
    public OptionChoice(string value, string displayName)
    {
        if (value is null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        Value = value;
        // A blank display name falls back to the value, so a host always has something to show.
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? value : displayName;
    }

    /// <summary>The stored value.</summary>
    public string Value { get; }

    public string DisplayName { get; }
}

/// <summary>
/// One option of a documentation builder, in a form a host can bind directly:
/// the value as text, primitive properties, and change notification.
/// Declared options are constructed with <see cref="Text"/>,
/// <see cref="Boolean"/>, <see cref="Integer"/>, and <see cref="Choice"/>.
/// </summary>
public sealed class OptionField : INotifyPropertyChanged
{
    private static readonly IReadOnlyList<OptionChoice> NoChoices = [];

    private string value;

    public OptionField(
        string name,
        string displayName,
        string? description,
        OptionKind kind,
        string? value,
        IReadOnlyList<OptionChoice>? choices = null,
        bool isLongText = false)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("A field name is required.", nameof(name));
        }

        Name = name;
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? name : displayName;
        Description = description;
        Kind = kind;
        // Null is stored as empty text, so Value never returns null.
        this.value = value ?? string.Empty;
        Choices = choices ?? NoChoices;
        // Long text applies only to text fields; it is ignored for any other kind.
        IsLongText = isLongText && kind == OptionKind.Text;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The option's name.</summary>
    public string Name { get; }

    public string DisplayName { get; }

    public string? Description { get; }

    public OptionKind Kind { get; }

    /// <summary>The allowed values for a choice field; empty otherwise.</summary>
    public IReadOnlyList<OptionChoice> Choices { get; }

    /// <summary>Whether a text field holds long text.</summary>
    public bool IsLongText { get; }

    /// <summary>
    /// The value as text, for hosts to bind directly: the checkbox state for
    /// a boolean, the number for an integer, the stored name for a choice,
    /// the text itself otherwise.
    /// </summary>
    public string Value
    {
        get => value;
        set
        {
            string next = value ?? string.Empty;
            // Setting an equal value (ordinal comparison) raises no notification, which avoids
            // feedback loops in two-way binding.
            if (string.Equals(this.value, next, StringComparison.Ordinal))
            {
                return;
            }

            this.value = next;
            OnPropertyChanged(nameof(OptionField.Value));
            // BoolValue derives from Value, so both are notified together.
            OnPropertyChanged(nameof(BoolValue));
        }
    }

    /// <summary>
    /// The value as a checkbox state. Meaningful for boolean fields.
    /// </summary>
    public bool BoolValue
    {
        // Anything that doesn't parse as a boolean reads as false.
        get => OptionFields.ParseBoolean(value) == true;
        set => Value = value ? "true" : "false";
    }

    public static OptionField Text(
        string name,
        string displayName,
        string? value = null,
        string? description = null,
        bool isLongText = false)
        => new(name, displayName, description, OptionKind.Text, value, isLongText: isLongText);

    public static OptionField Boolean(string name, string displayName, bool value = false, string? description = null)
        => new(name, displayName, description, OptionKind.Boolean, value ? "true" : "false");

    /// <summary>
    /// Invariant culture keeps the stored text independent of the host's locale.
    /// </summary>
    public static OptionField Integer(string name, string displayName, int value = 0, string? description = null)
        => new(name, displayName, description, OptionKind.Integer, value.ToString(CultureInfo.InvariantCulture));

    public static OptionField Choice(
        string name,
        string displayName,
        string value,
        IReadOnlyList<OptionChoice> choices,
        string? description = null)
    {
        if (choices is null || choices.Count == 0)
        {
            throw new ArgumentException("A choice option needs at least one choice.", nameof(choices));
        }

        // A null value defaults to the first choice. A non-null value is not checked against the
        // choices.
        return new OptionField(name, displayName, description, OptionKind.Choice, value ?? choices[0].Value, choices);
    }

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
