using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// Baut die Action1-Übersicht: Geräte, Updates, Schwachstellen, Anzeigen, Zuordnung, Ampel.
/// Besitzt den Abruf der Endpunkte, die Zusammenstellung und die Wiederholung.
/// </summary>
public sealed class Action1Dienst
{
    /// <summary>Eigene Tresoradresse für den Action1-Lesezugang.</summary>
    public const string TresorZiel = "TALTAVO.Action1.EU.ReadOnly";

    private Action1ReadCache? cache;
    private Konfig konfig;
    private TimeProvider uhr;
    private string? nichtEingerichtet;
    private Action1Drossel? drossel;
    private Action<string>? warnung;
    /// <summary>Startet eine Runde in den Hintergrund; die Prüfung liest den Stand nur aus.</summary>
    private readonly Func<Func<Task>, Task> starten;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Lock sync = new();
    private DateTimeOffset? nichtErreichbarSeit;

    /// <summary>Testmodus oder kein Tresorzugang: keine Endpunktzugriffe.</summary>
    public Action1Dienst(Action1ReadCache? cache, Konfig k, TimeProvider clock, string? mangel, Action1Drossel? drossel = null, Action<string>? warnung = null, Func<Func<Task>, Task>? hintergrundStart = null)
    {
        this.cache = cache;
        this.konfig = k;
        uhr = clock;
        this.nichtEingerichtet = mangel;
        this.drossel = drossel;
        this.warnung = warnung;
        // The start delegate can be swapped so a caller can run or await the background round
        // directly instead of via Task.Run.
        starten = hintergrundStart ?? (Func<Func<Task>, Task>)Task.Run;
    }

    /// <summary>Der zuletzt geladene Stand; null vor dem ersten Abruf.</summary>
    public Action1Uebersicht? Letzte { get; private set; }

    /// <summary>Die zuletzt gestartete Hintergrundrunde; null wenn keine lief.</summary>
    public Task? Aktualisierung { get; private set; }

    /// <summary>Ob ein Lesezugang eingerichtet ist.</summary>
    public bool Angebunden => cache is not null;

    /// <summary>Baut den Dienst oder einen nicht angebundenen Testdienst aus der Konfiguration.</summary>
    public static Action1Dienst FuerCockpit(Konfig k, bool test, Action<string>? warnung = null)
    {
        if (test) return new Action1Dienst(null, k, TimeProvider.System, "Testmodus: Action1 ist nicht angebunden (keine Tresorzugriffe).");
        var cred = VorschauHost.ReadCredential();
        if (cred is null) return new Action1Dienst(null, k, TimeProvider.System, "Kein Action1-Lesezugang im Windows-Tresor (" + TresorZiel + ").");
        var api = Action1ReadOnlyApi.FuerCockpit(cred.Value.client_id, cred.Value.client_secret);
        return new Action1Dienst(new Action1ReadCache(api, TimeProvider.System), k, TimeProvider.System, null, Action1Drossel.Prozess, warnung);
    }

    private Action1Diagnose? Diagnose() => drossel is null ? null
        : new Action1Diagnose(
            drossel.AnfragenLetzteMinute, drossel.MaxProMinute,
            drossel.Letzte429Utc, drossel.Letztes429RetryAfter is { } d ? (int)Math.Ceiling(d.TotalSeconds) : null);

    /// <summary>
    /// Order matters: the local limit case must come before the general 429 case, and the
    /// status-code case before the bare HttpRequestException.
    /// </summary>
    private static string Grund(Exception e) => e switch
    {
        Action1RateLimitException r when r.Lokal =>
            $"Drossel: höchstens {20} Anfragen/Minute erreicht, frühestens in {Math.Ceiling(r.RetryAfter.TotalSeconds)} s",
        Action1RateLimitException r => $"Action1 bremst (HTTP 429), nächster Versuch frühestens in {Math.Ceiling(r.RetryAfter.TotalSeconds)} s",
        OperationCanceledException => "Zeitlimit",
        HttpRequestException h when h.StatusCode is { } s => $"HTTP {(int)s}",
        HttpRequestException => "Verbindung fehlgeschlagen",
        JsonException => "Antwort ungültig",
        InvalidOperationException => "Organisation nicht eindeutig",
        _ => "Fehler"
    };

    /// <summary>Eine bekannte Fehlerart ist lesbar; ein Abbruch der Aufgabe selbst nicht.</summary>
    private static bool Lesbar(Exception e, CancellationToken ct) => !ct.IsCancellationRequested && e is
        HttpRequestException or JsonException or OperationCanceledException or InvalidOperationException;

    /// <summary>Lädt die Übersicht neu; im Cache liegende Antworten kosten keine Anfrage.</summary>
    public async Task<Action1Uebersicht> Lesen(CancellationToken ct = default)
    {
        var ungeladen = new Dictionary<string, Action1Lesung<Action1MissingUpdates>>();
        var keineBestaende = new Dictionary<string, Action1Lesung<IReadOnlyList<Action1Schwachstelle>>>();
        // Without a read access no gate is taken and no request is made; the result carries only
        // the not-set-up text.
        if (cache is null)
        {
            Letzte = Action1Auswertung.Bauen(
                new Action1Rohstand(null, ungeladen, keineBestaende, null, null, nichtEingerichtet ?? "Action1 nicht eingerichtet.", null),
                konfig, uhr.GetUtcNow());
            return Letzte;
        }
        // The gate allows one round at a time, so background and page rounds never double the
        // request count.
        await gate.WaitAsync(ct);
        try
        {
            Action1Observation<IReadOnlyList<Action1Inventar>>? inv = null;
            string? fehler = null;
            var gebremst = false;
            try { inv = await cache.Inventar(ct); }
            catch (Exception e) when (Lesbar(e, ct)) { fehler = Grund(e); gebremst = e is Action1RateLimitException; }
            // Je Gerät zwei Antworten holen; ein ausgebliebener Endpunkt wird nie mit einem
            // Bestand ohne Einträge verwechselt.
            var updates = new Dictionary<string, Action1Lesung<Action1MissingUpdates>>(StringComparer.Ordinal);
            var vulns = new Dictionary<string, Action1Lesung<IReadOnlyList<Action1Schwachstelle>>>(StringComparer.Ordinal);
            // Eine Drosselung beendet die Runde: die restlichen Geräte würden innerhalb derselben
            // Minute wieder auffallen und stünden als Gerätefehler da. So sieht man die Drossel.
            var stopp = gebremst ? fehler : null;
            // Geräte mit einer Seriennummer aus der Konfiguration zuerst, danach die zuletzt gesehenen.
            var sns = konfig.Eltern.Select(e => e.Action1Seriennummer).Concat(konfig.Kinder.Select(c => c.Action1Seriennummer))
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x!.Trim().ToUpperInvariant()).ToHashSet(StringComparer.Ordinal);
            // Example: two configured serials and three others give the configured two first, each
            // group newest LastSeen first; a missing LastSeen sorts last.
            var reihenfolge = (inv?.Value ?? Array.Empty<Action1Inventar>())
                .OrderBy(x => sns.Contains((x.Serial ?? "").Trim().ToUpperInvariant()) ? 0 : 1)
                .ThenByDescending(x => Action1Auswertung.Zeit(x.LastSeen) ?? DateTimeOffset.MinValue);
            foreach (var g in reihenfolge)
            {
                // The local function shares stopp, so a limit hit on one device turns all later
                // reads into "not loaded" without a request.
                async Task<Action1Lesung<T>> Lies<T>(Func<Task<Action1Observation<T>>> lesen)
                {
                    // A local limit text starting with "Drossel" is passed on as is; other stop
                    // reasons get the "Nicht geladen" prefix.
                    if (stopp is not null) return new Action1Lesung<T>(null, stopp.StartsWith("Drossel", StringComparison.Ordinal) ? stopp : "Nicht geladen: " + stopp);
                    try { return new Action1Lesung<T>(await lesen(), null); }
                    catch (Exception e) when (Lesbar(e, ct)) { var grund = Grund(e); if (e is Action1RateLimitException) stopp = grund; return new Action1Lesung<T>(null, grund); }
                }
                updates[g.Id] = await Lies(() => cache!.MissingUpdates(g.Id, ct));
                vulns[g.Id] = await Lies(() => cache!.Schwachstellen(g.Id, ct));
            }
            var jetzt = uhr.GetUtcNow();
            // Der Zeitanker gilt nur für eine zusammenhängende Ausfallzeit: erst Erfolg räumt ihn weg,
            // der erste Fehlschlag danach setzt ihn neu.
            DateTimeOffset? seit;
            // sync guards the anchor because a background round and the flag check can overlap
            // outside the gate.
            lock (sync)
            {
                // ??= keeps the first failure time across repeated failures, so "since" shows the
                // start of the outage.
                if (inv is null || inv.Freshness == Action1Freshness.Stale) nichtErreichbarSeit ??= jetzt;
                else nichtErreichbarSeit = null;
                seit = nichtErreichbarSeit;
            }
            if (fehler is not null || inv?.Freshness == Action1Freshness.Stale)
                warnung?.Invoke($"Action1 nicht lesbar ({fehler ?? "veraltet"}), seit {seit:O}");
            var ergebnis = Action1Auswertung.Bauen(new Action1Rohstand(inv, updates, vulns, seit, fehler, null, Diagnose()), konfig, jetzt);
            Letzte = ergebnis;
            return ergebnis;
        }
        finally { gate.Release(); }
    }

    /// <summary>Die Kritisch-Zahlen des letzten Standes, wenn er frisch genug ist; sonst leer.</summary>
    public IReadOnlyList<Action1Kritisch> KritischeAusLetztemStand()
    {
        var u = Letzte;
        // Only a live or cached state counts; an error or not-set-up state yields no critical
        // numbers rather than zeros.
        if (u is null || u.Status is not ("live" or "cache")) return [];
        if (uhr.GetUtcNow() - u.AbgerufenUtc > Action1Auswertung.DatenFrisch) return [];
        return u.Geraete
            .Where(g => g.Zuordnung is not null && g.Updates.Stand == "ok")
            .Select(g => new Action1Kritisch(g.Name + " von " + g.Zuordnung!.Name, g.Updates.Eintraege.Count(x => x.Kritisch)))
            .ToList();
    }

    /// <summary>Prüfung des Windows-Update-Stands eines Kindes über Action1.</summary>
    public Pruefung UpdatesPruefung(KindKonfig kind)
    {
        var u = Letzte;
        var jetzt = uhr.GetUtcNow();
        // A state older than 60 seconds starts a refresh, but this call still answers from the old
        // state.
        if (cache is not null && (u is null || jetzt - u.AbgerufenUtc > TimeSpan.FromSeconds(60)))
        {
            // Ein fehlender oder älterer Stand wird im Hintergrund erneuert; die Prüfung selbst
            // wartet nicht darauf. Mehr als eine Runde läuft nicht zugleich.
            lock (sync)
            {
                // A new round starts only when none is running; the check is under sync so two
                // checks cannot both start one.
                if (Aktualisierung is null or { IsCompleted: true })
                {
                    Aktualisierung = starten(async () =>
                    {
                        try { await Lesen(CancellationToken.None); }
                        catch (Exception e) when (e is not OutOfMemoryException)
                        {
                            if (warnung is not null) warnung("Action1-Hintergrundabruf: " + e.GetType().Name);
                        }
                    });
                }
            }
        }
        if (cache is null) return new(Action1Auswertung.KriteriumTitel, Ampel.Grau, nichtEingerichtet ?? "Action1 nicht eingerichtet.", Pflicht: false);
        if (u is null) return new(Action1Auswertung.KriteriumTitel, Ampel.Grau, "Action1 wird gelesen – Update-Stand noch unbekannt.", Pflicht: false);
        // Staleness is checked before the device lookup, so an old state shows yellow even if the
        // device is found.
        if (jetzt - u.AbgerufenUtc > Action1Auswertung.DatenFrisch)
            return new(Action1Auswertung.KriteriumTitel, Ampel.Gelb, $"Action1-Stand veraltet ({u.AbgerufenUtc.ToLocalTime():dd.MM. HH:mm}).", Pflicht: false);
        // The match is on the assignment name, ignoring case; with two devices for one child, the
        // first in device order wins.
        var geraet = u.Geraete.FirstOrDefault(x => x.Zuordnung is not null && x.Zuordnung.Art == "kind"
            && string.Equals(x.Zuordnung.Name, kind.Name, StringComparison.OrdinalIgnoreCase));
        if (geraet is null)
        {
            var grund = u.Status == "nicht-erreichbar" ? u.Hinweis ?? "Action1 nicht erreichbar."
                : "Kein Action1-Gerät mit der Seriennummer von " + kind.Name + " gefunden (cockpit.json: Action1Seriennummer).";
            return new(Action1Auswertung.KriteriumTitel, Ampel.Grau, grund, Pflicht: false);
        }
        return new(Action1Auswertung.KriteriumTitel, Action1Auswertung.AmpelAus(geraet.UpdatesAmpel.Ampel), geraet.Name + ": " + geraet.UpdatesAmpel.Text, Pflicht: false);
    }
}
