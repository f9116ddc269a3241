/*
 * Takes a nullable string-to-string dictionary as its only component parameter.
 */
using Microsoft.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Controls;

public partial class MultilingualTextControl
{
    [Parameter]
    public Dictionary<string, string>? Strings { get; set; }
}
