using System.Security.Principal;
using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// Holt die Programmliste der Eltern vom Relay: beim Start, alle 5 Minuten und bei neuer
/// Regelversion. Ein Fehler oder eine ungueltige Antwort laesst die letzte Liste gelten; das
/// Protokoll nennt nie Programmnamen.
/// </summary>
public sealed class ProgrammAbruf(ProgrammSperren sperren, ProgrammListenStore? store,
    Func<TimeSpan, CancellationToken, Task<JsonElement?>> holen,
    Func<IReadOnlyList<string>, TimeSpan, CancellationToken, Task<JsonElement?>>? melden,
    Func<DateTimeOffset> uhr, Action<string>? log)
{
    /// <summary>
    /// Abstand is the refetch interval. Takt is only how often SchleifeAsync asks Faellig, so a
    /// fetch happens about every 5 minutes, checked every 5 seconds.
    /// </summary>
    public static readonly TimeSpan Abstand = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan Takt = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan Zeitlimit = TimeSpan.FromSeconds(20);

    private DateTimeOffset? letzterAbruf;
    private int letzteVersion;
    private string? letzteZeile;

    public string Stand { get; private set; } = "";

    /// <summary>Faellig beim Start, nach 5 Minuten, bei neuer Regelversion und wenn die Uhr zurueckging.</summary>
    public bool Faellig(int regelVersion)
    {
        // No fetch yet, or a changed rule version, is always due.
        if (letzterAbruf is not { } zuletzt || regelVersion != letzteVersion) return true;
        var jetzt = uhr();
        // A clock set back counts as due, so fetching does not stop until the clock catches up
        // again.
        return jetzt < zuletzt || jetzt - zuletzt >= Abstand;
    }

    public async Task<bool> PruefenAsync(int regelVersion, CancellationToken ct)
    {
        if (!Faellig(regelVersion)) return false;
        // Set before the fetch, so a failed fetch also waits a full interval before the next try,
        // unless the rule version changes.
        letzterAbruf = uhr();
        letzteVersion = regelVersion;
        JsonElement? antwort;
        try { antwort = await holen(Zeitlimit, ct); }
        catch (Exception e) when (e is HttpRequestException or TimeoutException or RelayException or IOException
            or JsonException or InvalidOperationException)
        {
            Stand = "fehler:" + e.GetType().Name;
            Protokoll("programme: Abruf " + Stand + " - letzte Liste bleibt");
            return false;
        }
        var liste = ProgrammListenFormat.Lesen(antwort, uhr(), out var fehler);
        if (liste is null)
        {
            Stand = "ungueltig:" + fehler;
            Protokoll("programme: Abruf " + Stand + " - letzte Liste bleibt");
            return false;
        }
        // The list takes effect before it is saved. A failed save keeps the in-memory list,
        // reports speichern-fehler and still returns true.
        sperren.Setzen(liste);
        Stand = "ok";
        try { store?.Speichern(liste); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        { Stand = "speichern-fehler:" + e.GetType().Name; }
        Protokoll(Stand == "ok" ? $"programme: Abruf ok ({liste.Programme.Count} Eintraege)" : "programme: Abruf " + Stand);
        // Seen names are reported only after a fetch that produced a valid list.
        await GesehenMelden(ct);
        return true;
    }

    // Die gesehenen Programmnamen gehen an die Eltern; nur tatsaechlich gemeldete verlassen den Vorrat.
    private async Task GesehenMelden(CancellationToken ct)
    {
        var gesehen = sperren.GesehenListe();
        if (melden is null || gesehen.Count == 0) return;
        try
        {
            await melden(gesehen, Zeitlimit, ct);
            // Names leave the pool only after melden returned without throwing; on failure they
            // are sent again next round. Its JSON result is ignored.
            sperren.Gemeldet(gesehen);
        }
        catch (Exception e) when (e is HttpRequestException or TimeoutException or RelayException or IOException
            or JsonException or InvalidOperationException)
        { Protokoll("programme: Melden fehler:" + e.GetType().Name); }
    }

    public async Task SchleifeAsync(Func<int> regelVersion, CancellationToken ct, TimeSpan? takt = null)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await PruefenAsync(regelVersion(), ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception e) when (e is not OutOfMemoryException)
            { Protokoll("programme: interner Fehler " + e.GetType().Name); }
            try { await Task.Delay(takt ?? Takt, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    private void Protokoll(string zeile)
    {
        // Derselbe Stand zweimal hintereinander steht nur einmal im Protokoll.
        if (zeile == letzteZeile) return;
        letzteZeile = zeile;
        WarnWeg.Sicher(log, zeile);
    }
}

/// <summary>Startpfad der Programmliste: gespeicherte Liste sofort, danach der Abruf im Takt.</summary>
public static class ProgrammDienst
{
    public static async Task Starten(Waechter w, string ordner, IReadOnlyCollection<SecurityIdentifier>? zusatz,
        Func<IPolicyChannel?> kanal, Action<string> log, CancellationToken ct)
    {
        ProgrammListenStore? store = null;
        try
        {
            store = new ProgrammListenStore(ordner, zusatz);
            w.Programme = new ProgrammSperren(store.LadenOderBeiseite(log));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException
            or NotSupportedException or ArgumentException)
        {
            // Without a usable store the list lives only in memory and no save is attempted.
            store = null;
            w.Programme = new ProgrammSperren();
            WarnWeg.Sicher(log, "programme: Speicher nicht nutzbar (" + e.GetType().Name + ") - Liste nur im Speicher");
        }
        if (ct.IsCancellationRequested) return;
        var abruf = new ProgrammAbruf(w.Programme, store,
            (z, c) => kanal() is RelayPolicyChannel r ? r.HoleProgrammListeAsync(z, c)
                : throw new IOException("kein Relay-Kanal"),
            (namen, z, c) => kanal() is RelayPolicyChannel r ? r.MeldeProgrammeAsync(namen, z, c)
                : throw new IOException("kein Relay-Kanal"),
            () => DateTimeOffset.UtcNow, log);
        await abruf.SchleifeAsync(() => w.Zustand.RegelVersion, ct);
    }
}
