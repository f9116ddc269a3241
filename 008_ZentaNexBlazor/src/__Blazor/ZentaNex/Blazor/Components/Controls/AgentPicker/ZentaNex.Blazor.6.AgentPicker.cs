/*
 * Holds four helpers that each add one FluentIcon<Icon> component to a render tree, passing its
 * icon as the Value parameter. Because each method is generic over the icon type, C# infers Icon
 * from the argument, so a caller hands over an icon instance without naming its type. Each call
 * opens the component frame, adds the parameter and closes the frame, leaving the builder
 * balanced. Warning 1591 about missing XML documentation is off for the file and restored at its
 * end.
 */
#pragma warning disable 1591

namespace __Blazor.ZentaNex.Blazor.Components.Controls.AgentPicker
{
    #line hidden
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Text.Json;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Components;
    using global::Microsoft.AspNetCore.Components.Forms;
    using global::Microsoft.AspNetCore.Components.Routing;
    using global::Microsoft.FluentUI.AspNetCore.Components;
    using global::Microsoft.FluentUI.AspNetCore.Components.Icons.Filled;
    using global::Microsoft.FluentUI.AspNetCore.Components.Icons.Regular;
    using global::Microsoft.AspNetCore.Components.Web;
    using global::Renbetra.Data.CommandContracts;
    using global::ZentaNex.Blazor;
    using global::Renbetra.Data.Metadata;
    using global::ZentaNex.Blazor.Components.Controls;
    #nullable enable
    /// <summary>
    /// Placing the class in a namespace named after one control lets each control keep its own
    /// class called TypeInference without a name clash.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// Icon must derive from the library's Icon class and have a public parameterless
        /// constructor; seq numbers the component frame and __seq0 its Value parameter.
        /// </summary>
        public static void CreateFluentIcon_0<Icon>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, Icon __arg0) where Icon: global::Microsoft.FluentUI.AspNetCore.Components.Icon, new()
        {
            __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Icon>>(seq);
            // Parameters go between OpenComponent and CloseComponent; with seq 4 and __seq0 5, the
            // frame is numbered 4 and Value 5, and reusing these numbers each render lets the
            // renderer match the icon to its previous frame.
            __builder.AddComponentParameter(__seq0, "Value", __arg0);
            __builder.CloseComponent();
        }
        /// <summary>
        /// Same parameters and body as CreateFluentIcon_0; only the name differs.
        /// </summary>
        public static void CreateFluentIcon_1<Icon>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, Icon __arg0) where Icon: global::Microsoft.FluentUI.AspNetCore.Components.Icon, new()
        {
            __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Icon>>(seq);
            __builder.AddComponentParameter(__seq0, "Value", __arg0);
            __builder.CloseComponent();
        }
        public static void CreateFluentIcon_2<Icon>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, Icon __arg0) where Icon: global::Microsoft.FluentUI.AspNetCore.Components.Icon, new()
        {
            __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Icon>>(seq);
            __builder.AddComponentParameter(__seq0, "Value", __arg0);
            __builder.CloseComponent();
        }
        public static void CreateFluentIcon_3<Icon>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, Icon __arg0) where Icon: global::Microsoft.FluentUI.AspNetCore.Components.Icon, new()
        {
            __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Icon>>(seq);
            __builder.AddComponentParameter(__seq0, "Value", __arg0);
            __builder.CloseComponent();
        }
    }
}
#pragma warning restore 1591
