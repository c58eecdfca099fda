// Starts one stand-in server of stubs/ on 127.0.0.1 until the process is stopped; see README.md.
using Stubs;

switch (args.ElementAtOrDefault(0))
{
    case "synology" when args.Length == 5:
        var synology = new SynologyStub(int.Parse(args[1]), args[2], args[3], args[4]);
        foreach (var folder in synology.Folders()) Console.WriteLine($"folder id {folder}");
        break;
    case "saldeo" when args.Length >= 6:
        _ = new SaldeoStub(int.Parse(args[1]), args[2], args[3],
            args[5..].Select(company => company.Split('=')).ToDictionary(pair => pair[0], pair => pair[1]), args[4]);
        break;
    case "smtp" when args.Length == 5:
        var smtp = new SmtpStub(int.Parse(args[1]), args[2], args[3], args[4]);
        Console.WriteLine($"certificate in {smtp.CertificateFile}");
        break;
    case "gdrive" when args.Length == 6:
        _ = new GoogleDriveStub(int.Parse(args[1]), args[2], args[3], args[4], args[5]);
        break;
    default:
        Console.WriteLine("usage: synology PORT FOLDER USER PASSWORD");
        Console.WriteLine("       saldeo PORT USER TOKEN FOLDER PROGRAM_ID=VAT_NUMBER...");
        Console.WriteLine("       smtp PORT USER PASSWORD FOLDER");
        Console.WriteLine("       gdrive PORT FOLDER CLIENT_ID CLIENT_SECRET REFRESH_TOKEN");
        return 1;
}
Console.WriteLine($"listening on 127.0.0.1:{args[1]}");
await Task.Delay(Timeout.Infinite);
return 0;
