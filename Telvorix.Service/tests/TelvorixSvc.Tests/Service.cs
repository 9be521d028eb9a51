using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;
using Telvorix.App;
using Telvorix.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telvorix.Service.Tests;

/// <summary>
/// The built service started as its own process, as the README starts it: the stand-ins on PATH,
/// a fresh stand-in folder and user profile, no state file left from an earlier run.
/// </summary>
public sealed class Service : IDisposable
{
    public static readonly string Root = FindRoot();
    public static readonly string StateFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Telvorix", "applied.json");

    public readonly string Stubs = Directory.CreateTempSubdirectory("telvorix-stubs").FullName;
    public readonly string Home = Directory.CreateTempSubdirectory("telvorix-home").FullName;
    public readonly Dictionary<string, string> Env = new()
    {
        ["Netz__Ziele__0__Host"] = "127.0.0.1",
        ["Netz__Ziele__1__Host"] = "127.0.0.2",
        ["Netz__DnsServer__0__Host"] = "127.0.0.1",
        ["Netz__DnsServer__1__Host"] = "127.0.0.2",
    };
    private Process? _process;

    public Service(bool start = true)
    {
        foreach (var f in new[] { StateFile, StateFile + ".bak" })
            if (File.Exists(f)) File.Delete(f);
        if (start) Start();
    }

    public Process Process => _process!;

    public void Start()
    {
        // As root it runs without the right to read every folder, as a service account would.
        var dll = Path.Combine(Root, "Telvorix.Service/bin/Debug/net10.0/TelvorixSvc.dll");
        var asRoot = Environment.UserName == "root";
        var psi = new ProcessStartInfo(asRoot ? "setpriv" : "dotnet",
            asRoot ? $"--bounding-set=-dac_override,-dac_read_search dotnet {dll}" : dll)
        {
            WorkingDirectory = Stubs,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.Environment["TELVORIX_STUBS"] = Stubs;
        psi.Environment["HOME"] = Home;
        psi.Environment["PATH"] = Path.Combine(Root, "stubs/windows/bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        foreach (var (k, v) in Env) psi.Environment[k] = v;
        _process = Process.Start(psi)!;
        _process.OutputDataReceived += (_, e) => Log.Enqueue(e.Data ?? "");
        _process.ErrorDataReceived += (_, e) => Log.Enqueue(e.Data ?? "");
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        for (var i = 0; i < 100; i++)
        {
            if (_process.HasExited) throw new InvalidOperationException("Dienst beendet: " + string.Join("\n", Log));
            if (ServiceClient.SendAsync(new IpcRequest { Cmd = "server.info" }, 2000).Result.Ok) return;
            Thread.Sleep(100);
        }
        throw new TimeoutException("Dienst antwortet nicht");
    }

    /// <summary>The service's output, filled by the stdout and stderr reader threads.</summary>
    public readonly ConcurrentQueue<string> Log = new();

    /// <summary>Whether a line holding the text arrives within five seconds: the console logger writes after the reply.</summary>
    public bool Logged(string text)
    {
        for (var i = 0; i < 50; i++, Thread.Sleep(100))
            if (Log.Any(l => l.Contains(text))) return true;
        return false;
    }

    public void Stop()
    {
        if (_process is null) return;
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process = null;
    }

    public void Restart()
    {
        Stop();
        Start();
    }

    public static Task<IpcResponse> Send(string cmd, params string[] tweakIds) =>
        ServiceClient.SendAsync(new IpcRequest { Id = cmd, Cmd = cmd, TweakIds = tweakIds }, 60000);

    public static Task<IpcResponse> Send(IpcRequest request) => ServiceClient.SendAsync(request, 60000);

    /// <summary>A stand-in's state file, as the stand-ins keep it.</summary>
    public JsonNode State(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(Stubs, name)))!;

    public void SetState(string name, JsonNode value) => File.WriteAllText(Path.Combine(Stubs, name), value.ToJsonString());

    /// <summary>A value in the registry stand-in, or null.</summary>
    public string? Reg(string key, string name) => State("registry.json")["keys"]![key]?[name]?["data"]?.ToString();

    public void Dispose()
    {
        Stop();
        foreach (var d in new[] { Stubs, Home }) Directory.Delete(d, true);
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Telvorix.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
