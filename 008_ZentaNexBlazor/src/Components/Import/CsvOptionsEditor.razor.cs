/*
 * Maps dialog choices onto a shared CsvImportOptions object and raises Changed after each edit
 * that takes effect. Picking the "auto" choice for delimiter or encoding stores null on the
 * options. The missing-value token list is edited in place, and new tokens come from a text field
 * that Enter commits.
 */
using Renbetra.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Import;

/// <summary>
/// Edits the import options for a comma separated file in a dialog: delimiter, encoding, headers, missing values and detection.
/// </summary>
public partial class CsvOptionsEditor
{
    /// <summary>
    /// Sentinel value shared by both choice lists, which SetDelimiter and SetEncoding turn into
    /// null.
    /// </summary>
    private const string AutoChoice = "auto";

    private static readonly List<Choice> delimiterChoices = new()
    {
        new Choice(AutoChoice, "Detect"),
        new Choice("comma", "Comma"),
        new Choice("tab", "Tab"),
        new Choice("semicolon", "Semicolon"),
        new Choice("pipe", "Pipe"),
    };

    private static readonly List<Choice> encodingChoices = new()
    {
        new Choice(AutoChoice, "Detect"),
        new Choice("utf-8", "UTF-8"),
        new Choice("windows-1252", "Windows-1252"),
        new Choice("latin1", "Latin-1"),
        new Choice("utf-16", "UTF-16"),
    };

    /// <summary>
    /// Pending text for a new token, read and reset by AddTokenAsync.
    /// </summary>
    private string newToken = string.Empty;

    /// <summary>
    /// The import options that the dialog edits in place.
    /// </summary>
    [Parameter]
    public required CsvImportOptions Options { get; set; }

    /// <summary>
    /// Called after any edit.
    /// </summary>
    [Parameter]
    public EventCallback Changed { get; set; }

    private Task NotifyChanged() => Changed.InvokeAsync();

    private Task SetDelimiter(string value)
    {
        // The "auto" choice becomes null, and any other value is stored as given.
        Options.Delimiter = value == AutoChoice ? null : value;
        return NotifyChanged();
    }

    private Task SetEncoding(string value)
    {
        Options.EncodingName = value == AutoChoice ? null : value;
        return NotifyChanged();
    }

    private Task RemoveTokenAsync(string token)
    {
        Options.MissingValueTokens.Remove(token);
        return NotifyChanged();
    }

    private Task AddTokenAsync()
    {
        var token = newToken.Trim();
        // The field is cleared before the checks, so blank or duplicate input is also discarded.
        newToken = string.Empty;
        // Duplicates are matched ignoring case, so with "NA" present, typing " na " trims to "na"
        // and is dropped without raising Changed.
        if (token.Length > 0 && !Options.MissingValueTokens.Contains(token, StringComparer.OrdinalIgnoreCase))
        {
            Options.MissingValueTokens.Add(token);
            return NotifyChanged();
        }

        return Task.CompletedTask;
    }

    private Task OnTokenKeyDown(KeyboardEventArgs args)
    {
        // Any key other than Enter does nothing.
        return args.Key == "Enter" ? AddTokenAsync() : Task.CompletedTask;
    }

    private sealed record Choice(string Value, string Text);
}
