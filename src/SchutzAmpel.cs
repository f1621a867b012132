/*
 * Turns a device's status JSON and its last protection report into traffic-light results
 * (Pruefung), one per criterion in Kriterien, plus a separate result for the watcher helper.
 * Bewerten works through a chain of gates: no device, no report (with or without a watcher update
 * needed), failed content check, parse error, foreign device, implausible timestamp, stale report.
 * Each gate answers grey for every criterion via Alle. Only a valid, fresh report reaches the
 * per-criterion evaluators. Their results get the receive time and a "Stand" suffix, and green
 * turns grey when the device is offline. HelferPruefung reads status.waechter.helfer on its own,
 * through the bounded readers ZahlLesen and ZeitLesen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// Ampel-Bewertung aus dem letzten Schutzbericht eines Geräts (alle Berechnungen auf dem
/// Cockpit; der Bericht selbst wird inhaltlich geprüft, siehe SchutzPruefung). Bericht
/// fehlt, ist alt oder ungültig -> Grau mit Grund. Meldet ein zu alter Wächter keinen Bericht,
/// stehen alle Ampeln auf Grau mit "Wächter-Update nötig".
/// </summary>
public static class SchutzAmpel
{
    /// <summary>Auto-Update-Zeiten plus Timeout plus Stempelpuffer.</summary>
    public static readonly TimeSpan Frisch = TimeSpan.FromMinutes(45);
    /// <summary>
    /// These titles serve both as display names and as lookup keys for P. THelfer is not in
    /// Kriterien, so it must never go through P.
    /// </summary>
    public const string TAppLocker = "Programmsperre (AppLocker)";
    public const string TKonto = "Kind ist Standardbenutzer";
    public const string TAdGuard = "AdGuard-Dienst (Windows)";
    public const string TDefender = "Defender (Echtzeit + Manipulationsschutz)";
    public const string TFirewall = "Firewall (alle Profile)";
    public const string TBoot = "Secure Boot / BitLocker";
    public const string THelfer = "Wächter-Helfer (Kindersitzung)";
    /// <summary>Mindest-Wächterversion, ab der ein Schutzbericht gemeldet wird.</summary>
    public const string MindestVersion = "0.4.0";
    /// <summary>
    /// Compared with RegelstandVergleich against the highest marker in a report; a lower marker
    /// gives yellow, not red.
    /// </summary>
    public const string ErwarteterRegelstand = "1.2";
    /// <summary>
    /// The order here sets the order of Alle's list and matches the evaluator list in Bewerten.
    /// Kern is true for every criterion except Boot.
    /// </summary>
    private static readonly (string Name, bool Kern)[] Kriterien =
    [
        (TAppLocker, true), (TKonto, true), (TAdGuard, true), (TDefender, true), (TFirewall, true),
        (TBoot, false)
    ];
    /// <summary>
    /// Tolerance for a report's creation time lying ahead of its receive time; anything beyond this
    /// marks the report implausible.
    /// </summary>
    public static readonly TimeSpan MaxVorlauf = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Vergleich zweier numerischer Regelstände ("1.2" entspricht "1.2.0" und "1.2.0.0").
    /// Explizite Ziffern-Prüfung statt Culture-abhängigem Version.Parse. -1/0/+1 wie CompareTo.
    /// </summary>
    public static int RegelstandVergleich(string a, string b)
    {
        // Each dot-separated part is compared numerically, and missing parts count as 0. For "1.2"
        // vs "1.10": part 0 gives 1 = 1, part 1 gives 2 < 10, so the result is -1.
        string[] xa = a.Split('.'), xb = b.Split('.');
        for (int i = 0; i < Math.Max(xa.Length, xb.Length); i++)
        {
            // NumberStyles.None rejects signs and whitespace, so parts such as "-1", " 2", "a" or
            // an overflowing number all read as 0; "1.a" therefore equals "1.0".
            long va = i < xa.Length && long.TryParse(xa[i], NumberStyles.None, CultureInfo.InvariantCulture, out long pa) ? pa : 0;
            long vb = i < xb.Length && long.TryParse(xb[i], NumberStyles.None, CultureInfo.InvariantCulture, out long pb) ? pb : 0;
            if (va != vb) return va < vb ? -1 : 1;
        }
        return 0;
    }

    /// <summary>
    /// Helfer-Ampel (<c>status.waechter.helfer</c>) – wertet nur den Meldewert des Wächters aus.
    /// </summary>
    public static Pruefung HelferPruefung(RelayGeraet? d, bool online, DateTimeOffset? jetzt = null)
    {
        // A missing or non-object status, waechter or helfer node counts as an older watcher. This
        // is checked before the online flag, so it shows even for offline devices.
        if (d?.Status is not { ValueKind: JsonValueKind.Object } s
            || !s.TryGetProperty("waechter", out JsonElement w) || w.ValueKind != JsonValueKind.Object
            || !w.TryGetProperty("helfer", out JsonElement h) || h.ValueKind != JsonValueKind.Object)
            return new Pruefung(THelfer, Ampel.Grau,
                "Nicht gemeldet – dieser Wächter meldet den Helferschutz noch nicht (ab Cockpit/Wächter 1.0.1).");
        // A malformed report is rejected before the online check, so an unusable report never
        // turns into an offline message.
        if (!HelferLesen(h, out var zustand, out int luecken, out long sekunden, out int neu, out var seit, out var letzte))
            return new Pruefung(THelfer, Ampel.Grau, "Meldung unplausibel – verworfen. Stand unbekannt.");
        if (!online)
            return new Pruefung(THelfer, Ampel.Grau, "Gerät offline – Helferzustand aktuell nicht belegt.");
        // Minutes since fehltSeit, clamped at 0 for a future stamp and 0 when no stamp exists.
        // Example: fehltSeit 10:00, now 10:17:40 gives 17. The value only appears in the red text.
        int minuten = seit is { } z ? Math.Max(0, (int)(((jetzt ?? DateTimeOffset.UtcNow) - z).TotalMinutes)) : 0;
        // Red wins over every other state: any gap today, or the state "fehlt", is enough. The
        // "fehlt gerade" suffix also appears for "verzug" when gaps exist.
        if (luecken > 0 || zustand == "fehlt")
            return new Pruefung(THelfer, Ampel.Rot,
                $"Wächter-Helfer heute {luecken}× beendet oder ausgefallen" + (letzte is { } l ? $" (zuletzt {l.ToLocalTime():HH:mm} Uhr)" : "") +
                $", {sekunden} s ohne Helfer" + (zustand == "fehlt" || zustand == "verzug" ? $", fehlt gerade (seit {minuten} Min.)" : "") +
                ". Die Zeit zählte weiter, gesperrte Apps beendet der Dienst selbst; Neustarts: " + neu + ".");
        // "verzug" without gaps today is yellow; "ok" and "kein-kind" without gaps are green.
        if (zustand == "verzug") return new Pruefung(THelfer, Ampel.Gelb, "Helfer startet gerade (Anmeldung oder Neustart läuft).");
        return new Pruefung(THelfer, Ampel.Gruen, zustand == "ok" ? "Helfer läuft, heute kein Ausfall." : "Kind nicht angemeldet, heute kein Ausfall.");
    }

    /// <summary>Liest die Helfermeldung – unbekannte Felder werden ignoriert.</summary>
    private static bool HelferLesen(JsonElement h, out string zustand, out int luecken, out long sekunden, out int neustarts, out DateTimeOffset? seit, out DateTimeOffset? letzte)
    {
        // All outputs are set first, so an early false return leaves defined default values.
        zustand = ""; luecken = neustarts = 0; sekunden = 0; seit = letzte = null;
        // Only the four listed state strings are accepted; any other value, or a non-string,
        // rejects the whole report.
        if (!h.TryGetProperty("zustand", out JsonElement z) || z.ValueKind != JsonValueKind.String ||
            z.GetString() is not ("ok" or "verzug" or "fehlt" or "kein-kind")) return false;
        zustand = z.GetString()!;
        // All three counters are required, non-negative and bounded; seconds may reach two days
        // (172800). The 100000 limits keep the int casts below in range.
        if (!ZahlLesen(h, "luecken", 100000, out long lu) || !ZahlLesen(h, "lueckeSekundenHeute", 86400L * 2, out sekunden) ||
            !ZahlLesen(h, "neustartsHeute", 100000, out long n)) return false;
        luecken = (int)lu; neustarts = (int)n;
        // Both timestamps are optional, but a present value that is not a parsable date rejects
        // the report.
        return ZeitLesen(h, "fehltSeit", out seit) && ZeitLesen(h, "letzteLuecke", out letzte);
    }
    internal static bool ZahlLesen(JsonElement h, string n, long max, out long z)
    {
        z = 0;
        // Fails when the field is missing, not a number, not an integer (1.5 fails TryGetInt64),
        // negative or above max.
        return h.TryGetProperty(n, out JsonElement e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out z) && z >= 0 && z <= max;
    }
    internal static bool ZeitLesen(JsonElement h, string n, out DateTimeOffset? z)
    {
        z = null;
        // A missing field and an explicit JSON null both count as valid and absent.
        if (!h.TryGetProperty(n, out JsonElement e) || e.ValueKind == JsonValueKind.Null) return true;
        if (e.ValueKind != JsonValueKind.String || !e.TryGetDateTimeOffset(out DateTimeOffset t)) return false;
        z = t;
        return true;
    }

    /// <summary>
    /// Gives one result per Kriterien entry, all with the same colour, text and optional time.
    /// </summary>
    private static List<Pruefung> Alle(Ampel a, string text, DateTimeOffset? zeit = null) =>
        Kriterien.Select(k => new Pruefung(k.Name, a, text, k.Kern, zeit)).ToList();

    /// <summary>
    /// Returns the version only if it is a string that VersionGueltig accepts; otherwise null,
    /// which Bewerten treats as needing an update.
    /// </summary>
    public static string? WaechterVersion(RelayGeraet d) =>
        d.Status is { ValueKind: JsonValueKind.Object } s
        && s.TryGetProperty("waechter", out JsonElement w) && w.ValueKind == JsonValueKind.Object
        && w.TryGetProperty("waechterVersion", out JsonElement e) && e.ValueKind == JsonValueKind.String
        && UpdateManifestFormat.VersionGueltig(e.GetString())
            ? e.GetString()
            : null;

    public static List<Pruefung> Bewerten(RelayGeraet? geraet, bool online, DateTimeOffset jetzt, string keinGeraetText)
    {
        // With no device, the caller supplies the text for every criterion.
        if (geraet is null) return Alle(Ampel.Grau, keinGeraetText);
        string? version = WaechterVersion(geraet);
        if (geraet.Schutzstatus is not { Report.ValueKind: JsonValueKind.Object } v || v.ReceivedAt is not { } empfangen)
        {
            // Ohne Bericht: fehlt die Wächterversion oder ist sie zu alt, wird ein Update verlangt.
            bool updateNoetig = version is null || UpdateManifestFormat.IstNeuer(MindestVersion, version);
            return Alle(Ampel.Grau, !updateNoetig
                ? "Noch kein Schutzbericht vom Gerät empfangen."
                : $"Wächter-Update nötig – Wächter {version ?? "unbekannter Version"} meldet keinen Schutzstatus (ab {MindestVersion}).");
        }
        // A non-null return marks the report invalid. erzeugt is the creation time used in the
        // lead check below.
        string? ungueltig = SchutzPruefung.Pruefen(v.Report.Value, out DateTimeOffset erzeugt);
        SchutzBericht? b = null;
        if (ungueltig is null)
        {
            // Parsing runs only after the content check passes; a rejected JSON type becomes "typ"
            // instead of an exception.
            try { b = SchutzJson.Lesen(v.Report.Value); }
            catch (JsonException) { ungueltig = "typ"; } // abgelehnter JSON-Typ: nie Absturz
            if (b is not null && b.DeviceId != geraet.DeviceId) ungueltig = "fremdes Gerät";
            else if (erzeugt > empfangen + MaxVorlauf) ungueltig = "Zeitstempel unplausibel";
        }
        if (ungueltig is not null || b is null)
            return Alle(Ampel.Grau, "Bericht ungültig – verworfen (manipuliert oder fremd). Stand unbekannt.");
        string stand = empfangen.ToLocalTime().ToString("dd.MM. HH:mm");
        // Freshness is measured from the receive time, not the creation time. Past 45 minutes
        // every criterion is grey, but still carries the receive time.
        if (jetzt - empfangen > Frisch)
            return Alle(Ampel.Grau, $"Kein frischer Bericht (letzter {stand} Uhr, älter als {Frisch.TotalMinutes:0} Min.).", empfangen);
        // Same order as Kriterien, so the list lines up with Alle's output.
        var p = new List<Pruefung> { AppLocker(b), Konto(b), AdGuard(b), Defender(b), Firewall(b), Boot(b) };
        // Offline: ein grüner Stand wird grau – der letzte Bericht belegt keine Aktualität.
        return p.Select(x => x with { Zeit = empfangen, Text = $"{x.Text} (Stand {stand} Uhr)" })
            .Select(n => online || n.Ampel != Ampel.Gruen ? n
                : n with { Ampel = Ampel.Grau, Text = $"Gerät offline – letzter Bericht {stand} Uhr war in Ordnung, aktuell nicht belegt." })
            .ToList();
    }

    /// <summary>
    /// Takes Kern from Kriterien; First throws for a name that is not listed there.
    /// </summary>
    private static Pruefung P(string t, Ampel a, string text) => new(t, a, text, Kriterien.First(k => k.Name == t).Kern);

    private static Pruefung AppLocker(SchutzBericht b)
    {
        // Needs the exe, msi and script collections plus service data; anything less gives grey.
        if (b.Applocker is not { Sammlungen: { } s, Dienst: { } dienst } || !s.ContainsKey("exe") || !s.ContainsKey("msi") || !s.ContainsKey("script"))
            return P(TAppLocker, Ampel.Grau, $"Nicht gemeldet (AppLocker-Daten fehlen{Quellen(b)}).");
        // A missing collection reads as "NotConfigured", so appx and dll are only shown, never
        // judged.
        string mod(string n) => s.TryGetValue(n, out var x) ? x.Modus : "NotConfigured";
        bool aus(string n) => mod(n) != "Enabled";
        string details = $"Exe {mod("exe")}, Msi {mod("msi")}, Script {mod("script")}; Appx {mod("appx")}, Dll {mod("dll")} (Info)";
        // The policy hash is shortened to its first 16 characters, upper-cased, and only when it
        // has at least 16.
        string hash = b.Applocker.PolicySha256 is { Length: >= 16 } h ? ", Hash " + h[..16].ToUpperInvariant() : "";
        string regeln = $"{s.Values.Sum(x => x.Regeln)} Regeln";
        string stand = b.Applocker.Regelstand is { Count: > 0 } rs ? string.Join(",", rs) : "ohne Marker";
        // Checks run in a fixed order and the first hit wins: not enforced, service not running or
        // empty exe collection give red; empty msi/script, wrong start type or a missing or old
        // marker give yellow; otherwise green.
        var nichtErzwungen = new[] { "exe", "msi", "script" }.Where(aus).ToList();
        if (nichtErzwungen.Count > 0)
            return P(TAppLocker, Ampel.Rot, $"NICHT erzwungen: {string.Join(", ", nichtErzwungen)}. {details}.");
        if (dienst.Status != "Running")
            return P(TAppLocker, Ampel.Rot, $"AppIDSvc läuft nicht ({dienst.Status}) – Regeln wirken nicht. {details}.");
        if (s["exe"].Regeln <= 0)
            return P(TAppLocker, Ampel.Rot, $"Sammlung Exe ist erzwungen, enthält aber 0 Regeln – ohne Regeln schützt sie nichts. {details}.");
        var ohne = new[] { "msi", "script" }.Where(x => s[x].Regeln <= 0).ToList();
        if (ohne.Count > 0)
            return P(TAppLocker, Ampel.Gelb, $"Erzwungen, aber ohne Regeln in: {string.Join(", ", ohne)}. {details}; {regeln}, Regelstand {stand}{hash}.");
        if (dienst.Starttyp != "Automatic")
            return P(TAppLocker, Ampel.Gelb, $"Erzwungen, aber AppIDSvc-Starttyp {dienst.Starttyp ?? "?"} statt Automatic. " +
                $"{details}; {regeln}, Regelstand {stand}{hash}.");
        if (b.Applocker.Regelstand is not { Count: > 0 } regelstand)
            return P(TAppLocker, Ampel.Gelb, $"Erzwungen, aber ohne Regelstand-Marker (erwartet {ErwarteterRegelstand} oder neuer). {details}; {regeln}{hash}.");
        // Picks the highest marker numerically: ["1.1","1.10","1.2"] yields "1.10", which passes
        // against "1.2".
        string hoechster = regelstand.Aggregate((a, x) => RegelstandVergleich(x, a) > 0 ? x : a);
        if (RegelstandVergleich(hoechster, ErwarteterRegelstand) < 0)
            return P(TAppLocker, Ampel.Gelb, $"Erzwungen, aber Regelstand {stand} älter als {ErwarteterRegelstand}. {details}; {regeln}{hash}.");
        // Backup details only extend the green text and never change the colour.
        string sicherung = b.Sicherung is { Vorhanden: true } g
            ? $"; Sicherung {g.Version ?? "?"}{(g.AnkerOk == true ? " mit Anker" : " OHNE gültigen Anker")}"
            : "; keine v1.2-Sicherung";
        return P(TAppLocker, Ampel.Gruen, $"Erzwungen (Regelstand {hoechster}). {details}; {regeln}{hash}{sicherung}.");
    }

    private static Pruefung Konto(SchutzBericht b)
    {
        // A null KindIstAdmin means not reported (grey); true gives red, false gives green. An
        // unknown admin count shows as "?".
        if (b.Konten?.KindIstAdmin is { } admin)
            return admin
                ? P(TKonto, Ampel.Rot, $"Kinderkonto ist ADMINISTRATOR ({b.Konten.AdminAnzahl?.ToString() ?? "?"} Mitglieder in Administratoren).")
                : P(TKonto, Ampel.Gruen, $"Kinderkonto (gepinnte SID) nicht in Administratoren; {b.Konten.AdminAnzahl?.ToString() ?? "?"} Mitglieder dort.");
        return P(TKonto, Ampel.Grau, $"Nicht gemeldet (Administratoren-Gruppe nicht lesbar{Quellen(b)}).");
    }

    /// <summary>
    /// Missing gives red, Running with Automatic gives green, Running with another start type gives
    /// yellow, any other status gives red, and no service data gives grey.
    /// </summary>
    private static Pruefung AdGuard(SchutzBericht b) =>
        b.Adguard?.Dienst is { } d
            ? d.Status switch
            {
                "Missing" => P(TAdGuard, Ampel.Rot, "AdGuard-Dienst ist nicht installiert."),
                "Running" when d.Starttyp == "Automatic" => P(TAdGuard, Ampel.Gruen, "AdGuard-Dienst läuft (Automatic)."),
                "Running" => P(TAdGuard, Ampel.Gelb, $"AdGuard-Dienst läuft, Starttyp {d.Starttyp ?? "?"} statt Automatic."),
                _ => P(TAdGuard, Ampel.Rot, $"AdGuard-Dienst läuft nicht ({d.Status})."),
            }
            : P(TAdGuard, Ampel.Grau, $"Nicht gemeldet{Quellen(b)}.");

    private static Pruefung Defender(SchutzBericht b)
    {
        // Both flags must be reported; the red text names only the protections that are off.
        if (b.Defender is not { Echtzeit: { } e, Manipulationsschutz: { } m })
            return P(TDefender, Ampel.Grau, $"Nicht gemeldet{Quellen(b)}.");
        return e && m
            ? P(TDefender, Ampel.Gruen, "Echtzeitschutz und Manipulationsschutz an.")
            : P(TDefender, Ampel.Rot, "AUS: " + string.Join(", ", new[] { e ? null : "Echtzeitschutz", m ? null : "Manipulationsschutz" }.OfType<string>()) + ".");
    }

    private static Pruefung Firewall(SchutzBericht b)
    {
        // All three profiles must be reported; any profile that is off gives red.
        if (b.Firewall is not { Domain: { } dom, Private: { } pri, Public: { } oef })
            return P(TFirewall, Ampel.Grau, $"Nicht gemeldet{Quellen(b)}.");
        var aus = new[] { dom ? null : "Domäne", pri ? null : "Privat", oef ? null : "Öffentlich" }.OfType<string>().ToList();
        return aus.Count == 0
            ? P(TFirewall, Ampel.Gruen, "Alle drei Profile aktiv.")
            : P(TFirewall, Ampel.Rot, "Profil aus: " + string.Join(", ", aus) + " – Firewall muss in allen Profilen aktiv sein.");
    }

    private static Pruefung Boot(SchutzBericht b)
    {
        // BitLocker "Unknown" counts as not reported, and every value other than "On" counts as
        // off. This non-core criterion goes no worse than yellow.
        if (b.SecureBoot is not { } sb || b.Bitlocker?.Schutz is not { } bl || bl == "Unknown")
            return P(TBoot, Ampel.Grau, $"Nicht gemeldet{Quellen(b)}.");
        var aus = new[] { sb ? null : "Secure Boot aus", bl == "On" ? null : "BitLocker aus" }.OfType<string>().ToList();
        return aus.Count == 0
            ? P(TBoot, Ampel.Gruen, "Secure Boot und BitLocker an.")
            : P(TBoot, Ampel.Gelb, "Hinweis: " + string.Join(", ", aus) + " – Umgehung per Boot-Medium möglich (vor Ort beheben).");
    }

    /// <summary>
    /// Appends the sources whose read failed to the message, or nothing when the list is empty or
    /// null.
    /// </summary>
    private static string Quellen(SchutzBericht b) =>
        b.QuellenFehler is { Count: > 0 } f ? $"; Quelle fehlgeschlagen: {string.Join(", ", f)}" : "";
}
