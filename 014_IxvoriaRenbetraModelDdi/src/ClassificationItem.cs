/*
 * Represents one item of a classification: a code value, validity flags and dates, inclusion and
 * exclusion notes, and references to concepts, other items, a parent item and case laws.
 * GetChildren exposes the referenced concepts and items to the rest of the model. ReplaceChild and
 * RemoveChild walk the same references, and each returns how many references it changed. Setters
 * raise change notifications only when the value differs, and WatchProperties registers texts,
 * dates and collections for tracking unless tracking is disabled.
 */
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi;

public class ClassificationItem : DescribableBase, IVisitable
{
	private string _value;
	private bool _isGenerated;
	/// <summary>
	/// New items start out valid, so IsValid becomes false only when it is set explicitly.
	/// </summary>
	private bool _isValid = true;
	private Date _validFrom;
	private Date _validTo;
	private ClassificationItem _parent;

	public override Guid ItemType
	{
		get { return DdiItemType.ClassificationItem; }
	}

	public string Value
	{
		get
		{
			return _value;
		}
		set
		{
			// Ordinal comparison means values that differ only in case still count as a change and
			// raise a notification.
			if (string.Equals(_value, value, StringComparison.Ordinal))
			{
				return;
			}

			_value = value;
			RaisePropertyChanged(nameof(this.Value));
		}
	}

	public bool IsGenerated
	{
		get
		{
			return _isGenerated;
		}
		set
		{
			if (_isGenerated == value)
			{
				return;
			}

			_isGenerated = value;
			RaisePropertyChanged(nameof(this.IsGenerated));
		}
	}

	public bool IsValid
	{
		get
		{
			return _isValid;
		}
		set
		{
			if (_isValid == value)
			{
				return;
			}

			_isValid = value;
			RaisePropertyChanged(nameof(this.IsValid));
		}
	}

	public Date ValidFrom
	{
		get
		{
			return _validFrom;
		}
		set
		{
			if (Equals(_validFrom, value))
			{
				return;
			}

			_validFrom = value;
			RaisePropertyChanged(nameof(this.ValidFrom));
			// Registers the replacement date for tracking, because the date registered earlier is
			// no longer the one held.
			WatchProperty(this.ValidFrom, "validFrom");
		}
	}

	public Date ValidTo
	{
		get
		{
			return _validTo;
		}
		set
		{
			if (Equals(_validTo, value))
			{
				return;
			}

			_validTo = value;
			RaisePropertyChanged(nameof(this.ValidTo));
			WatchProperty(this.ValidTo, "validTo");
		}
	}

	public ClassificationItem Parent
	{
		get
		{
			return _parent;
		}
		set
		{
			if (Equals(_parent, value))
			{
				return;
			}

			_parent = value;
            RaisePropertyChanged(nameof(this.Parent));
		}
	}

	public ObservableCollection<Concept> DefiningConcepts { get; } = [];
	public MultilingualString Includes { get; } = [];
	public MultilingualString IncludesAlso { get; } = [];
	public MultilingualString Excludes { get; } = [];
	public ObservableCollection<ClassificationItem> ExcludesClassificationItems { get; } = [];
	public MultilingualString FutureEvents { get; } = [];
	public ObservableCollection<ClassificationItem> SuccessorItems { get; } = [];
	public MultilingualString ChangesFromPriorVersion { get; } = [];
	public MultilingualString Updates { get; } = [];
	public ObservableCollection<CaseLaw> CaseLaws { get; } = [];
	/// <summary>
	/// Appends referenced items after the base class's children in a fixed order: defining
	/// concepts, excluded items, successors, then the parent if one is set. Case laws are not added
	/// here.
	/// </summary>
	public override ChildItemCollection GetChildren()
	{
		ChildItemCollection retVal = base.GetChildren();
		foreach (Concept concept in this.DefiningConcepts)
		{
			retVal.Add(concept);
		}
		foreach (ClassificationItem excludeClassificationItem in ExcludesClassificationItems)
		{
			retVal.Add(excludeClassificationItem);
		}
		foreach (ClassificationItem item in this.SuccessorItems)
		{
			retVal.Add(item);
		}
		if (Parent != null)
		{
			retVal.Add(Parent);
		}
		return retVal;
	}

	public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
	{
		ArgumentNullException.ThrowIfNull(child);
		int retVal = base.ReplaceChild(toReplace, child);

		// The item type decides which references are searched, so a concept is never compared
		// against the item collections or the parent.
		if (child.ItemType == DdiItemType.Concept)
		{
			retVal += this.DefiningConcepts.ReplaceChild(toReplace, (Concept)child);
		}

		// A replacement classification item is tried against all three item references. If the
		// same identifier is both a successor and the parent, for example, both are replaced and
		// the result grows by two.
		if (child.ItemType == DdiItemType.ClassificationItem)
		{
			retVal += this.ExcludesClassificationItems.ReplaceChild(toReplace, (ClassificationItem)child);

			retVal += this.SuccessorItems.ReplaceChild(toReplace, (ClassificationItem)child);

			retVal += TryReplaceChild(() => Parent, (x) => Parent = x, toReplace, child);
		}

		return retVal;
	}

	public override int RemoveChild(IdentifierTriple child)
	{
		if (child == null)
		{
			throw new ArgumentNullException(nameof(child));
		}

		int retVal = base.RemoveChild(child);

		// Removes matching entries from the excluded, successor and concept collections. The
		// parent is a single reference, so it is cleared separately below.
		retVal += IdentifiableBase.RemoveChildHelper(child, this.ExcludesClassificationItems, this.SuccessorItems, this.DefiningConcepts);

		// Clearing the parent counts as one removal. The null check comes first because an item
		// may have no parent.
		if (Parent != null && Parent.CompositeId == child)
		{
			Parent = null;
			retVal++;
		}

		return retVal;
	}

	/// <summary>   
	/// When overridden in a derived class, register
	/// all properties that can change and need to be tracked for change.
	/// </summary>   
	protected override void WatchProperties()
	{
		if (DisableChangeTracking)
		{
			return;
		}

		// Collections
		WatchCollection(this.DefiningConcepts, nameof(this.DefiningConcepts));

		// Text and code properties
		WatchProperty(this.Includes, nameof(this.Includes));
		WatchProperty(this.IncludesAlso, nameof(this.IncludesAlso));
		WatchProperty(this.Excludes, nameof(this.Excludes));
		WatchCollection(this.ExcludesClassificationItems, nameof(this.ExcludesClassificationItems));
		WatchProperty(this.ValidFrom, nameof(this.ValidFrom));
		WatchProperty(this.ValidTo, nameof(this.ValidTo));
		WatchProperty(this.FutureEvents, nameof(this.FutureEvents));
		WatchCollection(this.SuccessorItems, nameof(this.SuccessorItems));
		WatchProperty(this.ChangesFromPriorVersion, nameof(this.ChangesFromPriorVersion));
		WatchProperty(this.Updates, nameof(this.Updates));
		// Case laws are registered through PropagateChildChanges, unlike the item collections
		// above, which use WatchCollection.
		PropagateChildChanges(this.CaseLaws, nameof(this.CaseLaws));
		base.WatchProperties();
	}
}
