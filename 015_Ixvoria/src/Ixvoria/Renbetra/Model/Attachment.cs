using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;
using System;

namespace Ixvoria.Renbetra.Model
{
    /// <summary>
    /// Represents an item that is not part of the DDI specification, but perhaps has associated DDI items.
    /// </summary>
    public class Attachment
    {
        /// <summary>
        /// These are properties, not const fields, so they cannot serve where a compile-time
        /// constant is required, such as attribute arguments or switch case labels.
        /// </summary>
        public static string AttachmentTypeOtherMaterial { get { return "OtherMaterial"; } }
        /// <summary>
        /// Scheme name that the note on Location refers to. It is compared against URI schemes, not
        /// against AttachmentType.
        /// </summary>
        public static string RepositoryScheme { get { return "repository"; } }

        /// <summary>
        /// Link to the external material.  Should have a scheme indicating the type of link.
        /// </summary>
        public Uri Location { get; set; }

        /// <summary>
        /// Categorical descriptor for the type of attachment that this is.
        /// </summary>
        public string AttachmentType { get; set; }
    }
}
