/*
 * Contract for a named, configured invoice source that passes each invoice it finds to a save
 * callback, within an optional date range.
 */
using System;
using System.Threading.Tasks;

namespace Fakturator.Core
{
    public interface IInvoiceSource
    {
        string Name { get; set; }
        ISourceConfiguration Configuration { get; set; }
        public Task<bool> ProcessInvoicesAsync(Func<InvoiceFromSource, InvoiceSourceBase, Task<bool>> saveFileCallback, DateTime? fromDate = null, DateTime? toDate = null);
        public Action OnSuccess { get; set; }
    }
}
