/*
 * Talks to the Saldeo XML API over HTTP, and Initialize loads the company list before handing out
 * a client, so Companies is filled before any upload. Every request goes through Call, which waits
 * out the antispam gap, passes the parameters to Sign, sends them as a query string or form body,
 * and parses the reply as XML. UploadFile gzip-compresses and base64-encodes a file, wraps its
 * name in a document/add command, and reports success from the reply's STATUS. SafeToSend carries
 * the timing state from one call to the next.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using Fakturator.Core.SettingsModels;
using Microsoft.Extensions.Logging;

namespace Fakturator.SaldeoAdapter;

public partial class SaldeoClient
{
    private HttpClient Client { get; }
    private SaldeoSettings Settings { get; }
    private ILogger Logger { get; }
    public List<Models.Company> Companies { get; set; } = [];
    private int AntispamSeconds { get; set; } = 3;
    /// <summary>
    /// Earliest moment the next request may go out; it starts at construction, so the first call
    /// does not wait.
    /// </summary>
    private DateTime SafeToSend { get; set; } = DateTime.Now;

    private SaldeoClient(SaldeoSettings settings, ILogger logger)
    {
        Logger = logger;
        Settings = settings;
        Client = new HttpClient();
        Client.BaseAddress = new Uri(settings.Url + "/api/xml/2.0/");
        // Captured once, so every upload from this instance is filed under the year and month the
        // client was created in, even after the month changes.
        CurrentDate = DateTime.Now;
    }

    private DateTime CurrentDate { get; }

    /// <summary>
    /// The constructor is private, so a client exists only once its company list has loaded; an
    /// empty list or a failed call throws and returns no client.
    /// </summary>
    public static async Task<SaldeoClient> Initialize(SaldeoSettings settings, ILogger logger)
    {
        var client = new SaldeoClient(settings, logger);
        await client.BuildCompanyData();
        return client;
    }

    enum Method
    {
        Get,
        Post
    }

    private async Task<XDocument> Call(Method method, string endpoint, Dictionary<String, String> parameters = null)
    {
        // Antispam mechanism
        if (SafeToSend > DateTime.Now)
        {
            // If the previous response arrived at time t, SafeToSend is t+3s, so a call made at
            // t+1s sleeps about 2s here.
            await Task.Delay(SafeToSend - DateTime.Now);
        }

        parameters ??= new Dictionary<string, string>();

        // Sign adds req_id, username and req_sig to this same dictionary and replaces any command
        // value with its encoded form.
        parameters = await Sign(parameters);

        var request = method switch
        {
            Method.Get => new HttpRequestMessage(HttpMethod.Get, endpoint),
            Method.Post => new HttpRequestMessage(HttpMethod.Post, endpoint),
            _ => throw new ArgumentOutOfRangeException(nameof(method), method, null)
        };

        if (method == Method.Get)
        {
            // Values are escaped but keys are not, so keys must already be URL-safe; the attmnt_
            // key is built only from letters and digits.
            var queryString = string.Join("&", parameters.Select(kvp =>
                $"{kvp.Key}={Uri.EscapeDataString(kvp.Value)}"));
            request.RequestUri = new Uri($"{Client.BaseAddress}{endpoint}?{queryString}");
        }
        else
        {
            request.Content = new FormUrlEncodedContent(parameters);
        }

        var response = await Client.SendAsync(request);
        // The gap counts from when the response arrives, and it is set before the status check, so
        // failed statuses delay the next call too.
        SafeToSend = DateTime.Now.AddSeconds(AntispamSeconds);

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Failed to call {request.RequestUri}. Status code: {response.StatusCode}");
        }

        return XDocument.Parse(await response.Content.ReadAsStringAsync());
    }

    /// The parameters are signed as the md5sum of the parameters sorted by key and joined as key=value pairs, with the API secret appended and the whole string url encoded.
    /// When a "command" parameter is provided, it gets gzip-compressed and base64-encoded before signing.
    /// 1) join all parameters in alphabetical order of their keys
    ///
    /// 2) append the API secret to the end of the string
    ///
    /// 3) urlencode the string and change
    ///
    /// %20 to "+"
    /// %2A to "*"
    /// ~ to %7E
    ///
    /// 4) make a md5 hash of this string and add it to the request in the "req_sig" parameter
    private async Task<Dictionary<string, string>> Sign(Dictionary<string, string> parameters)
    {
        // A caller-supplied req_id is kept; otherwise a new GUID is used.
        if (!parameters.ContainsKey("req_id"))
        {
            parameters["req_id"] = Guid.NewGuid().ToString();
        }

        /// When a "command" parameter is provided, it gets gzip-compressed and base64-encoded.
        if (parameters.TryGetValue("command", out var commandValue))
        {
            // The CRLF is added before compression, and the encoded value is what gets signed and
            // sent.
            parameters["command"] = await GzipBase64Encode(commandValue + "\r\n");
        }

        parameters["username"] = Settings.Username;

        // Pairs are concatenated with no separator, so {req_id=a, username=b} gives
        // "req_id=ausername=b". req_sig is added later and is never part of its own input.
        var joinedParameters = parameters.Keys
            .OrderBy(a => a)
            .ToList()
            .Aggregate("", (current, key) => $"{current}{key}={parameters[key]}");

        // EscapeDataString encodes a space as %20 and * as %2A and leaves ~ as is, so these
        // replacements turn them into +, * and %7E before hashing; this string is only hashed, not
        // sent.
        joinedParameters = Uri.EscapeDataString(joinedParameters + Settings.Token)
            .Replace("%20", "+")
            .Replace("%2A", "*")
            .Replace("~", "%7E");

        var joinedParametersBytes = Encoding.UTF8.GetBytes(joinedParameters);
        var md5Signature = MD5.HashData(joinedParametersBytes);
        parameters["req_sig"] = Convert.ToHexString(md5Signature).ToLowerInvariant();

        return parameters;
    }

    private async Task BuildCompanyData()
    {
        var response = await Call(Method.Get, "company/list");
        var xmlCompanies = response.XPathSelectElements("//COMPANY");
        var elements = xmlCompanies as XElement[] ?? xmlCompanies.ToArray();

        if (!elements.Any())
        {
            throw new InvalidOperationException("No companies found in Saldeo response.");
        }

        // A missing COMPANY_PROGRAM_ID gives an empty ID. The NIP keeps the first run of ten
        // consecutive digits, so "PL1234567890" gives "1234567890", while "123-456-78-90" or a
        // missing VAT_NUMBER gives an empty NIP.
        Companies = elements.Select(c => new Models.Company
        {
            ID = c.XPathSelectElement("COMPANY_PROGRAM_ID")?.Value ?? "",
            NIP = NIPRegex().Match(c.XPathSelectElement("VAT_NUMBER")?.Value ?? "").Value
        }).ToList();
    }

    private static async Task<string> GzipBase64Encode(string text)
    {
        await using var stream = new MemoryStream(Encoding.UTF8.GetBytes(text));
        // The overload below copies from the current position, so the stream must be at its start.
        stream.Seek(0, SeekOrigin.Begin);
        return await GzipBase64Encode(stream);
    }

    private static async Task<string> GzipBase64Encode(MemoryStream stream)
    {
        await using var output = new MemoryStream();
        // leaveOpen keeps output usable after the gzip stream is disposed; disposing it writes the
        // final compressed block, so the bytes are read only after this block closes.
        await using (var gzip = new GZipStream(output, CompressionMode.Compress, leaveOpen: true))
        {
            await stream.CopyToAsync(gzip);
        }
        output.Seek(0, SeekOrigin.Begin);
        return Convert.ToBase64String(output.ToArray());
    }

    private static async Task<string> GzipBase64Decode(string text)
    {
        var bytes = Convert.FromBase64String(text);
        await using var stream = new MemoryStream(bytes);
        await using var gzipStream = new GZipStream(stream, CompressionMode.Decompress);

        // Create a StreamReader over the decompressed output
        using var reader = new StreamReader(gzipStream, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    public async Task<bool> UploadFile(
        FileSystemInfo file,
        Models.Company company
    )
    {
        var year = CurrentDate.Year.ToString();
        var month = CurrentDate.Month.ToString();
        // Keeps only ASCII letters and digits, up to 254 characters, so "faktura 01.pdf" becomes
        // "faktura01pdf". This name links the ATTMNT field to the attmnt_ parameter, and the
        // original name goes into ATTMNT_NAME.
        var sanitizedFileName = string.Join("", SanitizeFileName().Matches(file.Name).Take(254));

        string encodedFile;
        await using (var fileStream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read))
        await using (var fileMemoryStream = new MemoryStream())
        {
            await fileStream.CopyToAsync(fileMemoryStream);
            fileMemoryStream.Seek(0, SeekOrigin.Begin);
            encodedFile = await GzipBase64Encode(fileMemoryStream);
        }

        var request = new Models.XMLAddDocumentRequest([
            new Models.XMLSaldeoDocument(year, month, sanitizedFileName, file.Name)
        ]);

        var response = await Call(
            Method.Post,
            "document/add",
            new Dictionary<string, string>
            {
                ["company_program_id"] = company.ID,
                ["attmnt_" + sanitizedFileName] = encodedFile,
                ["command"] = request.ToString()
            }
        );

        var commandResultStatus = response.XPathSelectElement("//RESPONSE/STATUS")?.Value;
        var commandResultCode = response.XPathSelectElement("//RESPONSE/ERROR_CODE")?.Value;
        var commandResultMessage = response.XPathSelectElement("//RESPONSE/ERROR_MESSAGE")?.Value;
        
        // Any STATUS other than OK, including a missing one, counts as failure; HTTP errors never
        // get here because Call throws first.
        if (commandResultStatus == "OK")
        {
            Logger.LogInformation(
                "Saldeo Import - Sukces Plik '{FileName}' został wczytany dla firmy '{CompanyNIP}'",
                file.Name,
                company.NIP);
            return true;
        }

        Logger.LogError(
            "Saldeo Import - błąd wczytywanie pliku '{FileName}' dla firmy '{CompanyNIP}'. Kod: '{result_code}' Komunikat: '{result_message}'",
            file.Name,
            company.NIP,
            commandResultCode,
            commandResultMessage);
        return false;
    }

    [GeneratedRegex(@"\d{10}")]
    private static partial Regex NIPRegex();
    [GeneratedRegex("[a-zA-Z0-9]")]
    private static partial Regex SanitizeFileName();
}
