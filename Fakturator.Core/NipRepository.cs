/*
 * Keeps the NIP list as a UTF-8 text file with one line per entry: source type, source identifier,
 * NIP and status, separated by commas. Load parses the whole file on each call. Save rewrites the
 * file only when its content differs from what Load returns. Append adds a single line without
 * reading the file.
 */
using System.Text;

namespace Fakturator.Core;

public class NipRepository(string fileName)
{
    private readonly string _fileName = fileName;

    public IEnumerable<NipEntity> Load()
    {
        if (!File.Exists(_fileName))
        {
            return [];
        }
        var result = new List<NipEntity>();
        var items = File.ReadAllLines(_fileName, Encoding.UTF8);
        foreach (var item in items)
        {
            // Splits on every comma with no quoting, so values must not contain commas; lines with
            // fewer than two fields, blank ones included, are skipped, and 'Mail, box ,123' gives
            // Nip '123' and an empty status.
            var splitted = item.Split(",");
            if (splitted.Length < 2)
                continue;
            // Status is lower-cased on load, so the extension checks see 'brak' even when the file
            // says 'BRAK'.
            NipEntity entity = new()
            {
                SourceTypeName = splitted[0].Trim(),
                SourceIdentifier = splitted[1].Trim(),
                Nip = splitted.Length > 2 ? splitted[2].Trim() : string.Empty,
                Status = splitted.Length > 3 ? splitted[3].Trim().ToLowerInvariant() : string.Empty
            };
            result.Add(entity);
        }

        return result;
    }

    public void Save(IEnumerable<NipEntity> nips)
    {
        // Compares by position, so the same entries in another order still cause a rewrite.
        if (CompareLists(this.Load(), nips ?? Enumerable.Empty<NipEntity>())) return;
        var entries = new List<string>();
        foreach (var nip in nips)
        {
            entries.Add(GetEntityLine(nip));
        }


        File.WriteAllLines(_fileName, entries, Encoding.UTF8);
    }

    private static string GetEntityLine(NipEntity nipEntity)
    {
        return $"{nipEntity.SourceTypeName},{nipEntity.SourceIdentifier},{nipEntity.Nip},{nipEntity.Status}";
    }

    public void Append(NipEntity entity)
    {
        // Appends without checking for an existing entry, so the same source can be listed twice.
        File.AppendAllLines(_fileName,new[]{GetEntityLine(entity)}, Encoding.UTF8);        
    }

    /// <summary>
    /// Fields are trimmed and compared case-insensitively, and null and empty fields count as
    /// equal.
    /// </summary>
    bool CompareLists(IEnumerable<NipEntity> nips1, IEnumerable<NipEntity> nips2)
    {
        static string GetString(string value) => value?.Trim().ToLowerInvariant() ?? string.Empty;
        List<NipEntity> nip1list = [.. nips1];
        List<NipEntity> nip2list = [.. nips2];
        if (nip1list.Count != nip2list.Count) return false;
        for (int i = 0; i < nip1list.Count; i++)
        {
            var item1 = nip1list[i];
            var item2 = nip2list[i];
            var item1SourceName = GetString(item1.SourceTypeName);
            var item2SourceName = GetString(item2.SourceTypeName);
            var item1SourceIdentifier = GetString(item1.SourceIdentifier);
            var item2SourceIdentifier = GetString(item2.SourceIdentifier);
            var item1Nip = GetString(item1.Nip);
            var item2Nip = GetString(item2.Nip);
            var item1Status = GetString(item1.Status);
            var item2Status = GetString(item2.Status);

            if (item1SourceName != item2SourceName || item1SourceIdentifier != item2SourceIdentifier || item1Nip != item2Nip || item1Status != item2Status) return false;
        }
        return true;
    }
}
