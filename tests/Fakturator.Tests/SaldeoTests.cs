/*
 * Tests Saldeo uploads against SaldeoStub, which accepts user biuro with token sekret and knows
 * two company ids with their NIPs. nips.csv binds a source and its second field to a NIP and a
 * status. Files from a source bound to a known company are uploaded and moved to gotowe, and the
 * rest go to NIEPRZETWORZONE. The CSV gets statuses, plus new rows for sources that had none.
 */
using Fakturator.Core;
using Fakturator.Core.SettingsModels;
using Fakturator.SaldeoAdapter;
using Microsoft.Extensions.Logging.Abstractions;
using Stubs;

namespace Fakturator.Tests;

public class SaldeoTests
{
    /// <summary>
    /// Company 101's NIP carries a PL prefix, yet the bare 1234567890 binding used below still
    /// matches it.
    /// </summary>
    private static readonly Dictionary<string, string> Companies = new() { ["101"] = "PL1234567890", ["102"] = "5555555555" };

    [Fact]
    public void UploadsTheBoundSourceAndSetsTheOthersAside()
    {
        using var app = new ProgramRun();
        var port = ProgramRun.FreePort();
        var received = Path.Combine(app.Root, "saldeo");
        using var stub = new SaldeoStub(port, "biuro", "sekret", Companies, received);
        app.Write("sources.json", new[]
        {
            ProgramRun.CommonDrive("A", app.Folder("a", ("x.pdf", "one"))),
            ProgramRun.CommonDrive("B", app.Folder("b", ("w.pdf", "two"))),
        });
        // A plain import run first fills zebrane with one file per source.
        app.Run();
        app.Write("nips.csv", "A,$,1234567890,\nX,$,9999999999,\n");
        object Target(string Token) => new[] { new { name = "Saldeo", type = "Saldeo", settings = new { Username = "biuro", Token, Url = $"http://127.0.0.1:{port}" } } };

        app.Write("targets.json", Target("zly"));
        // With a wrong token, both files stay in zebrane.
        Assert.Contains("No companies found in Saldeo response", app.Run("UploadInvoices"));
        Assert.Equal(["A--$--x.pdf", "B--$--w.pdf"], ProgramRun.Names(app.Zebrane));

        app.Write("targets.json", Target("sekret"));
        var failed = Path.Combine(app.Destination, "NIEPRZETWORZONE");
        // This is an older file with the same name, and the content check below shows that it gets
        // replaced.
        File.WriteAllText(Path.Combine(failed, "B--$--w.pdf"), "earlier");
        app.Run("UploadInvoices");

        // The stub stores uploads under the company id, the year and the month number without
        // padding.
        var uploaded = Path.Combine(received, "101", DateTime.Now.Year.ToString(), DateTime.Now.Month.ToString(), "A--$--x.pdf");
        Assert.Equal("one", File.ReadAllText(uploaded));
        Assert.Equal(["A--$--x.pdf"], ProgramRun.Names(Path.Combine(app.DayFolder(DateTime.Now), "gotowe")));
        Assert.Equal(["B--$--w.pdf"], ProgramRun.Names(failed));
        Assert.Equal("two", File.ReadAllText(Path.Combine(failed, "B--$--w.pdf")));
        Assert.Empty(ProgramRun.Names(app.Zebrane));
        // X's NIP matches no company, so it is marked Nierozpoznany. B had no row, so a row with
        // an empty NIP and status Brak is appended.
        Assert.Equal(["A,$,1234567890,", "X,$,9999999999,Nierozpoznany", "B,$,,Brak"], File.ReadAllLines(Path.Combine(app.AppDir, "nips.csv")));

        // A second run the same day sends nothing already sent.
        File.Delete(uploaded);
        // zebrane is empty now, so a rerun has nothing to send and the deleted stub copy is not
        // recreated.
        app.Run("UploadInvoices");
        Assert.False(File.Exists(uploaded));
    }

    [Fact]
    public async Task ProcessUploadsNothingWithoutAValidBindingToAKnownCompany()
    {
        using var app = new ProgramRun();
        var port = ProgramRun.FreePort();
        using var stub = new SaldeoStub(port, "biuro", "sekret", Companies, Path.Combine(app.Root, "saldeo"));
        var client = await SaldeoClient.Initialize(new SaldeoSettings { Username = "biuro", Token = "sekret", Url = $"http://127.0.0.1:{port}" }, NullLogger.Instance);
        var nipFile = Path.Combine(app.Root, "nips.csv");
        File.WriteAllText(nipFile, "Brak,$,1234567890,Brak\nObcy,$,9999999999,\n");
        var repository = new NipRepository(nipFile);
        var service = new SaldeoService(repository, client, NullLogger.Instance);
        var nips = repository.Load().ToList();

        // A file from a source with no row fails, and a row with status Brak is also added to the
        // in-memory list.
        Assert.False(await service.Process(new FileInfo("Nowy--$--a.pdf"), nips));
        Assert.Equal("Brak", nips[^1].Status);
        Assert.False(await service.Process(new FileInfo("Brak--$--b.pdf"), nips));
        Assert.False(await service.Process(new FileInfo("Obcy--$--c.pdf"), nips));

        // A row already marked Brak stays unsent even with a known NIP, and its status is written
        // back in lowercase.
        Assert.Equal(["Brak,$,1234567890,brak", "Obcy,$,9999999999,Nierozpoznany", "Nowy,$,,Brak"], File.ReadAllLines(nipFile));
        Assert.False(Directory.Exists(Path.Combine(app.Root, "saldeo")));
    }
}
