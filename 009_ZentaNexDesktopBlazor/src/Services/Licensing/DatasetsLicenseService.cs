/*
 * Holds the current Datasets license and moves it through three paths that share one semaphore:
 * reading the saved license file at startup, activating online by posting this computer's
 * registration with a code, and preparing a restart that can retry an earlier failed save. Every
 * path validates the XML with the verifier before it publishes a license. A save writes a
 * temporary file and then moves it over the target, so a failed write leaves the old file in
 * place. When only the save fails, the validated XML is kept in PendingSave for a later retry.
 * Changed subscribers are notified after the semaphore is released.
 */
using System.Text;
using System.Text.Json;
using Ixvoria.Renbetra.Model.Utility;
using Renbetra.Data.CommandContracts.Services;
using Serilog;

namespace ZentaNex.DesktopBlazor.Services.Licensing;

/// <summary>
/// Error is null on success; PendingXml carries validated XML that could not be saved; CodeRejected
/// marks failures blamed on the activation code itself.
/// </summary>
internal sealed record LicenseActivationResult(
    string? Error, string? PendingXml = null, bool CodeRejected = false);

public sealed class DatasetsLicenseService : IDatasetsLicenseContext, IDisposable
{
    private readonly string path;
    private readonly HttpClient store;
    private readonly DatasetsLicenseVerifier verifier;
    private readonly Func<CancellationToken, Task<RegistrationInformation>> readRegistration;
    /// <summary>
    /// A count of one means the startup check, activation and restart preparation never run at the
    /// same time.
    /// </summary>
    private readonly SemaphoreSlim operation = new(1, 1);
    /// <summary>
    /// Written and read through Volatile, so Current can be read from any thread without taking the
    /// semaphore.
    /// </summary>
    private DatasetsLicense? current;
    /// <summary>
    /// Becomes true once the startup check finishes or a license is saved; after that,
    /// CheckAtStartupAsync returns the cached startupError without touching the file.
    /// </summary>
    private bool checkedAtStartup;
    private string? startupError;
    private LicenseActivationResult? pendingSave;
    /// <summary>
    /// Once true, activation refuses and PrepareAndRestartAsync returns null without doing
    /// anything.
    /// </summary>
    private bool restarting;

    public DatasetsLicense? Current => Volatile.Read(ref current);
    internal LicenseActivationResult? PendingSave => Volatile.Read(ref pendingSave);
    public event Func<Task>? Changed;

    internal DatasetsLicenseService(string path, HttpClient store, DatasetsLicenseVerifier verifier,
        Func<CancellationToken, Task<RegistrationInformation>> readRegistration)
    {
        this.path = path;
        this.store = store;
        this.verifier = verifier;
        this.readRegistration = readRegistration;
    }

    internal async Task<string?> CheckAtStartupAsync(CancellationToken cancellationToken)
    {
        // Waits for the semaphore, whereas ActivateAsync gives up at once if it is busy.
        await operation.WaitAsync(cancellationToken);
        try
        {
            if (checkedAtStartup)
            {
                return startupError;
            }

            // The share flags let other handles read, delete or rename the file while it is open
            // here.
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                                             FileShare.Read | FileShare.Delete))
            {
                // The InvalidDataException is caught below and becomes startupError instead of
                // escaping.
                if (file.Length > 4194308L)
                {
                    throw new InvalidDataException("The saved license file is too large.");
                }

                // A byte order mark in the file overrides the UTF-8 default.
                using var reader = new StreamReader(file, Encoding.UTF8, true);
                var xml = await reader.ReadToEndAsync(cancellationToken);
                // Registration is passed as a delegate rather than being read before validation.
                var license = await verifier.ValidateAsync(
                    xml, () => readRegistration(cancellationToken));
                // A cancellation here escapes every catch below, so checkedAtStartup stays false
                // and the next call tries again.
                cancellationToken.ThrowIfCancellationRequested();
                Volatile.Write(ref current, license);
            }
            checkedAtStartup = true;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            checkedAtStartup = true;
        }
        catch (InvalidDataException exception)
        {
            startupError = exception.Message;
            checkedAtStartup = true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            startupError = "The saved license could not be read. Check access to your application data folder.";
            checkedAtStartup = true;
        }
        finally
        {
            operation.Release();
        }

        // Notifying after the release means a handler that calls back into the service does not
        // wait on a semaphore that is still held.
        if (Current is not null)
        {
            await NotifyChangedAsync();
        }

        return startupError;
    }

    internal async Task<LicenseActivationResult> ActivateAsync(string code, string? pendingXml,
        CancellationToken cancellationToken)
    {
        // A zero timeout makes this a try-acquire that returns false immediately when another
        // operation holds the semaphore.
        if (!await operation.WaitAsync(0, cancellationToken))
        {
            return new LicenseActivationResult("Another license check is in progress. Please try again.");
        }

        try
        {
            if (restarting)
            {
                return new LicenseActivationResult("Datasets is restarting.");
            }

            RegistrationInformation? activationRegistration = null;
            // A non-null pendingXml retries XML already received from the store, skipping both the
            // code check and the request.
            var xml = pendingXml;
            if (xml is null)
            {
                if (string.IsNullOrWhiteSpace(code))
                {
                    return new LicenseActivationResult("Enter an activation code.", CodeRejected: true);
                }

                // The registration is read once and reused by the validation delegate below, so
                // the same registration that was sent is also the one checked.
                activationRegistration = await readRegistration(cancellationToken);
                xml = await RequestLicenseAsync(code.Trim(), activationRegistration, cancellationToken);
            }

            var result = await ValidateAndSaveAsync(
                xml, cancellationToken,
                () => activationRegistration is not null
                    ? Task.FromResult(activationRegistration)
                    : readRegistration(cancellationToken));
            if (result.Error is not null)
            {
                return result;
            }
        }
        catch (ActivationCodeException exception)
        {
            return new LicenseActivationResult(exception.Message, CodeRejected: true);
        }
        catch (InvalidDataException exception)
        {
            return new LicenseActivationResult(exception.Message);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new LicenseActivationResult("The Renbetra Store request timed out. Please try again.");
        }
        catch (HttpRequestException)
        {
            return new LicenseActivationResult(
                "Could not reach the Renbetra Store. Check your connection and try again.");
        }
        catch (UriFormatException)
        {
            return new LicenseActivationResult(
                "The activation code could not be submitted. Check the code and try again.",
                CodeRejected: true);
        }
        catch (JsonException)
        {
            return new LicenseActivationResult(
                "The Renbetra Store returned an invalid activation response.");
        }
        finally
        {
            operation.Release();
        }

        // Reached only on success, after the semaphore has been released.
        await NotifyChangedAsync();
        return new LicenseActivationResult(null);
    }

    /// <summary>Applies a pending license save/use choice before restarting. Returns an error message.</summary>
    public async Task<string?> PrepareAndRestartAsync(
        Func<Task<PendingLicenseRestartChoice>> choose, Func<Task<bool>> confirmAndRestart)
    {
        await operation.WaitAsync();
        var saved = false;
        try
        {
            if (restarting)
            {
                return null;
            }

            // The choice callback is consulted only when an earlier save failed and left its XML
            // behind.
            var pending = PendingSave?.PendingXml;
            if (pending is not null)
            {
                switch (await choose())
                {
                    // RestartAnyway leaves the pending XML unsaved and goes straight on to the
                    // restart.
                    case PendingLicenseRestartChoice.RestartAnyway:
                        break;
                    case PendingLicenseRestartChoice.RetrySave:
                        // An uncancellable token means a retry that has started is never
                        // interrupted partway through the file move.
                        var retry = await ValidateAndSaveAsync(
                            pending, CancellationToken.None,
                            () => readRegistration(CancellationToken.None));
                        if (retry.Error is not null)
                        {
                            return retry.Error;
                        }

                        saved = true;
                        break;
                    // Any other choice cancels the restart and returns no error.
                    default:
                        return null;
                }
            }

            // A false answer leaves restarting unset, so the service stays usable.
            restarting = await confirmAndRestart();
        }
        catch (InvalidDataException exception)
        {
            return exception.Message;
        }
        finally
        {
            operation.Release();
            // Runs after the release, and only when the retried save succeeded.
            if (saved)
            {
                await NotifyChangedAsync();
            }
        }

        return null;
    }

    private async Task<LicenseActivationResult> ValidateAndSaveAsync(string xml,
        CancellationToken cancellationToken, Func<Task<RegistrationInformation>> readHardware)
    {
        // Validation comes first, so invalid XML throws before anything is written.
        var license = await verifier.ValidateAsync(xml, readHardware);
        try
        {
            await SaveAsync(xml, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Returning the XML together with the error lets the caller retry later by passing it
            // back as pendingXml.
            var result = new LicenseActivationResult(
                "The license could not be saved. Check access to your application data folder, then retry saving.",
                xml);
            Volatile.Write(ref pendingSave, result);
            return result;
        }

        // The license is published only after the file is on disk; clearing the startup state
        // makes a later CheckAtStartupAsync return null without re-reading.
        Volatile.Write(ref current, license);
        Volatile.Write(ref pendingSave, null);
        startupError = null;
        checkedAtStartup = true;
        return new LicenseActivationResult(null);
    }

    private async Task<string> RequestLicenseAsync(string code, RegistrationInformation registration,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/License/Activate")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(registration), Encoding.UTF8, "application/json")
        };
        // Escaping keeps arbitrary characters in the code out of the raw header value.
        request.Headers.Add("X-Renbetra-Activation-Code", Uri.EscapeDataString(code));
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

        using var response = await store.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidDataException(
                $"The Renbetra Store returned HTTP {(int)response.StatusCode}. Please try again.");
        }

        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
        // The body is one JSON string: either license XML, recognised by a leading '<' after
        // whitespace, or a status word. For example, "invalidCode" maps to the rejected-code
        // message below. A JSON null falls through to the unrecognized-response message.
        var envelope = await JsonSerializer.DeserializeAsync<string>(body, cancellationToken: cancellationToken);
        if (envelope is not null && envelope.TrimStart().StartsWith("<", StringComparison.Ordinal))
        {
            return envelope;
        }

        // These statuses blame the code, so ActivationCodeException makes ActivateAsync set
        // CodeRejected.
        var activationError = envelope switch
        {
            "noActivationCode" => "Enter an activation code.",
            "invalidCode" => "The Renbetra Store did not recognize that code. Check it and try again.",
            "productMismatch" => "This activation code is for a different product.",
            "expirationPast" => "This activation code has expired.",
            _ when envelope?.StartsWith("maintenanceExpiredVersionTooNew", StringComparison.Ordinal) is true
                => "This activation code does not cover this version of Datasets.",
            _ => null
        };
        if (activationError is not null)
        {
            throw new ActivationCodeException(activationError);
        }

        // All remaining statuses are reported as store or registration problems, not as code
        // rejections.
        var message = envelope switch
        {
            "invalidVersion" => "The Renbetra Store could not verify this Datasets version.",
            "noRegistrationInformation" or "invalidRegistrationInformation"
                => "The Renbetra Store could not read this computer’s registration.",
            _ when envelope?.StartsWith("error", StringComparison.Ordinal) is true
                => "The Renbetra Store could not complete activation. Please try again.",
            _ => "The Renbetra Store returned an unrecognized activation response."
        };
        throw new InvalidDataException(message);
    }

    private async Task SaveAsync(string xml, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        // Keeping the temporary file in the target directory keeps the later move within one
        // folder.
        var temporary = Path.Combine(
            directory, $".DatasetsLicense-{Guid.NewGuid():N}.tmp");
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None
        };
        if (!OperatingSystem.IsWindows())
        {
            // The new file is created readable and writable only by its owner.
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        var temporaryFile = new FileStream(temporary, options);
        try
        {
            await using (temporaryFile)
            {
                await temporaryFile.WriteAsync(Encoding.UTF8.GetBytes(xml), cancellationToken);
                // Flushing to disk before the move means the renamed file already holds the full
                // content.
                temporaryFile.Flush(flushToDisk: true);
            }

            // Cancelling after the write still leaves the old license in place, because the catch
            // deletes the temporary file.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, path, overwrite: true);
        }
        catch
        {
            try
            {
                File.Delete(temporary);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Log.Warning("Could not clean up a temporary Datasets license file");
            }

            throw;
        }
    }

    private async Task NotifyChangedAsync()
    {
        // Each handler is awaited in turn and a throwing handler is logged, so one failure does
        // not stop the others; a null event yields an empty list.
        foreach (var handler in Changed?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try
            {
                await ((Func<Task>)handler)();
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "Could not refresh a Datasets license display");
            }
        }
    }

    /// <summary>
    /// A private type, so that ActivateAsync can tell code rejections apart from other
    /// InvalidDataException failures.
    /// </summary>
    private sealed class ActivationCodeException(string message) : Exception(message);

    public void Dispose()
    {
        // The service disposes the HttpClient it was given, so callers must not keep using it
        // afterwards.
        store.Dispose();
        operation.Dispose();
    }
}
