using Microsoft.Win32;
using Telvorix.Core;

namespace Telvorix.Service;

/// <summary>
/// Eine Registry-Aktion mit einem <c>*</c> im Schlüssel gilt für jeden Unterschlüssel an dieser
/// Stelle (mit <c>Where</c> nur für die, die einen Wert dieses Namens haben). Alles andere bleibt.
/// </summary>
public static class TweakActions
{
    public static List<TweakAction> Expand(List<TweakAction> actions)
    {
        var result = new List<TweakAction>();
        foreach (var a in actions)
        {
            var segments = a.Key?.Split('\\') ?? Array.Empty<string>();
            var star = Array.IndexOf(segments, "*");
            if (a.Type != "registry" || star < 0)
            {
                result.Add(a);
                continue;
            }

            var parent = string.Join("\\", segments.Take(star));
            var rest = segments.Skip(star + 1);
            using var key = Open(a.Hive, parent);
            if (key is null) continue;
            foreach (var sub in key.GetSubKeyNames())
            {
                if (a.Where is not null)
                {
                    using var subKey = key.OpenSubKey(sub);
                    if (subKey?.GetValue(a.Where) is null) continue;
                }
                var concrete = new TweakAction
                {
                    Type = a.Type, Hive = a.Hive, Name = a.Name, Kind = a.Kind, Value = a.Value,
                    Key = string.Join("\\", new[] { parent, sub }.Concat(rest)),
                };
                // A further "*" deeper down is expanded the same way.
                result.AddRange(Expand(new List<TweakAction> { concrete }));
            }
        }
        return result;
    }

    private static RegistryKey? Open(string? hive, string path) =>
        string.Equals(hive, "HKLM", StringComparison.OrdinalIgnoreCase)
            ? Registry.LocalMachine.OpenSubKey(path)
            : UserContext.Resolve().OpenUserKey(path, false);
}
