using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Telvorix.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Telvorix.Service;

public sealed class TweakEngine
{
    private readonly ILogger<TweakEngine> _log;
    private readonly TweakProbe _probe;
    private readonly KatalogQuelle _quelle;

    private readonly string _dataDir;
    private readonly string _statePath;
    private List<Tweak> _tweaks;

    public List<Tweak> Katalog => _tweaks;
    public string ServerUrl => _quelle.ServerUrl;
    public string KatalogHerkunft { get; private set; } = "lokal";
    private List<TweakSnapshot> _applied;

    public TweakEngine(ILogger<TweakEngine> log, TweakProbe probe, KatalogQuelle quelle)
    {
        _log = log;
        _probe = probe;
        _quelle = quelle;
        _dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Telvorix");
        Directory.CreateDirectory(_dataDir);
        _statePath = Path.Combine(_dataDir, "applied.json");
        _tweaks = Vetted(_quelle.Lokal());
        // The state is loaded after the catalogue. Snapshots whose tweak is no longer in the
        // catalogue are kept but are skipped by RestoreHeldState.
        _applied = LoadState();
    }

    /// The server's list has to pass the same inspection as the local one
    /// before it is trusted — the client checks the *shape* of what it is
    /// about to set, never only the signature around it.
    public async Task<string> KatalogAktualisierenAsync(string? planToken, CancellationToken ct = default)
    {
        var vom = await _quelle.VomServerAsync(planToken, ct);
        if (vom == null)
        {
            KatalogHerkunft = "lokal";
            return $"Lokaler Katalog bleibt: {_tweaks.Count} Tweaks";
        }

        // A server list passes the same Vetted checks as the local file, and rows that fail are
        // dropped individually.
        var geprueft = Vetted(vom);
        // If no row survives, the list already in use is kept, and the origin is reported as
        // "lokal".
        if (geprueft.Count == 0)
        {
            _log.LogError("Server-Katalog war signiert, aber keiner seiner Tweaks hielt der Prüfung stand — lokale Datei bleibt");
            KatalogHerkunft = "lokal";
            return $"Lokaler Katalog bleibt: {_tweaks.Count} Tweaks";
        }

        _tweaks = geprueft;
        KatalogHerkunft = "server";
        return $"Katalog vom Server: {_tweaks.Count} Tweaks";
    }
    
    // ── Catalogue inspection ─────────────────────────────────────────
    //
    // A catalogue can still carry an inconsistent row — a half-filled action,
    // a kind this client does not act on. Sorting the row out beats refusing
    // the whole catalogue: everything else keeps working.

    /// The tweaks the client is allowed to act on, plus a written account of
    /// every row it refused and why.
    private List<Tweak> Vetted(List<Tweak> all)
    {
        var ok = new List<Tweak>();
        // Ids are compared without regard to case. "Foo" and "foo" count as a duplicate, and the
        // later row is dropped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in all)
        {
            var problem = Problem(t, seen);
            if (problem != null)
            {
                _log.LogError("Tweak {Id} aussortiert: {Problem}",
                    string.IsNullOrWhiteSpace(t.Id) ? "(ohne Kennung)" : t.Id, problem);
                continue;
            }
            // An id is marked as seen only for rows that were accepted. A rejected row does not
            // block a later row with the same id.
            seen.Add(t.Id);
            ok.Add(t);
        }

        // Any difference between the counts means at least one row was dropped.
        if (ok.Count != all.Count)
            _log.LogError("{Bad} von {Total} Tweaks waren fehlerhaft", all.Count - ok.Count, all.Count);
        else
            _log.LogInformation("Katalog geladen: {Count} Tweaks, keine Beanstandung", ok.Count);

        return ok;
    }

    /// Why a tweak cannot be acted on, or null: each row needs an id of its own,
    /// a title, at least one action, and every field its action types require.
    private static string? Problem(Tweak t, HashSet<string> seen)
    {
        if (string.IsNullOrWhiteSpace(t.Id)) return "keine Kennung";
        if (seen.Contains(t.Id)) return "Kennung kommt doppelt vor";
        if (string.IsNullOrWhiteSpace(t.Title)) return "kein Titel";
        if (t.Apply.Count == 0) return "keine Aktionen";

        foreach (var a in t.Apply)
        {
            var gap = a.Type switch
            {
                "registry" => Missing(("hive", a.Hive), ("key", a.Key), ("name", a.Name),
                    ("kind", a.Kind), ("value", a.Value)),
                "powercfg" => Missing(("args", a.Args)),
                "service" => Missing(("name", a.Name), ("value", a.Value)),
                "schtask" => Missing(("name", a.Name), ("value", a.Value)),
                "timerres" => a.Ms == null || a.Ms <= 0 ? "ms" : null,
                "refresh" => null,
                _ => $"unbekannter Aktionstyp „{a.Type}\""
            };
            if (gap != null) return gap;

            // Only HKLM and HKCU are accepted, because OpenKey knows no other hive. Passing this
            // check guarantees that registry actions reach OpenKey with a hive set.
            if (a.Type == "registry" && a.Hive is not null)
                if (!a.Hive.Equals("HKLM", StringComparison.OrdinalIgnoreCase) &&
                    !a.Hive.Equals("HKCU", StringComparison.OrdinalIgnoreCase))
                    return $"unbekannter Hive „{a.Hive}\"";
        }
        return null;
    }

    /// What was *written*, not what the tweak is worth — so a changed sheet is noticed.
    private static string HashOf(Tweak t)
    {
        // Every action field that affects what gets written is part of the summary. Changing any
        // of them, or the order of the actions, changes the fingerprint.
        var summary = string.Join("\n", t.Apply.Select(a =>
            $"{a.Type}|{a.Hive}|{a.Key}|{a.Name}|{a.Kind}|{a.Value}|{a.Where}|{a.Args}|{a.Ms}"));
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(summary));
        // Only the first 16 hex characters are kept, which is 64 bits of the SHA-256. That is
        // enough to notice that an action list was edited.
        return Convert.ToHexString(bytes)[..16];
    }

    private static string? Missing(params (string Field, string? Value)[] felder)
    {
        var leer = felder.Where(f => string.IsNullOrWhiteSpace(f.Value)).Select(f => f.Field).ToList();
        return leer.Count > 0 ? "fehlendes Feld: " + string.Join(", ", leer) : null;
    }
    
    private string TempPath => _statePath + ".tmp";
    private string BackupPath => _statePath + ".bak";
    
    /// Whether a state file was found but could not be read even from the backup.
    /// The UI offers a way out in that case instead of silently starting over.
    public bool StateLost { get; private set; }

    private List<TweakSnapshot> LoadState()
    {
        var anyFile = false;
        foreach (var path in new[] { _statePath, BackupPath })
        {
            if (!File.Exists(path)) continue;
            anyFile = true;
            try
            {
                var parsed = JsonSerializer.Deserialize<List<TweakSnapshot>>(File.ReadAllText(path), JsonOpts);
                // A file that deserializes to null counts as unusable, and the backup is tried
                // next.
                if (parsed == null) continue;
                if (path == BackupPath)
                    _log.LogWarning("Zustandsdatei unlesbar — die Sicherung mit {Count} Einträgen wurde genommen", parsed.Count);
                return parsed;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Zustandsdatei {Path} unlesbar", path);
            }
        }

        // StateLost is set only when a file existed and none could be read. A first run with no
        // files starts empty without raising it.
        StateLost = anyFile;
        if (anyFile) _log.LogError("Weder Zustandsdatei noch Sicherung lesbar — bisherige Rücknahmedaten sind verloren");
        return new List<TweakSnapshot>();
    }

    private void SaveState()
    {
        var text = JsonSerializer.Serialize(_applied, JsonOpts);
        try
        {
            // The new state is written to a temp file first. A crash during the write leaves
            // applied.json untouched.
            File.WriteAllText(TempPath, text);
            if (File.Exists(_statePath))
                File.Replace(TempPath, _statePath, BackupPath);
            else
                File.Move(TempPath, _statePath);
            StateLost = false;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Zustand konnte nicht gespeichert werden");
            // The exception is rethrown so that callers do not report success for a change whose
            // undo data was never stored.
            throw;
        }
    }
    
    public Dictionary<string, string> GetNotApplicable()
    {
        var dict = new Dictionary<string, string>();
        foreach (var tweak in _tweaks)
        {
            var grund = SystemFacts.WhyNotApplicable(tweak);
            if (grund is not null) dict[tweak.Id] = grund;
        }
        return dict;
    }
    
    public Dictionary<string, bool> GetState()
        => _tweaks.ToDictionary(t => t.Id, t => _applied.Any(s => s.TweakId == t.Id));

    /// Says for a whole catalogue at once whether each row really holds —
    /// and which rows could not be checked at all.
    ///
    /// The page needs both answers: what the switch shows and which rows
    /// deserve the shield. They are kept apart on purpose, so that a check
    /// the probe refused is not reported as “fell back”.
    public (Dictionary<string, bool> Liegt, List<string> NichtGeprueft) GetSatisfied()
    {
        var liegt = new Dictionary<string, bool>();
        var nichtGeprueft = new List<string>();
        foreach (var tweak in _tweaks)
        {
            var ergebnis = _probe.IsSatisfied(tweak);
            if (ergebnis == null)
            {
                nichtGeprueft.Add(tweak.Id);
                // When the probe cannot check a tweak, the switch falls back to whether a record
                // exists. The tweak is also listed separately, so the page can mark it as not
                // checked.
                liegt[tweak.Id] = _applied.Any(s => s.TweakId == tweak.Id);
                continue;
            }
            liegt[tweak.Id] = ergebnis.Value;
        }
        return (liegt, nichtGeprueft);
    }
    
    public void Mark(IEnumerable<string> ids, bool applied, string? previous)
    {
        foreach (var id in ids)
        {
            var tweak = _tweaks.FirstOrDefault(t => t.Id == id);
            if (tweak == null) continue;

            // Any existing record is removed first, so each id has at most one snapshot, whether
            // the tweak is being marked on or off.
            _applied.RemoveAll(s => s.TweakId == id);
            if (applied)
            {
                // The part that survives a closed app is only what cannot be
                // read back later. Everything else is re-read from the
                // machine when the tweak is finally taken off.
                _applied.Add(new TweakSnapshot
                {
                    TweakId = id,
                    AppliedAt = DateTimeOffset.Now,
                    Previous = tweak.Apply.Where(a => a.Type == "refresh")
                        .Select(_ => new PreviousValue { Type = "refresh", Value = previous })
                        .ToList()
                });
            }
        }

        SaveState();
        _log.LogInformation("Zustand von {Count} Tweaks aus der Nutzersitzung übernommen", ids.Count());
    }

    /// The first value recorded for a tweak before it was applied.
    public string? GetPreviousValue(string tweakId)
    {
        var snap = _applied.FirstOrDefault(s => s.TweakId == tweakId);
        // This returns the value of the first entry only. For records written by Mark, that entry
        // is a refresh rate.
        return snap?.Previous.FirstOrDefault()?.Value;
    }
    
    /// Timer resolution is owned by the process that asked for it, and this one
    /// is gone the moment the service restarts. One that has been asked for
    /// again is asked for again now.
    public void RestoreHeldState()
    {
        foreach (var snap in _applied)
        {
            // Snapshots whose tweak has left the catalogue are skipped, because their timer values
            // are unknown.
            var tweak = _tweaks.FirstOrDefault(t => t.Id == snap.TweakId);
            if (tweak is null) continue;
            foreach (var a in tweak.Apply.Where(a => a.Type == "timerres"))
                TimerResolution.Set(a.Ms ?? 0.5);
        }
    }

    // ── Apply ────────────────────────────────────────

    public List<TweakResult> Apply(IEnumerable<string> ids)
    {
        var results = new List<TweakResult>();

        foreach (var id in ids)
        {
            var tweak = _tweaks.FirstOrDefault(t => t.Id == id);
            if (tweak == null)
            {
                results.Add(new TweakResult { TweakId = id, Status = "failed", Message = "Unbekannter Tweak" });
                continue;
            }

            // Missing capability is a skip, not a failure, and it is never
            // touched so a later revert cannot undo what it never changed.
            var warum = SystemFacts.WhyNotApplicable(tweak);
            // A tweak that does not apply is reported before any record is looked at. Its existing
            // snapshot, if any, stays untouched.
            if (warum != null)
            {
                results.Add(new TweakResult { TweakId = id, Status = "skipped", Message = warum });
                _log.LogInformation("Tweak {Id} passt nicht: {Grund}", id, warum);
                continue;
            }

            var prior = _applied.FirstOrDefault(s => s.TweakId == id);
            // A record written for a different form of the tweak is rolled back
            // first; a record without a fingerprint counts as the current form.
            var stale = prior != null && prior.ActionsHash.Length > 0 && prior.ActionsHash != HashOf(tweak);
            // A probe that cannot answer (null) is taken as "holds" here. A recorded, current
            // tweak is therefore skipped rather than rolled back and reapplied just because it
            // could not be checked.
            if (prior != null && !stale && (_probe.IsSatisfied(tweak) ?? true))
            {
                results.Add(new TweakResult { TweakId = id, Status = "skipped", Message = "Bereits angewendet" });
                continue;
            }

            // At this point the record is either stale or no longer satisfied. The old values go
            // back first, so the capture below reads the machine as it was without the tweak.
            if (prior != null)
            {
                var rest = RollBack(prior);
                // The old record is dropped, in the state file too, even when parts of its
                // rollback failed. Those leftovers are only logged, and the fresh snapshot
                // replaces the record.
                _applied.Remove(prior);
                SaveState();
                _log.LogWarning("Tweak {Id} war vermerkt, {Grund} — erst zurückgerollt, dann neu angewendet",
                    id, stale ? "stammt aber aus einer älteren Fassung" : "liegt aber nicht an");
                if (rest.Count > 0)
                    _log.LogWarning("Beim Zurückrollen der alten Fassung von {Id} blieb etwas offen: {Reste}",
                        id, string.Join("; ", rest));
            }

            // "What was here before" is read off the machine while applying,
            // one action at a time — never from an earlier record of it.
            var snapshot = new TweakSnapshot { TweakId = id, AppliedAt = DateTimeOffset.Now, ActionsHash = HashOf(tweak) };
            try
            {
                var problems = new List<string>();
                var actions = TweakActions.Expand(tweak.Apply);
                if (actions.Count == 0)
                {
                    // Leaving here means no snapshot is added and nothing is saved, so the tweak
                    // stays unrecorded.
                    results.Add(new TweakResult { TweakId = id, Status = "skipped", Message = "Auf diesem System gibt es dafür nichts zu setzen" });
                    continue;
                }
                foreach (var action in actions)
                {
                    // Each action is captured just before it runs. If an action throws, the
                    // snapshot already holds its prior value along with those of every earlier
                    // action, so RollBack can cover all of them.
                    snapshot.Previous.Add(Capture(action));
                    var fehler = Execute(action);
                    if (fehler != null) problems.Add(fehler);
                }

                // Counted as skipped only when every action came back with a skip text. A single
                // action that was carried out is enough for the tweak to be recorded, so that the
                // one change it made can be undone.
                var uebersprungen = problems.Count == actions.Count && problems.Count > 0;
                if (!uebersprungen)
                {
                    // Written down before the proof, so a proof the machine
                    // refuses to give still leaves a record to come back from.
                    _applied.Add(snapshot);
                    SaveState();
                }

                var verifiziert = uebersprungen ? null : _probe.IsSatisfied(tweak);
                var status = uebersprungen ? "skipped" : verifiziert == false ? "unconfirmed" : "applied";
                if (verifiziert == false) problems.Add("gesetzt, aber der Zielzustand liegt danach nicht an");
                results.Add(new TweakResult
                {
                    TweakId = id,
                    Status = status,
                    Message = problems.Count > 0 ? string.Join("; ", problems) : null
                });
                if (verifiziert == false)
                    _log.LogWarning("Tweak {Id} gesetzt, aber nicht bestätigt", id);
                else
                    _log.LogInformation("Tweak {Id} {What}", id, uebersprungen ? "übersprungen" : "angewendet");
            }
            catch (Exception ex)
            {
                // Whatever was already set here goes back again, so a refused
                // action cannot leave the tweak half applied. Once all of it is back, a
                // snapshot already written down leaves the list and the file again.
                var rest = RollBack(snapshot);
                if (rest.Count == 0 && _applied.Remove(snapshot))
                    try { SaveState(); } catch { /* SaveState has logged it */ }
                var msg = rest.Count == 0
                    ? ex.Message
                    : $"{ex.Message} — und die Rücknahme blieb unvollständig: {string.Join("; ", rest)}";
                results.Add(new TweakResult { TweakId = id, Status = "failed", Message = msg });
                _log.LogError(ex, "Tweak {Id} fehlgeschlagen", id);
            }
        }

        return results;
    }

    public List<TweakResult> Revert(IEnumerable<string> ids)
    {
        var results = new List<TweakResult>();

        foreach (var id in ids)
        {
            var snap = _applied.FirstOrDefault(s => s.TweakId == id);
            if (snap == null)
            {
                results.Add(new TweakResult { TweakId = id, Status = "skipped", Message = "Nicht angewendet" });
                continue;
            }

            try
            {
                var rest = RollBack(snap);
                if (rest.Count > 0)
                {
                    results.Add(new TweakResult
                    {
                        TweakId = id, Status = "failed",
                        Message = "Nur teilweise zurückgenommen: " + string.Join("; ", rest)
                    });
                    // The snapshot stays in _applied and on disk, so a later Revert can try the
                    // remaining values again.
                    continue;
                }
                _applied.Remove(snap);
                SaveState();
                // A zero delta takes nothing off and the probed setting is still where
                // the tweak left it; the page has to hear a no rather than a yes.
                var noch = _tweaks.FirstOrDefault(t => t.Id == id) is { } t2 && (_probe.IsSatisfied(t2) ?? false);
                results.Add(new TweakResult
                {
                    TweakId = id, Status = noch ? "unconfirmed" : "reverted",
                    Message = noch ? "zurückgenommen, aber der Zielzustand liegt weiterhin an" : null
                });
                if (noch)
                    _log.LogWarning("Tweak {Id} zurückgenommen, Zielzustand liegt trotzdem an", id);
                else
                    _log.LogInformation("Tweak {Id} zurückgenommen", id);
            }
            catch (Exception ex)
            {
                results.Add(new TweakResult { TweakId = id, Status = "failed", Message = ex.Message });
                _log.LogError(ex, "Zurückrollen von {Id} fehlgeschlagen", id);
            }
        }

        return results;
    }
    
    // ── Roll back ─────────────────────────────────────

    /// Puts every value back the way it was when the tweak was applied.
    /// In reverse order, so nested values are restored before parents.
    /// A thing that could not be put back is reported, not swallowed —
    /// the state file still lists it, so a later revert can try again.
    private List<string> RollBack(TweakSnapshot snapshot)
    {
        var problems = new List<string>();
        // Rollback runs in reverse order. If two actions touch the same value, the value captured
        // first, which is the one from before the tweak, is written last and wins.
        foreach (var prev in snapshot.Previous.AsEnumerable().Reverse())
        {
            try { RollBackOne(prev); }
            catch (Exception ex)
            {
                problems.Add($"{prev.Type} {prev.Name ?? prev.Key}: {ex.Message}");
                _log.LogError(ex, "Teil-Rücknahme fehlgeschlagen: {Type} {Name}", prev.Type, prev.Name ?? prev.Key);
            }
        }
        return problems;
    }

    private void RollBackOne(PreviousValue prev)
    {
        switch (prev.Type)
        {
            case "registry":
                using (var key = OpenKey(prev.Hive, prev.Key, write: true))
                {
                    if (key == null) return;
                    if (prev.Value == null)
                        key.DeleteValue(prev.Name, throwOnMissingValue: false);
                    else
                        WriteValue(key, prev.Name, prev.Kind, prev.Value);
                }
                // When the key did not exist before the tweak, the keys the tweak created are
                // pruned again. They are only removed if they are empty.
                if (!prev.KeyExisted)
                    RemoveEmptyKeys(prev.Hive, prev.Key);
                break;

            case "powercfg":
                if (string.IsNullOrWhiteSpace(prev.Value)) break;
                RunPowerCfg($"/setactive {prev.Value}");
                break;
            
            case "powercfg.value":
                // One index, the one it held before. It is re-applied on the
                // scheme it was read from, and that scheme is only switched to
                // while it is the active one — a scheme that was not active is
                // written to and left alone.
                if (string.IsNullOrWhiteSpace(prev.Value)) break;
                // For "powercfg.value", the Hive field holds the scheme GUID captured in
                // CapturePowerCfg, not a registry hive.
                var wohin = string.IsNullOrWhiteSpace(prev.Hive) ? "scheme_current" : prev.Hive;
                RunPowerCfg($"/setacvalueindex {wohin} {prev.Name} {prev.Value}");
                // "/setactive" is re-issued only when the write went to the active plan, so that
                // the change takes effect now.
                if (wohin == "scheme_current" || wohin == GetActiveScheme())
                    RunPowerCfg("/setactive scheme_current");
                break;
            
            case "powercfg.noop":
                break;

            case "timerres":
                TimerResolution.Release();
                break;

            case "service":
                // "absent" and "locked" are markers written by Capture, not start modes, so
                // nothing is written back for them.
                if (!string.IsNullOrWhiteSpace(prev.Value) && prev.Value != "absent" && prev.Value != "locked")
                    ServiceControl.SetStartMode(prev.Name!, prev.Value);
                break;

            case "schtask":
                // Any value other than "absent" is passed to TaskControl.Set. Only the exact text
                // "enable" turns the task on; everything else turns it off.
                if (prev.Value != "absent")
                    TaskControl.Set(prev.Name!, prev.Value == "enable");
                break;

            case "refresh":
                // The tweak writes nothing that survives it, so a closed app
                // cannot be walked back by reading one value off the machine.
                if (int.TryParse(prev.Value, out var hz) && hz > 0)
                    Display.SetRefreshRate(hz);
                break;
        }
    }

    /// Removes the keys an action created, from the lowest one upwards, so
    /// nothing is left behind by a tweak that has been taken off.
    private void RemoveEmptyKeys(string? hive, string key)
    {
        var segments = key.Split('\\', StringSplitOptions.RemoveEmptyEntries).ToList();
        // Never below Software\... under the hive: those branches belong to
        // other programs as much as to Windows.
        while (segments.Count > 4)
        {
            var sub = string.Join("\\", segments);
            try
            {
                using (var probe = OpenKey(hive, sub, write: false))
                    if (probe == null || probe.ValueCount > 0 || probe.SubKeyCount > 0) break;

                var parentPath = string.Join("\\", segments.Take(segments.Count - 1));
                using var parent = OpenKey(hive, parentPath, write: true);
                if (parent == null) break;
                parent.DeleteSubKey(segments[^1], throwOnMissingSubKey: false);
                _log.LogInformation("Leeren Schlüssel entfernt: {Hive}\\{Path}", hive, sub);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Leeren Schlüssel {Hive}\\{Path} nicht entfernt", hive, sub);
                break;
            }
            segments.RemoveAt(segments.Count - 1);
        }
    }

    // ── Capture previous ────────────────────────────────

    private PreviousValue Capture(TweakAction action) => action.Type switch
    {
        "registry" => CaptureRegistry(action),
        "powercfg" => CapturePowerCfg(action),
        "timerres" => new PreviousValue { Type = "timerres" },
        "service" => new PreviousValue
        {
            Type = "service", Name = action.Name,
            Value = ServiceControl.Exists(action.Name) && !ServiceControl.CanWrite(action.Name)
                ? "locked"
                : ServiceControl.GetStartMode(action.Name)
        },
        "schtask" => new PreviousValue
        {
            Type = "schtask", Name = action.Name,
            Value = TaskControl.IsEnabled(action.Name) is { } e ? (e ? "enable" : "disable") : "absent"
        },
        "refresh" => new PreviousValue { Type = "refresh", Value = Display.CurrentRefreshRate().ToString() },
        _ => throw new NotSupportedException($"Aktionstyp '{action.Type}' wird nicht unterstützt")
    };

    /// A powercfg action either changes one setting, switches the active plan,
    /// or does something that belongs to no plan at all. For a single setting
    /// only that one value is worth putting back, together with the plan that
    /// was active when it was read — so a machine that swapped plans while
    /// the tweak was on gets the change undone where it was made, not written
    /// into whichever plan happens to be active now.
    private static PreviousValue CapturePowerCfg(TweakAction action)
    {
        var args = (action.Args ?? "").Trim();

        if (args.StartsWith("/setacvalueindex", StringComparison.OrdinalIgnoreCase))
        {
            // /setacvalueindex <scheme> <subgroup> <setting> <value>
            var teile = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Fewer than five parts does not identify one setting. The line then falls through to
            // the checks below and ends up as a no-op capture.
            if (teile.Length >= 5)
            {
                return new PreviousValue
                {
                    // Subgroup and setting travel together, since either alias
                    // alone is ambiguous between plans.
                    Type = "powercfg.value",
                    Name = teile[2] + " " + teile[3],
                    Hive = GetActiveScheme(),
                    Value = PowerCfg.GetAcValue(teile[2], teile[3])
                };
            }
        }

        if (args.StartsWith("/setactive", StringComparison.OrdinalIgnoreCase))
        {
            var scheme = args.Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1) ?? "";
            // "/setactive scheme_current" does not change the plan, so nothing is recorded for it,
            // and it falls through to the no-op.
            if (!scheme.Equals("scheme_current", StringComparison.OrdinalIgnoreCase))
                return new PreviousValue { Type = "powercfg", Value = GetActiveScheme() };
        }

        // Not a read value at all — /h off and the lid action belong to no
        // power plan. Taking a plan back instead of this would clear the
        // complaint without putting anything back.
        return new PreviousValue { Type = "powercfg.noop" };
    }
    
    private PreviousValue CaptureRegistry(TweakAction action)
    {
        using var key = OpenKey(action.Hive, action.Key, write: false);
        // A missing key and a missing value both give a null Value. During rollback, that null
        // means the value is deleted.
        var value = key?.GetValue(action.Name);
        return new PreviousValue
        {
            Type = "registry",
            Hive = action.Hive,
            Key = action.Key,
            Name = action.Name,
            // The kind the value had before, so rollback writes it back as it was.
            Kind = value is int ? "dword" : value is null ? action.Kind : "string",
            Value = value?.ToString(),
            KeyExisted = key != null
        };
    }
    
    /// Carries out one action. `null` means it was done; a returned text says
    /// why it was skipped, such as a service or task this Windows does not
    /// have. Anything else that goes wrong throws.
    private string? Execute(TweakAction action)
    {
        switch (action.Type)
        {
            case "registry":
                // The key is created if missing. This is the case CaptureRegistry recorded as
                // KeyExisted = false.
                using (var key = OpenKey(action.Hive, action.Key, write: true, create: true))
                {
                    if (key == null)
                        throw new InvalidOperationException($"Schlüssel nicht zu öffnen: {action.Hive}\\{action.Key}");
                    WriteValue(key, action.Name, action.Kind, action.Value);
                }
                break;

            case "powercfg":
                RunPowerCfg(action.Args);
                break;

            case "timerres":
                TimerResolution.Set(action.Ms ?? 0.5);
                break;

            case "service":
                if (!ServiceControl.Exists(action.Name))
                    return $"Dienst „{action.Name}\" gibt es auf diesem Windows nicht";
                // A service that exists but cannot be written to is returned as a skip text rather
                // than thrown. It counts towards the all-skipped check in Apply.
                if (!ServiceControl.CanWrite(action.Name))
                    return $"Dienst „{action.Name}\" ist von Windows schreibgeschützt";
                ServiceControl.SetStartMode(action.Name, action.Value);
                break;

            case "schtask":
                // Absent is a skip, never a failure: the same tweak is shipped
                // to every desktop and each one keeps what it has.
                if (!TaskControl.Set(action.Name, action.Value.Equals("enable", StringComparison.OrdinalIgnoreCase)))
                    return $"Aufgabe „{ShortTaskName(action.Name)}\" gibt es auf diesem Windows nicht";
                break;

            case "refresh":
                // A screen with nothing higher to offer is a skip, never a
                // failed tweak.
                return Display.SetMaxRefreshRate();

            default:
                throw new NotSupportedException($"Aktionstyp '{action.Type}' wird nicht unterstützt");
        }

        return null;
    }

    /// Just the name, for a message — the path is what Windows calls it.
    private static string ShortTaskName(string path) => path.Split('\\')[^1];

    /// A registry value of kind "dword" only carries an integer. Both
    /// hexadecimal ("0x1C") and decimal ("28") are taken, and an unsigned
    /// figure above 2147483647 (such as 0xFFFFFFFF) keeps its bit pattern.
    /// Any other kind is written as a string.
    private static void WriteValue(RegistryKey key, string name, string kind, string value)
    {
        if (kind.Equals("dword", StringComparison.OrdinalIgnoreCase))
        {
            key.SetValue(name, DwordOf(value), RegistryValueKind.DWord);
            return;
        }
        key.SetValue(name, value, RegistryValueKind.String);
    }

    internal static int DwordOf(string value)
    {
        var text = value.Trim();
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return unchecked((int)Convert.ToUInt32(text[2..], 16));

        // If a decimal value does not fit an int, it is parsed as uint and reinterpreted. For
        // example, "4294967295" becomes -1, the same bit pattern as "0xFFFFFFFF". Text that is
        // neither throws.
        return int.TryParse(text, out var i) ? i : unchecked((int)uint.Parse(text));
    }
    
    private RegistryKey? OpenKey(string? hive, string subKey, bool write, bool create = false)
    {
        // This relies on the hive being set. Vetted guarantees that for catalogue registry rows,
        // and rollback reuses the hive that was captured.
        if (hive.Equals("HKLM", StringComparison.OrdinalIgnoreCase))
            return create
                ? Registry.LocalMachine.CreateSubKey(subKey, true)
                : Registry.LocalMachine.OpenSubKey(subKey, write);

        // Currently logged-in user. The service itself runs as SYSTEM in
        // session 0, so HKCU of this process would be the SYSTEM profile.
        var user = UserContext.Resolve();
        return user.OpenUserKey(subKey, write, create);
    }
    
    /// GUID of the power plan currently set as *the* power plan.
    private static string GetActiveScheme() => PowerCfg.GetActiveScheme();

    private static string? RunPowerCfg(string args) => PowerCfg.Run(args);

    public void CreateRestorePoint(string description)
    {
        using var systemRestore = new ManagementClass(@"\\.\root\default", "SystemRestore", null);
        var inArgs = new object[] { description, 0, 100 };
        var result = systemRestore.InvokeMethod("CreateRestorePoint", inArgs);
        var code = Convert.ToInt32(result);
        // Any non-zero return is a failure and is thrown, so the caller can stop before applying
        // anything.
        if (code != 0)
            throw new InvalidOperationException($"Wiederherstellungspunkt fehlgeschlagen (Code {code}). Ist der Systemschutz für C: aktiviert?");
        _log.LogInformation("Wiederherstellungspunkt '{Name}' erstellt", description);
    }
    
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };
}
