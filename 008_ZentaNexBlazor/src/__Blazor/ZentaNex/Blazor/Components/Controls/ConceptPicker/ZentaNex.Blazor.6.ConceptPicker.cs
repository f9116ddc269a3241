/*
 * Holds five helpers that each render one FluentIcon<Icon> into a render tree. The first three
 * pass the icon as Value plus a nullable Color; the last two also pass a Style string. Each method
 * is generic over the icon type, so C# infers Icon from the argument and the caller can pass an
 * icon instance without naming its type. Every helper opens one component frame, adds its
 * parameters in a fixed order and closes the frame, so calls can follow one another on the same
 * builder. Warning 1591 is off for the file and restored at its end.
 */
#pragma warning disable 1591

namespace __Blazor.ZentaNex.Blazor.Components.Controls.ConceptPicker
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
    using global::ZentaNex.Blazor;
    using global::ZentaNex.Blazor.Components.Controls;
    using global::ZentaNex.Blazor.Utility;
    /// <summary>
    /// Its own control-named namespace keeps this TypeInference class apart from the identically
    /// named classes of other controls.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// Icon must derive from the library's Icon class and have a public parameterless
        /// constructor. seq numbers the component frame, __seq0 the Value parameter and __seq1 the
        /// Color parameter; with 7, 8 and 9 the frames are numbered in that order.
        /// </summary>
        public static void CreateFluentIcon_0<Icon>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, Icon __arg0, int __seq1, global::System.Nullable<global::Microsoft.FluentUI.AspNetCore.Components.Color> __arg1) where Icon: global::Microsoft.FluentUI.AspNetCore.Components.Icon, new()
        {
            // The component type is FluentIcon closed over the inferred icon type, so two
            // different icon types produce two different component types.
            __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Icon>>(seq);
            __builder.AddComponentParameter(__seq0, "Value", __arg0);
            // A null Color is still added as a parameter value here; this code does not drop it.
            __builder.AddComponentParameter(__seq1, "Color", __arg1);
            __builder.CloseComponent();
        }
        /// <summary>
        /// Same parameters and body as CreateFluentIcon_0; only the name differs.
        /// </summary>
        public static void CreateFluentIcon_1<Icon>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, Icon __arg0, int __seq1, global::System.Nullable<global::Microsoft.FluentUI.AspNetCore.Components.Color> __arg1) where Icon: global::Microsoft.FluentUI.AspNetCore.Components.Icon, new()
        {
            __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Icon>>(seq);
            __builder.AddComponentParameter(__seq0, "Value", __arg0);
            __builder.AddComponentParameter(__seq1, "Color", __arg1);
            __builder.CloseComponent();
        }
        /// <summary>
        /// Same again as CreateFluentIcon_0 apart from the name.
        /// </summary>
        public static void CreateFluentIcon_2<Icon>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, Icon __arg0, int __seq1, global::System.Nullable<global::Microsoft.FluentUI.AspNetCore.Components.Color> __arg1) where Icon: global::Microsoft.FluentUI.AspNetCore.Components.Icon, new()
        {
            __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Icon>>(seq);
            __builder.AddComponentParameter(__seq0, "Value", __arg0);
            __builder.AddComponentParameter(__seq1, "Color", __arg1);
            __builder.CloseComponent();
        }
        /// <summary>
        /// Like the helpers above but with a Style string added last, numbered by __seq2, after
        /// Value and Color.
        /// </summary>
        public static void CreateFluentIcon_3<Icon>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, Icon __arg0, int __seq1, global::System.Nullable<global::Microsoft.FluentUI.AspNetCore.Components.Color> __arg1, int __seq2, global::System.String __arg2) where Icon: global::Microsoft.FluentUI.AspNetCore.Components.Icon, new()
        {
            __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Icon>>(seq);
            __builder.AddComponentParameter(__seq0, "Value", __arg0);
            __builder.AddComponentParameter(__seq1, "Color", __arg1);
            __builder.AddComponentParameter(__seq2, "Style", __arg2);
            __builder.CloseComponent();
        }
        /// <summary>
        /// Identical to CreateFluentIcon_3 except for its name.
        /// </summary>
        public static void CreateFluentIcon_4<Icon>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, Icon __arg0, int __seq1, global::System.Nullable<global::Microsoft.FluentUI.AspNetCore.Components.Color> __arg1, int __seq2, global::System.String __arg2) where Icon: global::Microsoft.FluentUI.AspNetCore.Components.Icon, new()
        {
            __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Icon>>(seq);
            __builder.AddComponentParameter(__seq0, "Value", __arg0);
            __builder.AddComponentParameter(__seq1, "Color", __arg1);
            __builder.AddComponentParameter(__seq2, "Style", __arg2);
            __builder.CloseComponent();
        }
    }
}
#pragma warning restore 1591
