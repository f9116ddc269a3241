using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using ZentaNex.Blazor.Services;

namespace ZentaNex.Blazor.Components.Layout;

public partial class MainLayout
{
}
