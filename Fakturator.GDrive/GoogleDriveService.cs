/*
 * Lists and downloads invoice files from the configured Google Drive folders. Process first
 * connects and lists the matching files of every folder, and only then downloads them one by one.
 * Each file is yielded with its folder id as the NIP binding id. If connecting or listing fails,
 * the error is logged and the sequence ends empty. A failed download is logged and skipped, so the
 * remaining files are still yielded.
 */
using System.Globalization;
using Fakturator.Core;
using Fakturator.Core.SettingsModels;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Download;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Microsoft.Extensions.Logging;
using DriveFile = Google.Apis.Drive.v3.Data.File;

namespace Fakturator.GDrive;

/// <summary>
/// Yields the files of each configured Drive folder; the folder id is the NIP binding id.
/// </summary>
public class GoogleDriveService(GDriveSettings settings, ILogger logger) : InvoiceSourceService
{
    public override async IAsyncEnumerable<InvoiceFromSource> Process(DateTime startDate, DateTime? endDate = null)
    {
        // These are declared outside the try because C# allows no yield return inside a try block
        // that has a catch. The whole listing is therefore done up front, where its errors can be
        // caught.
        DriveService service;
        List<(string folderId, DriveFile file)> files;
        try
        {
            service = await Connect();
            files = await ListFiles(service, startDate, endDate ?? DateTime.Now);
        }
        catch (Exception ex)
        {
            logger.LogError("Could not list Google Drive files: {Message}", ex.Message);
            yield break;
        }

        foreach (var (folderId, file) in files)
        {
            // Prefixing the Drive id keeps the names apart when two files share a name. For
            // example, id abc and invoice.pdf give abc_invoice.pdf.
            var fileName = string.Join("_", file.Id, file.Name);
            var stream = new MemoryStream();
            var progress = await service.Files.Get(file.Id).DownloadAsync(stream);
            if (progress.Status != DownloadStatus.Completed)
            {
                logger.LogError("Failed to download file {FileName}", fileName);
                continue;
            }

            yield return new InvoiceFromSource
            {
                uniqueId = folderId,
                fileName = fileName,
                stream = stream,
            };
        }
    }

    /// <summary>
    /// OAuth for an installed application; a stored refresh token spares the browser step.
    /// </summary>
    private async Task<DriveService> Connect()
    {
        var installed = settings.secrets.installed;
        // With true as its second argument, FileDataStore takes tokenFilePath as a full path, not
        // as a folder under the user's application data.
        var flow = new AuthorizationCodeFlow(new AuthorizationCodeFlow.Initializer(installed.auth_uri, installed.token_uri)
        {
            ClientSecrets = new ClientSecrets { ClientId = installed.client_id, ClientSecret = installed.client_secret },
            Scopes = [DriveService.Scope.DriveReadonly],
            DataStore = new FileDataStore(settings.tokenFilePath, true),
        });
        var credential = await new AuthorizationCodeInstalledApp(flow, new LocalServerCodeReceiver())
            .AuthorizeAsync(settings.clientName, CancellationToken.None);

        return new DriveService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = settings.applicationName,
            BaseUri = settings.driveApiRoot,
        });
    }

    private async Task<List<(string, DriveFile)>> ListFiles(DriveService service, DateTime startDate, DateTime endDate)
    {
        var result = new List<(string, DriveFile)>();
        foreach (var folderId in settings.folderIds)
        {
            var request = service.Files.List();
            // 'in parents' matches only the direct children of the folder, so subfolders are not
            // searched. The created-time window is [startDate, endDate).
            request.Q = $"'{folderId}' in parents and mimeType != 'application/vnd.google-apps.folder' and trashed = false" +
                        $" and createdTime >= '{Rfc3339(startDate)}' and createdTime < '{Rfc3339(endDate)}'";
            request.Fields = "nextPageToken, files(id, name)";
            // Requests pages until Drive returns no nextPageToken, so a folder whose files fill
            // more than one page is read in full.
            do
            {
                var page = await request.ExecuteAsync();
                result.AddRange(page.Files.Select(file => (folderId, file)));
                request.PageToken = page.NextPageToken;
            } while (request.PageToken != null);
        }

        return result;
    }

    /// <summary>
    /// The 'Z' suffix marks UTC, so the time is converted first. For example, 10:00 local at UTC+1
    /// is written as 09:00:00Z.
    /// </summary>
    private static string Rfc3339(DateTime date) =>
        date.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
