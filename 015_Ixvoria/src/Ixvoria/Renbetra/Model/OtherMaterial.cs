using System;
using System.ComponentModel;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;
using Ixvoria.Renbetra.Model.Utility;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace Ixvoria.Renbetra.Model
{
    /// <summary>
    /// A Supplemental Material item is something other than a Datum or a Logical Record.
    /// It can be an image, a codebook, a question diagram, a webpage, or similar items.
    /// </summary>
    public class OtherMaterial : VersionableBase, IDublinCoreDescribable, IHasCustomFields
    {
        #region Fields
        /// <summary>
        /// This field only records the flag. Nothing in this class reads it.
        /// </summary>
        private bool populatedEmbededFromParent;
        private CodeValue materialType;
        private string mimeType;
        private Uri urlReference;
        private Uri urnReference;  
        private DublinCore DublinCoreMetadataField;
        private long? sizeInBytes;        
        private MultilingualString descriptionField = new MultilingualString { SupportsFormatting = true };

        #endregion

        #region Properties
        /// <summary>
        /// Specifies that the material type, url link, or urn reference were copied from the parent item.
        /// </summary>
        public bool PopulatedEmbededFromParent
        {
            get
            {
                return populatedEmbededFromParent;
            }
            set
            {
                if (this.populatedEmbededFromParent == value)
                    return;
                this.populatedEmbededFromParent = value;
                this.RaisePropertyChanged("PopulatedEmbededFromParent");
            }
        }
        
        /// <summary>
        /// Specifies the type of material.
        /// </summary>
        /// <remarks>
        /// This is usually a code value to the “MaterialTypeCode” controlled vocabulary. It would typically
        /// be set by writing a value such as “cls”:
        /// <code>
        ///     otherMaterial.MaterialType = "cls";
        /// </code>
        /// </remarks>
        public CodeValue MaterialType
        {
            get
            {
                return materialType;
            }
            set
            {
                if (object.Equals(materialType, value))
                    return;
                materialType = value;
                this.RaisePropertyChanged("MaterialType");
            }
        }

        /// <summary>
        /// Specifies the Mime Type for the referenced material.
        /// </summary>
        public string MimeType
        {
            get
            {
                return mimeType;
            }
            set
            {
                if (String.Equals(this.mimeType, value, StringComparison.Ordinal))
                    return;
                this.mimeType = value;
                this.OnPropertyChanged("MimeType");
            }
        }

        /// <summary>
        /// Specifies a URL that is either an indirect reference to the online location of the document or a direct reference
        /// that resolves to a local file of the document.
        /// </summary>
        /// <remarks>
        /// This is typically only used to build a download script. A document instance can have either a URN, URL, or
        /// both.
        /// </remarks>
        public Uri UrlReference
        {
            get
            {
                return urlReference;
            }
            set
            {
                if (urlReference == value)
                    return;
                urlReference = value;
                OnPropertyChanged("UrlReference");
            }
        }

        /// <summary>
        /// Specifies a URN that is the indirect reference to the online location of the document.
        /// </summary>
        public Uri UrnReference
        {
            get
            {
                return urnReference;
            }
            set
            {
                if (urnReference == value)
                    return;
                urnReference = value;
                OnPropertyChanged("UrnReference");
            }
        }
        
        /// <summary>
        /// Provides Dublin Core metadata.
        /// </summary>
        public DublinCore DublinCoreMetadata
        {
            get
            {
                return DublinCoreMetadataField;
            }
            set
            {
                if (object.Equals(DublinCoreMetadataField, value))
                    return;
                DublinCoreMetadataField = value;
                // Handlers are attached to the new DublinCore object, but none are detached from
                // the replaced one. Events from an old instance can still reach this item.
                if (this.DublinCoreMetadata != null && !VersionableBase.DisableChangeTracking)
                {
                    this.DublinCoreMetadata.PropertyChanged += (s, e) =>
                    {
                        this.OnPropertyChanged("DublinCoreMetadata");
                        // DisplayLabel is computed from the Dublin Core title, so any Dublin Core
                        // change also announces a DisplayLabel change.
                        this.OnPropertyChanged("DisplayLabel");
                    };
                }
                this.OnPropertyChanged("DublinCoreMetadata");
                this.OnPropertyChanged("DisplayLabel");
            }
        }

        /// <summary>
        /// Specifies the file's computed size in bytes.
        /// </summary>
        public long? SizeInBytes
        {
            get
            {
                return sizeInBytes;
            }
            set
            {
                if (System.Nullable.Equals(this.sizeInBytes, value))
                    return;
                this.sizeInBytes = value;
                this.OnPropertyChanged("SizeInBytes");
            }
        }

        /// <summary>
        /// Specifies the item type for supplemental material.
        /// </summary>
        public override Guid ItemType
        {
            get
            {
                return OtherMaterialItemType;
            }
        }
        /// <summary>
        /// Specifies the item type for supplemental material.
        /// </summary>
        public static Guid OtherMaterialItemType
        {
            get
            {
                // The Guid is constant, so every call returns an equal value. Code may compare
                // item types directly against it.
                return new Guid("EACCE1D3-011D-4980-BD4D-6CCFB9161B43");
            }
        }

        /// <summary>
        /// Specifies the multilingual description of the supplemental material item.
        /// </summary>
        /// <remarks>
        /// Supplemental material descriptions can allow well-formed HTML content.
        /// </remarks>
        public virtual MultilingualString Description
        {
            get
            {
                return descriptionField;
            }
        }

        /// <summary>
        /// Provides the Dublin Core Title for the item.
        /// </summary>
        [NoDiff] // Prevent some false positives in reference calculations
        public override string DisplayLabel
        {
            get
            {
                // The title's Best value is used. A null Title on a present DublinCore object
                // would throw here.
                if (this.DublinCoreMetadata != null)
                {
                    return this.DublinCoreMetadata.Title.Best;
                }
                return string.Empty;
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new OtherMaterial item.
        /// </summary>
        public OtherMaterial()
        {
            // This goes through the setter, which attaches a change handler when tracking is
            // enabled.
            DublinCoreMetadata = new DublinCore();

            if (!VersionableBase.DisableChangeTracking)
            {
                // This attaches a second handler in addition to the one the setter already added,
                // so each Dublin Core change raises the two notifications twice.
                DublinCoreMetadata.PropertyChanged += (s, e) =>
                {
                    OnPropertyChanged("DublinCoreMetadata");
                    OnPropertyChanged("DisplayLabel");
                };
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Provides a collection of the children for the item.
        /// </summary>
        /// <remarks>
        /// The “children” of this item include the things that are directly referenced by it, and
        /// does not include any references from Reference Collections. 
        /// This method returns explicit children available. For Item-type specific
        /// children that are implicitly known, use
        /// GetKnownChildren instead.
        /// </remarks>
        /// <returns></returns>
        public override ChildItemCollection GetChildren()
        {
            var toReturn = base.GetChildren();
            var dc = DublinCoreMetadata.GetChildren(this);
            foreach (var item in dc)
            {
                toReturn.Add(item);
            }
            return toReturn;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null) { throw new ArgumentNullException("child"); }

            // References held in custom fields and in Dublin Core metadata are both removed. The
            // counts are added together.
            return base.RemoveChild(child) + DublinCoreMetadata.RemoveChild(child);
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            // There is no null check on child here. The base ReplaceChild throws first when child
            // is null.
            return base.ReplaceChild(toReplace, child) + DublinCoreMetadata.ReplaceChild(toReplace, child);
        }

        protected override void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking) return;
            // At this point DublinCoreMetadata is still null, because the constructor body has not
            // run yet, so WatchProperty returns without attaching anything.
            this.WatchProperty(DublinCoreMetadata, "DublinCoreMetadata");
            base.WatchProperties();
        }
        #endregion
    }
}
