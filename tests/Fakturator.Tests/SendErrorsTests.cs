/*
 * Checks the SendErrors command. Through SmtpStub it mails the sources with no usable NIP and the
 * NIPs that no company recognised. It sends nothing when neither list has entries and shows SMTP
 * authentication errors in the output. GetMessage builds the mail text from nips.csv.
 */
using Fakturator.Core;
using Fakturator.Core.SettingsModels;
using Microsoft.Extensions.Logging.Abstractions;
using MimeKit;
using Stubs;

namespace Fakturator.Tests;

public class SendErrorsTests
{
    [Fact]
    public void MailsTheEmptyAndUnrecognisedNips()
    {
        var port = ProgramRun.FreePort();
        object Mailer(string password) => new { host = "localhost", port, userName = "fakturator", password, from = "fakturator@biuro.pl", to = "szef@biuro.pl" };
        using var app = new ProgramRun();
        app.WriteSettings(Mailer("tajne"));
        var inbox = Path.Combine(app.Root, "poczta");
        using var stub = new SmtpStub(port, "fakturator", "tajne", inbox);
        // Points the child process's certificate lookup at the stub's certificate file, so the TLS
        // connection to the stub can be validated.
        app.Environment["SSL_CERT_FILE"] = stub.CertificateFile;
        app.Write("nips.csv", "Skaner,$,,\nPoczta,jan@firma.pl,9999999999,Nierozpoznany\nDysk,folder1,1234567890,\n");

        app.Run("SendErrors");

        var mail = MimeMessage.Load(Directory.GetFiles(inbox, "*.eml").Single());
        Assert.Equal(("fakturator@biuro.pl", "szef@biuro.pl", "Fakturator - Błędy NIP"),
            (mail.From.Mailboxes.Single().Address, mail.To.Mailboxes.Single().Address, mail.Subject));
        // Dysk has a NIP and an empty status, so it appears in neither section.
        Assert.Equal(["NIPy nieuzupełnione dla:", "Skaner   -   $", "NIPy nierozpoznane:", "9999999999"], mail.TextBody.TrimEnd().Split(System.Environment.NewLine));

        app.WriteSettings(Mailer("zle"));
        Assert.Contains("MailKit.Security.AuthenticationException", app.Run("SendErrors"));
        app.WriteSettings(Mailer("tajne"));
        app.Write("nips.csv", "Dysk,folder1,1234567890,\n");
        app.Run("SendErrors");
        // Only the mail from the first run is there: the failed run sent none, and a file without
        // errors sends nothing.
        Assert.Single(Directory.GetFiles(inbox, "*.eml"));
    }

    [Fact]
    public void GetMessageListsEmptyNipsBySourceAndUnrecognisedOnesByNip()
    {
        var nipFile = Path.GetTempFileName();
        var sendErrors = new SendErrors(new NipRepository(nipFile), NullLogger.Instance, new MailNotifierSettings());

        File.WriteAllText(nipFile, "Dysk,folder1,1234567890,\n");
        Assert.Equal("", sendErrors.GetMessage());

        File.WriteAllText(nipFile, "A,$,1234567890,BRAK\nB,$,,Nierozpoznany\nC,$,5555555555,nierozpoznany\n");
        // Status matching ignores case. A BRAK status lists A as unfilled despite its NIP, and B,
        // which has no NIP, is listed as unfilled rather than by NIP.
        Assert.Equal("NIPy nieuzupełnione dla:\nA   -   $\nB   -   $\nNIPy nierozpoznane:\n5555555555\n", sendErrors.GetMessage().ReplaceLineEndings("\n"));

        File.WriteAllText(nipFile, "C,$,5555555555,Nierozpoznany\n");
        Assert.Equal("NIPy nierozpoznane:\n5555555555\n", sendErrors.GetMessage().ReplaceLineEndings("\n"));
        File.Delete(nipFile);
    }
}
