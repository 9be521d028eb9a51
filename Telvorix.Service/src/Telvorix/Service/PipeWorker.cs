using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Telvorix.Core;

namespace Telvorix.Service;

/// <summary>
/// Der Dienst hört auf der Pipe <c>telvorix.svc</c>: je Verbindung eine Zeile
/// JSON herein (IpcRequest), eine Zeile heraus (IpcResponse mit derselben Id).
/// </summary>
public sealed class PipeWorker : BackgroundService
{
    private const string PipeName = "telvorix.svc";

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly ILogger<PipeWorker> _log;
    private readonly TweakEngine _engine;
    private readonly Cleaner _cleaner;
    private readonly Debloat _debloat;
    private readonly SystemScan _scan;

    public PipeWorker(ILogger<PipeWorker> log, TweakEngine engine, Cleaner cleaner, Debloat debloat, SystemScan scan)
    {
        _log = log;
        _engine = engine;
        _cleaner = cleaner;
        _debloat = debloat;
        _scan = scan;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try { _engine.RestoreHeldState(); }
        catch (Exception ex) { _log.LogError(ex, "Gehaltener Zustand nicht wiederhergestellt"); }

        while (!stoppingToken.IsCancellationRequested)
        {
            var pipe = CreatePipe();
            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync();
                break;
            }
            _ = Task.Run(() => ServeAsync(pipe, stoppingToken), stoppingToken);
        }
    }

    /// <summary>
    /// Der Dienst läuft als LocalSystem, die Oberfläche nicht: angemeldete Benutzer dürfen lesen
    /// und schreiben.
    /// </summary>
    private static NamedPipeServerStream CreatePipe()
    {
        if (OperatingSystem.IsWindows())
        {
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                PipeAccessRights.ReadWrite, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            return NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 0, 0, security);
        }
        return new NamedPipeServerStream(PipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using (pipe)
        {
            try
            {
                using var reader = new StreamReader(pipe, leaveOpen: true);
                using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
                var line = await reader.ReadLineAsync(ct);
                if (string.IsNullOrWhiteSpace(line)) return;

                IpcResponse response;
                var request = new IpcRequest();
                try
                {
                    request = JsonSerializer.Deserialize<IpcRequest>(line, JsonOpts) ?? request;
                    response = await HandleAsync(request, ct);
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Befehl {Cmd} fehlgeschlagen", request.Cmd);
                    response = new IpcResponse { Id = request.Id, Ok = false, Error = ex.Message };
                }
                await writer.WriteLineAsync(JsonSerializer.Serialize(response, JsonOpts));
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException)
            {
                _log.LogWarning(ex, "Verbindung abgebrochen");
            }
        }
    }

    private async Task<IpcResponse> HandleAsync(IpcRequest req, CancellationToken ct)
    {
        var r = new IpcResponse { Id = req.Id, Ok = true };
        switch (req.Cmd)
        {
            case "tweaks.catalog":
                r.Catalog = _engine.Katalog;
                r.KatalogHerkunft = _engine.KatalogHerkunft;
                break;

            case "tweaks.state":
                FillState(r);
                r.NotApplicable = _engine.GetNotApplicable();
                r.StateLost = _engine.StateLost;
                r.KatalogHerkunft = _engine.KatalogHerkunft;
                break;

            case "tweaks.apply":
                r.Results = _engine.Apply(req.TweakIds);
                FillState(r);
                break;

            case "tweaks.revert":
                r.Results = _engine.Revert(req.TweakIds);
                FillState(r);
                break;

            case "tweaks.mark":
                _engine.Mark(req.TweakIds, req.Applied, req.Previous);
                r.State = _engine.GetState();
                break;

            case "tweaks.previous":
                r.Previous = _engine.GetPreviousValue(req.TweakIds.FirstOrDefault() ?? "");
                break;

            case "katalog.sync":
                _log.LogInformation("{Zusammenfassung}", await _engine.KatalogAktualisierenAsync(req.PlanToken, ct));
                r.Catalog = _engine.Katalog;
                r.KatalogHerkunft = _engine.KatalogHerkunft;
                break;

            case "server.info":
                r.ServerUrl = _engine.ServerUrl;
                break;

            case "restore.create":
                _engine.CreateRestorePoint(req.Name ?? "Telvorix");
                break;

            case "restore.list":
                r.RestorePoints = _scan.RestorePoints();
                break;

            case "bios.info":
                r.Bios = _scan.Bios();
                break;

            case "fixes.scan":
                r.Findings = _scan.Findings();
                break;

            case "cleaner.scan":
                r.Targets = _cleaner.Scan();
                break;

            case "cleaner.clean":
            {
                var (freed, failed) = _cleaner.Clean(req.Ids, req.ToRecycleBin);
                r.FreedBytes = freed;
                if (failed.Count > 0) r.Error = string.Join("; ", failed);
                break;
            }

            case "debloat.scan":
                r.Packages = _debloat.Scan();
                break;

            case "debloat.remove":
                r.Results = _debloat.Remove(req.Ids);
                r.Packages = _debloat.Scan();
                break;

            case "proc.list":
                r.Processes = await _scan.ProcessesAsync(ct);
                break;

            case "proc.kill":
                _scan.Kill(req.Pid);
                break;

            case "proc.priority":
                _scan.SetPriority(req.Pid, req.Priority);
                break;

            case "proc.affinity":
                _scan.SetAffinity(req.Pid, req.Priority);
                break;

            case "net.adapters":
                r.Adapters = _scan.Adapters();
                break;

            case "net.scan":
                r.Pings = await _scan.PingTargetsAsync();
                break;

            case "net.ping":
                r.Pings = new() { await SystemScan.PingAsync(req.Name ?? "", req.Name ?? "") };
                break;

            case "net.plan":
                r.Pings = await _scan.DnsPlanAsync();
                break;

            case "net.dns":
                _scan.SetDns(req.Name ?? "", req.Priority ?? "");
                break;

            default:
                r.Ok = false;
                r.Error = $"Unbekannter Befehl: {req.Cmd}";
                break;
        }
        return r;
    }

    private void FillState(IpcResponse r)
    {
        r.State = _engine.GetState();
        var (liegt, nichtGeprueft) = _engine.GetSatisfied();
        r.Satisfied = liegt;
        r.Unverifiable = nichtGeprueft;
    }
}
