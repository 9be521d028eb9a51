using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Telvorix.Core;

namespace Telvorix.Service;

/// <summary>
/// Woher der Katalog kommt: die mitgelieferte tweaks.json oder die signierte Liste vom Server.
/// Ohne Server-Adresse oder Signierschlüssel gibt es keine Cloud.
/// </summary>
public sealed class KatalogQuelle
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// One client is shared by every instance; each request may take 20 seconds before it times
    /// out.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly ILogger<KatalogQuelle> _log;
    private readonly string? _signierschluessel;

    public string ServerUrl { get; }

    public KatalogQuelle(ILogger<KatalogQuelle> log, string? serverUrl, string? signierschluessel)
    {
        _log = log;
        // Trailing slashes are removed so that appending "/v1/katalog" never produces a double
        // slash.
        ServerUrl = (serverUrl ?? "").Trim().TrimEnd('/');
        _signierschluessel = signierschluessel;
    }

    public List<Tweak> Lokal()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "tweaks.json");
        // A missing file throws here; a file containing only null gives an empty list.
        return JsonSerializer.Deserialize<List<Tweak>>(File.ReadAllText(path), JsonOpts) ?? new();
    }

    /// <summary>
    /// Die Liste des Servers, nur wenn ihre Signatur (ECDSA P-256, SHA-256) über genau diese Bytes
    /// zum eingestellten Schlüssel passt; sonst null.
    /// </summary>
    public async Task<List<Tweak>?> VomServerAsync(string? planToken, CancellationToken ct)
    {
        // Without both a URL and a key, no request is sent at all.
        if (string.IsNullOrWhiteSpace(ServerUrl) || string.IsNullOrWhiteSpace(_signierschluessel)) return null;
        try
        {
            using var anfrage = new HttpRequestMessage(HttpMethod.Get, ServerUrl + "/v1/katalog");
            if (!string.IsNullOrWhiteSpace(planToken))
                anfrage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", planToken);
            using var antwort = await Http.SendAsync(anfrage, ct);
            if (!antwort.IsSuccessStatusCode)
            {
                _log.LogError("Server-Katalog nicht abrufbar: HTTP {Status}", (int)antwort.StatusCode);
                return null;
            }

            // The signature is checked over these raw bytes, and the same bytes are parsed
            // afterwards, so what is verified is exactly what gets used.
            var bytes = await antwort.Content.ReadAsByteArrayAsync(ct);
            var signatur = antwort.Headers.TryGetValues("X-Signatur", out var werte) ? werte.FirstOrDefault() : null;
            if (string.IsNullOrWhiteSpace(signatur))
            {
                _log.LogError("Server-Katalog kam ohne Signatur — verworfen");
                return null;
            }

            using var ecdsa = ECDsa.Create();
            // The key is base64 SubjectPublicKeyInfo; bad base64 or a bad key throws and ends up
            // in the catch below as null.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(_signierschluessel), out _);
            // This overload expects the signature as fixed-length r||s (IEEE P1363), not DER.
            if (!ecdsa.VerifyData(bytes, Convert.FromBase64String(signatur), HashAlgorithmName.SHA256))
            {
                _log.LogError("Signatur des Server-Katalogs stimmt nicht — verworfen");
                return null;
            }
            return JsonSerializer.Deserialize<List<Tweak>>(bytes, JsonOpts);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.LogError(ex, "Server-Katalog unbrauchbar");
            return null;
        }
    }
}
