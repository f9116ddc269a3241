/*
 * Turns a figure definition's role assignments into a compute request for a chart, and supplies
 * the role and channel lists the editor shows. ChannelsFor is the shared table: for each analysis
 * mode and figure type it lists the channels, the role pool each draws from, the kind, and whether
 * it is multi or optional. ResolveChannels walks those channels in order and gives each one its
 * pool fields, keeping per-channel overrides where it can, with a field used by at most one
 * channel per pool. Build turns the resolved names into request columns through PoolItems,
 * FindItem and Col, and returns null when a required channel is empty. Table-family figures skip
 * channels and map their dimensions straight to rows and columns.
 */
using System.Collections.Generic;
using System.Linq;
using Renbetra.Figures;

namespace ZentaNex.Blazor.Components.Controls;

/// <summary>
/// Holds no state. Each method reads only its arguments and the FigureTypes lookups, so the same
/// definition always yields the same roles, channels and request.
/// </summary>
internal static class FigureRequestBuilder
{
    /// <summary>The role chips a mode's ribbon exposes (design-contract §3.2/§3.3).</summary>
    public static IReadOnlyList<RoleSection> RolesForMode(AnalysisMode mode, string type)
    {
        // A geometry map takes its value(s) and a feature key; bivariate
        // maps and cartograms take two values for the one surface.
        if (mode == AnalysisMode.Spatial
            && FigureTypes.FamilyOf(type) == "map")
        {
            // Only the two-value map types differ here; every other map-family type keeps a single
            // Value chip.
            bool multi = type is "bivariate" or "cartogram";
            return new[]
            {
                new RoleSection("measures", multi ? "Values (colour, size)" : "Value",
                    true, true, !multi),
                new RoleSection("feature", "Feature (region key)", false),
            };
        }
        // Types that cannot count rows keep the mode's base roles unchanged. This includes
        // bivariate and cartogram when they reach this point under a non-Spatial mode.
        if (!CountsRowsWhenEmpty(type))
        {
            return RolesForMode(mode);
        }

        // Types that can count rows leave their measures optional: an empty
        // set means one row per row.
        return RolesForMode(mode)
            .Select(role => role.Key == "measures" ? role with { Optional = true } : role)
            .ToList();
    }

    /// <summary>Types that count rows when no measure is set.</summary>
    public static bool CountsRowsWhenEmpty(string type)
    {
        if (type is "bivariate" or "cartogram")
        {
            return false;
        }

        // The result is true only for these families. Any other family, or an unknown type, makes
        // Build treat an empty value channel as missing rather than as a row count.
        return FigureTypes.FamilyOf(type) is
            "column" or "matrix" or "change" or "bar" or "map" or "line" or "part"
            or "table" or "tline";
    }

    /// <summary>
    /// The base role chips for each mode. A mode not listed gets an empty array, so the ribbon
    /// shows no chips for it.
    /// </summary>
    private static IReadOnlyList<RoleSection> RolesForMode(AnalysisMode mode) => mode switch
    {
        AnalysisMode.Tab => new[]
        {
            new RoleSection("dims", "Dimensions", false),
            new RoleSection("measures", "Measures", true, true),
        },
        AnalysisMode.Rel => new[]
        {
            new RoleSection("vars", "Quantitative variables", true),
            new RoleSection("cvars", "Categorical variables", false),
        },
        AnalysisMode.Net => new[]
        {
            new RoleSection("nodes", "Node fields", false),
            new RoleSection("weights", "Weight", true, true, true),
        },
        AnalysisMode.Trend => new[]
        {
            new RoleSection("dims", "Time / wave", false),
            new RoleSection("measures", "Measures", true, true),
            new RoleSection("grp", "Series", false, false, true),
        },
        AnalysisMode.Ineq => new[]
        {
            new RoleSection("vars", "Variables", true),
            new RoleSection("grp", "Group by", false, false, true),
        },
        AnalysisMode.Multi => new[]
        {
            new RoleSection("vars", "Variables", true),
            new RoleSection("grp", "Label / colour", false, false, true),
        },
        AnalysisMode.Spatial => new[]
        {
            new RoleSection("measures", "Value", true, true),
            new RoleSection("lat", "Latitude", true),
            new RoleSection("lon", "Longitude", true),
            new RoleSection("grp", "Region", false, false, true),
        },
        _ => System.Array.Empty<RoleSection>(),
    };

    /// <summary>Channel spec: id, the role pool it draws from, the kind,
    /// and whether it accepts several fields rather than one.</summary>
    private sealed record ChannelSpec(string Id, string Pool, VariableKind Kind,
        bool Multi, bool Optional, bool IsValue);

    /// <summary>What a figure type's channels are — used by the schema editor to
    /// label them (Category/Series for a bar chart, Latitude/Longitude for a map).</summary>
    public readonly record struct ChannelInfo(
        string Id, string Label, string Pool, VariableKind Kind, bool Multi, bool Optional);

    /// <summary>The channels a mode + type plot; none where the pair plots nothing.</summary>
    private static IReadOnlyList<ChannelSpec> ChannelsFor(
        AnalysisMode mode, string type, string family) => mode switch
    {
        AnalysisMode.Tab => family switch
        {
            "column" or "bar" or "line" => new[]
            {
                new ChannelSpec("cat", "dims", VariableKind.Cat, false, false, false),
                new ChannelSpec("series", "dims", VariableKind.Cat, false, true, false),
                new ChannelSpec(
                    "value", "measures", VariableKind.Num, false, false, true),
            },
            "part" => new[]
            {
                new ChannelSpec("cat", "dims", VariableKind.Cat, false, false, false),
                new ChannelSpec(
                    "value", "measures", VariableKind.Num, false, false, true),
            },
            "matrix" => new[]
            {
                new ChannelSpec("cat", "dims", VariableKind.Cat, false, false, false),
                new ChannelSpec("series", "dims", VariableKind.Cat, false, false, false),
                new ChannelSpec(
                    "value", "measures", VariableKind.Num, false, false, true),
            },
            "dist" => new[]
            {
                new ChannelSpec(
                    "value", "measures", VariableKind.Num, false, false, true),
                new ChannelSpec("cat", "dims", VariableKind.Cat, false, true, false),
            },
            "summary" =>
                type == "freq"
                    ? new[]
                    {
                        new ChannelSpec("cat", "dims", VariableKind.Cat, false, false, false),
                    }
                    : new[]
                    {
                        new ChannelSpec("cat", "dims", VariableKind.Cat, false, false, false),
                        new ChannelSpec(
                            "value", "measures", VariableKind.Num, false, false, true),
                    },
            _ => System.Array.Empty<ChannelSpec>(),
        },
        AnalysisMode.Rel => (family, type) switch
        {
            ("point", "bubble") => new[]
            {
                new ChannelSpec("x", "vars", VariableKind.Num, false, false, false),
                new ChannelSpec("y", "vars", VariableKind.Num, false, false, false),
                new ChannelSpec("size", "vars", VariableKind.Num, false, true, false),
                new ChannelSpec("colour", "cvars", VariableKind.Cat, false, true, false),
            },
            ("point", _) => new[]
            {
                new ChannelSpec("x", "vars", VariableKind.Num, false, false, false),
                new ChannelSpec("y", "vars", VariableKind.Num, false, false, false),
                new ChannelSpec("colour", "cvars", VariableKind.Cat, false, true, false),
            },
            ("stats", "regression" or "forest") => new[]
            {
                new ChannelSpec("dep", "vars", VariableKind.Num, false, false, false),
                new ChannelSpec("pred", "vars", VariableKind.Num, true, false, false),
            },
            ("stats", "chi-square") => new[]
            {
                new ChannelSpec("row", "cvars", VariableKind.Cat, false, false, false),
                new ChannelSpec("col", "cvars", VariableKind.Cat, false, false, false),
            },
            ("stats", _) => new[]
            {
                new ChannelSpec("vars", "vars", VariableKind.Num, true, false, false),
            },
            _ => System.Array.Empty<ChannelSpec>(),
        },
        AnalysisMode.Multi when family == "cluster" &&
            type == "dendrogram" => new[]
        {
            new ChannelSpec("vars", "vars", VariableKind.Num, true, false, false),
            new ChannelSpec("group", "grp", VariableKind.Cat, false, false, false),
        },
        AnalysisMode.Multi => new[]
        {
            new ChannelSpec("vars", "vars", VariableKind.Num, true, false, false),
            new ChannelSpec("colour", "grp", VariableKind.Cat, false, true, false),
        },
        // A geometry map plots its value(s) against a feature key.
        AnalysisMode.Spatial when family == "map" => type switch
        {
            "bivariate" or "cartogram" => new[]
            {
                // Two values for the one surface.
                new ChannelSpec("value", "measures", VariableKind.Num,
                    false, false, true),
                new ChannelSpec("value2", "measures", VariableKind.Num,
                    false, false, true),
                new ChannelSpec("feature", "feature", VariableKind.Cat, false, false, false),
            },
            _ => new[]
            {
                new ChannelSpec("value", "measures", VariableKind.Num,
                    false, false, true),
                new ChannelSpec("feature", "feature", VariableKind.Cat, false, false, false),
            },
        },
        AnalysisMode.Spatial => new[]
        {
            new ChannelSpec("value", "measures", VariableKind.Num, false, false, true),
            new ChannelSpec("lat", "lat", VariableKind.Num, false, false, false),
            new ChannelSpec("lon", "lon", VariableKind.Num, false, false, false),
            new ChannelSpec("region", "grp", VariableKind.Cat, false, true, false),
        },
        AnalysisMode.Trend => new[]
        {
            new ChannelSpec("time", "dims", VariableKind.Cat, false, false, false),
            new ChannelSpec(
                "value", "measures", VariableKind.Num, false, false, true),
            new ChannelSpec("series", "grp", VariableKind.Cat, false, true, false),
        },
        AnalysisMode.Ineq => new[]
        {
            new ChannelSpec("var", "vars", VariableKind.Num, false, false, false),
            new ChannelSpec("group", "grp", VariableKind.Cat, false, true, false),
        },
        AnalysisMode.Net => new[]
        {
            new ChannelSpec("from", "nodes", VariableKind.Cat, false, false, false),
            new ChannelSpec("to", "nodes", VariableKind.Cat, false, false, false),
            new ChannelSpec(
                "weight", "weights", VariableKind.Num, false, true, true),
        },
        _ => System.Array.Empty<ChannelSpec>(),
    };

    /// <summary>The compute request for a figure, or null while a required
    /// channel has no field.</summary>
    public static FigureComputeRequest? Build(FigureDefinition def)
    {
        string type = def.Type;
        string family = FigureTypes.FamilyOf(type);
        // A weight column is sent only for types that support weighting. Otherwise any WeightVar
        // on the definition is dropped from the request.
        string? weight = FigureTypes.SupportsWeighting(type) ? def.WeightVar : null;
        var request = new FigureComputeRequest
        {
            Mode = def.Mode,
            Type = type,
            WeightColumn = weight,
            Bins = def.Options.EffectiveBins,
            ClusterCount = def.Options.EffectiveClusterCount,
        };

        // Tables bypass the channel table entirely and read the dims and measures pools directly.
        // ChannelsFor has no entry for the table family and would return no channels.
        if (family == "table")
        {
            List<PoolItem> dims = PoolItems(def, "dims");
            List<PoolItem> measures = PoolItems(def, "measures");
            // A table needs at least one dimension. Without one there is nothing to
            // cross-tabulate, so no request is made.
            if (dims.Count == 0)
            {
                return null;
            }

            // Only the first measure is used. With no measures, the table counts rows instead.
            var table = new FigureTableRequest
            {
                Measure = measures.Count > 0 ? Col(measures[0]) : FigureRequestColumn.RowCount(),
            };
            // The first dimension becomes the row dimension and every later one becomes a column
            // dimension. For example, dims [region, year, sex] gives rows region and columns year
            // and sex.
            table.RowDims.Add(Col(dims[0]));
            for (int i = 1; i < dims.Count; i++)
            {
                table.ColDims.Add(Col(dims[i]));
            }

            request.Table = table;
            return request;
        }

        // An empty channel list means this mode and type pair plots nothing, for example a "dist"
        // family type outside Tab mode. No request is built.
        IReadOnlyList<ChannelSpec> channels = ChannelsFor(def.Mode, type, family);
        if (channels.Count == 0)
        {
            return null;
        }

        // Resolution runs once over the same ChannelsFor list, so the names per channel already
        // respect overrides and the one-channel-per-field claims.
        Dictionary<string, List<string>> resolved = ResolveChannels(def);
        foreach (ChannelSpec ch in channels)
        {
            List<PoolItem> pool = PoolItems(def, ch.Pool);
            // A missing id is treated as an empty field list, so the checks below decide between
            // skipping the channel, counting rows, or returning null.
            List<string> names = resolved.TryGetValue(ch.Id, out List<string>? found)
                ? found
                : new List<string>();

            // A multi channel carries every resolved field as its own column, in resolved order.
            if (ch.Multi)
            {
                var channel = new FigureRequestChannel { Id = ch.Id, Kind = ch.Kind, Multi = true };
                foreach (string name in names)
                {
                    // Each resolved name was taken from the pool or an override, so FindItem
                    // normally returns the pool item with its label and aggregation.
                    channel.Columns.Add(Col(FindItem(pool, name)));
                }

                // A required multi channel with no fields blocks the whole figure. For example, a
                // regression with no predictors returns null.
                if (channel.Columns.Count == 0 && !ch.Optional)
                {
                    return null;
                }

                // An optional multi channel that came out empty is left out of the request rather
                // than sent with no columns.
                if (channel.Columns.Count > 0)
                {
                    request.Channels.Add(channel);
                }
            }
            else
            {
                // A single channel with nothing resolved is handled in order: count rows, then
                // skip if optional, then fail.
                if (names.Count == 0)
                {
                    // An empty value channel counts rows where the type allows it.
                    if (ch.Id == "value" && CountsRowsWhenEmpty(type))
                    {
                        // Row counting applies only to a channel with the id "value". The Net
                        // "weight" channel, for instance, never gets a row count and is simply
                        // skipped when empty because it is optional.
                        request.Channels.Add(new FigureRequestChannel
                        {
                            Id = ch.Id,
                            Kind = ch.Kind,
                            Columns = { FigureRequestColumn.RowCount() },
                        });
                        continue;
                    }

                    if (ch.Optional)
                    {
                        continue;
                    }

                    return null;
                }

                // Resolution puts at most one name in a single channel's list, so this first name
                // is the only field it plots.
                request.Channels.Add(new FigureRequestChannel
                {
                    Id = ch.Id,
                    Kind = ch.Kind,
                    Columns = { Col(FindItem(pool, names[0])) },
                });
            }
        }

        return request;
    }

    /// <summary>The channels a figure type plots (for the schema editor's labels).</summary>
    public static IReadOnlyList<ChannelInfo> ChannelsForType(
        AnalysisMode mode, string type)
    {
        // Tables have no channels to label, matching Build's table path, which ignores channels.
        string family = FigureTypes.FamilyOf(type);
        if (family == "table")
        {
            return System.Array.Empty<ChannelInfo>();
        }

        // Each spec becomes a display record with its label from ChannelLabel. The spec's value
        // flag is not carried over.
        return ChannelsFor(mode, type, family)
            .Select(c => new ChannelInfo(c.Id, ChannelLabel(c.Id), c.Pool, c.Kind, c.Multi, c.Optional))
            .ToList();
    }

    /// <summary>One variable offered to a channel, with its display label.</summary>
    private readonly record struct PoolItem(string Name, string Label, FigureAggregation? Agg);

    /// <summary>The channel's candidate fields, in role order.</summary>
    public static IReadOnlyList<(string Name, string Label)> PoolVariables(
        FigureDefinition def, string pool) =>
        PoolItems(def, pool).Select(p => (p.Name, p.Label)).ToList();

    /// <summary>The fields each channel plots, over the mode's pools. An override's
    /// field is kept while its pool still holds it and no earlier channel claimed
    /// it; otherwise the channel takes the pool's unused fields. A cleared channel
    /// stays empty.</summary>
    public static Dictionary<string, List<string>> ResolveChannels(FigureDefinition def)
    {
        // The result maps channel id to field names. Every channel in the mode and type list gets
        // an entry, cleared ones included.
        var result = new Dictionary<string, List<string>>();
        string family = FigureTypes.FamilyOf(def.Type);
        IReadOnlyList<ChannelSpec> channels = ChannelsFor(def.Mode, def.Type, family);

        // Claims: each field plots in one channel of a pool at most.
        var claimed = new Dictionary<string, HashSet<string>>();
        // Channel order matters: earlier channels claim fields first. For example, in Rel
        // regression with vars [a, b, c], dep takes a and pred then takes the rest, [b, c].
        foreach (ChannelSpec ch in channels)
        {
            List<PoolItem> pool = PoolItems(def, ch.Pool);
            // Claims are kept per pool name, with ordinal comparison. The same field may therefore
            // appear once in dims channels and again in a measures channel.
            if (!claimed.TryGetValue(ch.Pool, out HashSet<string>? taken))
            {
                taken = claimed[ch.Pool] = new(System.StringComparer.Ordinal);
            }

            // Overrides are looked up by channel id. A channel with no override resolves purely
            // from the pool's unused fields.
            def.Enc.TryGetValue(ch.Id, out FigureChannelOverride? ovr);
            var names = new List<string>();

            // A cleared channel ends up with an empty list and claims nothing, so its fields stay
            // free for later channels in the same pool.
            if (ovr?.Cleared == true)
            {
                result[ch.Id] = names; // explicitly emptied – stays empty
                continue;
            }

            if (ch.Multi)
            {
                // The override's chosen fields, in order; with none left,
                // every unused field of the pool.
                List<string>? chosen = ovr?.VariableIds;
                // The override's list is used only when it has entries. A null or empty list falls
                // straight through to the pool default.
                if (chosen is { Count: > 0 })
                {
                    foreach (string name in chosen)
                    {
                        // An override field is kept only if it is still in the pool and not yet
                        // claimed. Names from removed roles, and repeats within the override, are
                        // dropped here.
                        if (pool.Any(p => p.Name == name) && taken.Add(name))
                        {
                            names.Add(name);
                        }
                    }
                }

                // If no override field survived, the channel takes every still-unclaimed pool
                // field in role order. This leaves nothing for later multi or single channels of
                // that pool.
                if (names.Count == 0)
                {
                    foreach (PoolItem item in pool)
                    {
                        if (taken.Add(item.Name))
                        {
                            names.Add(item.Name);
                        }
                    }
                }
            }
            else
            {
                string? pick = null;
                string? vid = ovr?.VariableId;
                // The overridden field wins only if the pool still holds it and no earlier channel
                // claimed it. Otherwise the channel falls back to the first free field.
                if (vid is not null && pool.Any(p => p.Name == vid) && taken.Add(vid))
                {
                    pick = vid;
                }

                if (pick is null)
                {
                    // Example with dims [region, year]: cat, with no override, takes region. A
                    // series override naming region then fails the claim and falls back to year.
                    foreach (PoolItem item in pool)
                    {
                        if (taken.Add(item.Name))
                        {
                            pick = item.Name;
                            break;
                        }
                    }
                }

                // If the pool has no free field, the single channel resolves to an empty list,
                // which Build then treats as missing.
                if (pick is not null)
                {
                    names.Add(pick);
                }
            }

            // Claims made above persist in the pool's set, so the next channel drawing on this
            // pool sees them.
            result[ch.Id] = names;
        }

        return result;
    }

    /// <summary>A channel's display label from its id.</summary>
    private static string ChannelLabel(string id) => id switch
    {
        "x" => "X axis",
        "y" => "Y axis",
        "size" => "Size",
        "colour" => "Colour",
        "cat" => "Category",
        "series" => "Series",
        "value" => "Value",
        "time" => "Time",
        "group" => "Group",
        "dep" => "Outcome",
        "pred" => "Predictors",
        "row" => "Rows",
        "col" => "Columns",
        "vars" => "Variables",
        "from" => "Source",
        "to" => "Target",
        "weight" => "Weight",
        "lat" => "Latitude",
        "lon" => "Longitude",
        "feature" => "Feature",
        "region" => "Region",
        "value2" => "Second value",
        _ => id.Length == 0 ? id : char.ToUpperInvariant(id[0]) + id[1..],
    };

    /// <summary>The named field's pool item, with its role's label.</summary>
    private static PoolItem FindItem(List<PoolItem> pool, string name)
    {
        // A linear search by exact name. The first matching item wins if a pool lists a name
        // twice.
        foreach (PoolItem item in pool)
        {
            if (item.Name == name)
            {
                return item;
            }
        }

        // An unknown name still yields a column that uses the name as its label and carries no
        // aggregation.
        return new PoolItem(name, name, null);
    }

    /// <summary>A pool's fields in role order, with their labels and, for
    /// measures and weights, their aggregations.</summary>
    private static List<PoolItem> PoolItems(FigureDefinition def, string pool)
    {
        // A schema rename shows through its label.
        string Label(string name) =>
            def.ColumnLabels.TryGetValue(name, out string? given)
                && !string.IsNullOrWhiteSpace(given)
                    ? given
                    : name;
        // An unrecognised pool name matches no case and returns an empty list. Any channel drawing
        // on it then resolves to no fields.
        var items = new List<PoolItem>();
        switch (pool)
        {
            case "dims":
                foreach (string n in def.Roles.Dims)
                {
                    items.Add(new PoolItem(n, Label(n), null));
                }

                break;
            case "vars":
                foreach (string n in def.Roles.Vars)
                {
                    items.Add(new PoolItem(n, Label(n), null));
                }

                break;
            case "lat":
                foreach (string n in def.Roles.Lat)
                {
                    items.Add(new PoolItem(n, Label(n), null));
                }

                break;
            case "lon":
                foreach (string n in def.Roles.Lon)
                {
                    items.Add(new PoolItem(n, Label(n), null));
                }

                break;
            case "feature":
                foreach (string n in def.Roles.Feature)
                {
                    items.Add(new PoolItem(n, Label(n), null));
                }

                break;
            case "cvars":
                foreach (string n in def.Roles.Cvars)
                {
                    items.Add(new PoolItem(n, Label(n), null));
                }

                break;
            case "grp":
                foreach (string n in def.Roles.Grp)
                {
                    items.Add(new PoolItem(n, Label(n), null));
                }

                break;
            case "nodes":
                foreach (string n in def.Roles.Nodes)
                {
                    items.Add(new PoolItem(n, Label(n), null));
                }

                break;
            // Only the measures and weights pools carry an aggregation per field. Every other
            // pool's items have none, so their request columns are plain.
            case "measures":
                foreach (FigureMeasure m in def.Roles.Measures)
                {
                    items.Add(new PoolItem(m.Column, Label(m.Column), m.Agg));
                }

                break;
            case "weights":
                foreach (FigureMeasure m in def.Roles.Weights)
                {
                    items.Add(new PoolItem(m.Column, Label(m.Column), m.Agg));
                }

                break;
        }

        return items;
    }

    /// <summary>A pool field as a request column, carrying its aggregation.</summary>
    private static FigureRequestColumn Col(PoolItem item) =>
        new() { Name = item.Name, Label = item.Label, Agg = item.Agg };
}
