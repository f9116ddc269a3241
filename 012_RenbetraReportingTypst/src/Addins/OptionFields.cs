using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Reflection;

namespace Renbetra.Reporting.Typst.Addins;

/// <summary>
/// Reads the editable properties of an options object as user-interface independent descriptions.
/// </summary>
/// <remarks>
/// The same description is coerced from input supplied the same way: a token on a command line, or a field in an
/// interface.
/// </remarks>
public static class OptionFields
{
    /// <summary>
    /// The order given to a property that declares none, so that properties with a declared order come first.
    /// </summary>
    private const int DefaultOrder = 10000;

    /// <summary>
    /// Describes the options of a builder.
    /// </summary>
    /// <param name="options">The options object; or <see langword="null" />.</param>
    /// <returns>One description for each public editable property; or none when there is no object.</returns>
    public static IReadOnlyList<OptionField> Describe(object? options)
    {
        // The list is returned even when there is no object, so a caller always gets a list and
        // never null.
        var fields = new List<OptionField>();
        if (options is null)
            return fields;

        // Fields come out in the order EditableProperties gives: declared Display order first,
        // then base-type properties before derived ones, then declaration order.
        foreach (var property in EditableProperties(options.GetType()))
        {
            var display = property.GetCustomAttribute<DisplayAttribute>();
            // A Display name wins over a DisplayName attribute; where neither is present the label
            // stays null.
            string? label = display?.GetName() ?? property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName;
            string? description = display?.GetDescription() ?? property.GetCustomAttribute<DescriptionAttribute>()?.Description;
            var kind = KindOf(property.PropertyType);
            // Only an explicit MultilineText data type makes a text field multiline; other data
            // types leave it single-line.
            bool multiline = property.GetCustomAttribute<DataTypeAttribute>()?.DataType == DataType.MultilineText;
            // Choices are listed only for enum properties, so Choices is non-null exactly when the
            // kind is Choice.
            var choices = kind == OptionKind.Choice ? ChoicesOf(property.PropertyType) : null;

            fields.Add(new OptionField(
                property.Name,
                label,
                description,
                kind,
                Format(property.GetValue(options)),
                choices,
                multiline));
        }

        return fields;
    }

    /// <summary>
    /// Gives every described field the value a runner is to act on, from input in which it was supplied.
    /// </summary>
    /// <param name="fields">The descriptions.</param>
    /// <param name="supplied">Input keyed by field name, a value by default; or <see langword="null" />.</param>
    /// <param name="absentBooleansAreFalse">Whether a boolean must be given to be on. On the command line it must.</param>
    /// <returns>One value for every described field, which is also what should be shown again.</returns>
    /// <remarks>
    /// A boolean, integer or choice that cannot be read leaves the field at its described value.
    /// </remarks>
    public static IReadOnlyDictionary<string, string> Resolve(
        IReadOnlyList<OptionField> fields,
        IReadOnlyDictionary<string, string>? supplied,
        bool absentBooleansAreFalse = false)
    {
        // Keys are compared without case, matching how supplied input and Apply look names up.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (fields is null)
            return values;

        // A copy without case, so that "Verbose" supplied for a field named "verbose" still
        // counts; null or empty keys are dropped.
        var given = CaseInsensitive(supplied);
        foreach (var field in fields)
        {
            bool has = given.TryGetValue(field.Name, out string? text);
            var value = field.Value;

            switch (field.Kind)
            {
                case OptionKind.Boolean:
                    if (has)
                    {
                        // A boolean word that cannot be read, such as "maybe", keeps the described
                        // value rather than turning it off.
                        var parsed = ParseBoolean(text);
                        if (parsed is not null)
                            value = parsed.Value ? "true" : "false";
                    }
                    else if (absentBooleansAreFalse)
                    {
                        // On the command line a boolean is on only when it is given, so an absent
                        // one is off whatever its described default.
                        value = "false";
                    }
                    break;

                case OptionKind.Integer:
                    // The number is written back through the invariant culture, so " 42" or "+42"
                    // is shown again as "42".
                    if (has && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                        value = number.ToString(CultureInfo.InvariantCulture);
                    break;

                case OptionKind.Choice:
                    // A null text is treated like an absent one and keeps the described value.
                    if (has && text is not null)
                    {
                        // Choices is set for every Choice field by Describe. The match is on the
                        // enum member name, not its label, and the stored value takes the member's
                        // own casing: "LANDSCAPE" becomes "Landscape".
                        var named = field.Choices!.FirstOrDefault(
                            candidate => string.Equals(candidate.Value, text.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (named is not null)
                            value = named.Value;
                    }
                    break;

                default:
                    // Text is taken as given, untrimmed; a null becomes empty so that every field
                    // still has a value.
                    if (has)
                        value = text ?? string.Empty;
                    break;
            }

            // Every described field gets an entry, supplied or not, so the result can be shown
            // again in full.
            values[field.Name] = value;
        }

        return values;
    }

    /// <summary>
    /// Reads output options from string values.
    /// </summary>
    /// <param name="options">The options object; or <see langword="null" />.</param>
    /// <param name="values">The values, keyed by property name, case insensitively; never <see langword="null" />.</param>
    /// <param name="absentBooleansAreFalse">
    /// <see langword="true" /> to set an editable boolean that is not in <paramref name="values" /> to
    /// <see langword="false" />; otherwise it is left as it is.
    /// </param>
    /// <remarks>
    /// A value that cannot be read leaves its option as it is.
    /// </remarks>
    public static void Apply(
        object? options,
        IReadOnlyDictionary<string, string> values,
        bool absentBooleansAreFalse)
    {
        // Values that are null are treated like having no options, and nothing is changed.
        if (options is null || values is null)
            return;

        var given = CaseInsensitive(values);
        foreach (var property in EditableProperties(options.GetType()))
        {
            // Lookup is case insensitive, so names from a command line need not match the
            // property's case.
            bool has = given.TryGetValue(property.Name, out string? text);
            var type = property.PropertyType;

            if (type == typeof(bool))
            {
                if (has)
                {
                    var boolean = ParseBoolean(text);
                    if (boolean is not null)
                        property.SetValue(options, boolean.Value);
                }
                else if (absentBooleansAreFalse)
                {
                    // Only booleans are reset when absent; a missing string, integer or enum keeps
                    // its current value.
                    property.SetValue(options, false);
                }
            }
            else if (has)
            {
                if (type == typeof(string))
                {
                    // A string is set as given, untrimmed, including an empty string.
                    property.SetValue(options, text);
                }
                else if (type == typeof(int))
                {
                    // An integer out of range or not a number leaves the property unchanged.
                    if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                        property.SetValue(options, number);
                }
                else if (type.IsEnum && !string.IsNullOrWhiteSpace(text))
                {
                    // Matching against the names first means Enum.Parse only ever sees an existing
                    // member name, so numeric text such as "3" is never read as a value.
                    var name = Enum.GetNames(type).FirstOrDefault(
                        candidate => string.Equals(candidate, text.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (name is not null)
                        property.SetValue(options, Enum.Parse(type, name));
                }
            }
        }
    }

    /// <summary>
    /// Represents an options object as named values.
    /// </summary>
    /// <param name="options">The options object; or <see langword="null" />.</param>
    /// <returns>One value for each public editable property, keyed by property name.</returns>
    public static IReadOnlyDictionary<string, string> ToValues(object? options)
    {
        // Keys are compared without case, the same as the dictionaries read by Apply.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (options is null)
            return values;

        // Values use Format, the same form that Resolve and Apply read back.
        foreach (var property in EditableProperties(options.GetType()))
            values[property.Name] = Format(property.GetValue(options));
        return values;
    }

    /// <summary>
    /// Represents described option values as named values.
    /// </summary>
    /// <param name="fields">The described option values; or <see langword="null" />.</param>
    /// <returns>The same values, keyed by property name.</returns>
    public static IReadOnlyDictionary<string, string> ToValues(IEnumerable<OptionField>? fields)
    {
        // Where two fields share a name without regard to case, the later one's value wins.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (fields is null)
            return values;

        foreach (var field in fields)
            values[field.Name] = field.Value;
        return values;
    }

    /// <summary>
    /// Reads a boolean from the conventional words, on or off.
    /// </summary>
    /// <param name="text">The text; or <see langword="null" />.</param>
    /// <returns><see langword="true" />; <see langword="false" />; or <see langword="null" />.</returns>
    /// <remarks>
    /// Empty text reads as false. <see langword="null" /> means the text was none of these words.
    /// </remarks>
    public static bool? ParseBoolean(string? text)
    {
        // Null is kept apart from empty: empty reads as false, but null means nothing was given.
        if (text is null)
            return null;

        // The text is trimmed and lower-cased invariantly, so " YES " reads as true whatever the
        // culture.
        return text.Trim().ToLowerInvariant() switch
        {
            "true" or "yes" or "on" or "1" => true,
            "false" or "no" or "off" or "0" or "" => false,
            _ => null,
        };
    }

    /// <summary>
    /// The properties of a type an interface may show and read, in their declared order.
    /// </summary>
    private static List<PropertyInfo> EditableProperties(Type type)
    {
        // A property with no Display order gets 10000, so one with order 5 comes before one with
        // none.
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                          .Where(IsEditable)
                          .OrderBy(property => property.GetCustomAttribute<DisplayAttribute>()?.GetOrder() ?? DefaultOrder)
                          // The order things were declared in, where nothing orders them and within a type
                          .ThenBy(property => InheritanceDepth(property.DeclaringType!))
                          .ThenBy(property => property.MetadataToken)
                          .ToList();
    }

    private static bool IsEditable(PropertyInfo property)
    {
        // An indexer cannot be shown as one field, so it is excluded.
        if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length != 0)
            return false;

        // CanRead and CanWrite are also true for non-public accessors; this requires both to be
        // public so that GetValue and SetValue work on a public setter.
        if (property.GetGetMethod() is null || property.GetSetMethod() is null)
            return false;

        var type = property.PropertyType;
        // Only these types can be shown and read back; any other property is left out of every
        // field and value.
        return type == typeof(string) || type == typeof(bool) || type == typeof(int) || type.IsEnum;
    }

    /// <summary>
    /// The number of types from this one up to the root of its derivation. A base type counts fewer than a type
    /// derived from it, so its properties come first.
    /// </summary>
    private static int InheritanceDepth(Type type)
    {
        int depth = 0;
        // Object alone gives 1 and a class derived straight from object gives 2, so base-type
        // properties sort first.
        for (var ancestor = type; ancestor is not null; ancestor = ancestor.BaseType)
            depth++;
        return depth;
    }

    private static OptionKind KindOf(Type type)
    {
        if (type == typeof(bool))
            return OptionKind.Boolean;
        if (type == typeof(int))
            return OptionKind.Integer;
        if (type.IsEnum)
            return OptionKind.Choice;
        return OptionKind.Text;
    }

    private static IReadOnlyList<OptionChoice> ChoicesOf(Type enumType)
    {
        // A field's Display name or Description labels it; where it has neither, its name does.
        var choices = new List<OptionChoice>();
        // Public static fields of an enum are its members; the metadata token keeps their declared
        // order instead of their numeric order.
        foreach (var field in enumType.GetFields(BindingFlags.Public | BindingFlags.Static)
                                            .OrderBy(field => field.MetadataToken))
        {
            string? name = field.GetCustomAttribute<DisplayAttribute>()?.GetName()
                           ?? field.GetCustomAttribute<DescriptionAttribute>()?.Description
                           ?? field.Name;
            // The member name is the value stored and matched; the label is only for display.
            choices.Add(new OptionChoice(field.Name, name));
        }
        return choices;
    }

    private static Dictionary<string, string> CaseInsensitive(IReadOnlyDictionary<string, string>? values)
    {
        var copy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (values is null)
            return copy;
        foreach (var pair in values)
        {
            // Null or empty keys are skipped, so they never match a field.
            if (!string.IsNullOrEmpty(pair.Key))
                copy[pair.Key] = pair.Value;
        }
        return copy;
    }

    private static string Format(object? value)
    {
        if (value is null)
            return string.Empty;

        // Booleans are written in lower case to match the words ParseBoolean reads, not as
        // bool.ToString's "True".
        if (value is bool boolean)
            return boolean ? "true" : "false";

        // The invariant culture keeps the output readable by the parsing, which also uses the
        // invariant culture.
        if (value is int number)
            return number.ToString(CultureInfo.InvariantCulture);

        // An enum is written as its member name, the form that Resolve and Apply match against.
        if (value is Enum enumeration)
            return enumeration.ToString();

        return value.ToString()!;
    }
}
