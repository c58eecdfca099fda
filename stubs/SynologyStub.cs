// Stand-in for a Synology NAS, for tests and trial runs: the DSM login (encryption.cgi getinfo and
// login.cgi with the RSA + AES payload) and the Synology Drive calls that the Synology part makes
// (team folder list, search, download, move), over a local folder whose top folders are the team
// folders. Ids are this stand-in's own numbers, printed at start.
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

namespace Stubs;

public class SynologyStub(int port, string root, string userName, string password) : HttpStub(port)
{
    private const string CipherKey = "payload", CipherToken = "stamp";
    // 4096 bits, since the client encrypts a 501-character passphrase with PKCS#1 v1.5.
    private readonly RSA rsa = RSA.Create(4096);
    private readonly List<string> paths = [];
    private string token;

    /// <summary>The id of a file or folder, given on first sight.</summary>
    public string Id(string path)
    {
        path = Path.GetFullPath(path);
        if (!paths.Contains(path)) paths.Add(path);
        return (paths.IndexOf(path) + 1).ToString();
    }

    private string PathOf(string location) => paths[int.Parse(location["id:".Length..]) - 1];

    public IEnumerable<string> Folders() =>
        Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories).Order()
            .Select(folder => $"{Id(folder)}\t{Path.GetRelativePath(root, folder)}");

    protected override async Task Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        var form = await Form(request);
        switch (request.Url!.AbsolutePath)
        {
            case "/webapi/encryption.cgi":
                await Json(response, new
                {
                    success = true,
                    data = new
                    {
                        cipherkey = CipherKey, ciphertoken = CipherToken,
                        public_key = Convert.ToHexString(rsa.ExportParameters(false).Modulus!),
                        server_time = DateTimeOffset.Now.ToUnixTimeSeconds(),
                    }
                });
                break;
            case "/webman/login.cgi":
                var success = LoginMatches(form[CipherKey]);
                if (success)
                {
                    token = Guid.NewGuid().ToString("N");
                    response.SetCookie(new Cookie("id", Guid.NewGuid().ToString("N")));
                }
                await Json(response, new { success, SynoToken = success ? token : null });
                break;
            case "/webapi/entry.cgi" when token != null && (request.Headers["X-SYNO-TOKEN"] ?? form["SynoToken"]) == token:
                await Drive(form, response);
                break;
            default:
                await Json(response, new { success = false });
                break;
        }
    }

    /// <summary>
    /// Decrypts the passphrase with the private key, then the OpenSSL "Salted__" AES-256-CBC text
    /// with the key and IV derived from it by MD5, and checks the user name and password in it.
    /// </summary>
    private bool LoginMatches(string payload)
    {
        using var json = JsonDocument.Parse(payload ?? "{}");
        if (!json.RootElement.TryGetProperty("rsa", out var rsaPart) || !json.RootElement.TryGetProperty("aes", out var aesPart))
            return false;
        var passphrase = rsa.Decrypt(Convert.FromBase64String(rsaPart.GetString()!), RSAEncryptionPadding.Pkcs1);
        var salted = Convert.FromBase64String(aesPart.GetString()!);
        var derived = new List<byte>();
        for (byte[] block = []; derived.Count < 48; derived.AddRange(block))
            block = MD5.HashData([.. block, .. passphrase, .. salted[8..16]]);
        using var aes = Aes.Create();
        aes.Key = derived.GetRange(0, 32).ToArray();
        var plain = aes.DecryptCbc(salted[16..], derived.GetRange(32, 16).ToArray());
        var fields = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(plain));
        return fields["username"] == userName && fields["passwd"] == password;
    }

    private async Task Drive(NameValueCollection form, HttpListenerResponse response)
    {
        switch (form["api"], form["method"])
        {
            case ("SYNO.SynologyDrive.TeamFolders", "list"):
                await Json(response, new
                {
                    success = true,
                    data = new { items = Directory.GetDirectories(root).Order().Select(d => new { file_id = Id(d), name = Path.GetFileName(d) }) }
                });
                break;
            case ("SYNO.SynologyDrive.Files", "search"):
                var keyword = Unquote(form["keyword"]);
                long from = long.Parse(form["start_date"] ?? "0"), to = long.Parse(form["end_date"] ?? long.MaxValue.ToString());
                var items = Directory.EnumerateFiles(PathOf(Unquote(form["custom_location"])), "*", SearchOption.AllDirectories)
                    .Select(file => new FileInfo(file))
                    .Where(file => file.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                    .Select(file => new
                    {
                        file_id = Id(file.FullName), name = file.Name, parent_id = Id(file.DirectoryName!), type = "file",
                        size = file.Length, created_time = new DateTimeOffset(file.CreationTimeUtc).ToUnixTimeSeconds(),
                        modified_time = new DateTimeOffset(file.LastWriteTimeUtc).ToUnixTimeSeconds(),
                    })
                    .Where(file => file.created_time >= from && file.created_time <= to);
                await Json(response, new { success = true, data = new { items } });
                break;
            case ("SYNO.SynologyDrive.Files", "download"):
                await Write(response, await File.ReadAllBytesAsync(PathOf(FirstFile(form))), "application/octet-stream");
                break;
            case ("SYNO.SynologyDrive.Files", "move"):
                var source = PathOf(FirstFile(form));
                var folder = PathOf(Unquote(form["to_parent_folder"]));
                var target = Path.Combine(folder, Path.GetFileName(source));
                for (var copy = 1; File.Exists(target); copy++)
                    target = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(source)} ({copy}){Path.GetExtension(source)}");
                File.Move(source, target);
                paths[paths.IndexOf(source)] = target;
                await Json(response, new { success = true });
                break;
            default:
                await Json(response, new { success = false });
                break;
        }
    }

    private static string Unquote(string value) => JsonSerializer.Deserialize<string>(value)!;

    private static string FirstFile(NameValueCollection form) => JsonSerializer.Deserialize<string[]>(form["files"]!)![0];
}
