using Fakturator.Core;
using Fakturator.Core.SettingsModels;

namespace Fakturator.CommonDrive;

/// <summary>
/// Reads every file under a local or network folder, subfolders included. The whole folder binds
/// to one NIP entry, so each file gets "$" as its id.
/// </summary>
public class CommonDriveService(CommonDriveSettings settings) : InvoiceSourceService
{
    public override async IAsyncEnumerable<InvoiceFromSource> Process(DateTime startDate, DateTime? endDate = null)
    {
        var end = endDate ?? DateTime.Now;
        foreach (var file in new DirectoryInfo(settings.path).EnumerateFiles("*", SearchOption.AllDirectories))
        {
            if (file.CreationTime < startDate || file.CreationTime >= end)
                continue;

            yield return new InvoiceFromSource
            {
                uniqueId = "$",
                fileName = file.Name,
                stream = new MemoryStream(await File.ReadAllBytesAsync(file.FullName)),
            };
        }
    }
}
