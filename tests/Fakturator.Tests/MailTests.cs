/*
 * Tests the Mail source against a live IMAP server, with each test putting its messages into a
 * fresh folder. A test then either runs the whole program or enumerates MailriderService.Process
 * directly. The shared settings let the subject filter, the sender and recipient black lists and
 * the stubbornDummies sender decide which messages yield files. Files are named by message uid and
 * attachment name.
 */
using Fakturator.Core.SettingsModels;
using Fakturator.Mailrider;
using MailKit;
using MailKit.Net.Imap;
using Microsoft.Extensions.Logging.Abstractions;
using MimeKit;

namespace Fakturator.Tests;

/// <summary>
/// Runs against dovecot on 127.0.0.1:10143 (user faktury, password tajne), as stubs/dovecot/start.sh starts it.
/// </summary>
public class MailTests
{
    private const int Port = 10143;

    /// <summary>
    /// Builds either an HTML body that references an inline PNG linked resource named fileName, or
    /// a PDF attachment whose bytes are the sender and subject text, so the contents of different
    /// messages differ.
    /// </summary>
    private static MimeMessage Message(string from, string subject, string fileName = "faktura.pdf", bool inline = false, string to = "biuro@fakturator.pl")
    {
        var body = new BodyBuilder { TextBody = "W załączeniu.", HtmlBody = inline ? "<img src=\"cid:logo\">" : null };
        if (inline)
            body.LinkedResources.Add(new MimePart("image", "png") { Content = new MimeContent(new MemoryStream("png"u8.ToArray())), ContentType = { Name = fileName } });
        else
            body.Attachments.Add(fileName, System.Text.Encoding.UTF8.GetBytes($"{from} {subject}"), new ContentType("application", "pdf"));
        return new MimeMessage([MailboxAddress.Parse(from)], [MailboxAddress.Parse(to)], subject, body.ToMessageBody());
    }

    /// <summary>A new IMAP folder holding the messages; returns the folder's name and the messages' uids.</summary>
    private static async Task<(string, List<string>)> Mailbox(params MimeMessage[] messages)
    {
        using var client = new ImapClient();
        await client.ConnectAsync("127.0.0.1", Port, false);
        await client.AuthenticateAsync("faktury", "tajne");
        // The GUID-suffixed name gives each call its own folder, so messages left by other tests
        // are not mixed in.
        var folder = await client.GetFolder(client.PersonalNamespaces[0]).CreateAsync($"test{Guid.NewGuid():N}", true);
        var uids = new List<string>();
        foreach (var message in messages)
            uids.Add((await folder.AppendAsync(message))!.Value.ToString());
        return (folder.FullName, uids);
    }

    private static MailriderSettings Settings(string folder, string password = "tajne") => new()
    {
        host = "127.0.0.1", port = Port, userName = "faktury", password = password, useSsl = false, folder = folder,
        subjectFilter = ["faktura"], stubbornDummies = ["staly@dostawca.pl"], fromBlackList = ["czarna.pl"],
        toBlackList = ["ukryte@fakturator.pl"], fromWhiteList = [], toWhiteList = [],
    };

    [Fact]
    public async Task ImportsAttachmentsOfMatchingMessages()
    {
        var unnamed = Message("jan@firma.pl", "Faktura bez nazwy", "x.pdf");
        ((MimePart)unnamed.Attachments.Single()).FileName = null;
        var (folder, uids) = await Mailbox(
            unnamed,
            Message("jan@firma.pl", "Faktura 12/2026", "fv.pdf"),
            Message("anna@sklep.pl", "FAKTURA za grudzień", "logo.png", inline: true),
            Message("obcy@inny.pl", "Oferta", "oferta.pdf"),
            Message("staly@dostawca.pl", "Dokumenty", "rachunek.pdf"));
        using var app = new ProgramRun();

        app.Write("sources.json", new[] { new { name = "Poczta", type = "Mail", settings = Settings(folder, "zle") } });
        Assert.Contains("Authentication failed. Check username and password.", app.Run());
        Assert.Empty(ProgramRun.Names(app.Zebrane));

        app.Write("sources.json", new[] { new { name = "Poczta", type = "Mail", settings = Settings(folder) } });
        app.Run();

        // The names are sorted, and the uids follow append order: index 2 is the inline logo and
        // index 0 is the unnamed attachment.
        Assert.Equal([$"Poczta--anna@sklep.pl--{uids[2]}_logo.png", $"Poczta--jan@firma.pl--{uids[0]}_", $"Poczta--jan@firma.pl--{uids[1]}_fv.pdf",
            $"Poczta--staly@dostawca.pl--{uids[4]}_rachunek.pdf"], ProgramRun.Names(app.Zebrane));
        Assert.Contains("lastCleanRun", app.Read("sources.json"));
    }

    [Fact]
    public async Task SkipsBlackListedAndOldMessagesAndPassesThoseWithoutSubject()
    {
        var old = Message("jan@firma.pl", "Faktura stara", "stara.pdf");
        old.Date = DateTimeOffset.Now.AddDays(-10);
        var untitled = Message("jan@firma.pl", "", "bez.pdf");
        untitled.Headers.Remove(HeaderId.Subject);
        var (folder, uids) = await Mailbox(
            Message("zly@czarna.pl", "Faktura", "czarna.pdf"),
            Message("jan@firma.pl", "Faktura", "ukryta.pdf", to: "ukryte@fakturator.pl"),
            old, untitled);

        var names = new List<string>();
        // The since date is one day back, so the message dated ten days ago is dropped. The
        // black-listed domain and recipient are dropped too, while the message without a Subject
        // header passes the subject filter.
        await foreach (var invoice in new MailriderService(Settings(folder), NullLogger.Instance).Process(DateTime.Now.AddDays(-1)))
            names.Add(invoice.fileName);

        Assert.Equal([$"{uids[3]}_bez.pdf"], names);
    }
}
