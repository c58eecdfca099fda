/*
 * Pulls image and PDF invoice files out of mail in an IMAP folder. Process connects and logs in
 * through Init, then builds a server-side search from the date range and the block and allow
 * lists. It downloads each matching message, filters it again by date and subject, and yields each
 * qualifying part as an in-memory stream tagged with the sender address. One client serves the
 * whole enumeration.
 */
using Fakturator.Core;
using Fakturator.Core.SettingsModels;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using Microsoft.Extensions.Logging;
using MimeKit;
using System.Runtime.CompilerServices;

namespace Fakturator.Mailrider;

/// <summary>
/// The primary constructor captures the settings and logger, and no other state is kept between
/// calls.
/// </summary>
public class MailriderService(MailriderSettings settings, ILogger logger) : InvoiceSourceService
{
    /// <summary>
    /// Logs and returns false when connecting or logging in fails, and then Process yields nothing.
    /// Any connection error is caught, but only authentication rejections are caught at login.
    /// </summary>
    private bool Init(ImapClient client)
    {
        try
        {
            client.Connect(settings.host, settings.port, settings.useSsl);
        }
        catch (Exception ex)
        {
            logger.LogError("Failed to connect to the mail server. Check your settings. {exception}", ex);
            return false;
        }

        try
        {
            client.Authenticate(settings.userName, settings.password);
        }
        catch (MailKit.Security.AuthenticationException)
        {
            logger.LogError("Authentication failed. Check username and password.");
            return false;
        }
        return true;
    }


    /// <summary>
    /// Runs lazily: the server is contacted only when enumeration starts, and each message is
    /// fetched as the consumer asks for more. The client is disposed when enumeration ends.
    /// </summary>
    public override async IAsyncEnumerable<InvoiceFromSource> Process(DateTime fromDate, DateTime? endDate = null)
    {
        using (var client = new ImapClient())
        {
            if (Init(client))
            {
                IMailFolder folder;
                // A null folder setting means the Inbox.
                if (settings.folder != null)
                    folder = await client.GetFolderAsync(settings.folder);
                else
                    folder = client.Inbox;

                // Read-only access leaves message flags untouched.
                await folder.OpenAsync(FolderAccess.ReadOnly);

                var searchQuery = SearchQuery.All.And(SearchQuery.DeliveredAfter(fromDate));
                // With no endDate no upper bound is searched, and the later endDate comparison is
                // false for null.
                if (endDate != null)
                    searchQuery = searchQuery.And(SearchQuery.DeliveredBefore(endDate.Value));


                // Each blocked sender fragment adds an And Not clause.
                if (settings.fromBlackList.Count > 0)

                    searchQuery = settings.fromBlackList.Aggregate(searchQuery, (current, baddie) => current.And(SearchQuery.Not(SearchQuery.FromContains(baddie))));

                if (settings.toBlackList.Count > 0)

                    searchQuery = settings.toBlackList.Aggregate(searchQuery, (current, baddie) => current.And(SearchQuery.Not(SearchQuery.ToContains(baddie))));

                // Each allow entry is joined with Or onto the whole query built so far, so a
                // matching sender is included even when on a block list; the dates are checked
                // again below.
                if (settings.fromWhiteList.Count > 0)

                    searchQuery = settings.fromWhiteList.Aggregate(searchQuery, (current, goodie) => current.Or(SearchQuery.FromContains(goodie)));

                if (settings.toWhiteList.Count > 0)
                    searchQuery = settings.toWhiteList.Aggregate(searchQuery, (current, goodie) => current.Or(SearchQuery.ToContains(goodie)));


                // The server returns matching UIDs, and each full message is then downloaded for
                // the local checks.
                var uids = await folder.SearchAsync(searchQuery);

                foreach (var uid in uids)
                {
                    var message = await folder.GetMessageAsync(uid);

                    // The first From address becomes uniqueId and the key checked against
                    // stubbornDummies.
                    var uniqueId = ((MailboxAddress)message.From.First()).Address;

                    // Skips messages dated before fromDate or from endDate on, and messages whose
                    // subject contains no subjectFilter entry unless the sender is in stubbornDummies;
                    // a null subject passes.
                    if (fromDate > message.Date.LocalDateTime || endDate <= message.Date.LocalDateTime || (message.Subject != null && !settings.stubbornDummies.Contains(uniqueId) && !settings.subjectFilter.Select(x => message.Subject.Contains(x, StringComparison.CurrentCultureIgnoreCase)).Contains(true)))
                        continue;

                    // Only attachment-disposition parts of image type or PDF are taken.
                    foreach (var attachment in message.Attachments)
                    {
                        if (attachment is MimePart part && (part.ContentDisposition?.IsAttachment == true && (part.ContentType.MediaType == "image" || part.ContentType.MimeType == "application/pdf")))
                        {
                            // An attachment without a file name is kept under the UID alone.
                            var fileName = string.Concat((part.FileName ?? string.Empty).Split(Path.GetInvalidFileNameChars()));
                            // The UID prefix keeps names distinct across messages; for example,
                            // UID 42 with "inv/1.pdf" gives "42_inv1.pdf".
                            var attachmentName = string.Join('_', uid, fileName);
                            var temp = new MemoryStream();
                            await part.Content.DecodeToAsync(temp);
                            // Rewound so the consumer reads from the start; the stream is handed
                            // over undisposed.
                            temp.Seek(0, SeekOrigin.Begin);
                            yield return new InvoiceFromSource() { uniqueId = uniqueId, fileName = attachmentName, stream = temp };
                        }
                    }
                    foreach (var bodyPart in message.BodyParts)
                    {
                        // Takes named inline images and PDFs; the IsAttachment check stops parts
                        // already yielded above from being yielded twice.
                        if ((bodyPart.ContentType.MediaType == "image" || bodyPart.ContentType.MimeType == "application/pdf") && !bodyPart.IsAttachment && bodyPart is MimePart part && part.ContentType.Name != null)
                        {
                            var fileName = string.Concat(part.FileName.Split(Path.GetInvalidFileNameChars()));
                            var attachmentName = string.Join('_', uid, fileName);
                            var temp = new MemoryStream();
                            await part.Content.DecodeToAsync(temp);
                            temp.Seek(0, SeekOrigin.Begin);
                            yield return new InvoiceFromSource() { uniqueId = uniqueId, fileName = attachmentName, stream = temp };
                        }
                    }
                }
            }
        }
    }
}
