/*
 * Holds five helpers that each add one FluentIcon<Icon> component to a render tree. The first
 * passes Value, Color, CustomColor and Class; the second drops Class; the remaining three pass
 * Value and Color. Each method is generic over the icon type, so C# infers Icon from the argument
 * and the caller never writes the type. Every helper opens one component frame, adds its
 * parameters in a fixed order and closes it, so the builder stays balanced between calls. Warning
 * 1591 is off for the file and restored at its end.
 */
#pragma warning disable 1591

namespace __Blazor.ZentaNex.Blazor.Components.Controls.EntityReferencePickerDialog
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
    using global::Renbetra.Data.Metadata;
    using global::ZentaNex.Blazor;
    using global::ZentaNex.Blazor.Components.Controls;
    /// <summary>
    /// A namespace named for one control lets each control keep a class called TypeInference
    /// without a clash.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// Icon must derive from the library's Icon class and have a public parameterless
        /// constructor. With seq 40 and __seq0 to __seq3 as 41 to 44, the frame is 40 and Value,
        /// Color, CustomColor and Class take 41 to 44; fixed numbers let the renderer match frames
        /// across renders.
        /// </summary>
        public static void CreateFluentIcon_0<Icon>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, Icon __arg0, int __seq1, global::System.Nullable<global::Microsoft.FluentUI.AspNetCore.Components.Color> __arg1, int __seq2, global::System.String __arg2, int __seq3, global::System.String __arg3) where Icon: global::Microsoft.FluentUI.AspNetCore.Components.Icon, new()
        {
            __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Icon>>(seq);
            __builder.AddComponentParameter(__seq0, "Value", __arg0);
            __builder.AddComponentParameter(__seq1, "Color", __arg1);
            // Color and CustomColor are both added whatever their values; this code does not pick
            // one over the other.
            __builder.AddComponentParameter(__seq2, "CustomColor", __arg2);
            // Class is passed straight through as a string parameter, null included.
            __builder.AddComponentParameter(__seq3, "Class", __arg3);
            // Closes the frame opened above; every OpenComponent needs this matching close.
            __builder.CloseComponent();
        }
        /// <summary>
        /// Same as CreateFluentIcon_0 without the Class parameter.
        /// </summary>
        public static void CreateFluentIcon_1<Icon>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, Icon __arg0, int __seq1, global::System.Nullable<global::Microsoft.FluentUI.AspNetCore.Components.Color> __arg1, int __seq2, global::System.String __arg2) where Icon: global::Microsoft.FluentUI.AspNetCore.Components.Icon, new()
        {
            __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Icon>>(seq);
            __builder.AddComponentParameter(__seq0, "Value", __arg0);
            __builder.AddComponentParameter(__seq1, "Color", __arg1);
            __builder.AddComponentParameter(__seq2, "CustomColor", __arg2);
            __builder.CloseComponent();
        }
        /// <summary>
        /// Sets only Value and Color, each under its own sequence number.
        /// </summary>
        public static void CreateFluentIcon_2<Icon>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, Icon __arg0, int __seq1, global::System.Nullable<global::Microsoft.FluentUI.AspNetCore.Components.Color> __arg1) where Icon: global::Microsoft.FluentUI.AspNetCore.Components.Icon, new()
        {
            __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Icon>>(seq);
            __builder.AddComponentParameter(__seq0, "Value", __arg0);
            __builder.AddComponentParameter(__seq1, "Color", __arg1);
            __builder.CloseComponent();
        }
        /// <summary>
        /// Identical to CreateFluentIcon_2 except for its name.
        /// </summary>
        public static void CreateFluentIcon_3<Icon>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, Icon __arg0, int __seq1, global::System.Nullable<global::Microsoft.FluentUI.AspNetCore.Components.Color> __arg1) where Icon: global::Microsoft.FluentUI.AspNetCore.Components.Icon, new()
        {
            __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Icon>>(seq);
            __builder.AddComponentParameter(__seq0, "Value", __arg0);
            __builder.AddComponentParameter(__seq1, "Color", __arg1);
            __builder.CloseComponent();
        }
        /// <summary>
        /// Identical to CreateFluentIcon_2 except for its name.
        /// </summary>
        public static void CreateFluentIcon_4<Icon>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, Icon __arg0, int __seq1, global::System.Nullable<global::Microsoft.FluentUI.AspNetCore.Components.Color> __arg1) where Icon: global::Microsoft.FluentUI.AspNetCore.Components.Icon, new()
        {
            __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Icon>>(seq);
            __builder.AddComponentParameter(__seq0, "Value", __arg0);
            __builder.AddComponentParameter(__seq1, "Color", __arg1);
            __builder.CloseComponent();
        }
    }
}
#pragma warning restore 1591
