/*
 * Abstract base for capture items that carry input parameters, output parameters and bindings.
 * GetChildren, ReplaceChild and RemoveChild first apply the base behaviour. They then visit each
 * input and output parameter's ValueRepresentation, in that order, and merge or add up the
 * results. A null parameter or a null ValueRepresentation is passed over through null-conditional
 * access and adds 0 to a count. Bindings take no part in child handling; together with both
 * parameter collections, they are only registered for change propagation.
 */
using System;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
  // Fields
  public abstract class CaptureBase : DescribableBase, IBindable, IIdentifiable, IHasCustomFields
  {
    private ObservableCollection<Parameter> InParametersField = new ObservableCollection<Parameter>();

    private ObservableCollection<Parameter> OutParametersField = new ObservableCollection<Parameter>();

    private ObservableCollection<Binding> BindingsField = new ObservableCollection<Binding>();

    // Properties
    public ObservableCollection<Parameter> InParameters
    {
      get { return InParametersField; }
    }

    public ObservableCollection<Parameter> OutParameters
    {
      get { return OutParametersField; }
    }

    // Methods
    public override ChildItemCollection GetChildren()
    {
      // Parameters are not listed themselves; only the children of their value representations are
      // merged in.
      var items = base.GetChildren();
      foreach (var parameter in InParameters)
      {
        items.Merge(parameter?.ValueRepresentation?.GetChildren());
      }

      foreach (var parameter2 in OutParameters)
      {
        items.Merge(parameter2?.ValueRepresentation?.GetChildren());
      }

      return items;
    }

    public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
    {
      if (child == null)
      {
        throw new ArgumentNullException("child");
      }

      // The base count is added to each parameter's count. For example, a base result of 1 plus 2
      // replacements inside one input parameter's representation returns 3.
      var num = base.ReplaceChild(toReplace, child);
      foreach (var parameter in InParameters)
      {
        num += parameter?.ValueRepresentation?.ReplaceChild(toReplace, child) ?? 0;
      }

      foreach (var parameter2 in OutParameters)
      {
        num += parameter2?.ValueRepresentation?.ReplaceChild(toReplace, child) ?? 0;
      }

      return num;
    }

    public override int RemoveChild(IdentifierTriple child)
    {
      if (child == null)
      {
        throw new ArgumentNullException("child");
      }

      // Removal sums counts in the same order as replacement: base, then inputs, then outputs.
      var num = base.RemoveChild(child);
      foreach (var parameter in InParameters)
      {
        num += parameter?.ValueRepresentation?.RemoveChild(child) ?? 0;
      }

      foreach (var parameter2 in OutParameters)
      {
        num += parameter2?.ValueRepresentation?.RemoveChild(child) ?? 0;
      }

      return num;
    }

    public ObservableCollection<Binding> Bindings
    {
      get { return BindingsField; }
    }

    protected override void WatchProperties()
    {
      if (DisableChangeTracking)
      {
        return;
      }

      // With tracking disabled this returns before the base registration runs.
      PropagateChildChanges(InParameters, "InParameters");
      PropagateChildChanges(OutParameters, "OutParameters");
      PropagateChildChanges(Bindings, "Bindings");
      base.WatchProperties();
    }
  }
}
