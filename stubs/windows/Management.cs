// Stand-in for WMI (System.Management) on Linux, not part of the product. Instances come from
// wmi.json in the stand-in folder (see StubState), seeded from stubs/windows/wmi.json, by
// namespace and class. It understands "SELECT ... FROM Class [WHERE Property = value]" and
// SystemRestore.CreateRestorePoint. Only the members the service calls.
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Telvorix.Stubs;

namespace System.Management;

internal class ManagementException : Exception
{
    public ManagementException(string message) : base(message)
    {
    }
}

internal sealed class ObjectGetOptions
{
}

internal class ManagementBaseObject
{
    private readonly JsonObject _properties;

    internal ManagementBaseObject(JsonObject properties) => _properties = properties;

    /// <summary>
    /// A property the instance does not have gives null in this stub, unlike System.Management,
    /// which throws a ManagementException; every whole number comes back as long and every other
    /// number as double, where WMI gives the property's own CIM type such as uint or ushort.
    /// </summary>
    public object? this[string propertyName] => _properties[propertyName] is JsonValue v
        ? v.GetValueKind() switch
        {
            JsonValueKind.String => v.GetValue<string>(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => v.ToJsonString().Contains('.') ? v.GetValue<double>() : (object)v.GetValue<long>(),
            _ => null,
        }
        : null;
}

internal sealed class ManagementObject : ManagementBaseObject, IDisposable
{
    internal ManagementObject(JsonObject properties) : base(properties)
    {
    }

    public void Dispose()
    {
    }
}

internal sealed class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
{
    private readonly List<ManagementObject> _items;

    internal ManagementObjectCollection(List<ManagementObject> items) => _items = items;

    public int Count => _items.Count;

    public IEnumerator<ManagementObject> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
    }
}

internal sealed class ManagementObjectSearcher : IDisposable
{
    private static readonly Regex Wql = new(@"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'?([^']*?)'?)?\s*$", RegexOptions.IgnoreCase);

    private readonly string _scope;
    private readonly string _query;

    public ManagementObjectSearcher(string queryString) : this(@"root\cimv2", queryString)
    {
    }

    public ManagementObjectSearcher(string scope, string queryString)
    {
        _scope = scope;
        _query = queryString;
    }

    public ManagementObjectCollection Get()
    {
        var m = Wql.Match(_query);
        if (!m.Success) throw new ManagementException("Invalid query");
        var instances = Wmi.Instances(Wmi.Load(), _scope, m.Groups[1].Value).AsEnumerable();
        if (m.Groups[2].Success)
            instances = instances.Where(i => string.Equals(
                Convert.ToString(new ManagementObject(i)[m.Groups[2].Value], CultureInfo.InvariantCulture),
                m.Groups[3].Value, StringComparison.OrdinalIgnoreCase));
        return new ManagementObjectCollection(instances.Select(i => new ManagementObject(i)).ToList());
    }

    public void Dispose()
    {
    }
}

internal sealed class ManagementClass : IDisposable
{
    private readonly string _scope;
    private readonly string _className;

    public ManagementClass(string scope, string className, ObjectGetOptions? options)
    {
        _scope = scope;
        _className = className;
    }

    /// <summary>Only SystemRestore.CreateRestorePoint(description, restorePointType, eventType).</summary>
    public object InvokeMethod(string methodName, object[] args)
    {
        if (!_className.Equals("SystemRestore", StringComparison.OrdinalIgnoreCase) || methodName != "CreateRestorePoint")
            throw new ManagementException("Method not found");
        lock (StubState.Gate)
        {
            var store = Wmi.Load();
            var points = Wmi.Instances(store, _scope, _className);
            Wmi.Array(store, _scope, _className).Add(new JsonObject
            {
                ["SequenceNumber"] = points.Select(p => (long)new ManagementObject(p)["SequenceNumber"]!).DefaultIfEmpty(0).Max() + 1,
                ["Description"] = Convert.ToString(args[0]),
                ["RestorePointType"] = Convert.ToInt64(args[1]),
                ["EventType"] = Convert.ToInt64(args[2]),
                ["CreationTime"] = DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".000000+000",
            });
            StubState.Write("wmi.json", store.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        // Always returns 0u in this stub, where System.Management returns the ReturnValue that the
        // provider sets for the call.
        return 0u;
    }

    public void Dispose()
    {
    }
}

internal static class Wmi
{
    public static JsonObject Load()
    {
        lock (StubState.Gate)
            return JsonNode.Parse(File.ReadAllText(StubState.Path("wmi.json")))!.AsObject();
    }

    /// <summary>The live list of a class's instances; an unknown namespace is an error, an unknown class empty.</summary>
    public static List<JsonObject> Instances(JsonObject store, string scope, string className) =>
        Array(store, scope, className).Select(i => i!.AsObject()).ToList();

    public static JsonArray Array(JsonObject store, string scope, string className)
    {
        var name = scope.Replace(@"\\.\", "").Trim('\\');
        var ns = store.FirstOrDefault(n => n.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value as JsonObject
            ?? throw new ManagementException("Invalid namespace");
        var key = ns.Select(c => c.Key).FirstOrDefault(c => c.Equals(className, StringComparison.OrdinalIgnoreCase));
        // An unknown class gives an empty list in this stub, unlike WMI, where a query on a class
        // that does not exist fails with an invalid-class ManagementException.
        if (key is null) return new JsonArray();
        return ns[key]!.AsArray();
    }
}
