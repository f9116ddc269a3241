/*
 * Storage formats with display text in Description attributes, so Real shows "Floating Point".
 */
using System.ComponentModel;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public enum StorageFormatType
    {
        [Description("Integer")] Integer,
        [Description("Floating Point")] Real,
        [Description("Text")] String,
    }
}
