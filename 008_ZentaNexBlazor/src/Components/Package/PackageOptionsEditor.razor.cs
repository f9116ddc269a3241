using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZentaNex.Blazor.Components.Export;
using ZentaNex.Blazor.Interaction;
using Renbetra.Data.CommandContracts.Options;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Package;

/// <summary>
/// What goes into a package, and what is said about it.
/// </summary>
public partial class PackageOptionsEditor
{
    [Parameter] public required PackageContent Content { get; set; }

    /// <summary>The section to show, and to take the focus.</summary>
    [Parameter] public string? FocusSection { get; set; }

    [Parameter] public EventCallback Changed { get; set; }
    [Parameter] public EventCallback<string> NameChanged { get; set; }

    private PackageOptions Options => Content.Options;

    /// <summary>The parts that write a data file.</summary>
    private IEnumerable<PackagePart> DataParts =>
        PackageReadiness.IncludedParts(Options).Where(PackageLayout.HasTarget);

    /// <summary>
    /// Rebuilt from Content.Columns on every read, so it always reflects the current columns.
    /// </summary>
    private IReadOnlyList<(int Index, string Name)> ColumnNames =>
        Content.Columns.Select(column => (column.Index, column.Name)).ToList();

    private Task NotifyChanged() => Changed.InvokeAsync();

    /// <summary>What should happen when part cannot be written.</summary>
    private string BlockedChoice
    {
        get => Options.LeaveOutBlockedParts ? "leave" : "stop";
        // Any value other than "leave", null included, sets LeaveOutBlockedParts to false, which
        // reads back as "stop".
        set => Options.LeaveOutBlockedParts = value == "leave";
    }

    /// <summary>
    /// A null input value is sent on as an empty name, so NameChanged listeners never receive null.
    /// </summary>
    private Task OnNameChanged(ChangeEventArgs args)
        => NameChanged.InvokeAsync(args.Value?.ToString() ?? string.Empty);
}
