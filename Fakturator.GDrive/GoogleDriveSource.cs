/*
 * Builds the Google Drive source: the factory stores the configuration, the success callback and
 * the logger, and creates a GoogleDriveService over the Drive settings with that same logger.
 */
using Fakturator.Core;
using Fakturator.Core.SettingsModels;
using Microsoft.Extensions.Logging;

namespace Fakturator.GDrive;

public class GoogleDriveSource : InvoiceSourceBase
{
    public static IInvoiceSource Create(ISourceConfiguration configuration, Action onSuccess, ILogger logger)
    {
        return new GoogleDriveSource
        {
            Configuration = configuration,
            OnSuccess = onSuccess,
            Service = new GoogleDriveService((configuration.Settings as GDriveSettings)!, logger),
            Logger = logger,
        };
    }
}
