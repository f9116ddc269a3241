/*
 * Runs the Typst compiler as a child process, writing the source to its standard input and either
 * returning the compiled output as text or moving the output file onto a destination path. Each
 * run takes a permit from a process supervisor, then drains stdout and stderr into bounded buffers
 * while it writes input and waits for exit. A nonzero exit, a missing output file, cancellation or
 * a pipe that stays open after exit raises an error. On failure it kills the process and waits for
 * it to exit within the cleanup timeout. If that cleanup fails, the permit and the process
 * resources pass to the supervisor's recovery, which retries and finally waits for exit. The local
 * functions share the process, the task list, the kill task and the I/O cancellation source, so
 * CleanupOutOfBandAsync runs either from the finally block or from recovery, never both.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Text;
using Serilog;

namespace Renbetra.Catalog.Reports.DocumentGeneration;

public class TypstRunner
{
    /// <summary>
    /// Caps what is kept from each pipe at 64 KiB, truncation marker included.
    /// </summary>
    internal const int DiagnosticByteLimit = 64 * 1024;
    /// <summary>
    /// One budget, used for the kill plus exit wait, for the pipe work still running after Typst
    /// exits, and for the I/O wait during cleanup.
    /// </summary>
    private static readonly TimeSpan CleanupTimeout = TimeSpan.FromSeconds(5);

    public static Task<string> RunTypstAsync(string typstContent, string? targetFileName = null, bool isHtml = false, string? fontPath = null) =>
        RunTypstAsync(typstContent, CancellationToken.None, targetFileName, isHtml, fontPath);

    /// <summary>
    /// Uses the resolved executable, the default timeout, Process.Kill and the shared supervisor.
    /// </summary>
    public static Task<string> RunTypstAsync(string typstContent,
        CancellationToken cancellationToken,
        string? targetFileName = null,
        bool isHtml = false,
        string? fontPath = null) =>
        RunTypstAsync(
            typstContent,
            targetFileName,
            isHtml,
            fontPath,
            cancellationToken,
            new ProcessStartInfo(ExecutablePath),
            CleanupTimeout,
            null,
            null);

    /// <summary>
    /// Compiles Typst read from standard input into a unique sibling staging path. The staging path
    /// satisfies Typst's target requirement without overwriting the caller's destination on a
    /// compile error, timeout, or output cleanup failure.
    /// </summary>
    internal static async Task<string> RunTypstAsync(string typstContent,
        string? targetFileName,
        bool isHtml,
        string? fontPath,
        CancellationToken cancellationToken,
        ProcessStartInfo startInfo,
        TimeSpan cleanupTimeout,
        Action<Process>? terminate,
        TypstProcessSupervisor? supervisor = null)
    {
        // Null content is rejected before a permit is taken, so nothing needs releasing.
        ArgumentNullException.ThrowIfNull(typstContent);
        cancellationToken.ThrowIfCancellationRequested();
        supervisor ??= TypstProcessSupervisor.Shared;

        // With a target, staging sits beside it so the final move stays in one directory. Without
        // one, staging goes to the temp folder and the content is returned.
        var target = targetFileName is null ? null : Path.GetFullPath(targetFileName);
        var targetDirectory = target is null ? Path.GetTempPath()
            : Path.GetDirectoryName(target)!;
        // The N format gives 32 hex digits without hyphens, so concurrent runs in one folder get
        // distinct names.
        var staging = Path.Combine(targetDirectory, $".typst-{Guid.NewGuid():N}.tmp");

        // If cancellation ends this wait, it throws before the try block, so no permit or process
        // is held.
        var slot = await supervisor.AcquireAsync(cancellationToken);
        var process = new Process { StartInfo = startInfo };
        var ioCancellation = new CancellationTokenSource();
        var stdout = new DiagnosticCapture();
        var stderr = new DiagnosticCapture();
        var tasks = new List<Task>();
        // Both tasks start out completed so that cleanup can await them even when the process
        // never started.
        var outputDrains = Task.CompletedTask;
        var exit = Task.CompletedTask;
        Task? kill = null;
        var started = false;
        // Once this is true, recovery owns the process and the permit, and the finally block must
        // not dispose or release them.
        var recoveryOwnsResources = false;

        try
        {
            ConfigureStartInfo(startInfo, staging, isHtml, fontPath);
            cancellationToken.ThrowIfCancellationRequested();
            started = process.Start();
            if (!started)
                throw new InvalidOperationException("Typst did not start.");

            // Drain both pipes before waiting for exit, as required by System.Diagnostics.Process.
            tasks.Add(stdout.DrainAsync(process.StandardOutput.BaseStream, ioCancellation.Token));
            tasks.Add(stderr.DrainAsync(process.StandardError.BaseStream, ioCancellation.Token));
            // Captured before the exit and write tasks are added, so it covers only the two
            // readers.
            outputDrains = Task.WhenAll(tasks);
            // Tied to ioCancellation rather than the caller's token, so only cleanup cancels the
            // exit wait.
            exit = process.WaitForExitAsync(ioCancellation.Token);
            tasks.Add(exit);
            tasks.Add(WriteInputAsync(process.StandardInput, typstContent, cancellationToken));
            // A copy is taken because the kill task is added to tasks later, and cleanup awaits
            // tasks.
            var pending = new List<Task>(tasks);
            using var pipeDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            while (pending.Count > 0)
            {
                // Awaiting the completed task rethrows its fault. For example, if Typst exits at
                // time t but a descendant keeps stdout open, the deadline fires at t plus the
                // timeout and throws OperationCanceledException.
                var completed = await Task.WhenAny(pending).WaitAsync(pipeDeadline.Token);
                await completed;
                pending.Remove(completed);

                // Once Typst exits, the remaining pipe work only gets the cleanup timeout to finish.
                if (ReferenceEquals(completed, exit))
                    pipeDeadline.CancelAfter(cleanupTimeout);
            }

            // ExitCode is read only after the loop has seen the exit task complete.
            if (process.ExitCode != 0)
                throw new InvalidOperationException(
                    $"Typst compilation failed with exit code {process.ExitCode}."
                    + $"\nStandard error:\n{stderr.GetText()}\nStandard output:\n{stdout.GetText()}");

            cancellationToken.ThrowIfCancellationRequested();

            // A zero-length file counts as no output.
            var staged = new FileInfo(staging);
            if (!staged.Exists || staged.Length == 0)
                throw new InvalidOperationException("Typst compilation did not produce an output file.");

            // A PDF is read as Latin-1, one character per byte, so Encoding.Latin1.GetBytes gives
            // the document back whole; HTML is UTF-8 text.
            if (target is null)
                return await File.ReadAllTextAsync(staging, isHtml ? Encoding.UTF8 : Encoding.Latin1, cancellationToken);

            // A cancellation seen here leaves the destination untouched.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(staging, target, overwrite: true);
            // When the output was written to a file, null is returned instead of content.
            return null;
        }
        catch (Exception failure)
        {
            // A cancellation the caller did not request is reported as a timeout, with the
            // original kept as the inner exception.
            var primary = failure is OperationCanceledException && !cancellationToken.IsCancellationRequested
                ? new TimeoutException("Typst exited, but its input/output pipes did not close in time.", failure)
                : failure;

            // If the process never started, there is nothing to kill; the failure is rethrown and
            // the finally block still cleans up.
            if (started)
            {
                // Closing stdin first gives Typst end of input before it is killed.
                ClosePipe(process.StandardInput.BaseStream);
                try
                {
                    // Only after cleanup does the invoking operation observe the failure.
                    await CleanupAsync();
                }
                catch (Exception cleanupFailure)
                {
                    // The Id is read now because recovery later disposes the process.
                    var processId = process.Id;
                    recoveryOwnsResources = true;
                    // Recovery runs in the background. The supervisor releases the permit only
                    // after cleanup succeeds, so the caller gets the exception without waiting.
                    var recovery = supervisor.RecoverAsync(RecoverAsync, slot, processId);
                    // Only a faulted recovery is logged. The task itself travels inside the thrown
                    // exception.
                    _ = recovery.ContinueWith(
                        task => Log.Error(task.Exception, "Typst process {ProcessId} recovery failed; capacity remains reserved", processId),
                        CancellationToken.None,
                        TaskContinuationOptions.OnlyOnFaulted,
                        TaskScheduler.Default);
                    throw new TypstTerminationException(processId, primary, cleanupFailure, recovery);
                }
            }

            // Rethrows the primary failure with its original stack trace.
            ExceptionDispatchInfo.Throw(primary);
            throw;
        }
        finally
        {
            // Runs on success, on failure and when the process never started, unless recovery has
            // taken over.
            if (!recoveryOwnsResources)
            {
                // Cleanup comes before the permit is released, so capacity is never freed while
                // the process is still held.
                await CleanupOutOfBandAsync();
                slot.Dispose();
            }
        }

        // The kill and the exit wait share one deadline. For example, if the kill takes 2 s of a 5
        // s timeout, the exit wait gets the remaining 3 s.
        async Task CleanupAsync()
        {
            using var deadline = new CancellationTokenSource(cleanupTimeout);
            Exception? killFailure = null;

            // Acts when a kill from an earlier attempt is unfinished or the process is still
            // running.
            if ((kill is not null && !kill.IsCompleted) || !process.HasExited)
            {
                // A kill that is still pending is reused rather than a second one started.
                if (kill is null || kill.IsCompleted)
                {
                    // The kill runs on the thread pool so that a blocking termination can be
                    // abandoned at the deadline. terminate replaces Process.Kill when supplied.
                    kill = Task.Run(() =>
                    {
                        if (terminate is null)
                            process.Kill();
                        else
                            terminate(process);
                    });
                    // Added to tasks so that out-of-band cleanup also awaits it.
                    tasks.Add(kill);
                }

                try { await kill.WaitAsync(deadline.Token); }
                catch (Exception cleanupFailure)
                {
                    killFailure = cleanupFailure;
                    // A termination call that has already failed still lets the exit wait decide.
                    if (!kill.IsCompleted)
                        throw;
                }
            }

            // If the exit wait fails after a recorded kill failure, the kill failure is thrown.
            try { await WaitForProcessExitAsync(deadline.Token); }
            catch when (killFailure is not null)
            {
                // Prefer the termination failure over the failed exit wait.
                ExceptionDispatchInfo.Throw(killFailure!);
                throw;
            }
        }

        async Task WaitForProcessExitAsync(CancellationToken token)
        {
            // The exit task is skipped if the process has already exited.
            if (!process.HasExited)
                await exit.WaitAsync(token);
        }

        // Retries cleanup twice. If the process still has not exited, waits for it to exit
        // before its resources are released and the compiler permit becomes available again.
        async Task RecoverAsync()
        {
            // With the default delay, the attempts come after 1 s and then 5 s. The loop stops
            // early once the process has exited.
            var attempt = 0;
            for (; attempt < 2 && !process.HasExited; attempt++)
            {
                await Task.Delay(supervisor.RecoveryRetryDelay * (attempt == 0 ? 1 : 5));
                try
                {
                    // A full cleanup on either attempt ends recovery, and the supervisor then
                    // frees the permit.
                    await CleanupAsync();
                    await CleanupOutOfBandAsync();
                    return;
                }
                catch (Exception retryFailure)
                {
                    Log.Warning(retryFailure, "Typst process {ProcessId} cleanup retry {Attempt} failed", process.Id, attempt + 1);
                }
            }

            // A kill still in flight is awaited and its failure only logged.
            if (kill is not null && !kill.IsCompleted)
            {
                try { await kill; }
                catch (Exception delayedKillFailure)
                {
                    Log.Warning(delayedKillFailure, "Typst process {ProcessId} delayed termination call failed", process.Id);
                }
            }

            Log.Warning("Typst process {ProcessId} termination retries are exhausted; awaiting exit. OS-denied termination may require operator intervention", process.Id);
            // Waits with no deadline, so the permit stays reserved until the process ends.
            await exit;
            await CleanupOutOfBandAsync();
        }

        async Task CleanupOutOfBandAsync()
        {
            // Cancelling first ends reads stuck on a pipe that a descendant still holds.
            ioCancellation.Cancel();
            if (started)
            {
                ClosePipe(process.StandardInput.BaseStream);
                ClosePipe(process.StandardOutput.BaseStream);
                ClosePipe(process.StandardError.BaseStream);

                // Read pending data and also await the transient write task. Cancellation is a
                // backstop for a descendant that still inherited a pipe after Typst exited.
                var completion = Task.WhenAll(tasks.Append(outputDrains));
                // The wait is bounded. On timeout or fault, the remaining work is left running.
                try { await completion.WaitAsync(cleanupTimeout); }
                catch (Exception ioFailure)
                {
                    // Runs only when the combination faults. Reading Exception marks the fault as
                    // observed.
                    completion.ContinueWith(
                        task => GC.KeepAlive(task.Exception),
                        CancellationToken.None,
                        TaskContinuationOptions.NotOnRanToCompletion
                            | TaskContinuationOptions.NotOnCanceled
                            | TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                    Log.Debug(ioFailure, "Typst process I/O cleanup did not complete normally");
                }
            }

            // Disposal happens even if the I/O did not finish.
            process.Dispose();
            ioCancellation.Dispose();

            // A descendant can still hold the staging file open after Typst exits. A missing file
            // is a successful cleanup; a delete failure is logged without discarding the primary
            // compile failure.
            const int CleanupAttempts = 4;
            // IOExceptions are retried after 25, 50 and 75 ms. A fourth IOException, or any other
            // error, is logged. After a successful move there is nothing left to delete.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    File.Delete(staging);
                    return;
                }
                catch (IOException) when (attempt < CleanupAttempts - 1)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(25 * (attempt + 1)));
                }
                catch (Exception cleanupFailure)
                {
                    Log.Warning(cleanupFailure, "Could not remove Typst staging file {StagingFile}", staging);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Builds arguments such as: compile --root / --font-path F --format pdf - STAGING, where -
    /// makes Typst read the source from stdin.
    /// </summary>
    private static void ConfigureStartInfo(ProcessStartInfo info, string staging, bool isHtml, string? fontPath)
    {
        info.RedirectStandardInput = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        // No byte-order mark is written ahead of the source.
        info.StandardInputEncoding = new UTF8Encoding(false);
        info.UseShellExecute = false;
        info.CreateNoWindow = true;

        info.ArgumentList.Add("compile");
        // Source read from stdin has the working folder as its root, against which Typst resolves
        // absolute paths such as the logo's; the file system root lets those name the real file.
        info.ArgumentList.Add("--root");
        // The root of the staging path's volume, for example / or C:\.
        info.ArgumentList.Add(Path.GetPathRoot(staging)!);
        // A blank or whitespace font path is left out.
        if (!string.IsNullOrWhiteSpace(fontPath))
        {
            info.ArgumentList.Add("--font-path");
            info.ArgumentList.Add(fontPath);
        }

        // HTML output passes the html feature flag as well as the html format.
        if (isHtml)
        {
            info.ArgumentList.Add("--features");
            info.ArgumentList.Add("html");
        }

        info.ArgumentList.Add("--format");
        info.ArgumentList.Add(isHtml ? "html" : "pdf");
        info.ArgumentList.Add("-");
        info.ArgumentList.Add(staging);
    }

    /// <summary>
    /// The finally block closes stdin even when the write fails or is cancelled, so Typst still
    /// sees end of input.
    /// </summary>
    private static async Task WriteInputAsync(StreamWriter writer, string content, CancellationToken cancellationToken)
    {
        try
        {
            await writer.WriteAsync(content.AsMemory(), cancellationToken);
            await writer.FlushAsync(cancellationToken);
        }
        finally
        {
            ClosePipe(writer.BaseStream);
        }
    }

    /// <summary>
    /// Disposal errors are only logged, so cleanup keeps going.
    /// </summary>
    private static void ClosePipe(Stream stream)
    {
        try { stream.Dispose(); }
        catch (Exception failure) { Log.Debug(failure, "Could not close a Typst process pipe"); }
    }

    /// <summary>
    /// Prefers the executable bundled beside the app, otherwise leaves the bare name for the
    /// process start to resolve.
    /// </summary>
    public static string ExecutablePath
    {
        get
        {
            var executableName = OperatingSystem.IsWindows() ? "typst.exe" : "typst";
            var bundledExecutable = Path.Combine(AppContext.BaseDirectory, executableName);
            return File.Exists(bundledExecutable) ? bundledExecutable : "typst";
        }
    }

    /// <summary>
    /// Null when the bundled fonts folder is absent.
    /// </summary>
    public static string? BundledFontPath
    {
        get
        {
            var fontsPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts");
            return Directory.Exists(fontsPath) ? fontsPath : null;
        }
    }

    /// <summary>
    /// Retains at most 64 KiB of each pipe, including the truncation marker. When output is
    /// truncated this is explicitly marked; remaining bytes are not buffered but continue to be
    /// drained until EOF.
    /// </summary>
    private sealed class DiagnosticCapture
    {
        private const string TruncationMarker = "\n[diagnostics truncated]\n";
        /// <summary>
        /// The 25-byte marker is subtracted, leaving 65,511 bytes, so retained text plus the marker
        /// fits in 64 KiB.
        /// </summary>
        private readonly byte[] retained = new byte[DiagnosticByteLimit
            - Encoding.UTF8.GetByteCount(TruncationMarker)];
        private int length;
        private bool truncated;

        public async Task DrainAsync(Stream stream, CancellationToken cancellationToken)
        {
            var buffer = new byte[4096];
            int read;
            while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                // For example, with length at 65,000 and 4,096 bytes read, 511 bytes are copied
                // and truncated becomes true. Later reads copy nothing but keep draining.
                var copied = Math.Min(read, retained.Length - length);
                buffer.AsSpan(0, copied).CopyTo(retained.AsSpan(length));
                length += copied;
                truncated |= copied < read;
            }
        }

        /// <summary>
        /// The retained bytes are decoded as UTF-8, with the marker appended only when bytes were
        /// dropped.
        /// </summary>
        public string GetText() =>
            Encoding.UTF8.GetString(retained, 0, length) + (truncated ? TruncationMarker : string.Empty);
    }
}
