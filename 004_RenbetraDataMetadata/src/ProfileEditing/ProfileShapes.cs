/*
 * Lists the profile shapes in a fixed order, gives each one an English display name, and
 * summarizes how a profile's properties spread over the shapes. All sets the order in which the
 * other helpers here walk shapes, so reordering it changes the order of reported issues and
 * suggested topics.
 */
namespace Renbetra.Data.Metadata.ProfileEditing;

public static class ProfileShapes
{
    public static IReadOnlyList<ProfileShape> All { get; } =
    [
        ProfileShape.Dataset,
        ProfileShape.DatasetSeries,
        ProfileShape.Distribution,
        ProfileShape.DataFrame,
        ProfileShape.DataColumn,
        ProfileShape.ValueLabels,
        ProfileShape.ValueLabel,
        ProfileShape.Person,
        ProfileShape.Organization,
        ProfileShape.Figure,
        ProfileShape.Package,
        ProfileShape.Statistics,
    ];

    /// <summary>
    /// A shape with no case here falls back to its enum member name.
    /// </summary>
    public static string Label(ProfileShape shape) => shape switch
    {
        ProfileShape.Package => "Package",
        ProfileShape.Dataset => "Dataset",
        ProfileShape.DatasetSeries => "Dataset series",
        ProfileShape.Distribution => "Distribution",
        ProfileShape.DataFrame => "Data frame",
        ProfileShape.DataColumn => "Data column",
        ProfileShape.ValueLabels => "Value label set",
        ProfileShape.ValueLabel => "Value label",
        ProfileShape.Person => "Person",
        ProfileShape.Organization => "Organization",
        ProfileShape.Statistics => "Statistics",
        ProfileShape.Figure => "Figure",
        _ => shape.ToString(),
    };

    public static IReadOnlyList<ProfileShape> Populated(DcTap profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return All.Where(shape => profile.GetPropertyList(shape).Count > 0).ToList();
    }

    public static int PropertyCount(DcTap profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return All.Sum(shape => profile.GetPropertyList(shape).Count);
    }

    /// <summary>
    /// Up to three populated shapes are named, joined with "and" or with a serial comma; more than
    /// three are only counted. For example, 5 properties in Dataset and Person give "5 properties
    /// in Dataset and Person", and 7 properties over four shapes give "7 properties across 4
    /// shapes".
    /// </summary>
    public static string Summary(DcTap profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        int count = PropertyCount(profile);
        var populated = Populated(profile);
        string properties = count == 1 ? "1 property" : $"{count} properties";
        // No populated shapes means the count is zero, so this text replaces "0 properties".
        if (populated.Count == 0)
        {
            return "No properties";
        }
        if (populated.Count > 3)
        {
            return $"{properties} across {populated.Count} shapes";
        }
        List<string> labels = [.. populated.Select(Label)];
        string shapes = labels.Count switch
        {
            1 => labels[0],
            2 => labels[0] + " and " + labels[1],
            _ => $"{labels[0]}, {labels[1]}, and {labels[2]}",
        };
        return $"{properties} in {shapes}";
    }
}
