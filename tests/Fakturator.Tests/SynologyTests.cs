/*
 * Drives the SynologyDrive source against SynologyStub, which serves the nas folder on a free port
 * and gives each path an id. Run through the program, the PDFs of the source folder are imported
 * under names built from their ids and moved to the destination folder. A failed login imports
 * nothing and leaves lastCleanRun unset. SynologyClient is also called directly, to list team
 * folders and to download a file deleted from disk.
 */
using Fakturator.Synology;
using Microsoft.Extensions.Logging.Abstractions;
using Stubs;

namespace Fakturator.Tests;

public class SynologyTests
{
    [Fact]
    public void ImportsThePdfsOfTheFolderAndMovesThemToTheDestination()
    {
        using var app = new ProgramRun();
        // c.txt checks that only PDFs are taken, and the empty .keep file makes Zrobione exist.
        var nas = app.Folder("nas", ("Faktury/a.pdf", "first"), ("Faktury/b.pdf", "second"), ("Faktury/c.txt", "note"), ("Zrobione/.keep", ""));
        var port = ProgramRun.FreePort();
        using var stub = new SynologyStub(port, nas, "admin", "tajne");
        object Source(string password) => new[]
        {
            new
            {
                name = "NAS", type = "SynologyDrive",
                settings = new
                {
                    url = $"127.0.0.1:{port}", userName = "admin", password,
                    fromFolderId = stub.Id(Path.Combine(nas, "Faktury")), destinationFolderId = stub.Id(Path.Combine(nas, "Zrobione")), ignoreDate = false,
                }
            }
        };

        app.Write("sources.json", Source("zle"));
        Assert.Contains("Login to Synology Drive failed", app.Run());
        Assert.Empty(ProgramRun.Names(app.Zebrane));
        Assert.DoesNotContain("lastCleanRun", app.Read("sources.json"));

        // The ids are taken from the files' original paths in Faktury, before the run moves them.
        var a = stub.Id(Path.Combine(nas, "Faktury/a.pdf"));
        var b = stub.Id(Path.Combine(nas, "Faktury/b.pdf"));
        app.Write("sources.json", Source("tajne"));
        app.Run();
        Assert.Equal([$"NAS--$--{a}_a.pdf", $"NAS--$--{b}_b.pdf"], ProgramRun.Names(app.Zebrane));
        Assert.Equal([".keep", "a.pdf", "b.pdf"], ProgramRun.Names(Path.Combine(nas, "Zrobione")));
        Assert.Contains("lastCleanRun", app.Read("sources.json"));
    }

    [Fact]
    public async Task ListsTheTeamFolders()
    {
        using var app = new ProgramRun();
        var nas = app.Folder("nas", ("Faktury/a.pdf", "first"), ("Zrobione/b.pdf", "second"));
        var port = ProgramRun.FreePort();
        using var stub = new SynologyStub(port, nas, "admin", "tajne");
        using var client = new SynologyClient($"http://127.0.0.1:{port}/", NullLogger.Instance);

        Assert.True(await client.Authenticate("admin", "tajne"));
        var folders = await client.ListTeamFolders();

        Assert.Equal(["Faktury", "Zrobione"], folders.Select(f => f.Name));
        Assert.Equal(stub.Id(Path.Combine(nas, "Faktury")), folders[0].File_Id);
    }

    [Fact]
    public async Task DownloadsNothingForAFileGoneFromTheServer()
    {
        using var app = new ProgramRun();
        var nas = app.Folder("nas", ("Faktury/a.pdf", "first"));
        var port = ProgramRun.FreePort();
        using var stub = new SynologyStub(port, nas, "admin", "tajne");
        using var client = new SynologyClient($"http://127.0.0.1:{port}/", NullLogger.Instance);
        Assert.True(await client.Authenticate("admin", "tajne"));
        // DateTime.MinValue is used as the date bound, so the file's timestamp cannot exclude it.
        var files = await client.SearchInvoices(stub.Id(Path.Combine(nas, "Faktury")), true, DateTime.MinValue);

        File.Delete(Path.Combine(nas, "Faktury/a.pdf"));

        // The earlier search listed the file, but it is now gone from disk, so DownloadFile
        // returns null instead of content.
        Assert.Null(await client.DownloadFile(files.Single()));
    }
}
