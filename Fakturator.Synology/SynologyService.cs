/*
 * Streams invoice files from a Synology server to the caller. Process logs in, searches the source
 * folder for the date range, downloads each match, yields it and then optionally moves it to a
 * destination folder.
 */
using Fakturator.Core;
using Fakturator.Core.SettingsModels;
using Microsoft.Extensions.Logging;

namespace Fakturator.Synology;

public class SynologyService : InvoiceSourceService
{
    private SynologySettings Settings { get; }
    private readonly ILogger Logger;
    private SynologyClient client = null!;

    public SynologyService(SynologySettings synologySettings, ILogger logger)
    {
        Settings = synologySettings;
        Logger = logger;

        var url = Settings.url;
        if (url.StartsWith("http") == false)
        {
            url = "http://" + url;
        }

        if (url.EndsWith('/') == false)
        {
            url += "/";
        }

        Settings.url = url;
    }

    public override async IAsyncEnumerable<InvoiceFromSource> Process(DateTime fromDate, DateTime? endDate = null)
    {
        // Each call builds a fresh client and logs in again.
        client = new SynologyClient(Settings.url, Logger);

        if (await client.Authenticate(Settings.userName, Settings.password) == false)
        {
            Logger.LogError("Authentication failed");
            yield break;
        }

        var fileList = await client.SearchInvoices(Settings.fromFolderId, Settings.ignoreDate, fromDate, endDate);

        foreach (var doc in fileList)
        {
            var fileName = string.Join("_", doc.File_Id, doc.Name);
            // The stream is disposed when this iteration ends, so consumers must read it before
            // requesting the next invoice.
            using var file = await client.DownloadFile(doc);
            if (file == null)
            {
                Logger.LogError("Failed to download file {FileName}", fileName);
                continue;
            }

            yield return new InvoiceFromSource
            {
                uniqueId = "$",
                fileName = fileName,
                stream = file,
            };

            // Runs only after the consumer requests the next item, so stopping enumeration early
            // leaves the last yielded file unmoved.
            if (Settings.destinationFolderId == "")
            {
                continue;
            }

            await client.MoveFileTo(doc, Settings.destinationFolderId);
        }
    }
}
