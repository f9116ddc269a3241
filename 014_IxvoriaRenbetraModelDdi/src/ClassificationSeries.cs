/*
 * Groups related statistical classifications under one series, together with subject areas, owning
 * organizations, keywords, a context code, a classified unit type and a current classification.
 * GetChildren, ReplaceChild, RemoveChild and AddChild cover the same referenced items: the unit
 * type, the owners and the classifications. ReplaceChild and RemoveChild also cover the current
 * classification. Each returns the number of references it changed. Subject areas and keywords are
 * only change-tracked and are not reported as children.
 */
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi;

public class ClassificationSeries : DescribableBase, IVisitable
{
	private CodeValue SeriesContextField;
	private UnitType unitTypeClassified;
	private StatisticalClassification currentClassification;
	public ObservableCollection<CodeValue> SubjectAreas { get; } = [];
	public ObservableCollection<Organization> Owners { get; } = [];
	public ObservableCollection<CodeValue> Keywords { get; } = [];
	public ObservableCollection<StatisticalClassification> Classifications { get; } = [];

	public ClassificationSeries()
	{
	}

	public override Guid ItemType
	{
		get { return DdiItemType.ClassificationSeries; }
	}

	public CodeValue SeriesContext
	{
		get { return SeriesContextField; }
		set
		{
			if (Equals(SeriesContextField, value))
				return;

			SeriesContextField = value;
			this.RaisePropertyChanged(nameof(this.SeriesContext));
			// The series context is registered for tracking only here, because WatchProperties
			// does not register it.
			WatchProperty(this.SeriesContext, nameof(this.SeriesContext));
		}
	}

	public UnitType UnitTypeClassified
	{
		get { return unitTypeClassified; }
		set
		{
			if (Equals(unitTypeClassified, value))
				return;

			unitTypeClassified = value;
			RaisePropertyChanged(nameof(this.UnitTypeClassified));
		}
	}

	public StatisticalClassification CurrentClassification
	{
		get { return currentClassification; }
		set
		{
			if (Equals(currentClassification, value))
				return;

			currentClassification = value;
			RaisePropertyChanged(nameof(this.CurrentClassification));
		}
	}

	public override ChildItemCollection GetChildren()
	{
		ChildItemCollection retVal = base.GetChildren();
		// The unit type is added only when set. Owners and classifications follow it in collection
		// order.
		if (this.UnitTypeClassified != null)
		{
			retVal.Add(this.UnitTypeClassified);
		}
		foreach (Agent owner in this.Owners)
		{
			retVal.Add(owner);
		}
		foreach (StatisticalClassification classification in this.Classifications)
		{
			retVal.Add(classification);
		}
		// The current classification is added separately, even when it also appears in
		// Classifications, so it can be reported twice.
		if (this.CurrentClassification != null)
		{
			retVal.Add(this.CurrentClassification);
		}
		return retVal;
	}

	public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
	{
		ArgumentNullException.ThrowIfNull(child);
		int retVal = base.ReplaceChild(toReplace, child);

		if (child.ItemType == DdiItemType.UnitType)
		{
			retVal += TryReplaceChild(() => UnitTypeClassified, (x) => UnitTypeClassified = x, toReplace, child);
		}

		if (child.ItemType == DdiItemType.Organization)
		{
			retVal += this.Owners.ReplaceChild(toReplace, (Organization)child);
		}

		// A replacement classification is applied both to the list and to the current
		// classification. If both hold the same identifier, the result grows by two.
		if (child.ItemType == DdiItemType.StatisticalClassification)
		{
			retVal += this.Classifications.ReplaceChild(toReplace, (StatisticalClassification)child);

			retVal += TryReplaceChild(() => CurrentClassification, (x) => CurrentClassification = x, toReplace, child);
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

		// The helper clears matching owners and classifications. The two single references are
		// checked afterwards, and each one that is cleared adds one.
		retVal += IdentifiableBase.RemoveChildHelper(child, this.Owners, this.Classifications);

		if (this.UnitTypeClassified != null && this.UnitTypeClassified.CompositeId == child)
		{
			this.UnitTypeClassified = null;
			retVal++;
		}

		if (this.CurrentClassification != null && this.CurrentClassification.CompositeId == child)
		{
			this.CurrentClassification = null;
			retVal++;
		}

		return retVal;
	}

	/// <summary>
	/// Adding a unit type replaces the existing one, while organizations and classifications are
	/// appended. Adding a classification does not make it current. Other types are ignored.
	/// </summary>
	public override void AddChild(IVersionable child)
	{
		if (child is UnitType unitType)
		{
			this.UnitTypeClassified = unitType;
			return;
		}
		if (child is Organization organization)
		{
			this.Owners.Add(organization);
			return;
		}
		if (child is StatisticalClassification classification)
		{
			this.Classifications.Add(classification);
		}
	}

	public override string ToString()
	{
		// The series displays as the current-language text of its label.
		return this.Label.Current;
	}

	protected override void WatchProperties()
	{
		if (DisableChangeTracking)
		{
			return;
		}

		// Subject areas and keywords are code values, so they use PropagateChildChanges. Owners
		// and classifications use WatchCollection.
		PropagateChildChanges(this.SubjectAreas, nameof(this.SubjectAreas));
		WatchCollection(this.Owners, nameof(this.Owners));
		PropagateChildChanges(this.Keywords, nameof(this.Keywords));
		WatchCollection(this.Classifications, nameof(this.Classifications));
		base.WatchProperties();
	}
}
