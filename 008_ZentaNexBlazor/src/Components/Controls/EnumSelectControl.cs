/*
 * Wraps a Fluent select so it edits a nullable enum value through string option values, or shows
 * the selected option as plain text when the cascaded MetadataReadOnly flag is true. On each
 * parameter set, the option list is rebuilt from Options (or from every enum value), with display
 * text taken from DisplayAttribute names. The selected string is then synced from CurrentValue.
 * When the user picks an option, the string-valued select writes through SelectedStringValue,
 * which parses the name back into the enum and assigns CurrentValue.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Controls;

/// <summary>
/// Enum select control that binds its selection as enum names,
/// and renders a read-only div when MetadataReadOnly is set.
/// </summary>
public class EnumSelectControl<TEnum> : FluentInputBase<TEnum?> where TEnum : struct, Enum
{
    /// <summary>
    /// Sentinel value for the optional "none" entry; its parentheses can never form a C# enum
    /// member name, so it cannot collide with a real option.
    /// </summary>
    private const string NoneOptionValue = "(none)";

    private string? _selectedStringValue;
    private IEnumerable<EnumOption> _enumOptions = Enumerable.Empty<EnumOption>();

    public EnumSelectControl(LibraryConfiguration configuration) : base(configuration)
    {
    }

    [Parameter] public IReadOnlyList<TEnum>? Options { get; set; }
    [Parameter] public string? NoneText { get; set; }
    [Parameter] public string? Placeholder { get; set; }

    [CascadingParameter(Name = "MetadataReadOnly")]
    public bool MetadataReadOnly { get; set; }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        LoadEnumOptions();

        // Null CurrentValue maps to the sentinel only when a none option exists. For example, with
        // NoneText "None" it maps to "(none)", but with NoneText null it maps to null, which
        // matches no option.
        var currentValueAsString = CurrentValue?.ToString() ?? (NoneText is not null ? NoneOptionValue : null);
        if (_selectedStringValue != currentValueAsString)
        {
            _selectedStringValue = currentValueAsString;
        }
    }

    private void LoadEnumOptions()
    {
        var options = new List<EnumOption>();

        if (NoneText is not null)
        {
            options.Add(new EnumOption(NoneOptionValue, NoneText));
        }

        var enumValues = Options ?? Enum.GetValues<TEnum>();
        foreach (var enumValue in enumValues)
        {
            var name = enumValue.ToString();
            // An undefined numeric value in Options stringifies to a number such as "7". It then
            // has no member, so its label falls back to "7".
            var memberInfo = typeof(TEnum).GetMember(name).FirstOrDefault();
            var displayAttribute = memberInfo?.GetCustomAttribute<DisplayAttribute>();
            // GetName returns null when the attribute sets no Name, so the enum name is used then
            // too.
            var displayText = displayAttribute?.GetName() ?? name;
            options.Add(new EnumOption(name, displayText));
        }

        _enumOptions = options;
    }

    private string? SelectedStringValue
    {
        get => _selectedStringValue;
        set
        {
            if (_selectedStringValue == value)
            {
                return;
            }
            _selectedStringValue = value;

            // Picking the none option clears the value. A value that is neither the sentinel nor a
            // parsable name, such as null, changes only the stored string and leaves CurrentValue
            // untouched.
            if (value == NoneOptionValue)
            {
                if (CurrentValue is not null)
                {
                    CurrentValue = null;
                }
            }
            else if (Enum.TryParse<TEnum>(value, out var parsedValue) &&
                     !EqualityComparer<TEnum?>.Default.Equals(CurrentValue, parsedValue))
            {
                CurrentValue = parsedValue;
            }
        }
    }

    protected override bool TryParseValueFromString(string? value, out TEnum? result, out string validationErrorMessage)
    {
        // Empty text and the none sentinel both parse successfully to null, so clearing the field
        // is never a validation error.
        if (string.IsNullOrEmpty(value) || value == NoneOptionValue)
        {
            result = default;
            validationErrorMessage = "";
            return true;
        }

        if (Enum.TryParse<TEnum>(value, out var parsedValue))
        {
            result = parsedValue;
            validationErrorMessage = "";
            return true;
        }

        result = default;
        validationErrorMessage = $"Unable to parse '{value}' as {typeof(TEnum).Name}";
        return false;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (MetadataReadOnly)
        {
            // The lookup matches by enum name. A value missing from a restricted Options list
            // therefore renders as the empty placeholder.
            var selectedOption = CurrentValue.HasValue
                ? _enumOptions.FirstOrDefault(option => option.Value == CurrentValue.Value.ToString())
                : null;

            if (selectedOption is null)
            {
                // Each branch uses its own sequence numbers, so Blazor's diffing treats the empty
                // div and the value div as distinct elements.
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "metaform-readonly-empty");
                builder.AddContent(2, NoneText ?? "Not set");
                builder.CloseElement();
                return;
            }

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "metaform-readonly");
            builder.AddContent(5, selectedOption.Text);
            builder.CloseElement();
            return;
        }

        builder.OpenComponent<FluentSelect<EnumOption, string>>(6);
        builder.AddComponentParameter(7, "Id", Id);
        builder.AddComponentParameter(8, "Items", _enumOptions);
        builder.AddComponentParameter(9, "OptionText", new Func<EnumOption, string>(option => option.Text));
        builder.AddComponentParameter(10, "OptionValue", new Func<EnumOption, string>(option => option.Value));
        builder.AddComponentParameter(11, "LabelTemplate", LabelTemplate);
        builder.AddComponentParameter(12, "Label", Label);
        builder.AddComponentParameter(13, "Placeholder", Placeholder);
        // The inner select is bound to the string proxy rather than to CurrentValue, because its
        // option values are enum names.
        builder.AddComponentParameter(14, "Value", SelectedStringValue);
        builder.AddComponentParameter(15, "ValueChanged",
            EventCallback.Factory.Create<string>(this, newValue => SelectedStringValue = newValue));
        builder.AddComponentParameter(16, "ValueExpression",
            (Expression<Func<string?>>)(() => SelectedStringValue));
        builder.CloseComponent();
    }

    /// <summary>
    /// Pairs the enum name, used as the select's option value, with the text shown to the user.
    /// </summary>
    private record EnumOption(string Value, string Text);
}
