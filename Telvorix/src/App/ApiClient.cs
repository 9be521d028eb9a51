using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Telvorix.App;

/// <summary>
/// Spricht mit dem Telvorix-Server: ob es eine neuere Fassung gibt, und sie laden, wenn es sie
/// gibt — mit Prüfsumme, damit niemand verfälschte Software untergeschoben bekommt (der Server
/// nennt die SHA-256 der Datei). Dazu Lizenz, Geräte, Empfehlungscode, Tickets und Meldungen.
///
/// Die Adresse des Servers nennt der eigene Dienst (<c>server.info</c>). So bleibt die Adresse an
/// einer Stelle und lässt sich setzen, ohne das Programm neu zu bauen.
/// </summary>
public static class ApiClient
{
    /// <summary>
    /// This shared client gives each call 10 seconds. The update download uses its own client with
    /// a longer timeout, because 10 seconds would cut off a large installer.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// _urlGeholt is kept apart from _url so that a missing server (null) is also remembered and
    /// the service is not asked again on every call.
    /// </summary>
    private static string? _url;                 // da holen wir uns den Server auf Anfrage
    private static bool _urlGeholt;

    /// <summary>Ein verfügbares Paket: Version, Adresse in der Cloud, Prüfsumme, Hinweise.</summary>
    public sealed record Veroeffentlichung(
        string Version,
        string Adresse,
        long GroesseBytes,
        string? Sha256,
        string? Hinweis);

    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Telvorix");
    private static string InstallPath => Path.Combine(Dir, "installation.txt");

    /// <summary>
    /// Eine neue Veröffentlichung, falls eine zu haben ist — sonst <c>null</c>. Jeder Fehler
    /// (kein Netz, kein Server, ungültige Antwort) heißt: <c>null</c>.
    /// </summary>
    public static async Task<Veroeffentlichung?> VersionAsync()
    {
        var url = await ServerUrlAsync();
        if (url is null) return null;
        try
        {
            using var r = await Http.GetAsync(url + "/v1/version");
            if (!r.IsSuccessStatusCode) return null;
            var k = JsonNode.Parse(await r.Content.ReadAsStringAsync());
            if (k is null || k["veroeffentlicht"]?.GetValue<bool>() != true) return null;

            var version = k["version"]?.GetValue<string>();
            var adresse = k["adresse"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(adresse)) return null;

            return new Veroeffentlichung(
                Version: version,
                Adresse: adresse,
                GroesseBytes: k["groesseBytes"]?.GetValue<long>() ?? 0,
                Sha256: k["sha256"]?.GetValue<string>(),
                Hinweis: k["hinweis"]?.GetValue<string>());
        }
        catch { return null; }
    }

    /// <summary>
    /// Lädt die Datei in den Temp-Ordner und prüft die Prüfsumme. Stimmt sie nicht, ist die
    /// Datei weg und es kommt eine Ausnahme.
    /// </summary>
    public static async Task<string> UpdateLadenAsync(
        Veroeffentlichung v,
        IProgress<double>? fortschritt = null,
        CancellationToken ct = default)
    {
        // Without a server checksum nothing is downloaded at all. The check further down would
        // have nothing to compare against.
        if (string.IsNullOrWhiteSpace(v.Sha256))
            throw new InvalidOperationException("Der Server nennt keine Prüfsumme für diese Fassung — Abbruch.");

        // The file name depends only on the version, so a repeated download of the same version
        // overwrites the earlier file through File.Create.
        var ziel = Path.Combine(Path.GetTempPath(), "Telvorix-" + v.Version + ".msi");
        using var lader = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed in chunks
        // instead of being buffered in memory, and progress can be reported while it loads.
        using (var antwort = await lader.GetAsync(v.Adresse, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            antwort.EnsureSuccessStatusCode();
            // If the response has no Content-Length, the size the server announced is used
            // instead. If both are 0, no progress is reported, which avoids dividing by zero.
            var gesamt = antwort.Content.Headers.ContentLength ?? v.GroesseBytes;
            await using var quelle = await antwort.Content.ReadAsStreamAsync(ct);
            await using var datei = File.Create(ziel);

            var puffer = new byte[81920];
            long gelesen = 0;
            int n;
            while ((n = await quelle.ReadAsync(puffer, ct)) > 0)
            {
                await datei.WriteAsync(puffer.AsMemory(0, n), ct);
                gelesen += n;
                // Progress runs from 0 to 1. For example, 40960 bytes read of 81920 reports 0.5.
                if (gesamt > 0) fortschritt?.Report((double)gelesen / gesamt);
            }
        }

        // Prüfsumme nachrechnen
        await using (var datei = File.OpenRead(ziel))
        {
            // The hash is computed only after the write block has ended, so the file is flushed
            // and closed before it is read back. Both sides are lowercase hex, and the server
            // value is trimmed, so differences in letter case or surrounding spaces do not cause a
            // mismatch.
            var summe = Convert.ToHexString(await SHA256.HashDataAsync(datei, ct)).ToLowerInvariant();
            if (!summe.Equals(v.Sha256.Trim().ToLowerInvariant(), StringComparison.Ordinal))
            {
                // A failed delete is ignored so that the checksum exception below is still thrown.
                try { File.Delete(ziel); } catch { }
                throw new InvalidOperationException(
                    "Die geladene Datei stimmt nicht mit der Prüfsumme des Servers überein. Sie wurde verworfen.");
            }
        }

        return ziel;
    }

    // Adresse in der Cloud
    // ------------------------------------------------------------------

    /// <summary>Die Adresse des Servers — kommt vom Dienst der App (<c>server.info</c>). Antwortet
    /// er nicht, gibt es keine Cloud. Das Ergebnis wird gemerkt, bis <see cref="AdresseVergessen"/>
    /// gerufen wird.</summary>
    public static async Task<string?> ServerUrlAsync()
    {
        if (_urlGeholt) return _url;
        try
        {
            var antwort = await ServiceClient.SendAsync(new Telvorix.Core.IpcRequest
            {
                Id = "server.info",
                Cmd = "server.info",
            }, timeoutMs: 5000);
            _url = antwort.Ok && !string.IsNullOrWhiteSpace(antwort.ServerUrl)
                ? antwort.ServerUrl!.TrimEnd('/')
                : null;
        }
        catch
        {
            _url = null;
        }
        // This is set even after a failure or a timeout, so one unanswered request leaves every
        // call without a server until AdresseVergessen is called.
        _urlGeholt = true;
        return _url;
    }

    /// <summary>Vergisst die Adresse, damit sie beim nächsten Gebrauch neu gefragt wird.</summary>
    public static void AdresseVergessen()
    {
        _urlGeholt = false;
        _url = null;
    }

    // Gerät, Schlüssel, Plan
    // ------------------------------------------------------------------

    /// <summary>Eine anonyme Kennung je Installation — für Melden und Meldung. Sie bleibt auf
    /// diesem Gerät, bis die Datei gelöscht wird.</summary>
    public static string InstallationId()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            if (File.Exists(InstallPath))
            {
                var alt = File.ReadAllText(InstallPath).Trim();
                // A stored ID shorter than 16 characters, or an empty file, is replaced. A new ID
                // is 16 random bytes, which is 32 hex characters.
                if (alt.Length >= 16) return alt;
            }
            // The new ID is written before it is returned, so later calls read back the same
            // value.
            var neu = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            File.WriteAllText(InstallPath, neu);
            return neu;
        }
        catch
        {
            // Ohne Platte gibt es eine kurzlebige Kennung — das Melden scheitert dann einfach.
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }
    }

    private static string LizenzPfad => Path.Combine(Dir, "lizenz.bin");

    /// <summary>Der gemerkte Schlüssel — an dieses Konto gebunden — oder <c>null</c>.</summary>
    public static string? SchluesselLaden()
    {
        try
        {
            if (!File.Exists(LizenzPfad)) return null;
            // CurrentUser scope means only the same Windows account can decrypt the file. For any
            // other account, or for a damaged file, Unprotect throws and the catch returns null.
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(LizenzPfad), null, DataProtectionScope.CurrentUser);
            var txt = Encoding.UTF8.GetString(bytes).Trim();
            return txt.Length == 0 ? null : txt;
        }
        catch { return null; }
    }

    /// <summary>Merkt den Schlüssel, verschlüsselt unter dem Windows-Konto des Gerätes (DPAPI).</summary>
    public static void SchluesselSpeichern(string schluessel)
    {
        Directory.CreateDirectory(Dir);
        var bytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(schluessel.Trim().ToUpperInvariant()), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(LizenzPfad, bytes);
    }

    public static void SchluesselLoeschen()
    {
        try { if (File.Exists(LizenzPfad)) File.Delete(LizenzPfad); } catch { }
    }

    /// <summary>Der Schlüssel für die Oberfläche — nur die ersten beiden Teile sind lesbar;
    /// der ganze Schlüssel gehört nirgends hin außer an den Server.</summary>
    public static string? Maskiert(string? schluessel)
    {
        if (string.IsNullOrWhiteSpace(schluessel)) return null;
        var t = schluessel.Split('-');
        // "ABCD-EFGH-IJKL-MNOP" becomes "ABCD-EFGH-····-····". A key without any dash is returned
        // unchanged.
        return t.Length < 2 ? schluessel : t[0] + "-" + t[1] + "-····-····";
    }

    /// <summary>Löst den Schlüssel beim Server ein. Kein Server, nicht angemeldet, abgelehnt oder
    /// nicht erreichbar: eine Antwort ohne Token mit Plan "Free"; <see cref="PlanAntwort.Quelle"/>
    /// nennt den Grund.</summary>
    private static async Task<PlanAntwort> EinloesenKern(
        DiscordAuth.Session? sitzung, string schluessel)
    {
        var url = await ServerUrlAsync();
        if (url is null) return new PlanAntwort(null, "Free", "kein-server");
        // An empty Id counts as not signed in, so no request is sent.
        if (sitzung is null || sitzung.Id.Length == 0)
            return new PlanAntwort(null, "Free", "nicht-angemeldet");
        try
        {
            using var res = await Http.PostAsJsonAsync(url + "/v1/lizenz/einloesen", new
            {
                serial = sitzung.Id, handle = sitzung.Handle,
                schluessel, installation = InstallationId(),
            });

            // Der Server lehnt ab; den Grund nennt er in "quelle".
            if (res.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                var zu = JsonNode.Parse(await res.Content.ReadAsStringAsync());
                // A 403 is read for its reason. If "quelle" is absent or the body is JSON null,
                // the result is "abgelehnt-unbekannt". A body that is not JSON throws and ends up
                // in the catch as "nicht-erreichbar".
                return new PlanAntwort(null, "Free", $"abgelehnt-{zu?["quelle"]?.GetValue<string>() ?? "unbekannt"}");
            }
            if (!res.IsSuccessStatusCode)
                return new PlanAntwort(null, "Free", $"server-http-{(int)res.StatusCode}");

            var k = JsonNode.Parse(await res.Content.ReadAsStringAsync());
            var token = k?["token"]?.GetValue<string>();
            var plan  = k?["plan"]?.GetValue<string>() ?? "Free";
            var bis   = k?["gueltigBis"]?.GetValue<string>();
            var dev   = k?["geraete"]?.GetValue<int>() ?? 0;
            var max   = k?["grenze"]?.GetValue<int>() ?? 0;
            // A successful response without a token is still treated as unconfirmed: the token
            // stays null, but the server's plan is passed on.
            return string.IsNullOrWhiteSpace(token)
                ? new PlanAntwort(null, plan, "antwort-ohne-token")
                : new PlanAntwort(token, plan, "lizenz", dev, max, bis, Maskiert(schluessel));
        }
        catch (Exception e)
        {
            return new PlanAntwort(null, "Free", $"nicht-erreichbar: {e.Message}");
        }
    }

    /// <summary>Der Plan des angemeldeten Kontos — an den Server gebunden. Ohne Schlüssel oder
    /// ohne Bestätigung des Servers bleibt es Free.</summary>
    public static Task<PlanAntwort> PlanTokenAsync(DiscordAuth.Session? sitzung)
    {
        // Der Plan hängt am Schlüssel: ohne gemerkten Schlüssel keine Anfrage.
        var schluessel = SchluesselLaden();
        // Only a stored key triggers a request. Without one, the answer is Free straight away,
        // with no network call.
        return schluessel is null
            ? Task.FromResult(new PlanAntwort(null, "Free", "keine-lizenz"))
            : EinloesenKern(sitzung, schluessel);
    }

    /// <summary>Der Schlüssel wird eingelöst; gilt er, wird er gemerkt. Scheitert es, nennt die
    /// Antwort den Grund.</summary>
    public static async Task<PlanAntwort> LizenzEinloesenAsync(
        DiscordAuth.Session? sitzung, string schluessel)
    {
        var ergebnis = await EinloesenKern(sitzung, schluessel);
        // The key is stored only when the server issued a token, so rejected or unreachable
        // attempts never overwrite a key that was already stored.
        if (ergebnis.Token is not null) SchluesselSpeichern(schluessel);
        return ergebnis;
    }

    // ---------------------------------------------------------------
    // Geräte des Kontos.

    /// <summary>Die Geräte des angemeldeten Kontos; <paramref name="freigeben"/> gibt eines frei.
    /// <c>null</c>: kein Server, nicht angemeldet, Fehler der Anfrage.</summary>
    public static async Task<JsonNode?> GeraeteAsync(DiscordAuth.Session? sitzung, string? freigeben = null)
    {
        var url = await ServerUrlAsync();
        // An empty AccessToken is treated like no session, and null is returned without a request.
        if (url is null || sitzung is null || sitzung.AccessToken.Length == 0) return null;
        try
        {
            using var res = await Http.PostAsJsonAsync(url + "/v1/geraete", new
            {
                accessToken = sitzung.AccessToken, freigeben,
            });
            if (!res.IsSuccessStatusCode) return null;
            return JsonNode.Parse(await res.Content.ReadAsStringAsync());
        }
        catch { return null; }
    }

    /// <summary>"Dieses Gerät" — die Kennung dieser Installation.</summary>
    public static string DiesesGeraet() => InstallationId();

    // ---------------------------------------------------------------
    // Empfehlungscode.

    /// <summary>Der eigene Code des angemeldeten Kontos; <paramref name="codeEintragen"/> trägt einen
    /// fremden Code ein. <c>null</c>: kein Server, nicht angemeldet, Fehler der Anfrage.</summary>
    public static async Task<JsonNode?> PartnerAsync(DiscordAuth.Session? sitzung, string? codeEintragen = null)
    {
        var url = await ServerUrlAsync();
        if (url is null || sitzung is null || sitzung.AccessToken.Length == 0) return null;
        try
        {
            if (!string.IsNullOrWhiteSpace(codeEintragen))
            {
                // Erst der Eintrag: scheitert er, kommt die Antwort des Servers zurück; sonst
                // wird danach der eigene Code gelesen.
                using var ein = await Http.PostAsJsonAsync(url + "/v1/partner/code", new
                {
                    accessToken = sitzung.AccessToken, code = codeEintragen.Trim(),
                });
                // The body is parsed before the status is checked, so on failure the server's own
                // answer can be returned. A body that is not JSON throws, and the catch returns
                // null.
                var d = JsonNode.Parse(await ein.Content.ReadAsStringAsync());
                // If the body is empty or JSON null, a minimal {"ok": false} is returned instead,
                // so the caller can tell a failed entry apart from a failed request (null).
                if (!ein.IsSuccessStatusCode) return d ?? new JsonObject { ["ok"] = false };
            }
            using var res = await Http.PostAsJsonAsync(url + "/v1/partner", new
            {
                accessToken = sitzung.AccessToken,
            });
            if (!res.IsSuccessStatusCode) return null;
            return JsonNode.Parse(await res.Content.ReadAsStringAsync());
        }
        catch { return null; }
    }

    // ---------------------------------------------------------------
    // Support: Ticket schreiben und lesen.

    /// <summary>Ein Ticket anlegen (<paramref name="ticket"/> <c>null</c>) oder beantworten.
    /// <paramref name="system"/>: Angaben zum System, die mitgeschickt werden.</summary>
    public static async Task<JsonNode?> TicketSchreibenAsync(
        DiscordAuth.Session? sitzung, string text, string? betreff, long? ticket,
        object? system)
    {
        var url = await ServerUrlAsync();
        if (url is null || sitzung is null || sitzung.AccessToken.Length == 0) return null;
        try
        {
            using var res = await Http.PostAsJsonAsync(url + "/v1/ticket", new
            {
                accessToken = sitzung.AccessToken,
                installation = InstallationId(),
                ticket, betreff, text, system,
            });
            if (!res.IsSuccessStatusCode) return null;
            return JsonNode.Parse(await res.Content.ReadAsStringAsync());
        }
        catch { return null; }
    }

    /// <summary>Die eigenen Tickets des angemeldeten Kontos.</summary>
    public static async Task<JsonNode?> TicketsAsync(DiscordAuth.Session? sitzung)
    {
        var url = await ServerUrlAsync();
        if (url is null || sitzung is null || sitzung.AccessToken.Length == 0) return null;
        try
        {
            using var res = await Http.PostAsJsonAsync(url + "/v1/tickets", new
            {
                accessToken = sitzung.AccessToken,
            });
            if (!res.IsSuccessStatusCode) return null;
            return JsonNode.Parse(await res.Content.ReadAsStringAsync());
        }
        catch { return null; }
    }

    // ---------------------------------------------------------------
    // Installation und Meldungen.

    /// <summary>Die Installation beim Server bekannt machen.</summary>
    public static async Task<bool> InstallationMeldenAsync(DiscordAuth.Session? sitzung, string os, string version)
    {
        var url = await ServerUrlAsync();
        if (url is null) return false;
        try
        {
            // Ist jemand angemeldet, geht die Kennung des Kontos mit.
            using var r = await Http.PostAsJsonAsync(url + "/v1/installation", new
            {
                installation = InstallationId(),
                benutzer     = sitzung?.Id,
                os,
                version,
            });
            return r.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>Meldet gescheiterte und unbestätigte Ergebnisse, eines nach dem anderen. Gibt die
    /// Zahl der angenommenen Meldungen zurück; ist der Server nicht erreichbar, endet das Senden.</summary>
    public static async Task<int> MeldungenSendenAsync(
        IEnumerable<(string Name, string Status)> ergebnisse)
    {
        var url = await ServerUrlAsync();
        if (url is null) return 0;
        // The installation ID is fetched once and reused for every report in this batch.
        var kennung = InstallationId();
        int gesendet = 0;
        foreach (var (name, status) in ergebnisse)
        {
            // Only "failed" and "unconfirmed" are sent, and the comparison is case-sensitive.
            // Entries without a name are skipped.
            if ((status != "failed" && status != "unconfirmed") || string.IsNullOrWhiteSpace(name)) continue;
            try
            {
                using var r = await Http.PostAsJsonAsync(url + "/v1/meldung", new
                {
                    installation = kennung, composite = name, ergebnis = status,
                });
                // A rejected report is not counted but does not stop the loop. Only an exception,
                // such as a timeout or no network, ends the sending.
                if (r.IsSuccessStatusCode) gesendet++;
            }
            catch { break; }
        }
        return gesendet;
    }

    /// <summary>
    /// Antwort auf das Einlösen: Token (oder <c>null</c>), Plan, Grund bzw. Herkunft des Ergebnisses,
    /// Zahl der Geräte, Grenze, Ablauf und der maskierte Schlüssel.
    /// </summary>
    public sealed record PlanAntwort(string? Token, string Plan, string Quelle,
        int Geraete = 0, int Grenze = 0, string? GueltigBis = null, string? SchluesselMaskiert = null);
}
