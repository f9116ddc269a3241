/*
 * Global using directives make these namespaces visible in every C# file of the assembly, and the
 * Icons alias gives a short prefix for the icon namespace. The _Imports class has one protected
 * method, and its body is empty.
 */
global using System;
global using System.Text.Json;

global using Microsoft.AspNetCore.Components.Forms;
global using Microsoft.AspNetCore.Components.Routing;
global using Microsoft.FluentUI.AspNetCore.Components;
global using Microsoft.FluentUI.AspNetCore.Components.Icons.Filled;
global using Microsoft.FluentUI.AspNetCore.Components.Icons.Regular;
global using Icons = Microsoft.FluentUI.AspNetCore.Components.Icons;
global using Microsoft.JSInterop;
global using System.Linq;
global using Renbetra.Data.CommandContracts;
global using System.Text.RegularExpressions;
global using ZentaNex.Blazor.Components.Controls;
namespace ZentaNex.Blazor;

public class _Imports
{
    protected void Execute()
    {
        
    }
}
