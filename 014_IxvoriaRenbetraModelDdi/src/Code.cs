/*
 * Models one code in a hierarchical code list: a value, an optional category, a parent back
 * reference, and nested child codes. Replace, remove, visit and child listing all recurse through
 * ChildCodes, so one call on a root code reaches categories anywhere below it. The private
 * ReplaceChild overload for categories carries that recursion for replacements, while RemoveChild
 * recurses through the public override.
 */
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;

namespace Ixvoria.Renbetra.Model.Ddi;

public class Code : IdentifiableBase
{
	private string _value;
	private Category _category;
	private Code _parentCode;

	public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
	{
		ArgumentNullException.ThrowIfNull(child);
		int retVal = base.ReplaceChild(toReplace, child);

		if (child is Category category)
		{
			// Because category is statically typed as Category, this call binds to the private
			// overload below rather than recursing into this method.
			retVal += this.ReplaceChild(toReplace, category);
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

		if ((this.Category != null) && (this.Category.CompositeId == child))
		{
			this.Category = null;
			retVal++;
		}

		// Each child code's RemoveChild also recurses into its own children, so a category is
		// cleared at every depth and each clearing adds one.
		for (int i = 0; i < ChildCodes.Count; i++)
		{
			retVal += ChildCodes[i].RemoveChild(child);
		}

		return retVal;
	}

	public string Value
	{
		get { return _value; }
		set
		{
			if (string.Equals(_value, value, StringComparison.Ordinal))
			{
				return;
			}
			_value = value;
			base.RaisePropertyChanged(nameof(this.Value));
		}
	}

	public Category Category
	{
		get { return _category; }
		set
		{
			if (Equals(_category, value))
			{
				return;
			}
			_category = value;
			base.RaisePropertyChanged(nameof(this.Category));
		}
	}

	/// <summary>
	/// Excluded from JSON because ChildCodes is serialized, and following the parent back reference
	/// as well would lead back into the same tree.
	/// </summary>
	[JsonIgnore]
	[DoNotPropagate]
	public Code ParentCode
	{
		get { return _parentCode; }
		set
		{
			if (Equals(_parentCode, value))
			{
				return;
			}

			_parentCode = value;
			RaisePropertyChanged(nameof(this.ParentCode));
		}
	}
	public ObservableCollection<Code> ChildCodes { get; } = [];

	public override string ToString()
	{
		if (this.Category != null)
		{
			// For example, value "101" with a category whose best label is "Male" gives "101
			// Male". Without a category, only the value is returned.
			return this.Value + " " + this.Category.Label.Best;
		}
		return this.Value;
	}

	public void Accept(IVersionableVisitor visitor)
	{
		ArgumentNullException.ThrowIfNull(visitor);

		// Only categories reach the visitor. Codes themselves are traversed but not visited.
		if (this.Category != null)
		{
			Category.Accept(visitor);
		}
		foreach (Code code in this.ChildCodes)
		{
			code.Accept(visitor);
		}
	}

	/// <summary>
	/// Replaces this code's category when it matches, then repeats the replacement in every child
	/// code. The per-level counts are summed.
	/// </summary>
	private int ReplaceChild(IdentifierTriple toReplace, Category child)
	{
		int retVal = 0;

		if (child != null)
		{
			if (this.Category != null)
			{
				retVal += TryReplaceChild(() => this.Category, (x) => this.Category = x, toReplace, child);
			}
			for (int i = 0; i < ChildCodes.Count; i++)
			{
				retVal += ChildCodes[i].ReplaceChild(toReplace, child);
			}
		}

		return retVal;
	}

	public override ChildItemCollection GetChildren()
	{
		ChildItemCollection childItemCollection = base.GetChildren();

		if (this.Category != null)
		{
			childItemCollection.Add(this.Category);
		}

		foreach (Code code in this.ChildCodes)
		{
			// Merging each child code's children flattens all categories below this code into one
			// collection.
			childItemCollection.Merge(code.GetChildren());
		}

		return childItemCollection;
	}

	/// <summary>
	/// Appends codes in pre-order. For example, A with children B (which contains C) and D yields
	/// A, B, C, D.
	/// </summary>
	public void GetFlattenedCodes(Collection<Code> codes)
	{
		codes.Add(this);
		foreach (Code code in this.ChildCodes)
		{
			code.GetFlattenedCodes(codes);
		}
	}

	protected override void WatchProperties()
	{
		if (DisableChangeTracking)
		{
			return;
		}
		// Only child codes are registered here. Value and Category are not watched by this
		// override.
		PropagateChildChanges(this.ChildCodes, nameof(this.ChildCodes));
		base.WatchProperties();
	}
}
