using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// Tests des Waechters — alles gegen simulierte System-, Kanal- und Anzeige-Fakes, nie
/// mit echten API-Aufrufen.
/// </summary>
public static partial class WaechterTests
{
    /// <summary>
    /// Das <see cref="Infobereich"/> sagt "gesperrt, wieder ab ...",
    /// wenn die Kinder-Uebersicht einen konkreten Wiederfrei-Zeitpunkt kennt — beide
    /// Gruende: Zeitplan (12:00 zwischen den Fenstern) und Bildschirmzeit (Tageslimit
    /// aufgebraucht, inkl. Sperrseite-Datum am naechsten Tag).
    /// </summary>
    private static void InfobereichAusblick()
    {
        // Zeitplan: 12:00 (Fenster 07-08 und 16-20) -> naechstes Fenster 16:00.
        var plan = ZeitplanRegel(600, true,
            Fenster("Morgen", 7, 8, "Spiele"), Fenster("Freizeit", 16, 20, "Spiele"));
        var zwischen = UebersichtZu("2026-11-04 12:00", plan).Waechter;
        var stand = zwischen.InfobereichStand();
        var uebersicht = zwischen.Uebersicht();
        // Bis is compared as text with the overview, so both must format the time the same way
        // ("16:00", not a date).
        Check($"Infobereich: Zeitplan 12:00 zwischen den Fenstern -> Tooltip 'wieder ab 16:00' wie die " +
              $"Kinder-Uebersicht ({stand.Bis} / {uebersicht.WiederFrei?.Text})",
            stand is { Gesperrt: true, Grund: BlockReason.Schedule, Bis: "16:00" }
            && uebersicht.WiederFrei?.Text == stand.Bis
            && Infobereich.Text(stand) == "FamilyGuard - gesperrt, wieder ab 16:00 (jetzt keine Bildschirmzeit)");

        // Zeitplan: 20:30 nach dem letzten Fenster -> morgen 07:00.
        var nachLetztem = UebersichtZu("2026-11-04 20:30", plan).Waechter;
        var stand2 = nachLetztem.InfobereichStand();
        // After the last window the next release is the first window of the next day, shown with
        // "morgen".
        Check($"Infobereich: Zeitplan 20:30 nach dem letzten Fenster -> 'wieder ab morgen 07:00' wie die " +
              $"Kinder-Uebersicht ({stand2.Bis})",
            stand2.Bis == "morgen 07:00"
            && nachLetztem.Uebersicht().WiederFrei?.Text == "morgen 07:00"
            && Infobereich.Text(stand2) == "FamilyGuard - gesperrt, wieder ab morgen 07:00 (jetzt keine Bildschirmzeit)");

        // Bildschirmzeit: 1 Min erlaubt, 1,5 Min gespielt -> Tageszeit aufgebraucht, und
        // der Zeitpunkt (morgen 07:00) steht im Tooltip wie im Zeitplan-Fall.
        var (bsSys, _, _, bsWaechter) = Neu(budget: 1);
        bsSys.Starte(Spiel);
        // The first tick sees the started game before time is run forward, so the run is counted
        // from here.
        bsWaechter.Tick();
        // 90 s against a 1-minute limit runs 30 s past the limit, so the limit is used up whatever
        // the tick step.
        Lauf(bsSys, bsWaechter, TimeSpan.FromSeconds(90));               // ~1,5 Min gezaehlt
        var bsStand = bsWaechter.InfobereichStand();
        var bsUebersicht = bsWaechter.Uebersicht();
        var bsStatus = bsWaechter.Status(Spiel);
        // Tooltip, child overview and block page must all give the same text. The block page says
        // "morgen 07:00" because the limit is used up for today.
        Check($"Infobereich: Tageslimit aufgebraucht -> Tooltip, Kinder-Uebersicht und Sperrseite dieselbe Angabe " +
              $"'morgen 07:00' ({bsStand.Bis} / {bsUebersicht.WiederFrei?.Text} / {bsStatus.WiederFrei?.Text})",
            bsStand is { Gesperrt: true, Grund: BlockReason.Budget, Bis: "morgen 07:00" }
            && bsUebersicht.WiederFrei?.Text == bsStand.Bis
            && bsStatus.WiederFrei?.Text == bsStand.Bis
            && Infobereich.Text(bsStand) == "FamilyGuard - gesperrt, wieder ab morgen 07:00 (Tageszeit aufgebraucht)");

        // Kein Limit an keinem naechsten Tag + gesperrt -> der Tooltip bleibt bei
        // "gerade gesperrt" (keine Uhrzeit ohne Quelle).
        var sys0 = new FakeSystem { WallNow = L("2026-11-04 15:00") };
        // Limit 0 with no filter pattern means no later day gives a release time, so Bis must stay
        // null rather than show an invented time.
        var ohneLimit = new Waechter(sys0, new FakeChannel { Regel = new(1, Regel(1, 0)) }, new FakeAnzeige(),
            null, new WaechterOptionen(false, null, "kind"));
        ohneLimit.Tick();
        var stand3 = ohneLimit.InfobereichStand();
        Check($"Infobereich: naechste erlaubte Zeit unbekannt (Limit 0 an allen Tagen) -> keine Uhrzeit, wie die " +
              $"Kinder-Uebersicht ({stand3.Bis}, {ohneLimit.Uebersicht().WiederFrei})",
            stand3 is { Gesperrt: true, Grund: BlockReason.Budget, Bis: null }
            && ohneLimit.Uebersicht().WiederFrei is { Bekannt: false }
            && Infobereich.Text(stand3) == "FamilyGuard - gerade gesperrt (Tageszeit aufgebraucht)");

        // --- Restzeit mit anderen Geraeten + Zeitpunkt, wenn diese den Rest aufzehren ---
        // Limit 10, 5 Min auf anderen Geraeten, 2 Min hier -> 3 Min Rest.
        var (andereSys, andereChannel, _, andereWaechter) = Neu(budget: 10);
        // Set before the first tick so the other-device minutes are included from the start.
        andereChannel.Andere = AndereMin(5);
        andereSys.Starte(Spiel);
        andereWaechter.Tick();
        Lauf(andereSys, andereWaechter, TimeSpan.FromMinutes(2));
        var andereStand = andereWaechter.InfobereichStand();
        var andereUebersicht = andereWaechter.Uebersicht();
        // Expected rest is 10 - 5 - 2 = 3 min = 180 s. The 175..185 range allows for tick
        // granularity, while the tooltip must still round to "noch 3 Min".
        Check($"Infobereich: Restzeit mit anderen Geraeten (Limit 10, andere 5, eigene 2 Min) = 3 Min wie die " +
              $"Kinder-Uebersicht ({andereStand.RestSekunden} s / {andereUebersicht.RestSekunden} s, " +
              $"'{Infobereich.Text(andereStand)}')",
            andereStand.RestSekunden == andereUebersicht.RestSekunden
            && andereUebersicht.AndereSekunden == 300
            && andereStand.RestSekunden is >= 175 and <= 185
            && Infobereich.Text(andereStand) == "FamilyGuard - noch 3 Min");
        // Anderes Geraet nimmt mehr (9 Min) -> Rest 0, Tooltip gesperrt + morgen 07:00.
        andereChannel.Andere = AndereMin(9);
        // Re-tick so the raised other-device total is read: 10 - 9 - 2 would go below zero, so the
        // remaining time is 0 and the block reason is Budget.
        andereWaechter.Tick();
        andereStand = andereWaechter.InfobereichStand();
        Check("Infobereich: andere Geraete verbrauchen den Rest -> Tooltip gesperrt (Tageszeit aufgebraucht), " +
              $"wieder ab morgen 07:00 ('{Infobereich.Text(andereStand)}')",
            andereStand is { Gesperrt: true, Grund: BlockReason.Budget, Bis: "morgen 07:00" }
            && andereWaechter.Uebersicht().WiederFrei?.Text == "morgen 07:00"
            && Infobereich.Text(andereStand) == "FamilyGuard - gesperrt, wieder ab morgen 07:00 (Tageszeit aufgebraucht)");
    }

    /// <summary>Neuer Waechter zum Kind, gefiltert auf die Testspiele wie
    /// <see cref="Spiel"/>, einmal getickt.</summary>
    private static Waechter KindWaechter(FakeSystem s, ScreenTimePolicy p, string kindId)
    {
        // Only processes matching the test-game pattern are watched, with the same filter as
        // Spiel.
        var w = new Waechter(s, new FakeChannel { Regel = new(1, p) }, new FakeAnzeige(),
            null, new WaechterOptionen(true, "vv-testspiel-*.exe", kindId));
        // One tick so the guard has a state before it is returned.
        w.Tick();
        return w;
    }
}
