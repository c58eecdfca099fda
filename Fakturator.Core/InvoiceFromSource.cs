/*
 * Carries one downloaded invoice: its name, its source-specific id and its content in memory.
 */
namespace Fakturator.Core;

public class InvoiceFromSource
{
    public string fileName { get; set; }
    public string uniqueId { get; set; }
    public MemoryStream stream { get; set; }
}
