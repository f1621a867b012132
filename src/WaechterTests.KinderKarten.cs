using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace FenvaRix;

public static partial class WaechterTests
{
    // Kinder-Tagesseite "diese Woche" (Leiste, Anrechenbar-Summe, Hinweise)
    // und Zeitpunkt-Anzeige der Zeitpläne (planStand) über /kind/status
    private static async Task KinderKartenImWaechter()
    {
        // Art eines Fensters: nur Lernen -> "lernen"; "Lernen"+"Spiele" -> "frei"; nur Spiele -> "frei"; keine -> "nein"
        Check("Art: nur 'Lernen' -> lernen; 'Lernen'+'Spiele' -> frei; nur 'Spiele' -> frei; keine -> nein; 'Bildung'/'Schule'/'Lernapps' zaehlen als Lern-Art",
            KinderWoche.ArtFuer(new[] { "Lernen" }) == "lernen"
            && KinderWoche.ArtFuer(new[] { "Lernen", "Spiele" }) == "frei"
            && KinderWoche.ArtFuer(new[] { "Spiele" }) == "frei"
            && KinderWoche.ArtFuer(Array.Empty<string>()) == "nein"
            && KinderWoche.ArtFuer(new[] { "Bildung", "Schule", "Lernapps" }) == "lernen"
            && !KinderWoche.IstLernArt("Web"));

        // Referenz-Schultag: Schlafenszeit 21:00-07:00, Fenster Lernzeit 15-16 Lernen,
        // Freizeit 16-20 Lernen/Spiele; sonst nichts am Tag -> Leiste 00-07 schlaf, 07-15 nein,
        // 15-16 lernen, 16-20 frei, 20-21 nein, 21-24 schlaf
        ScreenTimePolicy p = ZeitplanRegel(150, true, Fenster("Lernzeit", 15, 16, "Lernen"), Fenster("Freizeit", 16, 20, "Lernen", "Spiele"));
        DateOnly schul = new DateOnly(2026, 11, 18);   // Mittwoch
        var leisteSchultag = KinderWoche.Leiste(p, schul);
        Check("Leiste Schultag: 00-07 schlaf, 07-15 nein, 15-16 lernen, 16-20 frei, 20-21 nein, 21-24 schlaf ("
              + LeisteText(leisteSchultag) + ")",
            LeisteText(leisteSchultag) == "00:00-07:00:schlaf 07:00-15:00:nein 15:00-16:00:lernen 16:00-20:00:frei 20:00-21:00:nein 21:00-24:00:schlaf");
        // Montag: kein Nachlauf vom Sonntag (Wochenende ohne Schlafenszeit), nein bis zum
        // ersten Fenster, abends Schlafenszeit
        var leisteMontag = KinderWoche.Leiste(p, new DateOnly(2026, 11, 16));   // Montag
        // 16.11. is the Monday after a weekend policy with no downtime, so the morning shows no
        // sleep carried over from Sunday night. This depends on the weekend downtime still being
        // unset at this point.
        Check("Leiste Montag: kein Nachlauf vom Sonntag (Wochenende ohne Schlafenszeit), abends Schlafenszeit ("
              + LeisteText(leisteMontag) + ")",
            LeisteText(leisteMontag) == "00:00-15:00:nein 15:00-16:00:lernen 16:00-20:00:frei 20:00-21:00:nein 21:00-24:00:schlaf");

        // Anrechenbar-Summe: Fensterzeit 15-20 = 5 Std, Ende 20:00
        var (minA, endeA) = KinderWoche.Anrechenbar(leisteSchultag);
        Check("Anrechenbar Schultag: 5 Std (300 Min), Ende 20:00", minA == 300 && endeA == "20:00");

        // Hinweis: Limit 2:30 < 5 Std -> "vor 20:00"
        Check("Hinweis: Limit 2:30 < 5 Std Fensterzeit -> 'vor 20:00' (" + ErsterPlanTag(p).LimitVorEnde + ")", ErsterPlanTag(p).LimitVorEnde == "20:00");
        // 360 minutes against 300 of window time means the limit can never run out before the
        // window ends.
        var pPlenty = ZeitplanRegel(360, true, Fenster("Lernzeit", 15, 16, "Lernen"), Fenster("Freizeit", 16, 20, "Spiele"));
        Check("Hinweis: Limit 6 Std > 5 Std Fensterzeit -> kein Hinweis", ErsterPlanTag(pPlenty).LimitVorEnde == null);

        // Überlappende Fenster: Fensterzeit = Vereinigung (15-18 = 3 Std)
        ScreenTimePolicy pUeb = ZeitplanRegel(150, true, Fenster("A", 15, 17, "Spiele"), Fenster("B", 16, 18, "Spiele"));
        var leisteUeberlappung = KinderWoche.Leiste(pUeb, schul);
        string textUeberlappung = $"Hinweis: ueberlappende Fenster 15-17 und 16-18 zaehlen 3 Std, nicht 4 ({KinderWoche.Anrechenbar(leisteUeberlappung)})";
        var (minUeb, endeUeb) = KinderWoche.Anrechenbar(leisteUeberlappung);
        // Both values together show that the union is counted: limit 150 is below the 180 minutes
        // of the union, so a hint appears, while limit 200 lies between the union (180) and the
        // naive sum (240), so there must be no hint.
        Check(textUeberlappung, minUeb == 180 && endeUeb == "18:00"
            && ErsterPlanTag(pUeb).LimitVorEnde == "18:00"                                             // 2:30 < 3 Std
            && ErsterPlanTag(ZeitplanRegel(200, true, Fenster("A", 15, 17, "Spiele"), Fenster("B", 16, 18, "Spiele"))).LimitVorEnde == null);

        // Fenster ohne erlaubte Art ("gesperrt") zaehlen nicht: Freizeit 16-17 Spiele ist die
        // einzige Art am Tag, Ruhe 17-20 gesperrt/sonst nein -> 1 Std anrechenbar = Limit -> kein
        // Hinweis; waere das Ruhe-Fenster mitgezaehlt, gaebe es den Hinweis
        ScreenTimePolicy pLeer = ZeitplanRegel(60, true, Fenster("Freizeit", 16, 17, "Spiele"), Fenster("Ruhe", 17, 20));
        var leisteGesperrtesFenster = KinderWoche.Leiste(pLeer, schul);
        Check("Hinweis: Fenster ohne erlaubte Art (gesperrt) zaehlt nicht (1 Std = Limit 1 Std -> kein Hinweis) ("
              + LeisteText(leisteGesperrtesFenster) + ")",
            KinderWoche.Anrechenbar(leisteGesperrtesFenster) == (60, "17:00") && ErsterPlanTag(pLeer).LimitVorEnde == null);

        // Ein Fenster, das in die Schlafenszeit (21-07) ragt, zaehlt nur
        // bis 21 Uhr: 19-23-Fenster wirkt 19-21 -> 2 Std > Limit 1:30 -> Hinweis
        ScreenTimePolicy pSchlaf = ZeitplanRegel(90, true, Fenster("Abend", 19, 23, "Spiele"));
        var fwSchlaf = ErsterPlanTag(pSchlaf);
        string textSchlafenszeit = $"Schlafenszeit schneidet ein Fenster: 19-23 wirkt 19-21 (2 Std > Limit 1:30 -> Hinweis 'vor 21:00') ({fwSchlaf.Fenster[0]}, {fwSchlaf.LimitVorEnde})";
        var (minSchlaf, endeSchlaf) = KinderWoche.Anrechenbar(KinderWoche.Leiste(pSchlaf, schul));
        // Von/Bis keep the configured 19-23, while WirkVon/WirkBis show only the part before
        // downtime begins, 19-21. The window is shortened here, not dropped.
        Check(textSchlafenszeit, minSchlaf == 120 && endeSchlaf == "21:00"
            && fwSchlaf.LimitVorEnde == "21:00"
            && fwSchlaf.Fenster[0] is { } abendFenster && abendFenster.Von == "19:00" && abendFenster.Bis == "23:00"
                && abendFenster.WirkVon == "19:00" && abendFenster.WirkBis == "21:00" && !abendFenster.Entfaellt && abendFenster.Art == "frei");
        // Fenster ganz in der Schlafenszeit: die Leiste zeigt es nicht -> entfaellt; das andere
        // Fenster bleibt wirksam (15-16 lernen, nach der Schlafenszeit)
        ScreenTimePolicy pGanz = ZeitplanRegel(90, true, Fenster("Spaet", 21, 23, "Spiele"), Fenster("Lernzeit", 15, 16, "Lernen"));
        var fwGanz = ErsterPlanTag(pGanz);
        string textGanzImSchlaf = "Fenster ganz in der Schlafenszeit: entfaellt (die Seite zeigt es nicht); das andere bleibt wirksam";
        // Single throws if a name appears twice. Each name is used once in this plan, so a
        // duplicate would mean a window was reported twice.
        bool entfaelltOk = fwGanz.Fenster.Single(f => f.Name == "Spaet").Entfaellt
            && fwGanz.Fenster.Single(f => f.Name == "Lernzeit") is { } lernFenster
               && !lernFenster.Entfaellt && lernFenster.WirkVon == "15:00" && lernFenster.WirkBis == "16:00" && lernFenster.Art == "lernen";
        Check(textGanzImSchlaf, entfaelltOk);

        // Ueberlappung ohne gemeinsame Art: Schnittmenge leer -> Art nein (wie die Durchsetzung)
        ScreenTimePolicy pNe = ZeitplanRegel(600, false, Fenster("A", 15, 17, "Spiele"), Fenster("B", 16, 18, "Lernen"));
        // The limit of 600 with the flag off keeps the limit hint out of this case, so only the
        // bar is checked. On 16-17 the two windows share no category, so that hour is blocked.
        var leisteOhneGemeinsameArt = KinderWoche.Leiste(pNe, schul);
        Check("Ueberlappung ohne gemeinsame Art: Schnittmenge leer -> nein (wie die Durchsetzung) ("
              + LeisteText(leisteOhneGemeinsameArt) + ")",
            LeisteText(leisteOhneGemeinsameArt) == "00:00-15:00:nein 15:00-16:00:frei 16:00-17:00:nein 17:00-18:00:lernen 18:00-24:00:nein");

        // Kein Zeitplan am Tag: kein Hinweis (Zeitplan=false), Leiste ausser waehrend der
        // Schlafenszeit (schlaf) frei
        string textKeinZeitplan = "Kein Zeitplan am Tag: kein Hinweis (es gibt keine Fenster), Leiste ausser Schlafenszeit erlaubt";
        // The policy has no schedule windows, so Zeitplan is false and only downtime splits the
        // day.
        var fwKeinZp = ErsterPlanTag(Regel(1, 30));
        Check(textKeinZeitplan,
            fwKeinZp is { Zeitplan: false, LimitVorEnde: null }
            && LeisteText(fwKeinZp.Leiste) == "00:00-07:00:schlaf 07:00-21:00:frei 21:00-24:00:schlaf");

        // === Sonderplaene (einmalig), Enforcement-Paritaet ===

        // Mittwoch 18.11. (normaler Plan wie oben) mit Ueberschreibung Fr: "Ausflug", 10-12 frei
        ScreenTimePolicy pSo = ZeitplanRegel(150, true, Fenster("Lernzeit", 15, 16, "Lernen"), Fenster("Freizeit", 16, 20, "Lernen", "Spiele"));
        // The weekend schedule and downtime are set here so that the Saturday case exercises
        // carry-over from Friday's 21:00 downtime together with the weekend's own 22:30 start.
        pSo.Weekend.Schedule = new List<ScheduleWindow> { Fenster("Wochenende", 10, 18, "Spiele") };   // Sa/So
        pSo.Weekend.Downtime = new List<TimeWindow> { new TimeWindow(new System.TimeOnly(22, 30), new System.TimeOnly(8, 0)) };
        pSo.ScheduleOverrides[new DateOnly(2026, 11, 20)] = new() { Fenster("Ausflug", 10, 12, "Spiele") };   // Freitag
        // An override with an empty list still counts as a special plan and replaces the weekend
        // schedule. The parity loop checks that the whole Sunday is then treated the same way by
        // the bar and by enforcement.
        pSo.ScheduleOverrides[new DateOnly(2026, 11, 22)] = new();                                             // Sonntag: Sonderplan OHNE Fenster
        // The week starts on the given day rather than on a Monday, so the index follows from the
        // start: 18.11. is index 0, Friday the 20th is index 2, Saturday is index 3.
        var woche = KinderWoche.Plan(pSo, L("2026-11-18 09:00"));                                              // heute zuerst: 18.11. = Mittwoch
        // Enforcement-Paritaet: Leiste == EvaluateUebersicht fuer alle 7 Tage x alle 30-Min-Stichzeiten
        var paritaet = new List<string>();
        foreach (var tag in woche)
        {
            var datum = DateOnly.Parse(tag.Datum, System.Globalization.CultureInfo.InvariantCulture);
            // 48 samples per day at 30-minute steps. The step also hits 22:30, where the weekend
            // downtime begins, so a shift of that half hour would show up.
            for (int min = 0; min < 1440; min += 30)
            {
                string hhmm = $"{min / 60:00}:{min % 60:00}";
                // Bar segments are half-open, with the start inclusive and the end exclusive, so a
                // sample time on a boundary such as 15:00 belongs to the following segment. The
                // ordinal string comparison works only because every time is zero-padded "HH:mm"
                // and the last end is "24:00".
                string artLeiste = tag.Leiste.First(a => string.CompareOrdinal(a.Von, hhmm) <= 0 && string.CompareOrdinal(hhmm, a.Bis) < 0).Art;
                // The empty ledger, the empty grant list and zero usage leave only the time of day
                // to decide, so any block can come only from downtime or the schedule, never from
                // a used-up limit.
                var dec = ScreenTimeEngine.EvaluateUebersicht(pSo, new ScreenTimeLedger(), Array.Empty<ScreenTimeGrant>(), L($"{datum:yyyy-MM-dd} {hhmm}"), 0);
                string artDurchsetzung;
                if (dec is { State: UsageState.Blocked, Reason: BlockReason.Downtime }) artDurchsetzung = "schlaf";
                else if (dec is { State: UsageState.Blocked, Reason: BlockReason.Schedule }) artDurchsetzung = "nein";
                else artDurchsetzung = "erlaubt";
                // Only the allowed/blocked split is compared, because the enforcement check has no
                // notion of learning time: "lernen" and "frei" both fold into "erlaubt", while
                // "schlaf" and "nein" must match exactly.
                if (((artLeiste == "lernen" || artLeiste == "frei") ? "erlaubt" : artLeiste) != artDurchsetzung)
                    paritaet.Add($"{tag.Datum} {hhmm} {artLeiste}/{artDurchsetzung}");
            }
        }
        Check("Leiste = EvaluateUebersicht fuer alle 7 Tage x 48 Stichzeiten (Sonderplan Fr, leerer Sonderplan So) ("
              + string.Join(", ", paritaet.Take(5)) + ")", paritaet.Count == 0);
        // Sonderplan ersetzt den normalen Plan vollstaendig: Freitag nur "Ausflug" (kein Lernzeit/Freizeit);
        // die Ausnahme-Flags laufen durch (Sonderplan, Zeitplan = Fenster am Tag vorhanden)
        var fr = woche[2];
        Check("Sonderplan ersetzt den normalen Plan vollstaendig (Fr nur 'Ausflug', keine Lernzeit/Freizeit) ("
              + string.Join(",", fr.Fenster.Select(f => f.Name)) + ")",
            fr is { Sonderplan: true, Zeitplan: true }
            && fr.Fenster.Count == 1 && fr.Fenster[0].Name == "Ausflug"
            && LeisteText(fr.Leiste).Contains("10:00-12:00:frei", StringComparison.Ordinal)
            && !LeisteText(fr.Leiste).Contains("15:00-16:00:lernen", StringComparison.Ordinal));
        // Samstag: morgens noch die Schlafenszeit vom Vortag (Fr 21:00 -> Sa 07:00),
        // abends die eigene 22:30-Schlafenszeit des Wochenendes
        Check("Samstag morgens Schlafenszeit vom Freitag (21-07), abends die eigene 22:30-08 ("
              + LeisteText(woche[3].Leiste) + ")",
            LeisteText(woche[3].Leiste) == "00:00-07:00:schlaf 07:00-10:00:nein 10:00-18:00:frei 18:00-22:30:nein 22:30-24:00:schlaf");
        // heute zuerst: '*' markiert den heutigen Tag (Mittwoch 18.11.)
        Check("Mittwoch 18.11. -> Mi Do Fr Sa So Mo Di mit Daten, heute zuerst ("
              + PlanKurz(woche) + ")", PlanKurz(woche) == "Mi18.11.* Do19.11. Fr20.11. Sa21.11. So22.11. Mo23.11. Di24.11.");
        // Jahreswechsel: 29.12.2026 -> 29.12. ... 04.01.2027 (Fr01.01. = Neujahr)
        var jw = KinderWoche.Plan(pSo, L("2026-12-29 10:00"));
        Check("Jahreswechsel 29.12. -> 29.12. ... 04.01. (" + PlanKurz(jw) + ")",
            PlanKurz(jw) == "Di29.12.* Mi30.12. Do31.12. Fr01.01. Sa02.01. So03.01. Mo04.01."
              && jw[3].Datum == "2027-01-01");
        // Monatswechsel + Mitternacht: 30.11. 23:59 -> 30.11./01.12.; 01.12. 00:00 -> 01.12./02.12.
        Check("Monatswechsel und Mitternacht: 30.11. 23:59 beginnt mit Mo30.11., 01.12. 00:00 mit Di01.12.",
            PlanKurz(KinderWoche.Plan(pSo, L("2026-11-30 23:59"))).StartsWith("Mo30.11.* Di01.12.", StringComparison.Ordinal)
            && PlanKurz(KinderWoche.Plan(pSo, L("2026-12-01 00:00"))).StartsWith("Di01.12.* Mi02.12.", StringComparison.Ordinal));

        // Ohne andere Geraete: kein Stand, eigene Sekunden = heute genutzt
        var (rSo, sSo, _, wSo) = Neu(600, true);
        // Own seconds come only from the running game, so before the other devices are set the
        // total must equal the own value.
        rSo.Starte(Spiel, 100, 2);
        wSo.Tick();
        Lauf(rSo, wSo, TimeSpan.FromMinutes(3));
        var uebersichtOhneAndere = wSo.Uebersicht();
        Check("Ohne andere Geraete: kein Stand, EigeneSekunden = Heute genutzt", uebersichtOhneAndere is { AndereSekunden: 0, AndereStand: null } && uebersichtOhneAndere.EigeneSekunden == uebersichtOhneAndere.GenutztSekunden);

        // Andere Geraete bekannt -> Heute genutzt = eigene + andere; Stand =
        // Zeitpunkt des letzten Wertes (15:10)
        sSo.Andere = new AndereGeraete(Tag, 1200, 1);
        rSo.Vergehen(TimeSpan.FromMinutes(7));
        wSo.Tick();
        var uebersichtMitAndere = wSo.Uebersicht();
        Check("Andere Geraete: Heute genutzt = eigene + andere, Stand = Zeitpunkt des letzten Werts ("
              + $"{uebersichtMitAndere.EigeneSekunden}, {uebersichtMitAndere.AndereSekunden}, {uebersichtMitAndere.AndereStand})",
            uebersichtMitAndere.AndereSekunden == 1200 && uebersichtMitAndere.EigeneSekunden > 0
              && uebersichtMitAndere.GenutztSekunden == uebersichtMitAndere.EigeneSekunden + 1200 && uebersichtMitAndere.AndereStand == "15:10"
              && wSo.Zustand.AndereGeraeteStand == L("2026-11-04 15:10"));

        // While offline, the last known other-device seconds and their time are kept, so 30
        // minutes later the stand still reads 15:10 rather than the current time.
        sSo.Offline = true;
        rSo.Vergehen(TimeSpan.FromMinutes(30));
        wSo.Tick();
        Check("Andere Geraete offline: Wert und Stand bleiben (Stand 15:10, nicht jetzt) ("
              + wSo.Uebersicht().AndereStand + ")",
            wSo.Uebersicht() is { AndereSekunden: 1200, AndereStand: "15:10" });

        // Zeitpläne: planStand = zuletzt abgeglichen — wandert mit jedem Tick mit,
        // nicht an den Regelwechsel gebunden
        var (rPl, _, _, wPl) = Neu(600, true);      // 15:00, Regel empfangen (setzt Stand)
        wPl.Tick();
        Check($"Zeitplan-Stand: Regel vom Kanal (Version 1) -> empfangen, zuletzt abgeglichen 15:00 ({wPl.Bereich().PlanStand})",
            wPl.Bereich().PlanStand == new KindPlanStand(true, "15:00"));
        // 18.5 hours after 15:00 gives 09:30 the next day. The same rule version arrives again,
        // and the time must still move forward.
        rPl.Vergehen(TimeSpan.FromHours(18.5));
        wPl.Tick();                                      // 09:30 - dieselbe Regel (Version 1), kein Regelwechsel
        Check("Zeitplan-Stand: dieselbe Regel erneut geliefert -> Zeitpunkt wandert mit",
            wPl.Bereich().PlanStand == new KindPlanStand(true, "09:30"));
        // ohne empfangene Regel (Version 0): nicht empfangen, kein Zeitpunkt
        var wP0 = new Waechter(new FakeSystem { WallNow = L("2026-11-04 15:00") }, new FakeChannel(), new FakeAnzeige(), null,
            new WaechterOptionen(true, "vv-testspiel-*.exe", "kind"));
        // Version 0 marks the startup rule that never came over the channel, so PlanStand reports
        // not received and carries no time, even though a rule is active.
        wP0.Zustand.Regel = Regel(1, 60); wP0.Zustand.RegelVersion = 0;   // Startregel, nie empfangen
        wP0.Tick();
        Check("Zeitplan-Stand: nur Startregel (Version 0, nie empfangen) -> nicht empfangen, kein Zeitpunkt",
            wP0.Bereich().PlanStand == new KindPlanStand(false, null));

        // HTTP: /kind/status liefert die neuen Felder (woche, planStand) mit korrekter Form
        var seite = await WaechterSperrseite.StartenAsync(wSo);
        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // The first page serves wSo from the usage cases above, so the own seconds are above
            // zero and the stand is the 15:10 set earlier.
            string roh = await http.GetStringAsync($"{seite.KindUrl()}/status");
            using var doc = JsonDocument.Parse(roh);
            var wurz = doc.RootElement;
            Check("kind/status: eigeneSekunden, andereStand, planStand {empfangen, zeit}, woche[].leiste [{von,bis,art}], woche[].limitVorEnde, fenster[].art/wirkVon/wirkBis/entfaellt",
                wurz.GetProperty("eigeneSekunden").GetInt64() > 0 && wurz.GetProperty("andereStand").GetString() == "15:10"
                && wurz.GetProperty("planStand").GetProperty("empfangen").GetBoolean()
                && wurz.GetProperty("planStand").TryGetProperty("zeit", out _)
                && wurz.GetProperty("woche")[0].GetProperty("leiste")[0].TryGetProperty("art", out _)
                && wurz.GetProperty("woche")[0].TryGetProperty("limitVorEnde", out _));

            // HTTP: Fenster-Art/Wirkung und 20:00: eigener Waechter am Schultag um 12:00
            var seite2 = await WaechterSperrseite.StartenAsync(KindWaechter(new FakeSystem { WallNow = L("2026-11-18 12:00") }, p, "lena"));
            try
            {
                string roh2 = await http.GetStringAsync($"{seite2.KindUrl()}/status");
                using var doc2 = JsonDocument.Parse(roh2);
                var fenster = doc2.RootElement.GetProperty("woche")[0].GetProperty("fenster")[0];
                Check("kind/status: Fenster mit art 'lernen', wirkVon/wirkBis, entfaellt false; limitVorEnde '20:00'",
                    fenster.GetProperty("art").GetString() == "lernen" && fenster.GetProperty("wirkVon").GetString() == "15:00"
                    && fenster.GetProperty("wirkBis").GetString() == "16:00" && !fenster.GetProperty("entfaellt").GetBoolean()
                    && doc2.RootElement.GetProperty("woche")[0].GetProperty("limitVorEnde").GetString() == "20:00");
            }
            finally
            {
                // The inner page is disposed before the outer one so that both listeners are
                // released even when a check throws.
                await seite2.DisposeAsync();
            }
        }
        finally
        {
            await seite.DisposeAsync();
        }
    }
}
