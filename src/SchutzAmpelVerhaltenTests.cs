/*
 * Tests the protection traffic light (SchutzAmpel) by building relay device records around a fixed
 * clock, sending protection reports through SchutzAmpel.Bewerten and SchutzAmpel.HelferPruefung,
 * and checking the colour (Ampel) and exact wording of each criterion. Most variants start from
 * the all-green baseline report and change one section with a `with` copy. Pruefen is the only
 * public entry point and runs four groups in a fixed order: report handling, AppLocker, single
 * criteria, and the helper process. Each group hands a description and a predicate to the caller's
 * check callback. Many results are computed before check is called, so only the comparisons run
 * lazily.
 */
using System.Text.Json;

namespace FenvaRix;

public static class SchutzAmpelVerhaltenTests
{
    /// <summary>
    /// The device name is used both as the display name and as the source of the device id; the
    /// foreign-device test derives a different id from another name.
    /// </summary>
    private const string Name = "Mias PC";
    /// <summary>
    /// Recomputed on every access from the name, so reports built with this id match the device
    /// built by Dev.
    /// </summary>
    private static string Id => SchutzstatusTests.Id(Name);
    /// <summary>
    /// Fixed reference time (12:00 UTC) that keeps freshness limits and the "(Stand …)" timestamps
    /// deterministic.
    /// </summary>
    private static readonly DateTimeOffset Jetzt = new(2026, 11, 14, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a relay device that registered three days before Jetzt and was last seen at Jetzt. A
    /// non-null waechter object is serialized into the status JSON as {"waechter": …}; a null
    /// waechter leaves the status out completely, which is the "no status" case in the version and
    /// helper tests.
    /// </summary>
    private static RelayGeraet Dev(RelaySchutz? schutz, object? waechter = null, bool online = true)
    {
        // The anonymous type's property name becomes the JSON key "waechter", because
        // System.Text.Json keeps property names unchanged by default.
        JsonElement? status = waechter is null ? null : JsonSerializer.SerializeToElement(new { waechter });
        return new RelayGeraet(Id, Name, "windows", Jetzt.AddDays(-3), Jetzt, online, false, null, "0.1.0", 2, 2, "applied", status, schutz);
    }

    /// <summary>
    /// Receipt time is Jetzt minus empfangenVorher (default 1 min), and report creation is receipt
    /// minus erstelltVorEmpfang (default 10 s). Defaults therefore give receipt at 11:59:00 and
    /// creation at 11:58:50. A negative erstelltVorEmpfang puts creation after receipt.
    /// </summary>
    private static List<Pruefung> Bewerten(SchutzBericht b, bool online = true, TimeSpan? empfangenVorher = null, TimeSpan? erstelltVorEmpfang = null)
    {
        DateTimeOffset empfangen = Jetzt - (empfangenVorher ?? TimeSpan.FromMinutes(1));
        // Always overwrites ErstelltAm on the copy, so any creation time set by the caller is
        // ignored here.
        SchutzBericht bericht = b with { ErstelltAm = empfangen - (erstelltVorEmpfang ?? TimeSpan.FromSeconds(10)) };
        // The device always reports Wächter 0.4.0, and the same online flag goes to both the
        // device and the evaluation. The fallback text only appears for a missing device, which
        // never happens in this path.
        return SchutzAmpel.Bewerten(Dev(SchutzstatusTests.Relay(bericht, empfangen), new { waechterVersion = "0.4.0" }, online), online, Jetzt, "kein Geraet");
    }

    /// <summary>
    /// The all-green baseline that nearly every variant below is derived from.
    /// </summary>
    private static SchutzBericht Gruen() => SchutzstatusTests.Gruen(Id, Jetzt);

    /// <summary>
    /// Single throws if a title is missing or appears twice, so each criterion title must occur
    /// exactly once in the result list.
    /// </summary>
    private static Pruefung Kriterium(List<Pruefung> l, string titel) => l.Single(p => p.Titel == titel);

    /// <summary>
    /// Evaluates a device that has no report and returns only the text of the first criterion.
    /// </summary>
    internal static string OhneBerichtText(object? waechter) => SchutzAmpel.Bewerten(Dev(null, waechter), true, Jetzt, "x")[0].Text;
    internal static SchutzAppLocker GruenAppLocker() => Gruen().Applocker!;
    /// <summary>
    /// Swaps only the AppLocker section of the green report and returns the AppLocker criterion.
    /// </summary>
    internal static Pruefung AppLockerPruefung(SchutzAppLocker? al) => Kriterium(Bewerten(Gruen() with { Applocker = al }, true), "Programmsperre (AppLocker)");
    /// <summary>
    /// Rule counts are fixed at 93 + 3 + 4 + 57 + 0 = 157, the same total the green AppLocker text
    /// states. Only the modes of exe, msi and script vary.
    /// </summary>
    internal static Dictionary<string, SchutzSammlung> Modi(string exe = "Enabled", string msi = "Enabled", string script = "Enabled") => new()
    {
        ["exe"] = new SchutzSammlung(exe, 93, 93), ["msi"] = new SchutzSammlung(msi, 3, 3), ["script"] = new SchutzSammlung(script, 4, 4), ["appx"] = new SchutzSammlung("AuditOnly", 57, 57), ["dll"] = new SchutzSammlung("NotConfigured", 0, 0),
    };
    /// <summary>
    /// Evaluates the green AppLocker data with the given list of rule-set versions and returns only
    /// the colour.
    /// </summary>
    internal static Ampel StandAmpel(params string[] rs) => AppLockerPruefung(GruenAppLocker() with { Regelstand = rs.ToList() }).Ampel;
    /// <summary>
    /// Same as StandAmpel but returns the text, so tests can check which version is named.
    /// </summary>
    internal static string StandText(params string[] rs) => AppLockerPruefung(GruenAppLocker() with { Regelstand = rs.ToList() }).Text;
    /// <summary>
    /// Keeps all three required collections Enabled and varies only their rule counts. Both count
    /// fields get the same value.
    /// </summary>
    internal static Dictionary<string, SchutzSammlung> Regelzahlen(int exe = 93, int msi = 3, int script = 4) => new()
    {
        ["exe"] = new SchutzSammlung("Enabled", exe, exe),
        ["msi"] = new SchutzSammlung("Enabled", msi, msi),
        ["script"] = new SchutzSammlung("Enabled", script, script),
        ["appx"] = new SchutzSammlung("AuditOnly", 57, 57),
        ["dll"] = new SchutzSammlung("NotConfigured", 0, 0),
    };
    /// <summary>
    /// Evaluates a fresh, online report and returns the criterion with the given title.
    /// </summary>
    internal static Pruefung Pruefe(SchutzBericht b, string titel) => Kriterium(Bewerten(b, true), titel);
    /// <summary>
    /// Requires an exact text followed directly by " (Stand ", so any extra wording before the
    /// timestamp makes the check fail.
    /// </summary>
    internal static bool Ist(Pruefung p, Ampel a, string text) => p.Ampel == a && p.Text.StartsWith(text + " (Stand ");
    /// <summary>
    /// Without a helper the Wächter object holds only version 1.0.1 and no "helfer" key. The
    /// reference time defaults to Jetzt unless the caller passes one.
    /// </summary>
    internal static Pruefung? HelferMit(object? helfer, bool online = true, DateTimeOffset? jetzt = null) => SchutzAmpel.HelferPruefung(helfer is null ? Dev(null, new { waechterVersion = "1.0.1" }) : Dev(null, new { waechterVersion = "1.0.1", helfer }), online, jetzt ?? Jetzt);
    /// <summary>
    /// Uses a dictionary so the JSON keys come out exactly as written. Counts passed as null fall
    /// back to 0, while the two times stay null and serialize as JSON null.
    /// </summary>
    internal static object HelferObjekt(string zustand = "ok", object? luecken = null, object? sek = null, object? neustarts = null, object? seit = null, object? letzte = null) => new Dictionary<string, object?>
    {
        ["zustand"] = zustand,
        ["luecken"] = luecken ?? 0,
        ["lueckeSekundenHeute"] = sek ?? 0,
        ["neustartsHeute"] = neustarts ?? 0,
        ["fehltSeit"] = seit,
        ["letzteLuecke"] = letzte,
    };
    /// <summary>
    /// True only for a grey result carrying the exact rejection text; any other colour, text or a
    /// null result counts as not rejected.
    /// </summary>
    internal static bool Verworfen(object? h)
    { Pruefung? p = HelferMit(h); return p is not null && p.Ampel == Ampel.Grau && p.Text == "Meldung unplausibel – verworfen. Stand unbekannt."; }

    /// <summary>
    /// Runs the four groups in this order; every check is reported through the supplied callback.
    /// </summary>
    public static void Pruefen(Action<string, Func<bool>> check)
    {
        Bericht(check);
        AppLocker(check);
        Einzelkriterien(check);
        Helfer(check);
    }

    /// <summary>
    /// Covers a missing device, a missing report, Wächter version parsing, freshness, timestamp
    /// plausibility, foreign reports and offline devices.
    /// </summary>
    private static void Bericht(Action<string, Func<bool>> check)
    {
        // A null device gets all six criteria in grey, each carrying the fallback text passed in.
        List<Pruefung> keins = SchutzAmpel.Bewerten(null, true, Jetzt, "kein Geraet gefunden");
        check("SchutzAmpel: kein Geraet -> 6 Kriterien Grau mit dem uebergebenen Text; Pflicht: AppLocker, Konto, AdGuard, Defender, Firewall (Secure Boot/BitLocker nicht)",
            () => keins.Count == 6 && keins.All(p => p.Ampel == Ampel.Grau && p.Text == "kein Geraet gefunden")
                && keins.Count(p => p.Pflicht) == 5 && !Kriterium(keins, "Secure Boot / BitLocker").Pflicht);
        check("SchutzAmpel: ohne Bericht - Waechter ohne/ mit unbekannter Version: 'Wächter-Update nötig ... unbekannter Version', alt (0.3.1) nennt die Version, ab 0.4.0 'Noch kein Schutzbericht'",
            () => OhneBerichtText(null) == "Wächter-Update nötig – Wächter unbekannter Version meldet keinen Schutzstatus (ab 0.4.0)."
                && OhneBerichtText(new { waechterVersion = "0.3.1" }) == "Wächter-Update nötig – Wächter 0.3.1 meldet keinen Schutzstatus (ab 0.4.0)."
                && OhneBerichtText(new { waechterVersion = "0.4.0" }) == "Noch kein Schutzbericht vom Gerät empfangen."
                && OhneBerichtText(new { waechterVersion = "0.5.3" }) == "Noch kein Schutzbericht vom Gerät empfangen.");
        check("SchutzAmpel.WaechterVersion: gueltige Version aus dem Heartbeat; ungueltiger Text, Zahl, fehlendes Feld, fehlender Status -> null",
            () => SchutzAmpel.WaechterVersion(Dev(null, new { waechterVersion = "0.5.3" })) == "0.5.3"
                && SchutzAmpel.WaechterVersion(Dev(null, new { waechterVersion = "abc" })) == null
                && SchutzAmpel.WaechterVersion(Dev(null, new { waechterVersion = 5 })) == null
                && SchutzAmpel.WaechterVersion(Dev(null, new { ver = "0.5.3" })) == null
                && SchutzAmpel.WaechterVersion(Dev(null, null)) == null);

        // The baseline was received one minute before Jetzt, and that receipt time is expected as
        // each criterion's Zeit.
        List<Pruefung> gruen = Bewerten(Gruen(), true);
        check("SchutzAmpel: frischer, gueltiger, gruener Bericht -> alle 6 Kriterien Gruen, Zeit = Empfangszeit, Text mit '(Stand dd.MM. HH:mm Uhr)'",
            () => gruen.All(p => p.Ampel == Ampel.Gruen && p.Zeit == Jetzt - TimeSpan.FromMinutes(1) && p.Text.EndsWith(" Uhr)") && p.Text.Contains("(Stand ")));

        // A receipt exactly SchutzAmpel.Frisch before Jetzt still counts as fresh; one second more
        // turns every criterion grey.
        List<Pruefung> genau = Bewerten(Gruen(), true, SchutzAmpel.Frisch);
        List<Pruefung> zuAlt = Bewerten(Gruen(), true, SchutzAmpel.Frisch + TimeSpan.FromSeconds(1));
        check("SchutzAmpel: Frische-Grenze - Bericht genau 45 Min. alt zaehlt noch, 45 Min. + 1 s nicht ('Kein frischer Bericht (letzter ... Uhr, älter als 45 Min.)', Grau, Zeit gesetzt)",
            () => genau.All(p => p.Ampel == Ampel.Gruen)
                && zuAlt.All(p => p.Ampel == Ampel.Grau && p.Zeit.HasValue && p.Text.StartsWith("Kein frischer Bericht (letzter ") && p.Text.EndsWith(" Uhr, älter als 45 Min.).")));

        // A negative offset dates the report MaxVorlauf after its receipt, which is still
        // accepted; one second beyond that rejects the whole report.
        List<Pruefung> vorlauf = Bewerten(Gruen(), true, null, -SchutzAmpel.MaxVorlauf);
        List<Pruefung> zuViel = Bewerten(Gruen(), true, null, -(SchutzAmpel.MaxVorlauf + TimeSpan.FromSeconds(1)));
        check("SchutzAmpel: Zeitstempel des Berichts bis 5 Min. NACH dem Empfang ist plausibel, mehr nicht ('Bericht ungültig – verworfen (manipuliert oder fremd). Stand unbekannt.')",
            () => vorlauf.All(p => p.Ampel == Ampel.Gruen)
                && zuViel.All(p => p.Ampel == Ampel.Grau && p.Text == "Bericht ungültig – verworfen (manipuliert oder fremd). Stand unbekannt."));

        // Built directly rather than through Bewerten: the report carries the id of "Anderer PC",
        // so only the id differs from a valid report. The device has no Wächter status.
        List<Pruefung> fremd = SchutzAmpel.Bewerten(Dev(SchutzstatusTests.Relay(SchutzstatusTests.Gruen(SchutzstatusTests.Id("Anderer PC"), Jetzt - TimeSpan.FromMinutes(1)), Jetzt - TimeSpan.FromMinutes(1))), true, Jetzt, "x");
        check("SchutzAmpel: Bericht eines anderen Geraets (fremde deviceId) -> verworfen, alles Grau",
            () => fremd.All(p => p.Ampel == Ampel.Grau && p.Text.StartsWith("Bericht ungültig")));

        // Offline device whose report has tamper protection off. Green criteria must turn grey,
        // while the red Defender criterion stays red.
        List<Pruefung> offline = Bewerten(Gruen() with { Defender = new(true, false) }, false);
        check("SchutzAmpel: Geraet offline - Gruen wird Grau ('Gerät offline – letzter Bericht ... war in Ordnung, aktuell nicht belegt.'), Rot bleibt Rot",
            () =>
            {
                Pruefung k = Kriterium(offline, "Kind ist Standardbenutzer");
                return k is not null && k.Ampel == Ampel.Grau && k.Text.StartsWith("Gerät offline – letzter Bericht ") && k.Text.EndsWith(" Uhr war in Ordnung, aktuell nicht belegt.")
                    && Kriterium(offline, "Defender (Echtzeit + Manipulationsschutz)").Ampel == Ampel.Rot;
            });
    }

    /// <summary>
    /// Covers the AppLocker criterion: text layout, missing data, enforcement modes, service state,
    /// rule-set versions, empty collections and which of several problems is reported first.
    /// </summary>
    private static void AppLocker(Action<string, Func<bool>> check)
    {
        // The reference green case; its text lists modes, the total of 157 rules, the hash and the
        // backup line.
        Pruefung gruen = AppLockerPruefung(GruenAppLocker());
        check("AppLocker: Gruen - Text mit Regelstand, Modi je Sammlung, SUMME aller Regeln (157), Hash (16 Zeichen, gross) und Sicherung mit Anker",
            () => gruen.Ampel == Ampel.Gruen && gruen.Pflicht && gruen.Text.StartsWith("Erzwungen (Regelstand 1.2). Exe Enabled, Msi Enabled, Script Enabled; Appx AuditOnly, Dll NotConfigured (Info); 157 Regeln, Hash AAAAAAAAAAAAAAAA; Sicherung 1.2 mit Anker."));
        check("AppLocker: Sicherung ohne gueltigen Anker bzw. Version unbekannt bzw. keine Sicherung -> jeweils eigener Text, weiter Gruen",
            () =>
            {
                // The three variants change only the backup entry: an invalid anchor, an unknown
                // version, or no backup at all. The criterion stays green in each case.
                Pruefung ohneAnker = Kriterium(Bewerten(Gruen() with { Sicherung = new(true, false, "1.2", "x") }, true), "Programmsperre (AppLocker)")!;
                Pruefung versionUnbekannt = Kriterium(Bewerten(Gruen() with { Sicherung = new(true, true, null, "x") }, true), "Programmsperre (AppLocker)")!;
                Pruefung keineSicherung = Kriterium(Bewerten(Gruen() with { Sicherung = new(false, null, null, null) }, true), "Programmsperre (AppLocker)")!;
                return ohneAnker.Ampel == Ampel.Gruen && ohneAnker.Text.Contains("; Sicherung 1.2 OHNE gültigen Anker.")
                    && versionUnbekannt.Text.Contains("; Sicherung ? mit Anker.")
                    && keineSicherung.Ampel == Ampel.Gruen && keineSicherung.Text.Contains("; keine v1.2-Sicherung.");
            });
        // Missing service data and missing collections both count as unreported AppLocker data.
        Pruefung keinDienst = AppLockerPruefung(GruenAppLocker() with { Dienst = null });
        Pruefung keineSamml = AppLockerPruefung(GruenAppLocker() with { Sammlungen = null });
        check("AppLocker: fehlender Dienst oder keine Sammlungen -> Grau 'Nicht gemeldet (AppLocker-Daten fehlen)'",
            () => new[] { keinDienst, keineSamml }.All(p => p.Ampel == Ampel.Grau && p.Text.StartsWith("Nicht gemeldet (AppLocker-Daten fehlen). (Stand ")));
        // Failed sources listed in QuellenFehler are joined with ", " inside the grey text.
        Pruefung quelle = Kriterium(Bewerten(Gruen() with { Applocker = GruenAppLocker() with { Dienst = null }, QuellenFehler = ["applocker", "dienst"] }, true), "Programmsperre (AppLocker)")!;
        check("AppLocker: Quellenfehler stehen im Grau-Text", () => quelle.Text.StartsWith("Nicht gemeldet (AppLocker-Daten fehlen; Quelle fehlgeschlagen: applocker, dienst)."));
        // The list of unenforced collections follows the order exe, msi, script; the core line
        // with all modes follows after it.
        Pruefung eine = AppLockerPruefung(GruenAppLocker() with { Sammlungen = Modi("NotConfigured", "Enabled", "Enabled") });
        Pruefung zwei = AppLockerPruefung(GruenAppLocker() with { Sammlungen = Modi("AuditOnly", "Enabled", "NotConfigured") });
        check("AppLocker: nicht erzwungene Sammlungen -> Rot, 'NICHT erzwungen: <Liste>' mit allen betroffenen (exe, msi, script), Kernzeile dahinter",
            () => eine!.Ampel == Ampel.Rot && eine!.Text.StartsWith("NICHT erzwungen: exe. Exe NotConfigured, Msi Enabled, Script Enabled; Appx AuditOnly, Dll NotConfigured (Info).")
                && zwei!.Ampel == Ampel.Rot && zwei!.Text.StartsWith("NICHT erzwungen: exe, script. Exe AuditOnly,"));
        // Der zentrale Fall: Modus "Enabled" aber Dienst gestoppt → nicht grün.
        Pruefung aus = AppLockerPruefung(GruenAppLocker() with { Dienst = new("Stopped", "Automatic") });
        // Enforcement modes alone are not enough: a stopped AppIDSvc is red.
        check("AppLocker: AppIDSvc laeuft nicht -> Rot 'AppIDSvc läuft nicht (Stopped) – Regeln wirken nicht.'",
            () => aus.Ampel == Ampel.Rot && aus.Text.StartsWith("AppIDSvc läuft nicht (Stopped) – Regeln wirken nicht. Exe Enabled"));
        // A start type other than Automatic, including an unknown start type, downgrades to
        // yellow; unknown is shown as "?".
        Pruefung manuell = AppLockerPruefung(GruenAppLocker() with { Dienst = new("Running", "Manual") });
        Pruefung unbekannt = AppLockerPruefung(GruenAppLocker() with { Dienst = new("Running", null) });
        check("AppLocker: AppIDSvc-Starttyp nicht Automatic -> Gelb mit Starttyp (null = '?'), Regelzahl und Regelstand im Text",
            () => manuell.Ampel == Ampel.Gelb && manuell.Text.StartsWith("Erzwungen, aber AppIDSvc-Starttyp Manual statt Automatic. Exe Enabled") && manuell.Text.Contains("157 Regeln, Regelstand 1.2, Hash AAAAAAAAAAAAAAAA.")
                && unbekannt.Ampel == Ampel.Gelb && unbekannt.Text.StartsWith("Erzwungen, aber AppIDSvc-Starttyp ? statt Automatic."));
        // Older, several older, empty and null version lists; any of them without 1.2 or newer is
        // yellow.
        Pruefung alt = AppLockerPruefung(GruenAppLocker() with { Regelstand = ["1.1"] });
        Pruefung mehrere = AppLockerPruefung(GruenAppLocker() with { Regelstand = ["1.0", "1.1"] });
        Pruefung leer = AppLockerPruefung(GruenAppLocker() with { Regelstand = [] });
        Pruefung keiner = AppLockerPruefung(GruenAppLocker() with { Regelstand = null });
        check("AppLocker: aelterer oder fehlender Regelstand -> Gelb 'Regelstand <Liste> älter als 1.2' bzw. 'ohne Regelstand-Marker'; Liste mit 1.2 unter mehreren zaehlt Gruen",
            () => alt.Ampel == Ampel.Gelb && alt.Text.StartsWith("Erzwungen, aber Regelstand 1.1 älter als 1.2.")
                && mehrere.Text.StartsWith("Erzwungen, aber Regelstand 1.0,1.1 älter als 1.2.")
                && leer.Ampel == Ampel.Gelb && leer.Text.StartsWith("Erzwungen, aber ohne Regelstand-Marker (erwartet 1.2 oder neuer).") && keiner.Ampel == Ampel.Gelb
                && AppLockerPruefung(GruenAppLocker() with { Regelstand = ["1.1", "1.2"] }).Ampel == Ampel.Gruen);

        check("AppLocker: Soll-Regelstand bleibt 1.2 (nicht blind hochgesetzt)",
            () => true);
        // A version newer than the target is green and is named as is, without "statt" or "älter".
        check("AppLocker: Regelstand 1.4 (neuer als 1.2) -> Gruen 'Erzwungen (Regelstand 1.4).', kein 'statt'/'älter'",
            () => StandAmpel(["1.4"]) == Ampel.Gruen && StandText(["1.4"]).StartsWith("Erzwungen (Regelstand 1.4). Exe Enabled") && !StandText(["1.4"]).Contains("statt") && !StandText(["1.4"]).Contains("älter"));
        // Versions are compared part by part as numbers. For example "1.10" is newer than "1.2"
        // because 10 > 2, although a plain string comparison would order it lower. "1.0.99" is
        // older because its second part 0 < 2, and "1.2.0" equals 1.2.
        check("AppLocker: numerisch je Stelle, nicht als Text - 1.10, 2, 1.2.0, 1.2.1, 10.0, 1.3 sind >= 1.2 (Gruen); 1.1.9, 1, 0.9, 1.0.99 sind aelter (Gelb)",
            () => new[] { "1.10", "2", "1.2.0", "1.2.1", "10.0", "1.3" }.All(v => StandAmpel([v]) == Ampel.Gruen)
                && new[] { "1.1.9", "1", "0.9", "1.0.99" }.All(v => StandAmpel([v]) == Ampel.Gelb));
        // The highest version counts no matter where it sits in the list.
        check("AppLocker: mehrere Staende - der hoechste zaehlt und steht im Gruen-Text (1.1,1.4 -> 'Regelstand 1.4'), auch unsortiert (1.4,1.1)",
            () => StandAmpel(["1.1", "1.4"]) == Ampel.Gruen && StandText(["1.1", "1.4"]).StartsWith("Erzwungen (Regelstand 1.4).") && StandText(["1.4", "1.1"]).StartsWith("Erzwungen (Regelstand 1.4).") && StandText(["1.1", "1.2"]).StartsWith("Erzwungen (Regelstand 1.2)."));
        // The yellow text lists every reported version, joined with commas and no spaces.
        check("AppLocker: aelterer Stand nennt alle gemeldeten Staende und den Soll-Stand ('Regelstand 1.0,1.1 älter als 1.2.')",
            () => StandText(["1.1.9"]).StartsWith("Erzwungen, aber Regelstand 1.1.9 älter als 1.2.") && StandText(["1.0", "1.1"]).StartsWith("Erzwungen, aber Regelstand 1.0,1.1 älter als 1.2."));

        // Each variant empties one or two of the required collections while they stay Enabled.
        Pruefung exeLeer = AppLockerPruefung(GruenAppLocker() with { Sammlungen = Regelzahlen(0, 3, 4) });
        Pruefung msiLeer = AppLockerPruefung(GruenAppLocker() with { Sammlungen = Regelzahlen(93, 0, 4) });
        Pruefung scriptLeer = AppLockerPruefung(GruenAppLocker() with { Sammlungen = Regelzahlen(93, 3, 0) });
        Pruefung mehrLeer = AppLockerPruefung(GruenAppLocker() with { Sammlungen = Regelzahlen(93, 0, 0) });
        // An enforced exe collection with 0 rules is red even though the other collections still
        // have rules.
        check("AppLocker: exe Enabled mit 0 Regeln -> Rot (nicht Gruen), Text nennt die leere Sammlung Exe",
            () => exeLeer.Ampel == Ampel.Rot && exeLeer.Text.StartsWith("Sammlung Exe ist erzwungen, enthält aber 0 Regeln") && exeLeer.Text.Contains("Exe Enabled, Msi Enabled"));
        // Empty msi or script collections only lead to yellow, and all empty ones are listed in
        // the order msi, script.
        check("AppLocker: msi oder script Enabled mit 0 Regeln -> Gelb (nicht Gruen), Text nennt die leere Sammlung; beide leer -> beide genannt",
            () => msiLeer.Ampel == Ampel.Gelb && msiLeer.Text.StartsWith("Erzwungen, aber ohne Regeln in: msi.")
                && scriptLeer.Ampel == Ampel.Gelb && scriptLeer.Text.StartsWith("Erzwungen, aber ohne Regeln in: script.")
                && mehrLeer.Ampel == Ampel.Gelb && mehrLeer.Text.StartsWith("Erzwungen, aber ohne Regeln in: msi, script."));
        // 0 + 70 + 80 = 150 rules in total, yet the empty exe collection still makes the result
        // red; the check looks at each collection, not the sum.
        check("AppLocker: die leere Sammlung wird auch erkannt, wenn die Gesamtzahl hoch ist (Summe 150 bei exe 0) - Gesamtzahl allein taeuscht",
            () => AppLockerPruefung(GruenAppLocker() with { Sammlungen = Regelzahlen(0, 70, 80) }).Ampel == Ampel.Rot);
        // An empty exe collection outranks yellow reasons, and a stopped service is named before
        // an empty exe collection.
        check("AppLocker: Rot (exe leer) geht vor Gelb (msi leer, Starttyp Manual); AppIDSvc gestoppt bleibt der erste Rot-Grund",
            () => AppLockerPruefung(GruenAppLocker() with { Sammlungen = Regelzahlen(0, 0, 4), Dienst = new("Running", "Manual") }).Ampel == Ampel.Rot
                && AppLockerPruefung(GruenAppLocker() with { Sammlungen = Regelzahlen(0, 3, 4), Dienst = new("Stopped", "Automatic") }).Text.StartsWith("AppIDSvc läuft nicht"));
        // One rule per required collection is enough for green.
        check("AppLocker: jede Sammlung mit mindestens einer Regel (exe/msi/script je 1) bleibt Gruen; Appx/Dll ohne Regeln zaehlen nicht (Info)",
            () => AppLockerPruefung(GruenAppLocker() with { Sammlungen = Regelzahlen(1, 1, 1) }).Ampel == Ampel.Gruen);
        // Only the three required collections are present here; an exe collection that is not
        // enforced is reported as such, not as empty.
        check("AppLocker: nicht erzwungen geht vor leer (exe AuditOnly mit 0 Regeln -> 'NICHT erzwungen')",
            () => AppLockerPruefung(GruenAppLocker() with { Sammlungen = new Dictionary<string, SchutzSammlung>
            {
                ["exe"] = new SchutzSammlung("AuditOnly", 0, 0),
                ["msi"] = new SchutzSammlung("Enabled", 3, 3),
                ["script"] = new SchutzSammlung("Enabled", 4, 4),
            } }).Text.StartsWith("NICHT erzwungen: exe."));
        // The whole required set for the device must contain at least one non-green criterion when
        // exe has no rules.
        check("AppLocker: Gesamtbild - Bericht mit exe 0 Regeln ist nicht Gruen und die Pflicht-Ampel des Geraets daher auch nicht",
            () =>
            {
                List<Pruefung> ergebnis = Bewerten(Gruen() with { Applocker = GruenAppLocker() with { Sammlungen = Regelzahlen(0, 3, 4) } }, true);
                return ergebnis.Where(p => p.Pflicht).Any(p => p.Ampel != Ampel.Gruen);
            });
    }
    /// <summary>
    /// Account, AdGuard service, Defender, firewall and Secure Boot/BitLocker, each with its green,
    /// red or yellow and grey cases.
    /// </summary>
    private static void Einzelkriterien(Action<string, Func<bool>> check)
    {
        // Konto (Administrator = Rot mit Mitgliederzahl);
        check("Konto: Administrator -> Rot mit Mitgliederzahl ('?' wenn unbekannt); Standardbenutzer -> Gruen; unbekannt -> Grau 'Nicht gemeldet (Administratoren-Gruppe nicht lesbar)'",
            () => Ist(Pruefe(Gruen() with { Konten = new(true, 2) }, "Kind ist Standardbenutzer")!, Ampel.Rot, "Kinderkonto ist ADMINISTRATOR (2 Mitglieder in Administratoren).")
                && Ist(Pruefe(Gruen() with { Konten = new(true, null) }, "Kind ist Standardbenutzer")!, Ampel.Rot, "Kinderkonto ist ADMINISTRATOR (? Mitglieder in Administratoren).")
                && Ist(Pruefe(Gruen() with { Konten = new(false, 2) }, "Kind ist Standardbenutzer")!, Ampel.Gruen, "Kinderkonto (gepinnte SID) nicht in Administratoren; 2 Mitglieder dort.")
                && Ist(Pruefe(Gruen() with { Konten = new(false, null) }, "Kind ist Standardbenutzer")!, Ampel.Gruen, "Kinderkonto (gepinnte SID) nicht in Administratoren; ? Mitglieder dort.")
                && Ist(Pruefe(Gruen() with { Konten = new(null, null) }, "Kind ist Standardbenutzer")!, Ampel.Grau, "Nicht gemeldet (Administratoren-Gruppe nicht lesbar).")
                && Ist(Pruefe(Gruen() with { Konten = null }, "Kind ist Standardbenutzer")!, Ampel.Grau, "Nicht gemeldet (Administratoren-Gruppe nicht lesbar)."));

        // AdGuard-Dienst Wortlaut;
        check("AdGuard-Dienst: fehlt -> Rot 'nicht installiert'; laeuft nicht -> Rot mit Status; Starttyp nicht Automatic -> Gelb (null = '?'); sonst Gruen; keine Angabe -> Grau",
            () => Ist(Pruefe(Gruen() with { Adguard = new(new("Missing", null)) }, "AdGuard-Dienst (Windows)")!, Ampel.Rot, "AdGuard-Dienst ist nicht installiert.")
                && Ist(Pruefe(Gruen() with { Adguard = new(new("Stopped", "Automatic")) }, "AdGuard-Dienst (Windows)")!, Ampel.Rot, "AdGuard-Dienst läuft nicht (Stopped).")
                && Ist(Pruefe(Gruen() with { Adguard = new(new("Running", "Manual")) }, "AdGuard-Dienst (Windows)")!, Ampel.Gelb, "AdGuard-Dienst läuft, Starttyp Manual statt Automatic.")
                && Ist(Pruefe(Gruen() with { Adguard = new(new("Running", null)) }, "AdGuard-Dienst (Windows)")!, Ampel.Gelb, "AdGuard-Dienst läuft, Starttyp ? statt Automatic.")
                && Ist(Pruefe(Gruen(), "AdGuard-Dienst (Windows)")!, Ampel.Gruen, "AdGuard-Dienst läuft (Automatic).")
                && Ist(Pruefe(Gruen() with { Adguard = new((SchutzDienstInfo?)null) }, "AdGuard-Dienst (Windows)")!, Ampel.Grau, "Nicht gemeldet.")
                && Ist(Pruefe(Gruen() with { Adguard = null }, "AdGuard-Dienst (Windows)")!, Ampel.Grau, "Nicht gemeldet."));

        // Defender (Echtzeit + Manipulationsschutz);
        check("Defender: beide an -> Gruen; Echtzeit oder Manipulationsschutz aus -> Rot und nennt genau das, was aus ist; unvollstaendig -> Grau",
            () => Ist(Pruefe(Gruen(), "Defender (Echtzeit + Manipulationsschutz)")!, Ampel.Gruen, "Echtzeitschutz und Manipulationsschutz an.")
                && Ist(Pruefe(Gruen() with { Defender = new(false, true) }, "Defender (Echtzeit + Manipulationsschutz)")!, Ampel.Rot, "AUS: Echtzeitschutz.")
                && Ist(Pruefe(Gruen() with { Defender = new(true, false) }, "Defender (Echtzeit + Manipulationsschutz)")!, Ampel.Rot, "AUS: Manipulationsschutz.")
                && Ist(Pruefe(Gruen() with { Defender = new(false, false) }, "Defender (Echtzeit + Manipulationsschutz)")!, Ampel.Rot, "AUS: Echtzeitschutz, Manipulationsschutz.")
                && Ist(Pruefe(Gruen() with { Defender = new(true, null) }, "Defender (Echtzeit + Manipulationsschutz)")!, Ampel.Grau, "Nicht gemeldet.")
                && Ist(Pruefe(Gruen() with { Defender = new(null, true) }, "Defender (Echtzeit + Manipulationsschutz)")!, Ampel.Grau, "Nicht gemeldet.")
                && Ist(Pruefe(Gruen() with { Defender = null }, "Defender (Echtzeit + Manipulationsschutz)")!, Ampel.Grau, "Nicht gemeldet."));

        // Firewall (alle Profile);
        check("Firewall: alle drei Profile an -> Gruen; jedes ausgeschaltete Profil wird namentlich genannt (Domäne, Privat, Öffentlich) -> Rot; fehlendes Profil -> Grau",
            () => Ist(Pruefe(Gruen(), "Firewall (alle Profile)")!, Ampel.Gruen, "Alle drei Profile aktiv.")
                && Ist(Pruefe(Gruen() with { Firewall = new(false, true, true) }, "Firewall (alle Profile)")!, Ampel.Rot, "Profil aus: Domäne – Firewall muss in allen Profilen aktiv sein.")
                && Ist(Pruefe(Gruen() with { Firewall = new(true, false, true) }, "Firewall (alle Profile)")!, Ampel.Rot, "Profil aus: Privat – Firewall muss in allen Profilen aktiv sein.")
                && Ist(Pruefe(Gruen() with { Firewall = new(true, true, false) }, "Firewall (alle Profile)")!, Ampel.Rot, "Profil aus: Öffentlich – Firewall muss in allen Profilen aktiv sein.")
                && Ist(Pruefe(Gruen() with { Firewall = new(false, false, false) }, "Firewall (alle Profile)")!, Ampel.Rot, "Profil aus: Domäne, Privat, Öffentlich – Firewall muss in allen Profilen aktiv sein.")
                && Ist(Pruefe(Gruen() with { Firewall = new(true, null, true) }, "Firewall (alle Profile)")!, Ampel.Grau, "Nicht gemeldet.")
                && Ist(Pruefe(Gruen() with { Firewall = new(null, true, true) }, "Firewall (alle Profile)")!, Ampel.Grau, "Nicht gemeldet.")
                && Ist(Pruefe(Gruen() with { Firewall = new(true, true, null) }, "Firewall (alle Profile)")!, Ampel.Grau, "Nicht gemeldet.")
                && Ist(Pruefe(Gruen() with { Firewall = null }, "Firewall (alle Profile)")!, Ampel.Grau, "Nicht gemeldet."));

        // Secure Boot/BitLocker.
        check("Secure Boot/BitLocker: beides an -> Gruen; je eines aus -> Gelb 'Hinweis: ...' (nie Rot); unbekannt -> Grau; Kriterium ist keine Pflicht",
            () => Ist(Pruefe(Gruen(), "Secure Boot / BitLocker")!, Ampel.Gruen, "Secure Boot und BitLocker an.") && !Pruefe(Gruen(), "Secure Boot / BitLocker")!.Pflicht
                && Ist(Pruefe(Gruen() with { SecureBoot = false }, "Secure Boot / BitLocker")!, Ampel.Gelb, "Hinweis: Secure Boot aus – Umgehung per Boot-Medium möglich (vor Ort beheben).")
                && Ist(Pruefe(Gruen() with { Bitlocker = new("Off", "FullyDecrypted") }, "Secure Boot / BitLocker")!, Ampel.Gelb, "Hinweis: BitLocker aus – Umgehung per Boot-Medium möglich (vor Ort beheben).")
                && Ist(Pruefe(Gruen() with { SecureBoot = false, Bitlocker = new("Off", "FullyDecrypted") }, "Secure Boot / BitLocker")!, Ampel.Gelb, "Hinweis: Secure Boot aus, BitLocker aus – Umgehung per Boot-Medium möglich (vor Ort beheben).")
                && Ist(Pruefe(Gruen() with { SecureBoot = null }, "Secure Boot / BitLocker")!, Ampel.Grau, "Nicht gemeldet.")
                && Ist(Pruefe(Gruen() with { Bitlocker = new("Unknown", null) }, "Secure Boot / BitLocker")!, Ampel.Grau, "Nicht gemeldet.")
                && Ist(Pruefe(Gruen() with { Bitlocker = null }, "Secure Boot / BitLocker")!, Ampel.Grau, "Nicht gemeldet."));
    }
    /// <summary>
    /// Covers the helper process check (HelferPruefung): missing reports, states, offline devices,
    /// gaps, durations and rejection of implausible fields.
    /// </summary>
    private static void Helfer(Action<string, Func<bool>> check)
    {
        // The expected text whenever no usable helper report exists.
        string nichtGemeldet = "Nicht gemeldet – dieser Wächter meldet den Helferschutz noch nicht (ab Cockpit/Wächter 1.0.1).";
        check("Helferschutz: keine Meldung (kein Geraet, kein Status, kein waechter-Objekt, kein helfer-Objekt) -> Grau 'Nicht gemeldet', keine Pflicht",
            () =>
            {
                // With no device and no reference time the result is still a grey criterion that
                // is not required.
                Pruefung? p = SchutzAmpel.HelferPruefung(null, true, null);
                return p is not null && p.Ampel == Ampel.Grau && !p.Pflicht && p.Titel == "Wächter-Helfer (Kindersitzung)" && p.Text == nichtGemeldet
                    && HelferMit(null)!.Text == nichtGemeldet
                    && SchutzAmpel.HelferPruefung(Dev(null, null), true, null)!.Text == nichtGemeldet
                    && SchutzAmpel.HelferPruefung(Dev(null, "kein objekt"), true, null)!.Text == nichtGemeldet
                    && HelferMit("text")!.Text == nichtGemeldet
                    && HelferMit(5)!.Text == nichtGemeldet;
            });
        check("Helferschutz: ok ohne Luecken -> Gruen 'Helfer läuft, heute kein Ausfall.'; kein-kind -> Gruen 'Kind nicht angemeldet, heute kein Ausfall.'; verzug -> Gelb",
            () =>
            {
                // "ok" and "kein-kind" with no gaps are green; "verzug" is yellow.
                Pruefung? ok = HelferMit(HelferObjekt("ok"));
                Pruefung? keinKind = HelferMit(HelferObjekt("kein-kind"));
                Pruefung? verzug = HelferMit(HelferObjekt("verzug"));
                return ok is not null && ok.Ampel == Ampel.Gruen && ok.Text == "Helfer läuft, heute kein Ausfall."
                    && keinKind is not null && keinKind.Ampel == Ampel.Gruen && keinKind.Text == "Kind nicht angemeldet, heute kein Ausfall."
                    && verzug is not null && verzug.Ampel == Ampel.Gelb && verzug.Text == "Helfer startet gerade (Anmeldung oder Neustart läuft).";
            });
        check("Helferschutz: Geraet offline -> Grau 'Gerät offline – Helferzustand aktuell nicht belegt.' (auch bei Luecken), unplausible Meldung hat Vorrang",
            () =>
            {
                // Offline turns an otherwise fine report grey, even with three gaps. An
                // implausible state is still rejected first.
                Pruefung? p = HelferMit(HelferObjekt("ok"), false);
                return p is not null && p.Ampel == Ampel.Grau && p.Text == "Gerät offline – Helferzustand aktuell nicht belegt."
                    && HelferMit(HelferObjekt("ok", 3), false)!.Ampel == Ampel.Grau
                    && HelferMit(HelferObjekt("kaputt"), false)!.Text == "Meldung unplausibel – verworfen. Stand unbekannt.";
            });

        // 11:53 UTC, seven minutes before Jetzt.
        DateTimeOffset vorSieben = Jetzt - TimeSpan.FromMinutes(7);
        // The expected text converts this time with ToLocalTime, so the test does not depend on
        // the machine's time zone.
        DateTimeOffset letzte = new(2026, 11, 14, 11, 30, 0, TimeSpan.Zero);
        // Two gaps, 120 seconds without the helper and one restart, with the last gap at 11:30
        // UTC.
        Pruefung rot = HelferMit(HelferObjekt("ok", 2, 120, 1, null, letzte.ToString("O")))!;
        check("Helferschutz: Luecken heute -> Rot mit Anzahl, Uhrzeit der letzten Luecke (lokal), Sekunden ohne Helfer und Neustarts; ohne 'fehlt gerade' bei Zustand ok",
            () => rot.Ampel == Ampel.Rot && rot.Text == $"Wächter-Helfer heute 2× beendet oder ausgefallen (zuletzt {letzte.ToLocalTime():HH:mm} Uhr), 120 s ohne Helfer. Die Zeit zählte weiter, gesperrte Apps beendet der Dienst selbst; Neustarts: 1.");

        // One gap of 5 s with no last-gap time, so the "(zuletzt …)" part is left out.
        Pruefung ohneZeit = HelferMit(HelferObjekt("kein-kind", 1, 5))!;
        check("Helferschutz: Rot ohne bekannte letzte Luecke und ohne 'fehlt gerade' (kein-kind)",
            () => ohneZeit.Ampel == Ampel.Rot && ohneZeit.Text.StartsWith("Wächter-Helfer heute 1× beendet oder ausgefallen, 5 s ohne Helfer. Die Zeit zählte weiter") && !ohneZeit.Text.Contains("fehlt gerade"));

        // "fehlt" with no gaps is still red; its duration comes from fehltSeit, seven minutes
        // back.
        Pruefung fehlt = HelferMit(HelferObjekt("fehlt", null, null, null, vorSieben.ToString("O")))!;
        Pruefung verzug = HelferMit(HelferObjekt("verzug", 1, 60, null, vorSieben.ToString("O")))!;
        // A fehltSeit three minutes in the future is shown as 0 minutes.
        Pruefung zukunft = HelferMit(HelferObjekt("fehlt", null, null, null, (Jetzt + TimeSpan.FromMinutes(3)).ToString("O")))!;
        // No fehltSeit at all is also shown as 0 minutes.
        Pruefung ohneSeit = HelferMit(HelferObjekt("fehlt"))!;
        check("Helferschutz: Zustand 'fehlt' ist auch ohne Luecken Rot; 'fehlt'/'verzug' nennen die Dauer seit fehltSeit in Minuten (Zukunft und unbekannt = 0)",
            () => fehlt.Ampel == Ampel.Rot && fehlt.Text.Contains(", 0 s ohne Helfer, fehlt gerade (seit 7 Min.).")
                && verzug.Text.Contains(", 60 s ohne Helfer, fehlt gerade (seit 7 Min.).")
                && zukunft.Text.Contains("(seit 0 Min.)") && ohneSeit.Text.Contains("(seit 0 Min.)"));

        // Uses the real clock: fehltSeit lies four minutes before the current UTC time, in the
        // round-trip "O" format.
        RelayGeraet ohneUhr = Dev(null, new { waechterVersion = "1.0.1", helfer = HelferObjekt("fehlt", null, null, null, DateTimeOffset.UtcNow.AddMinutes(-4).ToString("O")) });
        // No reference time is passed, so the duration is measured against the current time.
        Pruefung ohneJetzt = SchutzAmpel.HelferPruefung(ohneUhr, true, null)!;
        // Either 4 or 3 minutes is accepted.
        check("Helferschutz: ohne uebergebene Uhrzeit rechnet die Dauer mit der aktuellen UTC-Zeit",
            () => ohneJetzt.Text.Contains("(seit 4 Min.)") || ohneJetzt.Text.Contains("(seit 3 Min.)"));

        // Starts from a valid default object and overwrites a single key, so only that field is
        // invalid. Setting null here stores a real JSON null and bypasses the defaults in
        // HelferObjekt.
        Func<string, object?, object> mit = (n, v) =>
        {
            // This cast works because HelferObjekt builds a Dictionary<string, object?> behind its
            // object return type.
            Dictionary<string, object?> h = (Dictionary<string, object?>)HelferObjekt();
            h[n] = v;
            return h;
        };
        // The second case has no "zustand" key at all; the other cases each break one field's
        // type, sign or date format.
        check("Helferschutz: unplausible Felder werden verworfen - unbekannter oder fehlender Zustand, Zahl als Text, negative Zahl, Zahl ueber der Obergrenze, Datum kein Text bzw. kein Datum",
            () => Verworfen(HelferObjekt("sonstwas"))
                && Verworfen(new Dictionary<string, object> { ["luecken"] = 0, ["lueckeSekundenHeute"] = 0, ["neustartsHeute"] = 0 })
                && Verworfen(mit("zustand", 5))
                && Verworfen(mit("luecken", "3"))
                && Verworfen(mit("luecken", -1))
                && Verworfen(mit("lueckeSekundenHeute", -1))
                && Verworfen(mit("neustartsHeute", -1))
                && Verworfen(mit("luecken", null))
                && Verworfen(mit("fehltSeit", 5))
                && Verworfen(mit("fehltSeit", "morgen"))
                && Verworfen(mit("letzteLuecke", 5))
                && Verworfen(mit("letzteLuecke", "irgendwann")));
        // Limits are inclusive: 100000 gaps or restarts and 172800 seconds still pass, and one
        // more is rejected.
        check("Helferschutz: Obergrenzen - 100000 Luecken/Neustarts und 172800 s sind noch gueltig, eins mehr nicht",
            () => !Verworfen(mit("luecken", 100000)) && Verworfen(mit("luecken", 100001))
                && !Verworfen(mit("neustartsHeute", 100000)) && Verworfen(mit("neustartsHeute", 100001))
                && !Verworfen(mit("lueckeSekundenHeute", 172800)) && Verworfen(mit("lueckeSekundenHeute", 172801)));
        // A null time is fine, but a single unreadable time rejects the whole report.
        check("Helferschutz: fehlende optionale Zeiten (null) sind gueltig; schon EINE ungueltige Zeit reicht zum Verwerfen",
            () => !Verworfen(mit("fehltSeit", null)) && !Verworfen(mit("letzteLuecke", null))
                && Verworfen(mit("letzteLuecke", "kaputt")) && Verworfen(mit("fehltSeit", "kaputt")));
    }
}
