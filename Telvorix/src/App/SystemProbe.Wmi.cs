using System.Management;

namespace Telvorix.App;

/// <summary>Die WMI-Abfragen hinter <see cref="Collect"/>.</summary>
public static partial class SystemProbe
{
    /// <summary>Der erste nicht leere Wert der Eigenschaft, sonst null (auch wenn WMI scheitert).</summary>
    private static string? Query(string wql, string property, string scope)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, wql);
            foreach (ManagementObject o in searcher.Get())
                if (o[property]?.ToString() is { } value && !string.IsNullOrWhiteSpace(value))
                    return value;
        }
        catch
        {
        }
        return null;
    }

    /// <summary>Die Summe einer Zahl-Eigenschaft über alle Instanzen in root\cimv2; 0, wenn WMI scheitert.</summary>
    private static double QuerySum(string wql, string property)
    {
        double sum = 0;
        try
        {
            using var searcher = new ManagementObjectSearcher(@"\\.\root\cimv2", wql);
            foreach (ManagementObject o in searcher.Get())
                if (o[property] is { } value) sum += Convert.ToDouble(value);
        }
        catch
        {
        }
        return sum;
    }
}
