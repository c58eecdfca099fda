/*
 * Synology Drive operations built on SynologyClient: listing team folders, searching a folder for
 * PDF files, downloading one file by id and moving it to another folder. Listing, search and move
 * go through SynoCall as form posts. Download builds a GET URL and carries the session token in
 * the query, so each method needs a client that has already authenticated. Listing and search
 * fetch a single page of at most 1000 items starting at offset 0.
 */
using System.Linq;
using Microsoft.Extensions.Logging;

namespace Fakturator.Synology;

public static class SynologyClientExtensions
{
    public static async Task<List<TeamFolder>> ListTeamFolders(this SynologyClient client)
    {
        var request = new Dictionary<string, string>
        {
            {"offset",          "0"},
            {"limit",           "1000"},
            {"filter",          "{}"},
            {"sort_by",         "name"},
            {"sort_direction",  "desc"},
            {"api",             "SYNO.SynologyDrive.TeamFolders"},
            {"method",          "list"},
            {"version",         "1"}
        };

        // Success is not checked here; a reply without a data field yields the empty list the
        // model starts with.
        return (await client.SynoCall<ListTFResponse>(request)).Data.Items;
    }

    public static async Task<List<SynoFile>> SearchInvoices(this SynologyClient client, string fromFolderId, bool ignoreDate, DateTime startDate, DateTime? endDate = null)
    {
        // Search values are JSON literals, so strings keep their double quotes and ids take the
        // "id:" prefix, e.g. folder 42 becomes "id:42"; limit and offset stay plain numbers.
        var request = new Dictionary<string, string>
        {
            {"keyword",       "\".pdf\""},
            {"location",      "\"custom\""},
            {"custom_location", $"\"id:{fromFolderId}\""},
            {"sort_by",       "\"score\""},
            {"sort_direction", "\"asc\""},
            {"limit",         "1000"},
            {"offset",        "0"},
            {"content_snippet", "false"},
            {"filter",        "{}"},
            {"api",           "SYNO.SynologyDrive.Files"},
            {"method",        "search"},
            {"version",       "2"}
        };

        if(!ignoreDate)
        {
            // DateTimeOffset takes its offset from the DateTime's Kind. Utc uses zero, while Local
            // or Unspecified uses the machine's local offset, so the same wall-clock date gives
            // different seconds on hosts in different zones. Without endDate the range ends at the
            // current time.
            request["start_date"] = new DateTimeOffset(startDate).ToUnixTimeSeconds().ToString();
            request["end_date"] = new DateTimeOffset(endDate ?? DateTime.Now).ToUnixTimeSeconds().ToString();
            request["time"] = "\"created_time\"";
        }


        var response = await client.SynoCall<SearchResultResponse>(request);

        // Data is nullable on the model, so the reply must carry a data object here.
        return response.Data.Items;
    }

    public static async Task<MemoryStream?> DownloadFile(this SynologyClient client, SynoFile file)
    {
        var queryParams = new Dictionary<string, string>
        {
            {"api",             "SYNO.SynologyDrive.Files"},
            {"method",          "download"},
            {"version",         "2"},
            {"files",           $"[\"id:{file.File_Id}\"]"},
            {"force_download",  "true"},
            {"SynoToken",       client.SynoToken}
        };

        // Each value is escaped and keys are not, e.g. ["id:7"] becomes %5B%22id%3A7%22%5D.
        var url = client.baseUrl + "webapi/entry.cgi?" + string.Join("&", queryParams
            .Select(kv => $"{kv.Key}={Uri.EscapeDataString(kv.Value)}"));

        var response = await client.GetAsync(url);

        // An error response, e.g. for an expired token or a missing file, is not a file.
        if(!response.IsSuccessStatusCode || response.Content == null)
        {
            client.Logger.LogError("Failed to download file {FileName}. Status: {StatusCode}.", file.Name, response.StatusCode);
            return null;
        }

        var memoryStream = new MemoryStream();
        await response.Content.CopyToAsync(memoryStream);
        // Rewinds so the caller reads from the first byte; the caller owns and disposes the
        // stream.
        memoryStream.Seek(0, SeekOrigin.Begin);

        return memoryStream;
    }

    public static async Task MoveFileTo(this SynologyClient client, SynoFile file, string destinationId)
    {
        // autorename tells the server to rename rather than clash with an existing file at the
        // destination. A reply with Success false is only logged and the method returns normally,
        // while HTTP failures throw from SynoCall.
        var request = new Dictionary<string, string>
        {
            {"api",             "SYNO.SynologyDrive.Files" },
            {"method",          "move" },
            {"version",         "2" },
            {"files",           $"[\"id:{file.File_Id}\"]" },
            {"conflict_action", "autorename" },
            {"to_parent_folder",$"\"id:{destinationId}\""}
        };

        var response = await client.SynoCall<MoveFileResponse>(request);

        if (!response.Success)
        {
            client.Logger.LogError("Failed to move file {FileName}", file.Name);
        }
    }
}
