/*
 * Exercises the tray-area status end to end, in the order the sections appear. It covers the pure
 * text for every lock state, the round trip of a state through a serialized service answer, and
 * agreement between the guard's state and its child overview. It also covers the tray icon wrapper
 * and its per-tick driver, both running against fakes. Text checks compare Infobereich.Text with
 * expected strings and the 127-character cap, and pipe checks build an answer with Aktion,
 * serialize it with ScreenTimeJson.Options and read it back with AusAntwort. The symbol checks
 * share one mutable clock value, uhr, read through a lambda, so later blocks depend on the
 * advances made earlier.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace FenvaRix;

public static partial class WaechterTests
{
    /// <summary>
    /// The sections are not independent: uhr, meldungen, symbole, infobereich and unerwartet carry
    /// over from one block to the next, so reordering blocks changes which clock value and which
    /// recorded calls a check sees.
    /// </summary>
    private static void InfobereichSymbolTests()
    {
        // ---------------- Infobereich: die reine Anzeige, alle Zustaende ----------------
        // 04.11.2026 ist ein Mittwoch.
        var texte = new (string Fall, InfobereichStand Stand, string Erwartet)[]
        {
            ("viel Zeit", Frei(5100), "FamilyGuard - noch 1 Std 25 Min"),
            ("genau 1 Std", Frei(3600), "FamilyGuard - noch 1 Std"),
            ("wenig Zeit", Frei(240), "FamilyGuard - noch 4 Min"),
            ("gerundet wie Kinder-Seite (90 s = 2 Min)", Frei(90), "FamilyGuard - noch 2 Min"),
            ("unter einer halben Minute", Frei(20), "FamilyGuard - noch weniger als 1 Min"),
            ("gesperrt Tagesbudget", Gesperrt(BlockReason.Budget, null), "FamilyGuard - gerade gesperrt (Tageszeit aufgebraucht)"),
            ("gesperrt Schlafenszeit mit Endzeit", Gesperrt(BlockReason.Downtime, "07:00"), "FamilyGuard - gesperrt, wieder ab 07:00 (Schlafenszeit)"),
            ("gesperrt Schlafenszeit ohne Endzeit", Gesperrt(BlockReason.Downtime, null), "FamilyGuard - gerade gesperrt (Schlafenszeit)"),
            ("Auszeit der Eltern mit Endzeit", Gesperrt(BlockReason.Paused, "18:30"), "FamilyGuard - gesperrt, wieder ab 18:30 (Auszeit von deinen Eltern)"),
            ("Tageslimit aufgebraucht, wieder ab morgen", Gesperrt(BlockReason.Budget, "morgen 07:00"), "FamilyGuard - gesperrt, wieder ab morgen 07:00 (Tageszeit aufgebraucht)"),
            ("Zeitplan, wieder ab heute", Gesperrt(BlockReason.Schedule, "16:00"), "FamilyGuard - gesperrt, wieder ab 16:00 (jetzt keine Bildschirmzeit)"),
            ("Schlafenszeit abends, wieder ab morgen", Gesperrt(BlockReason.Downtime, "morgen 07:00"), "FamilyGuard - gesperrt, wieder ab morgen 07:00 (Schlafenszeit)"),
            ("Wochentag (2-6 Tage)", Gesperrt(BlockReason.Paused, "Montag 07:00"), "FamilyGuard - gesperrt, wieder ab Montag 07:00 (Auszeit von deinen Eltern)"),
            ("Wochentag mit Datum (ab einer Woche), laengster Grund", Gesperrt(BlockReason.Category, "Donnerstag, 12.11. 07:00"), "FamilyGuard - gesperrt, wieder ab Donnerstag, 12.11. 07:00 (Zeit für diese Programme aufgebraucht)"),
            ("Zeitangabe ausserhalb der Form (übermorgen)", Gesperrt(BlockReason.Budget, "übermorgen 07:00"), "FamilyGuard - gerade gesperrt (Tageszeit aufgebraucht)"),
            ("Zeitplan", Gesperrt(BlockReason.Schedule, null), "FamilyGuard - gerade gesperrt (jetzt keine Bildschirmzeit)"),
            ("kein Tageslimit", new InfobereichStand(true, false, BlockReason.None, 30000, true, null), "FamilyGuard - heute kein Zeitlimit"),
            ("keine Regel", new InfobereichStand(false, false, BlockReason.None, 0, false, null), "FamilyGuard - noch keine Zeitregel"),
            ("Dienst nicht erreichbar", null!, "FamilyGuard - keine Verbindung zum Wächter"),
        };
        // A case passes only if the text matches exactly and also stays within 127 characters, so
        // every expected string doubles as a length check.
        foreach (var fall in texte)
        {
            // The last case passes a null Stand, so Text must accept null and render it as the
            // no-connection text rather than throwing.
            string text = Infobereich.Text(fall.Stand);
            Check($"Infobereich Text '{fall.Fall}' = \"{fall.Erwartet}\" (ist \"{text}\")",
                text == fall.Erwartet && text.Length <= 127);
        }
        // Any 300-character input must come back at exactly 127 characters, with the ellipsis
        // counted as the last of them.
        string lang = Infobereich.Begrenzen(new string('x', 300));
        // The limit is 127 because the tooltip buffer holds 128 characters including the
        // terminating character.
        Check("Infobereich Laengengrenze: hoechstens 127 Zeichen (Shell_NotifyIcon szTip 128 inkl. Endzeichen), gekuerzt mit …",
            lang.Length == 127 && lang.EndsWith('…'));
        Check("Infobereich Laengengrenze: kurzer Text bleibt unveraendert", Infobereich.Begrenzen("FamilyGuard - noch 4 Min") == "FamilyGuard - noch 4 Min");
        // Eine Endzeit, die nicht HH:mm ist, wird gar nicht angezeigt.
        string langeEndzeit = Infobereich.Text(Gesperrt(BlockReason.Downtime, new string('9', 500)));
        // Five hundred nines do not match any accepted end-time form, so the generic downtime text
        // is expected instead of a truncated one.
        Check("Infobereich: Endzeit ausserhalb HH:mm wird nicht angezeigt (Text bleibt kurz)",
            langeEndzeit == "FamilyGuard - gerade gesperrt (Schlafenszeit)");
        // long.MaxValue must not yield an overlong text. A negative rest of -5 falls into the same
        // branch as 20 s, namely less than one minute.
        Check("Infobereich: auch riesige Restzeit bleibt <= 127 Zeichen",
            Infobereich.Text(Frei(long.MaxValue)).Length <= 127
            && Infobereich.Text(Frei(-5)) == "FamilyGuard - noch weniger als 1 Min");

        // ---------------- Infobereich: die Antwort je Marker ist die Quelle der Wahrheit ----------------
        // Beide Seiten werden ohne Pipe geprueft: Marker der Antwort -> Stand -> Text (Helfer) und
        // Takt -> Text (Dienst/Sitzung).
        foreach (var stand in new[]
        {
            Frei(5100), Gesperrt(BlockReason.Downtime, "07:00"), Gesperrt(BlockReason.Budget, null),
            new InfobereichStand(true, false, BlockReason.None, 9, true, null),
            new InfobereichStand(false, false, BlockReason.None, 0, false, null),
            Gesperrt(BlockReason.Budget, "morgen 07:00"), Gesperrt(BlockReason.Schedule, "Freitag 16:00"),
            Gesperrt(BlockReason.Paused, "Mittwoch, 18.11. 07:00"),
        })
        {
            // Wraps the single action from Aktion(stand) into a successful answer with no error
            // text, then serializes it exactly as it would travel over the pipe.
            string json = JsonSerializer.Serialize(new DienstAntwort(true, null, new List<HelferAktion>
            {
                Infobereich.Aktion(stand),
            }), ScreenTimeJson.Options);
            // Parsing the deserialized answer must give back a state equal to the original under
            // ==, including Bis strings such as 'Freitag 16:00' and 'Mittwoch, 18.11. 07:00'.
            InfobereichStand? erhalten = Infobereich.AusAntwort(JsonSerializer.Deserialize<DienstAntwort>(json, ScreenTimeJson.Options));
            Check($"Infobereich Pipe-Rundreise: {Infobereich.Text(stand)}",
                erhalten == stand);
        }
        // Four inputs give no state: a null answer, a rejected answer, an accepted answer with no
        // actions, and an action whose marker 'unbekannt' is not recognized. Text turns each of
        // them into the no-connection message.
        Check("Infobereich Pipe: abgelehnte/leere/fremde Antwort -> kein Stand (= keine Verbindung)",
            Infobereich.AusAntwort(null) is null
            && Infobereich.AusAntwort(new DienstAntwort(false, "x", new())) is null
            && Infobereich.AusAntwort(new DienstAntwort(true, null, new())) is null
            && Infobereich.AusAntwort(new DienstAntwort(true, null, new List<HelferAktion>
            {
                new("infobereich", "", 5, null, 0, "unbekannt", null),
            })) is null);
        // Eine Endzeit, die nicht HH:mm ist, wird bei der Annahme verworfen.
        Check("Infobereich Pipe: Endzeit muss HH:mm sein",
            Infobereich.AusAntwort(new DienstAntwort(true, null, new List<HelferAktion>
            {
                new("infobereich", "7 Uhr", 0, null, 0, "gesperrt:Downtime", null),
            }))?.Bis is null);
        // Each rejected value differs from an accepted form in one detail: '7 Uhr' instead of
        // 07:00, a word other than 'morgen' or a weekday, hour 24, day 32, 'morgen' combined with
        // a date, or a leading or trailing space. Only the exact 'morgen 07:00' survives as Bis.
        Check("Infobereich Pipe: Endzeit nur in der Form von ZeitAusblick ('morgen 07:00', 'Montag 07:00', "
            + "'Mittwoch, 11.11. 07:00'), sonst keine",
            new[] { "morgen 7 Uhr", "übermorgen 07:00", "Montag 24:00", "Mittwoch, 32.11. 07:00",
                "morgen, 11.11. 07:00", " 07:00", "07:00 " }
                .All(b => Infobereich.AusAntwort(new DienstAntwort(true, null, new List<HelferAktion>
                {
                    new("infobereich", b, 0, null, 0, "gesperrt:Budget", null),
                }))?.Bis is null)
            && Infobereich.AusAntwort(new DienstAntwort(true, null, new List<HelferAktion>
            {
                new("infobereich", "morgen 07:00", 0, null, 0, "gesperrt:Budget", null),
            }))?.Bis == "morgen 07:00");

        // The request must carry only the question name, with Prozesse null, so that asking for
        // the tray state is not confused with a process report.
        Check("Infobereich Anfrage: reine Frage ohne Prozessliste (aelterer Dienst lehnt ab statt zu verbuchen)",
            Infobereich.Anfrage() is { Frage: "infobereich", Prozesse: null });

        // ---------------- Infobereich: derselbe Stand wie Kinder-Seite und Office-Panel ----------------
        var standUhr = new FakeSystem { WallNow = L("2026-11-04 15:00") };
        // Later checks treat the budget of this policy as ten minutes. Two minutes of play leave a
        // positive rest, and nine more use it up.
        var standDienst = new Waechter(standUhr, new FakeChannel { Regel = new PolicyEnvelope(1, Regel(1, 10)) },
            new FakeAnzeige(), null, new WaechterOptionen(false, null, "kind"));
        // A running game with pid 300 is what makes the following Lauf calls count as used time.
        standUhr.Starte(EchtesSpiel, pid: 300);
        Lauf(standUhr, standDienst, TimeSpan.FromMinutes(2));
        KindUebersicht uebersicht = standDienst.Uebersicht();
        // Both values are read at the same fake moment, so the tray state and the overview must
        // report the same remaining seconds.
        InfobereichStand startStand = standDienst.InfobereichStand();
        Check($"Infobereich Stand = Uebersicht: Restzeit {startStand.RestSekunden} s = {uebersicht.RestSekunden} s, "
            + $"frei, mit Limit", startStand is { Regel: true, Gesperrt: false, OhneLimit: false }
            && startStand.RestSekunden == uebersicht.RestSekunden && uebersicht.RestSekunden > 0);
        // The Dauer(480) check ties the label to the numbers: ten minutes minus two leaves 480 s,
        // which renders as '8 Min'.
        Check("Infobereich Stand: Text nach 2 von 10 Min = \"" + Infobereich.Text(startStand) + "\"",
            Infobereich.Text(startStand) == "FamilyGuard - noch " + Infobereich.Dauer(uebersicht.RestSekunden)
            && Infobereich.Dauer(480) == "8 Min");
        // Tageslimit aufgebraucht -> gesperrt, wieder ab morgen 07:00 (Budget hat Vorrang).
        Lauf(standUhr, standDienst, TimeSpan.FromMinutes(9));
        // After 2 + 9 = 11 minutes the ten-minute budget is exceeded. The state must then name
        // Budget and carry the same 'morgen 07:00' that the overview shows under WiederFrei.
        startStand = standDienst.InfobereichStand();
        Check("Infobereich Stand: Tagesbudget um -> gesperrt (Budget), wieder ab 'morgen 07:00' wie die "
            + $"Kinder-Uebersicht ({startStand.Bis}, {standDienst.Uebersicht().WiederFrei?.Text})",
            startStand is { Gesperrt: true, Grund: BlockReason.Budget, Bis: "morgen 07:00" }
            && standDienst.Uebersicht().WiederFrei?.Text == "morgen 07:00"
            && Infobereich.Text(startStand) == "FamilyGuard - gesperrt, wieder ab morgen 07:00 (Tageszeit aufgebraucht)");
        // Schlafenszeit 21:00-07:00: abends -> morgen; fruehmorgens (Fenster vom Vortag) -> heute.
        foreach (var (wann, was0, erwartet) in new[]
        {
            ("2026-11-04 21:30", "abends", "morgen 07:00"),
            ("2026-11-05 06:00", "frueh morgens (Fenster vom Vortag)", "07:00"),
        })
        {
            // A fresh clock and service per case keep used time from the earlier block out of this
            // one. A single Tick is enough to evaluate the downtime window.
            var zeit = new FakeSystem { WallNow = L(wann) };
            var dienst = new Waechter(zeit, new FakeChannel { Regel = new PolicyEnvelope(1, Regel(1, 10)) },
                new FakeAnzeige(), null, new WaechterOptionen(false, null, "kind"));
            dienst.Tick();
            InfobereichStand stand = dienst.InfobereichStand();
            Check($"Infobereich Stand: Schlafenszeit 21:00-07:00 {was0} -> gesperrt, wieder ab {erwartet} "
                + $"({stand.Bis})",
                stand is { Gesperrt: true, Grund: BlockReason.Downtime } && stand.Bis == erwartet
                && Infobereich.Text(stand) == "FamilyGuard - gesperrt, wieder ab " + erwartet + " (Schlafenszeit)");
        }
        // Auszeit der Eltern: die Endzeit kommt so wie im Office-Panel aus der Freigabe ("16:30").
        var auszeitUhr = new FakeSystem { WallNow = L("2026-11-04 15:00") };
        var auszeitKanal = new FakeChannel { Regel = new PolicyEnvelope(1, Regel(1, 10)) };
        // The grant runs from 15:00 to 16:30 on the same day, so Bis must be the bare '16:30' with
        // no day prefix.
        auszeitKanal.Freigaben.Add(ScreenTimeGrant.PauseUntil(L("2026-11-04 15:00"), L("2026-11-04 16:30"), "Mama"));
        var auszeitDienst = new Waechter(auszeitUhr, auszeitKanal, new FakeAnzeige(), null,
            new WaechterOptionen(false, null, "kind"));
        auszeitDienst.Tick();
        InfobereichStand auszeitStand = auszeitDienst.InfobereichStand();
        Check("Infobereich Stand: Auszeit der Eltern bis 16:30 -> gesperrt bis 16:30",
            auszeitStand is { Gesperrt: true, Grund: BlockReason.Paused, Bis: "16:30" });
        // Regel ohne Tageslimit -> "heute kein Zeitlimit" (nicht "noch weniger als 1 Min").
        var ohneUhr = new FakeSystem { WallNow = L("2026-11-04 15:00") };
        ScreenTimePolicy regelOhne = Regel(1, 10);
        // With the budget cleared on the School part of the policy, the expected text is 'heute
        // kein Zeitlimit' rather than a near-zero rest.
        regelOhne.School.BudgetMinutes = null;
        var ohneLimit = new Waechter(ohneUhr, new FakeChannel { Regel = new PolicyEnvelope(1, regelOhne) }, new FakeAnzeige(),
            null, new WaechterOptionen(false, null, "kind"));
        ohneLimit.Tick();
        Check("Infobereich Stand: Regel ohne Tageslimit -> 'heute kein Zeitlimit'",
            Infobereich.Text(ohneLimit.InfobereichStand()) == "FamilyGuard - heute kein Zeitlimit");
        // Fail closed: noch keine Regel -> "noch keine Zeitregel".
        var ohneRegelUhr = new FakeSystem { WallNow = L("2026-11-04 15:00") };
        // A channel with no Regel set means no policy has arrived yet. The expected text reports
        // that no time rule exists.
        var ohneRegel = new Waechter(ohneRegelUhr, new FakeChannel(), new FakeAnzeige(),
            null, new WaechterOptionen(false, null, "kind"));
        ohneRegel.Tick();
        Check("Infobereich Stand: noch keine Regel -> 'noch keine Zeitregel'",
            Infobereich.Text(ohneRegel.InfobereichStand()) == "FamilyGuard - noch keine Zeitregel");

        // ---------------- Infobereich: Symbol -- anmelden genau einmal, nur bei Aenderung setzen ----------------
        TimeSpan uhr = TimeSpan.FromHours(1);
        // meldungen collects log lines from the symbol and the tick driver across all later
        // blocks.
        var meldungen = new List<string>();
        // symbole collects the launch arguments passed when a click or menu entry opens a page.
        var symbole = new List<string>();
        var shell = new FakeInfobereich();
        // The clock is passed as a lambda over uhr, so every later uhr += moves this symbol's time
        // as well.
        var infobereich = new InfobereichSymbol(shell, () => uhr, meldungen.Add, symbole.Add);
        // Three identical calls must reach the shell only once, as a registration, because an
        // unchanged text is not set again.
        infobereich.Zeigen("FamilyGuard - noch 4 Min");
        infobereich.Zeigen("FamilyGuard - noch 4 Min");
        infobereich.Zeigen("FamilyGuard - noch 4 Min");
        Check("Infobereich Symbol: erstes Zeigen meldet an, gleicher Text danach setzt NICHTS (kein Flackern)",
            shell.Aufrufe.SequenceEqual(new[] { "anmelden:FamilyGuard - noch 4 Min" }) && infobereich.Angemeldet);
        infobereich.Zeigen("FamilyGuard - noch 3 Min");
        Check("Infobereich Symbol: geaenderter Text wird genau einmal gesetzt",
            shell.Aufrufe.Count == 2 && shell.Aufrufe[1] == "text:FamilyGuard - noch 3 Min");
        // TaskleisteNeu registers again at once, using the last shown text ('noch 3 Min'), without
        // waiting for a new Zeigen.
        infobereich.TaskleisteNeu();
        Check("Infobereich Symbol: nach TaskbarCreated (Explorer-Neustart) sofort neu angemeldet mit dem aktuellen Text",
            shell.Aufrufe.Count == 3 && shell.Aufrufe[2] == "anmelden:FamilyGuard - noch 3 Min" && infobereich.Angemeldet);
        // The text update fails, so the icon counts as gone. The following Zeigen with the same
        // text must then register rather than being skipped as unchanged.
        shell.TextOk = false;
        infobereich.Zeigen("FamilyGuard - noch 2 Min");
        shell.TextOk = true;
        infobereich.Zeigen("FamilyGuard - noch 2 Min");
        Check("Infobereich Symbol: Setzen scheitert (Symbol weg) -> naechster Takt meldet neu an",
            shell.Aufrufe[^2] == "text:FamilyGuard - noch 2 Min" && shell.Aufrufe[^1] == "anmelden:FamilyGuard - noch 2 Min"
            && infobereich.Angemeldet);

        // ---------------- Infobereich: Fehlerbehandlung und Backoff ----------------
        var defekt = new FakeInfobereich { Wirft = new Win32Exception(5) };
        // Every shell call on this fake throws Win32Exception(5), so each step below runs against
        // a failing shell.
        var hart = new InfobereichSymbol(defekt, () => uhr, meldungen.Add, symbole.Add);
        Exception? unerwartet = null;
        try
        {
            // Ten shows at one unchanged clock value. Besides not throwing, this checks that
            // repeated failures stay contained.
            for (int n = 0; n < 10; n++)
            {
                hart.Zeigen("FamilyGuard - noch " + n + " Min");
            }

            hart.TaskleisteNeu();
            // Switching to a non-Win32 exception checks that other exception types are also
            // contained, including during Entfernen.
            defekt.Wirft = new InvalidOperationException("x"); // kein Win32-Fehler mehr
            hart.Zeigen("a");
            hart.Entfernen(endgueltig: false); // kann scheitern, bleibt intern
        }
        catch (Exception f) when (f is not OutOfMemoryException)
        {
            // Any exception other than OutOfMemoryException that escapes the symbol is kept here
            // and makes the check below fail.
            unerwartet = f;
        }
        Check("Infobereich Symbol: Fehler der Shell-Schnittstelle werfen nie nach aussen (" + (unerwartet?.GetType().Name ?? "keine") + ")",
            unerwartet is null);

        // A new symbol over the same broken shell, with calls and log lines cleared, so the counts
        // below start at zero.
        var voll = new InfobereichSymbol(defekt, () => uhr, meldungen.Add, symbole.Add);
        defekt.Aufrufe.Clear();
        meldungen.Clear();
        for (int n = 0; n < 10; n++)
        {
            // Each show is one Takt later, yet the shell sees only three calls. Attempts after the
            // third failure are suppressed until Pause has passed, and at most three log lines
            // result.
            uhr += Waechter.Takt;
            voll.Zeigen("FamilyGuard - noch " + n + " Min");
        }

        Check("Infobereich Symbol: nach 3 Fehlern still aufgegeben "
            + $"(keine weiteren Aufrufe, wenige Protokollzeilen: {meldungen.Count})",
            defekt.Aufrufe.Count == 3
            && meldungen.Count is > 0 and <= 3);
        // Nach der Pause wird es noch einmal versucht (kein dauerhafter Ausfall).
        defekt.Wirft = null;
        // Advancing by Pause ends the suppression. With the shell now working, the next Zeigen
        // registers again.
        uhr += InfobereichSymbol.Pause;
        voll.Zeigen("FamilyGuard - noch 1 Min");
        Check("Infobereich Symbol: nach der Pause neuer Versuch, gelingt -> angemeldet",
            voll.Angemeldet && defekt.Aufrufe[^1] == "anmelden:FamilyGuard - noch 1 Min");
        // TaskbarCreated hebt die Pause auf: Explorer ist wieder da -> sofort neu anmelden.
        var explorer = new InfobereichSymbol(defekt, () => uhr, meldungen.Add, symbole.Add);
        defekt.Wirft = new InvalidOperationException("Explorer fehlt");
        // Three failures put this symbol into the pause, just as they did for 'voll'.
        for (int n = 0; n < 3; n++)
        {
            explorer.Zeigen("FamilyGuard - noch " + n + " Min");
        }
        defekt.Wirft = null;
        // TaskbarCreated lifts the pause immediately, without any clock advance.
        explorer.TaskleisteNeu();
        Check("Infobereich Symbol: waehrend der Pause kommt TaskbarCreated -> sofort neu angemeldet (Explorer ist wieder da)",
            explorer.Angemeldet);
        // After final removal, neither Zeigen nor TaskleisteNeu may add shell calls. The last call
        // recorded before them must be the removal itself.
        explorer.Entfernen(endgueltig: true);
        int vorher = defekt.Aufrufe.Count;
        explorer.Zeigen("FamilyGuard - noch 9 Min");
        explorer.TaskleisteNeu();
        Check("Infobereich Symbol: beim Beenden entfernt, danach nie wieder angemeldet",
            defekt.Aufrufe[vorher - 1] == "entfernen" && defekt.Aufrufe.Count == vorher && !explorer.Angemeldet);

        // ---------------- Infobereich: Klicks auf die voll funktionsfaehige Kinder-Seite ----------------
        // Linksklick oder Doppelklick oeffnet "--bildschirmzeit"; scheitert der
        // Start, darf der Nachrichtenabruf des Symbols nicht abbrechen.
        symbole.Clear();
        // This reuses the first symbol at whatever uhr value the backoff blocks left. Only the
        // first click opens the page.
        infobereich.Ereignis(InfobereichEreignis.Linksklick);
        // A double click at the same clock value falls within KlickAbstand of the left click and
        // opens nothing more.
        infobereich.Ereignis(InfobereichEreignis.Doppelklick); // unmittelbar: zaehlt wie derselbe Klick
        infobereich.Ereignis(InfobereichEreignis.Linksklick);
        Check("Infobereich Klick: Linksklick oeffnet die Kinder-Uebersicht (--bildschirmzeit), Doppelklick direkt danach nicht doppelt",
            symbole.SequenceEqual(new[] { "--bildschirmzeit" }));
        // Advancing by exactly KlickAbstand is enough for the next double click to open the page
        // again.
        uhr += InfobereichSymbol.KlickAbstand;
        infobereich.Ereignis(InfobereichEreignis.Doppelklick); // nach der Frist: oeffnet wieder
        // The website entry opens at the same clock value as the preceding double click. The time
        // entry is only issued after another KlickAbstand, and together they give the four
        // expected launches.
        infobereich.Ereignis(InfobereichEreignis.MenueWebsite);
        uhr += InfobereichSymbol.KlickAbstand;
        infobereich.Ereignis(InfobereichEreignis.MenueMeineZeit);
        Check("Infobereich Klick: Doppelklick spaeter oeffnet wieder; Menue 'Website anfragen' -> --website-anfragen, "
            + "'Meine Zeit anzeigen' -> --bildschirmzeit",
            symbole.SequenceEqual(new[] { "--bildschirmzeit", "--bildschirmzeit", "--website-anfragen", "--bildschirmzeit" }));
        // The menu has exactly two entries, and none may contain 'Beenden' in any casing, so the
        // tray offers no way to quit.
        Check("Infobereich Menue: genau 'Meine Zeit anzeigen' und 'Website anfragen', kein 'Beenden'",
            Infobereich.Menue.SequenceEqual(new[] { "Meine Zeit anzeigen", "Website anfragen" })
            && !Infobereich.Menue.Any(m => m.Contains("Beenden", StringComparison.OrdinalIgnoreCase)));
        // The launcher throws Win32Exception(2), so the click handler must contain a failed start.
        var defektStart = new InfobereichSymbol(shell, () => uhr, meldungen.Add,
            _ => throw new Win32Exception(2));
        unerwartet = null;
        try
        {
            defektStart.Ereignis(InfobereichEreignis.Linksklick);
        }
        catch (Exception f) when (f is not OutOfMemoryException)
        {
            unerwartet = f;
        }
        Check("Infobereich Klick: Start der Uebersicht scheitert -> keine Ausnahme nach aussen",
            unerwartet is null);

        // ---------------- Infobereich: Takt (Dienst erreichbar / nicht erreichbar) ----------------
        // Bei "erreichbar" wird "infobereich" gefragt und der Text gesetzt; bei "nicht erreichbar" sofort
        // "keine Verbindung" (ohne zweite Pipe-Frage = keine Verzoegerung des Helfers); eine Antwort einer
        // fremden Sitzung entfernt das Symbol. Kein Fehler darf nach aussen dringen.
        var takte = new List<string>();
        // verborgen counts calls to the hide callback, which the check after the rejected answer
        // expects to happen exactly once.
        int verborgen = 0;
        // The fake connection's lambda reads antwort when asked, so reassigning it below changes
        // what later ticks receive.
        DienstAntwort antwort = new(true, null, new List<HelferAktion> { Infobereich.Aktion(Frei(5100)) });
        var verbindung = new FakeVerbindung(_ => antwort);
        var symboltakt = new InfobereichTakt(verbindung, takte.Add, () => verborgen++, meldungen.Add);
        // A result flagged reachable must trigger exactly one 'infobereich' question, and the text
        // comes from the answer: 5100 s renders as 1 Std 25 Min.
        symboltakt.Nach(new HelferTaktErgebnis(true, System.Array.Empty<string>()));
        Check("Infobereich Takt: Dienst erreichbar -> Frage 'infobereich', Text aus dem Stand",
            verbindung.Gefragt.Count == 1 && verbindung.Gefragt[0].Frage == "infobereich"
            && takte.SequenceEqual(new[] { "FamilyGuard - noch 1 Std 25 Min" }));
        // An unreachable result must not ask again: the question count stays at 1 while the
        // no-connection text is shown.
        symboltakt.Nach(new HelferTaktErgebnis(false, System.Array.Empty<string>()));
        Check("Infobereich Takt: Dienst nicht erreichbar -> 'keine Verbindung', ohne zweite Pipe-Frage "
            + "(keine Verzoegerung des Helfers)",
            verbindung.Gefragt.Count == 1 && takte[^1] == "FamilyGuard - keine Verbindung zum Wächter");
        // A rejected answer must hide the symbol once and add no text, so takte stays at two
        // entries.
        antwort = new(false, "Sitzung gehoert nicht zum Kinderkonto", new());
        symboltakt.Nach(new HelferTaktErgebnis(true, System.Array.Empty<string>()));
        Check("Infobereich Takt: Sitzung gehoert nicht zum Kinderkonto -> Symbol weg, kein Text",
            verborgen == 1 && takte.Count == 2);
        // Dienst/Pipe/Symbol werfen auch im Takt nie (Fehler nur protokollieren):
        var defekter = new InfobereichTakt(
            new FakeVerbindung(_ => throw new IOException("Pipe")),
            _ => throw new InvalidOperationException("Anzeige"),
            () => throw new InvalidOperationException("weg"),
            _ => throw new IOException("Protokoll"));
        unerwartet = null;
        try
        {
            // Both paths run with every dependency throwing, including the log callback itself, so
            // not even failure logging may let an exception escape.
            defekter.Nach(new HelferTaktErgebnis(true, System.Array.Empty<string>()));
            defekter.Nach(new HelferTaktErgebnis(false, System.Array.Empty<string>()));
        }
        catch (Exception f) when (f is not OutOfMemoryException)
        {
            unerwartet = f;
        }
        Check("Infobereich Takt: Fehler von Pipe, Anzeige und Protokoll werfen nie (" + (unerwartet?.GetType().Name ?? "keine") + ")",
            unerwartet is null);
    }
}
