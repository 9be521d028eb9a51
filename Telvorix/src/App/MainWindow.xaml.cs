/*
 * Hosts the web UI in a WebView2 control and acts as its message bridge: startup arguments pick
 * the debug port and the start view, and the page loads from the bundled ui folder. Each JSON
 * message from the page is dispatched by its "cmd" field. Window actions are handled directly and
 * get no reply. Every other command is answered with an envelope holding the same id, an ok flag,
 * an error text and a result. Commands run locally, through the auth and API clients, or are
 * forwarded to the background service over IPC with per-command timeouts. Display-refresh tweaks
 * are split off from service tweaks and applied in this user session.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Telvorix.Core;

namespace Telvorix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Camel-case naming is used for both the reply envelope sent to the page and for reading the
    /// bundled tweaks.json.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Lazily filled cache of tweak ids whose apply actions include a "refresh" step; ids compare
    /// case-insensitively, so "Refresh144" and "refresh144" count as the same tweak.
    /// </summary>
    private static readonly HashSet<string> UserSessionTweaks = new(StringComparer.OrdinalIgnoreCase);

    public MainWindow()
    {
        InitializeComponent();
        // WebView2 setup needs the window's visual tree to exist, so it waits for Loaded instead
        // of running in the constructor.
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The browser profile lives under the user's local application data, separate from the
        // install folder; CreateDirectory does nothing if the folder already exists.
        var profileDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Telvorix", "WebView2");
        Directory.CreateDirectory(profileDir);

        // Der Debug-Port fuer Playwright/DevTools — NUR auf ausdruecklichen Wunsch, nie per
        // Umgebungsvariable, die jede Kind-Anwendung erbt.
        var args = Environment.GetCommandLineArgs();
        var idx = Array.FindIndex(args, a => a.Equals("--debug-port", StringComparison.OrdinalIgnoreCase));
        // The port is the argument right after "--debug-port"; if the flag is the last argument
        // there is no value and no debug port is opened.
        var debugPort = idx >= 0 && idx + 1 < args.Length ? args[idx + 1] : null;

        var options = new CoreWebView2EnvironmentOptions();
        if (debugPort is not null)
            options.AdditionalBrowserArguments = $"--remote-debugging-port={debugPort}";

        // The environment must exist before EnsureCoreWebView2Async, because the browser arguments
        // and the profile folder can only be set when it is created.
        var env = await CoreWebView2Environment.CreateAsync(null, profileDir, options);
        await Web.EnsureCoreWebView2Async(env);

        var core = Web.CoreWebView2;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDevToolsEnabled = true;
        // Clearing the disk cache makes each start fetch the current ui files; a failure here is
        // ignored so the window still opens.
        try { await core.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache); } catch { }

        // ui/ wird über eine virtuelle Domain geladen (nicht über file://) — sonst wird
        // crossorigin-Development-Output blockiert und die Seite bleibt weiß.
        var uiRoot = Path.Combine(AppContext.BaseDirectory, "ui");
        core.SetVirtualHostNameToFolderMapping("telvorix.local", uiRoot, CoreWebView2HostResourceAccessKind.Allow);
        // Subscribing before Navigate ensures no message from the page is missed once it starts
        // loading.
        core.WebMessageReceived += OnWebMessage;

        // Optional per Kommandozeile: Start-Ansicht und Assistent (z. B. für Screenshots).
        int viewIdx = Array.FindIndex(args, a => a.Equals("--view", StringComparison.OrdinalIgnoreCase));
        var startView = viewIdx >= 0 && viewIdx + 1 < args.Length ? args[viewIdx + 1] : null;
        int actIdx = Array.FindIndex(args, a => a.Equals("--act", StringComparison.OrdinalIgnoreCase));
        var startAct = actIdx >= 0 && actIdx + 1 < args.Length ? args[actIdx + 1] : null;
        var qs = new List<string>();
        if (startView is not null) qs.Add("view=" + Uri.EscapeDataString(startView));
        if (startAct is not null) qs.Add("act=" + Uri.EscapeDataString(startAct));
        // Each value is URL-escaped, so "--view tweaks --act scan" gives "?view=tweaks&act=scan",
        // and with neither flag the query is empty.
        var query = qs.Count == 0 ? "" : "?" + string.Join("&", qs);
        core.Navigate("https://telvorix.local/index.html" + query);
    }

    /// <summary>
    /// Shapes a session for the page. Initials take the first letter of at most two space-separated
    /// words, upper-cased: "mara von ost" gives "MV", a one-word name gives one letter, and an
    /// empty name gives an empty string because empty entries are dropped.
    /// </summary>
    private static object Describe(DiscordAuth.Session s) => new
    {
        id = s.Id,
        name = s.Name,
        handle = s.Handle,
        avatarUrl = s.AvatarUrl,
        plan = s.Plan,
        planSource = s.PlanSource,
        initials = new string(s.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])).ToArray()),
        joinedAt = s.SignedInAt.ToString("dd.MM.yyyy, HH:mm"),
    };

    /// <summary>
    /// The handler runs on the UI thread, so each branch can touch the window and the WebView
    /// directly; branches that await continue on the same thread before the reply is posted.
    /// </summary>
    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonNode? msg;
        try { msg = JsonNode.Parse(e.WebMessageAsJson); }
        catch { return; }
        // Text that is not valid JSON, or the literal null, is dropped without a reply, so the
        // page gets no envelope for it.
        if (msg is null) return;

        // A missing id becomes an empty string, and the page gets that empty id back in the reply.
        var id = msg["id"]?.GetValue<string>() ?? "";
        var cmd = msg["cmd"]?.GetValue<string>() ?? "";

        // Fensteraktionen bleiben hier.
        switch (cmd)
        {
            // These return before the envelope is built, so the page never gets a response for
            // window commands.
            case "window.drag": BeginDrag(); return;
            case "window.minimize": WindowState = WindowState.Minimized; return;
            case "window.maximize": WindowState = WindowState != WindowState.Maximized ? WindowState.Maximized : WindowState.Normal; return;
            case "window.close": Close(); return;
        }

        // Every branch below sets result; on failure the catch resets it to an empty object so the
        // serialized envelope always has a result field.
        bool ok = true;
        string? error = null;
        object? result = null;
        try
        {
            switch (cmd)
            {
                case "sys.info":
                    result = SystemProbe.Collect();
                    break;

                case "tweaks.catalog":
                    result = await CatalogForUi();
                    break;

                case "support.bundle":
                    // The DxDiag report is included unless the page explicitly sends withDxDiag
                    // false.
                    result = await BuildSupportBundle(msg["withDxDiag"]?.GetValue<bool>() ?? true);
                    break;

                case "tweaks.state":
                {
                    // The service's IpcResponse object becomes the result as-is, so the page sees
                    // the service's own fields inside the envelope.
                    result = await ServiceClient.SendAsync(new IpcRequest { Id = id, Cmd = "tweaks.state" });
                    break;
                }

                case "tweaks.apply":
                case "tweaks.revert":
                {
                    // A missing tweakIds array becomes an empty list, which leads to the synthetic
                    // ok response below and no service call.
                    var ids = msg["tweakIds"]?.AsArray().Select(n => n!.GetValue<string>()).ToArray() ?? Array.Empty<string>();

                    // Das Aktualisierungsziel gehört der Benutzersitzung — der Dienst hat
                    // kein Display, das angefasst werden könnte.
                    var sessionIds = ids.Where(IsUserSessionTweak).ToArray();
                    // Except also drops duplicates: with ids [a, rr, a] where rr is a refresh
                    // tweak, sessionIds is [rr] and restIds is [a].
                    var restIds = ids.Except(sessionIds).ToArray();

                    // When all requested ids are session tweaks the service is not called and an
                    // empty successful response starts the chain instead.
                    IpcResponse first;
                    if (restIds.Length > 0)
                        first = await ServiceClient.SendAsync(new IpcRequest { Id = id, Cmd = cmd, TweakIds = restIds });
                    else
                        first = new IpcResponse { Id = id, Ok = true };

                    // Each session tweak adds its own result to the same response and may replace
                    // its state lists, so the page receives one combined answer for the service
                    // and the session tweaks.
                    foreach (var sid in sessionIds)
                        first = await RunInUserSession(sid, cmd == "tweaks.apply", first);

                    result = first;
                    break;
                }

                case "shell.open":
                {
                    // Nur feste Ziele — die Oberflaeche nennt keinen Pfad und keinen Befehl.
                    var name = msg["name"]?.GetValue<string>() ?? "";
                    // The log folder is created first so Explorer opens an existing folder even
                    // before anything has been logged.
                    if (name == "logs")
                    {
                        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Telvorix");
                        Directory.CreateDirectory(folder);
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
                        result = new { opened = true };
                        break;
                    }
                    // Unknown names throw, and the catch below turns the message into the
                    // envelope's error text.
                    var target = name switch
                    {
                        "restore"          => "rstrui.exe",
                        "systemprops"      => "SystemPropertiesProtection.exe",
                        "dl.ddu"           => "https://www.wagnardsoft.com/display-driver-uninstaller-DDU-",
                        "dl.latencymon"    => "https://www.resplendence.com/latencymon",
                        "dl.occt"          => "https://www.ocbase.com/download",
                        "dl.presentmon"    => "https://github.com/GameTechDev/PresentMon/releases",
                        _                  => null,
                    } ?? throw new InvalidOperationException($"Unbekanntes Ziel: {name}");
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
                    result = new { opened = true };
                    break;
                }

                case "proc.reveal":
                {
                    // A missing pid becomes 0; any failure to read the main module is rethrown
                    // with a readable message for the page.
                    var pid = msg["pid"]?.GetValue<int>() ?? 0;
                    string path;
                    try { path = System.Diagnostics.Process.GetProcessById(pid).MainModule?.FileName ?? ""; }
                    catch (Exception ex) { throw new InvalidOperationException("Pfad nicht lesbar: " + ex.Message); }
                    // The path is checked again because a process can report an exe that has since
                    // been moved or deleted.
                    if (path.Length == 0 || !System.IO.File.Exists(path))
                        throw new InvalidOperationException("Die Exe liegt nicht mehr an diesem Pfad.");
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
                    result = new { opened = true };
                    break;
                }

                case "gpu.preference":
                {
                    // Benutzerbezogen — deshalb nicht im Dienst. Die bereits laufende Anwendung
                    // liest die Einstellung nicht neu; der Hinweis steht in der Oberfläche.
                    var pid = msg["pid"]?.GetValue<int>() ?? 0;
                    // A priority of "0" (also the default when the field is missing) removes the
                    // per-exe entry; any other value is written as "GpuPreference=<value>;" under
                    // the exe's full path.
                    var wert = msg["priority"]?.GetValue<string>() ?? "0";
                    string path;
                    try { path = System.Diagnostics.Process.GetProcessById(pid).MainModule?.FileName ?? ""; }
                    catch (Exception ex) { throw new InvalidOperationException("Pfad nicht lesbar: " + ex.Message); }
                    if (path.Length == 0) throw new InvalidOperationException("Prozess hat keinen lesbaren Pfad.");

                    using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                        @"Software\Microsoft\DirectX\UserGpuPreferences", true)!;
                    if (wert == "0") key.DeleteValue(path, throwOnMissingValue: false);
                    else             key.SetValue(path, $"GpuPreference={wert};");
                    result = new { ok = true, pfad = path };
                    break;
                }

                // The auth state is refreshed on each request; the refresh result is lower-cased
                // for the page, and session is null when no one is signed in.
                case "auth.state":
                {
                    // Die Mitgliedschaft kommt immer vom Konto — beim Start wird einmal erneuert.
                    var (s, frische) = await DiscordAuth.AuffrischenAsync();
                    result = new
                    {
                        ok = true,
                        configured = DiscordAuth.IsConfigured(),
                        configFile = DiscordAuth.ConfigFile,
                        redirectUri = DiscordAuth.RedirectUri,
                        session = s is null ? null : Describe(s),
                        zustand = frische.ToString().ToLowerInvariant(),
                    };
                    break;
                }

                case "auth.login":
                {
                    // Any login failure throws and reaches the page as the envelope's error text.
                    var session = await DiscordAuth.LoginAsync();
                    result = new { ok = true, session = Describe(session) };
                    break;
                }

                case "auth.logout":
                    DiscordAuth.Logout();
                    result = new { ok = true };
                    break;

                case "server.info":
                {
                    var url = await ApiClient.ServerUrlAsync();
                    result = new { ok = true, configured = url is not null, url };
                    break;
                }

                case "plan.token":
                {
                    var (s, _) = await DiscordAuth.AuffrischenAsync();
                    var p = await ApiClient.PlanTokenAsync(s);
                    // geraetFreigeschaltet only tells whether a license key is stored locally,
                    // independent of the token just fetched.
                    result = new
                    {
                        ok = true,
                        token = p.Token,
                        plan = p.Plan,
                        quelle = p.Quelle,
                        geraete = p.Geraete,
                        grenze = p.Grenze,
                        gueltigBis = p.GueltigBis,
                        schluesselMaskiert = p.SchluesselMaskiert,
                        geraetFreigeschaltet = ApiClient.SchluesselLaden() is not null,
                    };
                    break;
                }

                case "lizenz.einloesen":
                {
                    // A missing key is sent as an empty string; ok in the result then depends only
                    // on whether the server returned a token.
                    var key = msg["schluessel"]?.GetValue<string>() ?? "";
                    var (s, _) = await DiscordAuth.AuffrischenAsync();
                    var p = await ApiClient.LizenzEinloesenAsync(s, key);
                    result = new
                    {
                        ok = p.Token is not null,
                        token = p.Token,
                        plan = p.Plan,
                        quelle = p.Quelle,
                        geraete = p.Geraete,
                        grenze = p.Grenze,
                        gueltigBis = p.GueltigBis,
                        schluesselMaskiert = p.SchluesselMaskiert,
                        geraetFreigeschaltet = ApiClient.SchluesselLaden() is not null,
                    };
                    break;
                }

                case "lizenz.entfernen":
                    ApiClient.SchluesselLoeschen();
                    result = new { ok = true };
                    break;

                case "partner.stand":
                {
                    var (s, _) = await DiscordAuth.AuffrischenAsync();
                    // The code is optional and passed through as null when the page sends none; ok
                    // is false when the server returns no data.
                    var stand = await ApiClient.PartnerAsync(s, msg["code"]?.GetValue<string>());
                    result = new { ok = stand is not null, daten = stand };
                    break;
                }

                case "support.tickets":
                {
                    var (s, _) = await DiscordAuth.AuffrischenAsync();
                    var tickets = await ApiClient.TicketsAsync(s);
                    result = new { ok = tickets is not null, tickets };
                    break;
                }

                case "support.schreiben":
                {
                    var (s, _) = await DiscordAuth.AuffrischenAsync();
                    // System info is collected only when mitSystem is true; betreff and ticket
                    // stay null when missing, which leaves them out of the request.
                    var antwort = await ApiClient.TicketSchreibenAsync(
                        s,
                        msg["text"]?.GetValue<string>() ?? "",
                        msg["betreff"]?.GetValue<string>(),
                        msg["ticket"]?.GetValue<long?>(),
                        (msg["mitSystem"]?.GetValue<bool>() ?? false) ? SystemProbe.Collect() : null);
                    result = new { ok = antwort is not null, antwort };
                    break;
                }

                case "geraete.liste":
                case "geraete.freigeben":
                {
                    var (s, _) = await DiscordAuth.AuffrischenAsync();
                    // One branch serves both commands: the device id to release is only read for
                    // "geraete.freigeben", the list request passes null.
                    var antwort = await ApiClient.GeraeteAsync(
                        s,
                        cmd == "geraete.freigeben" ? msg["kennung"]?.GetValue<string>() : null);
                    result = new
                    {
                        ok = antwort is not null,
                        fehler = antwort is null ? "Geräteliste nicht abrufbar" : null,
                        diesesGeraet = ApiClient.DiesesGeraet(),
                        antwort,
                    };
                    break;
                }

                case "update.pruefen":
                {
                    // Without an assembly version the app treats itself as 0.0.0, so any published
                    // release counts as newer.
                    var aktuell = typeof(MainWindow).Assembly.GetName().Version ?? new Version(0, 0, 0);
                    var v = await ApiClient.VersionAsync();
                    // No published version, or one that does not parse, is reported as "nothing
                    // available" rather than as an error.
                    if (v is null || !Version.TryParse(v.Version, out var neu))
                    {
                        result = new { ok = true, verfuegbar = false, aktuell = aktuell.ToString() };
                        break;
                    }

                    // Bloße Buildnummern unterscheiden nur Nachkommastellen — verglichen wird
                    // nur, was auf dem Server wirklich veröffentlicht ist.
                    var installiert = new Version(aktuell.Major, aktuell.Minor, Math.Max(aktuell.Build, 0));
                    var verfuegbar = new Version(neu.Major, neu.Minor, Math.Max(neu.Build, 0));
                    result = new
                    {
                        ok = true,
                        verfuegbar = verfuegbar > installiert,
                        aktuell = installiert.ToString(),
                        neu = verfuegbar.ToString(),
                        groesseBytes = v.GroesseBytes,
                        hinweis = v.Hinweis,
                    };
                    break;
                }

                case "update.installieren":
                {
                    // A missing release throws, and the page gets the message as its error text.
                    var v = await ApiClient.VersionAsync()
                        ?? throw new InvalidOperationException(
                            "Es gibt gerade keine Veröffentlichung — oder der Server ist nicht erreichbar.");
                    var pfad = await ApiClient.UpdateLadenAsync(v);

                    // Ersetzen, während dieses Programm läuft: der Installierer beendet es per
                    // Neustart-Manager und richtet es danach wieder her.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "msiexec.exe",
                        Arguments = $"/i \"{pfad}\"",
                        UseShellExecute = true,
                    });
                    result = new { ok = true, installiert = true, datei = pfad };
                    // The shutdown is queued on the dispatcher with a 1.2 s delay, so the reply
                    // below is posted before the application exits.
                    _ = Dispatcher.InvokeAsync(async () =>
                    {
                        await Task.Delay(1200);
                        Application.Current.Shutdown();
                    });
                    break;
                }

                case "telemetry.install":
                {
                    // Vom Programm bei sich selbst angemeldet. Fehlt es dem Server kurzfristig,
                    // bleibt die Anwendung trotzdem ohne Angemeldung benutzbar.
                    var version = typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "0.0.0";
                    // The install report uses the stored session without refreshing it; gemeldet
                    // tells the page whether the server accepted it.
                    var os = SystemProbe.Collect().Os;
                    var gemeldet = await ApiClient.InstallationMeldenAsync(DiscordAuth.LoadSession(), os, version);
                    result = new { ok = true, gemeldet, id = ApiClient.InstallationId() };
                    break;
                }

                // Entries without a tweakId are dropped, a missing status becomes an empty string,
                // and a missing results array sends an empty list.
                case "telemetry.report":
                {
                    // Nur statische Angaben melden — diese Liste ist festgelegt, die
                    // Oberfläche kann hier nichts hineinmogeln. Pro Maßnahme nur zwei
                    // Wörter, keine Freitexte.
                    var ergebnisse = (msg["results"]?.AsArray() ?? new JsonArray())
                        .Select(n => (
                            tweakId: n?["tweakId"]?.GetValue<string>() ?? "",
                            status:  n?["status"]?.GetValue<string>() ?? ""))
                        .Where(x => x.tweakId.Length > 0)
                        .ToList();

                    var gemeldet = await ApiClient.MeldungenSendenAsync(ergebnisse);
                    result = new { ok = true, gemeldet };
                    break;
                }

                case "app.autostart":
                {
                    using var run = Microsoft.Win32.Registry.CurrentUser
                        .CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)!;
                    // applied true writes the Run entry with the current exe and "--tray", false
                    // removes it, and a missing value leaves it unchanged; aktiv always reports
                    // the entry as it is after that step.
                    var an = msg["applied"]?.GetValue<bool>();
                    if (an == true) run.SetValue("Telvorix", $"\"{Environment.ProcessPath}\" --tray");
                    else if (an == false) run.DeleteValue("Telvorix", throwOnMissingValue: false);
                    result = new { ok = true, aktiv = run.GetValue("Telvorix") is not null };
                    break;
                }

                case "display.state":
                    // Both rates are read in this session, the same place where refresh tweaks set
                    // them.
                    result = new { aktuell = Display.CurrentRefreshRate(), maximum = Display.MaxRefreshRate() };
                    break;

                case "restore.create":
                {
                    // Restore points can take long, hence the two-minute timeout. The name
                    // defaults to "Telvorix".
                    result = await ServiceClient.SendAsync(
                        new IpcRequest { Id = id, Cmd = cmd, Name = msg["name"]?.GetValue<string>() ?? "Telvorix" },
                        timeoutMs: 120_000);
                    break;
                }

                case "katalog.sync":
                {
                    // The plan token is optional and is forwarded as null when the page does not
                    // send one.
                    result = await ServiceClient.SendAsync(
                        new IpcRequest { Id = id, Cmd = cmd, PlanToken = msg["planToken"]?.GetValue<string>() },
                        timeoutMs: 30_000);
                    break;
                }

                case "net.ping":
                case "net.dns":
                {
                    result = await ServiceClient.SendAsync(
                        new IpcRequest
                        {
                            Id = id, Cmd = cmd,
                            Name = msg["name"]?.GetValue<string>(),
                            Priority = msg["priority"]?.GetValue<string>(),
                        },
                        timeoutMs: 60_000);
                    break;
                }

                case "proc.kill":
                case "proc.priority":
                case "proc.affinity":
                {
                    result = await ServiceClient.SendAsync(
                        new IpcRequest
                        {
                            Id = id, Cmd = cmd,
                            Pid = msg["pid"]?.GetValue<int>() ?? 0,
                            Priority = msg["priority"]?.GetValue<string>(),
                        },
                        timeoutMs: 30_000);
                    break;
                }

                case "cleaner.clean":
                case "debloat.remove":
                {
                    // Files go to the recycle bin unless the page sends toRecycleBin false; the
                    // five-minute timeout covers large cleanups.
                    result = await ServiceClient.SendAsync(
                        new IpcRequest
                        {
                            Id = id, Cmd = cmd,
                            Ids = msg["ids"]?.AsArray().Select(n => n!.GetValue<string>()).ToArray() ?? Array.Empty<string>(),
                            ToRecycleBin = msg["toRecycleBin"]?.GetValue<bool>() ?? true,
                        },
                        timeoutMs: 300_000);
                    break;
                }

                // Alles andere geht 1:1 an den Dienst.
                case "net.scan":
                case "net.plan":
                case "net.adapters":
                case "restore.list":
                case "cleaner.scan":
                case "proc.list":
                case "bios.info":
                case "debloat.scan":
                case "fixes.scan":
                {
                    // These commands carry no parameters beyond id and cmd, so one request shape
                    // with a three-minute timeout serves them all.
                    result = await ServiceClient.SendAsync(
                        new IpcRequest { Id = id, Cmd = cmd },
                        timeoutMs: 180_000);
                    break;
                }

                // Unknown commands still get a reply, with ok false, so the page never waits
                // without an answer.
                default:
                    ok = false;
                    error = $"Unbekannter Befehl: {cmd}";
                    result = new { };
                    break;
            }
        }
        catch (Exception ex)
        {
            // Service timeouts, server errors and the InvalidOperationExceptions thrown above all
            // end here with their message as the error text.
            ok = false;
            error = ex.Message;
            result = new { };
        }

        // The id is echoed back so the page can pair each reply with its request.
        var resp = new { id, ok, error, result };
        Web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(resp, JsonOpts));
    }

    /// Was vom Katalog in der Benutzersitzung angewendet werden muss.
    /// Ermittelt aus dem mitgelieferten Katalog: Maßnahmen mit einer Aktion vom Typ "refresh".
    private static bool IsUserSessionTweak(string id)
    {
        // The set is filled from the bundled catalog on first use; if that catalog has no refresh
        // tweaks the set stays empty and the file is read again on each call.
        if (UserSessionTweaks.Count == 0)
            foreach (var t in LoadCatalog().Where(t => t.Apply.Any(a => a.Type == "refresh")))
                UserSessionTweaks.Add(t.Id);
        return UserSessionTweaks.Contains(id);
    }

    /// Setzt die Bildwiederholrate in der Sitzung, in der die Oberfläche lebt.
    private static async Task<IpcResponse> RunInUserSession(string tweakId, bool apply, IpcResponse carry)
    {
        // Any failure becomes a "failed" result for this tweak only, so the tweaks before and
        // after it still report their own outcome.
        try
        {
            if (apply)
            {
                // Apply raises the display to its highest rate; before is kept so revert can
                // return to it.
                var before = Display.CurrentRefreshRate();
                var max = Display.MaxRefreshRate();
                // Example: at 144 Hz with a 144 Hz maximum the tweak is reported as skipped and
                // the service is not told anything.
                if (max <= before)
                {
                    carry.Results.Add(new TweakResult { TweakId = tweakId, Status = "skipped", Message = $"Läuft bereits auf {max} Hz" });
                    return carry;
                }

                Display.SetRefreshRate(max);
                // The service only records the change; the previous rate is stored as text, for
                // example "60" when going from 60 to 144 Hz.
                var marked = await ServiceClient.SendAsync(new IpcRequest { Cmd = "tweaks.mark", TweakIds = new[] { tweakId }, Applied = true, Previous = before.ToString() });
                carry.Results.Add(new TweakResult { TweakId = tweakId, Status = "applied", Message = $"{before} → {max} Hz" });
                // The result is added to carry before merging, so it stays even when the service's
                // answer replaces the state lists.
                return Merge(carry, marked);
            }
            else
            {
                // The service returns the rate stored at apply time; if it is missing, not a
                // number or 0, the display rate is left as it is, but the tweak is still marked as
                // reverted.
                var prev = await ServiceClient.SendAsync(new IpcRequest { Cmd = "tweaks.previous", TweakIds = new[] { tweakId } });
                if (int.TryParse(prev.Previous, out var before) && before > 0)
                    Display.SetRefreshRate(before);
                var marked = await ServiceClient.SendAsync(new IpcRequest { Cmd = "tweaks.mark", TweakIds = new[] { tweakId }, Applied = false });
                carry.Results.Add(new TweakResult { TweakId = tweakId, Status = "reverted" });
                return Merge(carry, marked);
            }
        }
        catch (Exception ex)
        {
            carry.Results.Add(new TweakResult { TweakId = tweakId, Status = "failed", Message = ex.Message });
            return carry;
        }
    }

    /// <summary>
    /// Only the three state lists are taken from fresh, and only when fresh has entries; carry's
    /// results and other fields are kept as they are.
    /// </summary>
    private static IpcResponse Merge(IpcResponse carry, IpcResponse fresh)
    {
        if (fresh.State.Count > 0)        carry.State = fresh.State;
        if (fresh.Satisfied.Count > 0)    carry.Satisfied = fresh.Satisfied;
        if (fresh.Unverifiable.Count > 0) carry.Unverifiable = fresh.Unverifiable;
        return carry;
    }

    /// Paket für die Fehlersuche: Systeminfo, das Tweak-Protokoll und — auf Wunsch —
    /// DxDiag. Daten werden ausschließlich lokal gebündelt.
    private static async Task<object> BuildSupportBundle(bool withDxDiag)
    {
        // The stamp has minute precision, so two bundles in the same minute share the work folder
        // and the zip name.
        var stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmm");
        var work = Path.Combine(Path.GetTempPath(), $"Telvorix-Log-{stamp}");
        Directory.CreateDirectory(work);
        var notes = new List<string>();

        // The finally block removes the temporary folder once the zip is built or an error
        // escapes.
        try
        {
            // Serialisierbare Systeminfo
            try
            {
                var info = SystemProbe.Collect();
                var json = System.Text.Json.JsonSerializer.Serialize(info, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
                });
                await File.WriteAllTextAsync(Path.Combine(work, "system.json"), json);
            }
            catch (Exception ex) { notes.Add("Systeminfo: " + ex.Message); }

            // Tweak-Protokoll (read-only aus C:\ProgramData\Telvorix)
            try
            {
                var src = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Telvorix", "applied.json");
                // A missing log is not an error; it becomes a note in the bundle.
                if (File.Exists(src)) File.Copy(src, Path.Combine(work, "applied.json"), overwrite: true);
                else notes.Add("Noch keine Tweaks angewendet — applied.json fehlt.");
            }
            catch (Exception ex) { notes.Add("Tweak-Protokoll: " + ex.Message); }

            // DxDiag (optional, braucht Zeit und schreibt direkt in die Datei)
            if (withDxDiag)
            {
                try
                {
                    var dest = Path.Combine(work, "dxdiag.txt");
                    var psi = new System.Diagnostics.ProcessStartInfo("dxdiag.exe", $"/whql:off /t \"{dest}\"")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    };
                    // Process.Start can return null, in which case no wait happens and the file
                    // check below adds the note.
                    using var proc = System.Diagnostics.Process.Start(psi);
                    if (proc is not null)
                    {
                        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(90));
                        // After 90 seconds the token ends DxDiag, so it writes no more into the
                        // folder, cancels the wait and throws. The catch below turns that into a
                        // note instead of failing the bundle.
                        using var kill = cancel.Token.Register(() => { try { proc.Kill(true); } catch { } });
                        await proc.WaitForExitAsync(cancel.Token);
                        // After DxDiag exits, the loop checks once a second for up to 30 more
                        // seconds in case the report file is not there yet.
                        for (var t = 0; t < 30 && !File.Exists(dest); t++)
                            await Task.Delay(1000);
                    }
                    if (!File.Exists(dest)) notes.Add("DxDiag hat in der Zeit nichts geschrieben.");
                }
                catch (Exception ex) { notes.Add("DxDiag: " + ex.Message); }
            }

            // The notes file exists only when something went wrong or was missing, and the same
            // notes are also returned to the page.
            if (notes.Count > 0)
                await File.WriteAllTextAsync(Path.Combine(work, "hinweise.txt"), string.Join(Environment.NewLine, notes));

            // An older zip with the same name on the desktop is deleted first because
            // CreateFromDirectory does not overwrite.
            var zip = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), $"Telvorix-Log_{stamp}.zip");
            if (File.Exists(zip)) File.Delete(zip);
            System.IO.Compression.ZipFile.CreateFromDirectory(work, zip);

            // Datei im Explorer zeigen, damit sie nicht verloren geht
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{zip}\"") { UseShellExecute = true });

            return new { ok = true, datei = zip, hinweise = notes };
        }
        finally
        {
            // Cleanup failures are ignored so they cannot hide the result or the original
            // exception.
            try { Directory.Delete(work, true); } catch { }
        }
    }

    // Den Katalog liefert der Dienst. Ist er nicht erreichbar, bleibt der mitgelieferte Stand gültig.
    private static async Task<List<Tweak>> CatalogForUi()
    {
        // Any failure to reach the service, or an empty or unsuccessful answer within 20 seconds,
        // falls back to the bundled catalog.
        try
        {
            var r = await ServiceClient.SendAsync(new IpcRequest { Id = "cat", Cmd = "tweaks.catalog" }, timeoutMs: 20000);
            if (r.Ok && r.Catalog.Count > 0) return r.Catalog;
        }
        catch { }
        return LoadCatalog();
    }

    /// <summary>
    /// Reads the catalog shipped next to the exe; used by the UI fallback and by the session-tweak
    /// lookup.
    /// </summary>
    private static List<Tweak> LoadCatalog()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "tweaks.json");
        // A missing file or a file holding the JSON null gives an empty list.
        if (!File.Exists(path)) return new();
        return JsonSerializer.Deserialize<List<Tweak>>(File.ReadAllText(path), JsonOpts) ?? new();
    }

    // ---------------------------------------------------------------- fenster

    private const int WM_NCLBUTTONDOWN = 0xA1;
    private const int HTCAPTION = 0x2;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Lets the borderless window be dragged from a UI element in the web page.
    /// </summary>
    private void BeginDrag()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // Before the window has a native handle there is nothing to move, so the request is
        // ignored.
        if (hwnd == IntPtr.Zero) return;
        ReleaseCapture();
        // Releasing capture and then sending a left-button-down on the caption makes Windows run
        // its own window-move loop as if the title bar had been grabbed.
        SendMessage(hwnd, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
    }
}
