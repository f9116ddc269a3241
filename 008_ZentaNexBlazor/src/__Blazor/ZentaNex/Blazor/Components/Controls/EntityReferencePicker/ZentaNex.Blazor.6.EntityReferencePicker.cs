/*
 * Holds four helpers that each add one FluentIcon<Icon> component to a render tree. The first two
 * pass the icon as Value and a nullable Color; the last two also pass a Style string. Each is
 * generic over the icon type, so C# infers Icon from the argument and callers pass an icon
 * instance without naming its type. Every helper opens a component frame, adds its parameters in a
 * fixed order and closes the frame again. Warning 1591 is off for the file and restored at its
 * end.
 */
#pragma warning disable 1591

namespace __Blazor.ZentaNex.Blazor.Components.Controls.EntityReferencePicker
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
    /// The control-named namespace lets this class share the name TypeInference with other
    /// controls' classes without a clash.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// Icon must derive from the library's Icon class and have a public parameterless
        /// constructor; with seq 10, __seq0 11 and __seq1 12, the frame is 10, Value 11 and Color
        /// 12, the same on each render.
        /// </summary>
        public static void CreateFluentIcon_0<Icon>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, Icon __arg0, int __seq1, global::System.Nullable<global::Microsoft.FluentUI.AspNetCore.Components.Color> __arg1) where Icon: global::Microsoft.FluentUI.AspNetCore.Components.Icon, new()
        {
            // The component type is FluentIcon closed over the inferred icon type, so each icon
            // type yields its own component type.
            __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Icon>>(seq);
            __builder.AddComponentParameter(__seq0, "Value", __arg0);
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
        /// Like the helpers above with a Style string added last, numbered by __seq2 after Value
        /// and Color.
        /// </summary>
        public static void CreateFluentIcon_2<Icon>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, Icon __arg0, int __seq1, global::System.Nullable<global::Microsoft.FluentUI.AspNetCore.Components.Color> __arg1, int __seq2, global::System.String __arg2) where Icon: global::Microsoft.FluentUI.AspNetCore.Components.Icon, new()
        {
            __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Icon>>(seq);
            __builder.AddComponentParameter(__seq0, "Value", __arg0);
            __builder.AddComponentParameter(__seq1, "Color", __arg1);
            // Style is passed through unchanged, including when null.
            __builder.AddComponentParameter(__seq2, "Style", __arg2);
            __builder.CloseComponent();
        }
        /// <summary>
        /// Identical to CreateFluentIcon_2 except for its name.
        /// </summary>
        public static void CreateFluentIcon_3<Icon>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, Icon __arg0, int __seq1, global::System.Nullable<global::Microsoft.FluentUI.AspNetCore.Components.Color> __arg1, int __seq2, global::System.String __arg2) where Icon: global::Microsoft.FluentUI.AspNetCore.Components.Icon, new()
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
