/*
 * Creates a directory and any missing parents, doing nothing for a null or empty path.
 */
namespace Fakturator.Core;

internal static class Helpers
{
    public static void EnsureDirectoryExists(string directory)
    {
        if (string.IsNullOrEmpty(directory)) return;
        if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
    }
}
