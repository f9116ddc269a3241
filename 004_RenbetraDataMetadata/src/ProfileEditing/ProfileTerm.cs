/*
 * Holds a DcTapProperty with the DcTap in DefinedBy, others in AlsoDefinedBy, a match kind and a
 * shape flag.
 */
namespace Renbetra.Data.Metadata.ProfileEditing;

public sealed record ProfileTerm(
    DcTapProperty Property,
    DcTap DefinedBy,
    IReadOnlyList<DcTap> AlsoDefinedBy,
    ProfileTermMatch Match,
    bool AlreadyInShape
);
