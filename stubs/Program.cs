// Starts one stand-in server of stubs/ on 127.0.0.1 until the process is stopped; see README.md.
using Stubs;

switch (args.ElementAtOrDefault(0))
{
    case "synology" when args.Length == 5:
        var synology = new SynologyStub(int.Parse(args[1]), args[2], args[3], args[4]);
        foreach (var folder in synology.Folders()) Console.WriteLine($"folder id {folder}");
        break;
    default:
        Console.WriteLine("usage: synology PORT FOLDER USER PASSWORD");
        return 1;
}
Console.WriteLine($"listening on 127.0.0.1:{args[1]}");
await Task.Delay(Timeout.Infinite);
return 0;
