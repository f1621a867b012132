using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace FenvaRix;

/// <summary>
/// Schreibschicht um DienstSperren: Revisionsprüfung unter der Schreibsperre des Dienstes,
/// Audit-Vorher, Schreiben, Zurücklesen, Audit-Abschluss. Hält KEINE eigene Sperre.
/// </summary>
public sealed class AdGuardSchreibkern
{
    private readonly DienstSperrenApi api;
    private readonly string auditPfad;
    private readonly TimeProvider zeit;

    public string ServerId { get; }

    public AdGuardSchreibkern(DienstSperrenApi api, string serverId, string auditPfad, TimeProvider zeit)
    {
        // The adapter refuses to be built for a service API whose server id differs from the one
        // given, compared ordinally.
        if (!string.Equals(api.ServerId, serverId, StringComparison.Ordinal))
            throw new InvalidOperationException("Schreibadapter ist nicht an den Kinderserver gebunden.");
        this.api = api;
        ServerId = serverId;
        this.auditPfad = auditPfad;
        this.zeit = zeit;
    }

    /// <summary>
    /// Revision ist Pflicht und muss eine echte SHA-256-Revision (64 Hex) sein. Das Schreiben darf NIE unbedingt (ohne
    /// Revision) ausgeführt werden: sonst überschriebe ein veraltetes UI den jüngeren Stand.
    /// </summary>
    internal static bool RevisionGueltig(string? r) => r is { Length: 64 } && r.All(Uri.IsHexDigit);

    /// <summary>
    /// Jedes Schreiben unter der Schreibsperre. Abweichende Revision → abgelehnt (409), nichts geschrieben. Unveränderter
    /// Zustand → kein Schreiben, kein Audit. Audit VOR dem Schreiben auf eigenen Speicher (bei Fehlschlag 502, nichts
    /// geschrieben). Fehler vor dem Schreiben → „nichts geändert". Fehler nach dem Schreiben oder abweichendes Zurücklesen →
    /// „nicht-verifiziert", ungewisser Zustand. Bei geändertem Server genau EIN Audit-Abschluss; ein Abschlussfehler nach
    /// „nicht-verifiziert" wird verschluckt.
    /// </summary>
    internal async Task<(bool geaendert, System.Text.Json.Nodes.JsonNode stand)> Ausfuehren(string revision, AdGuardAudit audit, Func<System.Text.Json.Nodes.JsonNode, (System.Text.Json.Nodes.JsonNode erwartet, System.Text.Json.Nodes.JsonObject? nutzlast)> plan, CancellationToken ct, System.Action? beiUngewiss = null)
    {
        if (!RevisionGueltig(revision)) throw new DienstFehler(400, "Gültige Revision erforderlich. Bitte neu laden.");
        if (audit.Akteur is not { Length: > 0 and <= 64 }) throw new DienstFehler(400, "Unbekannter Akteur.");
        // The service's write lock is held across the revision check, write and read-back, so no
        // other write can slip in between check and write; it is released only in the finally
        // block.
        await api.SchreibSperre.WaitAsync(ct);
        string? auditDatei = null;
        var putVersucht = false;
        try
        {
            var vorher = await api.Einstellungen(ct);
            // FALSCHE Revision ist ABLEHNUNG — nie ein stiller Erfolg.
            if (!string.Equals(DienstSperren.Revision(vorher), revision, StringComparison.OrdinalIgnoreCase))
                throw new DienstFehler(409, "Die Einstellungen am Kinderserver wurden inzwischen geändert. Bitte neu laden und erneut bestätigen.");
            // Plan NUR NACH der Stale-Prüfung (Stale-Ablehnung hat den Vorrang); unerwartetes Format → eigene Fehlermeldung
            System.Text.Json.Nodes.JsonNode expected; System.Text.Json.Nodes.JsonObject? nutzlast;
            try { (expected, nutzlast) = plan(vorher); }
            catch (DienstFehler) { throw; }
            catch (Exception ex) when (ex is InvalidDataException or JsonException or InvalidOperationException or FormatException or InvalidCastException or NullReferenceException or ArgumentException)
            { throw new DienstFehler(502, "Die Einstellungen am Kinderserver haben eine unerwartete Form (z. B. veränderte Markerzeilen). Es wurde nichts geändert."); }
            // A null payload from the plan means no write is wanted; an equal comparison revision
            // also skips the write and the audit, though the read-back below still runs.
            var geaendert = nutzlast is not null && DienstSperren.VergleichsRevision(vorher) != DienstSperren.VergleichsRevision(expected);
            if (geaendert)
            {
                // Audit VOR dem Schreiben — gefilterter Schnappschuss
                try { auditDatei = Schreiben(audit, "vorbereitet", OhneGeheimnisse(vorher)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    throw new DienstFehler(502, "Das Audit konnte nicht geschrieben werden. Es wurde nichts geändert.");
                }
                putVersucht = true;
                // This flag is set before the write is sent, so any failure from here on,
                // including cancellation, is reported as uncertain rather than "nothing changed".
                await api.Schreiben(nutzlast!, ct);
            }
            var nachher = await api.Einstellungen(ct);
            // Read-back verification runs even when nothing was written, so an unchanged server
            // that no longer matches the expected state is also reported as unverified.
            if (DienstSperren.VergleichsRevision(nachher) != DienstSperren.VergleichsRevision(expected))
                throw new InvalidDataException("Zurücklesen weicht ab"); // kein falscher Erfolg
            // Abschlussaudit nur bei geändertem Server
            if (auditDatei is not null) Abschluss(auditDatei, audit, "verifiziert");
            return (geaendert, nachher);
        }
        catch (DienstFehler) { throw; }
        catch (OperationCanceledException) when (ct.IsCancellationRequested && !putVersucht) { throw; } // vor dem Schreiben abgebrochen → keine Ungewiss-Behauptung, kein Audit
        catch (Exception ex)
        {
            // Without an attempted write the server is untouched, so the error is reported as
            // "nothing changed" with the status chosen by AdGuardFehlerText.
            if (!putVersucht)
            {
                var m = AdGuardFehlerText.Fuer(ex, false); throw new DienstFehler(m.HttpStatus, m.Text + " Es wurde nichts geändert.");
            }
            // Nach dem Schreiben fehlgeschlagen = UNGEWISS: Rückmeldung, Audit, keine Rücknahme/Wiederholung
            beiUngewiss?.Invoke();
            // A failing completion record must not replace the uncertain-state message, so only
            // I/O-type errors are swallowed here.
            try { Abschluss(auditDatei!, audit, "nicht-verifiziert"); } catch (Exception e2) when (e2 is IOException or UnauthorizedAccessException or InvalidOperationException) { /* keine Falschmeldung */ }
            // The HTTP status and the optional code are appended only when the failure is an
            // AdGuardHttpFehler; otherwise nothing is added.
            var httpHinweis = ex as AdGuardHttpFehler is { } h ? $" AdGuard hat mit HTTP {h.Status}{(h.Code is null ? "" : $" ({h.Code})")} geantwortet." : "";
            throw new DienstFehler(502, "Änderung nicht verifiziert." + httpHinweis + " Der Zustand am Kinderserver ist ungewiss. Bitte neu laden; es gibt keine automatische Wiederholung oder Rücknahme.");
        }
        finally { api.SchreibSperre.Release(); }
    }

    /// <summary>Lokales Ergebnis: Audit ohne Schreiben am Server.</summary>
    internal void Lokal(AdGuardAudit audit, string ergebnis) => Schreiben(audit, ergebnis, null);

    private string Schreiben(AdGuardAudit a, string ergebnis, System.Text.Json.Nodes.JsonNode? vorher)
    {
        PrivateStoreFiles.PrepareDirectory(auditPfad); // eigener privater Speicher
        // The id starts with a sortable UTC timestamp to the millisecond, and a GUID suffix keeps
        // two records in the same millisecond from colliding.
        var id = zeit.GetUtcNow().ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N");
        var basis = Path.Combine(auditPfad, id);
        var kopf = Kopf(a, ergebnis);
        if (vorher is not null) kopf["vorher"] = vorher;
        // A prepared record is named "-vorher.json" and its completion adds "-ergebnis.json" to
        // the same base name; local records carry no snapshot and use plain ".json".
        Datei(basis + (vorher is null ? ".json" : "-vorher.json"), kopf);
        return basis;
    }

    private void Abschluss(string datei, AdGuardAudit a, string ergebnis) => Datei(datei + "-ergebnis.json", Kopf(a, ergebnis));

    private System.Text.Json.Nodes.JsonObject Kopf(AdGuardAudit a, string ergebnis) => new()
    {
        ["zeit"] = zeit.GetUtcNow().ToString("O", CultureInfo.InvariantCulture),
        ["akteur"] = a.Akteur, ["aktion"] = a.Aktion, ["ziel"] = a.Ziel, ["serverId"] = ServerId, ["ergebnis"] = ergebnis
    };

    private static void Datei(string pfad, System.Text.Json.Nodes.JsonNode inhalt)
    {
        using var fs = PrivateStoreFiles.OpenPrivate(pfad, FileMode.Create);
        fs.Write(Encoding.UTF8.GetBytes(inhalt.ToJsonString(null)));
        // Flush(true) forces the record to disk before the server write goes out.
        fs.Flush(true);
    }

    /// <summary>gefilterter Audit-Schnappschuss</summary>
    internal static System.Text.Json.Nodes.JsonNode OhneGeheimnisse(System.Text.Json.Nodes.JsonNode n) => AuditSchnappschuss.Filtern(n);
}
