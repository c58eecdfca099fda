/*
 * Settings for a Synology Drive source and its typed configuration. The credentials are init-only,
 * so they can be set only at construction or during deserialization.
 */
namespace Fakturator.Core.SettingsModels
{
    public class SynologySettings : SourceSettings
    {
        public string url { get; set; }
        public string userName { get; init; }
        public string password { get; init; }
        public string fromFolderId { get; set; }
        public string destinationFolderId { get; set; }
        public bool ignoreDate { get; set; }
    }

    public class SynologyConfiguration : SourceConfiguration<SynologySettings>
    {
        public required override SynologySettings Settings { get; set; }
    }
}
