using Ixvoria.Renbetra.Model.Utility;
using System;
using System.ComponentModel;

namespace Ixvoria.Renbetra.Model.Ddi
{
  /// <summary>
  /// Coverage groups TopicalCoverage, TemporalCoverage, and SpatialCoverage. A 
  /// typical use case would be to link a Categories with a topical coverage, 
  /// an Sdmx TimePeriod to a temporal coverage, or a GeoNames Id to a 
  /// Geographic Location.
  /// Source: http://www.ddialliance.org/Specification/DDI-CV/CoverageType_1.1.html
  /// </summary>
  public class Coverage : NotificationObject
  {
    #region | ------------ Property Stubs : Schema Order ------------------- |

    /// <summary>
    /// "Uses the Code Category scheme to describe the topic of the AnalysisUnit."
    /// Source: http://www.ddialliance.org/Specification/DDI-CV/TopicalCoverage_1.1.html
    /// </summary>
    public TopicalCoverage TopicalCoverage { get; } = new(); // optional; 0..1

    /// <summary>
    /// "Provides the temporal scope of a resource (for example, that the object 
    /// of a record or dataset is about the 1960s). Can be either a day, month, or 
    /// year (or begin and end pairs of days, months, or years) expressed in 
    /// Gregorian dates."
    /// Source: http://www.ddialliance.org/Specification/DDI-CV/TemporalCoverage_1.1.html
    /// </summary>
    public TemporalCoverage TemporalCoverage { get; } = new(); // optional; 0..1
    
    /// <summary>
    /// "Spatial coverage, or the location characteristics, of the AnalysisUnit."
    /// Source: http://www.ddialliance.org/Specification/DDI-CV/SpatialCoverage_1.1.html
    /// </summary>
    public SpatialCoverage SpatialCoverage { get; } = new(); // optional; 0..1
    #endregion
    #region | ------------ Constructors ------------------------------------ |
    #endregion


    #region | ------------ Property Stubs : Helpers ------------------------ |
    /// <summary>
    /// Returns false if this object has no values for it's properties.
    /// </summary>
    public bool HasValue
    {
      // Reports a value as soon as any one of the three coverages has one, checking topical, then
      // spatial, then temporal. The result does not depend on that order.
      get
      {
        if (this.TopicalCoverage.HasValue == true)
          return true;
        if (this.SpatialCoverage.HasValue == true)
          return true;
        if (this.TemporalCoverage.HasValue == true)
          return true;

        // This is reached only when no coverage reports a value. Since the three properties are
        // get-only and built at construction, none of them can be null here.
        return false;
      }
    }
    #endregion

    #region | ------------ Methods : In Argument Order --------------------- |
    /// <summary>
    /// Returns all direct children of the object in 
    /// the argument order of the object model.
    /// </summary>
    /// <returns>A collection of objects implementing IVersionable</returns>
    public ChildItemCollection GetChildren()
    {
      // A fresh collection is built on every call, so adding to it never changes this object. The
      // items inside it are the live locations, not copies.
      var children = new ChildItemCollection(null);

      // Only geographic locations are reported as children. Topical and temporal coverage are not
      // walked here, so ReplaceChild and RemoveChild reach the same set.
      foreach (var GeographicLocation in this.SpatialCoverage.GeographicLocations)
        children.Add(GeographicLocation);

      return children;
    }

    /// <summary>
    /// Replaces the given child.
    /// This object model has a method like this because GetChildren returns direct
    /// references to the children, so the child is updated when the parent's members
    /// are replaced.
    /// </summary>
    /// <param name="toReplace">Item to replace. An item that returns equivalence 
    /// to this item will be removed.</param>
    /// <param name="child">Replacing item.</param>
    /// <returns>The number of items removed.</returns>
    public int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
    {
      // Null is rejected before any location is touched, so a failed call never leaves the
      // collection half changed.
      if (child is null)
        throw new ArgumentNullException(nameof(child));

      // The count is the number of replacements, summed across every match, so a duplicated
      // location adds once per occurrence.
      int count = 0;

      count += this.SpatialCoverage.GeographicLocations.ReplaceChild(toReplace, child);
        
      return count;
    }
    
    /// <summary>
    /// Removes the given child by equality comparison.
    /// This object model has a method like this because GetChildren returns direct
    /// references to the children, so the child is updated when all instances of
    /// that item child's members are replaced.
    /// </summary>
    /// <param name="child">Item to remove. An object that returns equivalence 
    /// to this item will be removed..</param>
    /// <returns>The number of items removed.</returns>
    public int RemoveChild(IdentifierTriple child)
    {
      // This is checked up front, even though the helper may also reject null, so the exception
      // names the parameter of this method.
      if (child == null)
        throw new ArgumentNullException(nameof(child));

      // Removal is delegated to the shared helper against the same collection that GetChildren
      // walks.
      return IdentifiableBase.RemoveChildHelper(child,
        this.SpatialCoverage.GeographicLocations);
    }
    #endregion

    #region | ------------ Change Methods ---------------------------------- |
    /// <summary>
    /// Specify the properties that should be tracked for changes.
    /// </summary>
    protected override void WatchProperties()
    {
      // When tracking is switched off globally, no watchers are attached at all. Turning tracking
      // back on later does not attach them to objects that already exist.
      if (VersionableBase.DisableChangeTracking)
        return;

      WatchProperty(this.TopicalCoverage, "TopicalCoverage");
      WatchProperty(this.TemporalCoverage, "TemporalCoverage");
      WatchProperty(this.SpatialCoverage, "SpatialCoverage");

      // The base watchers are attached after the three coverages.
      base.WatchProperties();
    } // WatchProperties()
    #endregion
  } // Coverage class
} // namespace Ixvoria.Renbetra.Model.Ddi
