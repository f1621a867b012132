// Zeitgesteuerte Websites – lokaler Browse-Fassade: Begriffe, Prüfungen,
// Browse-Auftrag-Journal, Ablauf-Durchlauf.

using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace FenvaRix;

/// <summary>Testuhr des Ablauf-Durchlaufs.</summary>
internal sealed class BrowseAblaufTestUhr : TimeProvider
{
    /// <summary>
    /// Single lock guarding now, timers and every timer's due time, including the Timer instances'
    /// own state.
    /// </summary>
    private readonly object gate = new();
    private readonly List<Timer> timers = [];
    private DateTimeOffset now;

    public BrowseAblaufTestUhr(DateTimeOffset jetzt) => now = jetzt;

    public override DateTimeOffset GetUtcNow()
    {
        lock (gate) return now;
    }

    /// <summary>Wartende Timer – ohne wartenden Durchlauf ist der Ruhezustand
    /// echte Ereignisfreiheit, nicht nur Zeitmangel.</summary>
    public int Wartend
    {
        get
        {
            // A timer counts as pending only while armed: fired, disarmed and disposed timers have
            // a null due time and are not counted.
            lock (gate) return timers.Count(x => x.faellig is not null);
        }
    }

    /// <summary>Rückt die Uhr vor und löst die fällig gewordenen Timer aus.</summary>
    public void Weiter(TimeSpan delta)
    {
        if (delta < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(delta));
        Timer[] faellig;
        lock (gate)
        {
            now += delta;
            // A timer due at now+5s does not fire after Weiter(3s) but fires after a further
            // Weiter(2s), since the check is inclusive; a null due time never compares true, so
            // unarmed timers are skipped.
            faellig = timers.Where(x => x.faellig <= now).ToArray();
            // Clearing the due time under the lock marks the timer as fired before its callback
            // runs, so a callback calling Change can rearm it for a later Weiter.
            foreach (Timer t in faellig) t.faellig = null; // fällig: Lauf ist angelaufen
        }
        // Callbacks run on the caller's thread after gate is released, in list order.
        foreach (Timer t in faellig) t.callback(t.state); // außerhalb der Sperre
    }

    public override ITimer CreateTimer(
        TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
    {
        var timer = new Timer(this, callback, state);
        lock (gate) timers.Add(timer);
        timer.Change(dueTime, period);
        return timer;
    }

    private sealed class Timer : ITimer
    {
        private readonly BrowseAblaufTestUhr uhr;
        internal readonly TimerCallback callback;
        internal readonly object? state;
        internal DateTimeOffset? faellig;
        private bool disposed;

        public Timer(BrowseAblaufTestUhr clock, TimerCallback cb, object? value)
        {
            uhr = clock;
            callback = cb;
            state = value;
        }

        public bool Change(TimeSpan dueTime, TimeSpan period)
        {
            // Periodic timers are rejected; only one-shot due times are modelled.
            if (period != Timeout.InfiniteTimeSpan)
                throw new NotSupportedException("Testuhr erlaubt nur Einmal-Timer.");
            lock (uhr.gate)
            {
                if (disposed) return false;
                // An infinite due time disarms the timer but leaves it registered until Dispose
                // removes it.
                faellig = dueTime == Timeout.InfiniteTimeSpan ? null : uhr.now + dueTime;
                return true;
            }
        }

        public void Dispose()
        {
            lock (uhr.gate)
            {
                disposed = true;
                faellig = null;
                _ = uhr.timers.Remove(this);
            }
        }

        public ValueTask DisposeAsync()
        {
            Dispose();
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>Ein Ablauf-Durchlauf auf der gemeinsamen Uhr:
/// frischer Lauf mit der Browse-Uhr, Prüfung, Fristunterstellung, Schreibweg.</summary>
public sealed record WebsiteAblaufDurchlauf(
    DateTimeOffset Stichtag, string Revision, string? AuftragId, WebsiteErgebnis? Ergebnis);

/// <summary>Eine Instanz des Ablauf-Durchlaufs über dieselben Bausteine wie
/// Benutzeraktionen und Erholung. Kein zweiter Service-Preflight: die
/// Anerkennung liegt zum Zeitpunkt des Auslösens; nach Auslauf eine neue
/// Auslösung.</summary>
public sealed class BrowseAblaufWorker
{
    private readonly DienstSperrenApi api;
    private readonly TimeProvider zeit;
    private readonly AdGuardListen? listen;
    private readonly BrowseAuftraege journal;
    /// <summary>
    /// Admits one Durchlauf at a time.
    /// </summary>
    private readonly SemaphoreSlim serial = new(1, 1);
    private Action<string>? warnung;
    /// <summary>
    /// Damaged-line count most recently seen, used to suppress repeated warnings.
    /// </summary>
    private int gemeldet;

    /// <summary>Warnung zu einer beschädigten Randzeile: zwei zeitversetzte
    /// Durchläufe mit derselben Störung melden sie genau einmal.</summary>
    private void BeschaedigtMelden(int kaputt)
    {
        int vorher = gemeldet;
        // Worked sequence: counts 2, 2, 0, 2 give a warning, silence, silence, then a warning
        // again, because 0 resets the stored value.
        gemeldet = kaputt;
        if (kaputt == 0 || kaputt == vorher) return;
        Action<string>? meld = warnung;
        string meldung = $"Ablauf gestört: {kaputt} beschädigte Markerzeile(n) befristeter Website-Freigaben übersprungen – " +
            "intakte befristete Freigaben laufen weiter ab, die beschädigten nicht. Bitte prüfen.";
        // When WarnWeg.Sicher returns false while a warning callback is set, the stored count is
        // reset so the next run with the same damage warns again.
        if (!WarnWeg.Sicher(meld, meldung) && warnung is not null) gemeldet = 0;
    }

    public BrowseAblaufWorker(
        DienstSperrenApi api, string auditPfad, string speicherPfad, TimeProvider zeit,
        AdGuardListen? listen = null, Action<string>? warnung = null)
    {
        this.api = api;
        this.zeit = zeit;
        this.listen = listen;
        this.warnung = warnung;
        // The journal gets the same API and warning callback as the worker.
        journal = new BrowseAuftraege(api, auditPfad, speicherPfad, warnung);
    }

    public async Task<WebsiteAblaufDurchlauf> Durchlauf(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // A zero timeout makes a concurrent call fail with 409 at once instead of queueing; this
        // throw sits before the try, so the finally never releases a slot it did not take.
        if (!await serial.WaitAsync(0, ct))
            throw new DienstFehler(409, "Ablauf-Durchlauf läuft bereits. Kein weiterer Versuch gestartet.");

        try
        {
            // An unresolved journal entry stops the run before any settings are read.
            BrowseAuftraege.PruefeGeklaert(journal.Lesen());

            // The same instant is used for the expiry check, the expiry itself and the returned
            // record.
            DateTimeOffset stichtag = zeit.GetUtcNow(); // jetzt, nicht ein Zeitpunkt der letzten Uhr
            JsonNode? st = await api.Einstellungen(ct);
            ct.ThrowIfCancellationRequested();
            string revision = DienstSperren.Revision(st);
            // Harte Prüfung zuerst: beschädigte Einzelzeile vor Fehlende-Kopf-Ausfall,
            // nach Beheben ohne Neustart aufnehmen. Gesundes Journal: Null.
            bool hatAblauf = BrowseAdGuard.AblaufPruefen(st, stichtag, out int kaputt);
            BeschaedigtMelden(kaputt);
            if (!hatAblauf)
            {
                // With no timed website entries due, the list-based expiry runs only if lists were
                // given and report it as needed; if it yields nothing, the result has no job id
                // and no outcome.
                bool taktAblauf = listen is not null && listen.AblaufNoetig(st, stichtag);
                // The null-forgiving operator holds because taktAblauf is true only when listen is
                // non-null.
                if (taktAblauf && await listen!.AblaufAusfuehren(revision, stichtag, ct) is { } ak)
                    return new WebsiteAblaufDurchlauf(stichtag, revision, ak.Item1, ak.Item2);
                return new WebsiteAblaufDurchlauf(stichtag, revision, null, null);
            }
            // Fresh job id as 32 hex digits without hyphens.
            string id = Guid.NewGuid().ToString("N");
            WebsiteErgebnis erg = await journal.AutomatischerAblauf(id, revision, stichtag, ct);
            return new WebsiteAblaufDurchlauf(stichtag, revision, id, erg);
        }
        catch (DienstFehler) { throw; }
        catch (OperationCanceledException) { throw; }
        catch (Exception)
        {
            // Errors other than DienstFehler and cancellation are collapsed into a 502 without
            // retrying or undoing anything.
            throw new DienstFehler(502,
                "Ablauf-Durchlauf nicht sicher abgeschlossen. Keine automatische Wiederholung oder Rücknahme.");
        }
        finally
        {
            // Released on every path after a successful WaitAsync, so a failed run never blocks
            // later runs.
            serial.Release();
        }
    }
}
