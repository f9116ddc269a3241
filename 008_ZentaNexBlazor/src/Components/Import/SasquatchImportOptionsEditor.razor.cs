/*
 * Binds a SasquatchImportOptions instance to an editing control and writes each edit straight into
 * Options. The three text choices store empty or whitespace input as null and show null as an
 * empty string. The catalog, companion and calendar setters raise Changed through NotifyChanged
 * after replacing their list. Companion files come either as a single catalog path or as
 * newline-separated text, and CatalogPath reads the first entry of that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renbetra.Data;
using ZentaNex.Blazor.Helpers;
using Microsoft.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Import
{
    /// <summary>
    /// The options of the Sasquatch import readers as a control:
    /// overrides, recoding switches, and companion file names.
    /// </summary>
    public partial class SasquatchImportOptionsEditor
    {
        /// <summary>
        /// Pairs a label with glob patterns; only names ending in .sas7bcat match this filter.
        /// </summary>
        private static readonly (string Label, string[] Patterns)[] catalogFilters =
        {
            ("SAS formats catalog", new[] { "*.sas7bcat" })
        };

        private static readonly (string Label, string[] Patterns)[] calendarFilters =
        {
            ("Stata business calendars", new[] { "*.stbcal" })
        };

        /// <summary>The options being edited.</summary>
        [Parameter] public required SasquatchImportOptions Options { get; set; }

        /// <summary>Whether the default source language is shown.</summary>
        [Parameter] public bool ShowLanguage { get; set; } = true;

        /// <summary>Whether the password of an encrypted dataset is shown.</summary>
        [Parameter] public bool ShowPassword { get; set; } = true;

        /// <summary>Whether companion files may be chosen as local paths.</summary>
        [Parameter] public bool AllowLocalPaths { get; set; } = true;

        /// <summary>Called when any value changes.</summary>
        [Parameter] public EventCallback Changed { get; set; }

        private string? CatalogPath =>
            Options.CompanionFiles.FirstOrDefault();

        private string EncodingChoice
        {
            get => Options.EncodingName ?? string.Empty;
            // Whitespace-only input such as "  " is stored as null, so clearing the field removes
            // the setting instead of saving blanks; the two choices below follow the same rule.
            set => Options.EncodingName = string.IsNullOrWhiteSpace(value) ? null : value;
        }

        private string FloatingPointChoice
        {
            get => Options.FloatingPointFormat ?? string.Empty;
            set => Options.FloatingPointFormat =
                string.IsNullOrWhiteSpace(value) ? null : value;
        }

        private string ByteOrderChoice
        {
            get => Options.NativeByteOrder ?? string.Empty;
            set => Options.NativeByteOrder =
                string.IsNullOrWhiteSpace(value) ? null : value;
        }

        private Task NotifyChanged() => Changed.InvokeAsync();

        private Task SetCatalogAsync(string? path)
        {
            // Replaces the whole list, so a blank path leaves no companion files and any other
            // path becomes the only entry, which CatalogPath then returns.
            Options.CompanionFiles = string.IsNullOrWhiteSpace(path)
                ? new List<string>()
                : new List<string> { path! };
            return NotifyChanged();
        }

        private Task SetCompanions(ChangeEventArgs args)
        {
            // Example: " a.sas7bcat \n\n b.txt " becomes ["a.sas7bcat", "b.txt"], since each entry
            // is trimmed and blank lines are dropped; a null value gives an empty list.
            Options.CompanionFiles = (args.Value?.ToString() ?? string.Empty)
                .Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .ToList();
            return NotifyChanged();
        }

        private Task SetCalendarsAsync(List<string> files)
        {
            // Stores the caller's list object itself, so later changes to that list show up in
            // Options.
            Options.BusinessCalendarFiles = files;
            return NotifyChanged();
        }
    }
}
