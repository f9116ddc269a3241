using System.Buffers;
using Renbetra.Data.CommandContracts;
using Renbetra.Data.Metadata;
using ZentaNex.Blazor.Components.MetadataForms.Fields;
using ZentaNex.Blazor.Components.Shared;
using ZentaNex.Blazor.Models;
using ZentaNex.Blazor.Services;
using ZentaNex.Blazor.Services.DataCollections;
using ZentaNex.Blazor.Services.MetadataForms;
using ZentaNex.Blazor.Services.MetadataOperations;
using ZentaNex.Blazor.Services.PatternBuilders;
using ZentaNex.Blazor.Services.PatternLiteralBuilders;
using ZentaNex.Blazor.Services.Terms;
using Renbetra.Domain;
using Renbetra.Figures;
using Renbetra.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.JSInterop;
using DialogService = Microsoft.FluentUI.AspNetCore.Components.DialogService;

namespace ZentaNex.Blazor.Components.MetadataForms;

/// <summary>
/// Metadata editing surface for one Item. Renders its properties, offers a retry
/// for a failed save and shows the "someone else saved" banner.
/// </summary>
public partial class MetadataForm : IDisposable
{
    // Key handling for the read-only fallback button (Enter / Space activate it).
    private async Task HandleFieldKeyDownAsync(KeyboardEventArgs e, MetadataPropertyViewModel propertyModel)
    {
        // KeyboardEventArgs.Key reports the Space bar as a single space character, so only Enter
        // and Space match. Every other key, including Tab, falls through and keeps its normal
        // behaviour.
        if (e.Key is "Enter" or " ")
        {
            // This is the same call the button's click makes, so keyboard and pointer users open
            // the same details view for this property.
            await OpenDetailsAsync(propertyModel);
        }
    }
}
