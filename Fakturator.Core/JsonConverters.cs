/*
 * Provides System.Text.Json converters for settings. Dates are read and written as strings in one
 * fixed culture. Source and target configurations, declared as interfaces, are built as the
 * concrete class chosen by their "type" property. Writing serialises the runtime type, so
 * properties of the concrete class are kept.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Fakturator.Core.SettingsModels;
namespace Fakturator.Core;

public class JsonDateTimeConverter(CultureInfo culture) : JsonConverter<DateTime>
{
    private readonly CultureInfo _culture = culture;

    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return DateTime.Parse(reader.GetString()!, _culture);
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        // Parsing and formatting with the same culture keeps written values readable, but the
        // general format drops fractions of a second on a round trip.
        writer.WriteStringValue(value.ToString(_culture));
    }
}

public class JsonSourceConfigurationConverter : JsonConverter<ISourceConfiguration>
{
    /// <summary>
    /// Names of SourceConfigurationBlueprint properties declared required, found once per converter
    /// instance through RequiredMemberAttribute.
    /// </summary>
    private readonly List<string> _required = typeof(SourceConfigurationBlueprint)
        .GetProperties()
        .Where(p => p.GetCustomAttributes(typeof(RequiredMemberAttribute), false).Length != 0)
        .Select(p => p.Name)
        .ToList();


    public override ISourceConfiguration Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;

        // Required names are looked up fully lower-cased and the lookup is case-sensitive, so
        // LastPerformance must appear as "lastperformance"; all missing names are reported
        // together.
        var missing = _required.Where(required => !root.TryGetProperty(required.ToLower(), out _)).Select(required => required.ToLower()).ToList();
        if (missing.Count > 0)
        {
            var configName = root.TryGetProperty("name", out var nameProp) ? nameProp.GetString() : "one of the configurations";
            throw new JsonException($"Missing required field(s): [{string.Join(", ", missing)}] in {configName}");
        }

        var typeProp = root.GetProperty("type");
        // When parsing fails, type keeps ReaderType's default value and the switch matches it like
        // any other; matching is case-sensitive, and GetProperty throws if "type" is absent.
        Enum.TryParse<ReaderType>(typeProp.GetString(), out var type);

        // Deserialising a concrete class does not re-enter this converter, which handles only
        // ISourceConfiguration itself.
        return type switch
        {
            ReaderType.Mail => JsonSerializer.Deserialize<MailriderConfiguration>(root, options)!,
            ReaderType.CommonDrive => JsonSerializer.Deserialize<CommonDriveConfiguration>(root, options)!,
            ReaderType.GoogleDrive => JsonSerializer.Deserialize<GDriveConfiguration>(root, options)!,
            ReaderType.SynologyDrive => JsonSerializer.Deserialize<SynologyConfiguration>(root, options)!,
            _ => throw new NotSupportedException($"Unknown type '{type}'")
        };
    }

    public override void Write(Utf8JsonWriter writer, ISourceConfiguration value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}

public class JsonTargetConfigurationConverter : JsonConverter<ITargetConfiguration>
{
    public override ITargetConfiguration Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;

        var typeProp = root.GetProperty("type");
        // Resolves the type the same way as for sources, without a required-field check.
        Enum.TryParse<TargetType>(typeProp.GetString(), out var type);

        return type switch
        {
            TargetType.Saldeo => JsonSerializer.Deserialize<SaldeoConfiguration>(root, options)!,
            _ => throw new NotSupportedException($"Unknown type '{type}'")
        };
    }

    public override void Write(Utf8JsonWriter writer, ITargetConfiguration value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}
