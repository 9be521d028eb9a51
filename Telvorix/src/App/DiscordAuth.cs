/*
 * Signs a user in with Discord using OAuth2 authorization codes with PKCE. LoginAsync opens the
 * browser and waits on a local HttpListener at RedirectUri for the code. It then trades the code
 * and verifier for tokens, reads the profile from /users/@me, asks the server for the plan through
 * ApiClient.PlanTokenAsync, and saves the session for the current user with DPAPI.
 * AuffrischenAsync loads that file, refreshes the token shortly before it expires, renews the plan
 * and saves again. Without a network it keeps the stored session, and a rejected refresh deletes
 * it. The client ID is read from discord.json on every use.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Telvorix.App;

/// <summary>
/// Anmeldung mit Discord: OAuth2 mit PKCE im Browser des Nutzers, der Code kommt an
/// <see cref="RedirectUri"/> zurück. Die Sitzung liegt DPAPI-geschützt beim Nutzer, wie der
/// Lizenzschlüssel. Den Plan bestätigt der Server, nie der Client.
/// </summary>
public static class DiscordAuth
{
    /// <summary>
    /// The session is serialised camelCase with JsonOpts into the protected file. Plan stays "Free"
    /// until PlanAsync takes the server's answer.
    /// </summary>
    public sealed class Session
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Handle { get; set; } = "";
        public string? AvatarUrl { get; set; }
        public string AccessToken { get; set; } = "";
        public string? RefreshToken { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
        public DateTimeOffset SignedInAt { get; set; }
        public string Plan { get; set; } = "Free";
        public string PlanSource { get; set; } = "";
    }

    /// <summary>Wie frisch die Sitzung nach <see cref="AuffrischenAsync"/> ist.</summary>
    public enum Frische { Keine, Aufgefrischt, Offline, Abgelaufen }

    private const string Api = "https://discord.com/api";
    /// <summary>
    /// The same string serves as the listener prefix and as redirect_uri in both the authorize and
    /// the token request, so all three match.
    /// </summary>
    public const string RedirectUri = "http://127.0.0.1:53682/callback/";

    /// <summary>
    /// A timeout surfaces as TaskCanceledException, which AuffrischenAsync treats as being offline.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Telvorix");
    public static string ConfigFile => Path.Combine(Dir, "discord.json");
    private static string SessionPath => Path.Combine(Dir, "sitzung.bin");

    /// <summary>Die Client-ID der Discord-Anwendung aus <see cref="ConfigFile"/>.</summary>
    private static string? ClientId()
    {
        // Any failure gives null: a missing file, bad JSON, or a clientId that is not a string.
        // IsConfigured is then false.
        try { return JsonNode.Parse(File.ReadAllText(ConfigFile))?["clientId"]?.GetValue<string>(); }
        catch { return null; }
    }

    public static bool IsConfigured() => !string.IsNullOrWhiteSpace(ClientId());

    public static async Task<Session> LoginAsync()
    {
        var clientId = ClientId() ?? throw new InvalidOperationException($"Discord ist nicht eingerichtet — die Client-ID fehlt in {ConfigFile}.");
        // 32 random bytes become a 43-character verifier. The challenge is the base64url SHA-256
        // of its ASCII bytes, matching code_challenge_method=S256.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // The random state must come back unchanged in the callback, so a redirect that did not
        // start from this login is refused.
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));

        using var listener = new HttpListener();
        listener.Prefixes.Add(RedirectUri);
        listener.Start();
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "https://discord.com/oauth2/authorize?response_type=code&scope=identify" +
            $"&client_id={Uri.EscapeDataString(clientId)}&redirect_uri={Uri.EscapeDataString(RedirectUri)}" +
            $"&code_challenge={challenge}&code_challenge_method=S256&state={state}") { UseShellExecute = true });

        // WaitAsync throws a TimeoutException after five minutes, and the using then disposes the
        // listener.
        var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromMinutes(5));
        var query = context.Request.QueryString;
        // The check needs both a matching state and a non-empty code. A callback without a code,
        // such as a refused consent, counts as failed.
        var ok = query["state"] == state && !string.IsNullOrEmpty(query["code"]);
        var page = Encoding.UTF8.GetBytes(ok ? "Angemeldet — zurück zu Telvorix." : "Anmeldung abgebrochen.");
        context.Response.ContentType = "text/plain; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(page);
        // The page is sent before any throw, so the browser tab shows the outcome either way.
        context.Response.Close();
        if (!ok) throw new InvalidOperationException("Discord hat keinen gültigen Code zurückgegeben.");

        var token = await TokenAsync(new Dictionary<string, string>
        {
            ["client_id"] = clientId,
            ["grant_type"] = "authorization_code",
            ["code"] = query["code"]!,
            ["redirect_uri"] = RedirectUri,
            ["code_verifier"] = verifier,
        });

        using var me = new HttpRequestMessage(HttpMethod.Get, Api + "/users/@me");
        me.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token["access_token"]!.GetValue<string>());
        using var res = await Http.SendAsync(me);
        res.EnsureSuccessStatusCode();
        var user = JsonNode.Parse(await res.Content.ReadAsStringAsync())!;
        var id = user["id"]!.GetValue<string>();
        // Name prefers global_name, then username, then "". The avatar URL is built only when the
        // profile carries an avatar hash.
        var session = new Session
        {
            Id = id,
            Handle = user["username"]?.GetValue<string>() ?? "",
            Name = user["global_name"]?.GetValue<string>() ?? user["username"]?.GetValue<string>() ?? "",
            AvatarUrl = user["avatar"]?.GetValue<string>() is { } avatar ? $"https://cdn.discordapp.com/avatars/{id}/{avatar}.png" : null,
            SignedInAt = DateTimeOffset.Now,
        };
        // Take comes before PlanAsync so the plan lookup gets a session holding the fresh token.
        // Save comes last, so an exception earlier writes nothing.
        Take(session, token);
        // The result is ignored here: with the server unreachable, the session is saved with Plan
        // "Free" and an empty source.
        await PlanAsync(session);
        Save(session);
        return session;
    }

    public static Session? LoadSession()
    {
        try
        {
            if (!File.Exists(SessionPath)) return null;
            // Unprotect only succeeds for the same Windows user. Any failure, from a damaged file
            // to bad JSON, reads as being signed out.
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(SessionPath), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<Session>(bytes, JsonOpts);
        }
        catch { return null; }
    }

    public static void Logout()
    {
        try { if (File.Exists(SessionPath)) File.Delete(SessionPath); } catch { }
    }

    /// <summary>
    /// Erneuert den Discord-Zugang, wenn er abläuft, und den Plan beim Server. Ohne Netz bleibt
    /// die gemerkte Sitzung; ein Zugang, den Discord nicht mehr erneuert, ist abgelaufen.
    /// </summary>
    public static async Task<(Session? Sitzung, Frische Frische)> AuffrischenAsync()
    {
        var session = LoadSession();
        if (session is null) return (null, Frische.Keine);
        try
        {
            // A refresh starts once less than five minutes remain. For example, a token expiring
            // at 12:04 and checked at 12:00 is refreshed.
            if (session.ExpiresAt <= DateTimeOffset.Now.AddMinutes(5))
            {
                // Without a refresh token or a client ID the session cannot be renewed, so
                // Abgelaufen deletes the file.
                if (string.IsNullOrEmpty(session.RefreshToken) || ClientId() is not { } clientId) return Abgelaufen();
                JsonNode token;
                try
                {
                    token = await TokenAsync(new Dictionary<string, string>
                    {
                        ["client_id"] = clientId,
                        ["grant_type"] = "refresh_token",
                        ["refresh_token"] = session.RefreshToken,
                    });
                }
                catch (HttpRequestException ex) when (ex.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
                {
                    return Abgelaufen();
                }
                // Take keeps the old refresh token when the response brings no new one.
                Take(session, token);
            }
            // With the server unreachable, the session is returned as Offline and not saved.
            if (!await PlanAsync(session)) return (session, Frische.Offline);
            Save(session);
            return (session, Frische.Aufgefrischt);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (session, Frische.Offline);
        }
    }

    private static (Session?, Frische) Abgelaufen()
    {
        Logout();
        return (null, Frische.Abgelaufen);
    }

    /// <summary>Plan und Quelle, wie der Server sie bestätigt; false, wenn er nicht erreichbar war.</summary>
    private static async Task<bool> PlanAsync(Session session)
    {
        var plan = await ApiClient.PlanTokenAsync(session);
        // Unreachability shows as a Quelle value starting with "nicht-erreichbar", compared
        // ordinally.
        if (plan.Quelle.StartsWith("nicht-erreichbar", StringComparison.Ordinal)) return false;
        session.Plan = plan.Plan;
        session.PlanSource = plan.Quelle;
        return true;
    }

    private static async Task<JsonNode> TokenAsync(Dictionary<string, string> form)
    {
        using var res = await Http.PostAsync(Api + "/oauth2/token", new FormUrlEncodedContent(form));
        // A failure status throws HttpRequestException carrying its StatusCode, which the refresh
        // catch filters on.
        res.EnsureSuccessStatusCode();
        return JsonNode.Parse(await res.Content.ReadAsStringAsync())!;
    }

    private static void Take(Session session, JsonNode token)
    {
        session.AccessToken = token["access_token"]!.GetValue<string>();
        session.RefreshToken = token["refresh_token"]?.GetValue<string>() ?? session.RefreshToken;
        // A missing expires_in counts as 3600 seconds, so the session then expires an hour from
        // now.
        session.ExpiresAt = DateTimeOffset.Now.AddSeconds(token["expires_in"]?.GetValue<int>() ?? 3600);
    }

    private static void Save(Session session)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllBytes(SessionPath, ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(session, JsonOpts), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// This turns standard Base64 into unpadded base64url. For example, 32 bytes give 44 characters
    /// with one '=', trimmed to 43.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
