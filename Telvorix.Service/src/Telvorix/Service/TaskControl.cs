using System.Xml.Linq;

namespace Telvorix.Service;

/// <summary>Geplante Aufgaben über schtasks. Das XML ist nicht lokalisiert, die Textausgabe schon.</summary>
public static class TaskControl
{
    /// <summary>Null, wenn es die Aufgabe nicht gibt. Fehlt Settings/Enabled, ist sie aktiv.</summary>
    public static bool? IsEnabled(string path)
    {
        var (code, output, _) = Tool.Run("schtasks", $"/Query /TN \"{path}\" /XML");
        if (code != 0) return null;
        var enabled = XDocument.Parse(output.Trim()).Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "Enabled" && e.Parent?.Name.LocalName == "Settings");
        return enabled is null || !bool.TryParse(enabled.Value, out var on) || on;
    }

    /// <summary>False, wenn es die Aufgabe nicht gibt.</summary>
    public static bool Set(string path, bool enable)
    {
        if (IsEnabled(path) is null) return false;
        var (code, output, error) = Tool.Run("schtasks", $"/Change /TN \"{path}\" {(enable ? "/ENABLE" : "/DISABLE")}");
        if (code != 0)
            throw new InvalidOperationException($"schtasks schlug fehl: {(error + output).Trim()}");
        return true;
    }
}
