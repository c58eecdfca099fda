/*
 * Builds an invoice source whose service reads invoice files from an IMAP mailbox.
 */
using Fakturator.Core;
using Microsoft.Extensions.Logging;

namespace Fakturator.Mailrider
{
    public class MailSource : InvoiceSourceBase
    {
        /// <summary>
        /// Settings must be MailriderSettings, or the cast throws.
        /// </summary>
        public static IInvoiceSource Create(ISourceConfiguration configuration, Action onSuccess, ILogger logger) => new MailSource() { Configuration = configuration, OnSuccess = onSuccess, Logger = logger, Service = new MailriderService((Core.SettingsModels.MailriderSettings)configuration.Settings, logger) };
    }
}
