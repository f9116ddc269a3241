using System.Data.Common;
using System.Text;
using DuckDB.NET.Data;
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Curation;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;

namespace Renbetra.CurationChecks.Compute;

/// <summary>
/// What the curation checks share: the DuckDB connection and query plumbing over the frame's
/// Parquet file, finding ids, locations and navigation targets, and the text fields that the
/// text checks read.
/// </summary>
public static class CurationCheckHelpers
{
    /// <summary>How often a running query is asked for its progress.</summary>
    private static readonly TimeSpan ProgressPollInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>Characters of context kept on each side of a snippet's subject.</summary>
    private const int SnippetRadius = 30;

    /// <summary>
    /// Opens an in-memory DuckDB connection; the checks read the Parquet file directly from it.
    /// Query progress is tracked (and not printed) so that <see cref="ExecuteReaderAsync"/> can
    /// report it.
    /// </summary>
    public static async Task<DuckDBConnection> OpenDataConnectionAsync(CancellationToken cancellationToken)
    {
        var connection = new DuckDBConnection("Data Source=:memory:");
        await connection.OpenAsync(cancellationToken);
        await using var settings = connection.CreateCommand();
        settings.CommandText = "SET enable_progress_bar = true; SET enable_progress_bar_print = false;";
        await settings.ExecuteNonQueryAsync(cancellationToken);
        return connection;
    }

    /// <summary>
    /// Runs <paramref name="command"/> and returns its reader, reporting the query's progress as a
    /// fraction from 0 to 1 while it runs. Cancelling the token cancels the query.
    /// </summary>
    public static async Task<DbDataReader> ExecuteReaderAsync(
        DuckDBConnection connection,
        DuckDBCommand command,
        Action<double> reportFraction,
        CancellationToken cancellationToken)
    {
        using var registration = cancellationToken.Register(command.Cancel);
        var execution = Task.Run(() => (DbDataReader)command.ExecuteReader(), cancellationToken);
        while (await Task.WhenAny(execution, Task.Delay(ProgressPollInterval, CancellationToken.None)) != execution)
        {
            // DuckDB reports -1 while it cannot estimate the progress.
            var percentage = connection.GetQueryProgress().Percentage;
            if (percentage >= 0)
            {
                reportFraction(Math.Clamp(percentage / 100, 0, 1));
            }
        }

        var reader = await execution;
        reportFraction(1);
        return reader;
    }

    /// <summary>A SQL string literal: 'O''Brien' for O'Brien.</summary>
    public static string SqlStringLiteral(string value) => $"'{value.Replace("'", "''")}'";

    /// <summary>A quoted SQL identifier, so a column name with spaces or quotes stays one name.</summary>
    public static string SqlIdentifier(string name) => $"\"{name.Replace("\"", "\"\"")}\"";

    /// <summary>
    /// A finding id of the form <c>{checkId}:{part}:{part}</c>, built from names only so that it
    /// stays the same across runs.
    /// </summary>
    public static string MakeId(int checkId, params string[] parts) =>
        string.Join(":", parts.Prepend(checkId.ToString(System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>
    /// The one finding that stands for the variables whose queries failed while others succeeded.
    /// </summary>
    public static CurationFinding MakeQueryFailureFinding(int checkId, IReadOnlyList<string> failedColumnNames) => new()
    {
        Id = MakeId(checkId, "query-failure"),
        CheckId = checkId,
        Location = "Data file",
        Summary = $"{failedColumnNames.Count} variable(s) could not be checked",
        Body = $"The data file could not be queried for {string.Join(", ", failedColumnNames)}, so these variables were not checked.",
        FixNote = "Run the checks again. If this remains, the values of these variables cannot be read from the data file.",
    };

    /// <summary>Opens the variable's editor.</summary>
    public static CurationNavigationTarget VariableTarget(EntityResponse column) =>
        new(CurationNavigationKind.Variable, column.Id, ReadName(column) ?? string.Empty);

    /// <summary>Opens the value label set's editor.</summary>
    public static CurationNavigationTarget SetTarget(EntityResponse valueLabelSet) =>
        new(CurationNavigationKind.ValueLabelSet, valueLabelSet.Id, NameOrPlaceholder(ReadName(valueLabelSet)));

    /// <summary>The variables of the checked graph, in their file order.</summary>
    public static IReadOnlyList<EntityResponse> GetColumns(EntityCheckRequest request) =>
        request.Entities
            .Where(entity => entity.IsDataColumn())
            .OrderBy(entity => entity.GetIndex(request.MetadataContext))
            .ToList();

    /// <summary>The value label sets of the checked graph.</summary>
    public static IReadOnlyList<EntityResponse> GetValueLabelSets(EntityCheckRequest request) =>
        request.Entities.Where(entity => entity.ShapeUri == EntityShapeUris.ValueLabelsShapeUri).ToList();

    /// <summary>The name of a value label set, with a placeholder when it has none.</summary>
    public static string GetSetName(EntityResponse valueLabelSet, MetadataContext context) =>
        NameOrPlaceholder(valueLabelSet.GetName(context));

    /// <summary>The location of one value of a value label set.</summary>
    public static string SetValueLocation(string setName, string notation) => $"{setName}: value {notation}";

    /// <summary>The location of a variable's label.</summary>
    public static string VarLabelLocation(string columnName) => $"{columnName}: label";

    /// <summary>
    /// Every non-blank piece of text in the graph: the labels (and descriptions) of the dataset
    /// level entities, each variable's name, labels and descriptions, and each value label set's
    /// name and value labels. Variable names carry no field, since renaming a column would break
    /// its link to the data file. A field's language is the language its text is stored under,
    /// or the request's default language for text stored without one.
    /// </summary>
    /// <param name="request">The checked graph.</param>
    /// <param name="includeProjectDescription">Whether the description of the package, the
    /// project's top-level container, is included.</param>
    public static IEnumerable<CurationTextField> EnumerateTextFields(EntityCheckRequest request, bool includeProjectDescription) =>
        EnumerateAllTextFields(request, includeProjectDescription).Where(field => !string.IsNullOrWhiteSpace(field.Text));

    private static IEnumerable<CurationTextField> EnumerateAllTextFields(EntityCheckRequest request, bool includeProjectDescription)
    {
        var context = request.MetadataContext;
        var defaultLanguage = string.IsNullOrWhiteSpace(request.DefaultLanguage) ? "en" : request.DefaultLanguage;
        string LanguageOf(string language) => string.IsNullOrWhiteSpace(language) ? defaultLanguage : language;

        foreach (var entity in request.Entities)
        {
            switch (entity.ShapeUri)
            {
                case EntityShapeUris.PackageShapeUri:
                case EntityShapeUris.DatasetShapeUri:
                case EntityShapeUris.DatasetSeriesShapeUri:
                case EntityShapeUris.DataFrameShapeUri:
                {
                    var kind = entity.ShapeUri[(entity.ShapeUri.LastIndexOf('#') + 1)..];
                    var target = new CurationNavigationTarget(CurationNavigationKind.DatasetMetadata, entity.Id,
                        NameOrPlaceholder(entity.GetLabel(context)?.Values.FirstOrDefault(label => !string.IsNullOrWhiteSpace(label)), kind));
                    foreach (var (language, text) in entity.GetLabel(context) ?? [])
                    {
                        yield return new CurationTextField(
                            new CurationFieldRef(CurationFieldKind.VariableLabel, entity.Id, null, language),
                            $"{kind}:label:{language}", $"{kind} label", text, LanguageOf(language), target);
                    }

                    if (entity.ShapeUri == EntityShapeUris.PackageShapeUri && !includeProjectDescription)
                    {
                        break;
                    }

                    foreach (var (language, text) in entity.GetDescription(context) ?? [])
                    {
                        yield return new CurationTextField(
                            new CurationFieldRef(CurationFieldKind.RepresentationDescription, entity.Id, null, language),
                            $"{kind}:description:{language}", $"{kind} description", text, LanguageOf(language), target);
                    }

                    break;
                }

                case EntityShapeUris.DataColumnShapeUri:
                {
                    // Missing-value companions are left out, as every other check leaves them.
                    if (entity.GetIsFlaggedMissingValues(context))
                    {
                        break;
                    }

                    var name = entity.GetName(context);
                    var target = VariableTarget(entity);
                    yield return new CurationTextField(null, $"{name}:name", name, name, defaultLanguage, target);
                    foreach (var (language, text) in entity.GetLabel(context) ?? [])
                    {
                        yield return new CurationTextField(
                            new CurationFieldRef(CurationFieldKind.VariableLabel, entity.Id, null, language),
                            $"{name}:label:{language}", VarLabelLocation(name), text, LanguageOf(language), target);
                    }

                    foreach (var (language, text) in entity.GetDescription(context) ?? [])
                    {
                        yield return new CurationTextField(
                            new CurationFieldRef(CurationFieldKind.RepresentationDescription, entity.Id, null, language),
                            $"{name}:description:{language}", $"{name}: description", text, LanguageOf(language), target);
                    }

                    break;
                }

                case EntityShapeUris.ValueLabelsShapeUri:
                {
                    var setName = GetSetName(entity, context);
                    var target = SetTarget(entity);
                    yield return new CurationTextField(
                        new CurationFieldRef(CurationFieldKind.ValueLabelSetName, entity.Id, null, null),
                        $"{setName}:name", setName, entity.GetName(context), defaultLanguage, target);
                    foreach (var (notation, labels) in entity.GetValueLabelTranslations(context))
                    {
                        foreach (var (language, text) in labels)
                        {
                            yield return new CurationTextField(
                                new CurationFieldRef(CurationFieldKind.ValueLabel, entity.Id, notation, language),
                                $"{setName}:{notation}:{language}", SetValueLocation(setName, notation), text, LanguageOf(language), target);
                        }
                    }

                    break;
                }
            }
        }
    }

    /// <summary>
    /// The part of <paramref name="text"/> around the <paramref name="length"/> characters at
    /// <paramref name="index"/>, with "..." where the text was cut.
    /// </summary>
    public static string BuildSnippet(string text, int index, int length)
    {
        index = Math.Clamp(index, 0, text.Length);
        var start = Math.Max(0, index - SnippetRadius);
        var end = Math.Min(text.Length, index + Math.Max(length, 0) + SnippetRadius);
        return (start > 0 ? "..." : "") + text[start..end] + (end < text.Length ? "..." : "");
    }

    /// <summary>
    /// Replaces every whole-word occurrence of <paramref name="word"/> (not touching another letter
    /// or digit on either side) with <paramref name="replacement"/>; "colr" inside "colrs" stays.
    /// Returns the text unchanged when the word does not occur as a whole word.
    /// </summary>
    public static string ReplaceWholeWord(string text, string word, string replacement)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(word))
        {
            return text;
        }

        var result = new StringBuilder(text.Length);
        var position = 0;
        for (var found = text.IndexOf(word, StringComparison.Ordinal); found >= 0;
             found = text.IndexOf(word, found + 1, StringComparison.Ordinal))
        {
            var end = found + word.Length;
            if (found < position
                || (found > 0 && char.IsLetterOrDigit(text[found - 1]))
                || (end < text.Length && char.IsLetterOrDigit(text[end])))
            {
                continue;
            }

            result.Append(text, position, found - position).Append(replacement);
            position = end;
        }

        return result.Append(text, position, text.Length - position).ToString();
    }

    private static string? ReadName(EntityResponse entity) =>
        entity.Properties
            .Select(property => property.Value)
            .OfType<PropertyString>()
            .FirstOrDefault(property => property.Uri == PropertyUris.NameUri)?.Value;

    private static string NameOrPlaceholder(string? name, string placeholder = "Unnamed set") =>
        string.IsNullOrWhiteSpace(name) ? placeholder : name;
}
