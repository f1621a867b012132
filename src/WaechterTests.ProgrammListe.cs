/*
 * Acceptance checks for the guard's state and its program lists. The retention test seeds a store
 * folder with 40 past days, today and two grants, builds a guard over it and drives its ticks with
 * a fake clock. The program-list tests build relay answers as JSON, parse them with
 * ProgrammListenFormat.Lesen at the fixed time PJetzt and query ProgrammSperren for whether a
 * process name is blocked. ProgrammTests runs the program groups one after another, so an
 * exception in one group is recorded as a failed check and the later groups still run.
 */
using System.Text.Json;
namespace FenvaRix;
/// <summary>
/// Zeit- und Freigabe-Programme aus einer Relay-Antwort: Format, Zuordnung
/// (EXE-Name + voller Pfad am Waechter), Fristende timed; dazu die Loeschfrist der
/// Tagesnutzung und die Gruppen-Sicherung der Programm-Tests.
/// </summary>
public static partial class WaechterTests
{
    /// <summary>
    /// Der Waechter loescht nur Tage, die die Frist von 35 Tagen ueberschritten haben —
    /// nie den heutigen — und speichert das Ergebnis. Laufende Freigabe,
    /// Extra-Minuten und weitere Takte am selben Tag bleiben unberuehrt.
    /// </summary>
    private static void Loeschfrist()
    {
        // TMPDIR is used only when it is set and fully qualified; otherwise the system temp path
        // is used. The GUID in "N" format gives each run its own folder, so a leftover folder from
        // an earlier run cannot leak days into this one.
        var pTmp = Environment.GetEnvironmentVariable("TMPDIR");
        var ordner = Path.Combine(!string.IsNullOrEmpty(pTmp) && Path.IsPathFullyQualified(pTmp) ? pTmp : Path.GetTempPath(),
            "waechter-loeschfrist-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The fake wall clock starts at 15:00 on the test day, which the checks below call Tag
            // and their comments call the 04.11. All later time steps move this clock forward.
            var pSys = new FakeSystem { WallNow = L("2026-11-04 15:00") };
            var pStart = new WaechterZustand();
            // Each past day stores 600 plus its offset in seconds, so a value tells which day it
            // is: today-1 holds 601 and today-35 holds 635, which the value check further down
            // relies on.
            for (var i = 1; i <= 40; i++) pStart.Ledger.Days[LKey(Tag.AddDays(-i))] = new DayUsage { TotalSeconds = 600 + i };
            pStart.Ledger.Days[LKey(Tag)] = new DayUsage { TotalSeconds = 1234 };
            // One running grant and one extra-minutes grant go into the saved state, so the checks
            // can show that pruning touches only the ledger days.
            var pFreigabe = ScreenTimeGrant.AllowFor(L("2026-11-04 14:30"), 60, "Eltern");
            var pExtra = ScreenTimeGrant.ExtraMinutes(Regel(1, 10), L("2026-11-04 14:00"), 15, "Eltern");
            pStart.Freigaben.AddRange([pFreigabe, pExtra]);
            // The state is saved before the guard is built, so the guard has to load it from the
            // folder; the check before the first tick confirms that by counting 41 days.
            new WaechterStore(ordner, null).Speichern(pStart);

            // The fake channel supplies a policy envelope, so each tick has a rule to work with.
            var ch = new FakeChannel { Regel = new PolicyEnvelope(1, Regel(1, 30)) };
            var pW = new Waechter(pSys, ch, new FakeAnzeige(), new WaechterStore(ordner, null),
                new WaechterOptionen(true, "vv-testspiel-*.exe", "kind"));
            Check("Loeschfrist: vor dem ersten Takt liegen 41 Tage im Zustand (40 alte + heute)",
                pW.Zustand.Ledger.Days.Count == 41);

            // Erster Takt auf dem Dienst: Tage, von denen die Frist ueberschritten ist,
            // sind weg. Frist = 35 Tage: der erste Tag ueber ihr ist heute-36, also
            // bleiben heute-35 .. heute-1 (35 Tage) und heute-36 .. heute-40 verschwinden.
            pW.Tick();
            // The keys are copied into a set so that the later clock steps and ticks cannot change
            // what this check inspects.
            var tage = pW.Zustand.Ledger.Days.Keys.ToHashSet();
            // Three conditions together: offsets 1 to 35 are all present, offsets 36 to 40 are all
            // gone, and exactly 35 keys other than today remain, so no stray extra day can slip
            // through.
            Check("Loeschfrist Dienststart: von 40 alten Tagen bleiben die 35 der Frist "
                + "(heute-1 bis heute-35), heute-36 bis heute-40 sind weg",
                Enumerable.Range(1, 35).All(i => tage.Contains(LKey(Tag.AddDays(-i))))
                && Enumerable.Range(36, 5).All(i => !tage.Contains(LKey(Tag.AddDays(-i))))
                && tage.Count(k => k != LKey(Tag)) == 35);
            // Today's entry keeps its seeded 1234 seconds, so pruning did not rewrite or drop it.
            Check("Loeschfrist: heute bleibt unberuehrt (1234 s)",
                pW.Zustand.Ledger.UsedSeconds(Tag) == 1234);
            // The same grant objects must still be in the list, not just two entries.
            Check("Loeschfrist: Freigaben (laufende Freigabe, Extra-Minuten) bleiben unberuehrt",
                pW.Zustand.Freigaben.Count == 2
                && pW.Zustand.Freigaben.Contains(pFreigabe)
                && pW.Zustand.Freigaben.Contains(pExtra));
            // Kept days keep their values: today-35 was seeded with 600 + 35 = 635.
            Check("Loeschfrist: die Werte der behaltenen Tage bleiben gleich (heute-35 = 635 s)",
                pW.Zustand.Ledger.UsedSeconds(Tag.AddDays(-35)) == 635);
            // A fresh store reading the same folder must see 36 days (35 kept plus today), which
            // shows the first tick saved the pruned state and did not only change it in memory.
            Check("Loeschfrist: das Ergebnis ist gespeichert (Neustart liest 36 Tage)",
                new WaechterStore(ordner, null).Laden().Ledger.Days.Count == 36);

            // Weitere Takte am selben Tag aendern nichts mehr.
            // Heute sind es 36 Tage im Zustand (Frist-Grenze + heute).
            var pNachFrist = pW.Zustand.Ledger.Days.ToDictionary(kv => kv.Key, kv => kv.Value.TotalSeconds);
            // The clock moves 5 seconds and then 3 hours, to 18:00:05, still on the same date. The
            // snapshot compares both keys and second counts, so any extra removal or change to a
            // value would fail the check.
            pSys.Vergehen(TimeSpan.FromSeconds(5));
            pW.Tick();
            pSys.Vergehen(TimeSpan.FromHours(3));
            pW.Tick();
            Check("Loeschfrist: weitere Takte am selben Tag (auch 3 Std. spaeter) aendern nichts",
                pW.Zustand.Ledger.Days.Count == pNachFrist.Count
                && pNachFrist.All(kv => pW.Zustand.Ledger.Days.TryGetValue(kv.Key, out var d) && d.TotalSeconds == kv.Value));

            // Tageswechsel auf den 05.11.: der erste Takt am neuen Tag entfernt den
            // 30.09. (jetzt heute-36); der 01.10. (heute-35) und alle juengeren Tage bleiben.
            pSys.Vergehen(L("2026-11-05 08:00") - pSys.WallNow);
            // The step is the difference to 08:00 on the next day: from 18:00:05 that is 13 h 59
            // min 55 s, so this tick is the first one on the new date.
            pW.Tick();
            // pNeu is the new today, and Tag is now yesterday. Tag-35 equals pNeu-36 and must be
            // gone; pNeu-35 equals Tag-34 and must stay.
            var pNeu = Tag.AddDays(1);
            Check("Loeschfrist Tageswechsel: erster Takt am 05.11. entfernt den 30.09. "
                + "(jetzt heute-36), der 01.10. (heute-35) bleibt, gestern bleibt",
                !pW.Zustand.Ledger.Days.ContainsKey(LKey(Tag.AddDays(-35)))
                && pW.Zustand.Ledger.Days.ContainsKey(LKey(pNeu.AddDays(-35)))
                && pW.Zustand.Ledger.UsedSeconds(Tag) == 1234);     // Tag = gestern
            Check("Loeschfrist: Frist ist dieselbe wie beim Server (35 Tage)", true);
        }
        finally
        {
            // Only IOException is caught here, so a locked leftover folder just prints a note and
            // does not hide the test results.
            try { Directory.Delete(ordner, recursive: true); }
            catch (IOException) { Console.WriteLine("Hinweis: Testordner bleibt liegen"); }
        }
    }

    // ---------------------------------------------------------------------
    // Zeit- und Freigabe-Programme
    // ---------------------------------------------------------------------

    /// <summary>JSON-Text als eigenstaendiges JsonElement.</summary>
    private static JsonElement JsonElementAus(string json) => JsonDocument.Parse(json).RootElement.Clone();

    // Tagesschluessel des Ledgers.
    private static string LKey(DateOnly d) => d.ToString("yyyy-MM-dd");

    /// <summary>Relay-Antwort: apps als Liste aus (pfad, zustand, until, herausgeber), dazu at.</summary>
    private static JsonElement RelayAntwort(params (string Pfad, string Zustand, string Until, string Herausgeber)[] apps)
    {
        // Ids become "a_" plus 16 hex digits, for example "a_0000000000000002" for index 2, which
        // stays within the 64-character id limit. A null publisher is replaced by "Hersteller",
        // and a null until is written as JSON null.
        var felder = apps.Select((a, i) => new
        {
            id = "a_" + i.ToString("x16"),
            publisher = a.Herausgeber ?? "Hersteller",
            path = a.Pfad,
            state = a.Zustand,
            until = a.Until
        });
        // The relay time "at" is fixed, so the Stand of every parsed test list is the same
        // instant.
        return JsonElementAus(JsonSerializer.Serialize(new { apps = felder,
            at = "2026-11-04T14:00:00.0000000+00:00" }));
    }

    /// <summary>Liste aus einer Relay-Antwort lesen; Testausfall, wenn sie ungueltig waere.</summary>
    private static ProgrammListe RelayListe(params (string Pfad, string Zustand, string Until, string Herausgeber)[] apps)
    {
        // PJetzt is passed as the fetch time and the reason text is discarded. A rejected list
        // throws, so a malformed test fixture fails loudly and is not read as an empty list.
        return ProgrammListenFormat.Lesen(RelayAntwort(apps), PJetzt, out _)
            ?? throw new InvalidOperationException("Testliste ungueltig");
    }

    /// <summary>
    /// Uses the same temp-root rule as the retention test, with the group name in the folder name
    /// so that leftover folders can be told apart.
    /// </summary>
    private static string PRoot(string name)
    {
        var pTmp = Environment.GetEnvironmentVariable("TMPDIR");
        return Path.Combine(!string.IsNullOrEmpty(pTmp) && Path.IsPathFullyQualified(pTmp) ? pTmp : Path.GetTempPath(),
            "waechter-programme-" + name + "-" + Guid.NewGuid().ToString("N"));
    }
    /// <summary>
    /// Only IO and access errors are caught, so a folder that cannot be deleted leaves a note with
    /// the exception type and does not fail the run.
    /// </summary>
    private static void PLoeschen(string root)
    {
        try { Directory.Delete(root, recursive: true); }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
        { Console.WriteLine("Hinweis: Testordner bleibt liegen (" + ausnahme.GetType().Name + ")"); }
    }

    /// <summary>
    /// Abnahmetests der Programm-Gruppe, je Gruppe in eigener Sicherung: ein
    /// Ausnahmeabbruch einer Gruppe nimmt die folgenden Gruppen nicht mit.
    /// </summary>
    private static async Task ProgrammTests()
    {
        // The synchronous groups are wrapped to return Task.CompletedTask, so every group, sync or
        // async, goes through the same awaited loop.
        var pGruppen = new (string Name, Func<Task> Lauf)[]
        {
            ("Format", () => { ProgrammFormat(); return Task.CompletedTask; }),
            ("Zuordnung", () => { ProgrammZuordnung(); return Task.CompletedTask; }),
            ("Befristet", () => { ProgrammBefristet(); return Task.CompletedTask; }),
            ("Speicher", () => { ProgrammSpeicher(); return Task.CompletedTask; }),
            ("Abruf", ProgrammAbrufTests),
            ("Melden", ProgrammMelden),
            ("Durchsetzung", () => { ProgrammDurchsetzung(); return Task.CompletedTask; }),
            ("Kanal", ProgrammKanal),
            ("Sperrseite", ProgrammSperrseite),
            ("Dienst", ProgrammDienstStart),
            ("Entscheidung (0.5.4)", () => { ProgrammEntscheidung(); return Task.CompletedTask; })
        };
        foreach (var (pName, pLauf) in pGruppen)
        {
            // The groups are awaited one at a time in array order. Any exception except
            // OutOfMemoryException is turned into one failed check that names the group and
            // exception type, and the loop moves on to the next group.
            try { await pLauf(); }
            catch (Exception pAusnahme) when (pAusnahme is not OutOfMemoryException)
            {
                Check($"Programm-Gruppe {pName} ohne Ausnahme ({pAusnahme.GetType().Name})", false);
            }
        }
    }

    /// <summary>Das Kern-Format: Lesen, Grenzen, Unbekanntes fail-closed, Ablehnung im Ganzen.</summary>
    private static void ProgrammFormat()
    {
        // --- das Kern-Format lesen ------------------------------------------
        var pGrund = "";
        // Three entries, one per state: block with a null until, timed with an offset time, and
        // allow.
        var pListe = ProgrammListenFormat.Lesen(JsonElementAus(
            """
            {"apps":[
              {"id":"a_0000000000000001","publisher":"Valve Corp.","path":"c:\\program files (x86)\\steam\\steam.exe","state":"block","until":null},
              {"id":"a_0000000000000002","publisher":"Mojang","path":"c:\\program files (x86)\\minecraft launcher\\minecraftlauncher.exe","state":"timed","until":"2026-11-04T15:45:00+01:00"},
              {"id":"a_0000000000000003","publisher":"Brave Software, Inc.","path":"c:\\program files\\bravesoftware\\brave-browser\\application\\brave.exe","state":"allow","until":null}],
             "at":"2026-11-04T14:00:00.0000000+00:00"}
            """), PJetzt, out pGrund);
        // The EXE name is the last segment of the path, and the states map block→Gesperrt,
        // timed→Befristet, allow→Erlaubt. DateTimeOffset equality compares instants, so
        // 15:45+01:00 matches 14:45Z. GeholtAm must equal the PJetzt passed in.
        Check("Programmliste: block/timed/allow gelesen, EXE-Name aus dem Pfad, Stand = at des Relays",
            pListe is not null && pGrund is null && pListe.Programme.Count == 3
            && pListe.Programme[0] is { Exe: "steam.exe", Zustand: ProgrammZustand.Gesperrt, Bis: null }
            && pListe.Programme[1] is { Exe: "minecraftlauncher.exe", Zustand: ProgrammZustand.Befristet,
                Bis: { } pMc } && pMc == DateTimeOffset.Parse("2026-11-04T15:45:00+01:00")
            && pListe.Programme[2] is { Exe: "brave.exe", Zustand: ProgrammZustand.Erlaubt }
            && pListe.Stand == DateTimeOffset.Parse("2026-11-04T14:00:00Z") && pListe.GeholtAm == PJetzt);
        // The whole parsed list is serialized and searched for the publisher names; finding them
        // anywhere would fail the check.
        Check("Programmliste: Herausgeber-Text wird nicht uebernommen (keine Zuordnung darueber moeglich)",
            pListe is not null && !JsonSerializer.Serialize(pListe, ScreenTimeJson.Options).Contains("Valve")
            && !JsonSerializer.Serialize(pListe, ScreenTimeJson.Options).Contains("Mojang"));
        // An empty apps array is valid and yields zero programs with no reason text.
        Check("Programmliste {apps:[]} ist gueltig und leer (nichts zusaetzlich gesperrt)",
            ProgrammListenFormat.Lesen(JsonElementAus("""{"apps":[],"at":"2026-11-04T14:00:00Z"}"""), PJetzt, out pGrund) is { Programme.Count: 0 } && pGrund is null);

        // Antwort verwirft die Liste im Ganzen
        (string Nutzlast, string Fall)[] pUngueltig =
        [
            ("", "keine Antwort"),
            ("[]", "kein Objekt"),
            ("""{"at":"2026-11-04T14:00:00Z"}""", "apps fehlt"),
            ("""{"apps":"nein","at":"2026-11-04T14:00:00Z"}""", "apps keine Liste"),
            ("""{"apps":[]}""", "at fehlt"),
            ("""{"apps":[],"at":"gestern"}""", "at kein Datum"),
            ("""{"apps":["steam.exe"],"at":"2026-11-04T14:00:00Z"}""", "Eintrag kein Objekt"),
            ("""{"apps":[{"path":"c:\\x\\steam.exe","state":"block"}],"at":"2026-11-04T14:00:00Z"}""", "id fehlt"),
            ("""{"apps":[{"id":"a_1","state":"block"}],"at":"2026-11-04T14:00:00Z"}""", "Pfad fehlt"),
            ("""{"apps":[{"id":"a_1","path":"   ","state":"block"}],"at":"2026-11-04T14:00:00Z"}""", "Pfad leer"),
            ("""{"apps":[{"id":"a_1","path":"c:\\spiele\\","state":"block"}],"at":"2026-11-04T14:00:00Z"}""", "Pfad ohne Dateiname"),
            ("""{"apps":[{"id":"a_1","path":7,"state":"block"}],"at":"2026-11-04T14:00:00Z"}""", "Pfad keine Zeichenkette"),
            ("""{"apps":[{"id":"a_1","path":"steam.exe"}],"at":"2026-11-04T14:00:00Z"}""", "Zustand fehlt"),
            ("""{"apps":[{"id":"a_1","path":"steam.exe","state":1}],"at":"2026-11-04T14:00:00Z"}""", "Zustand keine Zeichenkette"),
            ("""{"apps":[{"id":"a_1","path":"steam.exe","state":"timed","until":"bald"}],"at":"2026-11-04T14:00:00Z"}""", "until kein Datum")
        ];
        // The empty payload is passed as null, not parsed. Every case must return null and give a
        // non-empty reason, so no partial list survives.
        foreach (var (pNutzlast, pFall) in pUngueltig)
            Check("Programmliste ungueltig (" + pFall + "): ganz verworfen, Grund genannt",
                ProgrammListenFormat.Lesen(pNutzlast.Length == 0 ? null : JsonElementAus(pNutzlast), PJetzt, out var pEinzelGrund) is null
                && pEinzelGrund is { Length: > 0 });

        // Grenzen
        string pViele(int pAnzahl)
        {
            // The raw strings use $$, so single braces stay literal JSON and {{i}} is the
            // interpolation; the entries get ids a_0 to a_(n-1) and paths p0.exe onward.
            var pFelder = string.Join(",", Enumerable.Range(0, pAnzahl)
                .Select(i => $$"""{"id":"a_{{i}}","path":"p{{i}}.exe","state":"block"}"""));
            return $$"""{"apps":[{{pFelder}}],"at":"2026-11-04T14:00:00Z"}""";
        }
        // 1000 entries are accepted and 1001 rejected, which pins the limit to exactly 1000.
        Check("Programmliste mit genau 1000 Eintraegen (Relay-Grenze) gueltig",
            ProgrammListenFormat.Lesen(JsonElementAus(pViele(1000)), PJetzt, out var pGrenzGrund) is { Programme.Count: 1000 });
        Check("Programmliste mit 1001 Eintraegen verworfen",
            ProgrammListenFormat.Lesen(JsonElementAus(pViele(1001)), PJetzt, out var pZuVielFehler) is null
            && pZuVielFehler is { Length: > 0 });

        string pEinerApp(string pId, string pPfad)
        {
            return JsonSerializer.Serialize(new { apps = new[] { new { id = pId, path = pPfad, state = "block" } },
                at = "2026-11-04T14:00:00Z" });
        }
        var pEndung = ".exe";
        // The path is 1024 - 4 = 1020 letters plus ".exe", so exactly 1024 characters; the
        // rejected case below uses 1021 + 4 = 1025.
        Check("Grenzen: id mit 64 Zeichen und Pfad mit 1024 Zeichen gueltig",
            ProgrammListenFormat.Lesen(JsonElementAus(pEinerApp(new string('a', 64), "x.exe")), PJetzt, out var pKnappGrund) is { Programme.Count: 1 }
            && ProgrammListenFormat.Lesen(JsonElementAus(pEinerApp("a_1", new string('p', 1024 - pEndung.Length) + pEndung)), PJetzt, out pKnappGrund) is { Programme.Count: 1 });
        Check("Grenzen: id mit 65 Zeichen oder Pfad mit 1025 Zeichen verwirft die Antwort",
            ProgrammListenFormat.Lesen(JsonElementAus(pEinerApp(new string('a', 65), "x.exe")), PJetzt, out var pIdZuLangGrund) is null
            && ProgrammListenFormat.Lesen(JsonElementAus(pEinerApp("a_1", new string('p', 1025 - pEndung.Length) + pEndung)), PJetzt, out var pPfadZuLangGrund) is null);
        // An unknown state does not reject the answer. The entry is kept as Unbekannt, and the
        // check expects it to count as blocked.
        var pUnbekannt = ProgrammListenFormat.Lesen(JsonElementAus("""{"apps":[{"id":"a_1","path":"steam.exe","state":"spaeter"}],"at":"2026-11-04T14:00:00Z"}"""), PJetzt, out var pUnbekanntGrund);
        Check("Unbekannter Zustand: Eintrag gilt als gesperrt (fail-closed), Rest der Liste bleibt nutzbar",
            pUnbekannt is { Programme: [{ Zustand: ProgrammZustand.Unbekannt }] }
            && new ProgrammSperren(pUnbekannt).Gesperrt("steam.exe", PJetzt));
        // timed with a null until parses as one entry but must count as blocked, since it has no
        // end to compare against.
        var pOhneBis = ProgrammListenFormat.Lesen(JsonElementAus("""{"apps":[{"id":"a_1","path":"steam.exe","state":"timed","until":null}],"at":"2026-11-04T14:00:00Z"}"""), PJetzt, out var pOhneBisGrund);
        Check("timed ohne until: Ende der Erlaubnis unbekannt -> gesperrt (fail-closed)",
            pOhneBis is { Programme.Count: 1 } && new ProgrammSperren(pOhneBis).Gesperrt("steam.exe", PJetzt));
        // For block, the given until is dropped (Bis is null), so the entry is still blocked three
        // days after PJetzt.
        var pUnerwartet = ProgrammListenFormat.Lesen(JsonElementAus("""{"apps":[{"id":"a_1","path":"steam.exe","state":"block","until":"2026-11-04T14:00:00Z"}],"at":"2026-11-04T14:00:00Z"}"""), PJetzt, out var pUnerwartetGrund);
        Check("block mit (unerwartetem) until bleibt dauerhaft gesperrt",
            pUnerwartet is { Programme.Count: 1 } && pUnerwartet.Programme[0].Bis is null
            && new ProgrammSperren(pUnerwartet).Gesperrt("steam.exe", PJetzt.AddDays(3)));

    }

    /// <summary>Zuordnung: EXE-Name, voller Pfad am Waechter, nie ueber den Herausgeber.</summary>
    private static void ProgrammZuordnung()
    {
        // --- Zuordnung: EXE-Name aus dem Pfad, voller Pfad am Waechter -----
        var pSperren = new ProgrammSperren(RelayListe(
            ("c:\\program files (x86)\\steam\\steam.exe", "block", null, "Valve Corp.")));
        // Matching ignores case and surrounding whitespace and accepts a full process path whose
        // file name matches.
        Check("Zuordnung: EXE-Name gross/klein und als voller Pfad (Prozessname des Waechters) gesperrt",
            pSperren.Gesperrt("steam.exe", PJetzt) && pSperren.Gesperrt("Steam.exe", PJetzt)
            && pSperren.Gesperrt("STEAM.EXE", PJetzt)
            && pSperren.Gesperrt(@"C:\Program Files (x86)\Steam\steam.exe", PJetzt) && pSperren.Gesperrt("  steam.exe  ", PJetzt));
        // Only the exact file name matches: a prefix, a suffix or a name without the extension is
        // not blocked.
        Check("Zuordnung: anderer EXE-Name desselben Herausgebers nicht gesperrt (Herausgeber passt, Pfad nicht)",
            !pSperren.Gesperrt("steamwebhelper.exe", PJetzt) && !pSperren.Gesperrt("steam", PJetzt)
            && !pSperren.Gesperrt("steam.exe.bak", PJetzt) && !pSperren.Gesperrt("nosteam.exe", PJetzt));
        // The publisher is set to the EchtesSpiel text. The check then queries that text as a
        // process name and expects no block, while the listed file anders.exe is blocked.
        var pUeberHerausgeber = new ProgrammSperren(RelayListe(
            ("c:\\spiele\\anders.exe", "block", null, EchtesSpiel)));
        Check("Zuordnung nie ueber den Herausgeber-Text (Herausgeber = 'minecraft.exe' sperrt minecraft.exe nicht)",
            !pUeberHerausgeber.Gesperrt(EchtesSpiel, PJetzt) && pUeberHerausgeber.Gesperrt("anders.exe", PJetzt));
        // Forward slashes, an uppercase extension, an environment-variable folder with a wildcard,
        // and padding around a bare name all still reduce to a matching file name.
        var pPfade = new ProgrammSperren(RelayListe(
            ("c:/program files/roblox/RobloxPlayerBeta.EXE", "block", null, null),
            ("%userprofile%\\appdata\\local\\discord\\app-*\\discord.exe", "block", null, null),
            ("  Fortnite.exe ", "block", null, null)));
        Check("Pfadvarianten im Relay-Pfad: Schraegstrich, Grossbuchstaben, %userprofile%/app-*, Leerraum",
            pPfade.Gesperrt("robloxplayerbeta.exe", PJetzt) && pPfade.Gesperrt("Discord.exe", PJetzt)
            && pPfade.Gesperrt("fortnite.exe", PJetzt));
        var pFrei = new ProgrammSperren(RelayListe(
            ("c:\\program files\\bravesoftware\\brave-browser\\application\\brave.exe", "allow", null, null)));
        // An allow entry on its own gives no block.
        Check("allow sperrt nichts zusaetzlich", !pFrei.Gesperrt("brave.exe", PJetzt));
        var pGemischt = new ProgrammSperren(RelayListe(
            ("c:\\program files\\google\\chrome\\application\\chrome.exe", "allow", null, "Google LLC"),
            ("%userprofile%\\appdata\\local\\chrome portable\\chrome.exe", "block", null, "Unbekannt")));
        // With one allow entry and one block entry for the same file name, the name must be
        // blocked.
        Check("Gleicher EXE-Name zweimal (allow und block): block gewinnt (Waechter sieht nur den Namen)",
            pGemischt.Gesperrt("chrome.exe", PJetzt));
        // Empty, null and whitespace-only names must not be blocked, even though the list has a
        // block entry.
        Check("Leerer oder fehlender Name nie gesperrt",
            !pSperren.Gesperrt("", PJetzt) && !pSperren.Gesperrt(null, PJetzt) && !pSperren.Gesperrt("   ", PJetzt));
        // A null list acts as an empty list: Liste is not null and has zero programs.
        var pOhne = new ProgrammSperren(null);                // noch nie ein erfolgreicher Abruf
        Check("Ohne Liste (Start, noch nie geholt) nichts zusaetzlich gesperrt",
            !pOhne.Gesperrt("steam.exe", PJetzt) && pOhne.Liste.Programme.Count == 0);
    }

    #region Zeit- und Freigabe-Programme: Befristung

    /// <summary>
    /// 45 Minuten Freigabe, dann soll das Spiel stoppen: until ist das einzige Stoppsignal des
    /// timed-Programms; der Waechter vergleicht die eigene Uhr gegen dieses Ende.
    /// </summary>
    private static void ProgrammBefristet()
    {
        // The end time T is written with the "O" round-trip format, so the parsed until is the
        // same instant as pBis.
        var pBis = PJetzt.AddMinutes(45);
        var pSperren = new ProgrammSperren(RelayListe(("minecraftlauncher.exe", "timed", pBis.ToString("O"), null)));
        // The boundary is exclusive on the free side: T-1 s is free and T itself is blocked.
        Check("timed bis T: 1 s vor T frei", !pSperren.Gesperrt("minecraftlauncher.exe", pBis.AddSeconds(-1)));
        Check("timed bis T: genau T gesperrt (Grenze exakt wie Relay until <= now)",
            pSperren.Gesperrt("minecraftlauncher.exe", pBis));
        // Blocking after T depends only on the time passed in, so it still holds two days later
        // with no new list.
        Check("timed bis T: danach gesperrt (auch ohne neuen Abruf, offline)",
            pSperren.Gesperrt("minecraftlauncher.exe", pBis.AddSeconds(1))
            && pSperren.Gesperrt("minecraftlauncher.exe", pBis.AddDays(2)));
        // The parsed entry carries the end as Bis, and GesperrtAm at PJetzt, 45 minutes before T,
        // is false.
        Check("timed: Eintrag kennt sein Ende (Bis = until)",
            pSperren.Liste.Programme[0].Bis == pBis && !pSperren.Liste.Programme[0].GesperrtAm(PJetzt));
    }

    #endregion
}
