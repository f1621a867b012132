/*
 * Runs a fixed series of self-checks against the CockpitRegel functions that edit and read a
 * policy, and prints a pass tally. Each group method builds its input from the sample policy Roh
 * through P and calls Regel, Zeitplan, AppKategorie, Heute or Ansicht. It then inspects the result
 * either along JsonNode paths through N or by reading it back with RelayRegelFormat.Entpacken. The
 * static counters count and failed are shared by every check: Ausfuehren resets them, Check
 * increments them, and Ausfuehren turns them into an exit code. Times are pinned to the Madrid
 * zone so that day boundaries differ from UTC.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenvaRix;

/// <summary>
/// Selbsttest für die Regelbearbeitung: eine Änderung verändert nur die angeforderten Felder,
/// erhält per JSON-Node alle anderen Felder unabhängig von der Schreibweise, erzeugt gültige
/// Relay-Regelwerte und fasst die Eingabe nie an.
/// </summary>
public static class CockpitTests
{
    /// <summary>
    /// FindSystemTimeZoneById throws when the host does not know this zone id, and because this
    /// runs in the static initializer, the whole class then fails to load.
    /// </summary>
    static readonly TimeZoneInfo Madrid = TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid");
    /// <summary>
    /// Shared by all checks; they only hold a meaningful tally when the checks run through
    /// Ausfuehren, which zeroes them first.
    /// </summary>
    static int count, failed;

    // Regelbeispiel mit unbekannten Feldern oben, in policy.school und ohne Eigenschaft "School".
    const string Roh = """
        {"format":"velverio.screentime.policy","formatVersion":1,"zusatzOben":{"a":[1,2,3]},
         "policy":{"version":4,"timeZoneId":"Europe/Madrid","zukunft":{"x":"y"},
          "school":{"budgetMinutes":120,"downtime":[{"start":"21:00:00","end":"07:00:00"}],"categoryMinutes":{"Spiele":60},"schedule":[],"zukunftSchule":7},
          "weekend":{"budgetMinutes":180,"downtime":[{"start":"22:30:00","end":"08:00:00"},{"start":"13:00:00","end":"14:00:00"}],"categoryMinutes":{},"schedule":[]},
          "weekendDays":["Saturday","Sunday"],"scheduleOverrides":{},"alwaysAllowed":["calc.exe"],"appCategories":{"minecraft.exe":"Spiele"}}}
        """;

    /// <summary>
    /// Only the four listed exception types count as a failed check; any other exception escapes
    /// Check and ends the whole run.
    /// </summary>
    static void Check(string name, Func<bool> f)
    {
        bool ok;
        // The predicates dereference payloads with the null-forgiving operator, so a missing
        // payload surfaces as a NullReferenceException and is recorded as a failure instead of
        // crashing the run.
        try { ok = f(); }
        catch (Exception ex) when (ex is NullReferenceException or InvalidOperationException or KeyNotFoundException or JsonException) { ok = false; }
        // Every check is counted, whether it passed or not, so count minus failed gives the number
        // passed.
        count++;
        if (!ok) failed++;
        // "OK" is padded to four characters to match "FEHL", so the check names line up in the
        // output.
        Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name);
    }

    /// <summary>Lokale Uhrzeit -> Zeitpunkt im passenden Madrid-Offset.</summary>
    static DateTimeOffset L(string local)
    {
        // The parsed value has an unspecified kind, and GetUtcOffset then treats it as Madrid
        // wall-clock time; a November time such as Saturday 10:00 therefore gets the winter offset
        // +01:00.
        var d = DateTime.Parse(local);
        return new DateTimeOffset(d, Madrid.GetUtcOffset(d));
    }

    /// <summary>Regel-JSON als unabhängiges JsonElement.</summary>
    static JsonElement P(string s = Roh) => JsonDocument.Parse(s).RootElement.Clone();

    /// <summary>Tiefer Zugriff in die Node-Darstellung.</summary>
    static JsonNode? N(JsonObject o, params string[] pfad) { JsonNode? n = o; foreach (var k in pfad) n = n?[k]; return n; }

    /// <summary>
    /// Two null nodes compare equal, so a field missing on both sides passes this comparison.
    /// </summary>
    static bool Gleich(JsonNode? a, JsonNode? b) => JsonNode.DeepEquals(a, b);

    /// <summary>
    /// Returns 0 when every check passed and 1 otherwise, which makes it usable as a process exit
    /// code.
    /// </summary>
    public static int Ausfuehren()
    {
        count = failed = 0;
        // Each group builds fresh inputs from Roh, so no group depends on the results of an
        // earlier one.
        RegelBearbeiten(); ErsteRegel(); Schreibweise(); Auszeiten(); Zeitplan();
        AppKategorie(); Heute(); Ansicht();
        Console.WriteLine($"Cockpit-Selbsttest: {count - failed}/{count} bestanden");
        return failed == 0 ? 0 : 1;
    }

    /// <summary>Regel ändern: Zielfelder neu, alles andere per DeepEquals erhalten (oben, policy, school).</summary>
    static void RegelBearbeiten()
    {
        // A separately parsed reference copy of Roh, used to prove that untouched parts of the
        // output equal the input.
        var alt = JsonNode.Parse(Roh)!.AsObject();
        // The relay version 4 matches policy.version in Roh, which is the precondition for a
        // successful edit.
        var e = CockpitRegel.Regel(P(), 4, new RegelAenderung("schule", 90, null, "20:30", "07:00", false,
            new Dictionary<string, int> { ["Spiele"] = 30, ["Web"] = 45 }));
        var neu = e.Payload;
        // The expected new version 5 is the relay version 4 plus one.
        Check("Regel: gültige Änderung liefert Payload und Version+1",
            () => e.Fehler == null && neu != null && e.NeueVersion == 5);
        Check("Regel: policy.version = neue Version", () => (int?)N(neu!, "policy", "version") == 5);
        Check("Regel: Tageslimit und Kategorien geändert", () =>
            (int?)N(neu!, "policy", "school", "budgetMinutes") == 90 &&
            (int?)N(neu!, "policy", "school", "categoryMinutes", "Web") == 45 &&
            (int?)N(neu!, "policy", "school", "categoryMinutes", "Spiele") == 30);
        // The input "20:30" is expected back in the longer "20:30:00" form used by the stored
        // downtime entries.
        Check("Regel: Auszeit geändert",
            () => (string?)N(neu!, "policy", "school", "downtime")!.AsArray()[0]!["start"] == "20:30:00");
        // zukunftSchule is a plain number, so a value comparison is enough there; the nested
        // objects need a deep comparison.
        Check("Regel: unbekannte Felder bleiben exakt erhalten (oben, policy, school)", () =>
            Gleich(N(neu!, "zusatzOben"), N(alt, "zusatzOben")) &&
            Gleich(N(neu!, "policy", "zukunft"), N(alt, "policy", "zukunft")) &&
            (int?)N(neu!, "policy", "school", "zukunftSchule") == 7);
        Check("Regel: Wochenende, Immer erlaubt, App-Kategorien, Zeitpläne unverändert", () =>
            Gleich(N(neu!, "policy", "weekend"), N(alt, "policy", "weekend")) &&
            Gleich(N(neu!, "policy", "alwaysAllowed"), N(alt, "policy", "alwaysAllowed")) &&
            Gleich(N(neu!, "policy", "appCategories"), N(alt, "policy", "appCategories")) &&
            Gleich(N(neu!, "policy", "school", "schedule"), N(alt, "policy", "school", "schedule")));
        // Round trip: the edited node is turned back into a JsonElement and read as version 5; the
        // out value is discarded because only the parsed budget matters here.
        Check("Regel: Ergebnis ist ein gültiges Relay-Regelformat der neuen Version", () =>
        {
            if (neu == null) return false;
            var p = RelayRegelFormat.Entpacken(JsonSerializer.SerializeToElement(neu), 5, out _);
            return p is { School.BudgetMinutes: 90 };
        });
        Check("Regel: Eingabe-Payload bleibt unangetastet",
            () => JsonNode.DeepEquals(JsonNode.Parse(P().GetRawText()), alt));
        // 2000 minutes exceeds the 1440 minutes of a day, so the edit must return an error and no
        // payload.
        var zuViel = CockpitRegel.Regel(P(), 4, new RegelAenderung("schule", 2000, null, "21:00", "07:00", false, null));
        Check("Regel: ungültiges Limit (über 24 Std.) -> Fehler, kein Payload",
            () => zuViel.Fehler != null && zuViel.Payload == null);
        // Only "schule" and "wochenende" are used as valid day keys in these checks; "montag" must
        // be rejected.
        Check("Regel: unbekannter Tag -> Fehler",
            () => CockpitRegel.Regel(P(), 4, new RegelAenderung("montag", 60, null, "21:00", "07:00", false, null)).Payload == null);
        Check("Regel: ungültige Uhrzeit -> Fehler",
            () => CockpitRegel.Regel(P(), 4, new RegelAenderung("schule", 60, null, "25:00", "07:00", false, null)).Payload == null);
        // A relay version of 5 against a policy.version of 4 is a mismatch and must fail.
        Check("Regel: Relay-Version passt nicht zur Regelversion -> Fehler",
            () => CockpitRegel.Regel(P(), 5, new RegelAenderung("schule", 60, null, "21:00", "07:00", false, null)).Payload == null);
        // A null payload is only accepted with version 0 (see ErsteRegel); with version 3 it must
        // fail.
        Check("Regel: Version>0 ohne Inhalt -> Fehler",
            () => CockpitRegel.Regel(null, 3, new RegelAenderung("schule", 60, null, "21:00", "07:00", false, null)).Payload == null);
        // Replacing the format string leaves valid JSON with a foreign format, which must be
        // rejected.
        Check("Regel: fremdes Format -> Fehler",
            () => CockpitRegel.Regel(P(Roh.Replace("velverio.screentime.policy", "anders")), 4,
                new RegelAenderung("schule", 60, null, "21:00", "07:00", false, null)).Payload == null);

        // Auszeit ausschalten entfernt nur diese Auszeit — weitere bleiben erhalten.
        Check("Regel: Auszeit aus entfernt nur die Schultags-Auszeit", () =>
        {
            // The true flag switches the school downtime off: its list becomes empty while the
            // weekend keeps both of its windows.
            var e2 = CockpitRegel.Regel(P(), 4, new RegelAenderung("schule", 60, null, "21:00", "07:00", true, null));
            return e2 is { Payload: { } p } &&
                   N(p, "policy", "school", "downtime")!.AsArray().Count == 0 &&
                   N(p, "policy", "weekend", "downtime")!.AsArray().Count == 2;
        });

        // Kategoriezeilen weg: der bisherige Spiele-Vertrag (Spiele-Feld) bleibt.
        Check("Regel: Kategorien null hält bisherigen Spiele-Vertrag (Spiele-Feld)", () =>
        {
            // With a null category dictionary, the third argument 15 is expected to land in the
            // weekend's Spiele category.
            var e2 = CockpitRegel.Regel(P(), 4, new RegelAenderung("wochenende", 60, 15, "22:30", "08:00", false, null));
            return e2 is { Payload: { } p } && (int?)N(p, "policy", "weekend", "categoryMinutes", "Spiele") == 15;
        });
    }

    /// <summary>Noch keine Relay-Regel: erste Regel aus der Vorlage, Version 1.</summary>
    static void ErsteRegel()
    {
        // Version 0 with no payload means no policy exists yet, so the result is built from the
        // template.
        var e = CockpitRegel.Regel(null, 0, new RegelAenderung("schule", 60, null, "21:00", "07:00", false,
            new Dictionary<string, int> { ["Spiele"] = 0 }));
        Check("Erste Regel: ohne Relay-Regel entsteht aus der Vorlage Version 1",
            () => e.Fehler == null && e.NeueVersion == 1 && (int?)N(e.Payload!, "policy", "version") == 1);
        Check("Erste Regel: Format und Formatversion gesetzt",
            () => (string?)N(e.Payload!, "format") == "velverio.screentime.policy" &&
                  (int?)N(e.Payload!, "formatVersion") == 1);
        // Read back at version 1; stays null when no payload was produced, which makes the next
        // check fail.
        var p = e.Payload == null ? null : RelayRegelFormat.Entpacken(JsonSerializer.SerializeToElement(e.Payload), 1, out _);
        // The browser check matches by substring, so any alwaysAllowed entry containing one of the
        // three names fails it.
        Check("Erste Regel: Vorlage gültig, Änderung enthalten, Immer erlaubt ohne Browser", () =>
            p is { School.BudgetMinutes: 60 } && p.School.CategoryMinutes["Spiele"] == 0 &&
            p.AlwaysAllowed.Count > 0 && !p.AlwaysAllowed.Any(a => a.Contains("chrome") || a.Contains("msedge") || a.Contains("firefox")));
        // Two calls must return different instances that still carry the same template budget.
        Check("Erste Regel: Vorlage ist jedes Mal eine unabhängige Kopie",
            () => !ReferenceEquals(CockpitRegel.Vorlage(), CockpitRegel.Vorlage()) &&
                  CockpitRegel.Vorlage().School.BudgetMinutes == CockpitRegel.Vorlage().School.BudgetMinutes);
    }

    /// <summary>Eigenschaften mit fremder Groß-/Kleinschreibung werden wiederverwendet, nicht verdoppelt.</summary>
    static void Schreibweise()
    {
        // Only the "school" key and its first property are renamed to PascalCase; downtime and the
        // other fields keep their original spelling.
        var b = Roh.Replace("\"school\":{\"budgetMinutes\"", "\"School\":{\"BudgetMinutes\"");
        var e = CockpitRegel.Regel(P(b), 4, new RegelAenderung("schule", 75, null, "21:00", "07:00", false,
            new Dictionary<string, int> { ["Spiele"] = 60 }));
        // Collects every policy property matching "school" case-insensitively; a duplicate created
        // by the edit would make this count 2.
        var schul = e.Payload?["policy"]?.AsObject().Where(x => x.Key.Equals("school", StringComparison.OrdinalIgnoreCase)).ToList();
        Check("Schreibweise: fremde Groß-/Kleinschreibung erzeugt keine doppelten Felder",
            () => e.Fehler == null && schul?.Count == 1 &&
                  schul[0].Value!.AsObject().Count(x => x.Key.Equals("budgetMinutes", StringComparison.OrdinalIgnoreCase)) == 1);
        Check("Schreibweise: neuer Wert gilt nach dem Lesen", () =>
        {
            if (e.Payload == null) return false;
            // Reading back at version 5 and finding budget 75 shows the value landed in the reused
            // PascalCase property.
            var p = RelayRegelFormat.Entpacken(JsonSerializer.SerializeToElement(e.Payload), 5, out _);
            return p is { School.BudgetMinutes: 75 };
        });
    }

    /// <summary>Auszeit-Bearbeitung: erste Auszeit ändern, weitere erhalten; Ausschalten entfernt nur die erste.</summary>
    static void Auszeiten()
    {
        // new() is an empty category dictionary, unlike null, which in the Regel checks keeps the
        // existing Spiele value.
        var e = CockpitRegel.Regel(P(), 4, new RegelAenderung("wochenende", 180, null, "23:00", "08:00", false, new()));
        var dt = e.Payload == null ? null : N(e.Payload, "policy", "weekend", "downtime")!.AsArray();
        // The weekend had windows starting at 22:30 and 13:00; only the first becomes 23:00.
        Check("Auszeiten: Bearbeiten ändert nur die erste, weitere bleiben erhalten",
            () => dt?.Count == 2 && (string?)dt[0]!["start"] == "23:00:00" && (string?)dt[1]!["start"] == "13:00:00");
        var e2 = CockpitRegel.Regel(P(), 4, new RegelAenderung("wochenende", 180, null, "23:00", "08:00", true, new()));
        var dt2 = e2.Payload == null ? null : N(e2.Payload, "policy", "weekend", "downtime")!.AsArray();
        // Switching off removes the first window, which leaves the 13:00 window as the only entry.
        Check("Auszeiten: Ausschalten entfernt nur die erste",
            () => dt2?.Count == 1 && (string?)dt2[0]!["start"] == "13:00:00");
        // Equal start and end would give an empty window, so the edit must fail with an error.
        var gleich = CockpitRegel.Regel(P(), 4, new RegelAenderung("schule", 60, null, "21:00", "21:00", false, null));
        Check("Auszeiten: Beginn = Ende abgelehnt", () => gleich.Payload == null && gleich.Fehler != null);
    }

    /// <summary>Zeitpläne: Sonderplan für ein konkretes Datum (Regelzeitzone), Schultags-Plan,
    /// überlappende Fenster; Budget und unbekannte Felder bleiben erhalten.</summary>
    static void Zeitplan()
    {
        // Madrid is UTC+1 in November, so 23:30 UTC on a Wednesday is 00:30 on Thursday there, and
        // the override key must use the Madrid day.
        var jetzt = new DateTimeOffset(2026, 11, 4, 23, 30, 0, TimeSpan.Zero); // Mi 4.11. 23:30 = Do 5.11. 00:30 Madrid
        var fenster = new List<ScheduleWindow> { new("Nachmittag", new(14, 0), new(20, 0), new() { "Web" }) };
        var e = CockpitRegel.Zeitplan(P(), 4, new ZeitplanAenderung("heute", fenster, false, "2026-11-05"), jetzt);
        Check("Zeitplan: Sonderplan heute in Regelzeitzone (Madrid 05.11.)", () =>
            e.Fehler == null && N(e.Payload!, "policy", "scheduleOverrides")?["2026-11-05"] is JsonArray { Count: 1 });
        // The date taken from the UTC day is the day before the Madrid day and must therefore be
        // rejected.
        var falsch = CockpitRegel.Zeitplan(P(), 4, new ZeitplanAenderung("heute", fenster, false, "2026-11-04"), jetzt);
        Check("Zeitplan: altes Datum (UTC-Tag) abgelehnt", () => falsch.Payload == null);
        // A day key with a null date writes the regular school schedule instead of an override.
        var w = CockpitRegel.Zeitplan(P(), 4, new ZeitplanAenderung("schule", fenster, false, null), jetzt);
        Check("Zeitplan: Schultags-Plan gesetzt, Budget und unbekannte Felder bleiben",
            () => w.Fehler == null && N(w.Payload!, "policy", "school", "schedule")!.AsArray().Count == 1 &&
                  (int?)N(w.Payload!, "policy", "school", "budgetMinutes") == 120 &&
                  (int?)N(w.Payload!, "policy", "school", "zukunftSchule") == 7);
        // A runs 08:00–18:00 and B runs 17:00–20:00, so they share one hour and must be rejected.
        var ueber = new List<ScheduleWindow>
        {
            new("A", new(8, 0), new(18, 0), new() { "Web" }),
            new("B", new(17, 0), new(20, 0), new() { "Web" })
        };
        Check("Zeitplan: überlappende Fenster abgelehnt", () =>
            CockpitRegel.Zeitplan(P(), 4, new ZeitplanAenderung("schule", ueber, false, null), jetzt).Payload == null);
    }

    /// <summary>App-Kategorie setzen/entfernen: kleingeschriebener Prozessname, Gültigkeit.</summary>
    static void AppKategorie()
    {
        // The mixed-case process name is expected to be stored in lower case next to the existing
        // minecraft.exe mapping.
        var e = CockpitRegel.AppKategorie(P(), 4, new AppKategorieAenderung("VV-Testspiel.exe", "Spiele"));
        Check("App-Kategorie: Zuordnung kleingeschrieben gesetzt, bisherige bleibt",
            () => e.Fehler == null &&
                  (string?)N(e.Payload!, "policy", "appCategories", "vv-testspiel.exe") == "Spiele" &&
                  (string?)N(e.Payload!, "policy", "appCategories", "minecraft.exe") == "Spiele");
        // A value containing a path instead of a bare process name must be rejected.
        Check("App-Kategorie: Pfad statt Prozessname abgelehnt",
            () => CockpitRegel.AppKategorie(P(), 4, new AppKategorieAenderung("C:/x/spiel.exe", "Spiele")).Payload == null);
        // A null category removes the mapping; minecraft.exe was the only one, so appCategories
        // ends up empty.
        var weg = CockpitRegel.AppKategorie(P(), 4, new AppKategorieAenderung("minecraft.exe", null));
        Check("App-Kategorie: null entfernt nur diese Zuordnung",
            () => weg.Fehler == null && N(weg.Payload!, "policy", "appCategories")!.AsObject().Count == 0 &&
                  (int?)N(weg.Payload!, "policy", "school", "budgetMinutes") == 120);
    }

    /// <summary>Heute: Nutzung aus dem Status am Regel-Tag (Madrid-Zeit), Limit passend zum Tag;
    /// Sperre jetzt durch Auszeit oder Zeitplan.</summary>
    static void Heute()
    {
        // Roh is a valid version 4 policy, so a null result is not expected here.
        var p = RelayRegelFormat.Entpacken(P(), 4, out _)!;
        var jetzt = new DateTimeOffset(2026, 11, 4, 23, 30, 0, TimeSpan.Zero); // Mi 23:30 = Do 5.11. 00:30
        // 1830 seconds are expected as 30 minutes; at 00:30 on Thursday in Madrid the day is a
        // school day with limit 120.
        var h = CockpitRegel.Heute(p, StatusInhalt("2026-11-05", 1830), jetzt);
        Check("Heute: Nutzung des Regel-Tages zählt (30 Min.) vom Schultagslimit 120", () =>
            h.GenutztMinuten == 30 && h.LimitMinuten == 120 && h.Datum == "2026-11-05" && h.Tag == "Schultag");
        // The status day equals the UTC date, which is a day behind Madrid, so the usage must be
        // ignored.
        Check("Heute: Nutzung vom Vortag (UTC-Tag) zählt nicht",
            () => CockpitRegel.Heute(p, StatusInhalt("2026-11-04", 1830), jetzt).GenutztMinuten == null);
        Check("Heute: Wochenende nutzt Wochenend-Limit", () =>
        {
            // Saturday is listed in weekendDays, so the limit is 180, and 60 seconds count as 1
            // minute.
            var h2 = CockpitRegel.Heute(p, StatusInhalt("2026-11-07", 60), L("2026-11-07 10:00"));
            return h2 is { LimitMinuten: 180, Tag: "Wochenende", GenutztMinuten: 1 };
        });
        // A non-numeric second count, a non-date day, negative seconds, a missing status and a
        // status that is a bare JSON string must each yield null usage without throwing.
        Check("Heute: unbrauchbarer Status -> keine Nutzung, keine Ausnahme", () =>
            CockpitRegel.Heute(p, StatusInhalt("2026-11-05", "viel"), jetzt).GenutztMinuten == null &&
            CockpitRegel.Heute(p, StatusInhalt("gestern", 5), jetzt).GenutztMinuten == null &&
            CockpitRegel.Heute(p, StatusInhalt("2026-11-05", -5), jetzt).GenutztMinuten == null &&
            CockpitRegel.Heute(p, null, jetzt).GenutztMinuten == null &&
            CockpitRegel.Heute(p, P("\"x\""), jetzt).GenutztMinuten == null);
        // Without a policy the usage is still read on the Madrid day (600 s is 10 min), but the
        // limit stays null.
        var ohne = CockpitRegel.Heute(null, StatusInhalt("2026-11-05", 600), jetzt);
        Check("Heute: ohne Relay-Regel Nutzung in Madrid-Zeit, Limit unbekannt",
            () => ohne.GenutztMinuten == 10 && ohne.LimitMinuten == null && !ohne.RegelBekannt);
        // The school downtime that began at 21:00 on Wednesday is still running at 00:30 on
        // Thursday.
        Check("Jetzt: Nachlauf der Schultags-Auszeit (Mi 21:00-07:00) am Do 00:30 -> Auszeit",
            () => CockpitRegel.Heute(p, null, jetzt).JetztGesperrt == "Downtime");
        Check("Jetzt: Do 16:00 -> nicht gesperrt",
            () => CockpitRegel.Heute(p, null, L("2026-11-05 16:00")).JetztGesperrt == null);
        // Friday is not in weekendDays, so its school downtime of 21:00–07:00 runs into Saturday;
        // being free at 07:30 shows the 07:00 end applies, not the 08:00 weekend end.
        Check("Jetzt: Sa 06:59 Nachlauf der Freitags-Auszeit -> Auszeit, Sa 07:30 frei", () =>
            CockpitRegel.Heute(p, null, L("2026-11-07 06:59")).JetztGesperrt == "Downtime" &&
            CockpitRegel.Heute(p, null, L("2026-11-07 07:30")).JetztGesperrt == null);
        // The weekend's second window is also checked, not only the first.
        Check("Jetzt: zweites Wochenend-Fenster 13:00-14:00 zählt",
            () => CockpitRegel.Heute(p, null, L("2026-11-07 13:30")).JetztGesperrt == "Downtime");
        // A separate parse, so giving it a schedule does not affect p.
        var mitPlan = RelayRegelFormat.Entpacken(P(), 4, out _)!;
        // The school day now only allows 14:00–20:00; at Thursday 10:00 the block reason must be
        // "Schedule".
        mitPlan.School.Schedule = [new ScheduleWindow("Nachmittag", new(14, 0), new(20, 0), new() { "Web" })];
        Check("Jetzt: außerhalb der Zeitplan-Fenster -> Zeitplan",
            () => CockpitRegel.Heute(mitPlan, null, L("2026-11-05 10:00")).JetztGesperrt == "Schedule");
        // With neither policy nor status, the block state is unknown and reported as null.
        Check("Jetzt: ohne Regel -> unbekannt (null)", () => CockpitRegel.Heute(null, null, jetzt).JetztGesperrt == null);
    }

    /// <summary>Ansicht: lesbare Struktur mit beiden Tagesregeln, Zeitplänen mit Datum,
    /// App-Kategorien und Immer erlaubt.</summary>
    static void Ansicht()
    {
        // Passed on as is, even if the read returned null.
        var p = RelayRegelFormat.Entpacken(P(), 4, out _);
        // Wednesday 16:00 in Madrid, so the override entry in the view carries that day.
        var node = CockpitRegel.Ansicht(p, L("2026-11-04 16:00"));
        // Serialized as object so that the runtime type of node is written, using the shared
        // ScreenTimeJson options.
        var a = JsonSerializer.SerializeToElement<object>(node, ScreenTimeJson.Options);
        // The second rule is the weekend: its first downtime starts at 22:30, and one further
        // window is counted separately.
        Check("Ansicht: zwei Tagesregeln mit Limit/Kategorien/Auszeit wie im Editor", () =>
            a.GetProperty("regeln").GetArrayLength() == 2 &&
            a.GetProperty("regeln")[0].GetProperty("budget").GetInt32() == 120 &&
            a.GetProperty("regeln")[1].GetProperty("auszeitVon").GetString() == "22:30" &&
            a.GetProperty("regeln")[1].GetProperty("weitereAuszeiten").GetInt32() == 1);
        // Three schedules are expected: school, weekend and the current day, which carries the
        // Madrid date of the given time.
        Check("Ansicht: Zeitpläne (Schule, Wochenende, heute mit Datum), App-Kategorien, Immer erlaubt", () =>
            a.GetProperty("zeitplaene").GetArrayLength() == 3 &&
            a.GetProperty("zeitplaene")[2].GetProperty("datum").GetString() == "2026-11-04" &&
            a.GetProperty("appKategorien").GetProperty("minecraft.exe").GetString() == "Spiele" &&
            a.GetProperty("immerErlaubt")[0].GetString() == "calc.exe");
    }

    /// <summary>Für die Tests: ein Status-Inhalt mit Tag und Sekunden.</summary>
    internal static JsonElement StatusInhalt(string tag, object sek) =>
        JsonSerializer.SerializeToElement(new { verLoc = 4, dia = tag, usadoSeg = sek });
}
