using System.Security;
using Microsoft.Win32;

namespace Telvorix.Service;

/// <summary>
/// Startart eines Windows-Dienstes über seinen Start-Wert unter
/// HKLM\SYSTEM\CurrentControlSet\Services. Dieselben Wörter gelten für den Katalog
/// ("value"), fürs Lesen und fürs Schreiben: boot, system, automatic, delayed, manual, disabled.
/// </summary>
public static class ServiceControl
{
    private const string Root = @"SYSTEM\CurrentControlSet\Services\";
    private static readonly string[] Modes = { "boot", "system", "automatic", "manual", "disabled" };

    public static bool Exists(string name)
    {
        using var key = Registry.LocalMachine.OpenSubKey(Root + name);
        return key?.GetValue("Start") is not null;
    }

    /// <summary>Geschützte Dienste (etwa der Update-Medic) lassen ihren Schlüssel nicht zum Schreiben öffnen.</summary>
    public static bool CanWrite(string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(Root + name, true);
            return key is not null;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static string GetStartMode(string name)
    {
        using var key = Registry.LocalMachine.OpenSubKey(Root + name);
        if (key?.GetValue("Start") is not int start) return "absent";
        if (start == 2 && key.GetValue("DelayedAutostart") is int delayed && delayed == 1) return "delayed";
        return start >= 0 && start < Modes.Length ? Modes[start] : start.ToString();
    }

    public static void SetStartMode(string name, string mode)
    {
        var word = mode.Trim().ToLowerInvariant();
        var start = word == "delayed" ? 2 : Array.IndexOf(Modes, word);
        if (start < 0) throw new ArgumentException($"Unbekannte Startart „{mode}\"");
        using var key = Registry.LocalMachine.OpenSubKey(Root + name, true)
            ?? throw new InvalidOperationException($"Dienst „{name}\" gibt es nicht");
        key.SetValue("Start", start, RegistryValueKind.DWord);
        if (start == 2) key.SetValue("DelayedAutostart", word == "delayed" ? 1 : 0, RegistryValueKind.DWord);
    }
}
