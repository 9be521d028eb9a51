/*
 * Checks, without changing anything, whether a tweak's apply actions hold right now. IsSatisfied
 * expands the tweak into single actions and passes each one to CheckAction. CheckAction reads the
 * registry, a service, a scheduled task, the timer resolution, the refresh rate or powercfg,
 * depending on the action type. Each check answers true, false or null (cannot judge), and any
 * exception thrown inside a check also becomes null.
 */
using System.Globalization;
using Microsoft.Win32;
using Telvorix.Core;

namespace Telvorix.Service;

/// <summary>Prüft live, ob ein Tweak im System aktiv ist (read-only).</summary>
public sealed class TweakProbe
{
    /// <summary>
    /// Null answers count neither way, so a tweak whose checks all give null yields null rather
    /// than true. A single false ends the loop at once.
    /// </summary>
    public bool? IsSatisfied(Tweak tweak)
    {
        bool any = false;
        foreach (TweakAction? a in TweakActions.Expand(tweak.Apply))
        {
            bool? r = CheckAction(a);
            if (r is null)
            {
                continue;
            }

            any = true;
            if (r == false)
            {
                return false;
            }
        }

        return any ? true : null;
    }

    private bool? CheckAction(TweakAction a)
    {
        try
        {
            switch (a.Type)
            {
                case "registry":
                    return CheckRegistry(a);

                case "service":
                    {
                        string mode = ServiceControl.GetStartMode(a.Name);
                        // An absent service cannot be judged; otherwise its start mode must equal
                        // the action value, ignoring case.
                        return mode == "absent" ? null : mode.Equals(a.Value, StringComparison.OrdinalIgnoreCase);
                    }

                case "schtask":
                    {
                        bool? en = TaskControl.IsEnabled(a.Name);
                        // An action value of "enable" expects the task to be enabled, and any
                        // other value expects it to be disabled.
                        return en is null ? null : en == a.Value.Equals("enable", StringComparison.OrdinalIgnoreCase);
                    }

                // With Ms = 1.0 the current resolution must be at most 1.05 ms.
                case "timerres":
                    // NtSetTimerResolution räumt den Auflösungs-Request beim Prozessende
                    // automatisch weg, wenn der haltende Prozess stirbt. Darum wird nur
                    // geprüft, ob die Auflösung AKTUELL unter ~0,55 ms ist — nicht ob
                    // unser Dienst sie hält. Sonst flackert die Anzeige zwischen aktiv/aus.
                    return TimerResolution.CurrentMs() <= (a.Ms ?? 0.5) + 0.05;

                case "refresh":
                    // Outside an interactive session the display is not read; otherwise the
                    // current rate must reach the maximum rate.
                    return Environment.UserInteractive ? Display.CurrentRefreshRate() >= Display.MaxRefreshRate() : null;

                case "powercfg":
                    return CheckPowerCfg(a);

                default:
                    return null;
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Liest den Zustand eines powercfg-Eintrags aus (read-only).</summary>
    private static bool? CheckPowerCfg(TweakAction a)
    {
        // A null Args becomes empty, matches neither prefix and ends in null.
        string args = (a.Args ?? "").Trim();

        // /setacvalueindex SCHEMA SUBGROUP SETTING VALUE
        if (args.StartsWith("/setacvalueindex", StringComparison.OrdinalIgnoreCase))
        {
            string[] p = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only the subgroup p[2] and setting p[3] go to the lookup, and the wanted value is
            // p[4].
            if (p.Length < 5)
            {
                return null;
            }

            string? current = PowerCfg.GetAcValue(p[2], p[3]);
            if (string.IsNullOrWhiteSpace(current))
            {
                return null;
            }

            // Unparsable numbers give false, not null. A wanted "0x10" parses as 16.
            return uint.TryParse(current, out uint cur)
                && TryParseIndex(p[4], out uint want)
                && cur == want;
        }

        // /setactive SCHEMA
        if (args.StartsWith("/setactive", StringComparison.OrdinalIgnoreCase))
        {
            string scheme = args.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
            // The placeholder scheme_current cannot be compared with the active scheme, so it
            // stays unjudged.
            if (string.IsNullOrWhiteSpace(scheme) || scheme.Equals("scheme_current", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return PowerCfg.GetActiveScheme().Equals(scheme, StringComparison.OrdinalIgnoreCase);
        }

        return null;
    }

    private static bool TryParseIndex(string text, out uint value) =>
        text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? uint.TryParse(text[2..], NumberStyles.HexNumber, null, out value)
            : uint.TryParse(text, out value);

    private static bool? CheckRegistry(TweakAction a)
    {
        using RegistryKey? key = a.Hive.Equals("HKLM", StringComparison.OrdinalIgnoreCase)
            ? Registry.LocalMachine.OpenSubKey(a.Key)
            : UserContext.Resolve().OpenUserKey(a.Key, false);

        // A missing key or value counts as not applied. A user hive with no signed-in user throws
        // in Resolve, and CheckAction turns that into null.
        object? current = key?.GetValue(a.Name);
        if (current is null)
        {
            return false;
        }

        if (a.Kind.Equals("dword", StringComparison.OrdinalIgnoreCase))
        {
            // a.Value kann negativ oder hexadezimal sein ("0xFFFFFFFF") — gelesen wie beim Schreiben.
            uint want = unchecked((uint)TweakEngine.DwordOf(a.Value));
            // Both sides are compared as unsigned 32-bit values, so a stored -1 reads as
            // 0xFFFFFFFF.
            uint cur = unchecked((uint)Convert.ToInt64(current));
            return want == cur;
        }

        // Other kinds compare the value's string form with the action value, ignoring case.
        return string.Equals(current.ToString(), a.Value, StringComparison.OrdinalIgnoreCase);
    }
}
