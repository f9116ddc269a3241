/*
 * Models a represented variable that holds single references to a conceptual variable, concept,
 * universe, unit type, category scheme and value representation, and exposes them to generic tree
 * operations. Each setter raises a change notification only when the value actually changes.
 * GetChildren, RemoveChild and ReplaceChild each check these same references, with a CodeDomain
 * value representation handled through its code list and classification. A new reference field
 * therefore needs handling in all three methods, and in WatchProperties if it must be tracked.
 */
using System;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;

namespace Ixvoria.Renbetra.Model.Ddi;

public class RepresentedVariable : DescribableBase
{
	private ResponseDomain valueRepresentation;

	private ConceptualVariable conceptualVariable;

	private Universe universe;

	private UnitType unitType;

	private Concept concept;

	private CategoryScheme categoryScheme;

	public override Guid ItemType
	{
		get
		{
			return DdiItemType.RepresentedVariable;
		}
	}

	public ConceptualVariable ConceptualVariable
	{
		get
		{
			return conceptualVariable;
		}
		set
		{
			// Comparing before assigning keeps RaisePropertyChanged from firing when the same
			// value is set again; the other setters follow the same pattern.
			if (!Equals(conceptualVariable, value))
			{
				conceptualVariable = value;
				RaisePropertyChanged("ConceptualVariable");
			}
		}
	}

	public Universe Universe
	{
		get
		{
			return universe;
		}
		set
		{
			if (!Equals(universe, value))
			{
				universe = value;
				RaisePropertyChanged("Universe");
			}
		}
	}

	public UnitType UnitType
	{
		get
		{
			return unitType;
		}
		set
		{
			if (!Equals(unitType, value))
			{
				unitType = value;
				RaisePropertyChanged("UnitType");
			}
		}
	}

	public Concept Concept
	{
		get
		{
			return concept;
		}
		set
		{
			if (!Equals(concept, value))
			{
				concept = value;
				RaisePropertyChanged("Concept");
			}
		}
	}

	public CategoryScheme CategoryScheme
	{
		get
		{
			return categoryScheme;
		}
		set
		{
			if (!Equals(categoryScheme, value))
			{
				categoryScheme = value;
				RaisePropertyChanged("CategoryScheme");
			}
		}
	}

	public ResponseDomain ValueRepresentation
	{
		get
		{
			return valueRepresentation;
		}
		set
		{
			if (!Equals(valueRepresentation, value))
			{
				valueRepresentation = value;
				RaisePropertyChanged("ValueRepresentation");
				// The new value is registered under the same name that WatchProperties uses, even
				// when it is null; unlike WatchProperties, this call is not gated on
				// VersionableBase.DisableChangeTracking.
				WatchProperty(ValueRepresentation, "ValueRepresentation");
			}
		}
	}

	protected override void WatchProperties()
	{
		// When change tracking is disabled, neither this registration nor the base registrations
		// run.
		if (!VersionableBase.DisableChangeTracking)
		{
			WatchProperty(ValueRepresentation, "ValueRepresentation");
			base.WatchProperties();
		}
	}

	/// <summary>
	/// Starts from the base collection and appends only non-null references, in this order:
	/// conceptual variable, concept, universe, unit type, code domain contents, category scheme.
	/// </summary>
	public override ChildItemCollection GetChildren()
	{
		ChildItemCollection childItemCollection = base.GetChildren();
		if (ConceptualVariable != null)
		{
			childItemCollection.Add(ConceptualVariable);
		}
		if (Concept != null)
		{
			childItemCollection.Add(Concept);
		}
		if (Universe != null)
		{
			childItemCollection.Add(Universe);
		}
		if (UnitType != null)
		{
			childItemCollection.Add(UnitType);
		}
		// The CodeDomain itself is not added; its code list and classification are listed instead,
		// and any other kind of ResponseDomain contributes nothing.
		if (ValueRepresentation is CodeDomain codeDomain)
		{
			if (codeDomain.Codes != null)
			{
				childItemCollection.Add(codeDomain.Codes);
			}
			if (codeDomain.Classification != null)
			{
				childItemCollection.Add(codeDomain.Classification);
			}
		}
		if (CategoryScheme != null)
		{
			childItemCollection.Add(CategoryScheme);
		}
		return childItemCollection;
	}

	/// <summary>
	/// Returns the base count plus one for each reference whose CompositeId matches child; each
	/// match is cleared through its setter, so a change notification is raised for it.
	/// </summary>
	public override int RemoveChild(IdentifierTriple child)
	{
		if (child == null)
		{
			throw new ArgumentNullException("child");
		}
		int num = base.RemoveChild(child);
		if (ConceptualVariable != null && ConceptualVariable.CompositeId == child)
		{
			ConceptualVariable = null;
			num++;
		}
		if (CategoryScheme != null && CategoryScheme.CompositeId == child)
		{
			CategoryScheme = null;
			num++;
		}
		if (Concept != null && Concept.CompositeId == child)
		{
			Concept = null;
			num++;
		}
		if (Universe != null && Universe.CompositeId == child)
		{
			Universe = null;
			num++;
		}
		if (UnitType != null && UnitType.CompositeId == child)
		{
			UnitType = null;
			num++;
		}
		// A matching code list or classification clears the whole value representation. codeDomain
		// still holds the old domain after the first clear, so if both parts match child the count
		// rises by two.
		if (ValueRepresentation is CodeDomain codeDomain)
		{
			if (codeDomain.Codes != null && codeDomain.Codes.CompositeId == child)
			{
				ValueRepresentation = null;
				num++;
			}
			if (codeDomain.Classification != null && codeDomain.Classification.CompositeId == child)
			{
				ValueRepresentation = null;
				num++;
			}
		}
		return num;
	}

	/// <summary>
	/// Only the slot whose type matches child.ItemType is tried, and each TryReplaceChild result is
	/// added to the base count.
	/// </summary>
	public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
	{
		if (child == null)
		{
			throw new ArgumentNullException("child");
		}
		int num = base.ReplaceChild(toReplace, child);
		if (child.ItemType == DdiItemType.ConceptualVariable)
		{
			num += VersionableBase.TryReplaceChild(() => ConceptualVariable, delegate(ConceptualVariable x)
			{
				ConceptualVariable = x;
			}, toReplace, child);
		}
		if (child.ItemType == DdiItemType.Concept)
		{
			num += VersionableBase.TryReplaceChild(() => Concept, delegate(Concept x)
			{
				Concept = x;
			}, toReplace, child);
		}
		if (child.ItemType == DdiItemType.Universe)
		{
			num += VersionableBase.TryReplaceChild(() => Universe, delegate(Universe x)
			{
				Universe = x;
			}, toReplace, child);
		}
		if (child.ItemType == DdiItemType.UnitType)
		{
			num += VersionableBase.TryReplaceChild(() => UnitType, delegate(UnitType x)
			{
				UnitType = x;
			}, toReplace, child);
		}
		if (child.ItemType == DdiItemType.CategoryScheme)
		{
			num += VersionableBase.TryReplaceChild(() => CategoryScheme, delegate(CategoryScheme x)
			{
				CategoryScheme = x;
			}, toReplace, child);
		}
		// Unlike RemoveChild, a code list or classification is swapped inside the existing
		// CodeDomain, so ValueRepresentation keeps the same domain object and raises no change
		// notification here.
		CodeDomain codeDomain = ValueRepresentation as CodeDomain;
		if (child.ItemType == DdiItemType.CodeList)
		{
			if (codeDomain != null && codeDomain.Codes != null && codeDomain.Codes.CompositeId == toReplace)
			{
				codeDomain.Codes = child as CodeList;
				num++;
			}
		}
		else if (child.ItemType == DdiItemType.StatisticalClassification && codeDomain != null && codeDomain.Classification != null && codeDomain.Classification.CompositeId == toReplace)
		{
			codeDomain.Classification = child as StatisticalClassification;
			num++;
		}
		return num;
	}
}
