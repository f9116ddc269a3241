/*
 * Contract for a versioned item that also carries identity, custom fields and visitor support
 * through the inherited interfaces. It holds dirty, populated and published flags, a version
 * number and date, a composite id, links to a basis and a successor, other materials, attachments
 * and image URIs. Its child items can be listed, added, removed or replaced, and
 * ChildTypesAccepted lists the child type GUIDs. Json.NET leaves out IsDirty, ChildrenDereferenced
 * and ChildTypesAccepted because they are marked JsonIgnore.
 */
using System;
using System.ComponentModel;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model
{
    public interface IVersionable : IIdentifiable, IHasCustomFields, IVisitable
    {
        [JsonIgnore]
        bool IsDirty { get; set; }

        bool IsPopulated { get; set; }

        bool IsPublished { get; set; }

        [JsonIgnore]
        bool ChildrenDereferenced { get; set; }

        long Version { get; set; }

        DateTime VersionDate { get; set; }

        /// <summary>
        /// Hidden keeps the Windows Forms designer from writing CompositeId into generated code.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        IdentifierTriple CompositeId { get; set; }

        ObservableCollection<OtherMaterial> OtherMaterials { get; }

        ObservableCollection<Attachment> Attachments { get; }

        BasedOn BasedOn { get; set; }

        TypedIdTriple SucceededBy { get; set; }

        string VersionResponsibility { get; set; }

        MultilingualString VersionRationale { get; }

        Uri ThumbnailImageUri { get; set; }

        Uri BannerImageUri { get; set; }

        ChildItemCollection GetChildren();

        Guid ItemType { get; }

        void AddChild(IVersionable child);

        int RemoveChild(IdentifierTriple child);

        int ReplaceChild(IdentifierTriple toReplace, IVersionable child);

        [JsonIgnore]
        Collection<Guid> ChildTypesAccepted { get; }
    }
}
