using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DuckDB.NET.Data;
using Renbetra.Figures;
using Renbetra.Figures.Compute;
using Renbetra.Figures.Rendering;

namespace Renbetra.Figures.Compute.Tests;

/// <summary>A small survey-like Parquet file, written once by DuckDB for all tests.</summary>
public sealed class SurveyFile : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "figures-" + Guid.NewGuid().ToString("N") + ".parquet");

    public SurveyFile()
    {
        using var connection = new DuckDBConnection("Data Source=:memory:");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"""
            COPY (SELECT
                ['North','South','East','West'][(i % 4) + 1] AS region,
                ['North','South','East','West'][((i * 3 + i // 4) % 4) + 1] AS dest,
                CASE WHEN (i // 16) % 2 = 0 THEN 'F' ELSE 'M' END AS sex,
                CAST(2020 + (i // 4) % 4 AS VARCHAR) AS year,
                1000.0 + (i * 37) % 500 + (i % 4) * 200 + ((i // 4) % 4) * 50 AS income,
                20.0 + i % 50 AS age,
                (20.0 + i % 50) * 0.5 + (i * 13) % 17 AS score,
                50.0 + (i % 4) * 2 + (i % 7) * 0.1 AS lat,
                10.0 + (i % 4) * 3 + (i % 5) * 0.1 AS lon,
                CASE WHEN i = 199 THEN -1.0 ELSE 1.0 + i % 3 END AS badweight
              FROM range(200) t(i))
            TO '{Path}' (FORMAT PARQUET)
            """;
        command.ExecuteNonQuery();
    }

    public void Dispose() => File.Delete(Path);
}

public sealed class FigureTests(SurveyFile file) : IClassFixture<SurveyFile>
{
    // Four square regions side by side, keyed by name; West is a MultiPolygon.
    private const string Boundaries = """
        {"type":"FeatureCollection","features":[
          {"type":"Feature","properties":{"name":"North","code":1},"geometry":{"type":"Polygon","coordinates":[[[0,1],[1,1],[1,2],[0,2],[0,1]],[[0.2,1.2],[0.4,1.2],[0.4,1.4]]]}},
          {"type":"Feature","properties":{"name":"South","code":2},"geometry":{"type":"Polygon","coordinates":[[[0,0],[1,0],[1,1],[0,1],[0,0]]]}},
          {"type":"Feature","properties":{"name":"East","code":3},"geometry":{"type":"Polygon","coordinates":[[[1,0],[2,0],[2,2,5],[1,2],[1,0]]]}},
          {"type":"Feature","properties":{"name":"West","code":4},"geometry":{"type":"MultiPolygon","coordinates":[[[[-1,0],[0,0],[0,1],[-1,0]]],[[[-1,1],[0,1],[0,2],[-1,1]]]]}},
          {"type":"Feature","properties":{"name":"Nowhere"},"geometry":{"type":"Point","coordinates":[5,5]}}
        ]}
        """;

    /// <summary>One available figure type of each family the catalogue lists (the comparison
    /// family has none), its channels as "id=col,col;...", the SVG element its marks are drawn
    /// with, how many of them the data must add, and a text that only the computed data puts there.</summary>
    public static TheoryData<string, string, string, int, string> Families => new()
    {
        { "columns", "cat=region;value=income", "rect", 4, "North" },
        { "bars-grouped", "cat=region;series=sex;value=income", "rect", 8, "South" },
        { "line", "cat=year;series=sex;value=score", "path", 2, "2023" },
        { "histogram", "value=income", "rect", 3, "n=200" },
        { "scatter", "x=age;y=score", "circle", 200, "R2 = " },
        { "donut", "cat=region;value=*", "path", 4, "East" },
        { "heatmap", "cat=region;series=sex;value=income", "rect", 8, "West" },
        { "corr-matrix", "vars=income,age,score", "rect", 9, "score" },
        { "sankey", "from=region;to=dest", "path", 4, "North" },
        { "centrality", "from=region;to=dest", "text", 4, "PageRank" },
        { "choropleth", "value=income;feature=region", "path", 4, "income" },
        { "table", "", "text", 8, "North" },
        { "summary", "cat=region;value=income", "text", 8, "South" },
        { "trend-multi", "time=year;value=income;series=region", "path", 4, "2023" },
        { "change-bars", "time=year;value=income;series=region", "rect", 4, "West" },
        { "lorenz", "var=income", "path", 1, "Gini" },
        { "quantile-compare", "var=income;group=region", "circle", 4, "East" },
        { "pca-biplot", "vars=income,age,score", "circle", 200, "PC1" },
        { "dendrogram", "vars=income,age,score;group=region", "path", 3, "West" },
        { "moran", "value=income;lat=lat;lon=lon;region=region", "circle", 4, "Moran's I" },
    };

    [Theory]
    [MemberData(nameof(Families))]
    public async Task EachFamilyComputesAndRendersItsMarks(string type, string channels, string mark, int minMarks, string text)
    {
        var request = Request(type, channels);
        var result = await new FigureComputeService().ComputeAsync(file.Path, request);
        Assert.Null(result.Error);
        Assert.Equal(200, result.RowsUsed + result.RowsExcluded);

        var definition = new FigureDefinition { Type = type, Mode = FigureTypes.Types[type].Modes[0], GeoJoinProperty = "name" };
        var geometry = type == "choropleth" ? GeoJsonParser.Parse(Boundaries, "name") : null;
        string svg = FigureRenderer.Render(new FigureRenderInput { Definition = definition, Data = result, Geometry = geometry });
        string empty = FigureRenderer.Render(new FigureRenderInput { Definition = definition, Geometry = geometry });

        XDocument.Parse(svg);
        Assert.DoesNotContain("No data", svg);
        Assert.Contains(text, svg);
        // A path counts only when it draws something.
        int Count(string s) => Regex.Matches(s, mark == "path" ? "<path d=\"M" : "<" + mark + "[ >]").Count;
        Assert.True(Count(svg) - Count(empty) >= minMarks, $"{type}: {Count(svg) - Count(empty)} <{mark}> marks from the data");
    }

    [Fact]
    public async Task MarksKeepToThePlotAndToTheirScales()
    {
        string Draw(string type, FigureComputeResult data) => FigureRenderer.Render(new FigureRenderInput
        {
            Definition = new FigureDefinition { Type = type, Mode = FigureTypes.Types[type].Modes[0], GeoJoinProperty = "name" },
            Data = data,
            Geometry = type == "symbol" ? GeoJsonParser.Parse(Boundaries, "name") : null,
        });

        // Symbol radii follow each value's share of the largest, whatever the data's magnitude.
        string symbols = Draw("symbol", await new FigureComputeService().ComputeAsync(file.Path, Request("symbol", "value=income;feature=region")));
        Assert.Equal(10.5, Regex.Matches(symbols, "<circle [^>]*r=\"([^\"]+)\"").Max(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)));

        // The last ridge stands on the bottom of the plot, where the grid lines end.
        string ridges = Draw("ridgeline", await new FigureComputeService().ComputeAsync(file.Path, Request("ridgeline", "value=income;cat=region")));
        string bottom = Regex.Match(ridges, "<line [^>]*y2=\"([^\"]+)\" stroke=\"#d6dfe9\"").Groups[1].Value;
        Assert.Equal(bottom, Regex.Matches(ridges, "<path d=\"M[^ ]+ ([^ ]+) [^\"]+\" fill=\"[^\"]+\" fill-opacity=\"0.62\"")[^1].Groups[1].Value);

        // A flow that takes most of the ring bends its ribbon end the long way round.
        var chord = new FigureComputeResult { Type = "chord", Network = new NetworkResult { Nodes = ["A", "B"], Matrix = [[0, 9], [1, 0]] } };
        Assert.Matches("<path d=\"M[^\"]* 0 1 1 [^\"]*\" fill=\"[^\"]+\" fill-opacity=\"0.42\"", Draw("chord", chord));

        // A group whose interval runs off to infinity leaves the axis to the finite ones.
        var summary = new SummaryResult { MeasureLabel = "income" };
        summary.Groups.Add(new SummaryGroup { Label = "A", N = 2, Mean = 5, CiLo = double.NegativeInfinity, CiHi = double.PositiveInfinity });
        summary.Groups.Add(new SummaryGroup { Label = "B", N = 9, Mean = 7, CiLo = 6, CiHi = 8 });
        string ci = Draw("ci", new FigureComputeResult { Type = "ci", Summary = summary });
        Assert.Equal(2, Regex.Matches(ci, "<circle cx=\"([^\"]+)\" cy=\"[^\"]+\" r=\"5\"").Select(m => m.Groups[1].Value).Distinct().Count());
    }

    [Fact]
    public async Task AnUncomputableRequestFailsWithItsMessage()
    {
        var missing = await new FigureComputeService().ComputeAsync(file.Path, Request("columns", "cat=region"));
        Assert.Equal("columns", missing.Type);
        Assert.Equal("The 'value' channel is required for this figure.", missing.Error);
        Assert.Null(missing.Cube);

        var noTime = await new FigureComputeService().ComputeAsync(file.Path, Request("trend-multi", "value=income"));
        Assert.Equal("A time variable is required for trends.", noTime.Error);

        var weighted = Request("columns", "cat=region;value=income");
        weighted.WeightColumn = "badweight";
        var negative = await new FigureComputeService().ComputeAsync(file.Path, weighted);
        Assert.Equal("Survey weights must be non-negative.", negative.Error);

        string svg = FigureRenderer.Render(new FigureRenderInput { Definition = new FigureDefinition { Type = "columns" }, Data = missing });
        Assert.Contains("The 'value' channel is required for this figure.", svg);
    }

    [Fact]
    public void AWorkbookDragSwapsEqualTilesAndGravityClosesGaps()
    {
        WorkbookTile Tile(int x, int y, int w, int h) => new() { Id = Guid.NewGuid(), X = x, Y = y, W = w, H = h };
        var a = Tile(0, 0, 4, 3);
        var b = Tile(4, 0, 4, 3);
        var c = Tile(0, 5, 6, 2);
        var tiles = new List<WorkbookTile> { a, b, c };

        // Dragging a onto b's place swaps them; c, left hanging below a gap, rises to row 3.
        WorkbookGridLayout.ApplyGesture(tiles, a.Id, 4, 0, 4, 3, isResize: false);
        Assert.Equal((4, 0), (a.X, a.Y));
        Assert.Equal((0, 0), (b.X, b.Y));
        Assert.Equal((0, 3), (c.X, c.Y));

        // Widening b over a pushes a below it; a resize never swaps.
        WorkbookGridLayout.ApplyGesture(tiles, b.Id, 0, 0, 20, 3, isResize: true);
        Assert.Equal((0, 12), (b.X, b.W));
        Assert.Equal(3, a.Y);
        Assert.True(WorkbookGridLayout.IsValid(tiles));
        Assert.Equal(6, c.Y);
        // A new tile takes the first free place in reading order, left of a.
        Assert.Equal((0, 3), WorkbookGridLayout.PlaceNew(tiles, 4, 2));
    }

    [Fact]
    public void GeoJsonBoundariesParseToOuterRingsByJoinKey()
    {
        var geometry = GeoJsonParser.Parse(Boundaries, "code");
        // The point feature has no rings and is dropped; holes and altitudes are ignored.
        Assert.Equal(new[] { "1", "2", "3", "4" }, geometry.Features.Select(f => f.Key));
        Assert.Equal(5, geometry.Features[0].Rings[0].Length);
        Assert.Equal(new[] { 2.0, 2.0 }, geometry.Features[2].Rings[0][2]);
        Assert.Equal(2, geometry.Features[3].Rings.Count);
        Assert.Equal(new[] { "name", "code" }, GeoJsonParser.PropertyNames(Boundaries));
    }

    private static FigureComputeRequest Request(string type, string channels)
    {
        var request = new FigureComputeRequest { Type = type, Mode = FigureTypes.Types[type].Modes[0] };
        if (type == "table")
        {
            request.Table = new FigureTableRequest
            {
                RowDims = { Column("region") },
                ColDims = { Column("sex") },
                Measure = Column("income"),
            };
        }
        foreach (var spec in channels.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var (id, names) = (spec.Split('=')[0], spec.Split('=')[1].Split(','));
            var channel = new FigureRequestChannel { Id = id, Multi = names.Length > 1 };
            channel.Columns.AddRange(names.Select(n => n == "*" ? FigureRequestColumn.RowCount() : Column(n)));
            request.Channels.Add(channel);
        }
        return request;
    }

    private static FigureRequestColumn Column(string name) => new() { Name = name, Label = name };
}
