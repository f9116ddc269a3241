using System.Text;

namespace Renbetra.Reporting.Typst.DocumentGeneration;

/// <summary>
/// A text writer that checks a cancellation token before every write, so a long render stops at
/// its next write. Disposing it disposes the writer it wraps.
/// </summary>
internal sealed class CancellationTextWriter(TextWriter inner, CancellationToken cancellationToken) : TextWriter
{
    public override Encoding Encoding => inner.Encoding;

    public override IFormatProvider FormatProvider => inner.FormatProvider;

    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string NewLine
    {
        get => inner.NewLine;
        set => inner.NewLine = value;
    }

    public override void Write(char value)
    {
        cancellationToken.ThrowIfCancellationRequested();
        inner.Write(value);
    }

    public override void Write(string? value)
    {
        cancellationToken.ThrowIfCancellationRequested();
        inner.Write(value);
    }

    public override void Write(char[] buffer, int index, int count)
    {
        cancellationToken.ThrowIfCancellationRequested();
        inner.Write(buffer, index, count);
    }

    public override void WriteLine(string? value)
    {
        cancellationToken.ThrowIfCancellationRequested();
        inner.WriteLine(value);
    }

    public override Task WriteAsync(string? value)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return inner.WriteAsync(value);
    }

    public override Task WriteLineAsync(string? value)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return inner.WriteLineAsync(value);
    }

    public override void Flush() => inner.Flush();

    public override Task FlushAsync() => inner.FlushAsync();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            inner.Dispose();
        base.Dispose(disposing);
    }
}
