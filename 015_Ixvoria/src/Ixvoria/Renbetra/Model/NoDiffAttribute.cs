using System;
using System.Linq;


namespace Ixvoria.Renbetra.Model
{
    /// <summary>
    /// Specifies that a property should be ignored during diffs.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class NoDiffAttribute : Attribute
    {
    }
}
