/*
 * SMTP settings for the error-report mailer; every string defaults to empty and the port defaults
 * to 587.
 */
namespace Fakturator.Core.SettingsModels
{
    public class MailNotifierSettings
    {
        public string host { get; set; } = "";
        public int port { get; set; } = 587;
        public string userName { get; set; } = "";
        public string password { get; set; } = "";
        public string from { get; set; } = "";
        public string to { get; set; } = "";
    }
}
