/*
 * Extends a logical record and a record relationship with version and identity fields, publication
 * state, descriptive images, other material, and child handling for traversal. Every setter
 * returns early when the new value equals the stored one, so change notifications fire only on
 * real changes. Setting IsDirty to true also clears IsPublished. The child methods start from the
 * base class result and then add the items this class holds. RemoveChild and ReplaceChild return
 * the base count plus one for each slot changed here. Accept always pairs BeginVisitItem with
 * EndVisitItem and visits children in between only when IsPopulated is true.
 */
namespace Ixvoria.Renbetra.Model.Ddi.Compat;

using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;

/// <summary>
/// Logical record that holds case identifier variables, record variables, variable schemes and at
/// most one NCube, and exposes them as children.
/// </summary>
public class Ddi31LogicalRecord : LogicalRecord, IVisitable, IVersionable, IIdentifiable, IHasCustomFields
{
    /// <summary>
    /// AddChild and ReplaceChild pick their branch from a child's ItemType, so this fixed value is
    /// what other containers see when they handle this record.
    /// </summary>
    public Guid ItemType => DdiItemType.LogicalRecord;

    /// <summary>
    /// Both flags start true, so Accept descends into the children of a newly constructed record
    /// without any further setup.
    /// </summary>
    bool ChildrenDereferencedField = true;
    bool IsPopulatedField = true;
    /// <summary>
    /// Version starts at 1, and VersionDate is taken in UTC when the object is constructed, not
    /// when it is saved.
    /// </summary>
    long VersionField = 1;
    DateTime VersionDateField = DateTime.UtcNow;

    public Ddi31LogicalRecord() : base() { }

    #region IVersionable interface

    BasedOn basedOn;
    public BasedOn BasedOn
    {
        get { return this.basedOn; }
        set
        {
            // object.Equals treats two nulls as equal, so assigning null over null raises no
            // notification.
            if (object.Equals(this.basedOn, value)) return;
            this.basedOn = value;
            this.RaisePropertyChanged(nameof(this.BasedOn));
        }
    }

    TypedIdTriple succeededBy;
    public TypedIdTriple SucceededBy
    {
        get { return this.succeededBy; }
        set
        {
            if (this.succeededBy == value) return;
            this.succeededBy = value;
            this.RaisePropertyChanged(nameof(this.SucceededBy));
        }
    }

    /// <summary>
    /// A new collection is built on each read, so adding to the returned collection does not change
    /// the record. Only other materials whose UrlReference is absolute and uses
    /// Attachment.RepositoryScheme become attachments. For example, a relative URI is skipped
    /// before Scheme is read, which matters because Uri.Scheme throws on relative URIs.
    /// </summary>
    public virtual ObservableCollection<Attachment> Attachments
    {
        get
        {
            ObservableCollection<Attachment> attachments = [];
            foreach (OtherMaterial material in this.OtherMaterials)
            {
                if (material.UrlReference is not null
                    && material.UrlReference.IsAbsoluteUri
                    && material.UrlReference.Scheme == Attachment.RepositoryScheme)
                {
                    var att = new Attachment
                    {
                        Location = material.UrlReference,
                        AttachmentType = Attachment.AttachmentTypeOtherMaterial
                    };
                    attachments.Add(att);
                }
            }
            return attachments;
        }
    }

    bool IsDirtyField;
    /// <summary>
    /// Marking the item dirty unpublishes it: a published record set to IsDirty = true ends with
    /// IsPublished = false, and both changes are announced. Setting IsDirty back to false does not
    /// restore IsPublished.
    /// </summary>
    public virtual bool IsDirty
    {
        get => this.IsDirtyField;
        set
        {
            if (this.IsDirtyField == value) return;
            this.IsDirtyField = value;
            this.RaisePropertyChanged(nameof(this.IsDirty));

            // Clear published when set to dirty.
            if (value && this.IsPublished) this.IsPublished = false;
        }
    }

    bool isPublished;
    public bool IsPublished
    {
        get => this.isPublished;
        set
        {
            if (this.isPublished == value) return;
            this.isPublished = value;
            this.RaisePropertyChanged(nameof(this.IsPublished));
        }
    }

    #endregion

    #region IIdentifiable interface

    public bool ChildrenDereferenced
    {
        get => this.ChildrenDereferencedField;
        set
        {
            if (this.ChildrenDereferencedField == value) return;
            this.ChildrenDereferencedField = value;
            OnPropertyChanged(nameof(this.ChildrenDereferenced));
        }
    }

    public bool IsPopulated
    {
        get => this.IsPopulatedField;
        set
        {
            if (this.IsPopulatedField == value) return;
            this.IsPopulatedField = value;
            OnPropertyChanged(nameof(this.IsPopulated));
        }
    }

    /// <summary>
    /// CompositeId is derived from Version, so listeners bound to the composite id are notified as
    /// well as those bound to Version.
    /// </summary>
    public long Version
    {
        get => this.VersionField;
        set
        {
            if (this.VersionField == value) return;
            this.VersionField = value;
            this.RaisePropertyChanged(nameof(this.CompositeId));
            OnPropertyChanged(nameof(this.Version));
        }
    }

    public DateTime VersionDate
    {
        get => this.VersionDateField;
        set
        {
            // DateTime.Equals compares ticks only and ignores Kind, so the same ticks with a
            // different Kind count as unchanged.
            if (DateTime.Equals(this.VersionDateField, value)) return;
            this.VersionDateField = value;
            OnPropertyChanged(nameof(this.VersionDate));
        }
    }

    string? versionResponsibility;
    public string? VersionResponsibility
    {
        get => this.versionResponsibility;
        set
        {
            // The comparison is ordinal and case-sensitive, so changing only letter case counts as
            // a change; null compared with null counts as equal.
            if (string.Equals(this.versionResponsibility, value, StringComparison.Ordinal)) return;
            this.versionResponsibility = value;
            OnPropertyChanged(nameof(this.VersionResponsibility));
        }
    }

    MultilingualString versionRationale = new();
    public MultilingualString VersionRationale
    {
        get => this.versionRationale;
        set
        {
            if (object.Equals(this.versionRationale, value)) return;
            this.versionRationale = value;
            OnPropertyChanged(nameof(this.VersionRationale));
        }
    }

    /// <summary>
    /// The composite id is rebuilt on each read from Identifier, Version and AgencyId, and it is
    /// hidden from designer serialization so that it is not stored apart from those parts. The
    /// setter writes all three parts. If Version differs, the Version setter raises a CompositeId
    /// notification before the final one at the end of this setter.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IdentifierTriple CompositeId
    {
        get => new(this.Identifier, this.Version, this.AgencyId);
        set
        {
            if (this.CompositeId == value) return;
            if (value == null) throw new ArgumentNullException(nameof(value));

            this.Identifier = value.Item1;
            this.Version = value.Item2;
            this.AgencyId = value.Item3;
            OnPropertyChanged(nameof(this.CompositeId));
        }
    }

    #endregion

    #region IDescribable interface

    /// <summary>
    /// This collection has no setter and lives as long as the object, so callers change it in
    /// place. Attachments is derived from it on each read.
    /// </summary>
    private ObservableCollection<OtherMaterial> otherMaterialField = [];
    public ObservableCollection<OtherMaterial> OtherMaterials => this.otherMaterialField;

    Uri? thumbnailImageUri = null;
    public Uri? ThumbnailImageUri
    {
        get => this.thumbnailImageUri;
        set
        {
            if (this.thumbnailImageUri == value) return;
            this.thumbnailImageUri = value;
            this.RaisePropertyChanged(nameof(this.ThumbnailImageUri));
        }
    }

    Uri? bannerImageUri = null;
    public Uri? BannerImageUri
    {
        get => this.bannerImageUri;
        set
        {
            if (this.bannerImageUri == value) return;
            this.bannerImageUri = value;
            this.RaisePropertyChanged(nameof(this.BannerImageUri));
        }
    }

    #endregion

    /// <summary>
    /// Starts from the base children, then appends case identifiers, record variables, variable
    /// schemes and the NCube when one is set. A variable that sits in both CaseIdentifiers and
    /// VariablesInRecord is added once for each collection.
    /// </summary>
    public override ChildItemCollection GetChildren()
    {
        var children = base.GetChildren();

        foreach (Variable caseIdVar in this.CaseIdentifiers)
        {
            children.Add(caseIdVar);
        }

        foreach (Variable var in this.VariablesInRecord)
        {
            children.Add(var);
        }

        foreach (VariableScheme scheme in this.VariableSchemesInRecord)
        {
            children.Add(scheme);
        }

        if (this.NCubeInRecord is not null)
        {
            children.Add(this.NCubeInRecord);
        }

        return children;
    }

    /// <summary>
    /// A null child throws. Otherwise the child is routed by ItemType: a Variable always goes to
    /// VariablesInRecord and never to CaseIdentifiers, a VariableScheme is appended, and an NCube
    /// replaces any current NCubeInRecord. Any other type is ignored without error.
    /// </summary>
    public override void AddChild(IVersionable child)
    {
        if (child is null)
        {
            throw new ArgumentNullException(nameof(child));
        }

        if (child.ItemType == DdiItemType.Variable)
        {
            var var = child as Variable;
            if (var is not null)
            {
                this.VariablesInRecord.Add(var);
            }
        }
        else if (child.ItemType == DdiItemType.VariableScheme)
        {
            var scheme = child as VariableScheme;
            if (scheme is not null)
            {
                this.VariableSchemesInRecord.Add(scheme);
            }
        }
        else if (child.ItemType == DdiItemType.NCube)
        {
            // The as cast yields null when the object is not an NCube, and that null is then
            // stored.
            this.NCubeInRecord = child as NCube;
        }
    }

    /// <summary>
    /// The null check comes before the base call, so a null id never reaches the base class. The
    /// result is the base count plus the number of matches that the helper removes from the three
    /// record collections.
    /// </summary>
    public override int RemoveChild(IdentifierTriple child)
    {
        if (child is null)
        {
            throw new ArgumentNullException(nameof(child));
        }
        int rtnValue = base.RemoveChild(child);
        rtnValue += IdentifiableBase.RemoveChildHelper(child,
            this.VariablesInRecord,
            this.VariableSchemesInRecord,
            this.CaseIdentifiers);
        return rtnValue;
    }

    /// <summary>
    /// Only child is checked for null here. Every slot whose CompositeId equals toReplace is
    /// overwritten and counted. For example, if base returns 0 and a variable sits in both
    /// CaseIdentifiers and VariablesInRecord, the method returns 2.
    /// </summary>
    public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
    {
        if (child is null)
        {
            throw new ArgumentNullException(nameof(child));
        }

        var rtnValue = base.ReplaceChild(toReplace, child);

        if (child.ItemType == DdiItemType.Variable)
        {
            var var = child as Variable;
            if (var is not null)
            {
                // Indexed loops write back into the same slot, so each list keeps its order and
                // count.
                for (int i = 0; i < this.CaseIdentifiers.Count; i++)
                {
                    if (this.CaseIdentifiers[i].CompositeId == toReplace)
                    {
                        this.CaseIdentifiers[i] = var;
                        rtnValue++;
                    }
                }
                for (int i = 0; i < this.VariablesInRecord.Count; i++)
                {
                    if (this.VariablesInRecord[i].CompositeId == toReplace)
                    {
                        this.VariablesInRecord[i] = var;
                        rtnValue++;
                    }
                }
            }
        }
        else if (child.ItemType == DdiItemType.VariableScheme)
        {
            var scheme = child as VariableScheme;
            if (scheme is not null)
            {
                for (int i = 0; i < this.VariableSchemesInRecord.Count; i++)
                {
                    if (this.VariableSchemesInRecord[i].CompositeId == toReplace)
                    {
                        this.VariableSchemesInRecord[i] = scheme;
                        rtnValue++;
                    }
                }
            }
        }
        else if (child.ItemType == DdiItemType.NCube && this.NCubeInRecord is not null &&
            this.NCubeInRecord.CompositeId == toReplace)
        {
            this.NCubeInRecord = child as NCube;
            rtnValue++;
        }
        return rtnValue;
    }

    #region IVersionableGroup interface

    /// <summary>
    /// A new two-element collection is built on each read.
    /// </summary>
    public override Collection<Guid> ChildTypesAccepted => [DdiItemType.Variable, DdiItemType.NCube];

    #endregion

    #region IVisitable Interface

    /// <summary>
    /// Children are visited in the same order that GetChildren appends them, after the base
    /// children: case identifiers, variables, schemes, then the NCube.
    /// </summary>
    public override void Accept(IVersionableVisitor visitor)
    {
        visitor.BeginVisitItem(this);
        if (this.IsPopulated)
        {
            foreach (Variable var in this.CaseIdentifiers)
            {
                var.Accept(visitor);
            }
            foreach (Variable var in this.VariablesInRecord)
            {
                var.Accept(visitor);
            }
            foreach (VariableScheme scheme in this.VariableSchemesInRecord)
            {
                scheme.Accept(visitor);
            }
            if (this.NCubeInRecord is not null)
            {
                this.NCubeInRecord.Accept(visitor);
            }
        }
        visitor.EndVisitItem(this);
    }

    #endregion
}

/// <summary>
/// Relationship between a source and a target logical record and their linking variables, with the
/// same version, identity and publication members as the record class.
/// </summary>
public class Ddi31RecordRelationship : RecordRelationship, IVisitable, IVersionable, IIdentifiable, IHasCustomFields
{
    public Guid ItemType => DdiItemType.RecordRelationship;

    bool ChildrenDereferencedField = true;
    bool IsPopulatedField = true;
    long VersionField = 1;
    DateTime VersionDateField = DateTime.UtcNow;

    /// <summary>
    /// Backing field for the typed TargetRecord, which hides the base property with new. Code that
    /// reaches this object through the base type reads the base member, not this field.
    /// </summary>
    Ddi31LogicalRecord? TargetRecordField;

    public new Ddi31LogicalRecord? TargetRecord
    {
        get => this.TargetRecordField;
        set
        {
            // Changing the record also changes the derived TargetRecordReference, so that
            // notification is raised first.
            if (object.Equals(this.TargetRecordField, value)) return;
            this.TargetRecordField = value;
            this.RaisePropertyChanged(nameof(this.TargetRecordReference));
            OnPropertyChanged(nameof(this.TargetRecord));
        }
    }

    /// <summary>
    /// Built on each read from the target record's Identifier, Version and AgencyId, and null when
    /// no target record is set. For example, a record with Version 3 yields a triple whose version
    /// is 3.
    /// </summary>
    public override IdentifierTriple? TargetRecordReference
    {
        get
        {
            if (this.TargetRecord is null) return null;
            return new IdentifierTriple(this.TargetRecord.Identifier, this.TargetRecord.Version, this.TargetRecord.AgencyId);
        }
    }

    /// <summary>
    /// Reads SourceRecord as declared in this class, so the triple reflects the record stored in
    /// SourceRecordField.
    /// </summary>
    public override IdentifierTriple? SourceRecordReference
    {
        get
        {
            if (this.SourceRecord is null) return null;
            return new IdentifierTriple(this.SourceRecord.Identifier, this.SourceRecord.Version, this.SourceRecord.AgencyId);
        }
    }

    /// <summary>
    /// Backing field for the typed SourceRecord. Its setter raises SourceRecordReference before
    /// SourceRecord, as the target pair does.
    /// </summary>
    Ddi31LogicalRecord? SourceRecordField;
    public new Ddi31LogicalRecord? SourceRecord
    {
        get => this.SourceRecordField;
        set
        {
            if (object.Equals(this.SourceRecordField, value)) return;
            this.SourceRecordField = value;
            this.RaisePropertyChanged(nameof(this.SourceRecordReference));
            OnPropertyChanged(nameof(this.SourceRecord));
        }
    }

    #region IVersionable interface

    BasedOn basedOn;
    public BasedOn BasedOn
    {
        get { return this.basedOn; }
        set
        {
            if (object.Equals(this.basedOn, value)) return;
            this.basedOn = value;
            this.RaisePropertyChanged(nameof(this.BasedOn));
        }
    }

    TypedIdTriple succeededBy;
    public TypedIdTriple SucceededBy
    {
        get { return this.succeededBy; }
        set
        {
            if (this.succeededBy == value) return;
            this.succeededBy = value;
            this.RaisePropertyChanged(nameof(this.SucceededBy));
        }
    }

    public virtual ObservableCollection<Attachment> Attachments
    {
        get
        {
            ObservableCollection<Attachment> attachments = [];
            foreach (OtherMaterial material in this.OtherMaterials)
            {
                if (material.UrlReference is not null
                    && material.UrlReference.IsAbsoluteUri
                    && material.UrlReference.Scheme == Attachment.RepositoryScheme)
                {
                    var att = new Attachment
                    {
                        Location = material.UrlReference,
                        AttachmentType = Attachment.AttachmentTypeOtherMaterial
                    };
                    attachments.Add(att);
                }
            }
            return attachments;
        }
    }

    bool IsDirtyField;
    public virtual bool IsDirty
    {
        get => this.IsDirtyField;
        set
        {
            if (this.IsDirtyField == value) return;
            this.IsDirtyField = value;
            this.RaisePropertyChanged(nameof(this.IsDirty));

            // Clear published when set to dirty.
            if (value && this.IsPublished) this.IsPublished = false;
        }
    }

    bool isPublished;
    public bool IsPublished
    {
        get => this.isPublished;
        set
        {
            if (this.isPublished == value) return;
            this.isPublished = value;
            this.RaisePropertyChanged(nameof(this.IsPublished));
        }
    }

    #endregion

    #region IIdentifiable interface

    public bool ChildrenDereferenced
    {
        get => this.ChildrenDereferencedField;
        set
        {
            if (this.ChildrenDereferencedField == value) return;
            this.ChildrenDereferencedField = value;
            OnPropertyChanged(nameof(this.ChildrenDereferenced));
        }
    }

    public bool IsPopulated
    {
        get => this.IsPopulatedField;
        set
        {
            if (this.IsPopulatedField == value) return;
            this.IsPopulatedField = value;
            OnPropertyChanged(nameof(this.IsPopulated));
        }
    }

    public long Version
    {
        get => this.VersionField;
        set
        {
            if (this.VersionField == value) return;
            this.VersionField = value;
            this.RaisePropertyChanged(nameof(this.CompositeId));
            OnPropertyChanged(nameof(this.Version));
        }
    }

    public DateTime VersionDate
    {
        get => this.VersionDateField;
        set
        {
            if (DateTime.Equals(this.VersionDateField, value)) return;
            this.VersionDateField = value;
            OnPropertyChanged(nameof(this.VersionDate));
        }
    }

    string? versionResponsibility;
    public string? VersionResponsibility
    {
        get => this.versionResponsibility;
        set
        {
            if (string.Equals(this.versionResponsibility, value, StringComparison.Ordinal)) return;
            this.versionResponsibility = value;
            OnPropertyChanged(nameof(this.VersionResponsibility));
        }
    }

    MultilingualString versionRationale = new();
    public MultilingualString VersionRationale
    {
        get => this.versionRationale;
        set
        {
            if (object.Equals(this.versionRationale, value)) return;
            this.versionRationale = value;
            OnPropertyChanged(nameof(this.VersionRationale));
        }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IdentifierTriple CompositeId
    {
        get => new(this.Identifier, this.Version, this.AgencyId);
        set
        {
            if (this.CompositeId == value) return;
            if (value == null) throw new ArgumentNullException(nameof(value));

            this.Identifier = value.Item1;
            this.Version = value.Item2;
            this.AgencyId = value.Item3;
            OnPropertyChanged(nameof(this.CompositeId));
        }
    }

    #endregion

    #region IDescribable interface

    private ObservableCollection<OtherMaterial> otherMaterialField = [];
    public ObservableCollection<OtherMaterial> OtherMaterials => this.otherMaterialField;

    Uri? thumbnailImageUri = null;
    public Uri? ThumbnailImageUri
    {
        get => this.thumbnailImageUri;
        set
        {
            if (this.thumbnailImageUri == value) return;
            this.thumbnailImageUri = value;
            this.RaisePropertyChanged(nameof(this.ThumbnailImageUri));
        }
    }

    Uri? bannerImageUri = null;
    public Uri? BannerImageUri
    {
        get => this.bannerImageUri;
        set
        {
            if (this.bannerImageUri == value) return;
            this.bannerImageUri = value;
            this.RaisePropertyChanged(nameof(this.BannerImageUri));
        }
    }

    #endregion

    /// <summary>
    /// Only the two variables are appended to the base children; the source and target records are
    /// not returned as children.
    /// </summary>
    public override ChildItemCollection GetChildren()
    {
        var children = base.GetChildren();
        if (this.SourceVariable is not null)
        {
            children.Add(this.SourceVariable);
        }
        if (this.TargetVariable is not null)
        {
            children.Add(this.TargetVariable);
        }
        return children;
    }

    /// <summary>
    /// When SourceVariable and TargetVariable share the removed id, both are cleared and the count
    /// rises by 2.
    /// </summary>
    public override int RemoveChild(IdentifierTriple child)
    {
        if (child is null)
        {
            throw new ArgumentNullException(nameof(child));
        }
        int rtnValue = base.RemoveChild(child);

        if (this.SourceVariable is not null && this.SourceVariable.CompositeId == child)
        {
            this.SourceVariable = null;
            rtnValue++;
        }
        if (this.TargetVariable is not null && this.TargetVariable.CompositeId == child)
        {
            this.TargetVariable = null;
            rtnValue++;
        }
        return rtnValue;
    }

    /// <summary>
    /// The method returns at the first match, and source is checked before target. If both
    /// variables match toReplace and base returns 0, the method returns 1 and only SourceVariable
    /// is replaced. A child that is not a Variable leaves both fields unchanged.
    /// </summary>
    public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
    {
        if (child is null)
        {
            throw new ArgumentNullException(nameof(child));
        }

        int rtnValue = base.ReplaceChild(toReplace, child);

        if (child.ItemType == DdiItemType.Variable)
        {
            if (this.SourceVariable is not null && this.SourceVariable.CompositeId == toReplace)
            {
                Variable? var = child as Variable;
                if (var is not null)
                {
                    this.SourceVariable = var;
                    return rtnValue + 1;
                }
            }
            if (this.TargetVariable is not null && this.TargetVariable.CompositeId == toReplace)
            {
                Variable? var = child as Variable;
                if (var is not null)
                {
                    this.TargetVariable = var;
                    return rtnValue + 1;
                }
            }
        }
        return rtnValue;
    }

    /// <summary>
    /// A new empty collection is built on each read.
    /// </summary>
    public virtual Collection<Guid> ChildTypesAccepted => [];

    /// <summary>
    /// No child type is accepted, so nothing is added.
    /// </summary>
    public virtual void AddChild(IVersionable child)
    {
    }

    #region IVisitable Interface

    /// <summary>
    /// Visits the source record, source variable, target record and target variable in that order.
    /// Each record's own Accept opens and closes its own visit and walks its own children inside
    /// this one.
    /// </summary>
    public override void Accept(IVersionableVisitor visitor)
    {
        visitor.BeginVisitItem(this);
        if (this.IsPopulated)
        {
            if (this.SourceRecord is not null)
            {
                this.SourceRecord.Accept(visitor);
            }

            if (this.SourceVariable is not null)
            {
                this.SourceVariable.Accept(visitor);
            }

            if (this.TargetRecord is not null)
            {
                this.TargetRecord.Accept(visitor);
            }

            if (this.TargetVariable is not null)
            {
                this.TargetVariable.Accept(visitor);
            }
        }
        visitor.EndVisitItem(this);
    }

    #endregion
}
