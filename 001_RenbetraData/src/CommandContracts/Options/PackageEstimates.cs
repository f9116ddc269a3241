
namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// What a package holds before it is written.
/// </summary>
/// <param name="Lines">The package's contents, one line per kind of file.</param>
/// <param name="DataFileCount">The number of data files; one set is written per file.</param>
/// <param name="UploadedFileCount">The number of files uploaded for the record.</param>
/// <param name="TotalBytes">The total size of the unpacked package.</param>
/// <param name="ZipBytes">The size the compressed package is expected to occupy.</param>
/// <param name="ExceededLimit">A message naming the limit the package exceeds, or null when it fits.</param>
public sealed record PackageEstimate(
    IReadOnlyList<PackageContentLine> Lines,
    int DataFileCount,
    int UploadedFileCount,
    long TotalBytes,
    long ZipBytes,
    string? ExceededLimit = null)
{
    /// <summary>Gets the number of files across all lines.</summary>
    public int FileCount => Lines.Sum(line => line.FileCount);
}

/// <summary>
/// The limits a package must stay within, for the record's own files.
/// </summary>
public sealed class CatalogPackageLimits
{
    /// <summary>Gets or sets the most data files a package holds.</summary>
    public int DataFiles { get; set; } = 64;

    /// <summary>Gets or sets the most uploaded files a package holds.</summary>
    public int UploadedFiles { get; set; } = 2000;

    /// <summary>Gets or sets the largest total size of a package, in bytes.</summary>
    public long TotalBytes { get; set; } = 50L << 30;
}

/// <summary>
/// Works out what a package holds, from measurements taken elsewhere and
/// fixed size ratios for each kind of file.
/// </summary>
public static class PackageEstimates
{
    /// <summary>The key of the line for the uploaded files.</summary>
    public const string UploadedFilesKey = "uploaded-files";

    /// <summary>
    /// The key of the line for the readme, the manifests, and the
    /// preservation metadata.
    /// </summary>
    public const string PackageFilesKey = "package-files";

    /// <summary>Returns the estimate for the given measurements.</summary>
    public static PackageEstimate Estimate(PackageOptions options, IReadOnlyList<PackageDataFileFacts> dataFiles, IReadOnlyList<long> uploadedFileBytes, CatalogPackageLimits? limits = null)
    {
        // A null limits argument falls back to the defaults: 64 data files, 2000 uploaded files
        // and 50 GB in total.
        limits ??= new CatalogPackageLimits();
        IReadOnlyList<PackagePart> included = PackageLayout.Included(options);
        // A file with no known variable count adds nothing to the sizes of the dictionaries and
        // the metadata.
        int dataVariables = dataFiles.Sum(file => file.Variables ?? 0);
        List<PackageContentLine> lines = [];
        double zipExpected = 0;

        foreach (PackagePart part in included.Where(part => PackageLayout.IsData(part) || part is PackagePart.Csvw))
        {
            // With no data files there is no line for any data format or for the CSVW
            // descriptions, even when they are included.
            if (dataFiles.Count == 0)
            {
                continue;
            }

            long bytes = dataFiles.Sum(file => DataBytes(part, file));
            // A SAS part counts two files for each data file, so 3 data files make a line of 6.
            int count = dataFiles.Count * (part is PackagePart.SasData ? 2 : 1);
            lines.Add(new PackageContentLine(part.ToString(), Label(part), count, bytes, part is not PackagePart.ParquetData));
            // Data lines are compressed by the ratio of their format, so 100 MB of CSV adds 25 MB
            // to the expected zip size.
            zipExpected += bytes * ZipRatio(part);
        }

        if (uploadedFileBytes.Count > 0)
        {
            long bytes = uploadedFileBytes.Sum();
            lines.Add(new PackageContentLine(UploadedFilesKey, "Uploaded files", uploadedFileBytes.Count, bytes, false));
            // Uploaded files are expected to compress to 80 percent of their size, whatever their
            // kind.
            zipExpected += bytes * 0.8;
        }

        foreach (PackagePart part in included.Where(PackageLayout.IsDictionary))
        {
            long bytes = part switch
            {
                PackagePart.PdfDictionary => 80_000 + 3_000L * dataVariables,
                PackagePart.HtmlDictionary => 60_000 + 2_500L * dataVariables,
                _ => 12_000 + 250L * dataVariables,
            };
            lines.Add(new PackageContentLine(part.ToString(), Label(part), part is PackagePart.CsvDictionary ? 2 : 1, bytes, true));
            // PDF and Excel dictionaries are counted at their full size in the zip, and the other
            // dictionaries at a quarter.
            zipExpected += bytes * (part is PackagePart.PdfDictionary or PackagePart.ExcelDictionary ? 1.0 : 0.25);
        }

        // The CSVW descriptions were sized with the data, and the readme, the RO-Crate manifest
        // and the preservation parts are sized by the file count below, so all of these are left
        // out here.
        foreach (PackagePart part in included.Where(part => PackageLayout.IsMetadata(part) && part is not (PackagePart.Csvw or PackagePart.Readme or PackagePart.RoCrate) && !PackageLayout.IsPreservation(part)))
        {
            bool listsVariables = part is PackagePart.DdiCodebook or PackagePart.DdiLifecycle or PackagePart.SchemaOrg or PackagePart.Frictionless;
            long bytes = 15_000 + (listsVariables ? 1_500L * dataVariables : 0);
            lines.Add(new PackageContentLine(part.ToString(), Label(part), 1, bytes, true));
            zipExpected += bytes * 0.2;
        }

        // This total must be taken before the package files line is added, because each of those
        // files grows with the number of files listed before it.
        int totalFiles = lines.Sum(line => line.FileCount);
        List<PackagePart> sized = included.Where(part => part is PackagePart.Readme or PackagePart.RoCrate || PackageLayout.IsPreservation(part)).ToList();
        // A BagIt container adds four files of its own to the package files line.
        int bagitFiles = options.Container == PackageContainer.BagIt ? 4 : 0;
        if (sized.Count + bagitFiles > 0)
        {
            // With a readme, an RO-Crate manifest, BagIt and 50 files, that is 6 files of 4,000 +
            // 600 × 50 = 34,000 bytes, or 204,000 bytes in all.
            long bytes = (sized.Count + bagitFiles) * (4_000 + 600L * totalFiles);
            lines.Add(new PackageContentLine(PackageFilesKey, "Readme, manifests, and preservation metadata", sized.Count + bagitFiles, bytes, true));
            zipExpected += bytes * 0.25;
        }

        long totalBytes = lines.Sum(line => line.Bytes);
        string? exceeded = null;
        // Only the first limit exceeded is reported, checked in this order: data files, then
        // uploaded files, then total size.
        if (dataFiles.Count > limits.DataFiles)
        {
            exceeded = $"The record has {dataFiles.Count:N0} data files, and a package holds at most {limits.DataFiles:N0}.";
        }
        else if (uploadedFileBytes.Count > limits.UploadedFiles)
        {
            exceeded = $"The record has {uploadedFileBytes.Count:N0} uploaded files, and a package holds at most {limits.UploadedFiles:N0}.";
        }
        else if (totalBytes > limits.TotalBytes)
        {
            exceeded = $"The package would hold about {totalBytes / (double)(1 << 30):N1} GB, and a package holds at most {limits.TotalBytes / (double)(1 << 30):N0} GB.";
        }

        return new PackageEstimate(lines, dataFiles.Count, uploadedFileBytes.Count, totalBytes, (long)zipExpected, exceeded);
    }

    /// <summary>
    /// The largest single converted data file, in bytes, across the
    /// included data formats.
    /// </summary>
    public static long LargestConvertedBytes(PackageOptions options, PackageDataFileFacts file) => PackageLayout.Included(options)
        .Where(PackageLayout.IsData)
        .Select(part => DataBytes(part, file))
        .DefaultIfEmpty(0)
        .Max();

    /// <summary>Returns the estimated size of a data file converted to the part's format.</summary>
    private static long DataBytes(PackagePart part, PackageDataFileFacts file)
    {
        if (part is PackagePart.ParquetData)
        {
            return file.ParquetBytes;
        }

        if (part is PackagePart.Csvw)
        {
            // A file with no known variable count is sized as if it had 20, which gives 18,000
            // bytes.
            return 4_000 + 700L * (file.Variables ?? 20);
        }

        // Without a positive row count and variable count, the file is sized at four times its
        // Parquet size.
        if (file.Rows is not { } rows || file.Variables is not { } variables || rows <= 0 || variables <= 0)
        {
            return file.ParquetBytes * 4;
        }

        double cellCost = part switch
        {
            PackagePart.CsvData => 6,
            PackagePart.ExcelData => 5,
            _ => 8,
        };
        // For 1,000 rows and 10 variables as CSV, that is 1,000 × 10 × 6 + 20,000 = 80,000 bytes.
        return (long)(rows * (double)variables * cellCost) + (2_000L * variables);
    }

    /// <summary>Returns the expected ratio of compressed to unpacked size for the part.</summary>
    private static double ZipRatio(PackagePart part) => part switch
    {
        PackagePart.ParquetData or PackagePart.ExcelData => 1.0,
        PackagePart.CsvData or PackagePart.Csvw => 0.25,
        _ => 0.35,
    };

    /// <summary>Returns the display label of the part.</summary>
    public static string Label(PackagePart part) => part switch
    {
        PackagePart.ParquetData => "Data as Parquet",
        PackagePart.CsvData => "Data as CSV",
        PackagePart.Csvw => "CSV on the Web descriptions",
        PackagePart.SpssData => "Data as SPSS",
        PackagePart.StataData => "Data as Stata",
        PackagePart.SasData => "Data as SAS",
        PackagePart.ExcelData => "Data as Excel",
        PackagePart.PdfDictionary => "PDF data dictionary",
        PackagePart.HtmlDictionary => "HTML data dictionary",
        PackagePart.ExcelDictionary => "Excel data dictionary",
        PackagePart.CsvDictionary => "CSV data dictionary",
        PackagePart.DdiCodebook => "DDI Codebook",
        PackagePart.DdiLifecycle => "DDI Lifecycle",
        PackagePart.SchemaOrg => "Schema.org Dataset",
        PackagePart.DataCite => "DataCite",
        PackagePart.DcatAp => "DCAT-AP",
        PackagePart.Frictionless => "Frictionless Data Package",
        PackagePart.Premis => "PREMIS",
        PackagePart.PremisRdf => "PREMIS as RDF",
        PackagePart.Mets => "METS",
        PackagePart.Readme => "Readme",
        PackagePart.RoCrate => "RO-Crate manifest",
        _ => part.ToString(),
    };
}
