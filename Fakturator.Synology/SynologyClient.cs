/*
 * HTTP client for a Synology NAS that keeps one cookie container and, after login, a session
 * token. Authenticate must succeed first. It fetches encryption details, posts the credentials
 * encrypted by SynologyLoginHelper, and then stores the returned token both as a default
 * X-SYNO-TOKEN header and in SynoToken. After that, SynoCall posts form fields to the shared API
 * endpoint and deserializes the JSON reply. The extension methods build their requests on top of
 * it.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Fakturator.Synology;

public class SynologyClient : HttpClient
{
    public string baseUrl { get; set; }

    private HttpClientHandler Handler { get; set; }

    public string SynoToken { get; private set; } = string.Empty;

    public readonly ILogger Logger;

    public SynologyClient(
        string baseUrl,
        ILogger logger
    ) : base(CreateHandler(baseUrl))
    {
        this.baseUrl = baseUrl;
        Logger = logger;
    }

    /// <summary>
    /// Static because it runs as the base constructor argument before the instance exists. new Uri
    /// throws here if baseUrl is not an absolute URI, so construction fails early. The container
    /// starts with an empty "id" cookie for that host.
    /// </summary>
    private static HttpClientHandler CreateHandler(string baseUrl)
    {
        var handler = new HttpClientHandler
        {
            CookieContainer = new CookieContainer()
        };

        handler.CookieContainer.Add(new Uri(baseUrl), new Cookie("id", ""));

        return handler;
    }
    /// <summary>
    /// Only a non-success HTTP status or an empty body raises an error. A reply with Success false
    /// is returned as is, so callers must check it. A literal JSON null deserializes to null and
    /// becomes a fresh T, which is why T needs a parameterless constructor.
    /// </summary>
    public async Task<T> SynoCall<T>(
        Dictionary<string, string> formData
    ) where T : new()
    {
        // Used only to name the endpoint in error messages.
        var api = formData.GetValueOrDefault("api", "UNKNOWN");

        var response = await PostAsync(this.baseUrl + "webapi/entry.cgi", new FormUrlEncodedContent(formData));

        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"Calling Synology API endpoint {api} failed with status code {response.StatusCode}");

        var content = await response.Content.ReadAsStringAsync();

        if (string.IsNullOrEmpty(content))
            throw new HttpRequestException("Synology API call to endpoint " + api + " returned empty content");

        var responseContent = JsonSerializer.Deserialize<T>(content, JsonSerializerOptions.Web);

        return responseContent ?? new T();
    }

    public async Task<bool> Authenticate(string username, string password)
    {

        var initialResponse = await PostAsync(
            this.baseUrl + "webapi/encryption.cgi",
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                {"format", "module"},
                {"api", "SYNO.API.Encryption"},
                {"method", "getinfo"},
                {"version", "1"}
            })
        );
        // Failures from here on are logged and reported as false rather than thrown, though
        // exceptions from PostAsync itself still propagate.
        if(!initialResponse.IsSuccessStatusCode)
        {
            Logger.LogError("Could not get the encryption details from Synology Drive.");
            return false;
        }

        var encryptionDetails = JsonSerializer.Deserialize<EncryptionResponse>(initialResponse.Content.ReadAsStringAsync().Result, JsonSerializerOptions.Web);

        if(encryptionDetails == null)
        {
            Logger.LogError("SynologyDrive did not respond with encryption details.");
            return false;
        }

        if(!encryptionDetails.Success)
        {
            Logger.LogError("SynologyDrive Encryption EP responded, but refused to share encryption details.");
            return false;
        }

        // The timezone is fixed, and the client clock is passed alongside the server time reported
        // by getinfo.
        var encryptedPayload = SynologyLoginHelper.BuildEncryptedLoginPayload(
            username, password, "Europe/Warsaw",
            encryptionDetails.Data.CipherToken, encryptionDetails.Data.Public_Key,
            encryptionDetails.Data.Server_Time, (int) DateTimeOffset.Now.ToUnixTimeSeconds()
        );


        // The encrypted payload is posted under the server-chosen CipherKey as its field name, so
        // the field name changes with each getinfo reply.
        var loginHttpResponse = await this.PostAsync(
            this.baseUrl + "webman/login.cgi?enable_syno_token=yes",
            new FormUrlEncodedContent(new Dictionary<string, string> {
                {"OTPCode", ""},
                {encryptionDetails.Data.CipherKey, encryptedPayload},
                {"isFrameLogin", "yes"},
                {"enable_device_token", "no"},
                {"token", ""}
            })
        );

        if(!loginHttpResponse.IsSuccessStatusCode)
        {
            Logger.LogError("Could not login to Synology Drive due to either network or API error.");
            return false;
        }

        var loginResponse = JsonSerializer.Deserialize<LoginResponse>(loginHttpResponse.Content.ReadAsStringAsync().Result, JsonSerializerOptions.Web);

        if (loginResponse == null)
        {
            Logger.LogError("Could not login to Synology Drive due to either network or API error.");
            return false;
        }

        if(!loginResponse.Success)
        {
            Logger.LogError("Login to Synology Drive failed. Check login details.");
            return false;
        }

        // The header makes every later request on this client carry the session token. The
        // property keeps a copy for DownloadFile, which sends the token in its query string
        // instead.
        this.DefaultRequestHeaders.Add("X-SYNO-TOKEN", loginResponse.SynoToken);
        SynoToken = loginResponse.SynoToken;

        return true;
    }
}
