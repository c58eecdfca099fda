/*
 * Tests ConfigFileManager against files in the application directory of a ProgramRun. The sources
 * file must survive a load, save and reload with each source type, its settings and its dates. The
 * Saldeo entry must be read from the targets file.
 */
using System.Globalization;
using Fakturator.ConfigurationReader;
using Fakturator.Core;
using Fakturator.Core.SettingsModels;
using Microsoft.Extensions.Logging.Abstractions;

namespace Fakturator.Tests;

public class ConfigFileManagerTests
{
    [Fact]
    public async Task SourcesRoundTripThroughTheFile()
    {
        using var app = new ProgramRun();
        var manager = new ConfigFileManager(app.AppDir, CultureInfo.InvariantCulture, NullLogger.Instance);
        // No sources.json exists yet, so LoadSources logs the missing file and returns an empty
        // list.
        Assert.Empty(manager.LoadSources());

        app.Write("sources.json", """
            [{"name":"S","type":"SynologyDrive","lastCleanRun":"01.02.2025 10:00:00","settings":{"url":"nas","userName":"u","password":"p"}},
             {"name":"M","type":"Mail","settings":{"host":"h","port":143,"subjectFilter":["faktura"]}},
             {"name":"C","type":"CommonDrive","settings":{"path":"/x"}}]
            """);
        var sources = manager.LoadSources();
        Assert.Equal([ReaderType.SynologyDrive, ReaderType.Mail, ReaderType.CommonDrive], sources.Select(s => s.Type));
        // The third source starts without a lastCleanRun. After saving and reloading, it must read
        // 04.03.2026 05:06:07, the same day.month.year form the first source uses.
        sources[2].LastPerformance = new DateTime(2026, 3, 4, 5, 6, 7);
        await manager.Save(sources);

        var reloaded = manager.LoadSources();
        Assert.Equal("01.02.2025 10:00:00", reloaded[0].LastCleanRun);
        // The culture is switched to en-US before LastPerformance is read. The next assertion then
        // checks that 01.02.2025 still gives 1 February, not 2 January.
        CultureInfo.CurrentCulture = new CultureInfo("en-US");
        Assert.Equal(new DateTime(2025, 2, 1, 10, 0, 0), reloaded[0].LastPerformance);
        Assert.Equal("u", ((SynologySettings)reloaded[0].Settings).userName);
        Assert.Equal(["faktura"], ((MailriderSettings)reloaded[1].Settings).subjectFilter);
        Assert.Equal("04.03.2026 05:06:07", reloaded[2].LastCleanRun);
        Assert.Equal("/x", ((CommonDriveSettings)reloaded[2].Settings).path);
    }

    [Fact]
    public void ReadsTheSaldeoEntryOfTheTargetsFile()
    {
        using var app = new ProgramRun();
        app.Write("targets.json", """[{"name":"Saldeo","type":"Saldeo","settings":{"Username":"biuro","Token":"t","Url":"http://localhost"}}]""");
        var settings = new ConfigFileManager(app.AppDir, CultureInfo.InvariantCulture, NullLogger.Instance).SaldeoAuthenticationData;
        Assert.Equal(("biuro", "t", "http://localhost"), (settings.Username, settings.Token, settings.Url));
    }
}
