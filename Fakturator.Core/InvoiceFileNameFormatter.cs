/*
 * Builds invoice file names of the form source--identifier--name and splits them back into those
 * three parts.
 */
namespace Fakturator.Core;


public static class InvoiceFileNameFormatter
{
    public static string FormatFileName(string sourceType, string sourceIdentifier, string fileName)
    {
        return $"{sourceType}--{sourceIdentifier}--{fileName}";
    }

    public static FileNameParts ParseFileName(string fileName)
    {
        // Empty pieces are dropped and parts after the third are ignored, so 'Mail--42--a--b.pdf'
        // parses to FileName 'a'.
        var splitted = fileName.Split("--", StringSplitOptions.RemoveEmptyEntries);
        if (splitted.Length < 3)
        {
            throw new ArgumentException("File name must contain at least three parts: SourceType, SourceIdentifier, and FileName.");
        }
        return new FileNameParts(splitted[0], splitted[1], splitted[2]);
    }
    public record FileNameParts(string SourceType, string SourceIdentifier, string FileName);

}
