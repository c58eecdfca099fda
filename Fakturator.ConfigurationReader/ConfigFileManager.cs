using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Fakturator.Core;
using Fakturator.Core.SettingsModels;
using Microsoft.Extensions.Logging;

namespace Fakturator.ConfigurationReader;

/// <summary>
/// Reads and writes the sources, targets and NIP files kept in the application directory.
/// </summary>
public class ConfigFileManager(string appDirectory, CultureInfo culture, ILogger logger)
{
    private readonly JsonSerializerOptions options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters =
        {
            new JsonSourceConfigurationConverter(), new JsonTargetConfigurationConverter(),
            new JsonDateTimeConverter(culture), new JsonStringEnumConverter()
        }
    };

    public string SourcesFileName { get; init; } = "sources.json";

    private string SourcesPath => Path.Combine(appDirectory, SourcesFileName);

    public string NipBindingPath => Path.Combine(appDirectory, "nips.csv");

    /// <summary>
    /// The settings of the Saldeo entry in targets.json.
    /// </summary>
    public SaldeoSettings SaldeoAuthenticationData =>
        (SaldeoSettings)JsonSerializer.Deserialize<List<ITargetConfiguration>>(
                File.ReadAllText(Path.Combine(appDirectory, "targets.json")), options)!
            .First(target => target.Type == TargetType.Saldeo).Settings;

    public List<ISourceConfiguration> LoadSources()
    {
        if (!File.Exists(SourcesPath))
        {
            logger.LogError("Sources file {Path} not found.", SourcesPath);
            return [];
        }

        return JsonSerializer.Deserialize<List<ISourceConfiguration>>(File.ReadAllText(SourcesPath), options) ?? [];
    }

    /// <summary>
    /// Writes synchronously, so the file is complete when the success callback returns.
    /// </summary>
    public Task Save(IEnumerable<ISourceConfiguration> sources)
    {
        File.WriteAllText(SourcesPath, JsonSerializer.Serialize(sources.ToList(), options));
        return Task.CompletedTask;
    }
}
