/*
 * Saldeo target settings (username, token and URL) and the configuration typed to them.
 */
namespace Fakturator.Core.SettingsModels
{
    public class SaldeoSettings : TargetSettings
    {
        public string Username { get; set; }
        public string Token { get; set; }
        public string Url { get; set; }
    }

    public class SaldeoConfiguration : TargetConfiguration<SaldeoSettings>
    {
        public required override SaldeoSettings Settings { get; set; }
    }
}
