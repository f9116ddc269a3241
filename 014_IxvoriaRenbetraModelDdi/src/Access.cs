/*
 * Models three access-related items: access terms, lifecycle events and authorization sources.
 * Each carries multilingual text, code values and references to agents or organizations. Each type
 * lists the items it references through GetChildren. ReplaceChild and RemoveChild swap or drop a
 * referenced item matched by its IdentifierTriple and return how many references changed. Setters
 * return early on an unchanged value and otherwise raise property-changed notifications.
 * WatchProperties registers members for change tracking unless DisableChangeTracking is set. Each
 * DisplayLabel returns the first non-empty candidate from a fixed fallback order.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
  // Fields
  public class Access : IdentifiableBase, IDescribable
  {
    /// <summary>
    /// Holds the access-type code; it is set only through TypeOfAccess so that the new value is
    /// also registered for tracking.
    /// </summary>
    private CodeValue TypeOfAccessField;
    private Agent contactOrganization;

    // Properties
    public virtual MultilingualString ItemName
    {
      get { return ItemNameField; }
    }

    /// <summary>
    /// These multilingual text properties have no setter, so callers change their content in place
    /// on the instance created with the object.
    /// </summary>
    public MultilingualString Label
    {
      get { return LabelField; }
    }

    public virtual MultilingualString Description
    {
      get { return DescriptionField; }
    }

    [NoDiff]
    public string DisplayLabel
    {
      // Fallback order, for example: ItemName "Q1" with Label "Open" gives "Q1 - Open"; only Label
      // "Open" gives "Open"; only ItemName gives "Q1"; with both empty, the user-assigned
      // identifier is used, and otherwise the literal "Access".
      get
      {
        if (!string.IsNullOrEmpty(Label.Best) && !string.IsNullOrEmpty(ItemName.Best))
        {
          return string.Format("{0} - {1}", ItemName.Best, Label.Best);
        }

        if (!string.IsNullOrEmpty(Label.Best))
        {
          return Label.Best;
        }

        if (!string.IsNullOrEmpty(ItemName.Best))
        {
          return ItemName.Best;
        }

        // The identifier is looked up by its type name "Renbetra:UserAssignedId"; the lookup runs
        // once for the null test and again to read Identifier.
        if (UserIds.GetUserId("Renbetra:UserAssignedId") != null)
        {
          return UserIds.GetUserId("Renbetra:UserAssignedId").Identifier;
        }

        return "Access";
      }
    }

    public CodeValue TypeOfAccess
    {
      get { return TypeOfAccessField; }
      // Returns early when the value is unchanged, so no notification is raised and nothing is
      // re-watched.
      set
      {
        if (Equals(TypeOfAccessField, value))
        {
          return;
        }

        TypeOfAccessField = value;
        RaisePropertyChanged("TypeOfAccess");
        // Registers the newly assigned CodeValue for tracking, because WatchProperties registered
        // only the instance present when tracking started.
        WatchProperty(TypeOfAccess, "TypeOfAccess");
      }
    }

    /// <summary>
    /// Get-only collection created with the object; WatchProperties propagates changes from its
    /// elements.
    /// </summary>
    public ObservableCollection<AccessPermission> AccessPermissions { get; } = new ObservableCollection<AccessPermission>();
    public MultilingualString ConfidentialityStatement
    {
      get { return ConfidentialityStatementField; }
    }

    public MultilingualString Restrictions
    {
      get { return RestrictionsField; }
    }

    public MultilingualString CitationRequirement
    {
      get { return CitationRequirementField; }
    }

    public MultilingualString DepositRequirement
    {
      get { return DepositRequirementField; }
    }

    public MultilingualString AccessConditions
    {
      get { return AccessConditionsField; }
    }

    public MultilingualString Disclaimer
    {
      get { return DisclaimerField; }
    }

    public Agent ContactOrganization
    {
      get { return contactOrganization; }
      set
      {
        if (Equals(contactOrganization, value))
        {
          return;
        }

        contactOrganization = value;
        RaisePropertyChanged("ContactOrganization");
      }
    }

    // Methods
    public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
    {
      // Only Organization or Individual children are considered, and only when the current
      // contact's CompositeId equals toReplace and the child really is an Agent. The result is
      // therefore 0 or 1, for example 1 when the contact with id X is replaced by a new
      // organization.
      if (child == null)
      {
        throw new ArgumentNullException("child");
      }

      var num = 0;
      if (child.ItemType == DdiItemType.Organization || child.ItemType == DdiItemType.Individual)
      {
        if (ContactOrganization != null && ContactOrganization.CompositeId == toReplace)
        {
          var agent = child as Agent;
          if (agent != null)
          {
            // Assigning through the property raises the ContactOrganization change notification.
            ContactOrganization = agent;
            num++;
          }
        }
      }

      return num;
    }

    public override ChildItemCollection GetChildren()
    {
      // Returns the base list extended with the contact organization, which is added only when one
      // is set.
      var items = base.GetChildren();
      if (ContactOrganization != null)
      {
        items.Add(ContactOrganization);
      }

      return items;
    }

    public override int RemoveChild(IdentifierTriple child)
    {
      if (child == null)
      {
        throw new ArgumentNullException("child");
      }

      var num = 0;
      // A match clears the reference through the setter, so a notification is raised and 1 is
      // returned; otherwise the result is 0.
      if (ContactOrganization != null && ContactOrganization.CompositeId == child)
      {
        ContactOrganization = null;
        num++;
      }

      return num;
    }

    protected override void WatchProperties()
    {
      // With tracking disabled nothing is registered, not even by the base class, since the base
      // call comes after this return.
      if (DisableChangeTracking)
      {
        return;
      }

      WatchProperty(ItemName, "ItemName");
      WatchProperty(Label, "Label");
      WatchProperty(Description, "Description");
      WatchProperty(ConfidentialityStatement, "ConfidentialityStatement");
      WatchProperty(Restrictions, "Restrictions");
      WatchProperty(CitationRequirement, "CitationRequirement");
      WatchProperty(DepositRequirement, "DepositRequirement");
      WatchProperty(AccessConditions, "AccessConditions");
      WatchProperty(Disclaimer, "Disclaimer");
      WatchProperty(TypeOfAccess, "TypeOfAccess");
      // AccessPermissions is registered with PropagateChildChanges; the text members and
      // TypeOfAccess use WatchProperty.
      PropagateChildChanges(AccessPermissions, "AccessPermissions");
      base.WatchProperties();
    }

    private MultilingualString ItemNameField = new MultilingualString();
    private MultilingualString LabelField = new MultilingualString();
    /// <summary>
    /// Description is the only text field of Access that has SupportsFormatting turned on.
    /// </summary>
    private MultilingualString DescriptionField = new MultilingualString {SupportsFormatting = true};
    private MultilingualString ConfidentialityStatementField = new MultilingualString();
    private MultilingualString RestrictionsField = new MultilingualString();
    private MultilingualString CitationRequirementField = new MultilingualString();
    private MultilingualString DepositRequirementField = new MultilingualString();
    private MultilingualString AccessConditionsField = new MultilingualString();
    private MultilingualString DisclaimerField = new MultilingualString();
  }

  /// <summary>
  /// A lifecycle event with a type code, a date, responsible agencies and a label and description;
  /// its DisplayLabel is just the label's best text, with no fallback.
  /// </summary>
  public class LifecycleEvent : IdentifiableBase
  {
    // Fields
    private CodeValue eventType;

    // Properties
    public string DisplayLabel { get { return Label.Best; } }

    public MultilingualString Label { get { return LabelField; } }

    public CodeValue EventType
    {
      get { return eventType; }

      set
      {
        if (Equals(eventType, value))
        {
          return;
        }

        eventType = value;
        RaisePropertyChanged("EventType");
        // Registers the new event-type value for tracking, as TypeOfAccess does in Access.
        WatchProperty(EventType, "EventType");
      }
    }

    public ObservableCollection<Agent> ResponsibleAgencies { get; } = new ObservableCollection<Agent>();
    public DateSpecification EventDate
    {
      get { return eventDate; }
      // Unlike EventType, this setter does not call WatchProperty on the new DateSpecification.
      set
      {
        if (Equals(eventDate, value))
        {
          return;
        }

        eventDate = value;
        RaisePropertyChanged("EventDate");
      }
    }

    public virtual MultilingualString Description
    {
      get { return DescriptionField; }
    }

    // Methods
    public override ChildItemCollection GetChildren()
    {
      var items = base.GetChildren();
      // Responsible agencies are merged after the base children.
      items.Merge(ResponsibleAgencies);
      return items;
    }

    public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
    {
      if (child == null)
      {
        throw new ArgumentNullException("child");
      }

      // The base result comes first; agencies are searched only when the child is an Organization
      // or Individual, and both counts are summed.
      var num = base.ReplaceChild(toReplace, child);
      if (child.ItemType == DdiItemType.Organization || child.ItemType == DdiItemType.Individual)
      {
        num += ResponsibleAgencies.ReplaceChild(toReplace, child);
      }

      return num;
    }

    public override int RemoveChild(IdentifierTriple child)
    {
      if (child == null)
      {
        throw new ArgumentNullException("child");
      }

      // The total is the count removed by the base plus the matches removed from
      // ResponsibleAgencies.
      return base.RemoveChild(child) + RemoveChildHelper(child, ResponsibleAgencies);
    }

    protected override void WatchProperties()
    {
      if (DisableChangeTracking)
      {
        return;
      }

      WatchProperty(Label, "Label");
      WatchProperty(EventType, "EventType");
      WatchProperty(EventDate, "EventDate");
      WatchCollection(ResponsibleAgencies, "ResponsibleAgencies");
      WatchProperty(Description, "Description");
      base.WatchProperties();
    }

    private MultilingualString LabelField = new MultilingualString();

    private DateSpecification eventDate = new DateSpecification();

    private MultilingualString DescriptionField = new MultilingualString {SupportsFormatting = true};
  }

  /// <summary>
  /// An authorization record that derives from NotificationObject rather than an identifiable base.
  /// Its GetChildren, ReplaceChild and RemoveChild are plain methods, not overrides.
  /// </summary>
  public class AuthorizationSource : NotificationObject
  {
    // Fields
    private string legalMandate;

    // Properties
    public Date AuthorizationDate
    {
      get { return authorizationDate; }
      set
      {
        if (Equals(authorizationDate, value))
        {
          return;
        }

        authorizationDate = value;
        RaisePropertyChanged("AuthorizationDate");
      }
    }

    public ObservableCollection<Organization> AuthorizingAgencies
    {
      get { return authorizingAgencies; }
      set
      {
        if (Equals(authorizingAgencies, value))
        {
          return;
        }

        authorizingAgencies = value;
        // DisplayLabel is derived from the first agency, so replacing the collection also notifies
        // DisplayLabel.
        RaisePropertyChanged("DisplayLabel");
        RaisePropertyChanged("AuthorizingAgencies");
      }
    }

    public string LegalMandate
    {
      get { return legalMandate; }
      set
      {
        // The comparison is ordinal, so a change in letter case alone counts as a change and is
        // notified.
        if (string.Equals(legalMandate, value, StringComparison.Ordinal))
        {
          return;
        }

        legalMandate = value;
        // DisplayLabel falls back to LegalMandate, so it is notified alongside it.
        RaisePropertyChanged("DisplayLabel");
        RaisePropertyChanged("LegalMandate");
      }
    }

    public MultilingualString StatementOfAuthorization { get; } = new MultilingualString();

    // Methods
    public ChildItemCollection GetChildren()
    {
      var items = new ChildItemCollection(null);
      items.Merge(AuthorizingAgencies);
      return items;
    }

    public int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
    {
      if (child == null)
      {
        throw new ArgumentNullException("child");
      }

      var num = 0;
      // Only Organization children are matched, because the collection holds Organization items.
      if (child.ItemType == DdiItemType.Organization)
      {
        num += AuthorizingAgencies.ReplaceChild(toReplace, child);
      }

      return num;
    }

    public int RemoveChild(IdentifierTriple child)
    {
      if (child == null)
      {
        throw new ArgumentNullException("child");
      }

      var num = 0;
      // Removes every matching entry and skips null entries. After RemoveAt, the following element
      // shifts into index i, and i is stepped back so that element is checked next. For example,
      // [A, A, B] with A removed becomes [B] and returns 2.
      for (var i = 0; i < AuthorizingAgencies.Count; i++)
      {
        var organization = AuthorizingAgencies[i];
        if (organization != null && organization.CompositeId.Equals(child))
        {
          AuthorizingAgencies.RemoveAt(i);
          i--;
          num++;
        }
      }

      return num;
    }
    
    public string DisplayLabel
    {
      get
      {
        // Uses the first agency's name when that agency exists and its name is not empty.
        // Otherwise it uses LegalMandate when that is not blank, and otherwise the literal
        // "Authorization Source".
        var organization = AuthorizingAgencies.FirstOrDefault();
        if (organization != null && !organization.ItemName.IsEmpty)
        {
          return organization.ItemName.Best;
        }

        if (!string.IsNullOrWhiteSpace(LegalMandate))
        {
          return LegalMandate;
        }

        return "Authorization Source";
      }
    }

    protected override void WatchProperties()
    {
      // Reads the static DisableChangeTracking flag through VersionableBase, since this class does
      // not derive from it.
      if (VersionableBase.DisableChangeTracking)
      {
        return;
      }

      WatchProperty(AuthorizationDate, "AuthorizationDate");
      WatchCollection(AuthorizingAgencies, "AuthorizingAgencies");
      WatchProperty(StatementOfAuthorization, "StatementOfAuthorization");
      base.WatchProperties();
    }

    private Date authorizationDate = new Date();
    private ObservableCollection<Organization> authorizingAgencies = new ObservableCollection<Organization>();
  }
}
