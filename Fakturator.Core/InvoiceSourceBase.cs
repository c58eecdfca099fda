/*
 * Base for invoice sources. ProcessInvoicesAsync drains the service's async stream, hands each
 * invoice to the save callback and counts how many were saved.
 */
using Microsoft.Extensions.Logging;

namespace Fakturator.Core;

public abstract class InvoiceSourceBase : IInvoiceSource
{
    protected ILogger Logger;
    public string Name { get; set; }
    public ISourceConfiguration Configuration { get; set; }
    protected InvoiceSourceService Service { get; init; }

    public async Task<bool> ProcessInvoicesAsync(
        Func<InvoiceFromSource, InvoiceSourceBase, Task<bool>> saveInvoiceCallback,
        DateTime? fromDate = null, DateTime? toDate = null)
    {
        var processed = 0;
        var saved = 0;

        // Without an explicit fromDate the source resumes from Configuration.LastPerformance,
        // which InvoiceDownloader advances only after a fully successful run.
        await foreach (var invoiceFromSource in Service.Process(fromDate ?? Configuration.LastPerformance, toDate))
        {
            processed++;
            saved += await saveInvoiceCallback.Invoke(invoiceFromSource, this) ? 1 : 0;
        }

        var processedInfo = processed > 0
            ? $"{saved}/{processed} dokumentów zostało przetworzonych."
            : "Nie znaloziono dokumentów do przetworzenia.";
        Logger.LogInformation("Przetworzono faktury ze żródła \"{Name}\" \n      {processedInfo}", Name, processedInfo);

        if (saved != processed)
            Logger.LogWarning("Nie wszystkie znalezione dokumenty zostały przetworzone");

        // Success needs at least one document and no failures: 3 found and 2 saved gives false,
        // and so does 0 found.
        return processed > 0 && processed == saved;
    }

    public Action OnSuccess { get; set; }
}


public abstract class InvoiceSourceService
{
    public abstract IAsyncEnumerable<InvoiceFromSource> Process(DateTime startDate, DateTime? endDate = null);
}
