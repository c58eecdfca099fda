/*
 * Base types for source configurations. SourceSettings carries a NIP lookup that is kept out of
 * JSON. SourceConfiguration<T> persists the last clean run as text, and LastPerformance converts
 * that text to and from DateTime.
 */
using System;
using System.Globalization;
using System.Text.Json.Serialization;

namespace Fakturator.Core
{
    public class SourceSettings
    {
        [JsonIgnore]
        public Core.SettingsModels.NipDictionary CIds { get; set; } = new();
    }

    public abstract class SourceConfiguration<T> : ISourceConfiguration<T> where T : SourceSettings
    {
        public required abstract T Settings { get; set; }

        public required string Name { get; set; }

        /// <summary>
        /// This explicit implementation lets the non-generic interface return the typed Settings as
        /// SourceSettings.
        /// </summary>
        SourceSettings ISourceConfiguration.Settings => Settings;

        public required ReaderType Type { get; set; }
        public string LastCleanRun { get; set; }

        /// <summary>
        /// Kept out of JSON, so only LastCleanRun is persisted. An unset or unparsable LastCleanRun
        /// reads as exactly one day before the current local time.
        /// </summary>
        [JsonIgnore]
        public DateTime LastPerformance { get { return DateTime.TryParseExact(this.LastCleanRun, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime r) ? r : DateTime.Now - TimeSpan.FromDays(1); } 
            set
            { 
                // Stored as day.month.year with 24-hour time and read back in the same format,
                // whatever the current culture.
                this.LastCleanRun = value.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture); 
            }
        }
    }

    /// <summary>
    /// A concrete configuration whose Settings is plain SourceSettings, with no source-specific
    /// fields.
    /// </summary>
    public class SourceConfigurationBlueprint : SourceConfiguration<SourceSettings>
    {
        public required override SourceSettings Settings { get; set; }
    }
}
