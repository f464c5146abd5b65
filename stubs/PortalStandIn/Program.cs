// Stand-in for the real status/news portal and the patch download server, which cannot be had
// here. It serves one folder over HTTP on 127.0.0.1 through the project's own LocalTestHttpServer,
// so Range requests work for patches. The default folder, portal/, holds sample api/status and
// api/news in the contracts' JSON format. Files are read on every request, so an edit (for example
// "State": "Maintenance") shows on the launcher's next refresh.
//
// Usage: PortalStandIn <port> [folder]
using CyteZa.Launcher.Core.Services;

if (args.Length < 1 || !int.TryParse(args[0], out int port) || port <= 0 || port > 65535)
{
    Console.Error.WriteLine("Uso: PortalStandIn <porta> [pasta]");
    return 2;
}

string folder = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "portal"));
if (!Directory.Exists(folder))
{
    Console.Error.WriteLine("Pasta não encontrada: " + folder);
    return 2;
}

using var server = new LocalTestHttpServer(port) { PhysicalRootDirectory = folder };
server.Start();
Console.WriteLine($"Servindo {folder} em {server.BaseUrl} (Ctrl+C para encerrar)");

using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
return 0;
