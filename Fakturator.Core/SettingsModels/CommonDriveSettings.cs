/*
 * Settings for a common-drive source, which hold just a path, and the configuration typed to them.
 */
namespace Fakturator.Core.SettingsModels
{
    public class CommonDriveSettings : SourceSettings
    {
        public string path { get; set; }
    }

    public class CommonDriveConfiguration : SourceConfiguration<CommonDriveSettings>
    {
        public required override CommonDriveSettings Settings { get; set; }
    }
}
