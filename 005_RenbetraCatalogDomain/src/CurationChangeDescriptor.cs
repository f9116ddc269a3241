/*
 * Records which curation areas changed and, within them, which item keys, entity ids and frame
 * ids, so a query can tell whether one item is affected. Merge combines descriptors, Copy makes
 * independent lists, and IncludesItem answers per-item questions.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Renbetra.Catalog.Domain;

public sealed class CurationChangeDescriptor
{
    public const int MaximumTargets = 100;
    public List<string> ItemKeys { get; set; } = [];
    public List<Guid> EntityIds { get; set; } = [];
    public List<Guid> FrameIds { get; set; } = [];
    public CurationChangeAreas Areas { get; set; }
    public CurationChangeAreas WholeAreas { get; set; }

    public void Merge(CurationChangeDescriptor other)
    {
        Areas |= other.Areas;
        WholeAreas |= other.WholeAreas;
        // Take(MaximumTargets + 1) keeps just enough distinct entries to detect overflow: 60 keys
        // merged with 50 new ones give 110 distinct, cut to 101, which trips the check below.
        ItemKeys = [.. ItemKeys.Concat(other.ItemKeys).Distinct(StringComparer.Ordinal).Take(MaximumTargets + 1)];
        EntityIds = [.. EntityIds.Concat(other.EntityIds).Distinct().Take(MaximumTargets + 1)];
        FrameIds = [.. FrameIds.Concat(other.FrameIds).Distinct().Take(MaximumTargets + 1)];
        if (ItemKeys.Count > MaximumTargets || EntityIds.Count > MaximumTargets || FrameIds.Count > MaximumTargets)
        {
            // Once any one list passes 100, all three lists are cleared and every changed area
            // becomes wholly changed, so IncludesItem then matches any key in those areas.
            WholeAreas |= Areas;
            ItemKeys.Clear();
            EntityIds.Clear();
            FrameIds.Clear();
        }
    }

    public CurationChangeDescriptor Copy() => new()
    {
        Areas = Areas,
        WholeAreas = WholeAreas,
        ItemKeys = [.. ItemKeys],
        EntityIds = [.. EntityIds],
        FrameIds = [.. FrameIds]
    };

    public bool Includes(CurationChangeAreas area) => (Areas & area) != 0;
    public bool IncludesItem(string key, CurationChangeAreas area) =>
        Includes(area) &&
        ((WholeAreas & area) != 0 || ItemKeys.Contains(key, StringComparer.Ordinal));
}
