/*
 * Runs checks on GemeinsameZeit and on how the screen-time engine counts seconds from other
 * devices. Each check passes a readable label and a boolean result to the caller's callback, so
 * the caller decides how failures are reported. Ausfuehren runs four groups in a fixed order:
 * reading the heartbeat field, merging stored and new values per day, engine arithmetic, and
 * deriving the child id. The fixed Heute and Jetzt pin the usage day and the instant, so Angabe
 * values with day offset 0 match the day that the merge and counting logic treat as current.
 */
using System.Text.Json;

namespace FenvaRix;

/// <summary>Gemeinsame Zeit: Lesen der Herzschlag-Angabe, Zusammenfuehren gespeicherter
/// und neuer Werte, und die Engine-Tests (andere Geraete verbrauchen
/// das Tageslimit zuerst, Feld fehlt -> kein Zaehlen, Extra-Minuten der Eltern bleiben).</summary>
public static class GemeinsameZeitTests
{
    private static readonly DateOnly Heute = new(2026, 11, 4);
    private static readonly DateTimeOffset Jetzt = new(2026, 11, 4, 15, 0, 0, TimeSpan.FromHours(1));

    /// <summary>
    /// Clone gives an element that no longer depends on the parsed JsonDocument, so the value can
    /// be kept and passed on safely.
    /// </summary>
    private static JsonElement J(string json) => JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>
    /// Places the field inside a full heartbeat object with unrelated keys, so each case also shows
    /// that Lesen ignores other properties; the error text is discarded here.
    /// </summary>
    private static AndereGeraete? Lies(string feld)
        => GemeinsameZeit.Lesen(J("{\"serverTime\":\"2026-11-04T14:00:00Z\",\"rulesVersion\":3,\"andereGeraete\":" + feld + "}"), out _);

    /// <summary>
    /// A day offset of -1 means yesterday and +1 means tomorrow relative to Heute. Record equality
    /// compares all three components, so == checks also need a matching device count g.
    /// </summary>
    internal static AndereGeraete Angabe(long s, int tagVersatz = 0, int g = 1)
        => new(Heute.AddDays(tagVersatz), s, g);

    /// <summary>Regel mit Tageslimit und optionalem Kategorie-Limit fuer Spiele.</summary>
    private static ScreenTimePolicy Regel(int? budget, int? spiele = null)
    {
        // School and Weekend get the same budget, so the expected numbers hold whichever of the
        // two rule sets applies at Jetzt.
        var p = new ScreenTimePolicy
        {
            TimeZoneId = "Europe/Madrid",
            School = new DayRules { BudgetMinutes = budget },
            Weekend = new DayRules { BudgetMinutes = budget },
        };
        // Only spiel.exe gets a category here; browser.exe stays unmapped.
        p.AppCategories["spiel.exe"] = "Spiele";
        // With spiele null, neither rule set gets a category limit.
        if (spiele is int minuten)
        {
            p.School.CategoryMinutes["Spiele"] = minuten;
            p.Weekend.CategoryMinutes["Spiele"] = minuten;
        }
        return p;
    }

    private static ScreenTimeLedger Genutzt(ScreenTimePolicy p, int minuten, string? app)
    {
        var ledger = new ScreenTimeLedger();
        // Records one continuous session of the given length that ends exactly at Jetzt, so
        // "minuten" is the own usage for today.
        ledger.Add(p, Jetzt.AddMinutes(-minuten), Jetzt, app, null);
        return ledger;
    }

    /// <summary>
    /// The groups share no state apart from the static fixtures, so their order does not affect the
    /// results.
    /// </summary>
    public static void Ausfuehren(Action<string, bool> check)
    {
        Lesen(check);
        Zusammenfuehren(check);
        Engine(check);
        KindKennung(check);
    }

    private static void KindKennung(Action<string, bool> check)
    {
        // Ableitung der Kind-Kennung aus dem Windows-Konto des Cockpit-Nutzers.
        // Regel: ohne Domaenennamen (»DOMAENE\max« -> »max«), klein, nur a-z/0-9/Bindestrich
        // (andere Zeichen -> Bindestrich, Bindestrich-Folgen verdichtet), 1-40 Zeichen,
        // Format [a-z0-9][a-z0-9-]*.
        var faelle = new (string? Konto, string? Erwartet)[]
        {
            ("Felix", "felix"),
            ("Lena", "lena"),
            ("felix", "felix"),
            ("Kind2", "kind2"),
            ("max-mustermann", "max-mustermann"),
            ("Jürgen Müller", "j-rgen-m-ller"),
            ("Zoë", "zo"),
            ("ÄÖÜ", null),              // kein Buchstabe uebrig -> unbrauchbar, nachfragen
            ("  Max  ", "max"),
            ("Max Mustermann", "max-mustermann"),  // Leerzeichen -> Bindestrich
            ("a__b..c", "a-b-c"),       // Bindestrich-Folgen zu einem
            ("--a--b--", "a-b"),        // Rand-Bindestriche weg, innen bleibt ein einzelner stehen
            ("FELIX-PC\\Felix", "felix"),
            ("DOMAENE\\Max Mustermann", "max-mustermann"),
            ("A\\B\\Lena", "lena"),  // nur das letzte Konto = der Nutzer
            ("Domäne\\", null),          // nach der Domaene nichts mehr uebrig
            ("---", null),
            ("", null),
            ("   ", null),
            (null, null),
            (new string('a', 50), new string('a', 40)),   // Obergrenze 40 (MaxKindKennung)
            (new string('a', 39) + " bcd", new string('a', 39)),  // Abschnitt endet auf '-' -> getrimmt, kein Fehlstart
        };
        // Worked case: 39 times 'a' plus " bcd" becomes 39 a, '-', "bcd" (43 chars). It is cut to
        // 40, which ends in '-', and TrimEnd removes that dash, leaving 39 a. "Jürgen Müller"
        // turns each ü and the space into '-', giving "j-rgen-m-ller".
        foreach (var (konto, erwartet) in faelle)
        {
            var ergebnis = GemeinsameZeit.KindKennung(konto);
            // Backslashes in the label are doubled so that domain separators stay visible. An
            // expected null prints as "weglassen", and the actual result prints as "null" when it
            // is missing.
            check($"Kind-Kennung: '{konto?.Replace("\\", "\\\\")}' -> {(erwartet is null ? "weglassen" : $"'{erwartet}'")} ({ergebnis ?? "null"})",
                ergebnis == erwartet);
        }
        // alles was herauskommt, ist ein gueltiges Kennungssegment
        check("Kind-Kennung: Ergebnis immer nur [a-z0-9-], 1-40 Zeichen, ohne '-' am Rand und ohne '--'",
            faelle.Select(f => GemeinsameZeit.KindKennung(f.Konto)!)
                  .OfType<string>()
                  .All(k => k.Length is >= 1 and <= 40
                      && k.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-')
                      && k[0] != '-' && k[^1] != '-' && !k.Contains("--", StringComparison.Ordinal)));
    }

    private static void Lesen(Action<string, bool> check)
    {
        string? err;
        // alter Relay ohne Feld: nichts, kein Fehler (fehlt = 0, abwaertskompatibel)
        check("Gemeinsame Zeit: Herzschlag-Antwort ohne andereGeraete (alter Relay, nur serverTime/rulesVersion) -> nichts, kein Fehler",
            GemeinsameZeit.Lesen(J("{\"serverTime\":\"2026-11-04T14:00:00Z\",\"rulesVersion\":3}"), out err) is null && err is null);
        // 204 / kein Objekt: genauso nichts ohne Fehler
        string? err1; string? err2;
        // A missing body (null) and a JSON array both fail the first guard in Lesen, which returns
        // null without setting an error.
        check("Gemeinsame Zeit: Antwort ohne JSON (204) oder kein Objekt -> nichts, kein Fehler",
            GemeinsameZeit.Lesen(null, out err1) is null && err1 is null && GemeinsameZeit.Lesen(J("[1,2]"), out err2) is null && err2 is null);
        // ausdruecklich null: wie fehlend, ohne Fehler
        string? err3;
        // An explicit JSON null is treated exactly like a missing field: no value, no error.
        check("Gemeinsame Zeit: andereGeraete = null -> wie fehlend",
            GemeinsameZeit.Lesen(J("{\"andereGeraete\":null}"), out err3) is null && err3 is null);
        check("Gemeinsame Zeit: gueltig -> Tag 2026-11-04, 1200 s, 2 Geraete",
            Lies("{\"tag\":\"2026-11-04\",\"sekunden\":1200,\"geraete\":2}") == new AndereGeraete(Heute, 1200, 2));
        // The bounds 0 and 86400 are inclusive. A missing "geraete" keeps the preset 0, because
        // its validation only runs when the property is present.
        check("Gemeinsame Zeit: Grenzen 0 und 86400 Sekunden gueltig; geraete fehlt -> 0",
            Lies("{\"tag\":\"2026-11-04\",\"sekunden\":0,\"geraete\":0}") == new AndereGeraete(Heute, 0, 0)
            && Lies("{\"tag\":\"2026-11-04\",\"sekunden\":86400,\"geraete\":5}") == new AndereGeraete(Heute, 86400, 5)
            && Lies("{\"tag\":\"2026-11-04\",\"sekunden\":60}") == new AndereGeraete(Heute, 60, 0));
        // ungueltig -> nichts, mit Grund
        var bad = new[]
        {
            ("sekunden negativ", "{\"tag\":\"2026-11-04\",\"sekunden\":-1,\"geraete\":1}"),
            ("sekunden > 86400", "{\"tag\":\"2026-11-04\",\"sekunden\":86401,\"geraete\":1}"),
            ("sekunden mit Nachkomma", "{\"tag\":\"2026-11-04\",\"sekunden\":12.5,\"geraete\":1}"),
            ("sekunden als Text", "{\"tag\":\"2026-11-04\",\"sekunden\":\"1200\",\"geraete\":1}"),
            ("sekunden null", "{\"tag\":\"2026-11-04\",\"sekunden\":null,\"geraete\":1}"),
            ("sekunden fehlt", "{\"tag\":\"2026-11-04\",\"geraete\":1}"),
            ("sekunden in anderer Schreibweise", "{\"tag\":\"2026-11-04\",\"Sekunden\":60,\"geraete\":1}"),
            ("tag deutsches Format", "{\"tag\":\"04.11.2026\",\"sekunden\":60,\"geraete\":1}"),
            ("tag ohne fuehrende Null", "{\"tag\":\"2026-11-4\",\"sekunden\":60,\"geraete\":1}"),
            ("tag mit Uhrzeit", "{\"tag\":\"2026-11-04T00:00:00Z\",\"sekunden\":60,\"geraete\":1}"),
            ("tag als Zahl", "{\"tag\":20261104,\"sekunden\":60,\"geraete\":1}"),
            ("tag fehlt", "{\"sekunden\":60,\"geraete\":1}"),
            ("geraete negativ", "{\"tag\":\"2026-11-04\",\"sekunden\":60,\"geraete\":-1}"),
            ("geraete als Text", "{\"tag\":\"2026-11-04\",\"sekunden\":60,\"geraete\":\"2\"}"),
            ("kein Objekt (Liste)", "[{\"tag\":\"2026-11-04\",\"sekunden\":60}]"),
            ("kein Objekt (Zahl)", "1200"),
        };
        foreach (var (name, json) in bad)
        {
            // Each bad payload becomes the field value. A list or a number hits the "kein Objekt"
            // branch. 12.5 fails TryGetInt64. "Sekunden" with a capital S is not found, because
            // property lookup is case-sensitive.
            var r = GemeinsameZeit.Lesen(J("{\"andereGeraete\":" + json + "}"), out var fehler);
            // The check needs both results: no value and a non-empty reason.
            check($"Gemeinsame Zeit: ungueltig ({name}) -> nichts (zaehlt 0), Grund genannt ({fehler})",
                r is null && fehler is { Length: > 0 });
        }
        // anderer Feldname (andere Schreibweise des Relay-Feldes) -> wie alter Relay
        check("Gemeinsame Zeit: Feldname exakt 'andereGeraete' (andere Schreibweise = alter Relay, nichts)",
            GemeinsameZeit.Lesen(J("{\"AndereGeraete\":{\"tag\":\"2026-11-04\",\"sekunden\":60}}"), out var err4) is null && err4 is null);
    }

    private static void Zusammenfuehren(Action<string, bool> check)
    {
        // Sekunden returns the stored seconds only when the stored day equals today. Any other
        // day, or null, counts as 0.
        check("Gemeinsame Zeit: Sekunden() zaehlt nur fuer den eigenen Nutzungstag (gleicher Tag 600, gestern/morgen 0, nichts 0)",
            GemeinsameZeit.Sekunden(Angabe(600), Heute) == 600
            && GemeinsameZeit.Sekunden(Angabe(600, -1), Heute) == 0
            && GemeinsameZeit.Sekunden(Angabe(600, 1), Heute) == 0
            && GemeinsameZeit.Sekunden(null, Heute) == 0);
        check("Gemeinsame Zeit: erster Wert fuer heute wird uebernommen",
            GemeinsameZeit.Zusammenfuehren(null, Angabe(600), Heute) == Angabe(600));
        // The larger record is returned whole, so its device count replaces the stored one too.
        check("Gemeinsame Zeit: groesserer Wert desselben Tages ersetzt den gespeicherten (auch Geraetezahl)",
            GemeinsameZeit.Zusammenfuehren(Angabe(600), Angabe(900, 0, 2), Heute) == Angabe(900, 0, 2));
        check("Gemeinsame Zeit: kleinerer Wert desselben Tages (Geraet abgeschaltet) -> der groessere bleibt (Maximum)",
            GemeinsameZeit.Zusammenfuehren(Angabe(900, 0, 2), Angabe(300), Heute) == Angabe(900, 0, 2));
        check("Gemeinsame Zeit: kein neuer Wert (offline, alter Relay) -> gespeicherter Wert von heute bleibt",
            GemeinsameZeit.Zusammenfuehren(Angabe(900), null, Heute) == Angabe(900));
        check("Gemeinsame Zeit: Tageswechsel -> gespeicherter Wert von gestern verfaellt (nichts, zaehlt 0)",
            GemeinsameZeit.Zusammenfuehren(Angabe(900, -1), null, Heute) is null);
        // Yesterday's stored value is dropped before the comparison, so 120 wins even though 900
        // is larger.
        check("Gemeinsame Zeit: Tageswechsel mit neuem Wert fuer heute -> der neue gilt, auch wenn er kleiner ist als der von gestern",
            GemeinsameZeit.Zusammenfuehren(Angabe(900, -1), Angabe(120), Heute) == Angabe(120));
        // A new value dated for any day other than today is dropped, whether it comes before or
        // after today.
        check("Gemeinsame Zeit: neuer Wert fuer einen anderen Tag (veraltete Antwort) -> ignoriert, Wert von heute bleibt",
            GemeinsameZeit.Zusammenfuehren(Angabe(300), Angabe(5000, -1), Heute) == Angabe(300)
            && GemeinsameZeit.Zusammenfuehren(null, Angabe(5000, 1), Heute) is null);
    }

    private static void Engine(Action<string, bool> check)
    {
        // Daily limit of 60 minutes, which is 3600 s.
        var p = Regel(60);
        // Own usage is 30 minutes, so 1800 s of the limit are used before other devices count.
        var l = Genutzt(p, 30, "browser.exe");  // eigenes Geraet: 30 Min. heute

        // andere Geraete verbrauchen das Tageslimit zuerst
        var d1 = ScreenTimeEngine.Evaluate(p, l, [], Jetzt, "browser.exe", false, 0);
        // 3600 - 1800 = 1800 s left. Evaluating again with 0 other seconds must give an equal
        // decision record.
        check($"Gemeinsame Zeit Engine: ohne andere Geraete unveraendert (Limit 60, eigene 30 -> Rest 1800 s: {d1.RemainingSeconds}); andereSekunden 0 = gleiches Ergebnis",
            d1 is { State: UsageState.Allowed } && d1.RemainingSeconds == 1800
            && ScreenTimeEngine.Evaluate(p, l, [], Jetzt, "browser.exe", false, 0) == d1);
        // 20 Min. andere -> Rest sinkt
        var d2 = ScreenTimeEngine.Evaluate(p, l, [], Jetzt, "browser.exe", false, 20 * 60);
        // 3600 - 1800 own - 1200 others = 600 s left.
        check($"Gemeinsame Zeit Engine: 20 Min. an anderen Geraeten -> Restzeit sinkt auf 600 s ({d2.RemainingSeconds})",
            d2 is { State: UsageState.Allowed } && d2.RemainingSeconds == 600);
        var d3 = ScreenTimeEngine.Evaluate(p, l, [], Jetzt, "browser.exe", false, 30 * 60);
        // 1800 own + 1800 others reach the 3600 s limit exactly, and the check expects a block
        // with reason Budget.
        check("Gemeinsame Zeit Engine: eigene 30 + andere 30 = Limit 60 -> gesperrt, Grund Budget",
            d3 is { State: UsageState.Blocked, Reason: BlockReason.Budget });
        // Vorwarnung kommt frueher: andere 25 Min. -> 300 s Rest, Warnung 5 Minuten
        var d4 = ScreenTimeEngine.Evaluate(p, l, [], Jetzt, "browser.exe", false, 25 * 60);
        // 3600 - 1800 - 1500 = 300 s left. The check expects the five-minute warning at that
        // remainder.
        check("Gemeinsame Zeit Engine: Vorwarnung kommt frueher (andere 25 Min. -> Rest 300 s, Warnung 5 Minuten)",
            d4 is { RemainingSeconds: 300, Warning: UsageWarning.FiveMinutes });
        // negativ zaehlt als 0
        check("Gemeinsame Zeit Engine: negative Angabe zaehlt als 0 (nie Zeit dazu)",
            ScreenTimeEngine.Evaluate(p, l, [], Jetzt, "browser.exe", false, -900) == d1);
        // Extra-Minuten der Eltern bleiben zaehlbar
        var extra = ScreenTimeGrant.ExtraMinutes(p, Jetzt, 15, "Eltern");
        // The 15 extra minutes raise the limit to 4500 s; 4500 - 1800 - 1200 = 1500 s left.
        var d5 = ScreenTimeEngine.Evaluate(p, l, [extra], Jetzt, "browser.exe", false, 20 * 60);
        check("Gemeinsame Zeit Engine: Extra-Minuten der Eltern zaehlen weiter dazu (andere 20 Min., +15 Min. -> Rest 1500 s)",
            d5 is { RemainingSeconds: 1500 });
        // Uebersicht rechnet gleich
        var d6 = ScreenTimeEngine.EvaluateUebersicht(p, l, [], Jetzt, 20 * 60);
        // The overview must give the same remainders as Evaluate: 600 s with 20 other minutes,
        // 1800 s with none. The following check expects TryOneMoreMinute to return null while time
        // is left, and a grant once other devices fill the limit.
        check("Gemeinsame Zeit Engine: Uebersicht (Kinder-Seite) rechnet gleich (Rest 600 s statt 1800 s)",
            d6 is { RemainingSeconds: 600 }
            && ScreenTimeEngine.EvaluateUebersicht(p, l, [], Jetzt, 0) is { RemainingSeconds: 1800 });
        // Noch-eine-Minute wird moeglich, sobald die anderen Geraete das Limit voll machen
        check("Gemeinsame Zeit Engine: 'Noch eine Minute' wird moeglich, sobald die anderen Geraete das Limit voll machen",
            ScreenTimeEngine.TryOneMoreMinute(p, l, [], Jetzt, "browser.exe", 0) is null
            && ScreenTimeEngine.TryOneMoreMinute(p, l, [], Jetzt, "browser.exe", 30 * 60) is not null);

        // Kategorie-Limit bleibt (ohne Tageslimit gilt er zuerst)
        var kat = Regel(null, 30);
        var kl = Genutzt(kat, 10, "spiel.exe");
        // Only a category limit of 30 minutes applies. 1800 - 600 own = 1200 s, and the check
        // expects the 7200 other seconds to change nothing.
        var d7 = ScreenTimeEngine.Evaluate(kat, kl, [], Jetzt, "spiel.exe", false, 7200);
        check("Gemeinsame Zeit Engine: ohne Tageslimit, nur Kategorie-Limit Spiele 30 Min. -> andere Geraete zaehlen nicht (Rest 1200 s)",
            d7 is { State: UsageState.Allowed } && d7.RemainingSeconds == 1200);
        var katTag = Regel(120, 30);
        var kl2 = Genutzt(katTag, 10, "spiel.exe");
        // The day limit is 7200 s; 600 own + 6000 others leave 600 s. The category still has 1200
        // s left, so the smaller daily remainder is expected.
        var d8 = ScreenTimeEngine.Evaluate(katTag, kl2, [], Jetzt, "spiel.exe", false, 6000);
        check("Gemeinsame Zeit Engine: Tageslimit 120 + Kategorie 30, eigene 10 Spiele, andere 100 Min. -> das Tageslimit greift zuerst (Rest 600 s)",
            d8 is { State: UsageState.Allowed } && d8.RemainingSeconds == 600);
    }
}
