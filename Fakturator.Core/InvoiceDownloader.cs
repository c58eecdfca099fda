/*
 * Pulls invoices from each source and writes them into one destination directory, skipping any
 * whose bytes were already seen. The constructor creates the destination and failed directories,
 * then fills a list of MD5 hashes from files already on disk. RunAsync passes SaveInvoice to each
 * source as a callback, and SaveInvoice both checks and extends that same list, so duplicates are
 * caught against earlier files and within the current run. File names are built from the source
 * name, the invoice id and its own name, then stripped of characters unusable in paths.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Fakturator.Core;

public class InvoiceDownloader
{
    private static readonly char[] invalidPathChars = Path.GetInvalidPathChars();
    private static readonly char[] invalidFileChars = Path.GetInvalidFileNameChars();
    private readonly bool betweenDates;
    /// <summary>
    /// Lower-case hex MD5 digests of known files; lookups scan the whole list.
    /// </summary>
    private readonly List<string> hashes = [];
    private readonly string destinationDirectory;
    private readonly bool fillMissing;
    private readonly string failedDirectory;
    private readonly string parentDirectory;
    private ILogger Logger;

    public InvoiceDownloader(ILogger logger, string destination, string previouslyFailed,
        bool fillMissing = false, string parentDirectory = "", bool betweenDates = false)
    {
        Logger = logger;

        destinationDirectory = destination;
        failedDirectory = previouslyFailed;
        this.fillMissing = fillMissing;
        this.parentDirectory = parentDirectory;
        this.betweenDates = betweenDates;

        Helpers.EnsureDirectoryExists(destinationDirectory);
        Helpers.EnsureDirectoryExists(failedDirectory);

        PrepareHashes();
    }

    /// <summary>
    /// Runs only from the constructor, so later files become known only through hashes that
    /// SaveInvoice adds. In fill-missing mode it hashes every file under parentDirectory; otherwise
    /// it hashes the failed directory plus the saved history.
    /// </summary>
    private void PrepareHashes()
    {
        var files = fillMissing
            ? new DirectoryInfo(parentDirectory).EnumerateFileSystemInfos("*.*", SearchOption.AllDirectories)
                .Where(f => (f.Attributes & FileAttributes.Directory) == 0)
                .ToList()
            : new DirectoryInfo(failedDirectory).EnumerateFileSystemInfos("*.*", SearchOption.AllDirectories)
                .Where(f => (f.Attributes & FileAttributes.Directory) == 0)
                .ToList();
        if (!fillMissing)
        {
            // Without betweenDates the history is the destination's parent, so every file under
            // it, sibling folders included, counts as already downloaded.
            var history = new DirectoryInfo(betweenDates ? destinationDirectory : Path.Combine(destinationDirectory, "..")).EnumerateFileSystemInfos("*.*",
                    SearchOption.AllDirectories)
                .Where(f => (f.Attributes & FileAttributes.Directory) == 0);
            files.AddRange(history);
        }
        foreach (var file in files)
        {
            using var md5 = MD5.Create();
            using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read);
            var hashBytes = md5.ComputeHash(stream);
            hashes.Add(Convert.ToHexString(hashBytes).ToLowerInvariant());
        }
    }

    /// <summary>
    /// Returns true for a written invoice and also for a duplicate, so a skipped duplicate counts
    /// as saved in the source's tally.
    /// </summary>
    private async Task<bool> SaveInvoice(InvoiceFromSource invoice, InvoiceSourceBase invoiceSource)
    {
        string fileHash;
        using (var md5 = MD5.Create())
        {
            // The stream is rewound before hashing and again before copying, because hashing
            // leaves it at its end.
            invoice.stream.Position = 0;
            fileHash = Convert.ToHexString(await md5.ComputeHashAsync(invoice.stream)).ToLowerInvariant();
        }

        if (hashes.Contains(fileHash))
        {
            Logger.LogInformation("Invoice {FileName} already processed, skipping.", invoice.fileName);
            return true;
        }

        invoice.stream.Position = 0;
        // The hash is recorded before the write, so a second invoice with the same bytes in this
        // run is skipped even if this write fails.
        hashes.Add(fileHash);

        var formattedValue = InvoiceFileNameFormatter.FormatFileName(invoiceSource.Name, invoice.uniqueId, invoice.fileName);
        // The ASCII round trip turns every non-ASCII character into '?'; later filtering removes
        // that '?' only where the platform lists it as invalid.
        formattedValue = Encoding.UTF8.GetString(Encoding.ASCII.GetBytes(formattedValue));

        // Drops invalid and control characters, trims spaces and dots at both ends and lower-cases
        // only the extension, so 'A--1--Faktura.PDF' becomes 'A--1--Faktura.pdf'.
        var safeFile = new string(formattedValue.Where(c => !invalidFileChars.Contains(c) && !char.IsControl(c)).ToArray());
        safeFile = safeFile.Normalize(NormalizationForm.FormC).TrimEnd(' ', '.').TrimStart(' ', '.');
        safeFile = Path.GetFileNameWithoutExtension(safeFile) + Path.GetExtension(safeFile).ToLowerInvariant();

        var outputPath = new string(Path.Combine(destinationDirectory, safeFile).Where(c => !invalidPathChars.Contains(c) && !char.IsControl(c)).ToArray());
        outputPath = outputPath.Normalize(NormalizationForm.FormC);
        outputPath = StripHiddenUnicode(outputPath);

        var success = false;
        try
        {
            var shouldCopy = true;

            // A same-named file with other content is replaced; if deleting it throws, the invoice
            // is skipped and counted as not saved.
            if (File.Exists(outputPath))
                try
                {
                    File.Delete(outputPath);
                }
                catch (Exception)
                {
                    shouldCopy = false;
                }

            if (!shouldCopy)
            {
                Logger.LogWarning("Could not overwrite {FileName}, skipping.", invoice.fileName);
            }
            else
            {
                await using var fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
                await invoice.stream.CopyToAsync(fileStream);
                success = true;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError("Error writing file {FileName}: {EMessage}", invoice.fileName, ex.Message);
        }

        if (success)
            Logger.LogInformation("Saved a new invoice: {FileName}", invoice.fileName);

        return success;
    }

    /// <summary>
    /// Processes sources one after another and always returns true; a failed source shows only in
    /// the logs and in LastPerformance staying put.
    /// </summary>
    public async Task<bool> RunAsync(IList<IInvoiceSource> invoiceSources, DateTime? fromDate = null,
        DateTime? toDate = null)
    {
        foreach (var invoiceSource in invoiceSources)
        {
            // Captured before downloading, so the next run's start date is no later than the
            // moment this source's run began.
            var timeStart = DateTime.Now;
            Logger.LogInformation("Processing invoices from source: {SourceName}", invoiceSource.Name);
            // A source succeeds only if it found invoices and saved them all, so an empty or
            // partly failed run leaves LastPerformance and OnSuccess untouched.
            if (await invoiceSource.ProcessInvoicesAsync(SaveInvoice, fromDate, toDate))
            {
                invoiceSource.Configuration.LastPerformance = timeStart;
                invoiceSource.OnSuccess.Invoke();
            }
        }

        return true;
    }

    /// <summary>
    /// Filters one UTF-16 unit at a time by category; Surrogate removes both halves of any
    /// character outside the Basic Multilingual Plane, such as an emoji.
    /// </summary>
    private static string StripHiddenUnicode(string input)
    {
        var sb = new StringBuilder(input.Length);

        foreach (var (character, cat) in input.Normalize(NormalizationForm.FormC)
                     .Select(c => (c, cat: CharUnicodeInfo.GetUnicodeCategory(c)))
                     .Where(c => c.cat
                         is not UnicodeCategory.Control
                         and not UnicodeCategory.Format
                         and not UnicodeCategory.Surrogate
                         and not UnicodeCategory.PrivateUse
                         and not UnicodeCategory.OtherNotAssigned))
            sb.Append(character);

        return sb.ToString();
    }
}
