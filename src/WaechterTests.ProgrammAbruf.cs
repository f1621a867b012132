/*
 * Tests for the program list: how the on-disk store saves and loads it, and how the periodic
 * fetcher pulls it from the relay and applies it. ProgrammSpeicher runs a series of steps against
 * one ProgrammListenStore in a fresh directory. Each step writes, tampers with or locks the single
 * list file and checks what Laden or LadenOderBeiseite returns. ProgrammAbrufTests drives
 * ProgrammAbruf through a fake fetch delegate, a mutable clock and a log list, checking timing,
 * error handling and logging, then runs SchleifeAsync on real time. MitProgrammen builds a
 * Waechter test setup with a given program list attached.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace FenvaRix;

public static partial class WaechterTests
{
    /// <summary>
    /// The steps share one store and one file, so each step depends on the file the previous step
    /// left behind; the finally block removes the directory whatever happens.
    /// </summary>
    static void ProgrammSpeicher()
    {
        var root = PRoot("speicher");
        try
        {
            var store = new ProgrammListenStore(root, null);
            // Loading with no file must give an empty list and must not create the file as a side
            // effect.
            Check("Speicher: ohne Datei leere Liste", store.Laden().Programme.Count == 0 && !File.Exists(store.Datei));

            // Tuples are path or exe, relay state, optional expiry and a fourth value left null;
            // one entry is blocked by full path, the other is timed and runs out 15 minutes after
            // PJetzt.
            var liste = RelayListe(new (string, string, string, string)[]
            {
                ("c:\\x\\steam.exe", "block", null, null),
                ("minecraftlauncher.exe", "timed", PJetzt.AddMinutes(15).ToString("O"), null),
            });
            store.Speichern(liste);
            var geladen = store.Laden();
            // Comparing the serialized forms with the same options catches any field lost in the
            // round trip. The second check shows a list stored by full path still blocks by bare
            // exe name.
            Check("Speicher: Speichern/Laden ergibt dieselbe Liste (inkl. Befristung und Stand)",
                JsonSerializer.Serialize(geladen, ScreenTimeJson.Options) == JsonSerializer.Serialize(liste, ScreenTimeJson.Options)
                && new ProgrammSperren(geladen).Gesperrt("steam.exe", PJetzt));
            // Exactly one file named programm-liste.json may remain, so any temporary file used
            // while writing must have been removed.
            Check("Speicher: Datei privat (nur Eigentuemer), keine Temp-Reste",
                NurBenutzer(store.Datei)
                && Directory.GetFiles(root).Select(f => Path.GetFileName(f)).ToArray() is ["programm-liste.json"]);

            store.Speichern(RelayListe(new (string, string, string, string)[] { ("brave.exe", "allow", null, null) }));
            Check("Speicher: zweites Speichern ersetzt die Datei vollstaendig",
                store.Laden().Programme is [{ Exe: "brave.exe", Zustand: ProgrammZustand.Erlaubt }]);

            bool ersetzenGescheitert;
            // An open handle with FileShare.None blocks the replace, so Speichern must fail here.
            // Only IOException or UnauthorizedAccessException is caught; any other type escapes
            // and ends the test run.
            using (new FileStream(store.Datei, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                try
                {
                    store.Speichern(liste);
                    ersetzenGescheitert = false;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    ersetzenGescheitert = true;
                }
            }
            // A file count of one proves the failed attempt left no temporary file next to the old
            // list.
            Check("Speicher atomar: gescheitertes Ersetzen laesst die alte Liste unveraendert, keine Temp-Reste",
                ersetzenGescheitert
                && store.Laden().Programme is [{ Exe: "brave.exe" }]
                && Directory.GetFiles(root).Length == 1);

            // Invalid JSON is written directly, bypassing the store.
            File.WriteAllText(store.Datei, "{kaputt");
            bool defekt;
            // Laden must throw JsonException rather than return an empty list; other exception
            // types are not caught here.
            try
            {
                store.Laden();
                defekt = false;
            }
            catch (JsonException)
            {
                defekt = true;
            }
            Check("Speicher: defekte Datei wird nie still als leer gelesen (JsonException)", defekt);

            var protokoll = new List<string>();
            // Startup variant: instead of throwing it renames the bad file with a ".defekt-"
            // suffix, returns an empty list and reports exactly one line through the callback.
            var beiseite = store.LadenOderBeiseite(protokoll.Add);
            Check("Speicher: defekte Datei beim Start beiseitegelegt, leere Liste, protokolliert",
                beiseite.Programme.Count == 0
                && !File.Exists(store.Datei)
                && Directory.GetFiles(root, "programm-liste.json.defekt-*").Length == 1
                && protokoll.Count == 1);

            // Saved again because the previous step moved the file aside.
            store.Speichern(liste);
            // The stored exe name is derived from the path (steam.exe from c:\x\steam.exe);
            // swapping only the name makes the two disagree. The Contains check guards against a
            // replace that matched nothing and would pass trivially.
            var vertauscht = File.ReadAllText(store.Datei)
                .Replace("\"exe\":\"steam.exe\"", "\"exe\":\"explorer.exe\"", StringComparison.Ordinal);
            File.WriteAllText(store.Datei, vertauscht);
            bool falscherName;
            try
            {
                store.Laden();
                falscherName = false;
            }
            catch (JsonException)
            {
                falscherName = true;
            }
            Check("Speicher: Inhalt mit EXE-Name, der nicht zum Pfad passt, gilt als defekt",
                vertauscht.Contains("explorer.exe", StringComparison.Ordinal) && falscherName);

            store.Speichern(liste);
            var original = File.ReadAllText(store.Datei);
            // Each pair tampers with one field of a freshly saved file: a numeric state, an expiry
            // on entries saved without one, a cleared id, and the programme array moved to an
            // unknown key with null left in its place. Checking that the original contains the old
            // text proves each tampering actually happened.
            foreach (var (alt, neu) in new (string, string)[]
            {
                ("\"zustand\":\"Gesperrt\"", "\"zustand\":99"),
                ("\"bis\":null", "\"bis\":\"2026-11-04T15:00:00+01:00\""),
                ("\"id\":\"a_0000000000000000\"", "\"id\":\"\""),
                ("\"programme\":[", "\"programme\":null,\"x\":["),
            })
            {
                File.WriteAllText(store.Datei, original.Replace(alt, neu, StringComparison.Ordinal));
                bool unplausibel;
                try
                {
                    store.Laden();
                    unplausibel = false;
                }
                catch (JsonException)
                {
                    unplausibel = true;
                }
                Check("Speicher: unplausibler Inhalt (" + neu + ") gilt als defekt",
                    original.Contains(alt, StringComparison.Ordinal) && unplausibel);
            }

            // With the file held exclusively, LadenOderBeiseite can neither read it nor move it
            // aside. It must still return an empty list, log one "nicht beiseitelegbar" line and
            // leave the file in place.
            store.Speichern(liste);
            var protokollGesperrt = new List<string>();
            ProgrammListe gesperrtGeladen;
            using (new FileStream(store.Datei, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                gesperrtGeladen = store.LadenOderBeiseite(protokollGesperrt.Add);
            }
            Check("Speicher: gesperrte Datei beim Start - leere Liste, 'nicht beiseitelegbar' protokolliert, Datei bleibt liegen",
                gesperrtGeladen.Programme.Count == 0
                && protokollGesperrt.Count == 1
                && protokollGesperrt[0].Contains("nicht beiseitelegbar", StringComparison.Ordinal)
                && File.Exists(store.Datei));
        }
        finally
        {
            // Runs even when a step throws, so later test runs start from an empty directory.
            PLoeschen(root);
        }
    }

    /// <summary>
    /// Reports whether the task finished without an exception. A synchronous throw from f and a
    /// faulted task both land in the catch because the call and the await sit inside the try.
    /// OutOfMemoryException is left to propagate.
    /// </summary>
    static async Task<bool> OhneAusnahme(Func<Task> f)
    {
        try
        {
            await f();
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>
    /// The fake fetch counts calls and records the time limit it was given. It returns the task
    /// from aufgabe if one is set, otherwise antwort() wrapped in a completed task. A throwing
    /// antwort therefore throws synchronously from the delegate, while aufgabe can yield a faulted
    /// task. jetzt is the clock the fetcher sees and is moved by hand.
    /// </summary>
    static async Task ProgrammAbrufTests()
    {
        var root = PRoot("abruf");
        try
        {
            var jetzt = PJetzt;
            var aufrufe = 0;
            TimeSpan? zeitlimit = null;
            Func<JsonElement?> antwort = () => RelayAntwort(new (string, string, string, string)[]
            {
                ("c:\\program files (x86)\\steam\\steam.exe", "block", null, null),
            });
            Func<Task<JsonElement?>>? aufgabe = null;
            var sperren = new ProgrammSperren(null);
            var store = new ProgrammListenStore(root, null);
            var log = new List<string>();
            // Arguments in order: the lock set to update, the store, the fetch delegate, null, the
            // clock and the log sink.
            var abruf = new ProgrammAbruf(sperren, store, (z, ct) =>
            {
                aufrufe++;
                zeitlimit = z;
                return aufgabe?.Invoke() ?? Task.FromResult(antwort());
            }, null, () => jetzt, log.Add);

            // The argument is the current rule version; a new fetcher with no previous fetch is
            // due at once.
            Check("Abruf: beim Start sofort faellig", abruf.Faellig(1));
            var erste = await abruf.PruefenAsync(1, CancellationToken.None);
            Check("Abruf: erste Liste uebernommen, gespeichert, Zeitlimit 20 s",
                erste
                && aufrufe == 1
                && sperren.Gesperrt("steam.exe", jetzt)
                && store.Laden().Programme.Count == 1
                && zeitlimit == TimeSpan.FromSeconds(20)
                && abruf.Stand == "ok");

            // A second check at the same time and version must not fetch; neither may a third at
            // 4:59 after the first.
            await abruf.PruefenAsync(1, CancellationToken.None);
            jetzt += TimeSpan.FromMinutes(5) - TimeSpan.FromSeconds(1);
            await abruf.PruefenAsync(1, CancellationToken.None);
            Check("Abruf: ohne Regelaenderung nicht vor 5 Minuten erneut (4:59 -> kein Abruf)", aufrufe == 1 && !abruf.Faellig(1));
            jetzt += TimeSpan.FromSeconds(1);
            await abruf.PruefenAsync(1, CancellationToken.None);
            Check("Abruf: spaetestens nach genau 5 Minuten erneut", aufrufe == 2);
            // Switching the rule version from 1 to 2 forces a fetch even though the five minutes
            // have only just restarted.
            await abruf.PruefenAsync(2, CancellationToken.None);
            Check("Abruf: nach Regelaenderung (neue Regelversion) sofort", aufrufe == 3);

            // Each round moves the clock by Abstand so a fetch is due and the fetch then throws.
            // PruefenAsync must swallow it, keep the old list in memory and on disk, and report a
            // Stand starting with "fehler:".
            foreach (var fehler in new Exception[]
            {
                new HttpRequestException("weg"),
                new TimeoutException("zu langsam"),
                new RelayException(500, "http_500", null),
                new RelayException(401, "unauthorized", null),
                new IOException("nicht gekoppelt"),
                new JsonException("kaputt"),
                new InvalidOperationException("x"),
            })
            {
                antwort = () => throw fehler;
                jetzt += ProgrammAbruf.Abstand;
                var ohne = await OhneAusnahme(() => abruf.PruefenAsync(2, CancellationToken.None));
                Check("Abruf-Fehler " + fehler.GetType().Name + ": keine Ausnahme, letzte Liste bleibt (steam gesperrt), Stand meldet Fehler",
                    ohne
                    && sperren.Gesperrt("steam.exe", jetzt)
                    && abruf.Stand.StartsWith("fehler:", StringComparison.Ordinal)
                    && store.Laden().Programme.Count == 1);
            }

            // A failed fetch also restarts the interval: neither right away nor one minute later
            // is another call made.
            var vorher = aufrufe;
            await abruf.PruefenAsync(2, CancellationToken.None);
            jetzt += TimeSpan.FromMinutes(1);
            await abruf.PruefenAsync(2, CancellationToken.None);
            Check("Abruf nach Fehler: kein Haemmern (naechster Versuch erst nach 5 Minuten)", aufrufe == vorher);

            // This time the fetch returns a faulted task instead of throwing inside the delegate.
            aufgabe = () => Task.FromException<JsonElement?>(new HttpRequestException("asynchron"));
            jetzt += ProgrammAbruf.Abstand;
            var asynchron = await OhneAusnahme(() => abruf.PruefenAsync(2, CancellationToken.None));
            Check("Abruf-Fehler aus der Aufgabe (asynchron): letzte Liste bleibt",
                asynchron && sperren.Gesperrt("steam.exe", jetzt) && abruf.Stand.StartsWith("fehler:", StringComparison.Ordinal));
            aufgabe = null;

            // Responses that parse but fail validation (no value, empty object, apps without "at",
            // an entry without a path) must give "ungueltig:", distinct from "fehler:", and keep
            // the old list.
            foreach (var (name, json) in new (string, JsonElement?)[]
            {
                ("leer", null),
                ("{}", JsonElementAus("{}")),
                ("apps ohne at", JsonElementAus("{\"apps\":[]}")),
                ("Eintrag ohne Pfad", JsonElementAus("{\"apps\":[{\"id\":\"a_1\",\"state\":\"allow\"}],\"at\":\"2026-11-04T14:00:00Z\"}")),
            })
            {
                antwort = () => json;
                jetzt += ProgrammAbruf.Abstand;
                await abruf.PruefenAsync(2, CancellationToken.None);
                Check("Abruf: ungueltige Antwort (" + name + ") ersetzt die letzte Liste nicht",
                    sperren.Gesperrt("steam.exe", jetzt)
                    && abruf.Stand.StartsWith("ungueltig:", StringComparison.Ordinal)
                    && store.Laden().Programme.Count == 1);
            }

            // A well-formed empty apps list with "at" is valid and must replace the old list,
            // unlike the invalid cases above.
            antwort = () => JsonElementAus("""{"apps":[],"at":"2026-11-04T14:00:00Z"}""");
            jetzt += ProgrammAbruf.Abstand;
            var leer = await abruf.PruefenAsync(2, CancellationToken.None);
            Check("Abruf: gueltige leere Liste ersetzt die alte (Eltern haben alles aufgehoben)",
                leer && !sperren.Gesperrt("steam.exe", jetzt) && store.Laden().Programme.Count == 0 && abruf.Stand == "ok");

            antwort = () => RelayAntwort(new (string, string, string, string)[] { ("roblox.exe", "block", null, null) });
            jetzt += ProgrammAbruf.Abstand;
            // An exclusive handle makes the save fail. The fetched list must still apply in
            // memory, with Stand "speichern-fehler:".
            using (new FileStream(store.Datei, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                var trotzdem = await OhneAusnahme(() => abruf.PruefenAsync(2, CancellationToken.None));
                Check("Abruf: Speichern scheitert -> neue Liste gilt trotzdem im Speicher, Stand nennt den Fehler",
                    trotzdem && sperren.Gesperrt("roblox.exe", jetzt) && abruf.Stand.StartsWith("speichern-fehler:", StringComparison.Ordinal));
            }

            // Checks both program names fetched in this test against every log line, ignoring
            // case.
            Check("Abruf: Protokoll nennt nie Programmnamen oder Pfade",
                log.Count > 0 && log.All(x => !x.Contains("steam", StringComparison.OrdinalIgnoreCase)
                    && !x.Contains("roblox", StringComparison.OrdinalIgnoreCase)));
            // The exact lines show the format: success carries the entry count, fetch errors
            // append "- letzte Liste bleibt", and a save failure does not, because the new list
            // was applied.
            Check("Abruf: Protokoll nennt Stand und Anzahl bzw. dass die letzte Liste bleibt",
                log.Contains("programme: Abruf ok (1 Eintraege)")
                && log.Contains("programme: Abruf fehler:HttpRequestException - letzte Liste bleibt")
                && log.Any(x => x.StartsWith("programme: Abruf speichern-fehler:", StringComparison.Ordinal)
                    && !x.Contains("letzte Liste bleibt", StringComparison.Ordinal)));

            // The previous Stand was a save failure, so the first timeout is new and logged; the
            // identical second one adds no line, giving exactly one more line.
            var zeilen = log.Count;
            antwort = () => throw new TimeoutException("x");
            jetzt += ProgrammAbruf.Abstand;
            await abruf.PruefenAsync(2, CancellationToken.None);
            jetzt += ProgrammAbruf.Abstand;
            await abruf.PruefenAsync(2, CancellationToken.None);
            Check("Abruf: gleicher Fehler zweimal hintereinander nur einmal protokolliert", log.Count == zeilen + 1);

            // Moving the clock back one minute puts the last fetch in the future; the fetcher must
            // treat that as due rather than wait until the old time comes round again.
            var vorRueck = aufrufe;
            jetzt -= TimeSpan.FromMinutes(1);
            await abruf.PruefenAsync(2, CancellationToken.None);
            Check("Abruf: Uhr zurueckgestellt -> sofort faellig (kein Aussetzen bis zur alten Zeit)", aufrufe == vorRueck + 1);
            Check("Abruf: Pruefen alle 5 s (Regelaenderung wird spaetestens im naechsten Takt erkannt)",
                ProgrammAbruf.Takt == TimeSpan.FromSeconds(5));

            // Real time with a 10 ms interval: within 200 ms the five-minute interval cannot pass,
            // so only the start fetch happens. Changing version to 8 must cause the second call,
            // which completes zweiter.
            var version = 7;
            var schleifenAufrufe = 0;
            var zweiter = new TaskCompletionSource();
            var abrufSchleife = new ProgrammAbruf(new ProgrammSperren(null), null, (z, ct) =>
            {
                if (++schleifenAufrufe == 2)
                    zweiter.TrySetResult();
                return Task.FromResult<JsonElement?>(JsonElementAus("""{"apps":[],"at":"2026-11-04T14:00:00Z"}"""));
            }, null, () => PJetzt, null);
            using (var cts = new CancellationTokenSource())
            {
                var schleife = abrufSchleife.SchleifeAsync(() => version, cts.Token, TimeSpan.FromMilliseconds(10));
                await Task.Delay(200);
                var nachStart = schleifenAufrufe;
                version = 8;
                // Each WhenAny with a 5 s delay acts as a timeout, so a stuck loop fails the check
                // instead of hanging the run.
                var fertig = await Task.WhenAny(zweiter.Task, Task.Delay(5000)) == zweiter.Task;
                cts.Cancel();
                var beendet = await Task.WhenAny(schleife, Task.Delay(5000)) == schleife;
                Check("Abruf-Schleife: holt beim Start einmal, nach Regelaenderung erneut, endet beim Stopp ohne Fehler",
                    nachStart == 1 && fertig && beendet && schleife.IsCompletedSuccessfully);
            }

            // This fetch waits until its token is cancelled. Stopping while it is pending must end
            // the loop promptly as completed successfully, not as cancelled or faulted.
            var abrufHaengt = new ProgrammAbruf(new ProgrammSperren(null), null, async (z, ct) =>
            {
                await Task.Delay(Timeout.Infinite, ct);
                return null;
            }, null, () => PJetzt, null);
            using (var cts2 = new CancellationTokenSource())
            {
                var schleife2 = abrufHaengt.SchleifeAsync(() => 1, cts2.Token, TimeSpan.FromMilliseconds(10));
                await Task.Delay(100);
                cts2.Cancel();
                Check("Abruf-Schleife: Stopp waehrend ein Abruf haengt beendet sie sofort ohne Fehler",
                    await Task.WhenAny(schleife2, Task.Delay(5000)) == schleife2 && schleife2.IsCompletedSuccessfully);
            }

            // The version function throws on its first call only. The loop must log "interner
            // Fehler InvalidOperationException" and carry on to a round where the fetch runs. A
            // ConcurrentQueue is used because the loop may log from another thread.
            var runden = 0;
            var holt = new TaskCompletionSource();
            var logS = new ConcurrentQueue<string>();
            var abrufFehler = new ProgrammAbruf(new ProgrammSperren(null), null, (z, ct) =>
            {
                holt.TrySetResult();
                return Task.FromResult<JsonElement?>(null);
            }, null, () => PJetzt, logS.Enqueue);
            using (var cts3 = new CancellationTokenSource())
            {
                var schleife3 = abrufFehler.SchleifeAsync(() =>
                {
                    if (++runden == 1)
                        throw new InvalidOperationException("kaputt");
                    return 1;
                }, cts3.Token, TimeSpan.FromMilliseconds(10));
                var geholt = await Task.WhenAny(holt.Task, Task.Delay(5000)) == holt.Task;
                cts3.Cancel();
                await Task.WhenAny(schleife3, Task.Delay(5000));
                Check("Abruf-Schleife: interner Fehler wird protokolliert, danach wird weiter abgerufen",
                    geholt
                    && logS.Any(x => x.Contains("interner Fehler InvalidOperationException", StringComparison.Ordinal))
                    && schleife3.IsCompletedSuccessfully);
            }
        }
        finally
        {
            PLoeschen(root);
        }
    }

    /// <summary>
    /// Wraps Neu and attaches a ProgrammSperren built from (exe, state, expiry) triples, with the
    /// fourth tuple value null. The lock set is returned alongside the setup so callers can inspect
    /// it.
    /// </summary>
    static (FakeSystem, FakeChannel, FakeAnzeige, Waechter, ProgrammSperren) MitProgrammen(
        int budget, bool testmodus, params (string, string, string)[] apps)
    {
        var (system, channel, anzeige, waechter) = Neu(budget, testmodus, null, null);
        var sperren = new ProgrammSperren(RelayListe(apps.Select(x => (x.Item1, x.Item2, x.Item3, (string)null)).ToArray()));
        waechter.Programme = sperren;
        return (system, channel, anzeige, waechter, sperren);
    }
}
