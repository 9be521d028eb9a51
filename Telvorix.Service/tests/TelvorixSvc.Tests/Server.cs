using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Telvorix.Service.Tests;

/// <summary>The server stand-in (stubs/server) started as the README starts it, on a free port.</summary>
public sealed class Server : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("telvorix-server").FullName;
    public readonly string Url;
    public string Katalog => Path.Combine(Folder, "katalog.json");
    /// <summary>
    /// The constructor never writes server.pub, so this reads whatever the server process left at
    /// the --schluessel path, and it is read anew on each access.
    /// </summary>
    public string Schluessel => File.ReadAllText(Path.Combine(Folder, "server.pub"));
    private readonly Process _process;

    public Server(string katalog, string? release = null, byte[]? paket = null)
    {
        File.WriteAllText(Katalog, katalog);
        // Port 0 makes the OS pick a free port. The listener is stopped at once so the server can
        // bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";

        var args = $"{Path.Combine(Service.Root, "stubs/server/bin/Debug/net10.0/TelvorixServer.dll")} --port {port} --katalog {Katalog} --schluessel {Path.Combine(Folder, "server.pub")}";
        if (paket is not null)
        {
            File.WriteAllBytes(Path.Combine(Folder, "paket.msi"), paket);
            args += $" --release {release} --paket {Path.Combine(Folder, "paket.msi")}";
        }
        _process = Process.Start(new ProcessStartInfo("dotnet", args) { RedirectStandardOutput = true })!;
        using var http = new HttpClient();
        // The loop polls up to 100 times at 100 ms, about ten seconds. A refused connection
        // surfaces from .Result as an AggregateException and counts as not ready yet.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                if (http.GetAsync(Url + "/v1/version").Result.IsSuccessStatusCode) return;
            }
            catch (AggregateException)
            {
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException("Server-Stand-in antwortet nicht");
    }

    /// <summary>Points a service at this server and starts it.</summary>
    public Service StartService(bool withKey = true)
    {
        // The service is created unstarted because Start copies Env into the process environment,
        // so the URL and key must be set first.
        var svc = new Service(start: false);
        svc.Env["Server__Url"] = Url;
        if (withKey) svc.Env["Server__Signierschluessel"] = Schluessel;
        svc.Start();
        return svc;
    }

    public void Dispose()
    {
        // Waiting for the exit before deleting keeps the folder from being in use while it is
        // removed.
        _process.Kill();
        _process.WaitForExit();
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }
}
