/*
 * Counts of removed records per category, from checkouts to user ratings; every count starts at
 * zero, and nothing here sums or checks them.
 */
namespace Ixvoria.Renbetra.Model.Repository;

public class RemovalCounts
{
    public int Checkout { get; set; }
    public int Event { get; set; }
    public int Item { get; set; }
    public int ItemMultilingualText { get; set; }
    public int ItemRelationship { get; set; }
    public int ItemTag { get; set; }
    public int Note { get; set; }
    public int Permission { get; set; }
    public int UserComment { get; set; }
    public int UserRating { get; set; }
}
