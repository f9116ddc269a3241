/*
 * Sets the logo size and type limits, and defines the records used to request, complete and answer
 * a logo upload.
 */
namespace Renbetra.Catalog.Domain;

public static class OrganizationLogoRules
{
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes.
    /// </summary>
    public const long MaximumSize = 5L * 1024 * 1024;

    public static bool IsAllowedType(string type)
    {
        // Exact, case-sensitive match; null or any other string returns false.
        return type is "image/png" or "image/jpeg" or "image/gif" or "image/svg+xml";
    }
}

public sealed record OrganizationLogoUploadRequest(Guid RequestId, long ExpectedRevision, string FileName, long Size,
    string ContentType);
public sealed record OrganizationLogoCompletion(Guid RequestId, long Revision);

public sealed record OrganizationLogoUploadResponse(Guid RequestId, long Revision, Guid RecordId, Guid LogicalFileId,
    Guid PhysicalFileId, string UploadUri, DateTimeOffset ExpiresAt, FileProcessingSnapshot? Processing = null);
