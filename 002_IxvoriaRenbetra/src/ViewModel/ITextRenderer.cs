using System;
using System.Linq;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>An interface for text renderer.</summary>
    public interface ITextRenderer
    {
        /// <summary>
        /// Processes string inserting Velocity markup with the correct
        /// values from the item.
        /// </summary>
        /// <param name="str">The string.</param>
        /// <param name="contextItem">The context item.</param>
        /// <returns>A string.</returns>
        string RenderString(string str, IVersionable contextItem);

        /// <summary>
        /// Processes string inserting Velocity markup with the correct
        /// values from the item.
        /// </summary>
        /// <param name="mlstr">The mlstr.</param>
        /// <param name="contextItem">The context item.</param>
        /// <returns>A MultilingualString.</returns>
        MultilingualString RenderString(MultilingualString mlstr, IVersionable contextItem);

        /// <summary>
        /// Processes the URI, replacing the scheme name with
        /// a schema that points to the correct item
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <param name="contextItem">The context item.</param>
        /// <returns>A URI.</returns>
        Uri RenderUri(Uri uri, IVersionable contextItem);
    }
}
