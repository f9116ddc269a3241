using System.Diagnostics;
using System.Text;

namespace Renbetra.Reporting.Typst.DocumentGeneration;

/// <summary>
/// Runs the <c>typst</c> program on a document in a workspace: a bundled <c>typst</c> beside the
/// application, else <c>typst</c> on PATH (as the catalog reports' runner finds it).
/// </summary>
public static class TypstRunner
{
    private const string LogoBaseName = "logo";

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
    /// The name the logo is staged under in the workspace and referenced by in the document:
    /// "logo" with the source file's extension, e.g. "logo.png".
    /// </summary>
    public static string LogoAssetName(string logoPath)
        => LogoBaseName + Path.GetExtension(logoPath).ToLowerInvariant();

    /// <summary>
    /// Compiles <paramref name="documentPath"/> to <paramref name="outputPath"/>:
    /// <c>typst compile --root ROOT [--font-path D]... [--features html] --format pdf|html
    /// [--pdf-standard ua-1] DOCUMENT OUTPUT</c>. A failed compile throws an
    /// <see cref="InvalidOperationException"/> carrying the compiler's diagnostics; a cancelled
    /// one ends the process.
    /// </summary>
    public static async Task RunCompilerAsync(
        string rootPath,
        string documentPath,
        string outputPath,
        TypstOutputFormat format,
        bool accessiblePdf,
        IEnumerable<string> fontDirectories,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var startInfo = new ProcessStartInfo(ExecutablePath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = rootPath,
        };
        startInfo.ArgumentList.Add("compile");
        startInfo.ArgumentList.Add("--root");
        startInfo.ArgumentList.Add(rootPath);
        foreach (string fontDirectory in fontDirectories ?? [])
        {
            startInfo.ArgumentList.Add("--font-path");
            startInfo.ArgumentList.Add(fontDirectory);
        }
        if (format == TypstOutputFormat.Html)
        {
            startInfo.ArgumentList.Add("--features");
            startInfo.ArgumentList.Add("html");
        }
        startInfo.ArgumentList.Add("--format");
        startInfo.ArgumentList.Add(format == TypstOutputFormat.Html ? "html" : "pdf");
        if (accessiblePdf && format == TypstOutputFormat.Pdf)
        {
            startInfo.ArgumentList.Add("--pdf-standard");
            startInfo.ArgumentList.Add("ua-1");
        }
        startInfo.ArgumentList.Add(documentPath);
        startInfo.ArgumentList.Add(outputPath);

        using var process = new Process { StartInfo = startInfo };
        if (!process.Start())
            throw new InvalidOperationException("Typst did not start.");

        // Both pipes are drained while the compiler runs, so a full pipe never blocks it.
        Task<string> stdout = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        Task<string> stderr = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        string error = await stderr.ConfigureAwait(false);
        string output = await stdout.ConfigureAwait(false);
        if (process.ExitCode != 0)
            throw new InvalidOperationException(
                $"Typst compilation failed with exit code {process.ExitCode}."
                + $"\nStandard error:\n{error}\nStandard output:\n{output}");

        var compiled = new FileInfo(outputPath);
        if (!compiled.Exists || compiled.Length == 0)
            throw new InvalidOperationException("Typst compilation did not produce an output file.");
    }
}
