using System;

namespace net.xmlcatalog {
    /// <summary>
    /// SimpleUrlResolver is a user-provided module to return the file:
    /// URL of a resource that may be held elsewhere in non-file form
    /// </summary>
	
    public interface SimpleUrlResolver {

        /// <param name="baseUri">The absolute URI of the file containing 
        /// the element that caused this URL to be used. May be null</param>
        /// <param name="relativeUri">A URI relative to baseUri, which may be an
        /// absolute URI or a fully-qualified filename</param>
        Uri ResolveUri(Uri baseUri, string relativeUri);
	
    }
}
