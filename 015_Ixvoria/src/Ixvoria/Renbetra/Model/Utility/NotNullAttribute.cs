using System;

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// Marks a member whose value is never null.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Method)]
    public sealed class NotNullAttribute : Attribute
    {
    }
}
