/*
 * When Process returns true, InvoiceProcessor moves the file to the target folder; when it returns
 * false, the file goes to the failed folder.
 */
namespace Fakturator.Core;

public interface IInvoiceTargetAdapter
{
    Task<bool> Process(FileSystemInfo file, List<NipEntity> nips);
    bool LogFailedInformation => true;
}
