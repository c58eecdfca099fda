/*
 * Models for a Google Drive source. They hold installed-app client secrets in the shape of
 * Google's client secrets JSON, a cached folder tree, the folder ids to read, an optional API root
 * and the token file location.
 */
using System.Collections.Generic;

namespace Fakturator.Core.SettingsModels
{
    public class GoogleInstalledAuthority
    {
        public string client_id { get; set; }
        public string project_id { get; set; }
        public string auth_uri { get; set; }
        public string token_uri { get; set; }
        public string auth_provider_x509_cert_url { get; set; }
        public string client_secret { get; set; }
        public string[] redirect_uris { get; set; }
    }

    public class GoogleClientSecretsStore
    {
        public GoogleInstalledAuthority installed { get; set; }
    }

    public class GDriveFolder
    {
        public string id { get; set; }
        public List<GDriveFolder> c { get; set; } = new();
        public string n { get; set; } = "";
    }

    public class GDriveSettings : SourceSettings
    {
        public GoogleClientSecretsStore secrets { get; set; }
        public string applicationName { get; set; }
        public string clientName { get; set; }
        /// <summary>
        /// The cache starts as a single node with id "root" and no children, so it is never null
        /// after construction.
        /// </summary>
        public GDriveFolder Cache { get; set; } = new GDriveFolder() { id = "root" };
        /// <summary>
        /// No initializer, so this stays null unless the settings supply it.
        /// </summary>
        public List<string> folderIds { get; set; }
        /// <summary>
        /// Root of the Drive API; null means Google's own.
        /// </summary>
        public string driveApiRoot { get; set; }

        /// <summary>
        /// This is a readonly field, not a property, and System.Text.Json skips fields under its
        /// default options, so settings files cannot change the token path.
        /// </summary>
        public readonly string tokenFilePath = "token.json";
    }

    public class GDriveConfiguration : SourceConfiguration<GDriveSettings>
    {
        public required override GDriveSettings Settings { get; set; }
    }
}
