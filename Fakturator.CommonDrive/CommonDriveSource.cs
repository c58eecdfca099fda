/*
 * Builds the source for a local or network folder: the factory stores the configuration, the
 * success callback and the logger on a new source, and gives it a CommonDriveService over the
 * configuration's settings.
 */
using Fakturator.Core;
using Fakturator.Core.SettingsModels;
using Microsoft.Extensions.Logging;

namespace Fakturator.CommonDrive;

public class CommonDriveSource : InvoiceSourceBase
{
    public static IInvoiceSource Create(ISourceConfiguration configuration, Action onSuccess, ILogger logger)
    {
        return new CommonDriveSource
        {
            Configuration = configuration,
            OnSuccess = onSuccess,
            Service = new CommonDriveService((configuration.Settings as CommonDriveSettings)!),
            Logger = logger,
        };
    }
}
