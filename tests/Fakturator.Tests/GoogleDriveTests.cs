/*
 * Runs the program against GoogleDriveStub, which serves the auth, token and Drive endpoints on a
 * free local port. The sources are one GoogleDrive source over folders f1 and f2 and one
 * CommonDrive source. A run with a wrong client secret must report that the listing failed, yet
 * still import the other source. A run with the right secret must add only the Drive files changed
 * since lastCleanRun and then replace that timestamp.
 */
using Stubs;

namespace Fakturator.Tests;

public class GoogleDriveTests
{
    [Fact]
    public void ImportsTheNewFilesOfEachFolder()
    {
        using var app = new ProgramRun();
        var drive = app.Folder("drive", ("f1/a.pdf", "first"), ("f1/old.pdf", "old"), ("f2/b.pdf", "second"));
        // Three hours back is earlier than the lastCleanRun of one hour ago set below, so old.pdf
        // must not be imported.
        File.SetLastWriteTime(Path.Combine(drive, "f1/old.pdf"), DateTime.Now.AddHours(-3));
        var port = ProgramRun.FreePort();
        using var stub = new GoogleDriveStub(port, drive, "cid", "csecret", "r1");
        // The token is stored in a file under a token.json folder in the app directory, and the
        // file name ends with the clientName key biuro.
        var tokenStore = Path.Combine(app.AppDir, "token.json", "Google.Apis.Auth.OAuth2.Responses.TokenResponse-biuro");
        Directory.CreateDirectory(Path.GetDirectoryName(tokenStore)!);
        object Sources(string client_secret) => new object[]
        {
            new
            {
                name = "Dysk", type = "GoogleDrive", lastCleanRun = DateTime.Now.AddHours(-1).ToString("dd.MM.yyyy HH:mm:ss"),
                settings = new
                {
                    secrets = new { installed = new { client_id = "cid", client_secret, auth_uri = $"http://127.0.0.1:{port}/auth", token_uri = $"http://127.0.0.1:{port}/token" } },
                    driveApiRoot = $"http://127.0.0.1:{port}/drive/v3/", folderIds = new[] { "f1", "f2" }, clientName = "biuro", applicationName = "Fakturator",
                }
            },
            ProgramRun.CommonDrive("C", app.Folder("c", ("c.pdf", "third"))),
        };

        // This file is written before each run, so both runs start from the same stored refresh
        // token r1 that the stub was given.
        File.WriteAllText(tokenStore, """{"refresh_token":"r1"}""");
        app.Write("sources.json", Sources("zle"));
        Assert.Contains("Could not list Google Drive files", app.Run());
        Assert.Equal(["C--$--c.pdf"], ProgramRun.Names(app.Zebrane));

        File.WriteAllText(tokenStore, """{"refresh_token":"r1"}""");
        app.Write("sources.json", Sources("csecret"));
        app.Run();

        var names = ProgramRun.Names(app.Zebrane);
        Assert.Equal(3, names.Length);
        // names[0] is C--$--c.pdf from the first run, still there once and not duplicated, and
        // f1/old.pdf is absent.
        Assert.Matches("^Dysk--f1--[0-9a-f]+_a.pdf$", names[1]);
        Assert.Matches("^Dysk--f2--[0-9a-f]+_b.pdf$", names[2]);
        Assert.DoesNotContain(DateTime.Now.AddHours(-1).ToString("dd.MM.yyyy HH:mm"), app.Read("sources.json"));
    }
}
