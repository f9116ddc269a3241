namespace Renbetra.Reporting.Typst;

/// <summary>A progress update reported while a document is generated.</summary>
public sealed class DocumentProgress
{
    /// <summary>
    /// Values are stored as given; itemsRendered is not checked against zero or previous updates.
    /// </summary>
    public DocumentProgress(DocumentPhase phase, int itemsRendered, string message)
    {
        Phase = phase;
        ItemsRendered = itemsRendered;
        Message = message;
    }

    /// <summary>The current phase of generation.</summary>
    public DocumentPhase Phase { get; }

    /// <summary>The number of items rendered so far.</summary>
    public int ItemsRendered { get; }

    /// <summary>A message describing the current step.</summary>
    public string Message { get; }
}
