/*
 * Holds one row of the NIP list and classifies it by whether a NIP is present and what status it
 * carries.
 */
namespace Fakturator.Core;

public class NipEntity
{
    public string SourceTypeName { get; set; }
    public string SourceIdentifier { get; set; }
    public string Nip { get; set; }
    public string Status { get; set; }
    public const string Brak = nameof(Brak);
    public const string Nierozpoznany = nameof(Nierozpoznany);
}

public static class NipEntityExtensions
{
    public static bool IsValid(this NipEntity nipEntity)
    {
        return !string.IsNullOrWhiteSpace(nipEntity.Nip) && string.IsNullOrWhiteSpace(nipEntity.Status);
    }

    public static bool EmptyNip(this NipEntity nipEntity)
    {
        if (string.IsNullOrWhiteSpace(nipEntity.Nip)) return true;
        // Status is compared case-insensitively to the constant's own name, and a blank NIP counts
        // as empty whatever its status.
        return nipEntity.Status?.ToLowerInvariant() == NipEntity.Brak.ToLowerInvariant();
    }
    public static bool UnrecognizedNip(this NipEntity nipEntity)
    {
        if (string.IsNullOrWhiteSpace(nipEntity.Nip)) return false;
        return nipEntity.Status?.ToLowerInvariant() == NipEntity.Nierozpoznany.ToLowerInvariant();
    }
}
