namespace Renbetra.Sasquatch.Internal
{
    /// <summary>
    /// A logical stream made of physical fragments laid end to end; logical offset 0 is the start
    /// of the first fragment.
    /// </summary>
    internal sealed class LotusLogicalSource
    {
        internal required LotusPhysicalSource Physical { get; init; }
        internal required LotusFragment[] Fragments { get; init; }
        internal long Length { get; init; }
        internal LotusStreamDescription? Description { get; set; }
        internal LotusText? Text { get; set; }
        internal byte[]? Keys { get; set; }

        internal async ValueTask ReadAsync(
            long offset, Memory<byte> destination, CancellationToken token)
        {
            // Rejects reads past Length; the fragment lengths are assumed to add up to at least
            // Length.
            if (offset < 0 || offset > Length || destination.Length > Length - offset)
            {
                throw new InvalidDataException("Lotus read exceeds its logical stream.");
            }
            long start = 0;
            foreach (LotusFragment fragment in Fragments)
            {
                // Fragments that end before the offset are skipped. After the first hit, offset
                // moves to the next fragment's start, so reading continues at inside 0.
                if (offset < start + fragment.Length && !destination.IsEmpty)
                {
                    long inside = offset - start;
                    int take = (int)Math.Min(destination.Length, fragment.Length - inside);
                    await Physical.ReadAsync(
                        fragment.PhysicalOffset + inside, destination[..take], token).ConfigureAwait(false);
                    destination = destination[take..];
                    offset += take;
                }
                start += fragment.Length;
            }
        }
    }
}
