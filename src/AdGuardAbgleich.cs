/*
 * Compares the target state stored in the cockpit (Soll) with the live settings of the children's
 * server and returns one row per list entry and per switch, plus hints. Ermitteln loads the
 * settings, the stored target and the device list, then passes them to Vergleich with the current
 * time. IstUebernehmen first checks the confirmation, the action and the revision, and rejects
 * with 409 if the cloud revision has moved. It then overwrites the local target with the current
 * cloud lists and switches and writes a local audit line. Finally it compares again, without
 * writing anything to the API.
 */
using System.Text.Json.Nodes;

namespace FenvaRix;

/// <summary>
/// Soll-Ist-Vergleich Cockpit ↔ Kinderserver.
/// </summary>
public sealed class AdGuardAbgleich
{
    /// <summary>
    /// Expiry times are shown in Europe/Madrid local time; if that zone id cannot be found, the
    /// type's static initialisation throws.
    /// </summary>
    private static readonly TimeZoneInfo Madrid = TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid");
    private readonly DienstSperrenApi dienst;
    private readonly AdGuardSchreibkern kern;
    private readonly AdGuardSoll speicher;
    private readonly TimeProvider uhr;

    public AdGuardAbgleich(DienstSperrenApi api, AdGuardSchreibkern kern, AdGuardSoll soll, TimeProvider zeit)
    {
        dienst = api;
        this.kern = kern;
        speicher = soll;
        uhr = zeit;
    }

    public async Task<AbgleichStand> Ermitteln(CancellationToken ct = default)
    {
        var einstellungen = await dienst.Einstellungen(ct);
        var s = speicher.Lesen();
        var geraete = await dienst.Geraete(ct);
        return Vergleich(s, einstellungen, geraete, uhr.GetUtcNow());
    }

    public async Task<AbgleichStand> IstUebernehmen(AbgleichAenderung a, string akteur, CancellationToken ct)
    {
        if (a is null || !a.Bestaetigung)
        {
            throw new DienstFehler(400, "Bitte ausdrücklich bestätigen.");
        }
        if (a.Aktion != "ist-uebernehmen")
        {
            throw new DienstFehler(400, "Aktion muss „ist-uebernehmen“ sein.");
        }
        if (!AdGuardSchreibkern.RevisionGueltig(a.Revision))
        {
            throw new DienstFehler(400, "Gültige Revision erforderlich. Bitte neu laden.");
        }

        var einstellungen = await dienst.Einstellungen(ct);
        // The revision is compared case-insensitively. If it differs, the cloud changed after the
        // client loaded it, so the request fails instead of adopting a state the user never saw.
        if (!string.Equals(DienstSperren.Revision(einstellungen), a.Revision, StringComparison.OrdinalIgnoreCase))
        {
            throw new DienstFehler(409, "Der Cloud-Stand hat sich inzwischen geändert. Bitte neu laden.");
        }

        var listen = AdGuardListen.Eintraege(einstellungen);
        var stand = AdGuardKinderschutz.Stand(einstellungen, "");
        // Maps each switch field to its current cloud value; ToDictionary throws if the same field
        // occurs twice.
        var schalter = stand.Schalter.ToDictionary(x => x.Feld, x => x.Ist, StringComparer.Ordinal);

        // Nur lokal: Soll ersetzen + Auditzeile. Kein API-Schreiben.
        speicher.Ersetzen(listen, schalter);
        kern.Lokal(new AdGuardAudit(
            akteur, "soll-uebernehmen",
            $"Cockpit-Soll (lokal): {listen.Count} Einträge, {schalter.Count} Schalter"), "verifiziert");

        // The target is read back after Ersetzen so that the returned comparison reflects what was
        // actually stored.
        var s = speicher.Lesen();
        var geraete = await dienst.Geraete(ct);
        return Vergleich(s, einstellungen, geraete, uhr.GetUtcNow());
    }

    private static string Text(ListenEintrag e)
    {
        // An entry without Bis yields "unbefristet"; otherwise it yields "bis" followed by
        // day.month. hour:minute in Madrid time.
        return e.Bis is { } b
            ? "bis " + TimeZoneInfo.ConvertTime(b, Madrid).ToString("dd.MM. HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : "unbefristet";
    }

    private static string Titel(ListenEintrag e)
    {
        return $"{(e.Art == ListenArt.Sperre ? "Sperre" : "Freigabe")} {e.Domain} ({(e.Kind is null ? "beide Kinder" : "nur " + e.Kind)})";
    }

    internal static AbgleichStand Vergleich(
        AdGuardSoll.Daten s,
        JsonNode settings,
        IReadOnlyCollection<string> geraete,
        DateTimeOffset jetzt)
    {
        var listen = AdGuardListen.Eintraege(settings);
        var schutz = AdGuardKinderschutz.Stand(settings, "");
        var zeilen = new List<AbgleichZeile>();
        var hinweise = new List<string>();

        if (!s.Vorhanden)
        {
            hinweise.Add("Im Cockpit ist noch kein Soll gespeichert. Mit „Ist übernehmen“ wird der aktuelle Cloud-Stand zum Soll.");
        }

        // Without a stored target this loop does nothing, and every cloud entry is reported as
        // "kein-soll" by the next loop.
        foreach (var e in s.Vorhanden ? s.Eintraege : [])
        {
            // Target and cloud entries are matched only by Id; the == comparison below then
            // decides between "gleich" and "abweichend".
            var inCloud = listen.FirstOrDefault(x => x.Id == e.Id);
            string status;
            if (inCloud is not null)
            {
                status = inCloud == e ? "gleich" : "abweichend";
            }
            else if (e.Bis is { } bis && bis <= jetzt)
            {
                status = "abgelaufen";
            }
            else
            {
                status = "fehlt-in-cloud";
            }
            zeilen.Add(new AbgleichZeile("liste", e.Id, Titel(e), Text(e), inCloud is null ? null : Text(inCloud), status));
        }

        // Adds the cloud entries whose Id appears nowhere in the target.
        foreach (var e in listen.Where(x => !s.Vorhanden || s.Eintraege.All(e => e.Id != x.Id)))
        {
            zeilen.Add(new AbgleichZeile("liste", e.Id, Titel(e), null, Text(e), s.Vorhanden ? "nur-in-cloud" : "kein-soll"));
        }

        foreach (var n in schutz.Schalter)
        {
            // soll stays null when no target exists or the target lacks this field, which yields
            // "kein-soll".
            bool? soll = s.Vorhanden && s.Schalter.TryGetValue(n.Feld, out var v) ? v : null;
            zeilen.Add(new AbgleichZeile(
                "schalter", n.Feld, n.Titel + " (beide Kinder)",
                soll is null ? null : soll.Value ? "an" : "aus", n.Ist ? "an" : "aus",
                soll is null ? "kein-soll" : soll == n.Ist ? "gleich" : "abweichend"));
        }

        // Expects settings to contain user_rules_settings.enabled; a missing node throws.
        if (!settings["user_rules_settings"]!["enabled"]!.GetValue<bool>())
        {
            hinweise.Add("Die Benutzerregeln sind am Kinderserver ausgeschaltet – Sperr- und Freigabeliste wirken nicht.");
        }
        if (!schutz.Hauptschalter)
        {
            hinweise.Add("Die Kindersicherung ist am Kinderserver ausgeschaltet – die Schalter wirken nicht.");
        }
        // Each distinct child device named by a per-child rule but absent from geraete produces
        // one hint.
        foreach (var k in listen.Where(x => x.Kind is not null).Select(x => x.Kind).Distinct().Where(k => !geraete.Contains(k)))
        {
            hinweise.Add("Pro-Kind-Regel für „" + k + "“: Dieses Gerät ist nicht (mehr) am Kinderserver – die Regel wirkt nicht.");
        }
        // Each list entry is counted as two rule lines. For example, 10 user rule lines and 3
        // entries give 4 extra lines, and the hint appears only when the result is positive.
        var mehr = BrowseAdGuard.BenutzerRegeln(settings, false).Count - 2 * listen.Count;
        if (mehr > 0)
        {
            hinweise.Add($"{mehr} weitere Regelzeilen stammen nicht aus diesen Listen (z. B. AdGuard-Dashboard, Website-Anfragen) und werden nicht verglichen.");
        }

        // Without a stored target the result is never all-equal; "kein-soll" and "abgelaufen" rows
        // do not break equality.
        var alleGleich = s.Vorhanden && zeilen.All(z => z.Status is "gleich" or "kein-soll" or "abgelaufen");
        return new AbgleichStand(jetzt, s.Vorhanden, alleGleich, zeilen, hinweise, DienstSperren.Revision(settings));
    }
}
