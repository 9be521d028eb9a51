using System.Text.Json;
using Telvorix.Core;

namespace Telvorix.Service;

/// <summary>
/// Vorinstallierte Store-Apps, die sich entfernen lassen. Wie beim Cleaner gilt nur die feste
/// Liste: was nicht darin steht, wird nie angefasst.
/// </summary>
public sealed class Debloat
{
    /// <summary>
    /// Ids are exact package names for Get-AppxPackage -Name; Remove compares them with case, so an
    /// id in other casing is skipped.
    /// </summary>
    private static readonly (string Id, string Title, string Description)[] Catalog =
    {
        ("Microsoft.BingNews", "Nachrichten", "Schlagzeilen von Microsoft Start."),
        ("Microsoft.BingWeather", "Wetter", "Die Wetter-App."),
        ("Microsoft.GetHelp", "Hilfe anfordern", "Der Support-Assistent."),
        ("Microsoft.Getstarted", "Tipps", "Einführung in Windows."),
        ("Microsoft.MicrosoftSolitaireCollection", "Solitaire", "Kartenspiele mit Werbung."),
        ("Microsoft.People", "Kontakte", "Adressbuch-App."),
        ("Microsoft.WindowsFeedbackHub", "Feedback-Hub", "Rückmeldungen an Microsoft."),
        ("Microsoft.ZuneVideo", "Filme & TV", "Videoplayer und Shop."),
        ("Microsoft.YourPhone", "Smartphone-Link", "Verbindet ein Telefon mit dem PC."),
        ("Clipchamp.Clipchamp", "Clipchamp", "Videoschnitt im Browser."),
    };

    private readonly ILogger<Debloat> _log;
    public Debloat(ILogger<Debloat> log) => _log = log;

    public List<PackageInfo> Scan()
    {
        // Installed throws when the PowerShell call fails, and Scan passes that on rather than
        // returning an empty list.
        var installed = Installed();
        return Catalog.Where(c => installed.ContainsKey(c.Id))
            .Select(c => new PackageInfo { Id = c.Id, Title = c.Title, Description = c.Description, Version = installed[c.Id] })
            .ToList();
    }

    public List<TweakResult> Remove(IEnumerable<string> ids)
    {
        var installed = Installed();
        var results = new List<TweakResult>();
        foreach (var id in ids)
        {
            // Checking against the fixed catalog first means only these known names are ever put
            // into the PowerShell command text.
            if (!Catalog.Any(c => c.Id == id) || !installed.ContainsKey(id))
            {
                results.Add(new TweakResult { TweakId = id, Status = "skipped", Message = "Nicht installiert oder nicht in der Liste" });
                continue;
            }
            // -AllUsers on both sides removes the package for every profile, not only the one
            // running the service.
            var (code, output, error) = Tool.PowerShell($"Get-AppxPackage -AllUsers -Name '{id}' | Remove-AppxPackage -AllUsers");
            // Any text on stderr counts as failure even when the exit code is 0.
            if (code != 0 || error.Trim().Length > 0)
            {
                results.Add(new TweakResult { TweakId = id, Status = "failed", Message = (error + output).Trim() });
                _log.LogError("App {Id} nicht entfernt: {Fehler}", id, (error + output).Trim());
                continue;
            }
            results.Add(new TweakResult { TweakId = id, Status = "removed" });
            _log.LogInformation("App {Id} entfernt", id);
        }
        return results;
    }

    /// <summary>Paketname → Version aller installierten Pakete.</summary>
    private static Dictionary<string, string> Installed()
    {
        var (code, output, error) = Tool.PowerShell("Get-AppxPackage -AllUsers | Select-Object Name, Version | ConvertTo-Json");
        if (code != 0) throw new InvalidOperationException("Apps nicht lesbar: " + (error + output).Trim());
        var result = new Dictionary<string, string>();
        // Empty output means no packages, which gives an empty map rather than a parse error.
        if (string.IsNullOrWhiteSpace(output)) return result;
        var json = JsonDocument.Parse(output).RootElement;
        // ConvertTo-Json gives a lone object instead of an array when there is one package.
        var items = json.ValueKind == JsonValueKind.Array ? json.EnumerateArray().ToList() : new List<JsonElement> { json };
        foreach (var item in items)
            if (item.TryGetProperty("Name", out var name) && name.GetString() is { } n)
                result[n] = item.TryGetProperty("Version", out var v) ? v.GetString() ?? "" : "";
        return result;
    }
}
