using Microsoft.Extensions.Logging;

namespace Fakturator.Core;

public class InvoiceProcessor
{
    private readonly ILogger Logger;
    private readonly IInvoiceTargetAdapter targetAdapter;
    private readonly string targetPath;
    private readonly NipRepository nipRepository;
    private readonly string storagePath;
    private readonly string failedDirectory;

    public InvoiceProcessor(ILogger logger, IInvoiceTargetAdapter targetAdapter, string storagePath,
        string targetPath, string failedDirectory, NipRepository nipRepository)
    {
        Logger = logger;
        this.targetAdapter = targetAdapter;
        this.storagePath = storagePath;
        this.targetPath = targetPath;
        this.failedDirectory = failedDirectory;
        this.nipRepository = nipRepository;
    }

    /// <summary>
    /// Sends every stored file to the target adapter and moves it into the target or failed
    /// directory depending on the result. The NIP list is loaded once per run.
    /// </summary>
    public async Task ProcessInvoices()
    {
        Helpers.EnsureDirectoryExists(failedDirectory);
        Helpers.EnsureDirectoryExists(targetPath);
        // The search is recursive, so files in subdirectories are processed too; directory
        // entries and files already moved to the target directory are not handed to the adapter.
        var filesToProcess = new DirectoryInfo(storagePath)
            .EnumerateFiles("*.*", SearchOption.AllDirectories)
            .Where(f => f.DirectoryName != Path.GetFullPath(targetPath)).ToList();

        var nips = nipRepository.Load().ToList();

        foreach (var file in filesToProcess)
        {
            string newPath;
            if (await targetAdapter.Process(file, nips))
            {
                newPath = Path.Combine(targetPath, file.Name);
                if (targetAdapter.LogFailedInformation)
                    Logger.LogInformation("Przeanalaizowano {FileName}", file.Name);
            }
            else
            {
                newPath = Path.Combine(failedDirectory, file.Name);
                if (targetAdapter.LogFailedInformation)
                    Logger.LogError("Nie udało się przenanalizować {FileName}", file.Name);
            }

            try
            {
                // When the failed directory is the storage folder, a file that fails again is
                // already where it would be moved, so it is left in place. A file of the same name
                // there is replaced, as InvoiceDownloader replaces one on saving.
                if (file.FullName != newPath)
                    File.Move(file.FullName, newPath, true);
                else
                    Logger.LogDebug("Plik kolejny raz nie został przetworzony {FileName}", file.Name);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Nie udało się przenieść pliku {FileName} to {Destination}", file.Name, newPath);
            }
        }
    }
}
