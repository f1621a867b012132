/*
 * Runs a periodic tick that reads a trusted clock and pulls the parents' rule, grants and
 * decisions over the channel. The tick books the foreground app's time into the ledger and closes
 * or kills processes the rule blocks. The same object serves the child-facing views and creates
 * time, program and website requests. All public entry points share one lock with Tick, so the
 * views see the state as of the last tick (letzteZeit). Persistent state sits in WaechterZustand,
 * which is loaded from the store once and saved after changes. Per-process bookkeeping for block
 * pages, warnings and polite closing lives only in memory and is rotated every tick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FenvaRix;

/// <summary>
/// Der Wächter: überwacht die Bildschirmzeit häppchenweise im Takt.
/// Reine Rechenlogik, damit sie ohne echten PC testbar ist (alle echten
/// Handgriffe stecken in <see cref="IWaechterSystem"/>).
/// </summary>
public sealed class Waechter : ISperrseitenAktionen
{
    // Windows-, Dienst- und eigene Prozesse: zählen nie als Bildschirmzeit und werden nie beendet.
    public static readonly IReadOnlySet<string> Schutzliste = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "explorer.exe", "dwm.exe", "winlogon.exe", "csrss.exe", "lsass.exe", "svchost.exe", "sihost.exe",
        "ctfmon.exe", "taskmgr.exe", "systemsettings.exe", "fenvarix.exe", "services.exe", "smss.exe",
        "wininit.exe", "fontdrvhost.exe", "logonui.exe", "lockapp.exe", "conhost.exe", "runtimebroker.exe",
        "applicationframehost.exe", "shellexperiencehost.exe", "startmenuexperiencehost.exe", "searchhost.exe",
        "textinputhost.exe", "msedgewebview2.exe", "system", "registry", "idle",
        "velverio-waechter-setup.exe", "defendersessionhelper.exe", "securityhealthsystray.exe",
        "smartscreen.exe", "consent.exe", "credentialuibroker.exe", "shellhost.exe", "dllhost.exe",
        "taskhostw.exe", "backgroundtaskhost.exe", "systemsettingsbroker.exe", "werfault.exe",
        "crossdeviceresume.exe", "securityhealthhost.exe", "widgets.exe", "widgetservice.exe", "useroobebroker.exe", "tabtip.exe", "dashost.exe",
            "teamviewer.exe", "tv_w32.exe", "tv_x64.exe",
    };

    /// <summary>
    /// Passed to Ledger.Prune once per local day, so older ledger entries are dropped on the first
    /// tick of a new day.
    /// </summary>
    public const int LedgerAufbewahrungTage = 35;
    private readonly IWaechterSystem sys;
    private readonly IPolicyChannel channel;
    private readonly IWaechterAnzeige anzeige;
    private readonly WaechterStore? store;
    private readonly WaechterOptionen opt;
    private readonly Regex? nurProzess;
    private readonly TrustedClock clock;
    /// <summary>
    /// App names whose block page has already been shown. A name leaves the set when it stops being
    /// blocked, so the next block shows the page again.
    /// </summary>
    private readonly HashSet<string> gesperrtAngezeigt = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Request IDs already passed to MeldeAnfrage in this run. The set is held in memory only, so
    /// after a restart every pending request is reported again on the first tick.
    /// </summary>
    private readonly HashSet<string> gemeldeteAnfragen = new();
    // Letzte angezeigte Vorwarnstufe pro App.
    private readonly Dictionary<string, UsageWarning> gewarnt = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serialises Tick with every public method, because the views and requests read and change the
    /// same Zustand and the tick bookkeeping.
    /// </summary>
    private readonly System.Threading.Lock sync = new();
    // Prozesse, die im letzten Takt schon gesperrt waren.
    private readonly HashSet<int> gesperrtePids = new();
    /// <summary>
    /// Keys of the form "id|status|ticks" for discarded parent decisions, so each one is logged
    /// once. The set is emptied once it holds more than 1000 keys, which allows a repeat log after
    /// that.
    /// </summary>
    private readonly HashSet<string> verworfenGemeldet = new(StringComparer.Ordinal);
    /// <summary>
    /// Website request IDs whose send succeeded in this run. WebsiteMelden skips these, so an
    /// unconfirmed request is not sent again before a restart.
    /// </summary>
    private readonly HashSet<string> gemeldeteWebsites = new();
    /// <summary>
    /// PID mapped to the normalised app name and the monotonic time the process was asked to close.
    /// The name is compared too, so a reused PID does not inherit another app's grace period.
    /// </summary>
    private readonly Dictionary<int, (string Name, TimeSpan T)> sanftGebeten = new();

    public WaechterZustand Zustand { get; }

    /// <summary>
    /// When null, ProgrammGesperrt is false for every app, so only the time rule can block.
    /// </summary>
    public ProgrammSperren? Programme { get; set; }
    // Zuordnung "Tick-Zeit → gezaehlt"; bewusst NICHT die Wand-Uhr, damit eine gestellte
    // Systemzeit die Sperre nicht verlängert.
    private (DateTimeOffset Zeit, string App, TimeSpan Mono)? zaehlt;
    /// <summary>
    /// Time of the last tick and the reference "now" for all views and requests between ticks. It
    /// is default until the first tick, which WebsiteJetzt, Bereich and VerbindungFuerKind replace
    /// with the wall time.
    /// </summary>
    private DateTimeOffset letzteZeit;
    /// <summary>
    /// Time the last block page was shown. It limits repeat pages for already-known apps to one
    /// every AnzeigeAbstand.
    /// </summary>
    private DateTimeOffset letzteAnzeige;
    /// <summary>
    /// Local day of the last ledger prune. It starts null, so the first tick with a rule always
    /// prunes.
    /// </summary>
    private DateOnly? aufgeraeumtAm;
    public const string TextBitteOffen = "Für dieses Programm wartet schon eine Anfrage auf deine Eltern.";
    public const string TextNichtGesperrt = "Dieses Programm ist gerade nicht von deinen Eltern gesperrt.";
    // Grenzen für Website-Anfragen: offene Anfragen je Kind und im Gesamtpuffer gespeicherte Anfragen.
    public const int MaxWebsiteOffen = 5;
    public const int MaxWebsiteGespeichert = 30;

    /// <summary>
    /// Result of the last website send attempt. It chooses between the "nicht-verbunden" and
    /// "wird-gesendet" texts for requests that have not been confirmed yet.
    /// </summary>
    private bool websiteOhneVerbindung;

    public Waechter(IWaechterSystem sys, IPolicyChannel channel, IWaechterAnzeige anzeige, WaechterStore? store, WaechterOptionen opt)
    {
        // Test mode is refused unless the process filter is a vv-testspiel-…exe pattern of
        // letters, digits, "_", "-" and the wildcards "*" and "?".
        if (opt.Testmodus)
        {
            var muster = opt.NurProzess;
            if (muster is null || !Regex.IsMatch(muster, @"^vv-testspiel-[A-Za-z0-9*?_-]*\.exe$", RegexOptions.IgnoreCase))
                throw new ArgumentException("Testmodus braucht --nur-prozess vv-testspiel-*.exe", nameof(opt));
            // Turns the wildcard pattern into a regex. For example "vv-testspiel-*.exe" becomes
            // ^vv-testspiel-.*\.exe$ after escaping. The regex is built without IgnoreCase, so
            // lowercasing the pattern makes it match lower-case names only.
            nurProzess = new Regex("^" + Regex.Escape(muster.ToLowerInvariant()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
        }
        this.sys = sys;
        this.channel = channel;
        this.anzeige = anzeige;
        this.store = store;
        this.opt = opt;
        // The state is loaded before the clock is created, so the clock resumes from the persisted
        // LastTrusted and not from an empty start.
        Zustand = store?.Laden() ?? new WaechterZustand();
        clock = new TrustedClock(Zustand.LastTrusted);
    }

    /// <summary>
    /// Decides whether a process name counts at all. Empty names and names on the Schutzliste never
    /// count; in test mode only names that match the pattern count.
    /// </summary>
    private bool Betroffen(string name)
    {
        var app = ScreenTimePolicy.NormalizeApp(name);
        if (app.Length == 0 || Schutzliste.Contains(app)) return false;
        return nurProzess is null || nurProzess.IsMatch(app);
    }

    public WaechterTick Tick()
    {
        lock (sync)
        {
            // Observes the wall time against the monotonic clock. zeit.Time is used as "now" for
            // the whole tick, and zeit.Tampered is only passed out in the result.
            var zeit = clock.Observe(sys.WallNow, sys.Monotonic, null);
            var wach = sys.WachZeit;
            // Copies the advanced trusted time into the state, so the next Speichern persists it.
            Zustand.LastTrusted = clock.LastTrusted;
            var now = zeit.Time;
            // The interval held in zaehlt was started under the rule that was valid before this
            // sync, so it is booked under alteRegel and not under a rule that has just arrived.
            var alteRegel = Zustand.Regel;
            var ohneAbgleich = !Synchronisieren(now);
            var policy = Zustand.Regel;
            var beendet = new List<string>();
            // Website requests are reconciled on every tick, even when no time rule exists.
            WebsiteAbgleich();

            var vorne = sys.Foreground();
            // The foreground app counts only if it runs in this session, the session is not
            // locked, input is idle for less than LeerlaufGrenze, and Betroffen accepts the name.
            var aktiv = vorne is not null && vorne.SessionId == sys.OwnSessionId && !sys.SessionLocked()
                && sys.Idle() < LeerlaufGrenze && Betroffen(vorne.Name);
            var app = aktiv ? ScreenTimePolicy.NormalizeApp(vorne!.Name) : null;
            // Programme is told about the current app on every tick; the app is null when nothing
            // counts.
            Programme?.Gesehen(app);

            // Without a rule nothing is booked or blocked. Clearing zaehlt makes sure no interval
            // stretches over the rule-less time once a rule arrives.
            if (policy is null)
            {
                zaehlt = null;
                letzteZeit = now;
                Speichern();
                return new WaechterTick(now, zeit.Tampered, ohneAbgleich, aktiv, app, null, beendet);
            }

            // Time from the child's other devices is merged before any evaluation, so budgets on
            // this tick already include it.
            AndereGeraeteUebernehmen(policy, now);

            // Verbucht wird höchstens die monotone Wachzeit und nie mehr als MaxLuecke.
            if (zaehlt is { } z && alteRegel is not null)
            {
                // Monotonic awake time elapsed since the interval began. It is zero if the counter
                // did not advance.
                var mono = wach > z.Mono ? wach - z.Mono : TimeSpan.Zero;
                var dauer = now - z.Zeit;
                // The booked span is the smaller of wall-clock and monotonic time, and never more
                // than MaxLuecke. Example: start 12:00:00 and now 12:00:07 with 6 s awake gives 6
                // s. A wall jump of one hour with 5 s awake gives 5 s. After sleeping an hour
                // gives 10 s.
                if (mono < dauer) dauer = mono;
                if (MaxLuecke < dauer) dauer = MaxLuecke;
                Zustand.Ledger.Add(alteRegel, z.Zeit, z.Zeit + dauer, z.App, Zustand.Freigaben);
            }

            var heute = policy.LocalDate(now);
            // Comparing local days prunes once per day rather than on every tick.
            if (aufgeraeumtAm != heute)
            {
                Zustand.Ledger.Prune(heute, LedgerAufbewahrungTage);
                aufgeraeumtAm = heute;
            }

            UsageDecision? entscheidung = null;
            if (app is not null)
            {
                entscheidung = Entscheiden(policy, now, app);
                // A new interval starts only while the app is allowed, so time is never booked
                // while it is blocked. The interval is closed and booked on the next tick.
                zaehlt = entscheidung.State != UsageState.Allowed ? null : (now, app, wach);
                // Warnings are driven only by the foreground app's decision.
                Warnen(app, entscheidung);
            }
            else zaehlt = null;

            var gesperrtJetzt = new HashSet<int>();
            // Every process in the list is checked against the rule, not only the foreground one,
            // so background copies of a blocked app are handled too.
            foreach (var p in sys.Processes())
            {
                // Recorded before the skip test, so polite closing knows every PID and every
                // windowed app seen on this tick.
                SanftGesehen(p);
                if (NichtAnfassen(p, policy, now)) continue;
                var name = ScreenTimePolicy.NormalizeApp(p.Name);
                var d = Entscheiden(policy, now, name);
                if (d.State != UsageState.Blocked)
                {
                    gesperrtAngezeigt.Remove(name);
                    continue;
                }
                // gesperrtJetzt collects the blocked PIDs of this tick. neuePid is true when the
                // PID was not blocked on the previous tick.
                gesperrtJetzt.Add(p.Pid);
                var neuePid = gesperrtePids.Add(p.Pid);
                // The process is killed only when SanftWarten does not grant it a grace period.
                // The app counts as ended only if Kill reports success.
                if (!SanftWarten(p, name, neuePid) && sys.Kill(p.Pid, p.Name)) beendet.Add(name);
                // A block page is always shown the first time an app name is blocked. For a name
                // already shown, a page appears only for a new PID that has a window (an unknown
                // window state counts as one) and at least AnzeigeAbstand after the last page.
                if (!gesperrtAngezeigt.Add(name))
                {
                    if (!neuePid) continue;
                    if (!(p.HatFenster ?? true) || now - letzteAnzeige < AnzeigeAbstand) continue;
                }
                letzteAnzeige = now;
                anzeige.Sperrseite(name, d.Reason, MeldungFuer(policy, now, name, d));
            }
            // Keeps only the PIDs blocked on this tick, so a process that becomes blocked again
            // later counts as new.
            gesperrtePids.IntersectWith(gesperrtJetzt);
            // Handles the deferred windowless helpers and rotates the per-tick sets. It has to run
            // after the process loop.
            SanftAufraeumen(beendet);

            // Pending requests are expired by the rule before saving.
            Zustand.Anfragen.ExpireStale(policy, now);
            letzteZeit = now;
            Speichern();

            // Reporting happens after the state is saved. A failure here only sets ohneAbgleich,
            // and unsent requests are retried on later ticks.
            try
            {
                var tag = policy.LocalDate(now);
                channel.MeldeNutzung(tag, Zustand.Ledger.UsedSeconds(tag));
                foreach (var r in Zustand.Anfragen.Pending(opt.KindId))
                {
                    // Each request is reported once per run; an ID is marked only after
                    // MeldeAnfrage returned without throwing.
                    if (gemeldeteAnfragen.Contains(r.Id)) continue;
                    channel.MeldeAnfrage(r);
                    gemeldeteAnfragen.Add(r.Id);
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException
                or System.Net.Http.HttpRequestException or InvalidOperationException or TimeoutException) { ohneAbgleich = true; }

            return new WaechterTick(now, zeit.Tampered, ohneAbgleich, aktiv, app, entscheidung, beendet);
        }
    }

    /// <summary>
    /// Keeps the last shown warning level per app in gewarnt. A level of None clears the entry, so
    /// the next run-down warns again. Repeats at the same level are suppressed. The 15-minute
    /// warning shows only if more than Warnung15AbSekunden (885 s) remain. Five- and one-minute
    /// warnings show when coming from None or 15, and one-minute also after five.
    /// </summary>
    private void Warnen(string app, UsageDecision d)
    {
        var vorher = gewarnt.GetValueOrDefault(app);
        if (d.Warning == UsageWarning.None)
        {
            gewarnt.Remove(app);
            return;
        }
        if (d.Warning == UsageWarning.FifteenMinutes)
        {
            // If the app is already inside the window, for example at 700 s left, the 15-minute
            // level is only recorded and not shown, so a late start does not show an outdated
            // warning.
            if (vorher != UsageWarning.FifteenMinutes && d.RemainingSeconds > Warnung15AbSekunden)
                anzeige.Warnung(d.Warning, app, d.RemainingSeconds);
            gewarnt[app] = UsageWarning.FifteenMinutes;
            return;
        }
        if (vorher is UsageWarning.None or UsageWarning.FifteenMinutes
            || d.Warning == UsageWarning.OneMinute && vorher == UsageWarning.FiveMinutes)
        {
            gewarnt[app] = d.Warning;
            anzeige.Warnung(d.Warning, app, d.RemainingSeconds);
        }
    }

    /// <summary>Holt Regel, Freigaben und Entscheidungen der Eltern; false, wenn der Abgleich nicht vollständig gelang.</summary>
    private bool Synchronisieren(DateTimeOffset now)
    {
        // A channel error at any step other than the grants makes the method return false, and all
        // changes made up to then stay applied.
        try
        {
            var umschlag = channel.HoleRegel();
            // A new rule is accepted only if the envelope version is higher than the stored one,
            // matches the rule's own version, and the rule validates. Older or mismatching
            // envelopes leave the state untouched.
            if (umschlag?.Policy is { } neu && umschlag.Version > Zustand.RegelVersion
                && umschlag.Version == neu.Version && neu.Validate(out _))
            {
                // A JSON round trip with the shared options stores a separate copy of the rule in
                // Zustand.
                Zustand.Regel = JsonSerializer.Deserialize<ScreenTimePolicy>(
                    JsonSerializer.Serialize(neu, ScreenTimeJson.Options), ScreenTimeJson.Options);
                Zustand.RegelVersion = umschlag.Version;
                Zustand.RegelAbgeglichen = now;
                Speichern();
            }
            else if (umschlag is not null && umschlag.Version >= 1 && umschlag.Version == Zustand.RegelVersion)
            {
                Zustand.RegelAbgeglichen = now;
            }

            // Each accepted version is confirmed once. If BestaetigeRegel throws, the confirmed
            // version is not advanced, so the next tick tries again.
            if (Zustand.Regel is not null && Zustand.BestaetigteRegelVersion < Zustand.RegelVersion)
            {
                channel.BestaetigeRegel(Zustand.RegelVersion);
                Zustand.BestaetigteRegelVersion = Zustand.RegelVersion;
            }

            // Grants are checked as a whole batch before any is added. One invalid grant, or one
            // whose ID clashes with a different grant already known, rejects the batch and marks
            // the sync incomplete.
            var freigabenVollstaendig = true;
            try
            {
                var neue = new Dictionary<string, ScreenTimeGrant>(StringComparer.Ordinal);
                foreach (var g in channel.HoleFreigaben() ?? throw new System.Text.Json.JsonException("Freigaben fehlen"))
                {
                    if (!GueltigeFreigabe(g)) throw new System.Text.Json.JsonException("Freigabe ungueltig");
                    var bekannt = neue.TryGetValue(g.Id, out var schon) ? schon : Zustand.Freigaben.FirstOrDefault(x => x.Id == g.Id);
                    if (bekannt is not null && bekannt != g) throw new System.Text.Json.JsonException("Freigabe-ID widerspruechlich");
                    neue[g.Id] = g;
                }
                // Only grants with new IDs are appended; stored grants are never replaced or
                // removed here.
                foreach (var g in neue.Values)
                    if (!Zustand.Freigaben.Any(x => x.Id == g.Id)) Zustand.Freigaben.Add(g);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException
                or System.Net.Http.HttpRequestException or InvalidOperationException or TimeoutException) { freigabenVollstaendig = false; }

            // Decisions are applied after the grants, so a decision can refer to a grant that
            // arrived in the same sync.
            foreach (var d in channel.HoleEntscheidungen()) UebernehmeEntscheidung(d, now);
            return freigabenVollstaendig;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException
            or System.Net.Http.HttpRequestException or InvalidOperationException or TimeoutException) { return false; }
    }

    /// <summary>
    /// Shape check for grants from the channel. Example: AllowUntil from 14:00 with 30 minutes must
    /// end exactly at 14:30. PauseUntil may last up to 24 h. OneMoreMinute must be exactly 1
    /// minute. Unknown kinds fail.
    /// </summary>
    internal static bool GueltigeFreigabe(ScreenTimeGrant? g)
    {
        if (g is null || string.IsNullOrWhiteSpace(g.Id) || g.Id.Length > 128
            || string.IsNullOrWhiteSpace(g.By) || g.By.Length > 200 || g.From is not { } ab)
            return false;
        return g.Kind switch
        {
            GrantKind.ExtraMinutes => g.Minutes is >= 1 and <= 720 && g.Until is null,
            GrantKind.AllowUntil => g.Minutes is >= 1 and <= 720 && g.Until is { } bis && bis > ab
                && bis - ab == TimeSpan.FromMinutes(g.Minutes),
            GrantKind.UnlimitedToday => g.Minutes == 0 && g.Until is null,
            GrantKind.PauseUntil => g.Minutes == 0 && g.Until is { } pause && pause > ab
                && pause - ab <= TimeSpan.FromHours(24),
            GrantKind.OneMoreMinute => g.Minutes == 1 && g.Until is { } minute && minute > ab
                && minute - ab == TimeSpan.FromMinutes(1),
            _ => false,
        };
    }

    /// <summary>
    /// Any pending request of this child that is not a program request counts as an open time
    /// request.
    /// </summary>
    private bool ZeitBitteOffen()
        => Zustand.Anfragen.Pending(opt.KindId).Any(r => r.Reason != BlockReason.Program);

    private bool ProgrammBitteOffen(string exe)
        => Zustand.Anfragen.Pending(opt.KindId).Any(r => r.Reason == BlockReason.Program && r.App == exe);

    /// <summary>
    /// Turns an account name into a display name. Example: " PC\\spieler " becomes "Spieler".
    /// Without a backslash, LastIndexOf gives -1 and the slice starts at 0. Empty names and "kind"
    /// give null, and names longer than 40 characters are cut to 40.
    /// </summary>
    internal static string? AnzeigeName(string? konto)
    {
        var k = (konto ?? "").Trim();
        k = k[(k.LastIndexOf('\\') + 1)..].Trim();
        // Technische Kontonamen wie "kind" nicht als Namen anzeigen.
        if (k.Length == 0 || k.Equals("kind", StringComparison.OrdinalIgnoreCase)) return null;
        if (k.Length > 40) k = k[..40];
        return char.ToUpperInvariant(k[0]) + k[1..];
    }

    /// <summary>Schneidet ".exe" ab und setzt den Anfang groß – Kinder-Ansicht ohne Programm-Kauderwelsch.</summary>
    private static string OhneEndung(string exe)
    {
        // The ".exe" suffix is matched case-sensitively. Example: "spiel.exe" becomes "Spiel".
        // ".exe" alone becomes an empty string, which is returned as is.
        var basis = exe.EndsWith(".exe", StringComparison.Ordinal) ? exe[..^4] : exe;
        return basis.Length == 0 ? basis : char.ToUpperInvariant(basis[0]) + basis[1..];
    }

    /// <summary>
    /// Kind bittet um eine Ausnahme für ein gesperrtes Programm.
    /// </summary>
    public ProgrammBitte ProgrammBitten(string exe, string? notiz = null)
    {
        lock (sync)
        {
            var app = ScreenTimePolicy.NormalizeApp(exe);
            // Uses letzteZeit, the state of the last tick. Instead of a request it returns a text
            // when the program is not blocked or a request for it is already pending.
            if (!ProgrammGesperrt(app, letzteZeit)) return new ProgrammBitte(null, TextNichtGesperrt);
            if (ProgrammBitteOffen(app)) return new ProgrammBitte(null, TextBitteOffen);
            // The request is only created and saved here; Tick reports it to the parents later.
            var anfrage = Zustand.Anfragen.Create(opt.KindId, BlockReason.Program, app,
                notiz, letzteZeit);
            Speichern();
            return new ProgrammBitte(anfrage, null);
        }
    }

    /// <summary>Ein Kind-Klick gibt genau eine weitere Minute frei.</summary>
    public bool NochEineMinute(string app)
    {
        lock (sync)
        {
            // Not offered for program blocks or for apps that do not count. Only TryOneMoreMinute
            // decides whether a grant is possible.
            var p = Zustand.Regel; if (p is null || !Betroffen(app) || ProgrammGesperrt(app, letzteZeit)) return false;
            var freigabe = ScreenTimeEngine.TryOneMoreMinute(p, Zustand.Ledger, Zustand.Freigaben, letzteZeit, ScreenTimePolicy.NormalizeApp(app), Andere(p, letzteZeit));
            if (freigabe is null) return false;
            Zustand.Freigaben.Add(freigabe);
            // Removing the name lets a block page appear again once the extra minute is used up.
            gesperrtAngezeigt.Remove(ScreenTimePolicy.NormalizeApp(app)); Speichern(); return true;
        }
    }

    public System.Action<string>? Protokoll { get; set; }
    private void Verworfen(AnfrageEntscheidung d, ScreenTimeRequest? r, string grund)
    {
        if (verworfenGemeldet.Count > 1000) verworfenGemeldet.Clear();
        // The ID is cut to 64 characters for the log line and the deduplication key.
        var rid = d.AnfrageId; var id = rid is { Length: > 64 } ? rid[..64] : d.AnfrageId;
        if (!verworfenGemeldet.Add($"{id}|{d.Status}|{d.EntschiedenAm.UtcTicks}")) return;
        // "unbekannt" is used when the request was not found or the decision was rejected before
        // it was looked up.
        var was = r is null ? "unbekannt" : r.Reason == BlockReason.Program ? "Programm" : "Zeit";
        WarnWeg.Sicher(Protokoll, $"Eltern-Entscheidung verworfen: Anfrage {id}, {d.Status}, Bitte um {was} - {grund}");
    }
    /// <summary>
    /// Applies one parent decision to a pending request after a chain of checks. Any failing check
    /// logs through Verworfen and changes nothing. Only the final two statements write to the
    /// request.
    /// </summary>
    private void UebernehmeEntscheidung(AnfrageEntscheidung d, DateTimeOffset now)
    {
        if (d is null || Zustand.Regel is null) return;
        if (d.KindId != opt.KindId || string.IsNullOrWhiteSpace(d.Von) || d.Von.Length > 200) { Verworfen(d, null, "anderes Kind oder Absender ungueltig"); return; }
        var r = Zustand.Anfragen.Get(d.AnfrageId);
        if (r is null || r.ChildId != opt.KindId) { Verworfen(d, null, "Bitte auf diesem Geraet unbekannt"); return; }
        // For a request that is already closed, an identical decision is dropped silently; a
        // different one is logged as discarded.
        if (r.Status != RequestStatus.Pending)
        {
            if (r.Status != d.Status || r.DecidedAt != d.EntschiedenAm)
                Verworfen(d, r, r.Status == RequestStatus.Expired ? "Bitte vom Vortag (abgelaufen)" : "Bitte schon anders entschieden");
            return;
        }
        // The decision time must lie between the request's creation and the trusted "now", so a
        // decision dated ahead of the clock is not accepted.
        if (d.EntschiedenAm < r.CreatedAt || d.EntschiedenAm > now) { Verworfen(d, r, "Entscheidungszeit vor der Bitte oder nach der Waechter-Uhr"); return; }
        // Requests from an earlier local day are never approved late.
        if (Zustand.Regel.LocalDate(r.CreatedAt) != Zustand.Regel.LocalDate(now)) { Verworfen(d, r, "Bitte vom Vortag"); return; }
        if (d.Status == RequestStatus.Denied)
        {
            if (d.Freigabe is not null) { Verworfen(d, r, "Ablehnung mit Freigabe"); return; }
        }
        else if (d.Status == RequestStatus.Approved && r.Reason == BlockReason.Program)
        {
            // Eine etwa angehängte Zeit-Freigabe ignorieren, die Programm-Zustimmung aber
            // übernehmen – sonst ginge ein gültiges Programm-OK bei einer
            // Zeitfreigabe-Panne verloren; die Zeitfreigabe ist dann wie normal zu beantragen.
            if (d.Freigabe is not null) Verworfen(d, r, "angehaengte Zeit-Freigabe ignoriert, Zustimmung zum Programm uebernommen");
        }
        else if (d.Status == RequestStatus.Approved)
        {
            var g = d.Freigabe;
            // An attached grant must be issued by the deciding parent at exactly the decision
            // time.
            if (g is null || string.IsNullOrWhiteSpace(g.Id) || g.Id.Length > 128 || g.By != d.Von || g.From != d.EntschiedenAm)
            { Verworfen(d, r, "Zeit-Freigabe fehlt oder passt nicht zur Entscheidung"); return; }
            // Budget and category blocks accept extra minutes for the decision day. Other reasons
            // accept AllowUntil; for example, a decision at 16:10 with 30 minutes must end at
            // 16:40. UnlimitedToday fits both.
            var budgetGrund = r.Reason is BlockReason.Budget or BlockReason.Category;
            // Keine Freigabe beliebiger Art übernehmen, nur die festen Auswahlen, die die
            // Kind-Bitte anbietet (15/30/60 Min., Heute-Freigabe ohne Ende).
            bool hatAuswahl = g.Kind switch
            {
                GrantKind.ExtraMinutes => budgetGrund && g.Minutes is 15 or 30 or 60 && g.Until is null && g.Day == Zustand.Regel.LocalDate(d.EntschiedenAm),
                GrantKind.AllowUntil => !budgetGrund && g.Minutes is 15 or 30 or 60 && g.Until == d.EntschiedenAm.AddMinutes(g.Minutes),
                GrantKind.UnlimitedToday => g.Minutes == 0 && g.Until is null && g.Day == Zustand.Regel.LocalDate(d.EntschiedenAm),
                _ => false,
            };
            if (!hatAuswahl)
            { Verworfen(d, r, "Zeit-Freigabe ungueltig (Art oder Dauer passt nicht zur Bitte)"); return; }
            var gespeichert = Zustand.Freigaben.FirstOrDefault(x => x.Id == g.Id);
            // An identical grant already received via HoleFreigaben is reused instead of being
            // added twice.
            if (gespeichert is not null && gespeichert != g) { Verworfen(d, r, "Zeit-Freigabe widerspricht einer gespeicherten Freigabe"); return; }
            if (gespeichert is null) Zustand.Freigaben.Add(g);
        }
        else { Verworfen(d, r, "Status unbekannt"); return; }
        r.Status = d.Status; r.DecidedAt = d.EntschiedenAm; r.DecidedBy = d.Von;
        // Program requests never keep a GrantId, even if a grant was attached and logged as
        // ignored.
        r.GrantId = r.Reason == BlockReason.Program ? null : d.Freigabe?.Id;
    }

    private void Speichern() => store?.Speichern(Zustand);

    // Zeiten der anderen Geräte des Kindes übernehmen; bei einem Fehler bleibt der bisherige Stand.
    private void AndereGeraeteUebernehmen(ScreenTimePolicy policy, DateTimeOffset now)
    {
        // On a channel error the old merged value stays; the timestamp is set only when fresh data
        // for today arrived, and it is cleared when nothing is left.
        AndereGeraete? jetzt;
        try { jetzt = channel.HoleAndereGeraete(); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException
            or System.Net.Http.HttpRequestException or InvalidOperationException or TimeoutException) { jetzt = null; }
        Zustand.AndereGeraete = GemeinsameZeit.Zusammenfuehren(Zustand.AndereGeraete, jetzt, policy.LocalDate(now));
        if (jetzt is not null && jetzt.Tag == policy.LocalDate(now)) Zustand.AndereGeraeteStand = now;
        else if (Zustand.AndereGeraete is null) Zustand.AndereGeraeteStand = null;
    }
    /// <summary>
    /// Seconds used on other devices on the local day of t.
    /// </summary>
    private long Andere(ScreenTimePolicy p, DateTimeOffset t) => GemeinsameZeit.Sekunden(Zustand.AndereGeraete, p.LocalDate(t));

    private bool ProgrammGesperrt(string app, DateTimeOffset now) => Programme?.Gesperrt(app, now) ?? false;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so IsAlwaysAllowed protects a process only while it is not
    /// program-blocked. Processes of other sessions and this process itself are never touched.
    /// </summary>
    private bool NichtAnfassen(WaechterProzess p, ScreenTimePolicy policy, DateTimeOffset now)
        => p.SessionId != sys.OwnSessionId || p.Pid == sys.OwnPid || !Betroffen(p.Name)
            || policy.IsAlwaysAllowed(p.Name) && !ProgrammGesperrt(p.Name, now);

    private UsageDecision Entscheiden(ScreenTimePolicy p, DateTimeOffset now, string app)
    {
        // A program block overrides the time engine and is reported with zero remaining seconds.
        if (ProgrammGesperrt(app, now)) return new UsageDecision(UsageState.Blocked, BlockReason.Program, 0, UsageWarning.None);
        return ScreenTimeEngine.Evaluate(p, Zustand.Ledger, Zustand.Freigaben, now, app, false, Andere(p, now));
    }

    public SperrStatus Status(string app)
    {
        lock (sync)
        {
            var name = ScreenTimePolicy.NormalizeApp(app);
            // The most recent request for this app, whatever its reason. Its status and effect are
            // shown next to the current decision.
            var letzte = Zustand.Anfragen.Items.LastOrDefault(r => r.ChildId == opt.KindId && r.App == name);
            var p = Zustand.Regel;
            if (p is null || !Betroffen(name))
                return new SperrStatus(name, false, BlockReason.None, false, ZeitBitteOffen(), 0, null, false, null, null);
            var d = Entscheiden(p, letzteZeit, name);
            // The open-request flag follows the kind of block: program requests for program
            // blocks, time requests otherwise.
            var bitteOffen = d.Reason == BlockReason.Program ? ProgrammBitteOffen(name) : ZeitBitteOffen();
            var gesperrt = d.State == UsageState.Blocked;
            // The one-more-minute option and the reopening time are computed only for time blocks,
            // because program blocks do not end by time.
            var minuteMoeglich = gesperrt && d.Reason != BlockReason.Program
                && ScreenTimeEngine.TryOneMoreMinute(p, Zustand.Ledger, Zustand.Freigaben, letzteZeit, name, Andere(p, letzteZeit)) is not null;
            var wiederFrei = gesperrt && d.Reason != BlockReason.Program
                ? ZeitAusblick.WiederFreiFuer(p, Zustand.Ledger, Zustand.Freigaben, letzteZeit, name, Andere(p, letzteZeit))
                : null;
            return new SperrStatus(name, gesperrt, d.Reason, minuteMoeglich, bitteOffen, d.RemainingSeconds, letzte?.Status,
                ZustimmungWirkt(letzte, d, letzteZeit), wiederFrei, MeldungFuer(p, letzteZeit, name, d));
        }
    }

    private SperrMeldung? MeldungFuer(ScreenTimePolicy p, DateTimeOffset now, string? app, UsageDecision d)
    {
        // Any failure while building the text, except out-of-memory or cancellation, is logged and
        // returns null, so the block page and views still appear.
        try { return SperrMeldungen.Aus(p, Zustand.Ledger, Zustand.Freigaben, now, app, d, Andere(p, now)); }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            WarnWeg.Sicher(Protokoll, "Sperrmeldung nicht erstellt (" + ex.GetType().Name + ") - Anzeige nimmt den bisherigen Text");
            return null;
        }
    }

    private bool ZustimmungWirkt(ScreenTimeRequest? r, UsageDecision d, DateTimeOffset jetzt)
    {
        // An approval counts as in effect only while the app is currently not blocked and a rule
        // exists.
        if (r is null || r.Status != RequestStatus.Approved || d.State == UsageState.Blocked || Zustand.Regel is not { } p) return false;
        if (r.Reason == BlockReason.Program) return true;
        var g = r.GrantId is null ? null : Zustand.Freigaben.FirstOrDefault(x => x.Id == r.GrantId);
        if (g is null) return false;
        // An AllowUntil grant is in effect while it is active at the given time; other grants only
        // on their own local day.
        return g.Kind == GrantKind.AllowUntil ? g.ActiveAt(jetzt) : g.Day == p.LocalDate(jetzt);
    }

    public KindUebersicht Uebersicht()
    {
        lock (sync)
        {
            var bitteOffen = ZeitBitteOffen();
            // Only time requests are shown in the overview; program requests belong to Status and
            // Bereich.
            var letzte = Zustand.Anfragen.Items.LastOrDefault(r => r.ChildId == opt.KindId && r.Reason != BlockReason.Program);
            var name = AnzeigeName(opt.KindId);
            var verbindung = VerbindungFuerKind();
            var vorgemerkt = letzte is not null && Vorgemerkt(letzte);
            var p = Zustand.Regel;
            if (p is null)
                return new KindUebersicht(false, false, BlockReason.None, 0, 0, null, bitteOffen, letzte?.Status, 0, false, 0,
                    name, null, false, null, null, verbindung, vorgemerkt, null, null, null);

            // Other-device seconds are fetched once and used for the decision, the used total and
            // the outlook alike.
            var andere = Andere(p, letzteZeit);
            var d = ScreenTimeEngine.EvaluateUebersicht(p, Zustand.Ledger, Zustand.Freigaben, letzteZeit, andere);
            var tag = p.LocalDate(letzteZeit);
            // Sums the ExtraMinutes grants for today, including those that came with approved
            // requests.
            var extraMinuten = Zustand.Freigaben.Where(g => g.Kind == GrantKind.ExtraMinutes && g.Day == tag).Sum(g => g.Minutes);
            var fenster = ZeitAusblick.AktuellesFenster(p, letzteZeit);
            var wiederFrei = d.State == UsageState.Blocked
                ? ZeitAusblick.WiederFreiFuer(p, Zustand.Ledger, Zustand.Freigaben, letzteZeit, null, andere)
                : null;
            return new KindUebersicht(true, d.State == UsageState.Blocked, d.Reason, d.RemainingSeconds,
                Zustand.Ledger.UsedSeconds(tag) + andere, p.RulesFor(tag).BudgetMinutes, bitteOffen, letzte?.Status,
                extraMinuten, ZustimmungWirkt(letzte, d, letzteZeit), andere, name,
                fenster is null ? null : new KindFenster(fenster.Name,
                    fenster.Start.ToString("HH:mm", CultureInfo.InvariantCulture),
                    fenster.End.ToString("HH:mm", CultureInfo.InvariantCulture)),
                ZeitAusblick.HatZeitplan(p, letzteZeit), wiederFrei,
                KinderArten.Lage(p, Zustand.Ledger, Zustand.Freigaben, letzteZeit, andere),
                verbindung, vorgemerkt, Zustand.Ledger.UsedSeconds(tag),
                andere > 0 ? KinderVerbindung.Text(Zustand.AndereGeraeteStand, letzteZeit, ZoneOderLokal()) : null,
                MeldungFuer(p, letzteZeit, null, d));
        }
    }

    public KindBereich Bereich()
    {
        lock (sync)
        {
            // Before the first tick letzteZeit is default, so the week plan uses the wall time.
            var jetzt = letzteZeit == default ? sys.WallNow : letzteZeit;
            var zeitplan = new List<KindZeitplan>();
            IReadOnlyList<KindPlanTag> woche = Zustand.Regel is { } regel ? KinderWoche.Plan(regel, jetzt) : Array.Empty<KindPlanTag>();
            if (Zustand.Regel is { } p)
            {
                var tag = p.LocalDate(letzteZeit);
                foreach (var w in p.RulesFor(tag).Downtime)
                    zeitplan.Add(new KindZeitplan("schlaf", "Schlafenszeit", w.Start.ToString("HH:mm"), w.End.ToString("HH:mm")));
                foreach (var s in p.ScheduleFor(tag))
                    zeitplan.Add(new KindZeitplan("fenster", s.Name, s.Start.ToString("HH:mm"), s.End.ToString("HH:mm")));
            }
            // At most 50 programs blocked at the last tick, without duplicates and sorted
            // ordinally.
            var programme = (Programme?.Liste.Programme ?? [])
                .Where(e => e.GesperrtAm(letzteZeit))
                .Select(e => e.Exe)
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .Take(50)
                .Select(exe => new KindProgramm(exe, OhneEndung(exe)))
                .ToList();
            // The child's ten most recent requests, newest first, with their validity text and
            // whether they still wait to be delivered.
            var anfragen = Zustand.Anfragen.Items
                .Where(r => r.ChildId == opt.KindId)
                .OrderByDescending(r => r.CreatedAt)
                .Take(10)
                .Select(r => new KindAnfrage(r.Reason == BlockReason.Program ? "programm" : "zeit",
                    r.App is null ? null : OhneEndung(r.App), r.Status, r.CreatedAt, Gueltigkeit(r, jetzt), Vorgemerkt(r)))
                .ToList();
            var aktivitaet = Zustand.Regel is { } wochenRegel ? KinderAktivitaet.Woche(wochenRegel, Zustand.Ledger, jetzt) : null;
            var stand = Zustand.Regel is null ? null
                : new KindPlanStand(Zustand.RegelVersion > 0, KinderVerbindung.Text(Zustand.RegelAbgeglichen, jetzt, ZoneOderLokal()));
            return new KindBereich(zeitplan, programme, anfragen, woche, aktivitaet, stand);
        }
    }

    // Offene Bitte, die noch nicht bei den Eltern angekommen ist.
    private bool Vorgemerkt(ScreenTimeRequest r)
    {
        // A pending request not yet reported in this run counts as not delivered. Otherwise the
        // channel is asked: only an explicit false counts; null or an error gives false.
        if (r.Status != RequestStatus.Pending) return false;
        if (!gemeldeteAnfragen.Contains(r.Id)) return true;
        try { return channel.AnfrageUebermittelt(r.Id) == false; }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException) { return false; }
    }

    private TimeZoneInfo ZoneOderLokal()
    {
        // Falls back to the local zone when there is no rule or the rule's zone cannot be found.
        try { return Zustand.Regel?.Zone() ?? TimeZoneInfo.Local; }
        catch (TimeZoneNotFoundException) { return TimeZoneInfo.Local; }
    }

    private KindVerbindung? VerbindungFuerKind()
    {
        KanalVerbindung? verbindung;
        // A missing connection or a channel error gives null, and the view then shows no
        // connection line.
        try { verbindung = channel.Verbindung(); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException) { verbindung = null; }
        if (verbindung is null) return null;
        var zone = ZoneOderLokal();
        return new KindVerbindung(verbindung.Verbunden,
            KinderVerbindung.Text(verbindung.LetzterKontakt, letzteZeit == default ? sys.WallNow : letzteZeit, zone));
    }

    // Gültigkeitstext einer erlaubten Bitte für die Kind-Ansicht.
    private string? Gueltigkeit(ScreenTimeRequest r, DateTimeOffset jetzt)
    {
        // Returns the validity text for an approved request, or null when nothing should be shown.
        if (r.Status != RequestStatus.Approved || Zustand.Regel is not { } p) return null;
        if (r.Reason == BlockReason.Program)
        {
            var exe = r.App;
            var blockierende = (Programme?.Liste.Programme ?? [])
                .Where(e => string.Equals(e.Exe, exe, StringComparison.Ordinal)).ToList();
            // A program approval shows no validity while no list entry matches the program or any
            // entry still blocks it.
            if (blockierende.Count == 0 || blockierende.Any(e => e.GesperrtAm(jetzt))) return null;
            // The earliest end of the time-limited entries. Min over nothing gives null, which
            // means the approval lasts until the parents change it.
            var bis = blockierende.Where(e => e.Zustand == ProgrammZustand.Befristet).Min(e => e.Bis);
            if (bis is not { } ende) return "gilt, bis deine Eltern es ändern";
            return "frei bis " + ZeitAusblick.Beschreiben(p, jetzt, ende).Text;
        }
        var g = r.GrantId is null ? null : Zustand.Freigaben.FirstOrDefault(x => x.Id == r.GrantId);
        if (g is null) return null;
        if (g.Kind == GrantKind.ExtraMinutes) return g.Day == p.LocalDate(jetzt) ? "gilt heute" : "abgelaufen";
        if (g.Kind == GrantKind.AllowUntil && !g.ActiveAt(jetzt))
            return g.Until is { } vorbei && vorbei <= jetzt ? "abgelaufen" : null;
        if (g.Kind == GrantKind.UnlimitedToday && g.Day != p.LocalDate(jetzt)) return "abgelaufen";
        if (g.Kind is not (GrantKind.AllowUntil or GrantKind.UnlimitedToday)) return null;
        // Evaluates with only this grant and zero other-device time to find how long the grant
        // alone keeps the app free.
        var d = ScreenTimeEngine.EvaluateUebersicht(p, Zustand.Ledger, [g], jetzt, 0);
        if (d.State == UsageState.Blocked) return null;
        var frei = jetzt.AddSeconds(d.RemainingSeconds);
        // If an UnlimitedToday grant reaches beyond midnight, "gilt heute" is shown instead of a
        // time on the next day.
        if (g.Kind == GrantKind.UnlimitedToday && p.LocalDate(frei) != p.LocalDate(jetzt)) return "gilt heute";
        return "frei bis " + ZeitAusblick.Beschreiben(p, jetzt, frei).Text;
    }

    private DateTimeOffset WebsiteJetzt => letzteZeit == default ? sys.WallNow : letzteZeit;

    /// <summary>
    /// A pending request is always reused. An approved one is reused unless it failed or, for
    /// "1tag", once its end has passed.
    /// </summary>
    private static bool WebsiteNochGueltig(WebsiteAnfrage r, DateTimeOffset jetzt)
    {
        if (r.Status == RequestStatus.Pending) return true;
        if (r.Status != RequestStatus.Approved || r.Umsetzung == "failed") return false;
        return r.Dauer != "1tag" || r.Bis is { } bis && bis > jetzt;
    }

    private WebsiteAnsicht WebsiteAnsichtFuer(WebsiteAnfrage r, DateTimeOffset jetzt)
    {
        // Maps status and the state of the unlock to a key and a child-facing text. An approved
        // "1tag" unlock that has already ended is shown as expired before the "applied" case.
        var (z, s) = r.Status switch
        {
            RequestStatus.Denied => ("abgelehnt", "Deine Eltern haben abgelehnt."),
            RequestStatus.Approved => r.Umsetzung switch
            {
                _ when r.Umsetzung == "applied" && r.Dauer == "1tag" && r.Bis is { } b && b <= jetzt
                    => ("abgelaufen", "Die Freigabe ist abgelaufen."),
                "applied" => ("freigeschaltet", "Freigeschaltet – du kannst die Website jetzt öffnen. Falls sie noch nicht lädt: ein paar Minuten warten und neu laden."),
                // Eltern-Sperre nach Freigabe ist ein eigener Ausgang
                "failed" when r.WarFreigeschaltet => ("wieder-gesperrt", "Deine Eltern haben die Website wieder gesperrt."),
                "failed" => ("fehlgeschlagen", "Erlaubt, aber noch nicht freigeschaltet – die Website bleibt gesperrt."),
                _ => ("erlaubt-wartet", "Erlaubt – der Eltern-PC schaltet sie frei. Bis dahin bleibt sie gesperrt."),
            },
            RequestStatus.Expired => ("abgelaufen", "Diese Anfrage ist abgelaufen."),
            _ => r.Gesendet ? ("wartet", "Bei deinen Eltern. Du bekommst hier Bescheid.")
                : websiteOhneVerbindung || channel is not IWebsiteKanal
                    ? ("nicht-verbunden", "Noch nicht gesendet: Dieser PC ist gerade nicht mit deinen Eltern verbunden.")
                    : ("wird-gesendet", "Wird an deine Eltern gesendet …"),
        };
        // The technical detail is passed on only for failed or re-blocked unlocks.
        return new WebsiteAnsicht(r.Id, r.Domain, z, s,
            z is "fehlgeschlagen" or "wieder-gesperrt" ? r.UmsetzungDetail : null,
            r.CreatedAt, r.Dauer, r.Bis);
    }

    /// <summary>Bis zu 10 jüngste Website-Anfragen des Kindes.</summary>
    public IReadOnlyList<WebsiteAnsicht> WebsiteStatus()
    {
        lock (sync)
        {
            var jetzt = WebsiteJetzt;
            return Zustand.Websites.Where(r => r.KindId == opt.KindId)
                .OrderByDescending(r => r.CreatedAt).Take(10)
                .Select(r => WebsiteAnsichtFuer(r, jetzt)).ToList();
        }
    }

    /// <summary>Laufende, frische Anfrage für die Domain: dieselbe statt einer
    /// zweiten, sonst neue Anfrage vormerken und sofort melden.</summary>
    public WebsiteAnsicht WebsiteAnfragen(string adresse, string? notiz = null)
    {
        lock (sync)
        {
            // Invalid addresses and bare public suffixes throw, and the message is meant for the
            // child.
            if (!BrowseDomain.TryNormalize(adresse, out var domain, out var warum))
                throw new ArgumentException(warum, nameof(adresse));
            if (BrowseDomain.IsPublicSuffix(domain))
                throw new ArgumentException("Das ist eine Domain-Endung (z. B. co.uk), keine einzelne Website.", nameof(adresse));
            var t = WebsiteJetzt;
            // An unfinished request for the same domain is returned again instead of creating a
            // second one.
            var vorhanden = Zustand.Websites.LastOrDefault(r => r.KindId == opt.KindId && r.Domain == domain && WebsiteNochGueltig(r, t));
            if (vorhanden is not null) return WebsiteAnsichtFuer(vorhanden, t);
            // At most MaxWebsiteOffen pending requests per child; the sixth throws.
            if (Zustand.Websites.Count(r => r.KindId == opt.KindId && r.Status == RequestStatus.Pending) >= MaxWebsiteOffen)
                throw new InvalidOperationException("Du hast schon 5 offene Website-Anfragen. Warte bitte auf deine Eltern.");
            // The note is trimmed, cut to 200 characters, and every control character is replaced
            // by a space.
            notiz = string.IsNullOrWhiteSpace(notiz) ? null : notiz.Trim();
            if (notiz is { Length: > 200 }) notiz = notiz[..200];
            if (notiz?.Any(char.IsControl) == true) notiz = new string(notiz.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
            var r = new WebsiteAnfrage { KindId = opt.KindId, Domain = domain, Note = notiz, CreatedAt = t };
            Zustand.Websites.Add(r);
            // Gesamtpuffer: entschiedene/alte Anfragen zuerst, offene behalten
            while (Zustand.Websites.Count > MaxWebsiteGespeichert)
            {
                // Removes the oldest decided entry first. Pending entries are never removed, so
                // the list can stay above MaxWebsiteGespeichert when all entries are pending.
                var i = Zustand.Websites.FindIndex(x => x.Status != RequestStatus.Pending);
                if (i < 0) break;
                Zustand.Websites.RemoveAt(i);
            }
            // Saved before sending, so the request survives if sending fails; WebsiteAbgleich
            // retries later.
            Speichern();
            WebsiteMelden(r);
            return WebsiteAnsichtFuer(r, t);
        }
    }

    private void WebsiteMelden(WebsiteAnfrage r)
    {
        // A successful send does not set Gesendet; only parent feedback does. This check prevents
        // resending in the meantime.
        if (gemeldeteWebsites.Contains(r.Id)) return;
        try
        {
            // A channel without website support counts as no connection.
            if (channel is not IWebsiteKanal k) throw new IOException("Kanal ohne Website-Anfragen");
            k.MeldeWebsiteAnfrage(new WebsiteAnfrageInhalt(r.Id, r.KindId, r.Domain, r.Note, r.CreatedAt));
            gemeldeteWebsites.Add(r.Id);
            websiteOhneVerbindung = false;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or InvalidOperationException) { websiteOhneVerbindung = true; }
    }

    /// <summary>Im Waechter-Takt: noch nicht bestätigte Anfragen erneut melden,
    /// Rückmeldungen der Eltern holen und übernehmen.</summary>
    private void WebsiteAbgleich()
    {
        // Each tick resends the child's pending requests that are not confirmed; WebsiteMelden
        // skips those already sent in this run.
        foreach (var r in Zustand.Websites.Where(r => r.KindId == opt.KindId && r.Status == RequestStatus.Pending && !r.Gesendet).ToList())
            WebsiteMelden(r);
        if (channel is not IWebsiteKanal k) return;
        IReadOnlyList<WebsiteRueckmeldung> rueck;
        // A failed fetch leaves all requests as they are until the next tick.
        try { rueck = k.HoleWebsiteRueckmeldungen(); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or InvalidOperationException) { return; }
        foreach (var m in rueck) if (m is not null) WebsiteUebernehmen(m);
    }
    private void WebsiteUebernehmen(WebsiteRueckmeldung m)
    {
        var r = Zustand.Websites.FirstOrDefault(x => x.Id == m.AnfrageId);
        // Feedback is applied only if its ID, child and domain all match the stored request.
        if (r is null || r.KindId != opt.KindId || m.Domain != r.Domain) return;
        // Any matching feedback confirms that the parents received the request.
        r.Gesendet = true;

        // Entscheidung einmal übernehmen: die gespeicherte Anfrage ist die Wahrheit.
        if (m.Status is RequestStatus.Approved or RequestStatus.Denied)
        {
            if (r.Status == RequestStatus.Pending)
            {
                // An approval needs the duration "dauerhaft" or "1tag", with Bis set exactly for
                // "1tag"; otherwise the whole message is ignored. == and != bind left to right
                // here.
                if (m.Status == RequestStatus.Approved && (m.Dauer is not ("dauerhaft" or "1tag")
                    || m.Dauer == "1tag" != m.Bis.HasValue))
                    return;
                r.Status = m.Status;
                r.Dauer = m.Status == RequestStatus.Approved ? m.Dauer : null;
                r.Bis = m.Status == RequestStatus.Approved ? m.Bis : null;
                r.EntschiedenAm = m.EntschiedenAm;
            }
            else if (r.Status != m.Status) return; // widersprüchliche Rückmeldung: keine Nachdatierung
        }

        // The unlock result is taken only for approved requests and only when its time is newer
        // than the stored one, so older reports cannot overwrite newer ones.
        if (r.Status == RequestStatus.Approved && m.Umsetzung is "applied" or "failed"
            && m.UmsetzungAm is { } am && (r.UmsetzungAm is not { } alt || am > alt))
        {
            // WarFreigeschaltet stays set, so a later "failed" shows as blocked again rather than
            // as never unlocked.
            if (m.Umsetzung == "applied") r.WarFreigeschaltet = true;
            r.Umsetzung = m.Umsetzung;
            // The detail text is cut to 300 characters.
            r.UmsetzungDetail = m.UmsetzungDetail is { Length: > 300 } d ? d[..300] : m.UmsetzungDetail;
            r.UmsetzungAm = am;
        }
    }

    public ScreenTimeRequest MehrZeitVormerken(string app)
    {
        // Creates and saves the request without sending it; the next tick reports it.
        lock (sync) { var r = AnfrageAnlegen(app, null); Speichern(); return r; }
    }
    private ScreenTimeRequest AnfrageAnlegen(string app, string? notiz)
    {
        var p = Zustand.Regel;
        var u = p is null ? null : ScreenTimeEngine.Evaluate(p, Zustand.Ledger, Zustand.Freigaben,
            letzteZeit, app, false, Andere(p, letzteZeit));
        // The reason is taken from the current decision when the app is blocked, and defaults to
        // Budget otherwise.
        return Zustand.Anfragen.Create(opt.KindId, u?.State == UsageState.Blocked ? u.Reason : BlockReason.Budget,
            app, notiz, letzteZeit);
    }

    public ScreenTimeRequest MehrZeitBitten(string app = "", string? notiz = null)
    {
        lock (sync)
        {
            var r = AnfrageAnlegen(app, notiz);
            Speichern();
            // Sends right away. On failure the ID stays unmarked, so Tick reports the request
            // later.
            try { channel.MeldeAnfrage(r); gemeldeteAnfragen.Add(r.Id); }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
                or System.Text.Json.JsonException or System.Net.Http.HttpRequestException
                or InvalidOperationException or TimeoutException) { /* nächster Tick */ }
            return r;
        }
    }

    public InfobereichStand InfobereichStand()
    {
        // Uebersicht takes the lock itself.
        var u = Uebersicht();
        return new InfobereichStand(u.Regel, u.Gesperrt, u.Grund, u.RestSekunden,
            // Ohne Budget zeigt der Kind-Bereich bewusst keine Restzeit; der Infobereich soll
            // deshalb nicht weiter von verbleibenden Sekunden sprechen.
            u.Regel && u.BudgetMinuten is null, u.Gesperrt ? u.WiederFrei?.Text : null);
    }

    public static readonly TimeSpan Takt = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan LeerlaufGrenze = TimeSpan.FromMinutes(3);
    public static readonly TimeSpan AnzeigeAbstand = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan MaxLuecke = TimeSpan.FromSeconds(10);
    /// <summary>
    /// 15·60 − 3·5 = 885 s, three ticks inside the fifteen-minute window.
    /// </summary>
    public static readonly long Warnung15AbSekunden = 15 * 60 - 3 * (long)Takt.TotalSeconds;

    // Frist, die ein gebetenes Programm zum Schließen bekommt, bevor es beendet wird.
    public static readonly TimeSpan SanftFrist = TimeSpan.FromSeconds(10);
    /// <summary>
    /// 10 s − 2.5 s = 7.5 s. With 5 s ticks, a process asked at t still waits at t+5 and is killed
    /// at t+10.
    /// </summary>
    private static TimeSpan SanftGrenze => SanftFrist - Takt / 2;
    /// <summary>
    /// PIDs seen on the previous and the current tick. The two sets swap roles at the end of each
    /// tick.
    /// </summary>
    private HashSet<int> sanftVorher = new(), sanftJetzt = new();
    /// <summary>
    /// Names of apps that had a window on the previous and the current tick.
    /// </summary>
    private HashSet<string> sanftFensterVorher = new(StringComparer.Ordinal), sanftFensterJetzt = new(StringComparer.Ordinal);
    /// <summary>
    /// Windowless blocked helpers collected in this tick's loop for SanftAufraeumen.
    /// </summary>
    private readonly List<WaechterProzess> sanftNeben = new();

    private void SanftGesehen(WaechterProzess p)
    {
        sanftJetzt.Add(p.Pid);
        if (p.HatFenster == true) sanftFensterJetzt.Add(ScreenTimePolicy.NormalizeApp(p.Name));
    }

    /// <summary>
    /// true, solange ein gesperrter Prozess noch nicht hart beendet werden soll: Ein schon im
    /// letzten Takt gesehener Prozess mit Fenster wird gebeten, sich zu schließen, und bekommt
    /// die Frist. Nebenprozesse ohne Fenster einer App, die im letzten Takt ein Fenster hatte,
    /// werden gemerkt und beim Aufräumen behandelt.
    /// </summary>
    private bool SanftWarten(WaechterProzess p, string name, bool neuePid)
    {
        // A process already asked under the same name waits while the monotonic time is within
        // SanftGrenze; after that it returns false and the process is killed. If the clock went
        // backwards, it returns false as well.
        var jetzt = sys.Monotonic;
        if (sanftGebeten.TryGetValue(p.Pid, out var g) && g.Name == name)
            return jetzt >= g.T && jetzt - g.T < SanftGrenze;
        // Grace is only for a process that ran on the previous tick and is blocked for the first
        // time. A process that is already blocked when it is first seen is killed at once.
        if (!neuePid || !sanftVorher.Contains(p.Pid)) return false;
        // Mit sichtbarem Fenster zuerst höflich um das Schließen bitten
        if (p.HatFenster == true)
        {
            // If the close request fails or throws, the process is killed on this tick.
            if (!SanftFragen(p)) return false;
            sanftGebeten[p.Pid] = (name, jetzt); return true;
        }
        // A windowless process gets grace only if its app had a window on the previous tick; it is
        // then handled in SanftAufraeumen.
        if (!sanftFensterVorher.Contains(name)) return false;
        sanftNeben.Add(p); return true;
    }

    private bool SanftFragen(WaechterProzess p)
    {
        // Any error other than out-of-memory or cancellation counts as a failed close request.
        try { return sys.Schliessen(p.Pid, p.Name); }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException) { return false; }
    }

    private void SanftAufraeumen(List<string> beendet)
    {
        var jetzt = sys.Monotonic;
        // A helper joins the earliest still-running close request for the same app, so it shares
        // that deadline and is asked too. Without such a request it is killed.
        foreach (var p in sanftNeben)
        {
            var name = ScreenTimePolicy.NormalizeApp(p.Name);
            TimeSpan? t = null;
            foreach (var (gebetenName, gebetenAm) in sanftGebeten.Values)
                if (gebetenName == name && jetzt >= gebetenAm && jetzt - gebetenAm < SanftGrenze)
                    t = t is { } schon && gebetenAm >= schon ? schon : gebetenAm;
            if (t is { } frueheste)
            { sanftGebeten[p.Pid] = (name, frueheste); SanftFragen(p); continue; }
            if (sys.Kill(p.Pid, p.Name)) beendet.Add(name);
        }
        sanftNeben.Clear();
        // Forgets close requests for PIDs not seen on this tick, so a reused PID starts fresh.
        foreach (var k in sanftGebeten.Keys.Where(k => !sanftJetzt.Contains(k)).ToList()) sanftGebeten.Remove(k);
        (sanftVorher, sanftJetzt) = (sanftJetzt, sanftVorher); sanftJetzt.Clear();
        (sanftFensterVorher, sanftFensterJetzt) = (sanftFensterJetzt, sanftFensterVorher); sanftFensterJetzt.Clear();
    }
}
