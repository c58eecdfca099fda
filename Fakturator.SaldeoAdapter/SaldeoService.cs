/*
 * Decides whether an invoice file can be uploaded. The file name must map to a NIP entry, the
 * entry must be valid, and its NIP must match a loaded company before SaldeoClient.UploadFile
 * runs; each rejection logs a warning and returns false.
 */
using Fakturator.Core;
using Microsoft.Extensions.Logging;

namespace Fakturator.SaldeoAdapter;

public class SaldeoService : IInvoiceTargetAdapter
{
    private NipRepository _nipRepository;
    private SaldeoClient _saldeoClient;
    private ILogger _logger;

    public SaldeoService(NipRepository nipRepository, SaldeoClient saldeoClient, ILogger logger)
    {
        _nipRepository = nipRepository;
        _saldeoClient = saldeoClient;
        _logger = logger;
    }

    public bool LogFailedInformation => false;

    public async Task<bool> Process(FileSystemInfo file, List<NipEntity> nips)
    {
        var (sourceType, sourceIdentifier, _) = InvoiceFileNameFormatter.ParseFileName(file.Name);
        // The source type must match exactly, while the identifier match ignores case.
        var nipEntity = nips.FirstOrDefault(x =>
            x.SourceTypeName == sourceType && string.Compare(x.SourceIdentifier, sourceIdentifier, StringComparison.InvariantCultureIgnoreCase) == 0);

        if (nipEntity is null)
        {
            nipEntity = new NipEntity
            {
                SourceTypeName = sourceType,
                SourceIdentifier = sourceIdentifier,
                Status = NipEntity.Brak
            };

            // Adding the entry to the in-memory list as well as the repository means later files
            // from the same source in this run find the Brak entry instead of appending it again.
            nips.Add(nipEntity);
            _nipRepository.Append(nipEntity);

            _logger.LogWarning("Saldeo Import - Błąd NIP nie został znaleziony dla pliku '{FileName}'", file.Name);
            return false;
        }

        if (!nipEntity.IsValid())
        {
            _logger.LogWarning("Saldeo Import - Błąd status ({Status}) NIP '{FileName}'", nipEntity.Status,
                file.Name);
            return false;
        }

        var company = _saldeoClient.Companies.FirstOrDefault(c => c.NIP == nipEntity.Nip);
        if (company is null)
        {
            // Could not find a company with this NIP in Saldeo's settings.
            nipEntity.Status = NipEntity.Nierozpoznany;
            // The whole list is saved so that the Nierozpoznany status is stored.
            _nipRepository.Save(nips);

            _logger.LogWarning(
                "Could not find company ID for file {FileName}. Skipping.",
                file.Name);
            return false;
        }

        return await _saldeoClient.UploadFile(file, company);
    }
}
