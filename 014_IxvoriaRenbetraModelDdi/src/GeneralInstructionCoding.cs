using Ixvoria.Renbetra.Model.Utility;
using System;

namespace Ixvoria.Renbetra.Model.Ddi;

/// <summary>
/// Generation-instruction metadata whose ItemType is GeneralInstruction; its only own content is
/// the Command collection.
/// </summary>
public class GeneralInstructionCoding : DescribableBase
{
    private SourceCodeCollection command = new SourceCodeCollection();

    /// <summary>
    /// Command
    /// </summary>
    public SourceCodeCollection Command
    {
        get
        {
            return this.command;
        }
        protected set
        {
            // Equals short-circuits on the same reference, so reassigning the current collection
            // raises no change event.
            if (Equals(this.command, value))
            {
                return;
            }
            this.command = value;
            this.RaisePropertyChanged(nameof(this.Command));
        }
    }

    /// <summary>
    /// Get Children of this object for traversal.
    /// </summary>
    public override ChildItemCollection GetChildren()
    {
        return base.GetChildren();
    }

    /// <summary>
    /// Replace the child with a different instance or version.
    /// </summary>
    /// <returns>The number of children replaced.</returns>
    public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
    {
        // Null is rejected before the base sees it, so a bad call fails the same way in every
        // override.
        if (child == null)
        {
            throw new ArgumentNullException("child");
        }
        
        return base.ReplaceChild(toReplace, child);
    }

    /// <summary>
    /// Remove child
    /// </summary>
    /// <param name="child">Child to remove.</param>
    /// <returns>Number removed.</returns>
    public override int RemoveChild(IdentifierTriple child)
    {
        if (child == null)
        {
            throw new ArgumentNullException("child");
        }

        return base.RemoveChild(child);
    }

    /// <summary>
    /// Get the item type.
    /// </summary>
    public override Guid ItemType
    {
        get
        {
            return DdiItemType.GeneralInstruction;
        }
    }

    /// <summary>
    /// Watch properties for change.
    /// </summary>
    protected override void WatchProperties()
    {
        // With change tracking disabled nothing is watched, including the base class's own
        // properties, since base.WatchProperties is skipped too.
        if (DisableChangeTracking)
        {
            return;
        }

        this.WatchProperty(this.ItemName, nameof(this.ItemName));
        this.WatchProperty(this.Label, nameof(this.Label));
        this.WatchProperty(this.Description, nameof(this.Description));

        // Command is a collection, so its item changes are forwarded as changes of this object
        // rather than watched as one value.
        this.PropagateChildChanges(this.Command, nameof(this.Command));

        base.WatchProperties();
    }
}
