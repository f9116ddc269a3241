/*
 * Processing status update for one physical file of a logical file, with IsNewerThan deciding
 * whether it supersedes an earlier update.
 */
namespace Renbetra.Catalog.Domain;

public sealed class FileProcessingStatusChange
{
    public long Revision { get; init; }

    public required Guid PhysicalFileId { get; init; }

    public required Guid LogicalFileId { get; init; }

    public required FileProcessingStatus Status { get; init; }

    public string? FailureReason { get; init; }

    public FileProcessingSnapshot? Processing { get; init; }

    public bool IsNewerThan(FileProcessingStatusChange previous)
    {
        // Revision decides first; progress is compared only when revisions tie.
        if (Revision != previous.Revision)
        {
            return Revision > previous.Revision;
        }

        var progress = Processing?.Progress;
        var prior = previous.Processing?.Progress;
        // On a tie, newer needs progress with a higher Generation, or an equal Generation and a
        // higher Sequence, e.g. (2,1) beats (1,9); null progress is never newer, and equal
        // progress returns false.
        return progress is not null &&
               (prior is null ||
                progress.Generation > prior.Generation ||
                (progress.Generation == prior.Generation && progress.Sequence > prior.Sequence));
    }
}
