/*
 * Recomputes the status of each stored NIP against the companies the Saldeo client has loaded,
 * then saves the whole list once.
 */
using Fakturator.Core;

namespace Fakturator.SaldeoAdapter;

public class SaldeoNipValidator
{
    private SaldeoClient _saldeoClient;
    private NipRepository _nipRepository;

    public SaldeoNipValidator(SaldeoClient saldeoClient, NipRepository nipRepository)
    {
        _saldeoClient = saldeoClient;
        _nipRepository = nipRepository;
    }

    public void ValidateNips()
    {
        // Validate NIPs in the file
        var nips = _nipRepository.Load().ToList();

        foreach (var nipEntity in nips)
        {
            if (string.IsNullOrWhiteSpace(nipEntity.Nip))
            {
                continue; // Skip empty NIPs
            }

            // This is an exact match against the ten-digit company NIPs. Blank entries were
            // skipped above and keep their old status, and a match clears the status to empty.
            var company = _saldeoClient.Companies.FirstOrDefault(x => x.NIP == nipEntity.Nip);
            if (company is null)
            {
                nipEntity.Status = NipEntity.Nierozpoznany;
            }
            else
            {
                nipEntity.Status = "";
            }
        }

        _nipRepository.Save(nips);
    }
}
