/*
 * Gathers a hardware and OS summary from WMI into one Info record. Each text query falls back to a
 * fixed label when it yields null, and the refresh rates fall back to 0, so Collect still returns
 * a filled record when a query finds nothing.
 */
using System.Management;

namespace Telvorix.App;

/// <summary>Erkennt die Hardware des Systems per WMI.</summary>
public static partial class SystemProbe
{
    public sealed record Info(
        string Cpu,
        string Gpu,
        string Ram,
        string Os,
        string PowerPlan,
        int RefreshHz,
        int MaxRefreshHz,
        int RamGb);

    public static Info Collect()
    {
        var cpu = Query("SELECT Name FROM Win32_Processor", "Name", @"\\.\root\cimv2") ?? "unbekannt";
        var gpu = Query("SELECT Name FROM Win32_VideoController", "Name", @"\\.\root\cimv2") ?? "unbekannt";
        var os = Query("SELECT Caption FROM Win32_OperatingSystem", "Caption", @"\\.\root\cimv2") ?? "Windows";
        var power = Query("SELECT ElementName FROM Win32_PowerPlan WHERE IsActive = True", "ElementName",
                          @"\\.\root\cimv2\power") ?? "unbekannt";

        var ramBytes = QuerySum("SELECT Capacity FROM Win32_PhysicalMemory", "Capacity");
        // Turns the summed module bytes into GiB and rounds, e.g. two modules of 8,589,934,592
        // bytes sum to 17,179,869,184, giving 16.
        var ramGb = (int)Math.Round(ramBytes / 1024.0 / 1024.0 / 1024.0);
        var ramSpeed = Query("SELECT ConfiguredClockSpeed FROM Win32_PhysicalMemory", "ConfiguredClockSpeed",
                             @"\\.\root\cimv2");

        // A null or non-numeric result fails TryParse and leaves refresh at 0; maxRefresh below
        // behaves the same way.
        _ = int.TryParse(Query("SELECT CurrentRefreshRate FROM Win32_VideoController", "CurrentRefreshRate",
                               @"\\.\root\cimv2"),
                         out var refresh);
        _ = int.TryParse(Query("SELECT MaxRefreshRate FROM Win32_VideoController", "MaxRefreshRate",
                               @"\\.\root\cimv2"),
                         out var maxRefresh);

        // A RAM total of 0 gives "unbekannt" instead of "0 GB", and a missing speed shows "?", so
        // 16 with speed 3200 reads "16 GB · 3200 MT/s"; the OS name loses its prefix, e.g.
        // "Microsoft Windows 11 Pro" becomes "Windows 11 Pro".
        return new Info(
            Cpu: cpu.Trim(),
            Gpu: gpu.Trim(),
            Ram: ramGb > 0 ? $"{ramGb} GB · {ramSpeed ?? "?"} MT/s" : "unbekannt",
            Os: os.Replace("Microsoft ", "").Trim(),
            PowerPlan: power,
            RefreshHz: refresh,
            MaxRefreshHz: maxRefresh,
            RamGb: ramGb);
    }
}
