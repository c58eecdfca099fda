/*
 * Covers the import modes chosen by the first argument. ImportBetweenDates puts files changed in
 * the window into the month folder rather than the day folder. ImportInvoicesMissedOnly skips
 * content already found anywhere under the destination. Bad date arguments stop the run before
 * anything is written.
 */
namespace Fakturator.Tests;

public class ImportModesTests
{
    [Fact]
    public void ImportBetweenDatesFetchesTheWindowIntoTheMonthFolderOfFrom()
    {
        using var app = new ProgramRun();
        app.Write("sources.json", new[] { ProgramRun.CommonDrive("A", app.Folder("a", ("x.pdf", "one"), ("y.pdf", "two"))) });
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        // This is the parent of the day folder, Destination/year/month.
        var monthFolder = Path.GetDirectoryName(app.DayFolder(DateTime.Now))!;

        // The sample files were just written, so a 2020 window matches none of them.
        app.Run("ImportBetweenDates", "2020-01-01", "2020-01-31");
        Assert.Empty(Directory.EnumerateFiles(app.Destination, "*", SearchOption.AllDirectories));

        app.Run("ImportBetweenDates", today, today);
        Assert.Equal(["A--$--x.pdf", "A--$--y.pdf"], ProgramRun.Names(monthFolder));

        Assert.Contains("already processed", app.Run("ImportBetweenDates", today, today));
        Assert.Equal(2, Directory.EnumerateFiles(app.Destination, "*", SearchOption.AllDirectories).Count());
    }

    [Fact]
    public void ImportInvoicesMissedOnlySkipsContentAnywhereUnderTheDestination()
    {
        using var app = new ProgramRun();
        app.Write("sources.json", new[] { ProgramRun.CommonDrive("A", app.Folder("a", ("x.pdf", "one"), ("y.pdf", "two"))) });
        // Destination is Root/faktury, so this copy of x.pdf's content sits inside the
        // destination, in a folder that matches no date.
        app.Folder("faktury/2020/reczne", ("copied.pdf", "one"));

        app.Run("ImportInvoicesMissedOnly");

        Assert.Equal(["A--$--y.pdf"], ProgramRun.Names(app.Zebrane));
    }

    [Theory]
    [InlineData("'From' date cannot be later than 'to' date.", "ImportBetweenDates", "2026-02-01", "2026-01-01")]
    [InlineData("please provide valid 'from' and 'to' dates", "ImportBetweenDates", "2026-01-01")]
    public void ArgumentErrorsRunNothing(string message, params string[] args)
    {
        using var app = new ProgramRun();
        app.Write("sources.json", new[] { ProgramRun.CommonDrive("A", app.Folder("a", ("x.pdf", "one"))) });

        Assert.Contains(message, app.Run(args));
        Assert.Empty(Directory.EnumerateFileSystemEntries(app.Destination));
    }
}
