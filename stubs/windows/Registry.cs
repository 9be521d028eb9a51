// Stand-in for the Windows registry (Microsoft.Win32.Registry) on Linux, not part of the product.
// Keys and values live in registry.json in the stand-in folder (see StubState), seeded from
// stubs/windows/registry.json. Keys listed under "locked" open for reading only, as Windows does
// for protected services. Only the members the service calls. RegistryKey and RegistryValueKind
// are public because UserContext (public) hands keys out.
using System.Security;
using System.Text.Json;
using System.Text.Json.Nodes;
using Telvorix.Stubs;

namespace Microsoft.Win32;

public enum RegistryValueKind
{
    None = -1,
    Unknown = 0,
    String = 1,
    ExpandString = 2,
    Binary = 3,
    DWord = 4,
    MultiString = 7,
    QWord = 11,
}

internal static class Registry
{
    public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE", false);
    public static readonly RegistryKey Users = new("HKEY_USERS", false);
    /// <summary>
    /// HKEY_CURRENT_USER is a stored tree of its own in this stub, unlike Windows, where it is the
    /// signed-in user's key under HKEY_USERS, so writes through one never show through the other.
    /// </summary>
    public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER", false);
}

public sealed class RegistryKey : IDisposable
{
    private readonly bool _writable;

    public string Name { get; }

    internal RegistryKey(string name, bool writable)
    {
        Name = name;
        _writable = writable;
    }

    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        var path = Child(name);
        var store = Load();
        if (Find(store, path) is null) return null;
        if (writable && IsLocked(store, path)) throw new SecurityException("Requested registry access is not allowed.");
        return new RegistryKey(Find(store, path)!, writable);
    }

    public RegistryKey CreateSubKey(string name, bool writable)
    {
        lock (StubState.Gate)
        {
            var path = Child(name);
            var store = Load();
            if (IsLocked(store, path)) throw new UnauthorizedAccessException($"Access to the registry key '{path}' is denied.");
            var keys = (JsonObject)store["keys"]!;
            var parts = path.Split('\\');
            for (var i = 1; i <= parts.Length; i++)
            {
                var p = string.Join("\\", parts.Take(i));
                if (Find(store, p) is null) keys[p] = new JsonObject();
            }
            Save(store);
            return new RegistryKey(Find(store, path)!, true);
        }
    }

    public object? GetValue(string? name)
    {
        var value = Values(Load())?[name ?? ""];
        if (value is null) return null;
        var data = value["data"]!.ToString();
        // Binary and MultiString data come back as the stored string in this stub, unlike Windows,
        // which returns byte[] and string[] for those kinds.
        return Enum.Parse<RegistryValueKind>(value["kind"]!.ToString()) switch
        {
            RegistryValueKind.DWord => int.Parse(data),
            RegistryValueKind.QWord => long.Parse(data),
            RegistryValueKind.ExpandString => Environment.ExpandEnvironmentVariables(data),
            _ => data,
        };
    }

    public void SetValue(string name, object value, RegistryValueKind kind)
    {
        // The value is stored as its string without being checked against kind, unlike Windows,
        // which throws ArgumentException when the value cannot be stored as that kind.
        Change(values => values[name] = new JsonObject { ["kind"] = kind.ToString(), ["data"] = Convert.ToString(value) });
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        Change(values =>
        {
            if (!values.Remove(name) && throwOnMissingValue) throw new ArgumentException("No value exists with that name.");
        });
    }

    public void DeleteSubKey(string name, bool throwOnMissingSubKey)
    {
        if (!_writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
        lock (StubState.Gate)
        {
            var store = Load();
            var path = Find(store, Child(name));
            if (path is null)
            {
                if (throwOnMissingSubKey) throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist.");
                return;
            }
            if (SubKeys(store, path).Any()) throw new InvalidOperationException("Registry key has subkeys and recursive removes are not supported by this method.");
            ((JsonObject)store["keys"]!).Remove(path);
            Save(store);
        }
    }

    public int ValueCount => Values(Load())?.Count ?? 0;

    public int SubKeyCount => SubKeys(Load(), Name).Count();

    public string[] GetSubKeyNames() => SubKeys(Load(), Name).ToArray();

    public void Dispose()
    {
    }

    private string Child(string name) => Name + "\\" + name.Trim('\\');

    private JsonObject? Values(JsonObject store) =>
        Find(store, Name) is { } path ? (JsonObject?)store["keys"]![path] : null;

    private void Change(Action<JsonObject> change)
    {
        if (!_writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
        lock (StubState.Gate)
        {
            var store = Load();
            change(Values(store) ?? throw new IOException("Illegal operation attempted on a registry key that has been marked for deletion."));
            Save(store);
        }
    }

    /// <summary>The stored spelling of a key, compared without case; hive roots always exist.</summary>
    private static string? Find(JsonObject store, string path)
    {
        var keys = (JsonObject)store["keys"]!;
        if (!path.Contains('\\'))
        {
            keys[path] ??= new JsonObject();
            return path;
        }
        return keys.Select(k => k.Key).FirstOrDefault(k => k.Equals(path, StringComparison.OrdinalIgnoreCase));
    }

    private static IEnumerable<string> SubKeys(JsonObject store, string path) =>
        ((JsonObject)store["keys"]!).Select(k => k.Key)
            .Where(k => k.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase) && !k[(path.Length + 1)..].Contains('\\'))
            .Select(k => k[(path.Length + 1)..]);

    private static bool IsLocked(JsonObject store, string path) =>
        store["locked"]?.AsArray().Any(l => l!.ToString().Equals(path, StringComparison.OrdinalIgnoreCase)) == true;

    private static JsonObject Load()
    {
        lock (StubState.Gate)
            return JsonNode.Parse(File.ReadAllText(StubState.Path("registry.json")))!.AsObject();
    }

    private static void Save(JsonObject store) =>
        StubState.Write("registry.json", store.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
}
