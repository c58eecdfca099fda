/*
 * Builds the invoice sources from the saved source configurations. Each configuration's reader
 * type picks a factory from a registry, and the created source takes the configuration's name.
 * Every source receives the same callback, which writes the whole configuration list back through
 * the config manager.
 */
using System.Collections.Generic;
using Fakturator.Core;
using Fakturator.ConfigurationReader;
using Fakturator.GDrive;
using Fakturator.Mailrider;
using Fakturator.Synology;
using Fakturator.CommonDrive;
using Microsoft.Extensions.Logging;

namespace App;

public static class FileSourceInitializer
{
    public static IList<IInvoiceSource> Initialize(ConfigFileManager configManager, ILogger logger)
    {
        var registry = new InvoiceSourceRegistry();
        registry.Register(ReaderType.GoogleDrive, GoogleDriveSource.Create);
        registry.Register(ReaderType.Mail, MailSource.Create);
        registry.Register(ReaderType.SynologyDrive, SynologySource.Create);
        registry.Register(ReaderType.CommonDrive, CommonDriveSource.Create);

        var sourceConfigurations = configManager.LoadSources();
        var result = new List<IInvoiceSource>();

        foreach (var sc in sourceConfigurations)
        {
            var source = registry.Create(sc.Type, sc, UpdateConfigurations, logger);
            source.Name = sc.Name;
            result.Add(source);
        }

        return result;

        // Declared async void so sources can call it without awaiting; the save keeps running
        // after it returns, so its errors are caught and logged here because they could not reach
        // the caller.
        async void UpdateConfigurations()
        {
            try
            {
                await configManager.Save(sourceConfigurations);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to update source configurations");
            }
        }
    }
}
