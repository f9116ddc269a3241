namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// Loads the sas7bcat catalogs given with a dataset and attaches their value labels: each column's
/// format is resolved against the catalogs, and the catalogs are kept in the file metadata.
/// </summary>
internal static class SasCompanionCatalogs
{
    /// <summary>Copies the caller's list, so later changes to it do not reach the reader.</summary>
    internal static Sas7bcatCompanionInput[] Snapshot(IReadOnlyList<Sas7bcatCompanionInput>? inputs)
    {
        var copy = inputs?.ToArray() ?? [];
        foreach (var input in copy)
        {
            ArgumentNullException.ThrowIfNull(input, nameof(inputs));
            // Exactly one of path, stream or metadata names a catalog.
            if ((input.Path is null ? 0 : 1) + (input.SeekableStream is null ? 0 : 1) + (input.Metadata is null ? 0 : 1) != 1)
                throw new ArgumentException("Each catalog input needs exactly one of Path, SeekableStream or Metadata.", nameof(inputs));
        }
        return copy;
    }

    /// <summary>Reads every catalog that is not already described.</summary>
    internal static async ValueTask<Sas7bcatDescription[]> LoadAsync(Sas7bcatCompanionInput[] inputs, CancellationToken token)
    {
        var catalogs = new Sas7bcatDescription[inputs.Length];
        for (int i = 0; i < inputs.Length; i++)
        {
            token.ThrowIfCancellationRequested();
            var input = inputs[i];
            if (input.Metadata is not null) { catalogs[i] = input.Metadata; continue; }
            await using var catalog = input.Path is not null
                ? await InternalSasCatalogParser.OpenAsync(input.Path, input.Progress, token).ConfigureAwait(false)
                : await InternalSasCatalogParser.OpenAsync(input.SeekableStream!, input.Progress, token).ConfigureAwait(false);
            catalogs[i] = catalog.Description;
        }
        return catalogs;
    }

    /// <summary>Resolves the columns' formats against the catalogs and stores the result in the dataset's description.</summary>
    internal static void Attach(InternalSasDataset dataset, Sas7bcatDescription[] catalogs, CancellationToken token)
    {
        if (catalogs.Length == 0) return;
        var description = dataset.Description!;
        var labels = SasValueLabelResolver.ResolveMetadata(description, catalogs, token);
        var columns = description.Columns.Select((column, index) => column.WithSasValueLabels(labels[index])).ToArray();
        dataset.Description = new DataFrameDescription(description.Name, description.Label, description.LogicalRowCount,
            description.PhysicalRowCount, description.DeletedRowCount, description.RecoverableDeletedRowCount, columns,
            description.Sas!.WithCatalogs(catalogs), description.Diagnostics);
    }
}
