/*
 * Runs the built program on CommonDrive sources. One test checks that each file is imported once,
 * that duplicate content is skipped across sources and that a lastCleanRun is written for each
 * source. The other checks the messages printed when the sources or the destination directory are
 * missing.
 */
namespace Fakturator.Tests;

public class ImportInvoicesTests
{
    [Fact]
    public void ImportsEachNewFileOnceAndRecordsTheCleanRun()
    {
        using var app = new ProgramRun();
        app.Write("sources.json", new[]
        {
            ProgramRun.CommonDrive("A", app.Folder("a", ("x.pdf", "one"), ("sub/y.pdf", "two"))),
            ProgramRun.CommonDrive("B", app.Folder("b", ("z.pdf", "one"), ("w.pdf", "three"))),
        });

        var output = app.Run();

        // sub/y.pdf lands flat in zebrane, and B's z.pdf has the same content as x.pdf, so it is
        // reported as already processed.
        Assert.Equal(["A--$--x.pdf", "A--$--y.pdf", "B--$--w.pdf"], ProgramRun.Names(app.Zebrane));
        Assert.Contains("Invoice z.pdf already processed", output);
        Assert.True(File.Exists(Path.Combine(app.AppDir, "logs", $"{DateTime.Now:yyyy-MM-dd}-ImportInvoices.log")));
        // This counts occurrences as split parts minus one, so 2 means that each of the two
        // sources got a timestamp.
        Assert.Equal(2, app.Read("sources.json").Split("\"lastCleanRun\": \"").Length - 1);

        app.Run("ImportInvoices");
        Assert.Equal(3, ProgramRun.Names(app.Zebrane).Length);
    }

    [Fact]
    public void StopsWithAHintWithoutSourcesOrDestination()
    {
        using var app = new ProgramRun();
        var output = app.Run();
        Assert.Contains("No invoice sources found", output);
        Assert.Contains("Please check the configuration", output);

        app.Write("sources.json", new[] { ProgramRun.CommonDrive("A", app.Folder("a", ("x.pdf", "one"))) });
        Directory.Delete(app.Destination);
        Assert.Contains("does not exist", app.Run());
        Assert.False(Directory.Exists(app.Destination));
    }
}
