/*
 * Turns one snapshot of the monitored state into notifications: each child's protection light
 * raises an alarm when red and a recovery when green, a device raises an alarm after 60 minutes
 * without a sign of life, and pending website requests, expired time-limited approvals and open
 * critical updates are reported too. Every message goes through Benachrichtiger under a key made
 * of a category prefix and an id from Benachrichtiger.Id. A counter shared by the local helpers
 * records only results equal to "gesendet". Time-limited approvals are kept in Benachrichtiger
 * between passes (Merken, Gemerkt, Vergessen), so an approval that has dropped out of the list can
 * still be reported as expired.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FenvaRix;

/// <summary>
/// Wertet einmal pro Durchlauf den <see cref="Beobachtung"/>-
/// Momentzustand aus und stellt alles über <see cref="Benachrichtiger"/> zu.
/// Je Kind genau EINE Ampel-Nachricht (unabhängig von der Anzahl roter
/// Prüfungen) – die Details stehen im Eltern-Web.
/// </summary>
public sealed class BenachrichtigungsDetektor
{
    /// <summary>Wann ein Gerät als offline gilt: kein Lebenszeichen seit 60 Minuten.</summary>
    public static readonly TimeSpan OfflineNach = TimeSpan.FromMinutes(60);

    /// <summary>
    /// Used only to show the last-seen time in Madrid local time; FindSystemTimeZoneById throws if
    /// the zone is not found, which would fail type initialisation.
    /// </summary>
    private static readonly TimeZoneInfo Madrid = TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid");

    private readonly Benachrichtiger _b;
    private readonly Konfig _konfig;
    private readonly TimeProvider _uhr;

    public BenachrichtigungsDetektor(Benachrichtiger b, Konfig konfig, TimeProvider uhr)
    {
        _b = b; _konfig = konfig; _uhr = uhr;
    }

    /// <summary>Ein Auswertungsdurchlauf; liefert die Anzahl tatsächlich verschickter Nachrichten.</summary>
    public async Task<int> Auswerten(Beobachtung o, CancellationToken ct)
    {
        // Shared by the local functions below and returned as the result, so it counts only
        // actually sent messages, including recoveries.
        var ausgeloest = 0;
        var jetzt = _uhr.GetUtcNow();

        async Task<string> Melde(Ereignis e)
        {
            // Only the result "gesendet" increments the counter; any other result string is
            // returned unchanged to the caller.
            var erg = (await _b.Melden(e, ct)).Ergebnis;
            if (erg == "gesendet") ausgeloest++;
            return erg;
        }
        async Task Erhole(Erholung e)
        {
            var erg = await _b.Erholt(e, ct);
            if (erg.Ergebnis == "gesendet") ausgeloest++; // Entwarnung zählt mit
        }
        async Task Ablauf(string id)
        {
            // The message is the same for every approval; the id only varies the key.
            var erg = await Melde(new Ereignis(EreignisArt.FreigabeAbgelaufen, "ablauf:" + id, false,
                "Eine befristete Website-Freigabe ist abgelaufen (galt für beide Kinder). Eine neue Freigabe gibt es nur im Eltern-Web.", true));
            // For these four results the approval is forgotten; for any other result it stays
            // remembered here and can be handled again on a later pass.
            if (erg == "gesendet" || erg == "entprellt" || erg == "schalter-aus" || erg == "aus")
                _b.Vergessen(id);
        }

        // --- Schutzampel je Kind ---
        foreach (var ampel in o.Ampeln ?? System.Array.Empty<KindStatus>())
        {
            var kind = Benachrichtiger.Anzeige(ampel.Name, "Ein Kind");
            // Spaces become underscores before Id, so the key stays per child across passes.
            var schluessel = "ampel:" + Benachrichtiger.Id(kind.Replace(' ', '_'));

            if (ampel.Gesamt == Ampel.Rot)
            {
                // Duplicate titles are merged; with no red check at all, the generic
                // "verifizierter Fehler" text is used.
                var rote = ampel.Pruefungen.Where(p => p.Ampel == Ampel.Rot).Select(p => p.Titel).Distinct().ToList();
                var details = rote.Count > 0 ? string.Join(", ", rote) : "verifizierter Fehler";
                await Melde(new Ereignis(EreignisArt.AmpelRot, schluessel, true,
                    $"🔴 {kind}: Schutzampel ROT – {details}. Bitte im Eltern-Web prüfen."));
            }
            else if (ampel.Gesamt == Ampel.Gruen)
            {
                // Any state other than red or green sends nothing.
                await Erhole(new Erholung(EreignisArt.AmpelRot, schluessel, "🟢 " + kind + ": Schutzampel wieder grün."));
            }
        }

        // --- Gerät offline (Wächter-Lebenszeichen) ---
        foreach (var geraet in o.Geraete ?? System.Array.Empty<RelayGeraet>())
        {
            // Revoked devices and devices never seen are skipped entirely.
            if (geraet.Revoked || geraet.LastSeenAt is null) continue;
            var zuletzt = geraet.LastSeenAt.Value;
            var name = Benachrichtiger.Anzeige(geraet.Name, "Ein Gerät");
            var schluessel = "offline:" + Benachrichtiger.Id(geraet.DeviceId);
            var alter = jetzt - zuletzt;
            // Example: last seen 61 minutes ago gives an alarm; anything at or below
            // StatusDienst.LebenszeichenFrisch gives a recovery.
            if (alter > OfflineNach)
                await Melde(new Ereignis(EreignisArt.WaechterOffline, schluessel, false,
                    $"{name} ist offline: seit {TimeZoneInfo.ConvertTime(zuletzt, Madrid):dd.MM. HH:mm} Uhr kein Wächter-Lebenszeichen. Bitte prüfen."));
            else if (alter <= StatusDienst.LebenszeichenFrisch)
                await Erhole(new Erholung(EreignisArt.WaechterOffline, schluessel, name + " ist wieder online."));
            // dazwischen (StatusDienst.LebenszeichenFrisch..OfflineNach): weder alarmieren noch entwarnen.
        }

        // --- offene Anfragen: nur Website-Anfragen im Zustand pending ---
        var domainAnzeigen = _b.Einstellungen.DomainAnzeigen;
        foreach (var anfrage in o.OffeneAnfragen ?? System.Array.Empty<RelayAnfrage>())
        {
            // Other request types or states are ignored.
            if (anfrage.Type != "website" || anfrage.State != "pending") continue;
            var inhalt = WebsiteVertrag.AnfrageLesen(anfrage.Payload);
            var kind = KindName(inhalt?.KindId, anfrage.DeviceName);
            // Datenschutz: die Adresse nur, wenn ihre Anzeige eingeschaltet ist.
            var zeile = kind + " fragt eine Website an – im Eltern-Web entscheiden.";
            // The address is appended only when showing it is switched on and normalising it
            // returns exactly the same string; an address that would change under normalisation is
            // left out.
            if (domainAnzeigen &&
                inhalt?.Domain is { } dom && BrowseDomain.TryNormalize(dom, out var normDom, out _) && normDom == dom)
                zeile += " (Adresse: " + dom + ")";
            // Keyed per request id, so each pending request has its own key.
            await Melde(new Ereignis(EreignisArt.WebsiteAnfrage, "anfrage:" + Benachrichtiger.Id(anfrage.RequestId), false, zeile, true));
        }

        // --- abgelaufene befristete Freigaben ---
        if (o.Befristete is { } befristete)
        {
            // Gemerkte Freigaben, die nicht mehr in der Liste stehen und (nahezu) fällig
            // waren, werden als abgelaufen nachgemeldet; die übrigen werden vergessen.
            var gemerkt = _b.Gemerkt();
            var vorhanden = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            foreach (var r in befristete)
            {
                var id = Benachrichtiger.Id(r.Id);
                vorhanden.Add(id);
                // An entry whose end is now or earlier is reported at once; a future one is
                // remembered with its end time.
                if (r.Bis <= jetzt)
                    await Ablauf(id);
                else
                    _b.Merken(id, r.Bis);
            }
            // Remembered ids missing from the current list: due within two minutes from now, for
            // example ending 90 seconds ahead, they are reported as expired; ending five minutes
            // ahead, they are simply forgotten.
            foreach (var (id, bis) in gemerkt)
            {
                if (vorhanden.Contains(id)) continue;
                if (bis <= jetzt + TimeSpan.FromMinutes(2))
                    await Ablauf(id);
                else
                    _b.Vergessen(id);
            }
        }

        // --- Action 1: kritische Updates offen ---
        foreach (var a in o.Action1 ?? System.Array.Empty<Action1Kritisch>())
        {
            var geraet = Benachrichtiger.Anzeige(a.Geraet, "Ein Gerät");
            // Schlüssel je Gerät: trennt Benachrichtigungen verschiedener überwachter PCs.
            var schl = "action1:" + Benachrichtiger.Id(geraet.Replace(' ', '_'));
            // Zero or a negative count sends a recovery instead of an alarm.
            if (a.Anzahl > 0)
                await Melde(new Ereignis(EreignisArt.Action1Kritisch, schl, false,
                    $"Action1: {geraet} – {a.Anzahl} kritische(s) Update(s) offen. Details im Eltern-Web."));
            else
                await Erhole(new Erholung(EreignisArt.Action1Kritisch, schl, "Action1: "+geraet+" – keine kritischen Updates mehr offen."));
        }

        return ausgeloest;
    }

    /// <summary>Anzeigename des Kindes: zuerst per Kind-ID, sonst per Kindname im
    /// Gerätenamen; ohne Treffer "Ein Kind".</summary>
    private string KindName(string? kindId, string? geraet)
    {
        // Matches first by exact child id ignoring case, then by the child's name appearing inside
        // the device name; entries with an empty name are skipped in both searches.
        var kind = _konfig.Kinder.FirstOrDefault(x =>
                       x.Name.Length > 0 && string.Equals(x.Name, kindId, StringComparison.OrdinalIgnoreCase))
                   ?? _konfig.Kinder.FirstOrDefault(x =>
                       x.Name.Length > 0 && geraet is not null && geraet.Contains(x.Name, StringComparison.OrdinalIgnoreCase));
        return kind is not null ? Benachrichtiger.Anzeige(kind.Name, "Ein Kind") : "Ein Kind";
    }
}
