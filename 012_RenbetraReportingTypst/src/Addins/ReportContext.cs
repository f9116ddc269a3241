/*
 * Holds the state for one report write: the wrapped output stream, repository client, related
 * items, language and audience. Text output goes through one lazily created writer shared by all
 * OpenText calls. Item population is attempted at most once per composite id. CompleteAsync must
 * run after writing so that buffered text reaches the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Renbetra.Reporting.Typst.DocumentGeneration;
using Renbetra.Reporting.Typst.Rendering;

namespace Renbetra.Reporting.Typst.Addins;

/// <summary>
/// Runtime context for one report generation call.
/// </summary>
public sealed class ReportContext : OutputContext
{
    /// <summary>
    /// A 64 KiB buffer for the StreamWriter made in OpenText.
    /// </summary>
    private const int BufferSize = 65536;
    private readonly RepositoryClientBase client;
    private readonly IReadOnlyList<IVersionable> relatedItems;
    private readonly string language;
    private readonly string audience;
    private readonly CancellationToken cancellationToken;
    /// <summary>
    /// Composite ids already passed to PopulateItemAsync, so a repeat request for the same item is
    /// skipped even if it is still unpopulated.
    /// </summary>
    private readonly HashSet<string> populationAttempted = new();
    /// <summary>
    /// Stays null until OpenText is called; CompleteAsync flushes it when set.
    /// </summary>
    private StreamWriter streamWriter;
    private TextWriter textWriter;

    internal ReportContext(
        IVersionable item,
        OutputFormat format,
        IReadOnlyDictionary<string, string> optionValues,
        Stream output,
        RepositoryClientBase client,
        IReadOnlyList<IVersionable> relatedItems,
        string language,
        string audience,
        string title,
        string addinDirectory,
        IProgress<DocumentProgress> progress,
        CancellationToken cancellationToken)
        : base(item, format, optionValues, title, addinDirectory, progress)
    {
        Output = new ReportOutputStream(output, cancellationToken);
        this.client = client;
        this.relatedItems = relatedItems ?? Array.Empty<IVersionable>();
        // An empty language or audience is stored as null, just like a missing one.
        this.language = string.IsNullOrEmpty(language) ? null : language;
        this.audience = string.IsNullOrEmpty(audience) ? null : audience;
        this.cancellationToken = cancellationToken;
    }

    public Stream Output { get; }

    public override RepositoryClientBase Client => client;

    public override IReadOnlyList<IVersionable> RelatedItems => relatedItems;

    public override string Language => language;

    public override string Audience => audience;

    public override CancellationToken CancellationToken => cancellationToken;

    public TextWriter OpenText(bool byteOrderMark = false) => OpenText(new UTF8Encoding(byteOrderMark));

    public TextWriter OpenText(Encoding encoding)
    {
        if (encoding == null) { throw new ArgumentNullException(nameof(encoding)); }
        // Only the first call's encoding takes effect; later calls return the same writer whatever
        // encoding they pass.
        if (textWriter == null)
        {
            // leaveOpen keeps Output open if this writer is disposed.
            streamWriter = new StreamWriter(Output, encoding, BufferSize, leaveOpen: true);
            textWriter = new CancellationTextWriter(streamWriter, cancellationToken);
        }
        return textWriter;
    }

    /// <summary>Selects localized text using the context's language and audience.</summary>
    public override string Best(MultilingualString text) => ItemRenderContext.Best(
        text, language, audience);

    public override Task EnsurePopulatedAsync(IVersionable item)
    {
        if (client == null || item is not VersionableBase versionable || versionable.IsPopulated)
        {
            return Task.CompletedTask;
        }
        var key = versionable.CompositeId.ToString();
        // HashSet.Add returns false for a key already present, so the second request for an item
        // returns at once.
        if (!populationAttempted.Add(key)) { return Task.CompletedTask; }
        return client.PopulateItemAsync(versionable, cancellationToken);
    }

    internal async Task CompleteAsync()
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The text writer is flushed first so its buffered characters are in Output before Output
        // itself is flushed.
        if (streamWriter != null) { await streamWriter.FlushAsync().ConfigureAwait(false); }
        await Output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
