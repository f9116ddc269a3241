/*
 * Models categories and the schemes that group them. A Category may reference a Concept and other
 * materials, and carries a generation command and a formatted generation description. A
 * CategoryScheme owns its categories and category groups. AddChild accepts only those two item
 * types. In both classes, GetChildren starts from the base list. ReplaceChild and RemoveChild add
 * their own counts to the base counts.
 */
using System;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
  // Fields
  public class Category : DescribableBase, IVisitable
  {
    private Concept concept;

    /// <summary>
    /// Marks the category as representing missing values.
    /// </summary>
    private bool isMissing;

    // Properties
    public override Guid ItemType
    {
      get { return DdiItemType.Category; }
    }

    public Concept Concept
    {
      get { return concept; }
      set
      {
        if (Equals(concept, value))
        {
          return;
        }

        concept = value;
        RaisePropertyChanged("Concept");
      }
    }

    public bool IsMissing
    {
      get { return isMissing; }
      set
      {
        // Plain value comparison, so assigning the current value raises no notification.
        if (isMissing == value)
        {
          return;
        }

        isMissing = value;
        RaisePropertyChanged("IsMissing");
      }
    }

    public SourceCodeCollection GenerationCommand
    {
      get { return generationCommand; }
      set
      {
        if (Equals(generationCommand, value))
        {
          return;
        }

        generationCommand = value;
        RaisePropertyChanged("GenerationCommand");
        // Propagation is registered for the newly assigned collection, so changes within it are
        // tracked after replacement.
        PropagateChildChanges(GenerationCommand, "GenerationCommand");
      }
    }

    private SourceCodeCollection generationCommand = new SourceCodeCollection();

    /// <summary>
    /// The generation description allows formatted text.
    /// </summary>
    public MultilingualString GenerationDescription { get; } = new MultilingualString {SupportsFormatting = true};

    /// <summary>
    /// A plain Collection, so adding or removing materials raises no collection-change
    /// notifications, and WatchProperties does not register it.
    /// </summary>
    public Collection<OtherMaterial> GenerationMaterials { get; } = new Collection<OtherMaterial>();

    // Methods
    public override ChildItemCollection GetChildren()
    {
      // The concept comes first, when set, followed by each generation material in order.
      var items = base.GetChildren();
      if (Concept != null)
      {
        items.Add(Concept);
      }

      foreach (var material in GenerationMaterials)
      {
        items.Add(material);
      }

      return items;
    }

    public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
    {
      if (child == null)
      {
        throw new ArgumentNullException("child");
      }

      // The Concept getter and a setter lambda are passed to TryReplaceChild, which can read the
      // current reference and assign the new one. The result sums the base, Concept and
      // GenerationMaterials counts.
      return base.ReplaceChild(toReplace, child) + TryReplaceChild(() => Concept, delegate(Concept x)
      {
        Concept = x;
      }, toReplace, child) + GenerationMaterials.ReplaceChild(toReplace, child);
    }

    public override int RemoveChild(IdentifierTriple child)
    {
      if (child == null)
      {
        throw new ArgumentNullException("child");
      }

      var num = base.RemoveChild(child);
      num += RemoveChildHelper(child, GenerationMaterials);
      // Clearing the concept goes through the setter, so its change notification is raised, and it
      // counts as 1.
      if (Concept != null && Concept.CompositeId == child)
      {
        Concept = null;
        num++;
      }

      return num;
    }

    protected override void WatchProperties()
    {
      if (DisableChangeTracking)
      {
        return;
      }

      // The generation command is watched through the instance present when tracking starts; the
      // setter watches a new collection.
      PropagateChildChanges(GenerationCommand, "GenerationCommand");
      WatchProperty(GenerationDescription, "GenerationDescription");
      base.WatchProperties();
    }
  }

  /// <summary>
  /// A scheme that owns categories and category groups.
  /// </summary>
  public class CategoryScheme : DescribableBase, IVisitable
  {
    // Properties
    public override Guid ItemType
    {
      get { return DdiItemType.CategoryScheme; }
    }

    public ObservableCollection<Category> Categories
    {
      get { return CategoriesField; }
    }

    public ObservableCollection<CategoryGroup> CategoryGroups
    {
      get { return CategoryGroupsField; }
    }

    private ObservableCollection<Category> CategoriesField = new ObservableCollection<Category>();

    private ObservableCollection<CategoryGroup> CategoryGroupsField = new ObservableCollection<CategoryGroup>();

    // Methods
    public override ChildItemCollection GetChildren()
    {
      // Lists every category, followed by every category group.
      var items = base.GetChildren();
      foreach (var category in Categories)
      {
        items.Add(category);
      }

      foreach (var categoryGroup in CategoryGroups)
      {
        items.Add(categoryGroup);
      }

      return items;
    }

    public override void AddChild(IVersionable child)
    {
      if (child == null)
      {
        throw new ArgumentNullException("child");
      }

      // Types outside ChildTypesAccepted raise InvalidOperationException before anything is added.
      if (!ChildTypesAccepted.Contains(child.ItemType))
      {
        throw new InvalidOperationException("Unsupported child accept type");
      }

      // The object is added according to its runtime type, so an accepted item type whose object
      // is neither a Category nor a CategoryGroup is not added.
      var category = child as Category;
      if (category != null)
      {
        Categories.Add(category);
      }

      var categoryGroup = child as CategoryGroup;
      if (categoryGroup != null)
      {
        CategoryGroups.Add(categoryGroup);
      }
    }

    public override int RemoveChild(IdentifierTriple child)
    {
      if (child == null)
      {
        throw new ArgumentNullException("child");
      }

      return base.RemoveChild(child) + RemoveChildHelper(child, Categories, CategoryGroups);
    }

    public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
    {
      if (child == null)
      {
        throw new ArgumentNullException("child");
      }

      var num = base.ReplaceChild(toReplace, child);
      var category = child as Category;
      if (category != null)
      {
        // Every position whose id matches is overwritten and counted. Two entries with id X,
        // replaced by c, both become c and add 2.
        for (var i = 0; i < Categories.Count; i++)
        {
          if (Categories[i].CompositeId == toReplace)
          {
            Categories[i] = category;
            num++;
          }
        }
      }

      // Groups are matched by ItemType, while categories are matched by their runtime type.
      if (child.ItemType == DdiItemType.CategoryGroup)
      {
        num += CategoryGroups.ReplaceChild(toReplace, child);
      }

      return num;
    }

    public override Collection<Guid> ChildTypesAccepted
    {
      get { return childTypesAccepted; }
    }

    /// <summary>
    /// Static, so all CategoryScheme instances share this one list through ChildTypesAccepted.
    /// </summary>
    private static Collection<Guid> childTypesAccepted = new Collection<Guid> {DdiItemType.Category, DdiItemType.CategoryGroup};
    protected override void WatchProperties()
    {
      if (DisableChangeTracking)
      {
        return;
      }

      // Both collections are watched; the base registration runs last.
      WatchCollection(Categories, "Categories");
      WatchCollection(CategoryGroups, "CategoryGroups");
      base.WatchProperties();
    }
  }
}
