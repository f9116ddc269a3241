/*
 * Holds four helpers that each add one FluentIcon<Icon> component to a render tree. The first
 * passes Value, Color, CustomColor and Class; the second drops Class; the last two pass Value and
 * Color. The icon type is inferred from the argument, so a caller gives an icon instance and never
 * names its type. Each helper opens one component frame, adds its parameters in a fixed order and
 * closes it, keeping the builder balanced.
 */
#pragma warning disable 1591

namespace __Blazor.ZentaNex.Blazor.Components.Controls.ConceptPickerDialog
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
    using global::Renbetra.Data.Metadata.Vocabularies;
    using static global::Renbetra.Data.Metadata.Vocabularies.ConceptScheme;
    using global::Microsoft.AspNetCore.Http;
    using global::ZentaNex.Blazor;
    using global::ZentaNex.Blazor.Components.Controls;
    using global::Renbetra.Data.CommandContracts;
    /// <summary>
    /// Keeping the class in a namespace named for one control lets every control have its own
    /// TypeInference class.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// Each parameter has its own sequence number: with seq 30 and __seq0 to __seq3 as 31 to
        /// 34, the component frame is 30 and Value, Color, CustomColor and Class are 31 to 34,
        /// stable across renders so the renderer can diff them.
        /// </summary>
        public static void CreateFluentIcon_0<Icon>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, Icon __arg0, int __seq1, global::System.Nullable<global::Microsoft.FluentUI.AspNetCore.Components.Color> __arg1, int __seq2, global::System.String __arg2, int __seq3, global::System.String __arg3) where Icon: global::Microsoft.FluentUI.AspNetCore.Components.Icon, new()
        {
            __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Icon>>(seq);
            __builder.AddComponentParameter(__seq0, "Value", __arg0);
            __builder.AddComponentParameter(__seq1, "Color", __arg1);
            // Both Color and CustomColor are set whatever their values; this code does not choose
            // between them.
            __builder.AddComponentParameter(__seq2, "CustomColor", __arg2);
            // Class is a string passed straight through as the component's Class parameter.
            __builder.AddComponentParameter(__seq3, "Class", __arg3);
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
        /// Sets only Value and Color, each with its own sequence number.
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
    }
}
#pragma warning restore 1591
