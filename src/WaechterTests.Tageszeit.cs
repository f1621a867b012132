/*
 * Tests for two features. One is LeerlaufOhneSchlaf, which caps the idle time read from a 32-bit
 * tick counter so that it grows only as fast as the measured awake time. The other is the per-day
 * value for other devices: it is read from the relay's rules JSON, kept as the day's maximum
 * across ticks, outages and a service restart, and included in remaining and used time but not in
 * the device's own reported usage. The tests build a watcher with Neu or UebersichtZu, drive it
 * with Tick and Lauf, and read the outcome through Uebersicht, Status and the fake channel's
 * recorded reports.
 */
using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// Tests zu "andere Geraete" (Nutzung auf weiteren Geraeten der Familie, vom Relay gemeldet): sie zaehlen
/// in der Tageszeit mit, die eigene gemeldete Nutzung bleibt die eigene. Dazu LeerlaufOhneSchlaf, der den
/// Leerlaufzaehler um Standby-Zeit bereinigt.
/// </summary>
public static partial class WaechterTests
{
    private static void LeerlaufKorrekturTests()
    {
        // Direkt am sauberen Korrektur-Objekt:
        var k = new LeerlaufOhneSchlaf();
        uint eingabe = 100000;
        uint jetzt = 100000;
        TimeSpan wach = TimeSpan.FromHours(2);
        // The local function captures eingabe, jetzt and wach by reference, so each call sees the
        // values as the steps below have changed them.
        TimeSpan Abfrage() => k.Korrigieren(eingabe, jetzt, wach);

        // Normal wachsend: 5 s / 5 s eigene Zeit.
        eingabe = 99000; // 1 s Leerlauf ist ok (Schwelle 60 s)
        // The first call records the starting point: the last input was 1000 ms before now, and 2
        // h of awake time had passed.
        Abfrage();
        // Twelve steps of 5000 ms tick time plus 5 s awake time give jetzt = 160000 and eingabe =
        // 99000. The raw idle time is 61000 ms, and the corrected value matches it because awake
        // time grew just as fast.
        for (int i = 0; i < 12; i++)
        {
            jetzt += 5000;
            wach += TimeSpan.FromSeconds(5);
            Abfrage();
        }
        Check($"Leerlauf ohne Schlaf unveraendert ({Abfrage().TotalSeconds:0} s = 61 s)",
            Abfrage() == TimeSpan.FromMilliseconds(jetzt - eingabe) && Abfrage() == TimeSpan.FromSeconds(61));

        // 2 Min. Standby-Luecke: TickCount steht, der Zaehler bliebe 61 s.
        jetzt += 111000;
        // The tick counter jumps 111 s while wach stays unchanged, so the raw idle would be 172 s.
        // The corrected value must stay at the 61 s that awake time allows.
        TimeSpan gedeckelt = Abfrage();
        Check($"Leerlauf nach 111 s Standby enthaelt die Schlafzeit nicht ({gedeckelt.TotalSeconds:0} s statt 172 s)",
            gedeckelt == TimeSpan.FromSeconds(61));

        // A second, independent corrector, so that the state built up above does not affect this
        // case.
        LeerlaufOhneSchlaf korrektur2 = new();
        uint eingabe2 = 1000000;
        uint jetzt2 = 1000000;
        TimeSpan wach2 = TimeSpan.FromHours(3);
        korrektur2.Korrigieren(eingabe2, jetzt2, wach2);
        // Twenty steps of 5 s give 100 s of idle time that is fully backed by awake time.
        for (int i = 0; i < 20; i++) { jetzt2 += 5000; wach2 += TimeSpan.FromSeconds(5); korrektur2.Korrigieren(eingabe2, jetzt2, wach2); }
        jetzt2 += 111000;
        // 211 s raw, which is at or above Waechter.LeerlaufGrenze. The corrected value must stay
        // at the 100 s of awake growth.
        TimeSpan roh = TimeSpan.FromMilliseconds(jetzt2 - eingabe2);
        TimeSpan zaehlt = korrektur2.Korrigieren(eingabe2, jetzt2, wach2);
        Check($"Leerlauf: roh {roh.TotalSeconds:0} s waere 'zaehlt nicht' (>= 3 Min.), korrigiert {zaehlt.TotalSeconds:0} s zaehlt weiter",
            roh >= Waechter.LeerlaufGrenze && zaehlt == TimeSpan.FromSeconds(100));

        // Direkt nach dem Aufwachen: die erste Eingabe setzt zurueck, Leerlauf ist normal.
        eingabe2 = jetzt2 + 500; // 0,5 s nach dem Ende des Standby
        // The tick counter moves 1000 ms past the standby and the new input lies 500 ms back, so
        // the raw idle time is 500 ms. That value is accepted because it is below the capped
        // state.
        jetzt2 += 1000;
        wach2 += TimeSpan.FromMilliseconds(1000);
        TimeSpan nachWecken = korrektur2.Korrigieren(eingabe2, jetzt2, wach2);
        // Another 5 s of tick time and awake time on top of the 500 ms gives the expected 5500 ms.
        jetzt2 += 5000;
        wach2 += TimeSpan.FromSeconds(5);
        Check($"Leerlauf: Eingabe direkt nach dem Aufwachen setzt zurueck ({nachWecken.TotalSeconds:0.0} s), wachst danach nur wach ({korrektur2.Korrigieren(eingabe2, jetzt2, wach2).TotalSeconds:0.0} s)",
            nachWecken == TimeSpan.FromMilliseconds(500) && korrektur2.Korrigieren(eingabe2, jetzt2, wach2) == TimeSpan.FromMilliseconds(5500));

        // Nie groesser als der rohe Zaehler, auch mit kuenstlichem Ueberschuss ueber der Wanduhr:
        Check("Leerlauf: korrigierter Wert ist nie groesser als der rohe",
            new LeerlaufOhneSchlaf().Korrigieren(5000, 8000, TimeSpan.FromHours(9)) <= TimeSpan.FromSeconds(3));
        // 32-Bit-Ueberlauf des Zaehlers hinter 0 ist eigener Leerlauf wie bisher.
        Check("Leerlauf: 32-Bit-Tick-Ueberlauf wird wie bisher richtig gerechnet (5,001 s)",
            new LeerlaufOhneSchlaf().Korrigieren(unchecked((uint)-1001), 4000, TimeSpan.FromHours(9)) == TimeSpan.FromMilliseconds(5001));
    }

    /// <summary>
    /// Converts minutes to seconds as a long, so 5 becomes 300. The day defaults to Tag and the
    /// device count to 1.
    /// </summary>
    private static AndereGeraete AndereMin(int minuten, DateOnly? tag = null, int geraete = 1) =>
        new(tag ?? Tag, minuten * 60L, geraete);

    // andereGeraete zaehlen in Tageszeit mit, ohne die eigene gemeldete Nutzung zu veraendern:
    private static void Tageszeit()
    {
        // Kompatibilitaet: ohne andereGeraete (alter Relay) ist alles wie bisher.
        var (systemA, kanalA, anzeigeA, waechterA) = Neu(10, true);
        // Watcher A gets a 10-minute budget and no other-devices value. 2 minutes of running gives
        // 600 - 120 = 480 s remaining.
        systemA.Starte(Spiel, 100, 2);
        waechterA.Tick();
        Lauf(systemA, waechterA, TimeSpan.FromMinutes(2));
        var uebersichtA = waechterA.Uebersicht();
        Check("Tageszeit ohne andereGeraete (alter Relay): Rest = 10 - 2 eigene Min. " +
                $"({uebersichtA!.RestSekunden} s), genutzt = eigene ({uebersichtA.GenutztSekunden} s), andere 0",
            uebersichtA.RestSekunden == 480 && uebersichtA.GenutztSekunden == 120 && uebersichtA.AndereSekunden == 0 &&
            waechterA.Zustand.AndereGeraete == null);
        // The running total is now 5 min 5 s of own use. The 5 minutes remaining trigger exactly
        // one FiveMinutes warning and no kill.
        Lauf(systemA, waechterA, TimeSpan.FromMinutes(3) + TimeSpan.FromSeconds(5));
        Check("Tageszeit ohne andereGeraete: nach 5 eigenen Minuten (Limit 10) noch nicht gesperrt, nur die " +
                "5-Minuten-Warnung",
            systemA.Kills.Count == 0 && anzeigeA.Warnungen.Count == 1 &&
            anzeigeA.Warnungen[0].Item1 == UsageWarning.FiveMinutes);

        // andereGeraete fressen die Restzeit auf, ohne dass die eigene Nutzung weniger wird.
        var (systemB, kanalB, anzeigeB, waechterB) = Neu(10, true);
        // 5 minutes from other devices are set before the first tick, so 600 - 300 leaves 300 s.
        // GenutztSekunden counts those 300 s even though no own time has run yet.
        kanalB.Andere = AndereMin(5, geraete: 2);
        systemB.Starte(Spiel, 100, 2);
        waechterB.Tick();
        var uebersichtB = waechterB.Uebersicht();
        Check("Tageszeit: andereGeraete 5 Min. (2 Geraete) -> Restzeit 5 Min. " +
                $"({uebersichtB!.RestSekunden} s), 'heute genutzt' zaehlt sie mit ({uebersichtB.GenutztSekunden} s), " +
                "davon anderswo 300 s",
            uebersichtB.RestSekunden == 300 && uebersichtB.GenutztSekunden == 300 &&
            uebersichtB.AndereSekunden == 300 && !uebersichtB.Gesperrt);
        Check("Tageszeit: Vorwarnung kommt frueher (bei 5 Min. Rest sofort die 5-Minuten-Warnung)",
            anzeigeB.Warnungen.Count(x => x.Item1 == UsageWarning.FiveMinutes) == 1);
        // 5 min 5 s of own use, plus 300 s from elsewhere, exceeds the 600 s budget, so there is
        // exactly one kill and the reason is Budget.
        Lauf(systemB, waechterB, TimeSpan.FromMinutes(5) + TimeSpan.FromSeconds(5));
        bool beendet = systemB.Kills.Count == 1;
        bool sperrseite = anzeigeB.Sperren.Count == 1 && anzeigeB.Sperren[0].Item2 == BlockReason.Budget;
        bool begruendung = waechterB.Uebersicht() is { Gesperrt: true, Grund: BlockReason.Budget, RestSekunden: 0 };
        Check("Tageszeit: Sperre frueher - nach 5 eigenen Minuten (statt 10) beendet, Sperrseite mit Grund Budget " +
                $"(Kills {systemB.Kills.Count})",
            beendet && sperrseite && begruendung);
        // The device's own usage is read from the ledger. Its last report must equal that value,
        // stay near 300 s and never include the 300 s from other devices.
        long eigeneNutzung = waechterB.Zustand.Ledger.UsedSeconds(Tag);
        Check("Tageszeit: eigene gemeldete Nutzung bleibt die eigene (MeldeNutzung " +
                $"{(kanalB.Nutzung.Count > 0 ? kanalB.Nutzung[^1].Item2 : -1)} s = Ledger {eigeneNutzung} s, " +
                "ohne die 300 s der anderen)",
            kanalB.Nutzung.Count > 0 && kanalB.Nutzung[^1] == (Tag, eigeneNutzung) &&
            eigeneNutzung >= 295 && eigeneNutzung <= 305 &&
            kanalB.Nutzung.All(n => n.Item2 <= eigeneNutzung));
        var status = waechterB.Status("vv-testspiel-ab12.exe");
        Check("Tageszeit: Sperrseite des Programms: gesperrt, Grund Budget, 'Noch eine Minute' moeglich",
            status is { Gesperrt: true, Grund: BlockReason.Budget, NochEineMinuteMoeglich: true });
        // The extra minute is granted the first time and refused the second, which shows the
        // once-a-day rule still holds when the budget was used up elsewhere.
        Check("Tageszeit: 'Noch eine Minute' angenommen (einmal am Tag, auch wenn die anderen Geraete das Limit voll machen)",
            waechterB.NochEineMinute("vv-testspiel-ab12.exe") &&
            !waechterB.NochEineMinute("vv-testspiel-ab12.exe"));

        // Der Wert zaehlt nur fuer seinen Tag: gestern gemeldet, heute nicht relevant:
        var (systemC, kanalC, _, waechterC) = Neu(10, true);
        // A value dated yesterday is ignored, so the full 600 s remain.
        kanalC.Andere = AndereMin(5, tag: Tag.AddDays(-1));
        systemC.Starte(Spiel, 100, 2);
        waechterC.Tick();
        var uebersichtC = waechterC.Uebersicht();
        Check("Tageszeit: andereGeraete fuer einen anderen Tag (gestern) -> zaehlt nicht (Rest 10 Min.)",
            uebersichtC is { RestSekunden: 600, AndereSekunden: 0 });

        // Maximum desselben Tages: uebernommen, groesserer Wert gewinnt, nie weniger:
        kanalC.Andere = AndereMin(6);
        waechterC.Tick();
        Check("Tageszeit: Wert fuer heute uebernommen (360 s)",
            waechterC.Uebersicht()!.AndereSekunden == 360 && waechterC.Zustand.AndereGeraete == AndereMin(6));
        kanalC.Andere = AndereMin(3);
        waechterC.Tick();
        Check("Tageszeit: kleinerer Wert fuer denselben Tag (Geraet abgeschaltet) -> der groessere bleibt " +
                $"(Maximum 360 s)", waechterC.Uebersicht()!.AndereSekunden == 360 &&
                waechterC.Zustand.AndereGeraete == AndereMin(6));
        kanalC.Andere = null;
        waechterC.Tick();
        Check("Tageszeit: Relay sendet das Feld nicht mehr -> letzter bekannter Wert von heute bleibt (360 s)",
            waechterC.Uebersicht()!.AndereSekunden == 360);
        kanalC.Offline = true;
        kanalC.Andere = AndereMin(1);
        waechterC.Tick();
        Check("Tageszeit: Relay nicht erreichbar -> letzter bekannter Wert von heute gilt weiter (360 s)",
            waechterC.Uebersicht()!.AndereSekunden == 360 && waechterC.Zustand.AndereGeraete == AndereMin(6));
        kanalC.Offline = false;
        kanalC.Andere = AndereMin(8, geraete: 3);
        waechterC.Tick();
        Check("Tageszeit: groesserer Wert desselben Tages -> uebernommen (480 s, 3 Geraete)",
            waechterC.Zustand.AndereGeraete == AndereMin(8, geraete: 3) && waechterC.Uebersicht()!.AndereSekunden == 480);
        // Tageswechsel: der neue Tag bekommt einen neuen Wert, der alte zaehlt nicht mehr (ohne Relay):
        systemC.Vergehen(TimeSpan.FromHours(10));
        waechterC.Tick();
        Check("Tageszeit: Tageswechsel -> Wert von gestern zaehlt nicht mehr (0), gespeicherter Stand verworfen",
            waechterC.Uebersicht()!.AndereSekunden == 0 && waechterC.Zustand.AndereGeraete == null);
        // On the new day a value below yesterday's maximum is accepted, because the maximum
        // applies only within one day.
        kanalC.Andere = AndereMin(4, tag: Tag.AddDays(1)); // neuer Tag, kleinerer Wert ist ok
        waechterC.Tick();
        Check("Tageszeit: neuer Tag, neuer Wert (240 s) - auch kleiner als der von gestern",
            waechterC.Uebersicht()!.AndereSekunden == 240);

        // Nach einem Dienst-Neustart offline gilt der gespeicherte Wert von heute weiter.
        string ordner = Path.Combine(Path.GetTempPath(), "vv-tageszeit-" + Guid.NewGuid().ToString("N")[..12]);
        try
        {
            var system1 = new FakeSystem { WallNow = L("2026-11-04 15:00") };
            var (_, kanal1, _, waechter1) = Neu(10, true, new WaechterStore(ordner), system1);
            kanal1.Andere = AndereMin(7);
            waechter1.Tick();

            // A second watcher on the same store folder and the same FakeSystem stands in for a
            // restart. With the relay offline, it can only get the 420 s from the saved state,
            // leaving 600 - 420 = 180 s.
            var (_, kanal2, _, waechter2) = Neu(10, true, new WaechterStore(ordner), system1);
            kanal2.Offline = true;
            waechter2.Tick();
            Check($"Tageszeit: nach Dienst-Neustart offline -> gespeicherter Wert von heute gilt (420 s: " +
                    $"{waechter2.Uebersicht()!.AndereSekunden})",
                waechter2.Zustand.AndereGeraete == AndereMin(7) &&
                waechter2.Uebersicht() is { AndereSekunden: 420, RestSekunden: 180 });
            kanal2.Offline = false;
            // The lower value reported after the restart must not replace the restored 420 s
            // maximum.
            kanal2.Andere = AndereMin(2);
            waechter2.Tick();
            Check("Tageszeit: nach Neustart meldet der Relay weniger (2 Min.) -> Maximum bleibt (420 s)",
                waechter2.Uebersicht()!.AndereSekunden == 420);
        }
        finally { WaechterFaehigkeitenTests.Aufraeumen(ordner); }

        // Ohne Relay (Ordnerkanal) kann nichts davon bekannt sein:
        IPolicyChannel ordnerKanal = new UmschaltKanal(new DateiPolicyChannel(Path.GetTempPath()));
        Check("Tageszeit: Ordnerkanal (ohne Relay) kennt keine anderen Geraete",
            ordnerKanal.HoleAndereGeraete() == null);
        ((UmschaltKanal)ordnerKanal).Setzen(new FakeChannel { Andere = AndereMin(2) });
        Check("Tageszeit: UmschaltKanal (Dienst) reicht andereGeraete des aktuellen Kanals durch",
            ordnerKanal.HoleAndereGeraete() == AndereMin(2));
    }

    /// <summary>
    /// Builds a relay channel that reads its URL, device and family ids from a state file written
    /// into the folder, and reads its token from an in-memory store. HTTP traffic goes through the
    /// given relay handler, with no client timeout.
    /// </summary>
    private static RelayPolicyChannel HerzschlagKanal(string ordner, HerzschlagRelay relay, List<string> log, string kindId = "kind")
    {
        var basis = WaechterFaehigkeitenTests.SpeicherRelay.Basis;
        // The channel state must be saved before Oeffnen, because the channel is opened from the
        // folder's stored relay state.
        new RelayKanalStore(ordner).Speichern(new RelayKanalZustand
        {
            RelayUrl = basis.AbsoluteUri,
            DeviceId = "d_0123456789abcdef0123abcd",
            FamilyId = "f_0123456789abcdef0123abcd",
        });
        var token = new SpeicherGeraeteToken();
        token.Schreiben("d_0123456789abcdef0123abcd", "vdt_herzschlag-test");
        // The event callback serializes each event into the shared log under a lock, so callbacks
        // from other threads do not collide on the list.
        return RelayPolicyChannel.Oeffnen(
            new RelayKanalOptionen(basis, ordner, kindId, 0, default(TimeSpan?), TimeSpan.Zero,
                null, e => { lock (log) log.Add(JsonSerializer.Serialize(e, ScreenTimeJson.Options)); },
                null, null, null),
            token,
            new HttpClient(relay) { BaseAddress = basis, Timeout = Timeout.InfiniteTimeSpan });
    }

    /// <summary>
    /// Inserts the given raw JSON text as the andereGeraete field of a minimal rules document.
    /// Passing "null" produces an explicit JSON null.
    /// </summary>
    private static string MitAndere(string feld) =>
        "{\"serverTime\":\"2026-11-04T14:00:00Z\",\"rulesVersion\":0,\"andereGeraete\":" + feld + "}";

    private static async Task TageszeitKanal()
    {
        // Yielding makes the method genuinely asynchronous before the synchronous checks below
        // run.
        await Task.Yield();
        // andereGeraete (wenn vorhanden) sind anderer Tag oder negativ -> null (unbekannt):
        Check("RelayPolicyChannel: andereGeraete im Regelstand wird mitgelesen, anderer Tag oder negativ -> null",
            RelayPolicyChannel.HoleAndereGeraete(WaechterTests.MitAndere("{\"sekunden\":120,\"geraete\":1,\"tag\":\"2026-11-04\"}"), Tag) == WaechterTests.AndereMin(2) &&
            RelayPolicyChannel.HoleAndereGeraete(WaechterTests.MitAndere("{\"sekunden\":120,\"geraete\":1,\"tag\":\"2026-11-03\"}"), Tag) == null &&
            RelayPolicyChannel.HoleAndereGeraete(WaechterTests.MitAndere("{\"sekunden\":-5,\"geraete\":1}"), Tag) == null &&
            RelayPolicyChannel.HoleAndereGeraete(WaechterTests.MitAndere("null"), Tag) == null);
        // Unbekannte Felder neben andereGeraete stoeren nicht:
        string mitUnbekannten = "{\"serverTime\":\"2026-11-04T14:00:00Z\",\"rulesVersion\":0," +
            "\"andereGeraete\":{\"sekunden\":120,\"geraete\":1,\"tag\":\"2026-11-04\"}," +
            "\"grenzwertGesetzt\":6300,\"eminentGesetzt\":true}";
        // The extra fields grenzwertGesetzt and eminentGesetzt must not prevent the andereGeraete
        // field from being read.
        Check("RelayPolicyChannel: andereGeraete neben unbekannten Protokollfeldern (grenzwertGesetzt/eminentGesetzt) bleibt lesbar",
            RelayPolicyChannel.HoleAndereGeraete(mitUnbekannten, Tag) == WaechterTests.AndereMin(2));
    }

    private static async Task TageszeitSeite()
    {
        // kind/status: Restzeit und genutzte Zeit mit der Spielzeit der anderen Geraete.
        var (systemA, kanalS, _, waechterS) = Neu(60, true);
        // A 60-minute budget minus 20 minutes from two other devices is expected to show as
        // restSekunden 2400 and genutztSekunden 1200 in the JSON.
        kanalS.Andere = AndereMin(20, geraete: 2);
        systemA.Starte(Spiel, 100, 2);
        waechterS.Tick();
        await using var seite = await WaechterSperrseite.StartenAsync(waechterS);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // The base URL is the child page URL with the trailing "kind" removed, so the status
        // endpoint is built from it.
        string basis = seite.KindUrl()[..^"kind".Length];
        using var statusDoc = JsonDocument.Parse(await http.GetStringAsync(basis + "kind/status"));
        var status = statusDoc.RootElement;
        // The check message includes at most the first 160 characters of the raw JSON, so a
        // failure stays readable.
        Check("Tageszeit Seite: kind/status meldet andereSekunden 1200, Restzeit 40 Min., genutzt 20 Min. " +
              $"({status.GetRawText()[..Math.Min(160, status.GetRawText().Length)]})",
            status.TryGetProperty("andereSekunden", out var andereProperty) &&
                andereProperty.GetInt64() == 1200 &&
                status.GetProperty("restSekunden").GetInt64() == 2400 &&
                status.GetProperty("genutztSekunden").GetInt64() == 1200);
    }

    // kind im Herzschlag-Status: das normalisierte Kinderkonto, ohne Domaene-Praefix; ist die Kennung
    // leer, fehlt das Feld ganz.
    private static async Task TageszeitKindImHerzschlag()
    {
        // All status runs share one temp root and are removed in the finally block. Each call uses
        // its own subfolder.
        var wurzel = Path.Combine(Path.GetTempPath(), "vv-tageszeit-kind-" + Guid.NewGuid().ToString("N")[..12]);
        try
        {
            // Account "Emil" is expected to become "emil". All other fields of the status,
            // including 300 s of own usage, must stay as they are.
            var eins = await HoleStatus("Emil", "a");
            Check($"Herzschlag: status.kind = normalisiertes Kinderkonto ('Emil' -> 'emil': {WaechterFaehigkeitenTests.Roh(eins, "kind")})",
                eins.TryGetProperty("kind", out var erstesKind) && erstesKind.ValueKind == JsonValueKind.String &&
                erstesKind.GetString() == "emil");
            Check("Herzschlag mit kind: eigene Nutzung und uebrige Felder unveraendert (nutzungTag, nutzungSekunden 300, regelVersion, waechter)",
                eins.GetProperty("nutzungTag").GetString() == "2026-11-04" &&
                eins.GetProperty("nutzungSekunden").GetInt64() == 300 &&
                eins.TryGetProperty("regelVersion", out _) &&
                eins.GetProperty("waechter").ValueKind == JsonValueKind.Object);

            // Only the part after the backslash is kept, lowercased, and the space becomes a
            // hyphen.
            var zwei = await HoleStatus(@"EMIL-PC\Max Mustermann", "b");
            Check("Herzschlag: Domaene\\Konto -> status.kind nur der Kontoteil ('max-mustermann')",
                zwei.TryGetProperty("kind", out var zweitesKind) && zweitesKind.GetString() == "max-mustermann");

            // A name with no ASCII characters normalizes to empty, and then the field must be
            // absent, not null or an empty string.
            var drei = await HoleStatus("ÄÖÜ", "c"); // normalisiert leer (kein ASCII-Zeichen)
            Check("Herzschlag: Kennung waere leer ('ÄÖÜ') -> Feld kind fehlt ganz (nicht null, nicht leer)",
                drei.ValueKind == JsonValueKind.Object && !drei.TryGetProperty("kind", out _) &&
                drei.GetProperty("nutzungSekunden").GetInt64() == 300);
        }
        finally { WaechterFaehigkeitenTests.Aufraeumen(wurzel); }

        // Creates a new StatusAbruf for each call, sharing the temp root, and returns the status
        // JSON after one cycle for the given account and subfolder.
        Task<JsonElement> HoleStatus(string konto, string unterordner) =>
            new StatusAbruf { wurzel = wurzel }.StatusNachZyklusAsync(konto, unterordner);
    }

    /// <summary>
    /// Starts from Regel(1, budget), clears Downtime unless bedtime is wanted, assigns the test
    /// game to the "Spiele" category and replaces the schedule with the given windows.
    /// </summary>
    private static ScreenTimePolicy ZeitplanRegel(int budget, bool schlafenszeit, params ScheduleWindow[] fenster)
    {
        var p = Regel(1, budget);
        if (!schlafenszeit)
        {
            p.School.Downtime = [];
        }

        p.AppCategories[Spiel] = "Spiele";
        p.School.Schedule = [.. fenster];
        return p;
    }

    /// <summary>
    /// A single tick after construction lets the watcher pick up the policy from the fake channel
    /// before the caller inspects it.
    /// </summary>
    private static (FakeSystem System, Waechter Waechter) UebersichtZu(string zeit, ScreenTimePolicy p)
    {
        var system = new FakeSystem { WallNow = L(zeit) };
        var waechter = new Waechter(system, new FakeChannel { Regel = new PolicyEnvelope(1, p) }, new FakeAnzeige(), null,
            new WaechterOptionen(true, "vv-testspiel-*.exe", "kind"));
        waechter.Tick();
        return (system, waechter);
    }

    /// <summary>
    /// Builds a named window on whole hours, from von:00 to bis:00, for the given categories.
    /// </summary>
    private static ScheduleWindow Fenster(string name, int von, int bis, params string[] kategorien) =>
        new(name, new TimeOnly(von, 0), new TimeOnly(bis, 0), [.. kategorien]);
}
