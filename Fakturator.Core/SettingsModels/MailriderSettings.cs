/*
 * Settings for a mail source: server connection details, the folder to read, and lists that filter
 * messages by subject and by to and from addresses.
 */
using System.Collections.Generic;

namespace Fakturator.Core.SettingsModels
{
    public class MailriderSettings : SourceSettings
    {
        public string host { get; set; }
        public int port { get; set; }
        public string userName { get; set; }
        public string password { get; set; }
        public bool useSsl { get; set; }
        public string folder { get; set; }

        public List<string> stubbornDummies { get; set; }

        /// <summary>
        /// None of these lists has an initializer, so each one is null unless the settings supply
        /// it.
        /// </summary>
        public List<string> subjectFilter { get; set; }
        public List<string> toBlackList { get; set; }
        public List<string> fromBlackList { get; set; }
        public List<string> toWhiteList { get; set; }
        public List<string> fromWhiteList { get; set; }
    }

    public class MailriderConfiguration : SourceConfiguration<MailriderSettings>
    {
        public required override MailriderSettings Settings { get; set; }
    }
}
