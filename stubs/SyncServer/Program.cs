// Stand-in for the account sync server, run by hand - not the real service. Usage: dotnet run -- [port]
using AlnoLio.Stubs;

var port = args.Length > 0 ? int.Parse(args[0]) : 5099;
var server = new SyncServer();
server.Start($"http://127.0.0.1:{port}/");
Console.WriteLine($"Sync stand-in at http://127.0.0.1:{port}/api/browser/account/sync - press Enter to stop.");
Console.ReadLine();
server.Stop();
