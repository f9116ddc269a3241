/*
 * Defines an empty attribute that carries no data or logic itself.
 */
using System;

namespace Ixvoria.Renbetra.Model.Utility
{
    public class DoNotPropagateAttribute : Attribute
    {

    }
}
