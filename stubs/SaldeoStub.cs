// Stand-in for Saldeo's XML API 2.0, for tests and trial runs: company/list and document/add, each
// checking the user name and the request signature made with this stand-in's token. Companies are
// given at start; received attachments are written under FOLDER/<company program id>/YEAR/MONTH/.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Stubs;

public class SaldeoStub(int port, string userName, string token, Dictionary<string, string> companies, string folder) : HttpStub(port)
{
    protected override async Task Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        var form = await Form(request);
        var parameters = form.AllKeys.ToDictionary(key => key!, key => form[key]!);
        var answer = !parameters.Remove("req_sig", out var signature) || parameters.GetValueOrDefault("username") != userName || signature != Sign(parameters)
            ? Error("4001", "Invalid username or req_sig")
            : request.Url!.AbsolutePath switch
            {
                "/api/xml/2.0/company/list" => Ok(new XElement("COMPANIES", companies.Select(company => new XElement("COMPANY",
                    new XElement("COMPANY_PROGRAM_ID", company.Key), new XElement("VAT_NUMBER", company.Value))))),
                "/api/xml/2.0/document/add" => AddDocuments(parameters),
                _ => Error("4004", "Unknown endpoint"),
            };
        await Write(response, answer.ToString(), "application/xml");
    }

    /// <summary>The md5 of the parameters sorted by key and joined as key=value, with the token appended, url-encoded.</summary>
    private string Sign(Dictionary<string, string> parameters)
    {
        var joined = string.Concat(parameters.Keys.Order().Select(key => $"{key}={parameters[key]}"));
        var encoded = Uri.EscapeDataString(joined + token).Replace("%20", "+").Replace("%2A", "*").Replace("~", "%7E");
        return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(encoded)));
    }

    private XElement AddDocuments(Dictionary<string, string> parameters)
    {
        var companyId = parameters.GetValueOrDefault("company_program_id") ?? "";
        if (!companies.ContainsKey(companyId))
            return Error("4002", $"Unknown company_program_id '{companyId}'");

        var command = XDocument.Parse(Encoding.UTF8.GetString(Decode(parameters["command"])));
        foreach (var document in command.Descendants("DOCUMENT"))
        {
            var target = Path.Combine(folder, companyId, document.Element("YEAR")!.Value, document.Element("MONTH")!.Value);
            Directory.CreateDirectory(target);
            File.WriteAllBytes(Path.Combine(target, Path.GetFileName(document.Element("ATTMNT_NAME")!.Value)),
                Decode(parameters["attmnt_" + document.Element("ATTMNT")!.Value]));
        }
        return Ok();
    }

    /// <summary>Base64, then gzip.</summary>
    private static byte[] Decode(string text)
    {
        using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(text)), CompressionMode.Decompress);
        using var plain = new MemoryStream();
        gzip.CopyTo(plain);
        return plain.ToArray();
    }

    private static XElement Ok(params object[] content) => new("RESPONSE", new XElement("STATUS", "OK"), content);

    private static XElement Error(string code, string message) => new("RESPONSE", new XElement("STATUS", "ERROR"),
        new XElement("ERROR_CODE", code), new XElement("ERROR_MESSAGE", message));
}
