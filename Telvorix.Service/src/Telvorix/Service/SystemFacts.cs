using System.Management;
using Microsoft.Win32;
using Telvorix.Core;

namespace Telvorix.Service;

/// <summary>Was ein Tweak vom Rechner verlangt (Requires) gegen das, was der Rechner hat.</summary>
public static class SystemFacts
{
    /// <summary>Null, wenn der Tweak hier passt; sonst ein kurzer Grund.</summary>
    public static string? WhyNotApplicable(Tweak tweak)
    {
        var req = tweak.Requires;
        if (req is null) return null;
        try
        {
            if (req.MinRamGb is int minRam)
            {
                var ram = InstalledRamGb();
                if (ram < minRam) return $"Braucht mindestens {minRam} GB Arbeitsspeicher, eingebaut sind {ram} GB";
            }
            if (!string.IsNullOrWhiteSpace(req.SystemDrive))
            {
                var medium = SystemDriveMedia();
                if (!medium.Equals(req.SystemDrive, StringComparison.OrdinalIgnoreCase))
                    return $"Braucht eine {req.SystemDrive.ToUpperInvariant()} als Systemlaufwerk, hier: {medium.ToUpperInvariant()}";
            }
            if (req.MinBuild is int minBuild)
            {
                var build = WindowsBuild();
                if (build < minBuild) return $"Braucht Windows-Build {minBuild} oder neuer, hier: {build}";
            }
        }
        catch (Exception ex)
        {
            return "Voraussetzung nicht prüfbar: " + ex.Message;
        }
        return null;
    }

    /// <summary>Summe aller Speichermodule, gerundet wie in der Systeminfo der Oberfläche.</summary>
    private static int InstalledRamGb()
    {
        using var searcher = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory");
        double bytes = 0;
        foreach (ManagementObject m in searcher.Get())
            bytes += Convert.ToDouble(m["Capacity"]);
        return (int)Math.Round(bytes / 1024.0 / 1024.0 / 1024.0);
    }

    /// <summary>"ssd", "hdd", "scm" oder "unbekannt" für die Platte mit dem Systemlaufwerk.</summary>
    private static string SystemDriveMedia()
    {
        const string scope = @"\\.\root\Microsoft\Windows\Storage";
        var letter = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd(':', '\\');
        string? disk = null;
        using (var partitions = new ManagementObjectSearcher(scope, $"SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter = '{letter}'"))
            foreach (ManagementObject p in partitions.Get())
                disk ??= p["DiskNumber"]?.ToString();
        if (disk is null) return "unbekannt";

        using var disks = new ManagementObjectSearcher(scope, $"SELECT MediaType FROM MSFT_PhysicalDisk WHERE DeviceId = '{disk}'");
        foreach (ManagementObject d in disks.Get())
            return Convert.ToInt32(d["MediaType"]) switch { 3 => "hdd", 4 => "ssd", 5 => "scm", _ => "unbekannt" };
        return "unbekannt";
    }

    private static int WindowsBuild()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        return int.TryParse(key?.GetValue("CurrentBuildNumber") as string, out var build) ? build : 0;
    }
}
