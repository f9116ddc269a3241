/*
 * Describes one level of a classification: level type and code structure codes, a multilingual
 * dummy code, and at most one defining concept. The defining concept is the only child that this
 * level reports, accepts, replaces or removes beyond what the base class handles.
 * ChildTypesAccepted lists only the concept type, and AddChild stores an incoming concept in that
 * single slot.
 */
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi;

public class ClassificationLevel : DescribableBase, IVisitable
{
	/// <summary>
	/// A static list shared by every level and returned by ChildTypesAccepted. It names only the
	/// concept item type.
	/// </summary>
	private static Collection<Guid> childTypesAccepted =
	[
		DdiItemType.Concept
	];

	private CodeValue LevelTypeCodeField;
	private CodeValue LevelCodeStructureField;
	private MultilingualString _dummyCode = [];
	private Concept _definingConcept;
	public override Guid ItemType
	{
		get { return DdiItemType.ClassificationLevel; }
	}

	public CodeValue LevelTypeCode
	{
		get { return LevelTypeCodeField; }
		set
		{
			if (Equals(LevelTypeCodeField, value))
			{
				return;
			}

			LevelTypeCodeField = value;
			this.RaisePropertyChanged(nameof(this.LevelTypeCode));
			// The new code is registered at assignment, because WatchProperties registers neither
			// of the two code properties.
			WatchProperty(this.LevelTypeCode, nameof(this.LevelTypeCode));
		}
	}

	public CodeValue LevelCodeStructure
	{
		get { return LevelCodeStructureField; }
		set
		{
			if (Equals(LevelCodeStructureField, value))
			{
				return;
			}

			LevelCodeStructureField = value;
			this.RaisePropertyChanged(nameof(this.LevelCodeStructure));
			// As with LevelTypeCode, this setter is the only place the code structure value is
			// registered for tracking.
			WatchProperty(this.LevelCodeStructure, nameof(this.LevelCodeStructure));
		}
	}

	public MultilingualString DummyCode
	{
		get { return _dummyCode; }
		set
		{
			if (Equals(_dummyCode, value))
				return;

			_dummyCode = value;
			RaisePropertyChanged(nameof(this.DummyCode));
		}
	}

	public Concept DefiningConcept
	{
		get { return _definingConcept; }
		set
		{
			if (Equals(_definingConcept, value))
				return;

			_definingConcept = value;
			RaisePropertyChanged(nameof(this.DefiningConcept));
		}
	}

	public override ChildItemCollection GetChildren()
	{
		ChildItemCollection retVal = base.GetChildren();
		if (DefiningConcept != null)
		{
			retVal.Add(this.DefiningConcept);
		}
		return retVal;
	}
	public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
	{
		ArgumentNullException.ThrowIfNull(child);

		int retVal = base.ReplaceChild(toReplace, child);

		if (child.ItemType == DdiItemType.Concept)
		{
			// Only a concept can fill the defining concept slot, so other item types add nothing
			// beyond the base class count.
			retVal += TryReplaceChild(() => DefiningConcept, (x) => DefiningConcept = x, toReplace, child);
		}

		return retVal;
	}

	public override void AddChild(IVersionable child)
	{
		// A second concept replaces the first instead of being kept alongside it. Any other item
		// type is ignored, and base AddChild is not called.
		if (child is Concept concept)
		{
			this.DefiningConcept = concept;
		}
	}

	public override Collection<Guid> ChildTypesAccepted
	{
		get { return ClassificationLevel.childTypesAccepted; }
	}

	public override int RemoveChild(IdentifierTriple child)
	{
		if (child == null)
		{
			throw new ArgumentNullException(nameof(child));
		}

		int retVal = base.RemoveChild(child);


		// The reference is compared by composite identifier. A match clears the slot and adds one
		// to the count.
		if (this.DefiningConcept != null && this.DefiningConcept.CompositeId == child)
		{
			this.DefiningConcept = null;
			retVal++;
		}

		return retVal;
	}

	protected override void WatchProperties()
	{
		if (DisableChangeTracking)
		{
			return;
		}

		WatchProperty(this.DummyCode, nameof(this.DummyCode));
		base.WatchProperties();
	}
}
