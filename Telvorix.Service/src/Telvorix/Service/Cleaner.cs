using System.IO;
using Telvorix.Core;

namespace Telvorix.Service;

/// <summary>
/// Der Schredder: sucht die Ablagen, die Programme und Spiele hinterlassen,
/// und gibt sie frei.
///
/// Begriffe für die Leser: eine <b>Ablage</b> ist ein Ordner, in den zum
/// arbeiten geschrieben wird — zum Beispiel die Temp-Ordner, der Browser-Cache,
/// der Grafik-Cache eines Spiels. Alles darin ist ersetzbar: das Programm holt
/// oder baut es beim nächsten Start ohne Umweg wieder.
/// </summary>
public sealed class Cleaner
{
    private readonly ILogger<Cleaner> _log;
    public Cleaner(ILogger<Cleaner> log) => _log = log;

    /// <summary>
    /// Der Katalog. Eine neue Ablage ist hier mit gutem Gewissen einzutragen:
    /// was der nächste Programmstart sowieso neu schreibt, ist "safe".
    /// Save-Daten, Konten und Lizenzen sind tabu — ihre Ordner stehen nirgends in der Liste.
    /// </summary>
    private static IEnumerable<CleanTarget> Catalog(UserContext u)
    {
        var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var local = u.LocalAppData;
        var roaming = u.RoamingAppData;

        yield return new CleanTarget
        {
            Id = "temp.user",
            Title = "Temp-Ordner",
            Group = "windows",
            Risk = "safe",
            Description = "Die Ablage, in der jedes Programm seine Zwischendateien liegen lässt.",
            Paths = { u.Temp, System.IO.Path.Combine(win, "Temp") },
        };

        yield return new CleanTarget
        {
            Id = "win.prefetch",
            Title = "Prefetch",
            Group = "windows",
            Risk = "safe",
            Description = "Wird beim nächsten Start der Programme neu aufgebaut.",
            Paths = { System.IO.Path.Combine(win, "Prefetch") },
        };

        yield return new CleanTarget
        {
            Id = "win.update",
            Title = "Windows-Update-Reste",
            Group = "windows",
            Risk = "safe",
            Description = "Bereits installierte Update-Pakete in SoftwareDistribution\\Download.",
            Paths = { System.IO.Path.Combine(win, "SoftwareDistribution", "Download") },
        };

        yield return new CleanTarget
        {
            Id = "win.wer",
            Title = "Fehlerberichte",
            Group = "windows",
            Risk = "safe",
            Description = "Abgelegte Absturzberichte, die nie jemand abholt.",
            Paths = { System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "WER") },
        };

        yield return new CleanTarget
        {
            Id = "gpu.shadercache",
            Title = "GPU-Shader-Cache",
            Group = "spiel",
            // Bewusst kein „sicher": direkt nach dem Löschen kostet der
            // Neuaufbau in den ersten Minuten Ruckler.
            Risk = "check",
            Description = "Wird neu aufgebaut: die ersten Minuten nach dem Löschen ruckelt es stärker. Nur nach einem Treiber- oder Spiel-Patch sinnvoll.",
            DefaultOn = false,
            Paths =
            {
                System.IO.Path.Combine(local, "D3DSCache"),
                System.IO.Path.Combine(local, "NVIDIA", "DXCache"),
                System.IO.Path.Combine(local, "NVIDIA", "GLCache"),
                System.IO.Path.Combine(local, "AMD", "DxCache"),
            },
        };

        yield return new CleanTarget
        {
            Id = "fortnite.cache",
            Title = "Fortnite — Cache & Logs",
            Group = "spiel",
            Risk = "safe",
            Description = "Shader-Cache, Protokolle und Absturzberichte des Spiels.",
            Paths =
            {
                System.IO.Path.Combine(local, "FortniteGame", "Saved", "D3DSCache"),
                System.IO.Path.Combine(local, "FortniteGame", "Saved", "Logs"),
                System.IO.Path.Combine(local, "FortniteGame", "Saved", "Crashes"),
            },
        };

        yield return new CleanTarget
        {
            Id = "fortnite.demos",
            Title = "Fortnite — Replays",
            Group = "spiel",
            Risk = "check",
            Description = "Deine eigenen Aufnahmen. Weg ist weg.",
            DefaultOn = false,
            Paths = { System.IO.Path.Combine(local, "FortniteGame", "Saved", "Demos") },
        };

        yield return new CleanTarget
        {
            Id = "epic.webcache",
            Title = "Epic-Launcher Web-Cache",
            Group = "spiel",
            Risk = "safe",
            Description = "Der Launcher baut ihn beim nächsten Start neu auf.",
            Paths =
            {
                System.IO.Path.Combine(local, "EpicGamesLauncher", "Saved", "webcache"),
                System.IO.Path.Combine(local, "EpicGamesLauncher", "Saved", "webcache_4147"),
                System.IO.Path.Combine(local, "EpicGamesLauncher", "Saved", "webcache_4430"),
                System.IO.Path.Combine(local, "EpicGamesLauncher", "Saved", "Logs"),
            },
        };

        yield return new CleanTarget
        {
            Id = "discord.cache",
            Title = "Discord-Cache",
            Group = "apps",
            Risk = "safe",
            Description = "Cache, Code Cache und GPUCache. Login und Verlauf bleiben.",
            Paths =
            {
                System.IO.Path.Combine(roaming, "discord", "Cache"),
                System.IO.Path.Combine(roaming, "discord", "Code Cache"),
                System.IO.Path.Combine(roaming, "discord", "GPUCache"),
            },
        };

        yield return new CleanTarget
        {
            Id = "browser.cache",
            Title = "Browser-Cache",
            Group = "apps",
            Risk = "safe",
            Description = "Chrome, Edge und Firefox. Logins, Lesezeichen und Verlauf bleiben unberührt.",
            Paths =
            {
                System.IO.Path.Combine(local, "Google", "Chrome", "User Data", "Default", "Cache"),
                System.IO.Path.Combine(local, "Microsoft", "Edge", "User Data", "Default", "Cache"),
                System.IO.Path.Combine(local, "Mozilla", "Firefox", "Profiles"),
            },
        };

        yield return new CleanTarget
        {
            Id = "win.thumbs",
            Title = "Miniaturansichten-Cache",
            Group = "windows",
            Risk = "safe",
            Description = "Explorer baut die Vorschaubilder bei Bedarf neu auf.",
            Paths = { System.IO.Path.Combine(local, "Microsoft", "Windows", "Explorer") },
        };
    }

    /// <summary>Wie voll die Ablagen sind. Reines Ablesen.</summary>
    public List<CleanTarget> Scan()
    {
        var u = UserContext.Resolve();
        var found = new List<CleanTarget>();
        foreach (var t in Catalog(u))
        {
            long size = 0;
            int count = 0;
            foreach (var path in t.Paths)
            {
                // Missing folders are skipped, so programs that are not installed add nothing.
                if (!Directory.Exists(path)) continue;
                var (s, c) = Measure(path, t.Id);
                size += s;
                count += c;
            }
            t.SizeBytes = size;
            t.FileCount = count;
            // Targets with no files are left out of the report; Clean still looks them up by id in
            // the catalog.
            if (count > 0) found.Add(t);
        }

        // Papierkorb: gezählt wird nebenbei. Gelöscht wird er nur auf Wunsch
        // und immer endgültig — SHEmptyRecycleBin nimmt nichts zurück.
        var (rs, rc) = RecycleBin.Query();
        // The recycle bin is listed only when it holds items and is never preselected.
        if (rc > 0)
            found.Add(new CleanTarget
            {
                Id = "win.recyclebin",
                Title = "Papierkorb",
                Group = "windows",
                Risk = "permanent",
                Description = "Wird endgültig gelöscht — kein Zurück.",
                SizeBytes = rs,
                FileCount = rc,
                DefaultOn = false,
            });

        // Largest first; ties keep catalog order because the sort is stable.
        return found.OrderByDescending(t => t.SizeBytes).ToList();
    }

    /// <summary>Gibt die gemeldeten Ablagen frei. Liefert, wie viele Bytes es wurden.</summary>
    public (long FreedBytes, List<string> Failed) Clean(IEnumerable<string> ids, bool toRecycleBin)
    {
        var u = UserContext.Resolve();
        // Ids compare without case, and duplicates collapse, so a target is never cleaned twice.
        var wanted = ids.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var failed = new List<string>();
        long freed = 0;

        // The recycle bin is handled before the catalog, so files moved there in this same run are
        // not emptied at once.
        if (wanted.Contains("win.recyclebin"))
        {
            var (rs, rc) = RecycleBin.Query();
            if (rc > 0)
            {
                // Freed bytes come from the query just before; an empty that the shell refuses
                // throws, so it counts nothing and is listed as failed.
                try { RecycleBin.Empty(); freed += rs; }
                catch (Exception e) { failed.Add("Papierkorb: " + e.Message); }
            }
        }

        // Only catalog entries are cleaned, so an unknown or forged id matches nothing and deletes
        // nothing.
        foreach (var target in Catalog(u).Where(t => wanted.Contains(t.Id)))
        {
            foreach (var path in target.Paths)
            {
                if (!Directory.Exists(path)) continue;
                // Je Datei weitermachen: eine gesperrte Datei darf
                // nicht die ganze restliche Ablage stoppen.
                foreach (var file in EnumerateFiles(path, target.Id))
                {
                    try
                    {
                        // The size is read before deleting, because afterwards the file is gone
                        // and FileInfo would throw.
                        var size = new FileInfo(file).Length;
                        if (toRecycleBin) RecycleBin.Delete(file);
                        else File.Delete(file);
                        // Only reached when the delete did not throw, so locked files never count
                        // as freed.
                        freed += size;
                    }
                    catch { /* in Benutzung — beim nächsten Durchlauf */ }
                }
                // Leere Ordner mitnehmen, damit der Katalog beim nächsten Scan
                // nicht auf Karteileichen stolpert.
                TryRemoveEmptyDirs(path);
            }
        }

        // Integer division rounds down; 1,572,864 bytes log as 1 MB and anything under 1 MB logs
        // as 0.
        _log.LogInformation("Cleaner: {Mb} MB freigegeben", freed / 1024 / 1024);
        return (freed, failed);
    }

    /// <summary>
    /// Was in der Ablage zählt. Bei den gemischten Ablagen (Explorer mit den
    /// Miniaturansichten, Firefox-Profile) verengt der ID-Abgleich das Feld,
    /// sonst liefe jede künftige Erweiterung ungefragt mit.
    /// </summary>
    private static IEnumerable<string> EnumerateFiles(string path, string targetId)
    {
        try
        {
            // For the thumbnail target only files matching *cache*.db in the top folder count, so
            // other data in the Explorer folder stays.
            if (targetId == "win.thumbs")
                return Directory.EnumerateFiles(path, "*cache*.db", SearchOption.TopDirectoryOnly);
            // Firefox legt jedes Profil in einen Unterordner — der Cache liegt
            // in jedem unter cache2, nicht direkt im Profile-Ordner.
            if (path.Contains("Mozilla\\Firefox\\Profiles", StringComparison.OrdinalIgnoreCase))
                return Directory.EnumerateDirectories(path).Select(p => System.IO.Path.Combine(p, "cache2"))
                    .Where(Directory.Exists)
                    .SelectMany(p => Directory.EnumerateFiles(p, "*", AlleUnterordner));

            // Enumeration is lazy, so a subfolder is only opened in the caller's loop; one that
            // may not be read is skipped there by the options instead of ending the walk.
            return Directory.EnumerateFiles(path, "*", AlleUnterordner);
        }
        catch { return Enumerable.Empty<string>(); }
    }

    /// <summary>Alle Unterordner, auch versteckte und Systemdateien, wie SearchOption.AllDirectories.</summary>
    private static readonly EnumerationOptions AlleUnterordner = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = 0,
    };

    private static (long Bytes, int Count) Measure(string path, string targetId)
    {
        long bytes = 0;
        int count = 0;
        foreach (var f in EnumerateFiles(path, targetId))
        {
            try { bytes += new FileInfo(f).Length; count++; }
            catch { /* verschwunden oder gesperrt — nicht weiter ins Gewicht */ }
        }
        return (bytes, count);
    }

    private static void TryRemoveEmptyDirs(string root)
    {
        try
        {
            // Reversed so the deepest folders come first; a parent empties only after its children
            // are gone, so one pass removes whole empty chains.
            foreach (var d in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories).Reverse())
            {
                // Only truly empty folders go, so files that could not be deleted keep their
                // folders.
                try { if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); }
                catch { }
            }
        }
        catch { }
    }
}

/// <summary>
/// Papierkorb über <c>shell32</c>.
/// </summary>
internal static class RecycleBin
{
    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? rootPath, ref SHQUERYRBINFO info);

    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? rootPath, uint flags);

    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT fileOp);

    private const uint SHERB_NOCONFIRMATION = 0x1, SHERB_NOPROGRESSUI = 0x2, SHERB_NOSOUND = 0x4;
    private const uint FO_DELETE = 0x3;
    private const ushort FOF_SILENT = 0x4, FOF_NOCONFIRMATION = 0x10, FOF_ALLOWUNDO = 0x40, FOF_NOERRORUI = 0x400;

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct SHQUERYRBINFO { public int cbSize; public long i64Size; public long i64NumItems; }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    public static (long Bytes, int Count) Query()
    {
        // cbSize has to be set to the struct size before the call, or the shell rejects the
        // request.
        var info = new SHQUERYRBINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<SHQUERYRBINFO>() };
        // A nonzero result is a failure and reads as an empty bin; the item count is narrowed to
        // int and would wrap above int.MaxValue.
        return SHQueryRecycleBin(null, ref info) != 0 ? (0, 0) : (info.i64Size, (int)info.i64NumItems);
    }

    /// <summary>
    /// All three flags keep the call silent, since a service has no desktop to show a prompt,
    /// progress or sound on.
    /// </summary>
    public static void Empty()
    {
        var rc = SHEmptyRecycleBin(IntPtr.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND);
        if (rc != 0) throw new IOException($"Papierkorb-Leeren schlug fehl (Code {rc})");
    }

    public static void Delete(string path)
    {
        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            pFrom = path + "\0\0",  // pFrom ist „double-null terminiert" — eins reicht nicht
            fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_NOERRORUI | FOF_SILENT),
        };
        var rc = SHFileOperation(ref op);
        // A nonzero code becomes an exception, so Clean skips the file and adds no bytes.
        if (rc != 0) throw new IOException($"Papierkorb-Löschen schlug fehl (Code {rc})");
    }
}
