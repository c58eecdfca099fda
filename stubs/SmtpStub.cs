// Stand-in for the office's SMTP server, for tests and trial runs, on the SmtpServer package: TLS
// from the first byte on 127.0.0.1 with a self-signed certificate for localhost that it makes at
// start and writes to FOLDER/localhost.pem (point SSL_CERT_FILE at it, or add it to the current
// user's Root store), AUTH LOGIN against its own user name and password, and each message it
// receives written to FOLDER as an .eml file.
using System.Buffers;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace Stubs;

public class SmtpStub : IDisposable
{
    private readonly string folder;
    private readonly SmtpServer.SmtpServer server;
    public string CertificateFile => Path.Combine(folder, "localhost.pem");

    public SmtpStub(int port, string userName, string password, string folder)
    {
        this.folder = folder;
        Directory.CreateDirectory(folder);
        var request = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
        File.WriteAllText(CertificateFile, certificate.ExportCertificatePem());

        var options = new SmtpServerOptionsBuilder().ServerName("localhost")
            .Endpoint(endpoint => endpoint.Endpoint(new IPEndPoint(IPAddress.Loopback, port)).IsSecure(true).Certificate(certificate).AuthenticationRequired())
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(new Store(folder));
        services.Add(new DelegatingUserAuthenticator((user, pass) => user == userName && pass == password));
        server = new SmtpServer.SmtpServer(options, services);
        _ = server.StartAsync(CancellationToken.None);
    }

    public void Dispose() => server.Shutdown();

    /// <summary>Kept apart from the stand-in, since the server disposes its store after each session.</summary>
    private class Store(string folder) : MessageStore
    {
        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            await File.WriteAllBytesAsync(Path.Combine(folder, $"{DateTime.Now:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.eml"), buffer.ToArray(), cancellationToken);
            return SmtpResponse.Ok;
        }
    }
}
