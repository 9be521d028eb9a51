using System.Management;
using System.Security.Principal;
using Microsoft.Win32;

namespace Telvorix.Service;

/// <summary>
/// Abstraktion für Aktionen, die pro <b>Benutzer</b> (HKCU, Visual Effects, Regional-Settings)
/// wirken — als Dienst laufen wir als LocalSystem, also bräuchten wir den Nutzer-Kontext.
/// </summary>
public sealed class UserContext
{
    public string Sid { get; }
    public string ProfilePath { get; }
    public string LocalAppData => Path.Combine(ProfilePath, "AppData", "Local");
    public string RoamingAppData => Path.Combine(ProfilePath, "AppData", "Roaming");
    public string Temp => Path.Combine(LocalAppData, "Temp");

    private UserContext(string sid, string profilePath)
    {
        Sid = sid;
        ProfilePath = profilePath;
    }

    /// <summary>
    /// Throws when no signed-in user is found or the profile list has no path for that SID; callers
    /// must catch.
    /// </summary>
    public static UserContext Resolve()
    {
        // Interaktiv hilft WindowsIdentity.GetCurrent().
        // Im Dienst sind wir System — dann nach dem angemeldeten Benutzer suchen.
        string? explorerUser = FindInteractiveSid();
        if (explorerUser is null)
        {
            throw new InvalidOperationException("Kein angemeldeter Nutzer gefunden");
        }

        using RegistryKey? profileKey = Registry.LocalMachine.OpenSubKey(
            $@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{explorerUser}");
        string? rawPath = profileKey?.GetValue("ProfileImagePath") as string;
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            throw new InvalidOperationException($"Profilpfad für {explorerUser} nicht gefunden");
        }

        // Profile paths may contain variables such as %SystemDrive%, so they are expanded before
        // use.
        return new UserContext(explorerUser, Environment.ExpandEnvironmentVariables(rawPath));
    }

    private static string? FindInteractiveSid()
    {
        // Wenn der Prozess im eingeloggten User-Kontext läuft,
        // benutzt uns WindowsIdentity.GetCurrent(). Als LocalSystem nicht.
        if (Environment.UserInteractive)
        {
            try
            {
                string? self = WindowsIdentity.GetCurrent().User?.Value;
                // S-1-5-18 is LocalSystem, whose own identity is not the user's.
                if (!string.IsNullOrEmpty(self) && self != "S-1-5-18")
                {
                    return self;
                }
            }
            catch
            {
            }
        }

        // Als NT AUTHORITY\SYSTEM: angemeldeten Konsolen-Benutzer per WMI ermitteln.
        try
        {
            using ManagementObjectSearcher searcher =
                new("SELECT UserName FROM Win32_ComputerSystem");
            // Only the first computer entry with a user name is used; that name is translated to a
            // SID for the HKEY_USERS lookup.
            foreach (ManagementObject cs in searcher.Get())
            {
                if (cs["UserName"] is string user && !string.IsNullOrWhiteSpace(user))
                {
                    NTAccount nt = new(user);
                    return ((SecurityIdentifier)nt.Translate(typeof(SecurityIdentifier))).Value;
                }
            }
        }
        catch
        {
            // WMI gebrochen → kein Nutzer ermittelbar.
        }

        // Reached when nobody is signed in at the console or WMI fails.
        return null;
    }

    public RegistryKey? OpenUserKey(string subKey, bool write, bool create = false)
    {
        // Per-user keys are reached under HKEY_USERS by SID, which only works while that user's
        // hive is loaded.
        string path = $@"{Sid}\{subKey}";
        if (!create)
        {
            return Registry.Users.OpenSubKey(path, write);
        }

        // The create path always opens for writing, whatever was passed as write.
        return Registry.Users.CreateSubKey(path, true);
    }
}
