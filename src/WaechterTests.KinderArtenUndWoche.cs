using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace FenvaRix;

public static partial class WaechterTests
{
    // Kindansicht - die Arten in der Uebersicht (alle Zustaende an einer Art) und unter
    // /status.arten am echten Endpunkt.
    private static async Task KinderArtenImWaechter()
    {
        // Mittwoch 15:30 - die Art gerade nicht erlaubt, Zeitplantag (Lernzeit).
        var regel = ZeitplanRegel(120, true,
            Fenster("Lernzeit", 15, 16, "Lernen"), Fenster("Freizeit", 16, 20, "Spiele", "Lernen"));
        // The category limit is set as well, so at 15:30 the schedule has to win over the limit.
        // The row must read "nicht-erlaubt", not "erlaubt-limit".
        regel.School.CategoryMinutes["Spiele"] = 60; // Art-Limit auch angelegt
        // 2026-11-04 is a Wednesday, which makes it a school-schedule day, and 15:30 falls inside
        // the Lernzeit window.
        var (clock, waechter) = UebersichtZu("2026-11-04 15:30", regel);

        var arten = waechter.Uebersicht().Arten;
        Check("Uebersicht 15:30 (Lernzeit): Arten Lernen erlaubt, Spiele gerade nicht erlaubt (wieder ab 16:00) - wie die Sperre fuer ein Spiel ("
              + string.Join(",", arten?.Select(x => x.Name + ":" + x.Zustand) ?? Array.Empty<string>()) + ")",
              arten is { Count: 2 } && arten[0] is { Name: "Lernen", Zustand: "erlaubt" } &&
              arten[1] is { Name: "Spiele", Zustand: "nicht-erlaubt" } &&
              arten[1].WiederFrei is { Text: "16:00" } &&
              waechter.Status(Spiel) is { Gesperrt: true } sp && sp.Grund == BlockReason.Schedule);

        // spaeter in der Freizeit (17:00): Spiele hat 60 Min Restzeit
        clock.Vergehen(TimeSpan.FromMinutes(90));
        // The view only changes after a Tick, so the clock alone does not move it. 15:30 + 90 min
        // = 17:00, inside Freizeit. No play time has been used yet, so the rest is the full 60 min
        // = 3600 s.
        waechter.Tick();
        arten = waechter.Uebersicht().Arten;
        Check("Uebersicht 17:00 (Freizeit): Spiele erlaubt mit 60 Min Restzeit, das Spiel ist auch wirklich frei",
              arten is { Count: 2 } && arten[0] is { Name: "Lernen", Zustand: "erlaubt" } &&
              arten[1] is { Name: "Spiele", Zustand: "erlaubt-limit" } && arten[1].RestSekunden == 3600 &&
              waechter.Status(Spiel) is { Gesperrt: false });

        // Schlafenszeit: alle Arten gesperrt, Gesamtgrund Schlafenszeit
        clock.Vergehen(TimeSpan.FromHours(5));
        // 17:00 + 5 h = 22:00. The test expects this to be inside the rule's bedtime.
        waechter.Tick();
        var downtime = waechter.Uebersicht();
        Check("Uebersicht 22:00 (Schlafenszeit): alle Arten gesperrt, Gesamtgrund Schlafenszeit",
              downtime is { Gesperrt: true, Grund: BlockReason.Downtime } &&
              downtime.Arten is { Count: 2 } ta && ta[0] is { Zustand: "gesperrt" } && ta[1] is { Zustand: "gesperrt" });

        // ohne Zeitplan und ohne Arten-Limits: keine Art-Zeilen
        var ohneArten = Neu(600, true).Item4;
        Check("Uebersicht ohne Art-Regeln (Regel ohne Zeitplan und Art-Limit): keine Art-Zeilen",
              ohneArten.Tick() is not null && ohneArten.Uebersicht().Arten is { Count: 0 });

        // am echten Endpunkt /status
        await using var seite = await WaechterSperrseite.StartenAsync(
            UebersichtZu("2026-11-04 15:30", regel).Waechter);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        using var doc = JsonDocument.Parse(await http.GetStringAsync(seite.KindUrl() + "/status"));
        var root = doc.RootElement;
        // If "arten" is missing or not an array, a default JsonElement stands in. Its ValueKind is
        // Undefined, so the check fails instead of throwing.
        var arr = root.TryGetProperty("arten", out var a) && a.ValueKind == JsonValueKind.Array ? a : default;
        Check("kind/status: arten mit name, zustand, restSekunden, wiederFrei (Spiele: nicht-erlaubt, wiederFrei.text 16:00)",
              arr.ValueKind == JsonValueKind.Array && arr.GetArrayLength() == 2 &&
              arr[1].GetProperty("name").GetString() == "Spiele" &&
              arr[1].GetProperty("zustand").GetString() == "nicht-erlaubt" &&
              arr[1].GetProperty("wiederFrei").GetProperty("text").GetString() == "16:00" &&
              arr[0].TryGetProperty("restSekunden", out _));
    }

    // Die Wochenuebersicht im Waechter - der echte Endpunkt /status und der Waechter-Bereich.
    private static async Task KinderWocheImWaechter()
    {
        // Mittwoch 04.11. 12:00 - ein Wochentagsplan, Sonderplan fuer den Freitag
        var regel = ZeitplanRegel(120, true,
            Fenster("Freizeit", 16, 20, "Spiele"));
        var overrides = regel.ScheduleOverrides;
        // 2026-11-06 is the Friday. In a week that starts on Wednesday it sits at index 2, the
        // entry checked for Sonderplan.
        overrides[new DateOnly(2026, 11, 6)] =
        [
            Fenster("Ausflug", 10, 12, "Spiele"),
        ];
        var waechter = KindWaechter(new FakeSystem { WallNow = L("2026-11-04 12:00") }, regel, "testkind");
        // Today's day keeps its single Freizeit window, because the special plan only replaces the
        // Friday.
        var woche = waechter.Bereich().Woche;
        Check("Bereich: Wochenplan mit 7 Tagen ab heute (Mittwoch 04.11.), Freitag Sonderplan ("
              + woche?.Count + ")",
              woche is { Count: 7 } &&
              woche[0] is { Datum: "2026-11-04", Heute: true, Tagestyp: "Schultag", LimitMinuten: 120 } &&
              woche[2] is { Sonderplan: true } &&
              woche[0].Fenster.Count == 1 && woche[0].Fenster[0].Name == "Freizeit" &&
              woche[0].Schlafenszeit.Count == 1);

        // ohne Zeitplan-Regel: keine Woche (der Block entfaellt)
        var ohne = new Waechter(new FakeSystem { WallNow = L("2026-11-04 12:00") }, new FakeChannel(),
            new FakeAnzeige(), null, new WaechterOptionen(Testmodus: true, "vv-testspiel-*.exe", "kind"));
        // Without a rule the week must come back empty, not null. The Tick runs first so that no
        // default plan is invented.
        ohne.Tick();
        Check("Bereich ohne Regel: Wochenplan leer (nichts erfunden)",
              ohne.Bereich().Woche is { Count: 0 });

        // am echten Endpunkt /status
        await using var seite = await WaechterSperrseite.StartenAsync(waechter);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        using var doc = JsonDocument.Parse(await http.GetStringAsync(seite.KindUrl() + "/status"));
        var root = doc.RootElement;
        Check("kind/status: woche mit 7 Tagen und den Feldern datum, wochentag, kurz, heute, tagestyp, "
              + "limitMinuten, sonderplan, zeitplan, fenster, schlafenszeit, zeitumstellung",
              root.TryGetProperty("woche", out var wo) && wo.ValueKind == JsonValueKind.Array &&
              wo.GetArrayLength() == 7 &&
              HatAlle(wo[0], "datum", "wochentag", "kurz", "heute", "tagestyp", "limitMinuten",
                     "sonderplan", "zeitplan", "fenster", "schlafenszeit", "zeitumstellung") &&
              wo[0].GetProperty("heute").GetBoolean() &&
              wo[0].GetProperty("wochentag").GetString() == "Mittwoch" &&
              wo[0].GetProperty("fenster")[0] is var fe &&
              HatAlle(fe, "name", "von", "bis", "ueberMitternacht", "arten", "erlaubt") &&
              wo[0].GetProperty("schlafenszeit")[0] is var sz &&
              HatAlle(sz, "von", "bis", "ueberMitternacht"));
    }

    // Kinder-Fenster: Spiel und Browser sofort beenden, die Sperrseite je Programm einmal
    // (30 s Abstand, neuer Start je PID).
    private static void KinderFenster()
    {
        var clock = new FakeSystem { WallNow = L("2026-11-04 15:00") };
        var anzeige = new FakeAnzeige();
        // Test mode is off (brave.exe counts too) and the rule comes straight from the channel. The test expects the
        // budget to be used up within 90 s.
        var waechter = new Waechter(clock, new FakeChannel { Regel = new PolicyEnvelope(1, Regel(1, 1)) },
            anzeige, null, new WaechterOptionen(Testmodus: false, null, "kind"));
        clock.Starte("brave.exe", 300);
        clock.Starte(EchtesSpiel, 301);

        // 90 Sekunden: das Tageslimit des Spiels ist um -> beide Programme sofort beendet
        Lauf(clock, waechter, TimeSpan.FromSeconds(90));
        Check("Kinder-Fenster: Tageslimit um -> Spiel und Browser beendet, Sperrseite je Programm einmal",
              clock.Kills.Contains(EchtesSpiel) && clock.Kills.Contains("brave.exe") &&
              anzeige.Sperren.Count == 2 && anzeige.Sperren.All(x => x.Grund == BlockReason.Budget));

        // neuer Start (neue PID) 30 s spaeter wieder in der Ueberwachung: erneut beendet,
        // Sperrseite wieder (der volle Abstand liegt zwischen beiden Meldungen)
        clock.Vergehen(Waechter.AnzeigeAbstand);
        // A full AnzeigeAbstand has passed since the last page, and PID 302 counts as a new start.
        // Both are needed for a third page.
        clock.Starte("brave.exe", 302);
        waechter.Tick();
        Check("Kinder-Fenster: erneuter Start (neue PID) nach 30 s wird beendet und bringt die "
              + "Sperrseite wieder",
              clock.Kills.Count(k => k == "brave.exe") == 2 && anzeige.Sperren.Count == 3 &&
              anzeige.Sperren[2].App == "brave.exe");

        // weitere 10 s spaeter (unter dem 30-s-Abstand): beendet wird wieder, aber kein
        // zweites Fenster (Mehrfachklicks stapeln nicht)
        clock.Vergehen(TimeSpan.FromSeconds(10));
        // Only 10 s have passed since the last page, so the kill must still happen but the page
        // must not.
        clock.Starte("brave.exe", 303);
        waechter.Tick();
        Check("Kinder-Fenster: noch ein Start 10 s spaeter wird beendet, aber ohne neue Sperrseite "
              + "(Mehrfachklicks stapeln nicht)",
              clock.Kills.Count(k => k == "brave.exe") == 3 && anzeige.Sperren.Count == 3);

        // 5 s spaeter ein anderes Programm: ein NEU gesperrtes Programm bekommt die
        // Sperrseite sofort
        clock.Vergehen(TimeSpan.FromSeconds(5));
        // The last page was only 15 s ago, yet this program gets one at once. The interval counts
        // per program, not for the guard as a whole.
        clock.Starte("notepad.exe", 304);
        waechter.Tick();
        Check("Kinder-Fenster: ein NEU gesperrtes Programm zeigt die Sperrseite sofort",
              anzeige.Sperren.Count == 4 && anzeige.Sperren[3].App == "notepad.exe");

        // Tageslimit um: die Windows-Teile der Sitzung laufen weiter; echte Programme
        // daneben wie gehabt
        int killsVorher = clock.Kills.Count;
        // These PIDs start at 400 so they never clash with the earlier ones, 300 to 304.
        int naechstePid = 400;
        // "DllHost.exe" and "TeamViewer.exe" repeat lower-case names. Name matching must ignore
        // case, or these would be killed.
        foreach (var winProzess in new[]
        {
            "defendersessionhelper.exe", "shellhost.exe", "dllhost.exe", "taskhostw.exe",
            "backgroundtaskhost.exe", "securityhealthsystray.exe", "smartscreen.exe", "consent.exe",
            "credentialuibroker.exe", "systemsettingsbroker.exe", "werfault.exe", "crossdeviceresume.exe",
            // weitere Microsoft-Helfer und die Bildschirmtastatur mit ihrem Helfer
            "DllHost.exe", "securityhealthhost.exe", "widgets.exe", "widgetservice.exe",
            "useroobebroker.exe", "tabtip.exe", "dashost.exe",
            // die Fernwartung (TeamViewer) darf nicht beendet werden
            "teamviewer.exe", "tv_w32.exe", "tv_x64.exe", "TeamViewer.exe",
        })
        {
            clock.Starte(winProzess, naechstePid++);
        }
        clock.Vergehen(TimeSpan.FromSeconds(5));
        waechter.Tick();
        // A second tick after a full interval makes sure no page shows up late for these processes
        // either.
        clock.Vergehen(Waechter.AnzeigeAbstand);
        waechter.Tick();
        Check("Tageslimit um: Windows-Teile der Sitzung werden nicht beendet und loesen keine "
              + "Sperrseite aus",
              clock.Kills.Count == killsVorher && anzeige.Sperren.Count == 4);
        // This reuses the counter so the game gets a fresh PID and counts as a new start.
        clock.Starte(EchtesSpiel, naechstePid++);
        clock.Vergehen(TimeSpan.FromSeconds(5));
        waechter.Tick();
        Check("... ein echtes Programm daneben wird weiterhin beendet", clock.Kills.Count == killsVorher + 1);

        // ohne neuen Start: keine Sperrseite nachliefern
        anzeige.Sperren.RemoveRange(4, anzeige.Sperren.Count - 4);
        // Two full intervals pass, longer than any pause between pages, while nothing blocked is
        // running.
        clock.Vergehen(Waechter.AnzeigeAbstand + Waechter.AnzeigeAbstand);
        waechter.Tick();
        Check("Kinder-Fenster: laeuft nichts Gesperrtes, kommt keine Sperrseite", anzeige.Sperren.Count == 4);
    }

    /// <summary>
    /// Test helper that shows a plan strip as "von-bis:art" pairs. A null strip prints as "null",
    /// not as an empty string.
    /// </summary>
    private static string LeisteText(IReadOnlyList<KindPlanAbschnitt>? l) => l is null ? "null"
        : string.Join(" ", l.Select(a => a.Von + "-" + a.Bis + ":" + a.Art));
}
