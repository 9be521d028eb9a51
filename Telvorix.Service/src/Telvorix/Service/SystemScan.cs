using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using Telvorix.Core;

namespace Telvorix.Service;

/// <summary>
/// Ablesen und Eingreifen rund um den Rechner: Wiederherstellungspunkte, BIOS, Befunde,
/// Prozesse und Netzwerk.
/// </summary>
public sealed class SystemScan
{
    /// <summary>Prozesse, ohne die Windows nicht läuft.</summary>
    private static readonly HashSet<string> Critical = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass",
        "svchost", "dwm", "fontdrvhost", "MemCompression", "init", "systemd",
    };

    /// <summary>Ordner der Spielebibliotheken.</summary>
    private static readonly string[] GameFolders =
    {
        @"\steamapps\common\", @"\Epic Games\", @"\XboxGames\", @"\GOG Galaxy\Games\", @"\Riot Games\",
    };

    private readonly TweakEngine _engine;
    private readonly IConfiguration _config;

    public SystemScan(TweakEngine engine, IConfiguration config)
    {
        _engine = engine;
        _config = config;
    }

    // ── Wiederherstellungspunkte, BIOS, Befunde ─────────────────────

    public List<RestorePointInfo> RestorePoints()
    {
        using var searcher = new ManagementObjectSearcher(@"\\.\root\default", "SELECT * FROM SystemRestore");
        return searcher.Get().Cast<ManagementObject>()
            .Select(p => new RestorePointInfo
            {
                Sequence = Convert.ToInt32(p["SequenceNumber"]),
                Description = p["Description"]?.ToString() ?? "",
                Created = Dmtf(p["CreationTime"]?.ToString()),
            })
            .OrderByDescending(p => p.Sequence)
            .ToList();
    }

    public BiosInfo Bios()
    {
        var board = First("SELECT Product, Manufacturer FROM Win32_BaseBoard");
        var bios = First("SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");
        var cpu = First("SELECT Name FROM Win32_Processor");
        var info = new BiosInfo
        {
            Board = Text(board, "Product"),
            BoardVendor = Text(board, "Manufacturer"),
            BiosVersion = Text(bios, "SMBIOSBIOSVersion"),
            BiosDate = bios?["ReleaseDate"] is string d ? Dmtf(d).ToString("dd.MM.yyyy") : "",
            Cpu = Text(cpu, "Name").Trim(),
            SecureBoot = RegDword(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled") == 1,
            UefiMode = RegDword(@"SYSTEM\CurrentControlSet\Control", "PEFirmwareType") == 2,
        };

        using (var memory = new ManagementObjectSearcher("SELECT Capacity, ConfiguredClockSpeed, Speed, Manufacturer, PartNumber FROM Win32_PhysicalMemory"))
            foreach (ManagementObject m in memory.Get())
            {
                info.RamConfiguredMhz = Math.Max(info.RamConfiguredMhz, Convert.ToInt32(m["ConfiguredClockSpeed"] ?? 0));
                info.RamRatedMhz = Math.Max(info.RamRatedMhz, Convert.ToInt32(m["Speed"] ?? 0));
                var gb = Math.Round(Convert.ToDouble(m["Capacity"] ?? 0) / 1024 / 1024 / 1024);
                info.RamModules.Add($"{Text(m, "Manufacturer").Trim()} {Text(m, "PartNumber").Trim()} · {gb} GB · {m["Speed"]} MT/s");
            }

        try
        {
            using var tpm = new ManagementObjectSearcher(@"\\.\root\cimv2\security\microsofttpm", "SELECT * FROM Win32_Tpm");
            info.TpmPresent = tpm.Get().Cast<ManagementObject>().Any();
        }
        catch (ManagementException)
        {
            // Without a TPM the namespace itself may be missing.
        }
        return info;
    }

    /// <summary>
    /// Was als angewendet vermerkt ist, aber laut Prüfung nicht mehr anliegt — nicht, was sich
    /// nicht prüfen ließ. Dazu ein Befund, wenn die Rücknahmedaten verloren sind.
    /// </summary>
    public List<Finding> Findings()
    {
        var findings = new List<Finding>();
        var vermerkt = _engine.GetState();
        var (liegt, nichtGeprueft) = _engine.GetSatisfied();
        foreach (var tweak in _engine.Katalog)
        {
            if (!vermerkt.GetValueOrDefault(tweak.Id) || nichtGeprueft.Contains(tweak.Id) || liegt.GetValueOrDefault(tweak.Id))
                continue;
            findings.Add(new Finding
            {
                Id = tweak.Id,
                Title = tweak.Title,
                Detail = "Angewendet, aber die Einstellung wurde seitdem zurückgesetzt",
            });
        }
        if (_engine.StateLost)
            findings.Add(new Finding
            {
                Id = "state.lost",
                Title = "Rücknahmedaten verloren",
                Detail = "Weder die Zustandsdatei noch ihre Sicherung waren lesbar",
            });
        return findings;
    }

    private static ManagementObject? First(string wql)
    {
        using var searcher = new ManagementObjectSearcher(wql);
        return searcher.Get().Cast<ManagementObject>().FirstOrDefault();
    }

    private static string Text(ManagementObject? o, string property) => o?[property]?.ToString() ?? "";

    private static int RegDword(string key, string name)
    {
        using var k = Registry.LocalMachine.OpenSubKey(key);
        return k?.GetValue(name) is int v ? v : -1;
    }

    /// <summary>WMI-Zeitangabe "yyyyMMddHHmmss.ffffff+zzz".</summary>
    private static DateTime Dmtf(string? text) =>
        text is { Length: >= 14 } && DateTime.TryParseExact(text[..14], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? t
            : DateTime.MinValue;

    // ── Prozesse ────────────────────────────────────────

    public async Task<List<ProcessInfo>> ProcessesAsync(CancellationToken ct)
    {
        var processes = Process.GetProcesses();
        var before = processes.ToDictionary(p => p.Id, CpuTime);
        var watch = Stopwatch.StartNew();
        await Task.Delay(250, ct);
        var elapsed = watch.Elapsed.TotalMilliseconds * Environment.ProcessorCount;

        var list = new List<ProcessInfo>();
        foreach (var p in processes)
        {
            using (p)
            try
            {
                string? path = null;
                try { path = p.MainModule?.FileName; } catch { }
                string priority = "";
                try { priority = p.PriorityClass.ToString(); } catch { }
                long memory = 0;
                try { memory = p.WorkingSet64; } catch { }
                string? title = null;
                try { title = string.IsNullOrEmpty(p.MainWindowTitle) ? null : p.MainWindowTitle; } catch { }

                list.Add(new ProcessInfo
                {
                    Pid = p.Id,
                    Name = p.ProcessName,
                    Title = title,
                    Priority = priority,
                    MemoryBytes = memory,
                    CpuPercent = Math.Round(Math.Max(0, CpuTime(p) - before[p.Id]) / elapsed * 100, 1),
                    Path = path,
                    IsGame = path is not null && GameFolders.Any(f => path.Replace('/', '\\').Contains(f, StringComparison.OrdinalIgnoreCase)),
                    Protected = IsProtected(p),
                });
            }
            // A process that ended while it was measured has no name left to read; it is left out.
            catch (InvalidOperationException) { }
        }
        return list;
    }

    private static double CpuTime(Process p)
    {
        try { p.Refresh(); return p.TotalProcessorTime.TotalMilliseconds; }
        catch { return 0; }
    }

    private static bool IsProtected(Process p) =>
        p.Id == Environment.ProcessId || p.Id <= 4 || Critical.Contains(p.ProcessName);

    /// <summary>Der Prozess, wenn es ihn gibt und er angefasst werden darf.</summary>
    private static Process Target(int pid)
    {
        Process p;
        try { p = Process.GetProcessById(pid); }
        catch (ArgumentException) { throw new InvalidOperationException($"Prozess {pid} gibt es nicht"); }
        if (IsProtected(p))
        {
            var name = p.ProcessName;
            p.Dispose();
            throw new InvalidOperationException($"{name} ({pid}) ist geschützt");
        }
        return p;
    }

    public void Kill(int pid)
    {
        using var p = Target(pid);
        p.Kill();
        p.WaitForExit(5000);
    }

    public void SetPriority(int pid, string? priority)
    {
        if (!Enum.TryParse<ProcessPriorityClass>(priority, true, out var klasse) || !Enum.IsDefined(klasse))
            throw new ArgumentException($"Unbekannte Priorität „{priority}\"");
        using var p = Target(pid);
        p.PriorityClass = klasse;
    }

    /// <summary>Die Maske dezimal oder als 0x-Hexzahl.</summary>
    public void SetAffinity(int pid, string? mask)
    {
        var text = (mask ?? "").Trim();
        var ok = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? long.TryParse(text[2..], NumberStyles.HexNumber, null, out var bits)
            : long.TryParse(text, out bits);
        if (!ok || bits <= 0) throw new ArgumentException($"Ungültige Kernmaske „{mask}\"");
        using var p = Target(pid);
        p.ProcessorAffinity = (IntPtr)bits;
    }

    // ── Netzwerk ────────────────────────────────────────

    public List<AdapterInfo> Adapters() =>
        NetworkInterface.GetAllNetworkInterfaces().Select(n =>
        {
            long speed = 0;
            try { speed = Math.Max(0, n.Speed / 1_000_000); } catch { }
            List<string> dns = new();
            try { dns = n.GetIPProperties().DnsAddresses.Select(a => a.ToString()).ToList(); } catch { }
            return new AdapterInfo
            {
                Id = n.Id,
                Name = n.Name,
                Description = n.Description,
                Type = n.NetworkInterfaceType.ToString(),
                Up = n.OperationalStatus == OperationalStatus.Up,
                SpeedMbps = speed,
                DnsServers = dns,
            };
        }).ToList();

    /// <summary>Die Ziele aus appsettings.json (Netz:Ziele).</summary>
    public async Task<List<PingResult>> PingTargetsAsync() =>
        (await Task.WhenAll(Targets("Netz:Ziele").Select(t => PingAsync(t.Label, t.Host)))).ToList();

    /// <summary>Die DNS-Server aus appsettings.json (Netz:DnsServer), schnellster zuerst.</summary>
    public async Task<List<PingResult>> DnsPlanAsync() =>
        (await Task.WhenAll(Targets("Netz:DnsServer").Select(t => PingAsync(t.Label, t.Host))))
            .OrderByDescending(p => p.Ok).ThenBy(p => p.MedianMs).ToList();

    private IEnumerable<(string Label, string Host)> Targets(string section) =>
        _config.GetSection(section).GetChildren()
            .Select(c => (c["Label"] ?? c["Host"] ?? "", c["Host"] ?? ""))
            .Where(t => t.Item2.Length > 0);

    /// <summary>Mehrere Echos: Median, Schwankung (mittlerer Abstand aufeinanderfolgender Zeiten) und Verlust.</summary>
    public static async Task<PingResult> PingAsync(string label, string host, int echoes = 5)
    {
        var times = new List<long>();
        using var ping = new Ping();
        for (var i = 0; i < echoes; i++)
        {
            try
            {
                var reply = await ping.SendPingAsync(host, 1000);
                if (reply.Status == IPStatus.Success) times.Add(reply.RoundtripTime);
            }
            catch (PingException)
            {
            }
        }

        var sorted = times.OrderBy(t => t).ToList();
        return new PingResult
        {
            Target = label,
            Host = host,
            MedianMs = sorted.Count == 0 ? 0 : (int)sorted[sorted.Count / 2],
            JitterMs = times.Count < 2 ? 0 : (int)Math.Round(times.Zip(times.Skip(1), (a, b) => Math.Abs(a - b)).Average()),
            LossPercent = (echoes - times.Count) * 100 / echoes,
            Ok = times.Count > 0,
        };
    }

    /// <summary>DNS-Server eines Adapters setzen; "auto" stellt zurück auf automatisch.</summary>
    public void SetDns(string adapter, string servers)
    {
        var alias = adapter.Replace("'", "''");
        string befehl;
        if (servers.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            befehl = $"Set-DnsClientServerAddress -InterfaceAlias '{alias}' -ResetServerAddresses";
        }
        else
        {
            var liste = servers.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (liste.Length == 0 || liste.Any(s => !IPAddress.TryParse(s, out _)))
                throw new ArgumentException($"Ungültige DNS-Server „{servers}\"");
            befehl = $"Set-DnsClientServerAddress -InterfaceAlias '{alias}' -ServerAddresses ({string.Join(",", liste.Select(s => $"'{s}'"))})";
        }
        var (code, output, error) = Tool.PowerShell(befehl);
        if (code != 0) throw new InvalidOperationException($"DNS nicht gesetzt: {(error + output).Trim()}");
    }
}
