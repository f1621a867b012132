/*
 * Tests how the guard (Waechter) handles rule changes, a file-based policy channel's grant and
 * decision files, and named schedules. Every scenario reports through Check. Tests move a fake
 * wall clock and process list forward, call Tick for each measuring step, and then read the
 * ledger, grants, requests and status. File tests write regel.json, freigaben.json and
 * entscheidungen.json into a temp folder with a GUID name, then delete it in finally and ignore
 * IOException. Some tests build a second guard over the same WaechterStore with an offline
 * FakeChannel, to check what survives a restart.
 */
using System.Text.Json;

namespace FenvaRix;

public static partial class WaechterTests
{
    /// <summary>
    /// Checks that a newly accepted rule counts only time measured after the tick that accepts it.
    /// The checks expect each Takt step to add 5 seconds, and the step that ends at the accepting
    /// tick is still booked under the previous rule's category, always-allowed list and time zone.
    /// </summary>
    private static void Regelwechsel()
    {
        var (faked, channel, anzeige, waechter) = Neu(10);
        // The category goes straight into the live policy before the first tick, so the first
        // measured section is booked under "Spiele".
        channel.Regel.Policy.AppCategories[Spiel] = "Spiele";
        faked.Starte(Spiel, 100);
        // This first tick only starts measuring. The 5 seconds checked below come from the step
        // that follows it.
        waechter.Tick();
        var neueRegel = Regel(version: 2, budget: 10);
        neueRegel.AppCategories[Spiel] = "Unterhaltung";
        // Swapping the envelope to version 2 takes effect on the next tick, and that same tick
        // also books the 5 seconds since the previous one.
        channel.Regel = new PolicyEnvelope(2, neueRegel);
        faked.Vergehen(Waechter.Takt);
        waechter.Tick();
        Check("Regelwechsel kategorisiert letzten Messabschnitt nicht rueckwirkend um",
            waechter.Zustand.Ledger.UsedSeconds(Tag) == 5 &&
            waechter.Zustand.Ledger.CategorySeconds(Tag, "Spiele") == 5 &&
            waechter.Zustand.Ledger.CategorySeconds(Tag, "Unterhaltung") == 0);
        // One more step books its 5 seconds under the new category: "Unterhaltung" goes from 0 to
        // 5.
        faked.Vergehen(Waechter.Takt);
        waechter.Tick();
        Check("Neue Kategorie gilt fuer Messung ab Regelannahme",
            waechter.Zustand.Ledger.CategorySeconds(Tag, "Unterhaltung") == 5);
        // Version 3 marks Spiel as always allowed. The step that ends at acceptance still counts
        // normally: used time goes from 10 to 15 and "Unterhaltung" from 5 to 10.
        var neueAusnahme = Regel(version: 3, budget: 10);
        neueAusnahme.AlwaysAllowed.Add(Spiel);
        channel.Regel = new PolicyEnvelope(3, neueAusnahme);
        faked.Vergehen(Waechter.Takt);
        waechter.Tick();
        Check("Neue Immer-erlaubt-Regel loescht letzten normalen Messabschnitt nicht",
            waechter.Zustand.Ledger.UsedSeconds(Tag) == 15 && waechter.Zustand.Ledger.CategorySeconds(Tag, "Unterhaltung") == 10);
        // From here on, steps for the always-allowed game add nothing, so used time stays at 15.
        faked.Vergehen(Waechter.Takt);
        waechter.Tick();
        Check("Immer erlaubt zaehlt erst ab Regelannahme nicht mehr", waechter.Zustand.Ledger.UsedSeconds(Tag) == 15);

        // The second scenario starts five seconds before midnight in UTC. Downtime is cleared so
        // no downtime block disturbs the count.
        var (faked2, channel2, anzeige2, waechter2) = Neu(10, testmodus: true,
            s: new FakeSystem { WallNow = L("2026-11-04 23:59:55") });
        channel2.Regel.Policy.School.Downtime.Clear();
        channel2.Regel.Policy.TimeZoneId = "UTC";
        faked2.Starte(Spiel, 110);
        waechter2.Tick();
        // The same instant in Asia/Tokyo (UTC+9) already falls on the next calendar day.
        var tokio = Regel(version: 2, budget: 10);
        tokio.TimeZoneId = "Asia/Tokyo";
        tokio.School.Downtime.Clear();
        channel2.Regel = new PolicyEnvelope(2, tokio);
        faked2.Vergehen(Waechter.Takt);
        waechter2.Tick();
        // The last 5 seconds must land on Tag and none on the following day. This shows the
        // section was booked in the previous zone (UTC), not the newly accepted one.
        Check("Regelwechsel rechnet letzten Abschnitt in bisheriger Zeitzone ab",
            waechter2.Zustand.Ledger.UsedSeconds(Tag) == 5 &&
            waechter2.Zustand.Ledger.UsedSeconds(Tag.AddDays(1)) == 0);
    }

    /// <summary>
    /// Every malformed grant file must fail closed. The tick reports Offline, the running game is
    /// killed exactly once, and no grant is adopted, not even a valid entry that comes before the
    /// bad one. After that, the test checks that duplicates are merged, that ID conflicts reject a
    /// whole batch, and that the four valid grant kinds are still accepted.
    /// </summary>
    private static void FreigabeDatei()
    {
        var verzeichnis = Path.Combine(Path.GetTempPath(), "waechter-grant-review-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(verzeichnis);
            // Budget 0 means the game is blocked without a grant, so a missing grant shows up as a
            // kill.
            var regel = Regel(version: 1, budget: 0);
            var jetzt = L("2026-11-04 15:00");
            File.WriteAllText(Path.Combine(verzeichnis, "regel.json"),
                JsonSerializer.Serialize(regel, ScreenTimeJson.Options));
            // The reference grant adds 15 minutes. Each negative case below copies it with `with`
            // and changes one field, so any failure points to that field.
            var gueltig = ScreenTimeGrant.ExtraMinutes(regel, jetzt, 15, "Lorrevio");
            // 721 minutes is one past 12 hours. AllowUntil with Until 60 minutes out disagrees
            // with the copied Minutes of 15. The overflow cases set From to
            // DateTimeOffset.MaxValue or near it, where adding minutes overflows. The duplicate-ID
            // case reuses the reference ID with 60 minutes instead of 15.
            var negativeFristen = new (string Bezeichnung, string Dateiinhalt)[]
            {
                ("null statt Liste", "null"),
                ("Null-Eintrag nach gueltiger Freigabe", FreigabenJson(gueltig, null)),
                ("fehlende Felder", "[{}]"),
                ("fehlende ID", FreigabenJson(gueltig with { Id = null })),
                ("leere ID", FreigabenJson(gueltig with { Id = " " })),
                ("fehlender Autor", FreigabenJson(gueltig with { By = null })),
                ("fehlender Beginn", FreigabenJson(gueltig with { From = null })),
                ("unbekannte Art", FreigabenJson(gueltig with { Kind = (GrantKind)999 })),
                ("negative Minuten", FreigabenJson(gueltig with { Minutes = -1 })),
                ("mehr als 12 Stunden", FreigabenJson(gueltig with { Minutes = 721 })),
                ("Budget mit Ende", FreigabenJson(gueltig with { Until = jetzt.AddMinutes(15) })),
                ("Unbegrenzt mit Minuten", FreigabenJson(gueltig with { Kind = GrantKind.UnlimitedToday })),
                ("Zeitfreigabe ohne Ende", FreigabenJson(gueltig with { Kind = GrantKind.AllowUntil })),
                ("Zeitfreigabe mit falscher Dauer", FreigabenJson(gueltig with { Kind = GrantKind.AllowUntil, Until = jetzt.AddMinutes(60) })),
                ("Pause laenger als 24 Stunden",
                    FreigabenJson(ScreenTimeGrant.PauseUntil(jetzt, jetzt.AddHours(1), "Lorrevio") with { Until = jetzt.AddHours(25) })),
                ("Kinderminute mit falscher Dauer",
                    FreigabenJson(ScreenTimeGrant.OneMore(regel, jetzt) with { Until = jetzt.AddMinutes(2) })),
                ("widerspruechliche doppelte ID", FreigabenJson(gueltig, gueltig with { Minutes = 60 })),
                ("Zeitfreigabe Datumueberlauf",
                    FreigabenJson(gueltig, gueltig with
                    {
                        Kind = GrantKind.AllowUntil,
                        From = DateTimeOffset.MaxValue,
                        Until = DateTimeOffset.MaxValue
                    })),
                ("Kinderminute Datumueberlauf",
                    FreigabenJson(gueltig, gueltig with
                    {
                        Kind = GrantKind.OneMoreMinute,
                        Minutes = 1,
                        From = DateTimeOffset.MaxValue,
                        Until = DateTimeOffset.MaxValue
                    })),
                ("Zeitfreigabe Offset-Datumueberlauf",
                    FreigabenJson(gueltig with
                    {
                        Kind = GrantKind.AllowUntil,
                        From = new DateTimeOffset(9999, 12, 31, 23, 59, 59, TimeSpan.FromHours(14)),
                        Until = DateTimeOffset.MaxValue
                    }))
            };
            // Each case rewrites freigaben.json and builds a fresh FakeSystem and guard with a
            // null store, so no state carries over from the case before.
            foreach (var (bezeichnung, inhalt) in negativeFristen)
            {
                File.WriteAllText(Path.Combine(verzeichnis, "freigaben.json"), inhalt);
                var sys = new FakeSystem { WallNow = jetzt };
                var waechter = new Waechter(sys, new DateiPolicyChannel(verzeichnis),
                    new FakeAnzeige(), null, new WaechterOptionen(true, "vv-testspiel-*.exe", "kind"));
                sys.Starte(Spiel, 100);
                bool fail_close;
                // An exception from Tick counts as failure, so a malformed file must be rejected
                // rather than crash the guard. OutOfMemoryException is not caught.
                try
                {
                    fail_close = waechter.Tick().Offline && sys.Kills.Count == 1 &&
                                 waechter.Zustand.Freigaben.Count == 0;
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    fail_close = false;
                }
                Check("Freigabedatei atomar/offline statt Absturz oder Teilfreigabe: " + bezeichnung, fail_close);
            }
            // The same grant twice in one file must apply once. RestSekunden of 900 is 15 × 60 on
            // top of budget 0; applying it twice would give 1800.
            File.WriteAllText(Path.Combine(verzeichnis, "freigaben.json"), FreigabenJson(gueltig, gueltig));
            var systemDoppelt = new FakeSystem { WallNow = jetzt };
            var waechterDoppelt = new Waechter(systemDoppelt, new DateiPolicyChannel(verzeichnis),
                new FakeAnzeige(), null, new WaechterOptionen(true, "vv-testspiel-*.exe", "kind"));
            Check("Identische Freigaben im selben Dateipaket wirken nur einmal",
                !waechterDoppelt.Tick().Offline && waechterDoppelt.Zustand.Freigaben.Count == 1 &&
                waechterDoppelt.Status(Spiel).RestSekunden == 900);
            // This guard already holds the reference grant. The new file reuses its ID with 60
            // minutes, so the whole file is rejected. The "neu" grant, valid on its own, is not
            // adopted either, and the state stays exactly the earlier grant.
            File.WriteAllText(Path.Combine(verzeichnis, "freigaben.json"),
                FreigabenJson(gueltig with { Id = "neu" }, gueltig with { Minutes = 60 }));
            Check("Grant-ID-Konflikt mit frueherer Freigabe verwirft ganzes neues Dateipaket",
                waechterDoppelt.Tick().Offline &&
                waechterDoppelt.Zustand.Freigaben.SequenceEqual(new[] { gueltig }));

            // Each valid kind is written alone to the same guard. The check uses Contains because
            // grants from earlier rounds stay in state.
            foreach (var gute in new[]
            {
                ScreenTimeGrant.AllowFor(jetzt, 15, "Lorrevio"),
                ScreenTimeGrant.UnlimitedToday(regel, jetzt, "Lorrevio"),
                ScreenTimeGrant.PauseUntil(jetzt, jetzt.AddMinutes(30), "Lorrevio"),
                ScreenTimeGrant.OneMore(regel, jetzt)
            })
            {
                File.WriteAllText(Path.Combine(verzeichnis, "freigaben.json"), FreigabenJson(gute));
                Check("Gueltige Freigabe bleibt kompatibel: " + gute.Kind,
                    !waechterDoppelt.Tick().Offline && waechterDoppelt.Zustand.Freigaben.Contains(gute));
            }
        }
        finally { try { Directory.Delete(verzeichnis, true); } catch (IOException) { } }
    }

    /// <summary>
    /// A broken grant file must not block the decision file. Decisions are still applied, including
    /// the grant inside an approval, while the tick reports Offline. The loop repeats all checks
    /// for four kinds of broken content.
    /// </summary>
    private static void KanalTeilfehler()
    {
        var root = Path.Combine(Path.GetTempPath(), "waechter-teilkanal-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(root);
            var regel = Regel(version: 1, budget: 0);
            File.WriteAllText(Path.Combine(root, "regel.json"), JsonSerializer.Serialize(regel, ScreenTimeJson.Options));
            foreach (var defekt in new[] { "{kaputt", "null", "[null]", "[{}]" })
            {
                File.WriteAllText(Path.Combine(root, "freigaben.json"), defekt);
                // The decision file is reset to an empty list, so decisions from the previous
                // iteration are not read again.
                File.WriteAllText(Path.Combine(root, "entscheidungen.json"), "[]");
                var sys = new FakeSystem { WallNow = L("2026-11-04 15:00") };
                // Each iteration gets its own store in a new GUID subfolder, so the restart check
                // below sees only this iteration's state.
                var store = new WaechterStore(Path.Combine(root, Guid.NewGuid().ToString("N")));
                var waechter = new Waechter(sys, new DateiPolicyChannel(root), new FakeAnzeige(), store,
                    new WaechterOptionen(true, "vv-testspiel-*.exe", "kind"));
                void Entscheide(ScreenTimeRequest r, RequestStatus status, ScreenTimeGrant? g) => SchreibeEntscheidung(root, sys.WallNow, r, status, g);
                waechter.Tick();
                var abgelehnt = waechter.MehrZeitBitten(Spiel, "Bitte antworten trotz defekter Freigabedatei");
                Entscheide(abgelehnt, RequestStatus.Denied, null);
                Check("Teilkanal: Ablehnung trotz defekter Freigaben " + defekt,
                    waechter.Tick().Offline && abgelehnt.Status == RequestStatus.Denied &&
                    !waechter.Status(Spiel).AnfrageOffen && waechter.Status(Spiel).Gesperrt &&
                    waechter.Zustand.Freigaben.Count == 0);
                var neueAnfrage = waechter.MehrZeitBitten(Spiel, "Neuer Versuch");
                var freigabe = ScreenTimeGrant.ExtraMinutes(regel, sys.WallNow, 15, "Lorrevio");
                // 1440 minutes is beyond the 12-hour limit tested above. The request must stay
                // Pending with no grant, so validation is no looser while the grant file is
                // broken.
                Entscheide(neueAnfrage, RequestStatus.Approved, freigabe with { Minutes = 1440 });
                Check("Teilkanal: defekte Freigaben lockern Entscheidungsvalidierung nicht " + defekt,
                    waechter.Tick().Offline && neueAnfrage.Status == RequestStatus.Pending &&
                    waechter.Status(Spiel).Gesperrt && waechter.Zustand.Freigaben.Count == 0);
                // Overwriting with a valid approval and starting the game again must release it:
                // no kill, and the grant is exactly the one from the decision.
                Entscheide(neueAnfrage, RequestStatus.Approved, freigabe);
                sys.Starte(Spiel, 801);
                Check("Teilkanal: Genehmigung wirkt trotz defekter Freigaben " + defekt,
                    waechter.Tick().Offline && neueAnfrage.Status == RequestStatus.Approved &&
                    neueAnfrage.GrantId == freigabe.Id && !waechter.Status(Spiel).Gesperrt &&
                    sys.Kills.Count == 0 && waechter.Zustand.Freigaben.SequenceEqual(new[] { freigabe }));
                // This tick reads the same decision file again, and the grant must still appear
                // only once.
                waechter.Tick();
                Check("Teilkanal: Wiederholung verdoppelt Freigabe nicht " + defekt,
                    waechter.Zustand.Freigaben.SequenceEqual(new[] { freigabe }));
                // The restart uses the same store behind an offline channel. The approval and its
                // GrantId must come back together with the grant.
                var offlineNeustart = new Waechter(sys, new FakeChannel { Offline = true },
                    new FakeAnzeige(), store, new WaechterOptionen(true, "vv-testspiel-*.exe", "kind"));
                offlineNeustart.Tick();
                Check("Teilkanal: Entscheidung und Freigabe gemeinsam neustartfest " + defekt,
                    offlineNeustart.Zustand.Anfragen.Get(neueAnfrage.Id)?.Status == RequestStatus.Approved &&
                    offlineNeustart.Zustand.Anfragen.Get(neueAnfrage.Id)?.GrantId == freigabe.Id &&
                    !offlineNeustart.Status(Spiel).Gesperrt &&
                    offlineNeustart.Zustand.Freigaben.SequenceEqual(new[] { freigabe }));
                // Once freigaben.json is repaired to an empty list, the guard is online again. The
                // grant it adopted from the decision is kept even though the file does not list
                // it.
                File.WriteAllText(Path.Combine(root, "freigaben.json"), "[]");
                Check("Teilkanal: nach Dateikorrektur wieder online ohne Freigabeverlust " + defekt,
                    !waechter.Tick().Offline && neueAnfrage.Status == RequestStatus.Approved &&
                    waechter.Zustand.Freigaben.SequenceEqual(new[] { freigabe }));
            }
        }
        finally { try { Directory.Delete(root, true); } catch (IOException) { } }
    }

    /// <summary>
    /// A schedule window from 14:00 to 15:06 allows "Spiele". Starting at 15:00 leaves 6 minutes in
    /// the window, while the 120-minute budget would leave 114. The schedule must win, with
    /// warnings, a one-more-minute override, a parent grant via file, and an offline restart after
    /// that grant has expired.
    /// </summary>
    private static void Zeitplaene()
    {
        // TMPDIR is used only when it is set and is a fully qualified path. Otherwise the system
        // temp path is used.
        var tmp = Environment.GetEnvironmentVariable("TMPDIR");
        var ordner = Path.Combine(tmp is { Length: > 0 } && Path.IsPathFullyQualified(tmp) ? tmp : Path.GetTempPath(),
            "waechter-zeitplan-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new WaechterStore(ordner);
            // The channel folder sits inside the store folder, so the single Delete in finally
            // removes both.
            var kanalOrdner = Path.Combine(ordner, "kanal");
            Directory.CreateDirectory(kanalOrdner);
            var kanal = new DateiPolicyChannel(kanalOrdner);
            var beispiel = Regel(version: 4, budget: 120);
            beispiel.AppCategories[Spiel] = "Spiele";
            beispiel.School.Schedule =
            [
                new ScheduleWindow("Nach der Schule", new TimeOnly(14, 0), new TimeOnly(15, 6), ["Spiele"])
            ];
            File.WriteAllText(Path.Combine(kanalOrdner, "regel.json"),
                JsonSerializer.Serialize(beispiel, ScreenTimeJson.Options));
            var sys = new FakeSystem { WallNow = L("2026-11-04 15:00") };
            var anzeige = new FakeAnzeige();
            var waechter = new Waechter(sys, kanal, anzeige, store,
                new WaechterOptionen(true, "vv-testspiel-*.exe", "kind"));
            sys.Starte(Spiel, 100);
            waechter.Tick();
            // The first tick must adopt the plan and confirm version 4 by writing
            // bestaetigung.json into the channel folder.
            Check("Benannter Plan über Datei-Kanal empfangen und Version 4 bestätigt",
                waechter.Zustand.Regel?.School.Schedule.Single().Name == "Nach der Schule" &&
                JsonDocument.Parse(File.ReadAllText(Path.Combine(kanalOrdner, "bestaetigung.json")))
                    .RootElement.GetProperty("version").GetInt32() == 4);
            // After 5 minutes it is 15:05, one minute before the window ends. By then the 5-minute
            // and 1-minute warnings must each have fired once, with no kill yet.
            Lauf(sys, waechter, TimeSpan.FromMinutes(5));
            Check("Zeitplan-Ende: 5-/1-Minuten-Warnungen je einmal, Spiel noch offen",
                sys.Kills.Count == 0 && anzeige.Warnungen.Count(x => x.Warnung == UsageWarning.FiveMinutes) == 1 &&
                anzeige.Warnungen.Count(x => x.Warnung == UsageWarning.OneMinute) == 1);
            // At 15:06 the window ends and the game is killed with reason Schedule.
            Lauf(sys, waechter, TimeSpan.FromMinutes(1));
            Check("Zeitplan-Ende setzt Sperre durch, obwohl 114 Budgetminuten bleiben",
                sys.Kills.Count == 1 && anzeige.Sperren.Single().Grund == BlockReason.Schedule &&
                waechter.Status(Spiel).Grund == BlockReason.Schedule);
            Check("Zeitplan-Sperre bietet Noch eine Minute", waechter.NochEineMinute(Spiel));
            // The game is restarted under the one-more-minute override. It survives 55 seconds and
            // is killed again after 5 more, 60 seconds in total.
            sys.Starte(Spiel, 101);
            Lauf(sys, waechter, TimeSpan.FromSeconds(55));
            Check("Noch eine Minute übersteuert Zeitplan vorübergehend",
                sys.Kills.Count == 1 && sys.Liste.Count == 1);
            Lauf(sys, waechter, TimeSpan.FromSeconds(5));
            Check("Nach der Minute greift der Zeitplan erneut", sys.Kills.Count == 2);
            var anfrage = waechter.MehrZeitBitten(Spiel, "Noch fertig spielen");
            // A separate ScreenTimeRequests plays the parent side and produces the grant. The
            // guard learns of it only through freigaben.json.
            var anfragen = new ScreenTimeRequests { Items = [anfrage] };
            var freigabe = anfragen.Approve(anfrage.Id, ApprovalOption.Minutes15, "Lorrevio",
                beispiel, sys.WallNow);
            // A request made because of a schedule block must become a time-limited AllowUntil
            // grant, not extra budget minutes.
            Check("Mehr-Zeit-Anfrage wegen Zeitplan erzeugt befristete Freigabe statt zusätzliches Budget",
                anfrage.Reason == BlockReason.Schedule && freigabe.Kind == GrantKind.AllowUntil);
            File.WriteAllText(Path.Combine(kanalOrdner, "freigaben.json"),
                JsonSerializer.Serialize(new[] { freigabe }, ScreenTimeJson.Options));
            sys.Starte(Spiel, 102);
            waechter.Tick();
            Lauf(sys, waechter, TimeSpan.FromSeconds(5));
            Check("Elternfreigabe über Datei-Kanal lässt das Spiel wieder zu",
                sys.Kills.Count == 2 && sys.Liste.Count == 1);

            // The restart is 16 minutes later, past the 15-minute AllowUntil grant. Monotonic
            // starts again at 1 second, and a new store reads the same folder.
            var offlineSys = new FakeSystem
            {
                WallNow = sys.WallNow.AddMinutes(16),
                Monotonic = TimeSpan.FromSeconds(1)
            };
            var offlineKanal = new FakeChannel { Offline = true };
            var offlineAnzeige = new FakeAnzeige();
            var offline = new Waechter(offlineSys, offlineKanal, offlineAnzeige, new WaechterStore(ordner),
                new WaechterOptionen(true, "vv-testspiel-*.exe", "kind"));
            offlineSys.Starte(Spiel, 103);
            var restart = offline.Tick();
            // While offline, the stored version 4 plan must still block the game with reason
            // Schedule.
            Check("Offline-Neustart behält Zeitplan und beendet Spiel nach abgelaufener Freigabe",
                restart.Offline && offline.Zustand.RegelVersion == 4 && offlineSys.Kills.Count == 1 &&
                offlineAnzeige.Sperren.Single().Grund == BlockReason.Schedule);
            // Version 5 has a window whose start equals its end and no categories. The guard must
            // keep version 4 and confirm nothing.
            var kaputt = Regel(version: 5, budget: 10);
            kaputt.School.Schedule = [new ScheduleWindow("Kaputt", new TimeOnly(8, 0), new TimeOnly(8, 0), [])];
            offlineKanal.Offline = false;
            offlineKanal.Regel = new PolicyEnvelope(5, kaputt);
            offline.Tick();
            Check("Ungültiger neuer Zeitplan ersetzt offline bestätigten Plan nicht",
                offline.Zustand.RegelVersion == 4 && offlineKanal.Bestaetigt.Count == 0);
        }
        finally { try { Directory.Delete(ordner, true); } catch (IOException) { } }
    }

    /// <summary>
    /// Checks the decision round trip through entscheidungen.json. A denial closes the request, an
    /// approval links its grant, and broken or contradictory files keep state that was already
    /// accepted.
    /// </summary>
    private static void EntscheidungsKanal()
    {
        var tmp = Environment.GetEnvironmentVariable("TMPDIR");
        var ordner = Path.Combine(tmp is { Length: > 0 } && Path.IsPathFullyQualified(tmp) ? tmp : Path.GetTempPath(),
            "waechter-entscheidungen-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new WaechterStore(Path.Combine(ordner, "zustand"));
            var dir = Path.Combine(ordner, "kanal");
            Directory.CreateDirectory(dir);
            var regel = Regel(1, 0);
            File.WriteAllText(Path.Combine(dir, "regel.json"), JsonSerializer.Serialize(regel, ScreenTimeJson.Options));
            var kanal = new DateiPolicyChannel(dir);
            var sys = new FakeSystem { WallNow = L("2026-11-04 15:00") };
            var waechter = new Waechter(sys, kanal, new FakeAnzeige(), store,
                new WaechterOptionen(true, "vv-testspiel-*.exe", "kind"));
            waechter.Tick();
            var anfrage = waechter.MehrZeitBitten(Spiel, "Bitte mehr Zeit");
            void Entscheide(ScreenTimeRequest r, RequestStatus status, ScreenTimeGrant? g) => SchreibeEntscheidung(dir, sys.WallNow, r, status, g);
            // The Entscheide helper records "Lorrevio" as the decider and the current wall time as
            // the decision time; the check relies on both.
            Entscheide(anfrage, RequestStatus.Denied, null);
            // This tick reads the denial written just above.
            waechter.Tick();
            Check("Datei-Rueckkanal: Ablehnung beendet die offene Anfrage ohne Freigabe",
                anfrage.Status == RequestStatus.Denied && anfrage.DecidedBy == "Lorrevio" &&
                anfrage.DecidedAt == sys.WallNow && !waechter.Status(Spiel).AnfrageOffen &&
                waechter.Status(Spiel).Gesperrt && waechter.Zustand.Freigaben.Count == 0);
            // Status serialized with the shared JSON options must expose "anfrageStatus" as
            // "Denied", so the lock page shows the denial.
            Check("Sperrseitenstatus liefert die Ablehnung statt endlos Anfrage offen",
                JsonSerializer.SerializeToElement(waechter.Status(Spiel), ScreenTimeJson.Options)
                    .TryGetProperty("anfrageStatus", out var status) &&
                status.GetString() == "Denied");
            var neu = waechter.MehrZeitBitten(Spiel, "Neuer Versuch");
            Check("Nach Ablehnung ist eine neue Anfrage mit neuer ID moeglich", neu.Id != anfrage.Id);
            var grant = ScreenTimeGrant.ExtraMinutes(regel, sys.WallNow, 15, "Lorrevio");
            // The second tick reads the same approval file again. The check counts the grant
            // exactly once.
            Entscheide(neu, RequestStatus.Approved, grant);
            sys.Starte(Spiel, 800);
            waechter.Tick();
            waechter.Tick();
            Check("Datei-Rueckkanal: Genehmigung verknuepft GrantId und laesst Test-App frei",
                neu.Status == RequestStatus.Approved && neu.GrantId == grant.Id && sys.Kills.Count == 0 &&
                !waechter.Status(Spiel).AnfrageOffen && !waechter.Status(Spiel).Gesperrt &&
                waechter.Zustand.Freigaben.Count(x => x == grant) == 1);

            // An unparsable file reports offline but keeps the accepted approval and grant.
            File.WriteAllText(Path.Combine(dir, "entscheidungen.json"), "{kaputt");
            Check("Defekte Entscheidungsdatei meldet offline und behaelt angenommene Freigabe",
                waechter.Tick().Offline && neu.Status == RequestStatus.Approved &&
                !waechter.Status(Spiel).Gesperrt && waechter.Zustand.Freigaben.Count == 1);
            File.WriteAllText(Path.Combine(dir, "entscheidungen.json"), "null");
            Check("Null statt Entscheidungsliste meldet offline ohne Zustandsverlust",
                waechter.Tick().Offline && neu.GrantId == grant.Id);
            // A later denial for a request that is already approved must be ignored.
            Entscheide(neu, RequestStatus.Denied, null);
            waechter.Tick();
            Check("Widerspruechliche Datei-Antwort nach Genehmigung ignoriert",
                neu.Status == RequestStatus.Approved && neu.GrantId == grant.Id);

            // A new guard over the same "zustand" folder with an offline channel checks that the
            // decision and the grant were persisted together.
            var offlineKanal = new FakeChannel { Offline = true };
            var offline = new Waechter(sys, offlineKanal, new FakeAnzeige(),
                new WaechterStore(Path.Combine(ordner, "zustand")), new WaechterOptionen(true, "vv-testspiel-*.exe", "kind"));
            offline.Tick();
            Check("Entscheidung und Freigabe ueberleben Offline-Neustart gemeinsam",
                offline.Zustand.Anfragen.Get(neu.Id)?.Status == RequestStatus.Approved &&
                offline.Zustand.Anfragen.Get(neu.Id)?.GrantId == grant.Id &&
                !offline.Status(Spiel).AnfrageOffen && !offline.Status(Spiel).Gesperrt &&
                offline.Zustand.Freigaben.Count(x => x == grant) == 1);
        }
        finally { try { Directory.Delete(ordner, true); } catch (IOException) { } }
    }
}
