/*
 * Builds and mails a plain-text report of NIP problems. GetMessage loads every record from the NIP
 * repository. It lists records with an empty NIP under one heading and unrecognized NIPs under
 * another, and returns an empty string when neither kind exists. Send wraps a given body in a
 * message addressed from MailNotifierSettings and delivers it over SMTP. Send does not check the
 * body, so an empty report is still mailed if one is passed in.
 */
using Fakturator.Core.SettingsModels;
using MailKit.Net.Smtp;
using Microsoft.Extensions.Logging;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Fakturator.Core
{
    public class SendErrors
    {
        private readonly NipRepository nipRepository;
        private readonly ILogger logger;
        private readonly MailNotifierSettings settings;

        public SendErrors(NipRepository nipRepository, ILogger logger, MailNotifierSettings settings)
        {
            this.nipRepository = nipRepository;
            this.logger = logger;
            this.settings = settings;
        }

        public string GetMessage()
        {
            var allNips = nipRepository.Load().ToList();
            var empty = allNips.Where(x => x.EmptyNip()).ToList();
            var unrecognized = allNips.Where(x => x.UnrecognizedNip()).ToList();

            if (empty.Count == 0 && unrecognized.Count == 0)
            {
                return string.Empty;
            }

            var errors = new StringBuilder();

            if (empty.Count > 0)
            {
                errors.AppendLine("NIPy nieuzupełnione dla:");
                foreach (var nip in empty)
                {
                    // An empty NIP has nothing to print, so these entries name the source by its
                    // type name and identifier instead.
                    errors.AppendLine($"{nip.SourceTypeName}   -   {nip.SourceIdentifier}");
                }
            }

            if (unrecognized.Count > 0)
            {
                errors.AppendLine($"NIPy nierozpoznane:");
                foreach (var nip in unrecognized)
                {
                    errors.AppendLine($"{nip.Nip}");
                }
            }

            return errors.ToString();
        }

        public void Send(string mailBody)
        {
            var message = new MimeMessage();

            message.From.Add(new MailboxAddress("Fakturator", settings.from));
            // The recipient address doubles as its own display name.
            message.To.Add(new MailboxAddress(settings.to, settings.to));
            message.Subject = "Fakturator - Błędy NIP";
            message.Body = new TextPart("plain")
            {
                Text = mailBody,
            };

            using (var client = new SmtpClient())
            {
                client.AuthenticationMechanisms.Remove("PLAIN");

                // Connect and Authenticate sit outside the try, so their exceptions reach the
                // caller; only a failure inside Send is logged and swallowed.
                client.Connect(settings.host, settings.port, true);
                client.Authenticate(settings.userName, settings.password);

                try
                {
                    client.Send(message);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to send email.");
                }
            }
        }
    }
}
