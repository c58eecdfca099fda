/*
 * Top-level application settings with defaults: output goes to the current directory, sources come
 * from sources.json, and the connection-check list and mailer settings start empty.
 */
using System.Collections.Generic;

namespace Fakturator.Core.SettingsModels
{
    public class ApplicationSettings
    {
        public string DestinationDirectory { get; set; } = ".";
        public string SourcesFileName { get; set; } = "sources.json";
        public List<string> InternetConnectionCheck { get; set; } = new();
        public MailNotifierSettings MailerSettings { get; set; } = new();
    }
}
