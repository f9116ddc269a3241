using System;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Marks a property whose text is shown indented when it runs long.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IndentWhenLongAttribute : Attribute
    {
    }
}
