// Stand-in for Google's OAuth token endpoint and the Drive v3 API, for tests and trial runs: the
// refresh_token grant for its own client id, secret and refresh token, and files.list (the q
// clauses that the Google Drive source sends) and files.get with alt=media over a local folder
// whose subfolders are the Drive folders (folder id = subfolder name). A file's createdTime is its
// last write time; both Drive calls refuse a request without an access token that it issued.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Stubs;

public class GoogleDriveStub(int port, string root, string clientId, string clientSecret, string refreshToken) : HttpStub(port)
{
    private readonly List<string> accessTokens = [];

    protected override async Task Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = request.Url!.AbsolutePath;
        if (path == "/token")
        {
            var form = await Form(request);
            if (form["grant_type"] != "refresh_token" || form["client_id"] != clientId || form["client_secret"] != clientSecret || form["refresh_token"] != refreshToken)
            {
                response.StatusCode = 401;
                await Json(response, new { error = "invalid_client", error_description = "Unknown client, secret or refresh token." });
                return;
            }
            accessTokens.Add(Guid.NewGuid().ToString("N"));
            await Json(response, new { access_token = accessTokens[^1], expires_in = 3600, token_type = "Bearer" });
            return;
        }

        if (!accessTokens.Contains(request.Headers["Authorization"]?.Replace("Bearer ", "") ?? ""))
        {
            response.StatusCode = 401;
            await Json(response, new { error = new { code = 401, message = "Request had invalid authentication credentials." } });
        }
        else if (path == "/drive/v3/files")
            await Json(response, List(request.QueryString["q"] ?? "", request.QueryString["pageToken"], int.Parse(request.QueryString["pageSize"] ?? "100")));
        else if (path.StartsWith("/drive/v3/files/") && request.QueryString["alt"] == "media")
            await Write(response, await File.ReadAllBytesAsync(Files().Single(file => Id(file) == path["/drive/v3/files/".Length..])), "application/octet-stream");
        else
        {
            response.StatusCode = 404;
            await Json(response, new { error = new { code = 404, message = "Not found." } });
        }
    }

    private IEnumerable<string> Files() => Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order();

    private string Id(string file) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(Path.GetRelativePath(root, file))))[..16];

    /// <summary>The files (never folders, nothing here is trashed) in the parents and createdTime range that q names.</summary>
    private object List(string q, string pageToken, int pageSize)
    {
        var parents = Regex.Matches(q, @"'([^']*)' in parents").Select(match => match.Groups[1].Value).ToList();
        DateTime? Bound(string op) => Regex.Match(q, $@"createdTime {op} '([^']*)'") is { Success: true } match
            ? DateTime.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal)
            : null;
        var (from, before) = (Bound(">="), Bound("<"));
        var found = Files()
            .Where(file => parents.Count == 0 || parents.Contains(Path.GetRelativePath(root, Path.GetDirectoryName(file)!)))
            .Where(file => (from == null || File.GetLastWriteTimeUtc(file) >= from) && (before == null || File.GetLastWriteTimeUtc(file) < before))
            .Select(file => new { kind = "drive#file", id = Id(file), name = Path.GetFileName(file) })
            .ToList();
        var offset = int.Parse(pageToken ?? "0");
        return new
        {
            files = found.Skip(offset).Take(pageSize),
            nextPageToken = offset + pageSize < found.Count ? (offset + pageSize).ToString() : null,
        };
    }
}
