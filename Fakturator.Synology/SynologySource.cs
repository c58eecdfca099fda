/*
 * Builds a Synology invoice source from a configuration, storing the success callback and logger
 * and creating its service from the configuration's settings.
 */
using Fakturator.Core;
using Fakturator.Core.SettingsModels;
using Microsoft.Extensions.Logging;

namespace Fakturator.Synology;

public class SynologySource : InvoiceSourceBase
{
    public static IInvoiceSource Create(ISourceConfiguration configuration, Action onSuccess, ILogger logger)
    {
        return new SynologySource
        {
            Configuration = configuration,
            OnSuccess = onSuccess,
            Service = new SynologyService((configuration.Settings as SynologySettings)!, logger),
            Logger = logger,
        };
    }
}
