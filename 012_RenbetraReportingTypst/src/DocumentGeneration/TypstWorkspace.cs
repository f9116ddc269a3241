/*
 * Manages a fresh directory under the system temp path where one Typst source file is written, its
 * assets and font directories are staged, and the compiler is run. Callers stage assets, call
 * OpenDocument once to write the source, then call CompileAsync or CompileToFileAsync, which close
 * the writer before compiling. Output lands in the root as output.pdf or output.html and can be
 * copied to any destination through a partial file that is then moved into place. Dispose closes
 * an open writer and deletes the directory, and the staging, writing, compiling and moving methods
 * throw ObjectDisposedException afterwards.
 */
using System.Text;

namespace Renbetra.Reporting.Typst.DocumentGeneration;

public sealed class TypstWorkspace : IDisposable
{
    /// <summary>
    /// These names are reserved by IsReservedName: document.typ, anything starting with "logo." and
    /// anything starting with "output.". AddAsset refuses them and CopyDirectory skips them, so
    /// staged assets cannot replace the source, the logo or the compile output.
    /// </summary>
    private const string DocumentFileName = "document.typ";
    private const string OutputBaseName = "output";
    private const string LogoPrefix = "logo.";
    /// <summary>
    /// 64 KiB, used by the document writer and by both streams of the output copy.
    /// </summary>
    private const int BufferSize = 64 * 1024;

    private StreamWriter? documentWriter;
    /// <summary>
    /// This flag stays true after the writer is closed. That makes OpenDocument a one-time call and
    /// lets CompileAsync reject a workspace that was never written.
    /// </summary>
    private bool documentOpened;
    private bool disposed;
    /// <summary>
    /// Full paths, kept without exact duplicates and handed to the compiler on every run, including
    /// the PDF/UA retry.
    /// </summary>
    private readonly List<string> fontDirectories = [];

    private TypstWorkspace(string rootPath)
    {
        RootPath = rootPath;
        DocumentPath = Path.Combine(rootPath, DocumentFileName);
    }

    public static TypstWorkspace Create()
    {
        // Format "N" gives 32 hex digits without hyphens, so each workspace gets its own root.
        string root = Path.Combine(Path.GetTempPath(), "renbetra-typst-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        return new TypstWorkspace(root);
    }

    public string RootPath { get; }

    public string DocumentPath { get; }

    public IReadOnlyList<string> FontDirectories => fontDirectories;

    public void AddCoverPageAssets(string? coverPageSourcePath)
    {
        ThrowIfDisposed();
        // A blank or missing cover page is ignored rather than reported, so callers can pass an
        // unset setting straight through.
        if (string.IsNullOrWhiteSpace(coverPageSourcePath) || !File.Exists(coverPageSourcePath))
        {
            return;
        }

        // The full path is needed because CopyDirectory compares each enumerated file's full path
        // against it, ignoring case, to leave the source itself out.
        string sourcePath = Path.GetFullPath(coverPageSourcePath);
        string? sourceDirectory = Path.GetDirectoryName(sourcePath);
        if (string.IsNullOrEmpty(sourceDirectory))
        {
            return;
        }

        // Everything beside the cover page source comes along, except the
        // source itself.
        CopyDirectory(sourceDirectory, targetSubdirectory: null, skipFullPath: sourcePath);
    }

    public string AddAsset(string sourcePath, string assetName)
    {
        ThrowIfDisposed();
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            throw new ArgumentException("A source path is required.", nameof(sourcePath));
        }
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException("The asset file does not exist.", sourcePath);
        }
        // Validation runs before the reserved check, so "fonts/../x" fails as a bad segment even
        // though its name is not reserved.
        ValidateAssetName(assetName);
        if (IsReservedName(assetName))
        {
            throw new ArgumentException($"The asset name '{assetName}' is reserved.", nameof(assetName));
        }

        // The copy overwrites, so staging the same name twice keeps the later file.
        CopyAsset(sourcePath, assetName);
        return assetName;
    }

    public void AddAssetDirectory(string sourceDirectory, string? targetSubdirectory = null)
    {
        ThrowIfDisposed();
        if (string.IsNullOrWhiteSpace(sourceDirectory))
        {
            throw new ArgumentException("A source directory is required.", nameof(sourceDirectory));
        }
        if (!Directory.Exists(sourceDirectory))
        {
            throw new DirectoryNotFoundException("The asset directory does not exist: " + sourceDirectory);
        }
        // A null or empty target puts the tree at the root. Otherwise it follows the asset-name
        // rules: "img/icons" passes and "img\icons" throws.
        if (!string.IsNullOrEmpty(targetSubdirectory))
        {
            ValidateAssetName(targetSubdirectory);
        }

        // CopyDirectory slices each file path by this string's length, so the directory is passed
        // as a full path to match the paths enumeration returns.
        CopyDirectory(Path.GetFullPath(sourceDirectory), targetSubdirectory, skipFullPath: null);
    }

    public string? AddLogo(string? logoSourcePath)
    {
        ThrowIfDisposed();
        if (string.IsNullOrWhiteSpace(logoSourcePath) || !File.Exists(logoSourcePath))
        {
            return null;
        }

        // The logo name comes from TypstRunner.LogoAssetName and is copied without
        // ValidateAssetName or IsReservedName. A missing file returns null instead of throwing.
        string assetName = TypstRunner.LogoAssetName(logoSourcePath);
        CopyAsset(logoSourcePath, assetName);
        return assetName;
    }

    public void AddFontDirectory(string? fontDirectory)
    {
        ThrowIfDisposed();
        if (string.IsNullOrWhiteSpace(fontDirectory) || !Directory.Exists(fontDirectory))
        {
            return;
        }

        string fullPath = Path.GetFullPath(fontDirectory);
        if (!fontDirectories.Contains(fullPath))
        {
            fontDirectories.Add(fullPath);
        }
    }

    public TextWriter OpenDocument()
    {
        ThrowIfDisposed();
        // A second call throws even after a compile has closed the first writer.
        if (documentOpened)
        {
            throw new InvalidOperationException("The document has already been opened.");
        }

        documentOpened = true;
        // FileMode.Create truncates an existing document.typ, and FileShare.Read lets other
        // readers open it while it is being written.
        var stream = new FileStream(
            DocumentPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.Read,
            BufferSize);
        // UTF-8 without a byte order mark, so the file starts directly with the document text.
        documentWriter = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), BufferSize);
        return documentWriter;
    }

    /// <summary>
    /// Finalizes the document and compiles it, returning the path of the
    /// compile output. Use <see cref="CompileToFileAsync"/> when the output
    /// belongs at a specific path.
    /// </summary>
    public async Task<string> CompileAsync(
        TypstOutputFormat format,
        bool accessiblePdf,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        if (!documentOpened)
        {
            throw new InvalidOperationException("The document has not been written; call OpenDocument first.");
        }
        // The writer is closed first so the compiler reads the complete file. The TextWriter
        // returned by OpenDocument is unusable from here on.
        CloseDocument();

        // Html maps to output.html and every other format to output.pdf, both in RootPath.
        string outputPath = Path.Combine(
            RootPath,
            OutputBaseName + (format == TypstOutputFormat.Html ? ".html" : ".pdf"));
        try
        {
            await TypstRunner.RunCompilerAsync(
                    RootPath,
                    DocumentPath,
                    outputPath,
                    format,
                    accessiblePdf,
                    fontDirectories,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (InvalidOperationException ex) when (
            accessiblePdf
            && format == TypstOutputFormat.Pdf
            && IsPdfUaError(ex))
        {
            // The document is compiled again without the PDF/UA-1 declaration,
            // since it does not conform.
            Serilog.Log.Warning(
                "The document does not conform to PDF/UA-1 and was produced without the PDF/UA declaration: {Error}",
                ex.Message);
            // The retry runs only when an accessible PDF was requested and the compiler message
            // contains "PDF/UA-1 error". It writes to the same output path, and any failure from
            // this second run propagates.
            await TypstRunner.RunCompilerAsync(
                    RootPath,
                    DocumentPath,
                    outputPath,
                    format,
                    accessiblePdf: false,
                    fontDirectories,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        return outputPath;
    }

    public async Task CompileToFileAsync(
        string outputPath,
        TypstOutputFormat format,
        bool accessiblePdf,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("An output path is required.", nameof(outputPath));
        }

        // The compiled file is copied, not moved, so it stays in RootPath until Dispose deletes
        // the directory.
        string compiledPath = await CompileAsync(format, accessiblePdf, cancellationToken).ConfigureAwait(false);
        await MoveOutputAsync(compiledPath, outputPath, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Blocks on the async copy with no cancellation.
    /// </summary>
    public void MoveOutput(string compiledPath, string outputPath)
        => MoveOutputAsync(compiledPath, outputPath, CancellationToken.None).GetAwaiter().GetResult();

    public async Task MoveOutputAsync(string compiledPath, string outputPath, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // A blank path is reported as FileNotFoundException too, with the blank path as the file
        // name.
        if (string.IsNullOrWhiteSpace(compiledPath) || !File.Exists(compiledPath))
        {
            throw new FileNotFoundException("The compiled output does not exist.", compiledPath);
        }
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("An output path is required.", nameof(outputPath));
        }

        await MoveIntoPlaceAsync(compiledPath, outputPath, cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // The flag is set before cleanup, so a second Dispose returns at once and other calls
        // throw even if the deletion below fails.
        disposed = true;
        try
        {
            // A failure to close is only logged, so the directory deletion is still attempted.
            CloseDocument();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not close Typst workspace {Path}", RootPath);
        }

        // Deletion is tried up to three times with two 50 ms pauses. Only IOException and
        // UnauthorizedAccessException are retried; other exceptions propagate. A directory that is
        // already gone counts as success.
        const int Attempts = 3;
        for (int attempt = 0; attempt < Attempts; attempt++)
        {
            try
            {
                if (Directory.Exists(RootPath))
                {
                    Directory.Delete(RootPath, recursive: true);
                }
                return;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            if (attempt < Attempts - 1)
            {
                Thread.Sleep(50);
            }
        }

        // After the last failed attempt the directory is left behind and only a warning is logged.
        Serilog.Log.Warning("Could not delete Typst workspace {Path}", RootPath);
    }

    /// <summary>
    /// Whether the compiler's failure is a PDF/UA-1 conformance error.
    /// </summary>
    internal static bool IsPdfUaError(InvalidOperationException ex)
        => ex.Message.IndexOf("PDF/UA-1 error", StringComparison.Ordinal) >= 0;

    private void CloseDocument()
    {
        // The field is cleared before disposing, so a later CloseDocument, from CompileAsync or
        // Dispose, does nothing.
        if (documentWriter is not null)
        {
            StreamWriter writer = documentWriter;
            documentWriter = null;

            // Dispose flushes the final buffer and closes the file so Typst sees
            // the complete document.
            writer.Dispose();
        }
    }

    private void CopyAsset(string sourcePath, string assetName)
    {
        // Asset names use '/', which is turned into the platform separator; on Windows "img/a.png"
        // becomes RootPath\img\a.png.
        string destination = Path.Combine(RootPath, assetName.Replace('/', Path.DirectorySeparatorChar));
        string? directory = Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.Copy(sourcePath, destination, overwrite: true);
    }

    private void CopyDirectory(string sourceDirectory, string? targetSubdirectory, string? skipFullPath)
    {
        // The enumeration is recursive, and CopyAsset recreates each subdirectory on the way.
        foreach (string sourceFile in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            if (skipFullPath is not null
                && string.Equals(Path.GetFullPath(sourceFile), skipFullPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // For example, source "C:\b" and file "C:\b\img\x.png" give "img/x.png". With target
            // "assets/", TrimEnd turns the name into "assets/img/x.png".
            string relative = sourceFile[sourceDirectory.Length..]
                .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Replace(Path.DirectorySeparatorChar, '/');
            string assetName = string.IsNullOrEmpty(targetSubdirectory)
                ? relative
                : targetSubdirectory.TrimEnd('/') + "/" + relative;
            // Names found here are not passed through ValidateAssetName, and reserved ones are
            // skipped silently instead of throwing.
            if (!IsReservedName(assetName))
            {
                CopyAsset(sourceFile, assetName);
            }
        }
    }

    private static void ValidateAssetName(string assetName)
    {
        if (string.IsNullOrWhiteSpace(assetName))
        {
            throw new ArgumentException("An asset name is required.", nameof(assetName));
        }
        // Backslashes are rejected outright instead of converted, so names keep one separator on
        // every platform.
        if (assetName.IndexOf('\\') >= 0)
        {
            throw new ArgumentException(
                "Asset names use forward slashes; typst rejects backslashes in paths.",
                nameof(assetName));
        }
        // Path.IsPathRooted also catches drive forms such as "C:/x" where the platform treats them
        // as rooted.
        if (assetName.StartsWith("/", StringComparison.Ordinal) || Path.IsPathRooted(assetName))
        {
            throw new ArgumentException("Asset names are relative to the project root.", nameof(assetName));
        }
        // For example, "a//b", "./a" and "a/.." each contain a rejected segment.
        foreach (string segment in assetName.Split('/'))
        {
            if (segment.Length == 0 || segment == "." || segment == "..")
            {
                throw new ArgumentException(
                    "Asset names cannot contain empty, '.', or '..' segments.",
                    nameof(assetName));
            }
        }
    }

    private static bool IsReservedName(string assetName)
    {
        // The comparison ignores case, so "Output.PDF" and "LOGO.svg" are reserved while
        // "logos/x.png" is not.
        return string.Equals(assetName, DocumentFileName, StringComparison.OrdinalIgnoreCase)
            || assetName.StartsWith(LogoPrefix, StringComparison.OrdinalIgnoreCase)
            || assetName.StartsWith(OutputBaseName + ".", StringComparison.OrdinalIgnoreCase);
    }

    private static async Task MoveIntoPlaceAsync(string compiledPath, string outputPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string fullOutputPath = Path.GetFullPath(outputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullOutputPath)!);

        // Stage the copy next to the destination under a partial name, then
        // move it into place, so the destination is never a torn file.
        string partialPath = StagedFile.PathFor(fullOutputPath);
        try
        {
            // FileMode.CreateNew makes the copy fail rather than reuse a partial file that already
            // exists at that path.
            using (var input = new FileStream(
                compiledPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                BufferSize,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            using (var output = new FileStream(
                partialPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                BufferSize,
                FileOptions.Asynchronous))
            {
                await input.CopyToAsync(output, BufferSize, cancellationToken).ConfigureAwait(false);
                // The flush runs before the streams close, so the partial file is complete before
                // MoveIntoPlace runs.
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            StagedFile.MoveIntoPlace(partialPath, fullOutputPath, cancellationToken);
        }
        finally
        {
            // Runs on every path and removes a partial file left behind when the copy or the move
            // fails.
            StagedFile.TryDelete(partialPath);
        }
    }

    private void ThrowIfDisposed()
    {
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(TypstWorkspace));
        }
    }
}
