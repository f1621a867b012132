/*
 * Takes approved website-unblock requests from the relay, writes them into the AdGuard Home user
 * rules and keeps one ledger entry per request in a persisted store. Durchlauf first re-reports
 * outcomes that are already finished, then runs Umsetzen on at most ten open requests and reports
 * each result. Umsetzen checks the request, saves it as "Begonnen" before writing, writes through
 * the day journal or the permanent list, and reads the rules back. A write that is not confirmed
 * goes to Klaeren, which only reads back and never writes again. Every ledger change goes through
 * Merken, which saves the whole list, and one semaphore serializes passes with the ledger step of
 * WiederSperren.
 */
using System.Text.Json.Nodes;
using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// Umsetzung von genehmigten Website-Freigaben am Kinderfilter (AdGuard Home).
///
/// Jede Umsetzung wird vor dem Schreiben als begonnen vermerkt. Nach dem
/// Schreiben wird zurückgelesen; ein ungewisser Ausgang wird nur durch
/// Zurücklesen geklärt und nie automatisch wiederholt.
/// </summary>
public sealed partial class WebsiteUmsetzung
{
    /// <summary>Obergrenze je Durchlauf gegen ausufernden Verbrauch.</summary>
    public const int MaxJeDurchlauf = 10;

    private readonly IWebsiteRelay relay;
    private readonly DienstSperrenApi api;
    private readonly BrowseAuftraege journal;
    private readonly BrowseDauerhaft dauerhaft;
    /// <summary>
    /// Holds the ledger; Laden returns the list and Speichern persists it whole.
    /// </summary>
    private readonly WebsiteUmsetzungStore store;
    private readonly TimeProvider zeit;
    private readonly Action<string>? log;

    // Höchstens ein Durchlauf gleichzeitig; WiederSperren wartet darauf.
    private readonly SemaphoreSlim serial = new(1, 1);

    public WebsiteUmsetzung(
        IWebsiteRelay relay, DienstSperrenApi api, BrowseAuftraege journal,
        BrowseDauerhaft dauerhaft, WebsiteUmsetzungStore store,
        TimeProvider zeit, Action<string>? log = null
    )
    {
        this.relay = relay;
        this.api = api;
        this.journal = journal;
        this.dauerhaft = dauerhaft;
        this.store = store;
        this.zeit = zeit;
        this.log = log;
    }

    private void Log(string text)
    {
        // Das Protokoll spiegelt den Schritt nur; was schief ging, steht im Ergebnis.
        try
        {
            log?.Invoke(text);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>Holt genehmigte Website-Freigaben ab, setzt sie um und meldet das Ergebnis.</summary>
    public async Task<WebsiteUmsetzungDurchlauf> Durchlauf(CancellationToken ct)
    {
        // With a zero timeout this does not wait: if a pass already holds the semaphore, this call
        // returns empty counts at once.
        if (!await serial.WaitAsync(0, ct))
        {
            return new(0, 0, 0, 0);
        }
        try
        {
            IReadOnlyList<RelayAnfrage> approved = await relay.Genehmigte(ct);
            // Only website-type requests whose state is "approved" are handled; other entries in
            // the list are ignored.
            List<RelayAnfrage> anfragen =
                approved.Where(a => a.Type == WebsiteVertrag.Typ && a.State == "approved").ToList();
            // Loaded once per pass; all steps change this same list, and each change is saved
            // immediately.
            List<UmsetzungEintrag> ledger = store.Laden();

            int umgesetzt = 0;
            int fehl = 0;
            int gemeldet = 0;

            // 1) Erst schon abgeschlossene Ausgänge nachmelden.
            foreach (RelayAnfrage a in anfragen)
            {
                UmsetzungEintrag? ein = ledger.FirstOrDefault(x => x.RequestId == a.RequestId);
                // Applies to finished entries that are either still unreported or not yet
                // fulfilled at the relay, so a report that failed in an earlier pass is retried
                // here. "Begonnen" entries are not reported here; they are handled in step 2.
                if (ein is not null
                    && (ein.Zustand == "Applied" || ein.Zustand == "Failed")
                    && (!ein.Gemeldet || a.Fulfillment is null)
                    && await Melden(ledger, ein, ct))
                {
                    gemeldet++;
                }
            }

            // 2) Dann neue Freigaben umsetzen; Obergrenze je Durchlauf gegen
            // ausufernden Verbrauch.
            List<RelayAnfrage> offen = anfragen
                .Where(a => a.Fulfillment is null
                    && !ledger.Any(x => x.RequestId == a.RequestId
                        && (x.Zustand == "Applied" || x.Zustand == "Failed")))
                .Take(MaxJeDurchlauf)
                .ToList();
            if (offen.Count == 0)
            {
                // Only step-1 reports can be nonzero here; umgesetzt and fehl are still 0.
                return new(0, umgesetzt, fehl, gemeldet);
            }

            // Die Geräte der Familie nur einmal je Durchlauf laden, nicht je Anfrage.
            IReadOnlyList<RelayGeraet> geraete = await relay.Geraete(ct);
            foreach (RelayAnfrage a in offen)
            {
                // Every return path of Umsetzen ends in Final with "Applied" or "Failed", so
                // anything other than Applied counts as a failure.
                UmsetzungEintrag ergebnis = await Umsetzen(a, geraete, ledger, ct);
                if (ergebnis.Zustand == "Applied")
                {
                    umgesetzt++;
                }
                else
                {
                    fehl++;
                }

                // If this report fails, the entry stays unreported and step 1 of a later pass
                // retries it.
                if (await Melden(ledger, ergebnis, ct))
                {
                    gemeldet++;
                }
            }

            // The first count is the number of requests attempted in step 2.
            return new(offen.Count, umgesetzt, fehl, gemeldet);
        }
        finally
        {
            serial.Release();
        }
    }

    /// <summary>
    /// Schreibt den Ausgang auf <paramref name="basis"/> fest, merkt ihn als
    /// noch nicht gemeldet und protokolliert ihn.
    /// </summary>
    private UmsetzungEintrag Final(
        List<UmsetzungEintrag> ledger, UmsetzungEintrag basis, string zustand, string? detail
    )
    {
        // Gemeldet is reset so that a new outcome is reported even if an earlier outcome for the
        // same request already was.
        UmsetzungEintrag ausgang = basis with
        {
            Zustand = zustand,
            Detail = detail,
            Gemeldet = false,
            Zeit = zeit.GetUtcNow(),
        };
        Merken(ledger, ausgang);
        Log($"website: Anfrage {ausgang.RequestId} {zustand}{(detail is null ? "" : " - " + detail)}");
        return ausgang;
    }

    /// <summary>
    /// Setzt eine Anfrage um. Vor dem Schreiben wird der Eintrag als begonnen
    /// gespeichert, damit ein ungewisser Ausgang später geklärt statt wiederholt wird.
    /// </summary>
    private async Task<UmsetzungEintrag> Umsetzen(
        RelayAnfrage a, IReadOnlyList<RelayGeraet> geraete,
        List<UmsetzungEintrag> ledger, CancellationToken ct
    )
    {
        // Not stored yet. If a check fails, Final stores this entry directly as Failed, without a
        // "Begonnen" step.
        var begonnen = new UmsetzungEintrag(
            a.RequestId, null, null, null, null, "Begonnen", null, null, false, zeit.GetUtcNow()
        );

        UmsetzungEintrag? frueher = ledger.FirstOrDefault(x => x.RequestId == a.RequestId);
        // A stored "Begonnen" entry means a write may or may not have reached AdGuard, so it is
        // only read back.
        if (frueher is not null && frueher.Zustand == "Begonnen")
        {
            // Ein früherer Versuch blieb ohne Ergebnis: nur klären, nicht wiederholen.
            return await Klaeren(ledger, frueher, frueher: true, ct);
        }

        // The device must be in the family list and not revoked.
        if (!geraete.Any(g => g.DeviceId == a.DeviceId && !g.Revoked))
        {
            return Final(ledger, begonnen, "Failed", "Gerät gehört nicht (mehr) zur Familie – nicht umgesetzt.");
        }
        WebsiteAnfrageInhalt? anfrage = WebsiteVertrag.AnfrageLesen(a.Payload);
        if (anfrage is null)
        {
            return Final(ledger, begonnen, "Failed", "Anfrage des Kinder-PCs unlesbar – nicht umgesetzt.");
        }
        WebsiteEntscheidungInhalt? freigabe = WebsiteVertrag.EntscheidungLesen(a.Decision?.Payload, out string fehler);
        if (freigabe is null)
        {
            return Final(ledger, begonnen, "Failed", fehler + " – nicht umgesetzt.");
        }
        // A non-null result describes a mismatch between the child's request, the parents'
        // decision and its result.
        string? abweichung = WebsiteVertrag.Pruefen(anfrage, freigabe, a.Decision?.Result);
        if (abweichung is not null)
        {
            return Final(ledger, begonnen, "Failed", abweichung + " – nicht umgesetzt.");
        }

        UmsetzungEintrag basis = begonnen with
        {
            FreigabeId = freigabe.FreigabeId,
            Domain = freigabe.Domain,
            Dauer = freigabe.Dauer,
            Bis = freigabe.Bis,
        };

        DateTimeOffset jetzt = zeit.GetUtcNow();
        // Only day grants are checked for expiry. Example: Bis is 12:00 and the time is 12:05, so
        // the request fails without any write.
        if (freigabe.Dauer == WebsiteVertrag.EinTag)
        {
            // Eine Tagesfreigabe muss beim Umsetzen noch gelten.
            if (freigabe.Bis is DateTimeOffset bis && bis <= jetzt)
            {
                return Final(ledger, basis, "Failed", "Freigabe war schon abgelaufen – nicht umgesetzt.");
            }
        }

        JsonNode settings;
        try
        {
            settings = await api.Einstellungen(ct);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return Final(ledger, basis, "Failed", "AdGuard nicht erreichbar – nichts geändert. Website bleibt gesperrt.");
        }
        try
        {
            BrowseAdGuard.BenutzerRegeln(settings, false);
            // If user rules are switched off, the grant would have no effect, so nothing is
            // written.
            if (!settings["user_rules_settings"]!["enabled"]!.GetValue<bool>())
            {
                return Final(ledger, basis, "Failed", "Benutzerregeln am Kinderfilter sind ausgeschaltet – Freigabe wäre wirkungslos, nichts geändert.");
            }
        }
        catch (Exception e) when (e is InvalidDataException or InvalidOperationException or NullReferenceException or FormatException)
        {
            return Final(ledger, basis, "Failed", "Regeln am Kinderfilter nicht sicher lesbar – nichts geändert.");
        }

        // Taken from the settings read before the write and passed along with the write.
        string rev = DienstSperren.Revision(settings);
        // Only day grants get a journal order id (a new GUID, 32 hex digits), which Klaeren later
        // uses to ask the journal.
        UmsetzungEintrag begonnen2 = basis with
        {
            AuftragId = freigabe.Dauer == WebsiteVertrag.EinTag ? Guid.NewGuid().ToString("N") : null,
            Zeit = jetzt,
        };
        // Saved before the write: if the process stops during the write, the next pass finds
        // "Begonnen" and clarifies it instead of writing again.
        Merken(ledger, begonnen2);

        try
        {
            WebsiteErgebnis ausgang = freigabe.Dauer == WebsiteVertrag.EinTag
                ? await journal.Freigeben(
                    begonnen2.AuftragId!, new(freigabe.FreigabeId, freigabe.Domain,
                        freigabe.Bis!.Value), rev, true, jetzt, ct)
                : await dauerhaft.Freigeben(freigabe.FreigabeId, freigabe.Domain, rev, true, ct);
            // An unverified result is treated like a failed write: the throw leads into the catch
            // below and so to Klaeren.
            if (!ausgang.Verifiziert)
            {
                throw new InvalidDataException();
            }
            // Reads the rules back and accepts the grant only if its content matches.
            JsonNode nachher = await api.Einstellungen(ct);
            return Vorhanden(nachher, begonnen2)
                ? Final(ledger, begonnen2, "Applied", null)
                : Final(ledger, begonnen2, "Failed", "Freigabe nach dem Schreiben nicht wiedergefunden – Website bleibt gesperrt.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // On cancellation of this pass, the entry stays "Begonnen" and a later pass clarifies
            // it.
            throw;
        }
        catch (Exception e)
        {
            // Nicht bestätigtes Schreiben: nur zurücklesen, nie wiederholen.
            int? fehlcode = e is DienstFehler dienst ? dienst.StatusCode : null;
            Log($"website: Schreiben fuer {a.RequestId} nicht bestaetigt ({fehlcode?.ToString() ?? e.GetType().Name}) - nur Zuruecklesen, keine Wiederholung");
            // Any other error, including a failed read-back, is only clarified, never written
            // again.
            return await Klaeren(ledger, begonnen2, frueher: false, ct);
        }
    }

    /// <summary>Ob die fragliche Freigabe in den Regeln steht, inhaltsgleich.</summary>
    private static bool Vorhanden(JsonNode settings, UmsetzungEintrag e)
    {
        // Day grants must match id, domain and end exactly (record equality); permanent grants are
        // matched by id and domain only.
        if (e.Dauer == WebsiteVertrag.EinTag)
        {
            WebsiteFreigabe? gefunden = BrowseAdGuard.Gefunden(settings, e.FreigabeId!);
            return gefunden is not null
                && gefunden == new WebsiteFreigabe(e.FreigabeId!, e.Domain!, e.Bis!.Value);
        }
        return BrowseDauerhaft.Liste(settings).Any(x => x.Id == e.FreigabeId && x.Domain == e.Domain);
    }

    /// <summary>
    /// Ungewissen Ausgang klären: steht die Freigabe in AdGuard, gilt sie als
    /// gesetzt, sonst bleibt die Website gesperrt und wird nie automatisch
    /// wiederholt.
    /// </summary>
    private async Task<UmsetzungEintrag> Klaeren(
        List<UmsetzungEintrag> ledger, UmsetzungEintrag einer, bool frueher,
        CancellationToken ct
    )
    {
        try
        {
            // Without id and domain there is nothing to look for, so the outcome is recorded as
            // Failed.
            if (einer.FreigabeId is null || einer.Domain is null)
            {
                return Final(ledger, einer, "Failed", "Ausgang einer früheren Umsetzung ungewiss – nicht automatisch wiederholt.");
            }
            // A day grant with an end is checked through the journal by its order id; anything
            // else is checked by reading the rules.
            bool gesetzt = einer.Dauer == WebsiteVertrag.EinTag && einer.Bis is DateTimeOffset bis
                ? await journal.Aufklaeren(
                    einer.AuftragId!, new(einer.FreigabeId, einer.Domain, bis), ct)
                : Vorhanden(await api.Einstellungen(ct), einer);
            return gesetzt
                ? Final(ledger, einer, "Applied", null)
                : Final(ledger, einer, "Failed", frueher
                    ? "Ausgang einer früheren Umsetzung ungewiss, Freigabe ist nicht vorhanden – nicht automatisch wiederholt. Website bleibt gesperrt."
                    : "AdGuard hat die Freigabe nicht übernommen – nicht automatisch wiederholt. Website bleibt gesperrt.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            // If the read-back itself fails, the outcome stays unknown but is recorded as Failed
            // and not retried.
            return Final(ledger, einer, "Failed", "Ausgang ungewiss (Kinderfilter nicht lesbar) – nicht automatisch wiederholt. Bitte im Cockpit unter Inhalte & Apps prüfen.");
        }
    }

    /// <summary>Am PC wieder sperren: bestätigungspflichtig, im Ledger vermerkt.</summary>
    public async Task<WebsiteErgebnis> WiederSperren(
        string id, string domain, string revision, bool bestaetigung, CancellationToken ct
    )
    {
        // Both flags are checked before AdGuard is read: a missing confirmation or an invalid id
        // gives 400 with nothing read or written.
        if (!bestaetigung || !WebsiteVertrag.IstFreigabeId(id))
        {
            throw new DienstFehler(400, "Gültige Freigabe und ausdrückliche Bestätigung erforderlich.");
        }
        JsonNode nachher;
        try
        {
            nachher = await api.Einstellungen(ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or InvalidDataException)
        {
            throw new DienstFehler(502, "Kinderfilter gerade nicht lesbar. Nichts geändert.");
        }
        WebsiteErgebnis ausgang;
        // The permanent list is checked by id first. Otherwise the day grant must exist (else 404)
        // and belong to the given domain (else 409).
        if (BrowseDauerhaft.Liste(nachher).Any(x => x.Id == id))
        {
            ausgang = await dauerhaft.Sperren(id, domain, revision, true, ct);
        }
        else
        {
            WebsiteFreigabe? gefunden = BrowseAdGuard.Gefunden(nachher, id);
            if (gefunden is null)
            {
                throw new DienstFehler(404, "Diese Freigabe gibt es nicht mehr. Neu laden.");
            }
            if (gefunden.Domain != domain)
            {
                throw new DienstFehler(409, "Freigabe gehört zu einer anderen Domain. Neu laden.");
            }
            // Each revocation gets a new journal order id.
            ausgang = await journal.Widerrufen(
                Guid.NewGuid().ToString("N"), id, revision, true, zeit.GetUtcNow(), ct);
        }

        // The AdGuard write above happens outside the lock. Here the method waits for a running
        // pass, so ledger changes do not interleave.
        await serial.WaitAsync(ct);
        try
        {
            List<UmsetzungEintrag> ledger = store.Laden();
            // The copy is needed because Final replaces items in the ledger during the loop. Every
            // Applied entry for this grant becomes Failed and is reported; a failed report is
            // retried in step 1 of a later pass.
            foreach (UmsetzungEintrag ein in ledger.Where(
                x => x.FreigabeId == id && x.Zustand == "Applied").ToList())
            {
                await Melden(ledger, Final(ledger, ein, "Failed", "Von den Eltern am PC wieder gesperrt."), ct);
            }
        }
        finally
        {
            serial.Release();
        }

        return ausgang;
    }

    /// <summary>
    /// Meldet den Ausgang an den Relay und vermerkt ihn als gemeldet. Ein Fehler beim Melden lässt
    /// ihn ungemeldet; der nächste Durchlauf meldet nach, ohne die Umsetzung zu wiederholen.
    /// </summary>
    private async Task<bool> Melden(List<UmsetzungEintrag> ledger, UmsetzungEintrag e, CancellationToken ct)
    {
        try
        {
            // Any state other than "Applied" is reported as "failed".
            await relay.Melden(e.RequestId, e.Zustand == "Applied" ? "applied" : "failed", e.Detail, ct);
        }
        catch (Exception f) when (f is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Log($"website: Meldung fuer {e.RequestId} nicht zugestellt ({(f is RelayException r ? r.Code : f.GetType().Name)}) - spaeter erneut");
            return false;
        }
        // Marked as reported only after the relay call succeeded.
        Merken(ledger, e with { Gemeldet = true });
        return true;
    }

    private void Merken(List<UmsetzungEintrag> ledger, UmsetzungEintrag e)
    {
        // Keyed by RequestId, so there is at most one entry per request: an existing entry is
        // replaced, a new one is appended, and the whole list is saved each time.
        int i = ledger.FindIndex(x => x.RequestId == e.RequestId);
        if (i >= 0)
        {
            ledger[i] = e;
        }
        else
        {
            ledger.Add(e);
        }
        store.Speichern(ledger);
    }
}

/// <summary>Sichtbarer Zustand der Umsetzung für die Oberfläche.</summary>
public sealed record WebsiteUmsetzungStatus(
    string Zustand, long Durchlaeufe, DateTimeOffset? LetzterLauf, int Umgesetzt,
    int Fehlgeschlagen, string Hinweis
);
