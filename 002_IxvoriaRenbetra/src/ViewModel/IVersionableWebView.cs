using System;
using Ixvoria.Renbetra.Model;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>An interface for versionable web view.</summary>
    public interface IVersionableWebView
    {
        // The template is loaded from the server from this name. If no
        // template is specified, then the empty template is used.
        System.Guid ItemType { get; }
        /// <summary>
        /// Names a template loaded from the server; none means the empty template.
        /// </summary>
        string TemplateName { get; }
    }
}
