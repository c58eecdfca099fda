/*
 * Gives each test a private copy of the built program under a fresh temporary root, with its own
 * destination directory and appsettings.json. It runs the program as a dotnet process with
 * optional extra environment variables and returns stdout followed by stderr. Helpers write and
 * read files in the app folder, build source folders and CommonDrive entries, work out the dated
 * folders the program fills, and pick local ports for stubs. Dispose deletes the whole root.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Fakturator.Tests;

/// <summary>
/// The built program in a temporary copy of its folder, with its own destination directory,
/// run as a process the way a user starts it.
/// </summary>
public sealed class ProgramRun : IDisposable
{
    private static readonly string Built = FindBuiltProgram();
    public readonly string Root = Directory.CreateTempSubdirectory("fakturator").FullName;
    public string AppDir => Path.Combine(Root, "app");
    public string Destination => Path.Combine(Root, "faktury");
    public readonly Dictionary<string, string> Environment = [];

    public ProgramRun()
    {
        foreach (var file in Directory.EnumerateFiles(Built, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(AppDir, Path.GetRelativePath(Built, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        Directory.CreateDirectory(Destination);
        // appsettings.json must exist before the first run. WriteSettings always writes this
        // instance's Destination into it, whatever mailer settings are passed.
        WriteSettings(new { });
    }

    public void WriteSettings(object mailerSettings) =>
        Write("appsettings.json", new { DestinationDirectory = Destination, MailerSettings = mailerSettings });

    /// <summary>The day folder that ImportInvoices and UploadInvoices use for the given date.</summary>
    public string DayFolder(DateTime date) => Path.Combine(Destination, date.Year.ToString(),
        date.ToString("MM - MMMM", new CultureInfo("pl-PL")), date.ToString("dd"));

    public string Zebrane => Path.Combine(DayFolder(DateTime.Now), "zebrane");

    public void Write(string name, object content) =>
        File.WriteAllText(Path.Combine(AppDir, name), content as string ?? JsonSerializer.Serialize(content));

    public string Read(string name) => File.ReadAllText(Path.Combine(AppDir, name));

    /// <summary>
    /// Returns top-level file names only, sorted so that asserts can compare arrays. A missing
    /// folder gives an empty array instead of throwing.
    /// </summary>
    public static string[] Names(string folder) => Directory.Exists(folder)
        ? Directory.EnumerateFiles(folder).Select(Path.GetFileName).Order().ToArray()!
        : [];

    /// <summary>A folder under the test's root holding files of the given names and contents.</summary>
    public string Folder(string name, params (string file, string content)[] files)
    {
        var folder = Path.Combine(Root, name);
        foreach (var (file, content) in files)
        {
            // Each file's own parent is created, so nested paths like sub/y.pdf work. If no files
            // are given, the folder itself is not created, but its path is still returned.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file))!);
            File.WriteAllText(Path.Combine(folder, file), content);
        }
        return folder;
    }

    public static object CommonDrive(string name, string path) =>
        new { name, type = "CommonDrive", settings = new { path } };

    /// <summary>Runs the program with the given arguments and returns what it printed.</summary>
    public string Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = AppDir, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppDir, "Fakturator.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in Environment) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        // Stderr is drained asynchronously while stdout is read, so a child filling either pipe
        // cannot stall the other read.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output + error.Result;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the OS choose a port, and the listener is stopped so that a stub can bind
        // that port.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindBuiltProgram()
    {
        var testBin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        var root = testBin;
        while (!File.Exists(Path.Combine(root.FullName, "Fakturator.slnx"))) root = root.Parent!;
        // The walk up stops at the folder that holds Fakturator.slnx. The test output's last two
        // folder names are reused, so bin/Debug/<framework> under the tests maps to
        // App/bin/Debug/<framework>.
        return Path.Combine(root.FullName, "App", "bin", testBin.Parent!.Name, testBin.Name);
    }

    public void Dispose() => Directory.Delete(Root, true);
}
