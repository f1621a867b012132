/*
 * Runs self-checks for the guardian's capability reporting, for the unpacking of relay rule
 * envelopes and for the rule acknowledgements sent back over a relay channel, and reports each
 * result through a check callback that takes a description and a pass flag. Rules are built as
 * JSON text by Regel and fed through Lesen into RelayRegelFormat.Entpacken, which yields either a
 * policy with an optional acceptance note (hinweis) or a rejection reason (detail). The channel
 * tests connect a Waechter to an in-memory HttpMessageHandler, SpeicherRelay, which records every
 * request and serves whatever rule was last set with RegelSetzen. Each channel test works in its
 * own temp folder, and Aufraeumen deletes that folder in a finally block.
 */
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FenvaRix;

// Der Wächter meldet im Relay-Herzschlag unter status.waechter seine Fähigkeiten (faehigkeiten)
// und die Regelformate, die er versteht (regelFormate).

public static class WaechterFaehigkeitenTests
{
    /// <summary>
    /// Opening of the rule envelope up to the policy value. Regel appends the policy object and
    /// then "}}}", which closes appCategories, the policy and the envelope in that order, so the
    /// two pieces must stay matched.
    /// </summary>
    private const string FormatKopf = """
        {"format":"velverio.screentime.policy","formatVersion":1,"policy":
        """;

    /// <summary>
    /// Runs the groups one after another and awaits the two async ones before going on. A failed
    /// check is only reported and the run continues, but an exception thrown inside a group ends
    /// the run.
    /// </summary>
    public static async Task Ausfuehren(Action<string, bool> check)
    {
        Liste(check);
        await Herzschlag(check);
        UnbekannteFelder(check);
        DetailGrenze(check);
        Benoetigt(check);
        await KanalBestaetigung(check);
    }

    /// <summary>Eine minimale, aber gültige Regel in der gegebenen Version mit frei wählbaren
    /// Zusätzen: nach version (zusatz), nach school.budgetMinutes (schulZusatz),
    /// im ersten Sperrzeit-Fenster (fensterZusatz).</summary>
    internal static string Regel(int version, string zusatz = "", string schulZusatz = "",
        string fensterZusatz = "", int budget = 60)
        => FormatKopf +
           $$"""
             {"version":{{version}}{{zusatz}},"timeZoneId":"Europe/Madrid","school":{"budgetMinutes":{{budget}}{{schulZusatz}},"downtime":[{"start":"21:00:00"{{fensterZusatz}},"end":"07:00:00"}],"categoryMinutes":{"Spiele":30},"schedule":[]},"weekend":{"budgetMinutes":120,"downtime":[],"categoryMinutes":{},"schedule":[]},"weekendDays":["Saturday","Sunday"],"scheduleOverrides":{},"alwaysAllowed":["calc.exe"],"appCategories":{"spiel.exe":"Spiele"
             """ + "}}}";

    /// <summary>
    /// Parses the text and unpacks it against the expected rule version. A rule means the input was
    /// accepted, detail carries the rejection reason and hinweis carries the note on accepted
    /// input. JsonDocument.Parse throws on malformed text, so every test input must be well-formed
    /// JSON.
    /// </summary>
    private static (ScreenTimePolicy? regel, string? detail, string? hinweis) Lesen(string json, long version)
    {
        var regel = RelayRegelFormat.Entpacken(JsonDocument.Parse(json).RootElement, version,
            out var detail, out var hinweis);
        return (regel, detail, hinweis);
    }

    // Unbekannte Felder in der Regel: die Regel wird angenommen, die unbekannten Stellen werden
    // als 'teilweise: unbekannt policy.<Pfad>' gemeldet.

    private static void UnbekannteFelder(Action<string, bool> check)
    {
        // Ohne unbekannte Felder: angenommen, detail und Hinweis bleiben leer.
        var fremd1 = Lesen(Regel(3), 3);
        // The baseline case: a null detail means nothing was rejected, and a null hinweis means no
        // unknown field was found.
        check("Regel ohne unbekannte Felder: angenommen, kein Hinweis (detail bleibt leer wie bisher)",
            fremd1.regel is not null && fremd1.detail is null && fremd1.hinweis is null);

        // Ein unbekanntes Top-Level-Feld hindert das Einlesen nicht: angenommen, mit Hinweis.
        var fremd2 = Lesen(Regel(3, zusatz: ",\"x\":1"), 3);
        // The zusatz text sits right after version, so x is a top-level member of the policy
        // object, and the reported path starts with "policy.".
        check("Regel mit unbekanntem Feld: angenommen + Hinweis 'teilweise: unbekannt policy.x' " +
              $"({fremd2.hinweis})",
            fremd2.regel is { Version: 3 } && fremd2.hinweis == "teilweise: unbekannt policy.x");

        // Unbekannte Felder in verschachtelten Objekten: punktgetrennt und sortiert.
        var fremd3 = Lesen(Regel(3, zusatz: ",\"ferienBis\":\"2026-12-24\" ",
            schulZusatz: ",\"extraHeute\":30"), 3);
        // The two unknown fields sit at different depths. The expected order is ordinal:
        // "policy.ferienBis" comes before "policy.school.extraHeute" because 'f' sorts before 's'.
        // The trailing space in zusatz is only JSON whitespace.
        check("Unbekanntes Feld in verschachteltem Objekt: " +
              "policy.school.extraHeute (+ policy.ferienBis, sortiert) " +
              $"({fremd3.hinweis})",
            fremd3.regel is { School.BudgetMinutes: 60 }
            && fremd3.hinweis == "teilweise: unbekannt policy.ferienBis, policy.school.extraHeute");

        // fensterZusatz lands inside the first downtime window, so the unknown field belongs to an
        // array element.
        var fremd4 = Lesen(Regel(3, fensterZusatz: ",\"farbe\":\"rot\" "), 3);
        // Array elements appear in the path as "[]" without an index, so the report does not
        // depend on which element holds the field.
        check("Unbekanntes Feld in Listen-Element: policy.school.downtime[].farbe " +
              $"({fremd4.hinweis})",
            fremd4.regel is { School.Downtime.Count: 1 }
            && fremd4.hinweis == "teilweise: unbekannt policy.school.downtime[].farbe");

        // Listen-Elemente und Wörterbuch-Werte werden rekursiv durchlaufen, gleiches Feld in mehreren
        // Elementen nur einmal; Wörterbuch-Schlüssel sind Daten und erscheinen als '*'.
        const string SchulTermine = """
            {"schedule":[{"name":"Schule","start":"08:00","end":"13:00","allowedCategories":["Lernen"],"farbe":1},{"name":"Nachmittag","start":"14:00","end":"16:00","allowedCategories":[],"farbe":2}]}
            """;
        const string Wochenende = """
            {}
            """;
        const string Ausnahme = """
            {"2026-12-24":[{"name":"Fest","start":"10:00","end":"12:00","allowedCategories":["Spiele"],"ort":"Oma"}]}
            """;
        const string Apps = """
            {"neu.exe":"Spiele"}
            """;
        // The envelope is built by hand so that school, weekend, scheduleOverrides and
        // appCategories can take custom values. Both schedule entries carry farbe, but the path
        // must appear only once. The date key of scheduleOverrides must show as "*". The
        // appCategories key neu.exe is data with a string value, so nothing is reported for it.
        // Many usual policy fields are left out here, and the rule must still be accepted.
        var vieleListen = "{\"format\":\"velverio.screentime.policy\",\"formatVersion\":1,\"policy\":" +
            "{\"version\":3,\"timeZoneId\":\"Europe/Madrid\",\"school\":" + SchulTermine +
            ",\"weekend\":" + Wochenende + ",\"scheduleOverrides\":" + Ausnahme +
            ",\"appCategories\":" + Apps + "}}";
        // Expected order: "policy.scheduleOverrides…" comes before "policy.school…" because after
        // "sch" versus "sch" the next letters 'e' and 'o' decide.
        var fremd5 = Lesen(vieleListen, 3);
        check("Listen-Elemente und Woerterbuch-Werte rekursiv, gleiches Feld in mehreren Elementen " +
              "nur einmal, Woerterbuch-Schluessel sind Daten " +
              $"({fremd5.hinweis})",
            fremd5.regel is not null
            && fremd5.hinweis == "teilweise: unbekannt policy.scheduleOverrides.*[].ort, " +
                "policy.school.schedule[].farbe");

        // Gross-/Kleinschreibung wie beim Web-Standard-Parser: bekannte Felder nicht gemeldet,
        // Pfad mit dem kanonischen Namen.
        const string GrossKlein =
            "{\"format\":\"velverio.screentime.policy\",\"formatVersion\":1,\"policy\":" +
            "{\"Version\":3,\"TIMEZONEID\":\"Europe/Madrid\"," +
            "\"School\":{\"BudgetMinutes\":45,\"extraHeute\":1},\"weekend\":{}}}";
        // Version, TIMEZONEID, School and BudgetMinutes differ from the canonical names only in
        // letter case, so they count as known. The unknown extraHeute inside "School" is reported
        // under the lower-case path "policy.school".
        var fremd6 = Lesen(GrossKlein, 3);
        check("Gross-/Kleinschreibung wie beim Einlesen (Web-Standard): bekannte Felder nicht " +
              "gemeldet, Pfad mit kanonischem Namen " +
              $"({fremd6.hinweis})",
            fremd6.regel is { School.BudgetMinutes: 45 }
            && fremd6.hinweis == "teilweise: unbekannt policy.school.extraHeute");

        // Ein Feld, das das Modell beim Einlesen ignoriert (crossesMidnight wird nur berechnet),
        // gilt als unbekannt.
        var fremd7 = Lesen(Regel(3, fensterZusatz: ",\"crossesMidnight\":false"), 3);
        // crossesMidnight is a name the model itself uses, but it is not read from input, so the
        // check expects it to be reported like any unknown name.
        check("Feld, das das Modell beim Einlesen ignoriert (crossesMidnight, nur berechnet), " +
              $"gilt als unbekannt ({fremd7.hinweis})",
            fremd7.regel is not null
            && fremd7.hinweis == "teilweise: unbekannt policy.school.downtime[].crossesMidnight");

        // Feldnamen sicher anzeigen: nur Buchstaben, Ziffern, '_' und '-'; alles andere ersetzt
        // ein Fragezeichen; lange Namen werden nach 40 Zeichen mit '...' gekürzt.
        var langerName = new string('n', 100);
        // Eight odd names go in: a.b, x[0], ü-feld, "sp ace", q"uote (the C# escapes \\\" produce
        // an escaped quote inside the JSON name), a 100-character name, an empty name and a_b. The
        // expected hint lists eight entries sorted ordinally after the characters have been
        // replaced. '?' (0x3F) sorts before every letter and before '_' (0x5F), so "a?b" comes
        // before "a_b".
        var fremd8 = Lesen(Regel(3, zusatz:
            $",\"a.b\":1,\"x[0]\":1,\"ü-feld\":1,\"sp ace\":1,\"q\\\"uote\":1,\"{langerName}\":1,\"\":1,\"a_b\":1"), 3);
        check("Feldnamen sicher angezeigt: nur [A-Za-z0-9_-], sonst ?, hoechstens 40 Zeichen + ... " +
              $"({fremd8.hinweis})",
            fremd8.regel is not null
            && fremd8.hinweis == "teilweise: unbekannt policy.?, policy.?-feld, policy.a?b, policy.a_b, " +
                "policy." + new string('n', 40) + "..., policy.q?uote, policy.sp?ace, policy.x?0?");

        // Feldname-Grenze: genau 40 Zeichen bleibt, 41 Zeichen wird zu 40 + ...
        var vierzig = new string('a', 40);
        var einundvierzig = new string('b', 41);
        // The boundary case: a 40-character name is kept whole, while a 41-character name loses
        // its last character and gets "...".
        var fremd9 = Lesen(Regel(3, zusatz: $",\"{vierzig}\":1,\"{einundvierzig}\":1"), 3);
        check("Feldname mit genau 40 Zeichen bleibt ganz, 41 Zeichen werden auf 40 + ... gekuerzt " +
              $"({fremd9.hinweis})",
            fremd9.regel is not null
            && fremd9.hinweis == $"teilweise: unbekannt policy.{vierzig}, policy.{new string('b', 40)}...");

        // UnbekannteFelder direkt: ordinal sortiert, ohne Doppelte; unbekannter Teilbaum wird nicht
        // weiter zerlegt; bei falscher Typ-Form an bekannter Stelle werden Unterobjekte gar nicht
        // durchlaufen (kein unbekanntes Feld gemeldet); null ist kein unbekanntes Feld.
        const string Zweig = "{\"zz\":{\"a\":1},\"b\":[{\"x\":1}],\"version\":1," +
                             "\"weekend\":{\"x\":1,\"downtime\":[{\"y\":1},{\"y\":2}]}}";
        // UnbekannteFelder receives the policy object itself and not the envelope, yet every path
        // still starts with "policy.". zz and b are unknown, so each is reported once as a whole
        // and nothing inside them is listed. weekend is known, so weekend.x and the y found in
        // both downtime elements are listed, y only once.
        check("UnbekannteFelder direkt: ordinal sortiert, ohne Doppelte, " +
              "unbekannter Teilbaum wird nicht weiter zerlegt",
            RegelBestaetigung.UnbekannteFelder(JsonDocument.Parse(Zweig).RootElement).SequenceEqual(
                new[] { "policy.b", "policy.weekend.downtime[].y", "policy.weekend.x", "policy.zz" }));
        // Every known member here has the wrong shape: school is null, weekend is a number, an
        // object sits inside the string list alwaysAllowed, and an array stands where the
        // dictionary scheduleOverrides belongs. The walk does not descend into any of them, so the
        // count must be zero.
        const string FalscheForm = "{\"school\":null,\"weekend\":5,\"alwaysAllowed\":[{\"x\":1}],\"scheduleOverrides\":[1]}";
        check("UnbekannteFelder: null-Werte und falsche Typen an bekannten Stellen sind kein " +
              "unbekanntes Feld",
            RegelBestaetigung.UnbekannteFelder(JsonDocument.Parse(FalscheForm).RootElement).Count == 0);
        // The FehlendeFaehigkeiten call receives a JSON array as the policy.
        check("FehlendeFaehigkeiten: policy kein Objekt -> nichts verlangt " +
              "(Entpacken lehnt das vorher als 'Regel fehlt' ab)",
            // Entpacken prueft das Pflichtfeld policy vor benoetigt: ist policy kein Objekt, bleibt es
            // bei der Ablehnung "Regel fehlt"; die reine Bestaetigungs-Funktion verlangt nichts.
            RegelBestaetigung.FehlendeFaehigkeiten(
                    JsonDocument.Parse("[\"tagesausnahme\"]").RootElement) is { Count: 0 } &&
            Lesen("{\"format\":\"velverio.screentime.policy\",\"formatVersion\":1," +
                  "\"policy\":[\"tagesausnahme\"]}", 1) is { regel: null, detail: "Regel fehlt" });
    }

    /// <summary>
    /// The hint budget is 500 characters in total. Feldname pads "f" plus the index with 'x', so
    /// names f0…, f1…, f9… sort ordinally in index order, and the entry dropped on truncation is
    /// always the one with the highest index.
    /// </summary>
    private static void DetailGrenze(Action<string, bool> check)
    {
        // Der Hinweis ist auf 500 Zeichen begrenzt: nur ganze Pfade, der Rest als Anzahl.
        string Felder(int[] laengen) => string.Concat(laengen.Select(
            (l, i) => ",\"" + Feldname(i, l) + "\":1"));

        // Zehn Felder (neunmal 39, einmal 40 Zeichen): genau 500 Zeichen, ungekuerzt.
        var genau = new[] { 39, 39, 39, 39, 39, 39, 39, 39, 39, 40 };
        // The prefix is 21 characters. Each entry adds "policy." (7 characters) plus the name
        // length, and every entry after the first also adds ", " (2 characters).
        const string Vorzeile = "teilweise: unbekannt ";
        // Worked sum: 21 + 9 × 46 + 47 + 9 × 2 = 500, so the expected hint exactly fills the
        // budget and must stay uncut.
        var erwartetGenau = Vorzeile + string.Join(", ",
            genau.Select((l, i) => "policy." + Feldname(i, l)));
        var detailGenau = Lesen(Regel(3, zusatz: Felder(genau)), 3).hinweis;
        check($"Grenzfall detail genau 500 Zeichen: ungekuerzt ({detailGenau?.Length})",
            erwartetGenau.Length == 500 && detailGenau == erwartetGenau);

        // Zehn Felder (achtmal 39, zweimal 40 Zeichen): 501 Zeichen passen nicht - gekuerzt nur
        // um den letzten Eintrag, mit der Anzahl; niemals mehr als 500 Zeichen.
        var zuLang = new[] { 39, 39, 39, 39, 39, 39, 39, 39, 40, 40 };
        // With two 40-character names the full text needs 501 characters. Dropping the last entry
        // gives 21 + 8 × 46 + 47 + 8 × 2 = 452, and adding " (+1 weitere)" (13 characters) gives
        // 465, which is within 500.
        var erwartetZuLang = Vorzeile + string.Join(", ",
            zuLang.Take(9).Select((l, i) => "policy." + Feldname(i, l))) + " (+1 weitere)";
        var detailZuLang = Lesen(Regel(3, zusatz: Felder(zuLang)), 3).hinweis;
        check($"Grenzfall detail 501 Zeichen: nur ganze Pfade, Rest als '(+1 weitere)', <= 500 " +
              $"({detailZuLang?.Length})",
            detailZuLang == erwartetZuLang && detailZuLang.Length <= 500);

        // Liste(): ganze Eintraege, solange sie passen, sonst nur die Anzahl; nie laenger als max.
        check("Liste(): passt genau -> ungekuerzt; sonst ganze Eintraege + Anzahl; " +
              "passt kein Eintrag -> nur Anzahl; nie laenger als max",
            RegelBestaetigung.Liste("kopf: ", new[] { "ab", "cd" }, 12) == "kopf: ab, cd"
            && RegelBestaetigung.Liste("k: ", new[] { "ab", "cdefghijklmnop", "q" }, 18) ==
                "k: ab (+2 weitere)"
            && RegelBestaetigung.Liste("kopf: ", new[] { "a-sehr-langer-eintrag", "b" }, 20) ==
                "kopf: (+2 weitere)"
            && RegelBestaetigung.Liste("kopf: ", new[] { "ab", "cd" }, 11) ==
                "kopf: (+2 w");

        // Grosses Policy mit 400 unbekannten Feldern: detail endet stabil, garantiert <= 500.
        var vieleFelder = string.Concat(Enumerable.Range(0, 400).Select(i => $",\"feld{i:D4}\":1"));
        // Each entry "policy.featNNNN" is 15 characters, plus 2 for the separator. 21 + 15 + 26 ×
        // 17 = 478, and adding " (+373 weitere)" (15 characters) gives 493, so 27 names fit. A
        // 28th name would need 510. That is why the regex expects a three-digit count starting
        // with 3.
        var grosseAntwort = Lesen(Regel(3, zusatz: vieleFelder), 3).hinweis ?? "";
        check($"400 unbekannte Felder: detail <= 500 Zeichen, " +
              $"endet mit Anzahl der weiteren ({grosseAntwort.Length})",
            grosseAntwort.Length <= 500
            && grosseAntwort.StartsWith("teilweise: unbekannt policy.feld0000, policy.feld0001", StringComparison.Ordinal)
            && Regex.IsMatch(grosseAntwort, " \\(\\+3[0-9]{2} weitere\\)\\z"));
    }

    // policy.benoetigt listet Fähigkeiten, die die Regel verlangt. Fehlt diesem PC eine davon,
    // lehnt der Wächter die Regel mit 'kann dieser PC noch nicht: ...' ab und der alte Stand bleibt.

    private static void Benoetigt(Action<string, bool> check)
    {
        // Unbekannte Fähigkeit: abgelehnt, ohne Hinweis.
        var fehlendEine = Lesen(Regel(4, zusatz: ",\"benoetigt\":[\"tagesausnahme\"]"), 4);
        // The rejection names the missing capability. Even though benoetigt is present, hinweis
        // must stay null, so a rejected rule carries no partial note.
        check("benoetigt unbekannt: abgelehnt mit 'kann dieser PC noch nicht: tagesausnahme' " +
              $"({fehlendEine.detail})",
            fehlendEine.regel is null
            && fehlendEine.detail == "kann dieser PC noch nicht: tagesausnahme"
            && fehlendEine.hinweis is null);

        // Mehrere fehlende Namen: alle im detail, sortiert, jeder nur einmal, ohne die
        // bekannten Fähigkeiten dieses PCs zu nennen.
        var fehlendViele = Lesen(Regel(4, zusatz:
            ",\"benoetigt\":[\"tagesausnahme\",\"tageslimit\",\"ferien-zeitraum\",\"tagesausnahme\"," +
            "\"Tageslimit\",\"neu.v2\"]"), 4);
        // Expected order is ordinal: upper-case "Tageslimit" (0x54) sorts before every lower-case
        // name. The lower-case tageslimit is a known capability and is left out. The duplicate
        // tagesausnahme appears once.
        check("benoetigt: alle fehlenden Namen sortiert und einmal, exakte Schreibweise " +
              $"(Tageslimit != tageslimit) ({fehlendViele.detail})",
            fehlendViele.regel is null
            && fehlendViele.detail ==
               "kann dieser PC noch nicht: Tageslimit, ferien-zeitraum, neu.v2, tagesausnahme");

        // Alle verlangten Fähigkeiten vorhanden: angenommen; benoetigt selbst ist kein unbekanntes Feld.
        var verstanden = Lesen(Regel(4, zusatz: ",\"benoetigt\":[\"regel.v1\",\"tageslimit\"," +
            "\"schlafenszeit\"]"), 4);
        // All three names are in Pflicht, which Liste requires to be in the capability list, so
        // nothing is missing. benoetigt itself must not count as an unknown field.
        check("benoetigt bekannt: angenommen, benoetigt selbst ist kein unbekanntes Feld " +
              "(kein Hinweis)",
            verstanden.regel is { Version: 4 }
            && verstanden.detail is null && verstanden.hinweis is null);

        // Leere Liste und benoetigt: null sind ein No-Op, keine Ablehnung.
        check("benoetigt leer oder null: angenommen ohne Hinweis",
            Lesen(Regel(4, zusatz: ",\"benoetigt\":[]"), 4) is { regel: not null, hinweis: null } &&
            Lesen(Regel(4, zusatz: ",\"benoetigt\":null"), 4) is { regel: not null, hinweis: null });

        // Ungültige Form von benoetigt (keine Liste, null, Zahl oder Objekt in der Liste):
        // Ablehnung 'Regel ungültig' (fail-closed), alter Stand bleibt.
        foreach (var (beschreibung, wert) in new[]
            {
                ("Text statt Liste", "\"tageslimit\""),
                ("Zahl in der Liste", "[\"tageslimit\",1]"),
                ("Objekt", "{\"a\":1}"),
                ("null in der Liste", "[null]")
            })
        {
            // Each malformed shape must give the same fixed rejection text. The single-rule detail
            // covers all four cases.
            var ungueltig = Lesen(Regel(4, zusatz: $",\"benoetigt\":{wert}"), 4);
            check($"benoetigt ungueltig ({beschreibung}): abgelehnt (fail-closed), alte Regel " +
                  $"bleibt ({ungueltig.detail})",
                ungueltig.regel is null && ungueltig.detail ==
                    "Regel ungültig: benoetigt ist keine Liste von Fähigkeitsnamen");
        }

        // benoetigt in anderer Schreibweise zählt mit; alle Angaben werden geprüft.
        var anders = Lesen(Regel(4, zusatz:
            ",\"Benoetigt\":[\"tagesausnahme\"],\"benoetigt\":[\"regel.v1\"]"), 4);
        // "Benoetigt" in another letter case is read alongside "benoetigt" and the two lists are
        // combined. regel.v1 is known, so only tagesausnahme from the other spelling remains
        // missing.
        check("benoetigt in anderer Schreibweise und doppelt: alle Angaben zaehlen (fail-closed) " +
              $"({anders.detail})",
            anders.regel is null && anders.detail == "kann dieser PC noch nicht: tagesausnahme");

        // benoetigt wird vor dem Einlesen geprüft: auch eine sonst nicht lesbare Regel wird mit
        // 'kann dieser PC noch nicht' abgelehnt.
        var fehlendVorher = Lesen(
            "{\"format\":\"velverio.screentime.policy\",\"formatVersion\":1,\"policy\":" +
            "{\"version\":4,\"benoetigt\":[\"wochentag-regeln\"],\"school\":\"neues Format\"}}", 4);
        // school is a string where an object is expected. The rejection still names the missing
        // capability, which shows that benoetigt is evaluated before the policy model is read.
        check("benoetigt wird vor dem Einlesen geprueft: neues Regelmodell -> 'kann dieser PC noch " +
              $"nicht' statt 'nicht lesbar' ({fehlendVorher.detail})",
            fehlendVorher.regel is null
            && fehlendVorher.detail == "kann dieser PC noch nicht: wochentag-regeln");

        // Eine fremde Formatversion bleibt 'Nicht unterstützte Formatversion' -
        // das Format wird vor benoetigt geprüft.
        var fremdesFormat = Lesen(Regel(4, zusatz: ",\"benoetigt\":[\"tagesausnahme\"]")
            .Replace("\"formatVersion\":1", "\"formatVersion\":2", StringComparison.Ordinal), 4);
        // Only the formatVersion value changes, through an ordinal Replace. The format rejection
        // wins over the missing capability, so the format check comes first.
        check("formatVersion 2 bleibt 'Nicht unterstützte Formatversion' (Format vor benoetigt)",
            fremdesFormat.regel is null && fremdesFormat.detail == "Nicht unterstützte Formatversion");

        // Lange Fähigkeitsliste: der Hinweis bleibt gekürzt (ganze Namen + Anzahl, <= 500 Zeichen)
        // und die Namen nutzen nur die erlaubten Zeichen.
        var viele = Enumerable.Range(0, 60).Select(i => $"\"neu-{i:D2}-{new string('z', 30)}\"");
        // Sixty names of 37 characters each, plus "ü x". Its 'ü' and space are not in
        // [A-Za-z0-9._-] and become '?', so "??x" sorts first ('?' before 'n') and heads the
        // detail.
        var langeListe = Lesen(
            Regel(4, zusatz: ",\"benoetigt\":[" + string.Join(",", viele) + ",\"ü x\"]"), 4);
        check("benoetigt: lange Liste sicher gekuerzt (<= 500, ganze Namen, Rest als Anzahl), " +
              $"Namen nur [A-Za-z0-9._-] ({langeListe.detail?.Length})",
            langeListe.detail is { Length: <= 500 } d
            && d.StartsWith("kann dieser PC noch nicht: ??x, neu-00-", StringComparison.Ordinal)
            && d.EndsWith(" weitere)", StringComparison.Ordinal));

        // Die Ausgabevariante ohne Hinweis (Cockpit/Vorschau) prüft benoetigt genauso.
        var ohneHinweis = RelayRegelFormat.Entpacken(
            JsonDocument.Parse(Regel(4, zusatz: ",\"benoetigt\":[\"tagesausnahme\"]")).RootElement,
            4, out var hinweisLose);
        // This overload has no hinweis output and returns only the policy or null with a detail.
        check("Entpacken ohne Hinweis-Ausgabe (Cockpit/Vorschau) prueft benoetigt genauso",
            ohneHinweis is null && hinweisLose == "kann dieser PC noch nicht: tagesausnahme");
    }

    /// <summary>
    /// Returns the string value only when the member exists and is a string, and null otherwise. A
    /// missing or non-string detail therefore passes an "is null" check, and a missing result fails
    /// every comparison with "applied" or "failed".
    /// </summary>
    private static string? Text(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    // Ende-zu-Ende über den Kanal: eine Regel mit unbekanntem Feld wird applied mit Hinweis
    // 'teilweise: unbekannt …' bestätigt und angewendet; eine Regel mit fehlender Fähigkeit wird
    // failed mit 'kann dieser PC noch nicht: …' bestätigt, der alte Stand bleibt; eine saubere
    // Regel danach wird ohne detail bestätigt. Jede Version wird genau einmal bestätigt, detail <= 500.
    private static async Task KanalBestaetigung(Action<string, bool> check)
    {
        // A unique folder per run: the first 12 hex digits of a GUID in "N" format.
        var root = Path.Combine(Path.GetTempPath(), "vv-bestaetigung-" + Guid.NewGuid().ToString("N")[..12]);
        try
        {
            var relay = new SpeicherRelay();
            var kanal = SpeicherRelay.Kanal(root, relay);
            // The guardian uses the silent system and display, the relay channel, and a store in
            // the waechter subfolder of root. The restart step later reuses that same path.
            var w = new Waechter(new StillesSystem(), kanal, new StilleAnzeige(),
                new WaechterStore(Path.Combine(root, "waechter"), null),
                new WaechterOptionen(true, "vv-testspiel-*.exe", "kind"));
            var ct = CancellationToken.None;

            // Regel zustellen, vom Wächter verarbeiten lassen und die Bestätigung dieser Version holen.
            async Task<JsonElement?> Zustellen(long version, string payload)
            {
                // Order matters. Setting the rule makes the poll endpoint offer it, the first
                // cycle brings it into the channel, Tick lets the guardian act on it, and the
                // second cycle carries the resulting acknowledgement to the relay. The last
                // acknowledgement for this version is returned. A default JsonElement has
                // ValueKind Undefined, so a missing acknowledgement becomes null.
                relay.RegelSetzen(version, payload);
                await kanal.EinZyklusAsync(ct);
                w.Tick();
                await kanal.EinZyklusAsync(ct);
                var ack = relay.Acks().LastOrDefault(a => a.GetProperty("version").GetInt64() == version);
                return ack.ValueKind == JsonValueKind.Object ? ack : null;
            }

            // Unbekanntes Feld: applied mit Hinweis, die Regel wird angewendet (Tagesbudget 50).
            var applied = await Zustellen(1, Regel(1, zusatz: ",\"x\":1", budget: 50));
            check("Regel mit unbekanntem Feld: applied + teilweise policy.x (Kanal -> Relay: " +
                $"{applied?.GetRawText()})",
                applied is { } angewendet
                && Text(angewendet, "result") == "applied"
                && Text(angewendet, "detail") == "teilweise: unbekannt policy.x"
                && w.Zustand is { RegelVersion: 1 } && w.Zustand.Regel is { School.BudgetMinutes: 50 });

            // benoetigt: Ablehnung per failed + Hinweis, alter Stand bleibt.
            var failed = await Zustellen(2, Regel(2, zusatz: ",\"benoetigt\":[\"tagesausnahme\"]", budget: 5));
            check("benoetigt unbekannt: failed, alte Regel bleibt (Kanal -> Relay: " +
                $"{failed?.GetRawText()})",
                failed is { } abgelehnt
                && Text(abgelehnt, "result") == "failed"
                && Text(abgelehnt, "detail") == "kann dieser PC noch nicht: tagesausnahme"
                && w.Zustand is { RegelVersion: 1 } && w.Zustand.Regel is { School.BudgetMinutes: 50 }
                && kanal.HoleRegel() is { Policy.School.BudgetMinutes: 50 });

            // Ein benoetigt mit nur bekannten Fähigkeitsnamen stört nicht: applied ohne detail.
            var sauber = await Zustellen(3, Regel(3, zusatz: ",\"benoetigt\":[\"regel.v1\",\"tageslimit\"]", budget: 40));
            check("benoetigt bekannt: applied ohne detail (Kanal -> Relay: " +
                $"{sauber?.GetRawText()})",
                sauber is { } ohneDetail
                && Text(ohneDetail, "result") == "applied" && Text(ohneDetail, "detail") is null
                && w.Zustand is { RegelVersion: 3 } && w.Zustand.Regel is { School.BudgetMinutes: 40 });

            // Der Hinweis muss einen Neustart zwischen Empfang und Bestätigung überleben:
            // Regel empfangen, Kanal schließen, neuer Kanal und neuer Wächter bestätigen sie.
            relay.RegelSetzen(4, Regel(4, schulZusatz: ",\"extraHeute\":15"));
            await kanal.EinZyklusAsync(ct);
            await kanal.DisposeAsync();
            kanal = SpeicherRelay.KanalWieder(root, relay);
            w = new Waechter(new StillesSystem(), kanal, new StilleAnzeige(),
                new WaechterStore(Path.Combine(root, "waechter"), null),
                new WaechterOptionen(true, "vv-testspiel-*.exe", "kind"));
            await kanal.EinZyklusAsync(ct);
            w.Tick();
            await kanal.EinZyklusAsync(ct);
            var gemerkt = relay.Acks().LastOrDefault(a => a.GetProperty("version").GetInt64() == 4);
            check("Hinweis 'teilweise' ueberlebt Neustart zwischen Empfang und Bestaetigung (" +
                $"{(gemerkt.ValueKind == JsonValueKind.Object ? gemerkt.GetRawText() : "keine")})",
                gemerkt.ValueKind == JsonValueKind.Object
                && Text(gemerkt, "result") == "applied"
                && Text(gemerkt, "detail") == "teilweise: unbekannt policy.school.extraHeute");

            // Version 5 has no unknown fields. A null detail shows that the note for version 4 is
            // not carried over to the next rule.
            var naechste = await Zustellen(5, Regel(5));
            check("Naechste Regel ohne unbekannte Felder: applied ohne detail (Hinweis der " +
                "Vorgaenger-Regel nicht uebernommen) (" +
                $"{naechste?.GetRawText()})",
                naechste is { } neu
                && Text(neu, "result") == "applied"
                && Text(neu, "detail") is null
                && w.Zustand!.RegelVersion == 5);

            // The acknowledged versions must be exactly 1 to 5 in this order. That covers the
            // rejected version 2 and the version 4 confirmed after the restart, and rules out any
            // second acknowledgement.
            check("Jede Bestaetigung genau einmal, nur applied/failed, detail <= 500 (Relay-Vertrag " +
                  "AckRules)",
                relay.Acks().Select(a => a.GetProperty("version").GetInt64()).SequenceEqual(new long[] { 1, 2, 3, 4, 5 })
                && relay.Acks().All(a =>
                {
                    var r = Text(a, "result");
                    return (r is "applied" or "failed") && Text(a, "detail") is not { Length: > 500 };
                }));
            await kanal.DisposeAsync();
        }
        finally
        {
            // Runs even when a check or step throws, so the temp folder is removed in every case.
            Aufraeumen(root);
        }
    }

    /// <summary>
    /// Checks the static capability list and the capability fields it adds to the heartbeat status.
    /// </summary>
    private static void Liste(Action<string, bool> check)
    {
        var liste = WaechterFaehigkeiten.Liste;

        // Namen: kleingeschrieben, nur [a-z0-9.-].
        check("Faehigkeitsliste: Namen nur [a-z0-9.-]",
            liste.Count > 0 && liste.All(n => Regex.IsMatch(n, @"\A[a-z0-9.-]+\z")));
        // Count must be above zero so that an empty list cannot pass.
        check("Faehigkeitsliste: jeder Name genau einmal",
            liste.Count > 0 && liste.Distinct(StringComparer.Ordinal).Count() == liste.Count);
        // Each neighbouring pair must strictly increase ordinally. This also excludes duplicates,
        // and it needs at least two names.
        check("Faehigkeitsliste: fest (ordinal) sortiert",
            liste.Count > 1 && liste.Zip(liste.Skip(1)).All(p => string.CompareOrdinal(p.First, p.Second) < 0));

        // Die Fähigkeiten der 0.5-Teile stehen in derselben Liste.
        check("Faehigkeitsliste 0.5: enthaelt die Faehigkeiten aller 0.5-Teile (freigabe.sperrzeit-bleibt, " +
              "programm-liste, programm-sperre, update.rueckfall, update.zweitschluessel)",
            new[] { "freigabe.sperrzeit-bleibt", "programm-liste", "programm-sperre", "update.rueckfall",
                    "update.zweitschluessel" }.All(WaechterFaehigkeiten.Hat));

        // Alle verbindlichen Namen müssen vorhanden sein.
        check($"Faehigkeitsliste: alle {Pflicht.Length} verbindlichen Namen (0.4.1 + faehigkeiten.v1, " +
              "regel.benoetigt, bestaetigung.teilweise)",
            Pflicht.All(n => liste.Contains(n, StringComparer.Ordinal)));

        // Hat-Abfrage: nur exakte Namen.
        check("Faehigkeit Hat(): nur exakte Namen (nicht Gross-/Kleinschreibung, nicht Teilstring, " +
              "nicht leer/null)",
            WaechterFaehigkeiten.Hat("tageslimit")
            && WaechterFaehigkeiten.Hat("regel.benoetigt")
            && !WaechterFaehigkeiten.Hat("Tageslimit")
            && !WaechterFaehigkeiten.Hat("tageslimi")
            && !WaechterFaehigkeiten.Hat("tageslimit ")
            && !WaechterFaehigkeiten.Hat("")
            && !WaechterFaehigkeiten.Hat(null));

        // Regelformate: nur Format 1.
        check("Regelformate: genau [1] (= RelayRegelFormat.FormatVersion)",
            WaechterFaehigkeiten.RegelFormate.SequenceEqual(new[] { 1 }));

        // Ohne Zusatz: status.waechter enthält nur faehigkeiten und regelFormate.
        var leer = JsonSerializer.SerializeToElement(WaechterFaehigkeiten.ImHerzschlag(null), ScreenTimeJson.Options);
        // Member names are sorted before comparing, so serialization order does not matter, but no
        // other member may be present.
        var gleich = leer.ValueKind == JsonValueKind.Object
            && leer.EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal)
                .SequenceEqual(new[] { "faehigkeiten", "regelFormate" })
            && Namen(leer).SequenceEqual(liste);
        check("Herzschlag ohne StatusZusatz: status.waechter nur faehigkeiten + regelFormate",
            gleich && Formate(leer).SequenceEqual(new[] { 1 }));

        // Neben anderen Zusatzfeldern: eigene Fähigkeitslisten aus dem Zusatz werden ueberschrieben,
        // alles andere bleibt.
        var mitZusatz = new { faehigkeiten = new[] { "alles" }, regelFormate = new[] { 9 }, x = 1 };
        // The extra object brings its own faehigkeiten and regelFormate. The serialized result
        // must show the real list and [1] instead, and keep x.
        var serialisiert = JsonSerializer.SerializeToElement(
            WaechterFaehigkeiten.ImHerzschlag(mitZusatz), ScreenTimeJson.Options);
        check("Herzschlag: Zusatz mit eigenem faehigkeiten/regelFormate wird von der Liste ueberschrieben, " +
              "Rest bleibt",
            Namen(serialisiert).SequenceEqual(liste)
            && Formate(serialisiert).SequenceEqual(new[] { 1 })
            && serialisiert.TryGetProperty("x", out var x) && x.GetInt32() == 1);

        // Ein Zusatz, der kein JSON-Objekt ist, bleibt unverändert.
        check("Herzschlag: Zusatz, der kein JSON-Objekt ist, bleibt unveraendert " +
              "(keine erfundene Liste)",
            WaechterFaehigkeiten.ImHerzschlag("text") is string kein
            && kein == "text"
            && JsonSerializer.Serialize(WaechterFaehigkeiten.ImHerzschlag(new[] { 1, 2 }),
                   ScreenTimeJson.Options) == "[1,2]");
    }

    /// <summary>
    /// Returns the faehigkeiten array of a status object. A non-string element becomes "&lt;kein
    /// Text&gt;" so it cannot match a real name, and a missing or non-array member gives an empty
    /// array.
    /// </summary>
    internal static string[] Namen(JsonElement w) => w.ValueKind == JsonValueKind.Object
        && w.TryGetProperty("faehigkeiten", out var f) && f.ValueKind == JsonValueKind.Array
            ? f.EnumerateArray().Select(
                    e => e.ValueKind == JsonValueKind.String ? e.GetString() : "<kein Text>")
                .ToArray()!
            : Array.Empty<string>();

    /// <summary>
    /// Same as Namen for regelFormate. A non-number element becomes -1, which matches no format.
    /// </summary>
    internal static int[] Formate(JsonElement w) => w.ValueKind == JsonValueKind.Object
        && w.TryGetProperty("regelFormate", out var f) && f.ValueKind == JsonValueKind.Array
            ? f.EnumerateArray().Select(
                    e => e.ValueKind == JsonValueKind.Number ? e.GetInt32() : -1)
                .ToArray()
            : Array.Empty<int>();

    /// <summary>
    /// Raw JSON text of a member, or "" when the member is absent or w is not an object. A Length
    /// &gt; 2 check on this result therefore rules out both "" and "[]".
    /// </summary>
    internal static string Roh(JsonElement w, string name)
        => w.ValueKind == JsonValueKind.Object && w.TryGetProperty(name, out var p)
            ? p.GetRawText()
            : "";

    /// <summary>
    /// Sends heartbeats with an extra status at extreme sizes and checks that the capability fields
    /// sit next to it unchanged and that the whole status stays within 4096 UTF-8 bytes.
    /// </summary>
    private static async Task Herzschlag(Action<string, bool> check)
    {
        var root = Path.Combine(Path.GetTempPath(), "vv-faehigkeiten-" + Guid.NewGuid().ToString("N")[..12]);
        try
        {
            // Ein realistisch grosser StatusZusatz: Update-Status, letztes Setup und Helferschutz
            // mit langen Texten.
            var relay = new SpeicherRelay();
            var t = new DateTimeOffset(2026, 11, 12, 23, 59, 59, 999, TimeSpan.Zero);
            // Extreme values (int.MaxValue, long.MaxValue, int.MinValue, long version strings and
            // two 400-character non-ASCII texts) make the update, setup and helper parts as large
            // as they can be.
            var halter = new UpdateStatusHalter("99999.99999.99999")
            {
                Helfer = () => new HelferSchutzStatus("kind-nicht-angemeldet", t,
                    int.MaxValue, long.MaxValue, int.MaxValue, t, "System.ComponentModel.Win32Exception")
            };
            halter.SetupErgebnis(new UpdateSetupErgebnis("99999.99999.99999", false,
                int.MinValue, t, new string('ö', 400)));
            halter.Setzen(new UpdateErgebnis(UpdateArt.Abgelehnt, "99999.99999.99998", new string('ü', 400), false), t);
            // The with-expression puts halter.Heartbeat into the channel options as StatusZusatz.
            // The stored rule version is int.MaxValue, so the relay's poll never has a newer rule
            // to offer.
            var kanal = SpeicherRelay.Kanal(root, relay,
                anpassen: o => o with { StatusZusatz = halter.Heartbeat },
                regelVersion: int.MaxValue);
            try
            {
                // 86,400 seconds of use, one full day.
                kanal.MeldeNutzung(new DateOnly(2026, 11, 12), 86_400L);
                // Two cycles. The first check requires exactly two heartbeat requests from them.
                await kanal.EinZyklusAsync(CancellationToken.None);
                await kanal.EinZyklusAsync(CancellationToken.None);

                var heartbeats = relay.Anfragen.Where(a => a.Pfad == "api/v1/device/heartbeat").ToList();
                var status = heartbeats.Select(a => JsonDocument.Parse(a.Rumpf).RootElement
                    .GetProperty("status").Clone()).ToList();
                // The largest status in UTF-8 bytes. With no heartbeat at all the value is
                // int.MaxValue, so the size check fails instead of passing.
                var groesste = status.Count > 0
                    ? status.Max(s => Encoding.UTF8.GetByteCount(s.GetRawText()))
                    : int.MaxValue;
                // A status without waechter yields a default JsonElement (Undefined), which fails
                // the Object check that follows.
                var waechterTeile = status.Select(s => s.TryGetProperty("waechter", out var f) ? f : default)
                    .ToList();
                check($"Herzschlag: status.waechter.faehigkeiten = WaechterFaehigkeiten.Liste und regelFormate " +
                      $"[1] ({heartbeats.Count} Herzschlaege)",
                    heartbeats.Count == 2
                    && waechterTeile.All(x => x.ValueKind == JsonValueKind.Object
                        && Namen(x).SequenceEqual(WaechterFaehigkeiten.Liste)
                        && Formate(x).SequenceEqual(new[] { 1 })));

                // Stabil: Wert, Reihenfolge und Format sind bei zwei Herzschlaegen gleich.
                check("Faehigkeitsliste im Herzschlag stabil (zwei Herzschlaege, gleiche Liste, " +
                      "gleiche Reihenfolge)",
                    waechterTeile.Count == 2
                    && Roh(waechterTeile[0], "faehigkeiten").Length > 2
                    && Roh(waechterTeile[0], "faehigkeiten") == Roh(waechterTeile[1], "faehigkeiten"));

                // Der StatusZusatz bleibt vollständig: waechterVersion als JSON-Zeichenkette,
                // Update-Status, letztes Setup, Helferschutz.
                check("Herzschlag: StatusZusatz bleibt vollstaendig (waechterVersion, update, " +
                      "letztesSetup, helfer)",
                    waechterTeile.Count == 2
                    && Roh(waechterTeile[0], "waechterVersion") == "\"99999.99999.99999\""
                    && Roh(waechterTeile[0], "update").StartsWith('{')
                    && Roh(waechterTeile[0], "letztesSetup").StartsWith('{')
                    && Roh(waechterTeile[0], "helfer").Contains("kind-nicht-angemeldet",
                        StringComparison.Ordinal));

                // The lower bound of 2000 bytes confirms that the padded extra status really is
                // large, so the 4096 limit is tested under load.
                check($"Faehigkeitsliste im Herzschlag stabil und <= 4096 Bytes (realistisch grosser " +
                      $"Status: {groesste} Bytes)",
                    groesste <= 4096 && groesste > 2_000);
            }
            finally
            {
                await kanal.DisposeAsync();
            }
        }
        finally
        {
            Aufraeumen(root);
        }
    }

    /// <summary>
    /// Deletes the folder recursively. IO and access errors only print a note, so a locked file
    /// does not fail the run. Other exceptions propagate.
    /// </summary>
    internal static void Aufraeumen(string ordner)
    {
        try
        {
            if (Directory.Exists(ordner))
            {
                Directory.Delete(ordner, true);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine($"HINWEIS Temp-Ordner bleibt: {ordner} ({e.GetType().Name})");
        }
    }

    // Verbindliche Fähigkeitsnamen: die 0.4.1-Namen und die Wächter-Fähigkeiten v1.
    private static readonly string[] Pflicht =
    {
        "regel.v1", "tageslimit", "schlafenszeit", "kategorie-limit", "zeitfenster",
        "zeitplan-sondertag", "immer-erlaubt", "freigabe-eigene-anfrage", "noch-eine-minute",
        "warnung-5-1", "sperrseite", "website-anfrage", "schutzstatus.v1", "selbst-update.v1",
        "helferschutz",
        // Wächter-Fähigkeiten v1
        "faehigkeiten.v1", "regel.benoetigt", "bestaetigung.teilweise"
    };

    // Feldname der gewünschten Länge: 'f' mit dem Index, mit 'x' aufgefüllt.
    internal static string Feldname(int i, int laenge) => ("f" + i.ToString()).PadRight(laenge, 'x');

    // --- Test-Gewebe: Waechter mit Relay-Transport ------------------------------------------

    internal sealed class StillesSystem : IWaechterSystem
    {
        /// <summary>
        /// The guardian sees an idle, unlocked session with no foreground process and no running
        /// processes, so it starts nothing and ends nothing while rules are processed. Kill always
        /// reports false.
        /// </summary>
        public DateTimeOffset WallNow => DateTimeOffset.UtcNow;
        public TimeSpan Monotonic => TimeSpan.FromMilliseconds(Environment.TickCount64);
        public int OwnSessionId => 2;
        public int OwnPid => 4242;
        public WaechterProzess? Foreground() => null;
        public TimeSpan Idle() => TimeSpan.Zero;
        public bool SessionLocked() => false;
        public IReadOnlyList<WaechterProzess> Processes() => Array.Empty<WaechterProzess>();
        public bool Kill(int pid, string expectedName) => false;
    }

    /// <summary>
    /// Discards warnings and block pages.
    /// </summary>
    internal sealed class StilleAnzeige : IWaechterAnzeige
    {
        public void Warnung(UsageWarning warnung, string app, long restSekunden) { }
        public void Sperrseite(string app, BlockReason grund) { }
    }

    /// <summary>
    /// Answers the guardian's relay calls in memory: heartbeat, rule acknowledgement and poll.
    /// Anfragen records every request in order and is also the lock object that guards the rule
    /// field.
    /// </summary>
    internal sealed class SpeicherRelay : HttpMessageHandler
    {
        /// <summary>
        /// The device id is written both into the stored pairing state and into the token store, so
        /// the two must match.
        /// </summary>
        public const string Geraet = "d_0123456789abcdef0123abcd";
        /// <summary>
        /// A host under the reserved .invalid name. Requests go only to this handler through
        /// HttpClient.
        /// </summary>
        public static readonly Uri Basis = new("https://relay.invalid/");
        public readonly List<Anfrage> Anfragen = new();
        /// <summary>
        /// Null until RegelSetzen is called. Only the last rule set is kept and served.
        /// </summary>
        private (long Version, string PolicyJson)? regel;

        /// <summary>
        /// Replaces the offered rule. Older versions are no longer available.
        /// </summary>
        public void RegelSetzen(long version, string payloadJson)
        {
            lock (Anfragen)
            {
                regel = (version, payloadJson);
            }
        }

        /// <summary>
        /// Returns acknowledgement bodies in request order as cloned elements. They are built with
        /// ToList inside the lock, so later requests do not change a result already returned.
        /// </summary>
        public IEnumerable<JsonElement> Acks()
        {
            lock (Anfragen)
            {
                return Anfragen.Where(a => a.Pfad == "api/v1/device/rules/ack")
                    .Select(a => JsonDocument.Parse(a.Rumpf).RootElement.Clone())
                    .ToList();
            }
        }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken ct)
        {
            // The body is read before the lock is taken, because await is not allowed inside lock.
            var rumpf = request.Content == null ? "" : await request.Content.ReadAsStringAsync(ct);
            // The path is compared without its leading slash, for example "api/v1/device/poll".
            var pfad = request.RequestUri!.AbsolutePath.TrimStart('/');
            lock (Anfragen)
            {
                Anfragen.Add(new Anfrage(request.Method.Method, pfad, rumpf));
            }

            if (pfad == "api/v1/device/heartbeat")
            {
                // Always reports rules version 0.
                return Json(HttpStatusCode.OK, """{"serverTime":"2026-11-12T10:00:00Z","rulesVersion":0}""");
            }
            if (pfad == "api/v1/device/rules/ack")
            {
                // Any acknowledgement is accepted with 204 and no body.
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            }
            if (pfad == "api/v1/device/poll")
            {
                // Reads rulesVersion from the query string, or 0 if it is missing. Example: after
                // version 3 the channel polls with rulesVersion=3. A rule set with version 4 is
                // then sent, while a rule still at version 3 gives 204.
                var m = Regex.Match(request.RequestUri.Query, @"[?&]rulesVersion=(\d+)");
                var gesehen = m.Success ? long.Parse(m.Groups[1].Value,
                    System.Globalization.CultureInfo.InvariantCulture) : 0;
                lock (Anfragen)
                {
                    if (regel is (var v, var json) && v > gesehen)
                    {
                        // The payload is inserted unchanged, so RegelSetzen must receive a
                        // complete JSON object.
                        return Json(HttpStatusCode.OK,
                            $$"""{"rules":{"version":{{v}},"payload":{{json}},"updatedAt":"2026-11-12T10:00:00Z"},"decisions":[],"decisionSeq":0}""");
                    }
                }
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            }
            // Any other path gets 404 with an error body.
            return Json(HttpStatusCode.NotFound, """{"error":"not_found"}""");
        }

        private static HttpResponseMessage Json(HttpStatusCode s, string json)
            => new(s) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

        // Ein Kanal mit gespeichertem Kopplungszustand; das Geräte-Token legt KanalWieder
        // im Speicher-Tokenspeicher ab.
        public static RelayPolicyChannel Kanal(string datenordner, SpeicherRelay relay,
            Func<RelayKanalOptionen, RelayKanalOptionen>? anpassen = null, long regelVersion = 0)
        {
            // Saves pairing state (relay URL, device, family, stored rule version) into the data
            // folder before opening, because KanalWieder only reads what is already stored.
            new RelayKanalStore(datenordner, null).Speichern(new RelayKanalZustand
            {
                RelayUrl = Basis.AbsoluteUri,
                DeviceId = Geraet,
                FamilyId = "f_0123456789abcdef0123abcd",
                RegelVersion = regelVersion
            });
            return KanalWieder(datenordner, relay, anpassen);
        }

        // Neustart gegen dasselbe Konto: bestehender Zustand/Geraeteschluessel, neue Relay-Instanz.
        public static RelayPolicyChannel KanalWieder(string datenordner, SpeicherRelay relay,
            Func<RelayKanalOptionen, RelayKanalOptionen>? anpassen = null)
        {
            // A fresh in-memory token store that receives the device token on every reopen.
            var schlüssel = new SpeicherGeraeteToken();
            schlüssel.Schreiben(Geraet, "vdt_speicher-relay-test");
            // Default options. anpassen can replace fields with a with-expression, as the
            // heartbeat test does for StatusZusatz.
            var basis = new RelayKanalOptionen(Basis, datenordner, "kind", 0, null, TimeSpan.Zero);
            var optionen = anpassen?.Invoke(basis) ?? basis;
            // The HttpClient sends through the relay handler. The infinite timeout means only the
            // cancellation token can end a request.
            return RelayPolicyChannel.Oeffnen(optionen, schlüssel, new HttpClient(relay)
            {
                BaseAddress = Basis,
                Timeout = Timeout.InfiniteTimeSpan
            });
        }

        /// <summary>
        /// One recorded request: method, path without leading slash, and body text ("" when there
        /// is no content).
        /// </summary>
        public sealed record Anfrage(string Methode, string Pfad, string Rumpf);
    }
}
