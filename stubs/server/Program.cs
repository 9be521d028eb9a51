// Stand-in for the Telvorix server on Linux, not part of the product: a small minimal API on
// 127.0.0.1 that does the server's work in memory, for the service (signed catalogue) and the
// client's ApiClient (release and download, licence, devices, partner codes, tickets,
// installations and reports). Its licence endpoint always refuses: no key is ever made.
//
//   dotnet stubs/server/bin/Debug/net10.0/TelvorixServer.dll --port 5080 --katalog tweaks.json
//       --schluessel /tmp/telvorix-server.pub [--release 9.9.0 --paket file.msi]
//
// The key pair is made at start; the public key (base64 SubjectPublicKeyInfo) goes to the
// --schluessel file. The catalogue is signed at start and served as the file is when asked.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var option = (string name) => args.SkipWhile(a => a != "--" + name).Skip(1).FirstOrDefault();
var port = int.Parse(option("port") ?? "5080");
var katalog = option("katalog") ?? throw new ArgumentException("--katalog fehlt");
var paket = option("paket");

using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
File.WriteAllText(option("schluessel") ?? throw new ArgumentException("--schluessel fehlt"),
    Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
var signatur = Convert.ToBase64String(key.SignData(File.ReadAllBytes(katalog), HashAlgorithmName.SHA256));

var app = WebApplication.Create();
app.Urls.Add($"http://127.0.0.1:{port}");
var gate = new object();
var installationen = new Dictionary<string, JsonObject>();   // Kennung → Meldung
var meldungen = new List<JsonObject>();
var geraete = new Dictionary<string, HashSet<string>>();     // Konto → Installationen
var eingetragen = new Dictionary<string, string>();          // Konto → fremder Code
var konten = new HashSet<string>();
var tickets = new List<JsonObject>();

// The account is the access token (or, for installations, the user id the client sends).
string Konto(JsonNode? body) => body?["accessToken"]?.GetValue<string>() ?? "";
string CodeVon(string konto) => "TX-" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(konto)))[..6];
void Geraet(string konto, string? installation)
{
    if (konto.Length == 0 || string.IsNullOrEmpty(installation)) return;
    if (!geraete.TryGetValue(konto, out var liste)) geraete[konto] = liste = new();
    liste.Add(installation);
}

app.MapGet("/v1/katalog", (HttpContext http) =>
{
    http.Response.Headers["X-Signatur"] = signatur;
    return Results.Bytes(File.ReadAllBytes(katalog), "application/json");
});

app.MapGet("/v1/version", () =>
{
    if (paket is null || option("release") is not { } version) return Results.Json(new { veroeffentlicht = false });
    var bytes = File.ReadAllBytes(paket);
    return Results.Json(new
    {
        veroeffentlicht = true,
        version,
        adresse = $"http://127.0.0.1:{port}/v1/download",
        groesseBytes = bytes.LongLength,
        sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
        hinweis = "Neue Fassung",
    });
});

app.MapGet("/v1/download", () => paket is null ? Results.NotFound() : Results.Bytes(File.ReadAllBytes(paket), "application/octet-stream"));

app.MapPost("/v1/lizenz/einloesen", () => Results.Json(new { quelle = "schluessel-unbekannt" }, statusCode: 403));

app.MapPost("/v1/installation", (JsonObject body) =>
{
    lock (gate)
    {
        var kennung = body["installation"]?.GetValue<string>() ?? "";
        if (kennung.Length == 0) return Results.BadRequest(new { ok = false, grund = "Kennung fehlt" });
        installationen[kennung] = body;
        Geraet(body["benutzer"]?.GetValue<string>() ?? "", kennung);
        return Results.Json(new { ok = true, anzahl = installationen.Count });
    }
});

app.MapPost("/v1/meldung", (JsonObject body) =>
{
    lock (gate)
    {
        meldungen.Add(body);
        return Results.Json(new { ok = true, anzahl = meldungen.Count });
    }
});

app.MapPost("/v1/geraete", (JsonObject body) =>
{
    lock (gate)
    {
        var konto = Konto(body);
        if (konto.Length == 0) return Results.Unauthorized();
        var liste = geraete.GetValueOrDefault(konto) ?? new();
        if (body["freigeben"]?.GetValue<string>() is { } frei) liste.Remove(frei);
        return Results.Json(new
        {
            grenze = 3,
            geraete = liste.Select(k => new
            {
                kennung = k,
                os = installationen.GetValueOrDefault(k)?["os"]?.GetValue<string>(),
                version = installationen.GetValueOrDefault(k)?["version"]?.GetValue<string>(),
            }),
        });
    }
});

app.MapPost("/v1/partner", (JsonObject body) =>
{
    lock (gate)
    {
        var konto = Konto(body);
        if (konto.Length == 0) return Results.Unauthorized();
        konten.Add(konto);
        var code = CodeVon(konto);
        return Results.Json(new
        {
            code,
            eingetragen = eingetragen.GetValueOrDefault(konto),
            geworben = eingetragen.Values.Count(c => c == code),
        });
    }
});

app.MapPost("/v1/partner/code", (JsonObject body) =>
{
    lock (gate)
    {
        var konto = Konto(body);
        var code = (body["code"]?.GetValue<string>() ?? "").Trim().ToUpperInvariant();
        if (konto.Length == 0) return Results.Unauthorized();
        if (code == CodeVon(konto)) return Results.Json(new { ok = false, grund = "Der eigene Code zählt nicht" }, statusCode: 400);
        if (eingetragen.ContainsKey(konto)) return Results.Json(new { ok = false, grund = "Es ist schon ein Code eingetragen" }, statusCode: 409);
        if (!konten.Any(k => CodeVon(k) == code)) return Results.Json(new { ok = false, grund = "Diesen Code gibt es nicht" }, statusCode: 404);
        eingetragen[konto] = code;
        return Results.Json(new { ok = true });
    }
});

app.MapPost("/v1/ticket", (JsonObject body) =>
{
    lock (gate)
    {
        var konto = Konto(body);
        var text = body["text"]?.GetValue<string>() ?? "";
        if (konto.Length == 0) return Results.Unauthorized();
        if (text.Trim().Length == 0) return Results.BadRequest(new { ok = false, grund = "Kein Text" });
        Geraet(konto, body["installation"]?.GetValue<string>());
        var nachricht = new JsonObject { ["text"] = text, ["zeit"] = DateTimeOffset.Now.ToString("o"), ["system"] = body["system"]?.DeepClone() };
        JsonObject? ticket;
        if (body["ticket"]?.GetValue<long>() is { } nummer)
        {
            ticket = tickets.FirstOrDefault(t => t["nummer"]!.GetValue<long>() == nummer && t["konto"]!.GetValue<string>() == konto);
            if (ticket is null) return Results.Json(new { ok = false, grund = "Ticket nicht gefunden" }, statusCode: 404);
        }
        else
        {
            ticket = new JsonObject
            {
                ["nummer"] = tickets.Count + 1L,
                ["konto"] = konto,
                ["betreff"] = body["betreff"]?.GetValue<string>() ?? "Ohne Betreff",
                ["nachrichten"] = new JsonArray(),
            };
            tickets.Add(ticket);
        }
        ticket["nachrichten"]!.AsArray().Add(nachricht);
        return Results.Json(new { ok = true, ticket });
    }
});

app.MapPost("/v1/tickets", (JsonObject body) =>
{
    lock (gate)
    {
        var konto = Konto(body);
        if (konto.Length == 0) return Results.Unauthorized();
        return Results.Json(new { tickets = tickets.Where(t => t["konto"]!.GetValue<string>() == konto).ToList() });
    }
});

app.Run();
