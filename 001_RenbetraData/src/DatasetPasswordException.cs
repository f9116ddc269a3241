namespace Renbetra.Data;

/// <summary>
/// A caller-supplied password was missing or incorrect for an encrypted source file.
/// </summary>
public sealed class DatasetPasswordException(
    DatasetPasswordFailure reason,
    string message,
    Exception? innerException = null) : Exception(message, innerException)
{
    /// <summary>
    /// Lets callers tell a missing password from a wrong one without parsing the message text.
    /// </summary>
    public DatasetPasswordFailure Reason { get; } = reason;
}
