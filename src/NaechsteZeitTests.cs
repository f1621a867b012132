using System.Text.Json;

namespace FenvaRix
{
    /// <summary>
    /// Tests fuer die Funktion „Wann ist die naechste erlaubte Zeit?". Alle Beispiele sind von Hand
    /// nachgerechnet, Zeitzone Madrid.
    ///
    /// Die naechste erlaubte Zeit ist das naechste erlaubte Fenster, oder bei aufgebrauchtem
    /// Tageslimit (im erlaubten Fenster oder ohne Zeitplan) der erste Moment eines spaeteren Tages,
    /// der nach den Regeln ueberhaupt erlaubt ist (der Schlafenszeit-Nachlauf vom Vorabend zaehlt mit).
    /// Zeitumstellung: an den Uebergaengen rechnet die Funktion mit IANA-Zeitzone.
    /// </summary>
    public static class NaechsteZeitTests
    {
        /// <summary>
        /// The rule below names the same IANA id "Europe/Madrid", so the expected local times and
        /// the function's own conversion use the same zone.
        /// </summary>
        static readonly TimeZoneInfo Madrid = TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid");

        /// <summary>
        /// Turns a Madrid wall-clock text into an instant with Madrid's offset for that date, e.g.
        /// "2026-11-04 17:00" becomes 17:00 +01:00. The daylight-saving cases further down give
        /// their start offsets explicitly and do not use this helper.
        /// </summary>
        static DateTimeOffset L(string local)
        {
            var n = DateTime.Parse(local);
            return new DateTimeOffset(n, Madrid.GetUtcOffset(n));
        }

        static ScheduleWindow F(string name, int vonH, int vonM, int bisH, int bisM, params string[] kat)
            => new(name, new TimeOnly(vonH, vonM), new TimeOnly(bisH, bisM), new HashSet<string>(kat));

        static ScheduleWindow F(string name, int von, int bis, params string[] kat)
            => F(name, von, 0, bis, 0, kat);

        /// <summary>
        /// Builds the test rule. The weekend limit falls back to the school-day limit when no
        /// weekend value is given. Bedtime is 21:00-07:00 on school days and 22:30-08:00 at the
        /// weekend. The "Spiele" category limit of 60 minutes is set only for school days, and
        /// minecraft.exe and lernapp.exe are mapped to their categories.
        /// </summary>
        static ScreenTimePolicy P(int? budget = 120, bool schlaf = false,
                                  ScheduleWindow[]? schule = null, ScheduleWindow[]? wochenende = null,
                                  int? budgetWochenende = null, bool schlafWochenende = false)
        {
            return new ScreenTimePolicy
            {
                Version = 1,
                TimeZoneId = "Europe/Madrid",
                School = new DayRules
                {
                    BudgetMinutes = budget,
                    Downtime = schlaf ? [new TimeWindow(new TimeOnly(21, 0), new TimeOnly(7, 0))] : [],
                    Schedule = (schule ?? []).ToList(),
                    CategoryMinutes = new() { ["Spiele"] = 60 },
                },
                Weekend = new DayRules
                {
                    BudgetMinutes = budgetWochenende ?? budget,
                    Downtime = schlafWochenende ? [new TimeWindow(new TimeOnly(22, 30), new TimeOnly(8, 0))] : [],
                    Schedule = (wochenende ?? []).ToList(),
                },
                AppCategories = new() { ["minecraft.exe"] = "Spiele", ["lernapp.exe"] = "Lernen" },
            };
        }

        /// <summary>
        /// Null is printed as "unbekannt", so a failed check message still shows what the function
        /// returned.
        /// </summary>
        static string Zeigen(DateTimeOffset? t) => t?.ToString("yyyy-MM-dd HH:mm zzz") ?? "unbekannt";

        /// <summary>
        /// One entry point hands the same check callback to all groups, including the test classes
        /// of the other files.
        /// </summary>
        public static void Ausfuehren(Action<string, bool> check)
        {
            Tabelle(check);
            Zeitumstellung(check);
            Texte(check);
            Fenster(check);
            NurLesen(check);
            KinderWocheTests.Ausfuehren(check);
            KinderArtenTests.Ausfuehren(check);
            KinderAktivitaetTests.Ausfuehren(check);
            SperrMeldungTests.Ausfuehren(check);
        }

        /// <summary>Die Tabelle der Beispielrechnungen: naechste Zeit und wann wird wieder frei.</summary>
        static void Tabelle(Action<string, bool> check)
        {
            var zeitplan = new[] { F("Morgen", 7, 8, "Lernen"), F("Freizeit", 16, 20, "Spiele", "Lernen") };
            var historie = new ScreenTimeLedger();                 // leer: Tageslimit frei
            var aufgebraucht = new ScreenTimeLedger();
            // One hour of lernapp.exe from 09:00 to 10:00. With a 60-minute limit this uses up the
            // whole day, but it touches no "Spiele" minutes.
            aufgebraucht.Add(P(), L("2026-11-04 09:00"), L("2026-11-04 10:00"), "lernapp.exe"); // 60 Min genutzt
            var spieleAufgebraucht = new ScreenTimeLedger();
            // One hour of minecraft.exe uses up the 60-minute "Spiele" limit of a school day. The
            // 120-minute day limit still has 60 minutes left.
            spieleAufgebraucht.Add(P(), L("2026-11-04 15:00"), L("2026-11-04 16:00"), "minecraft.exe");

            // Sonderplan fuer den 05.11.: 'Ausflug' statt 'Freizeit'
            var sonderHeute = P(schule: [F("Freizeit", 16, 20, "Spiele")]);
            // For 5 November only, this list replaces the school-day schedule, so that day offers
            // 10-12 instead of 16-20.
            sonderHeute.ScheduleOverrides[new DateOnly(2026, 11, 5)] = [F("Ausflug", 10, 12, "Spiele")];

            var pauseEltern = ScreenTimeGrant.PauseUntil(L("2026-11-04 15:00"), L("2026-11-04 16:30"), "Eltern");
            var pauseNacht = ScreenTimeGrant.PauseUntil(L("2026-11-04 20:00"), L("2026-11-04 22:00"), "Eltern");

            // Prozess null asks about the computer as a whole. Ende null means no allowed time can
            // be found.
            var tabelle = new (string Name, ScreenTimePolicy Regel, ScreenTimeLedger Histo, ScreenTimeGrant[] Freigaben,
                               string Heute, string? Prozess, string? Ende)[]
            {
                // 1 Mitten im Fenster
                ("Mitten im Fenster (17:00 in 16-20): jetzt frei", P(schule: zeitplan), historie, [], "2026-11-04 17:00", null, "2026-11-04 17:00"),
                // 2 Luecke
                ("Zwischen zwei Fenstern (12:00 zwischen 7-8 und 16-20): heute 16:00", P(schule: zeitplan), historie, [], "2026-11-04 12:00", null, "2026-11-04 16:00"),
                // 3 vor dem ersten Fenster
                ("Vor dem ersten Fenster (06:15): heute 07:00", P(schule: zeitplan), historie, [], "2026-11-04 06:15", null, "2026-11-04 07:00"),
                // 4 nach dem letzten Fenster
                ("Nach dem letzten Fenster (20:30): morgen 07:00", P(schule: zeitplan), historie, [], "2026-11-04 20:30", null, "2026-11-05 07:00"),
                // 5 Fenstergrenze des letzten Fensters (20:00 -> morgen 07:00)
                ("Genau am Fensterende (20:00): morgen 07:00", P(schule: zeitplan), historie, [], "2026-11-04 20:00", null, "2026-11-05 07:00"),
                // 6 Schlafenszeit ueber Mitternacht
                ("Schlafenszeit 21-07 ueber Mitternacht, 23:00: morgen 07:00",
                 P(schlaf: true), historie, [], "2026-11-04 23:00", null, "2026-11-05 07:00"),
                // 7 nach Mitternacht: Nachlauf der Schlafenszeit vom Vorabend
                ("Schlafenszeit nach Mitternacht (01:00, Nachlauf vom Vorabend): heute 07:00", P(schlaf: true), historie, [], "2026-11-05 01:00", null, "2026-11-05 07:00"),
                // 8 Schlafenszeit vorbei (07:30), Fenster erst ab 16:00
                ("Schlafenszeit endet, Fenster erst ab 16:00 (07:30): heute 16:00",
                 P(schule: [F("Freizeit", 16, 20, "Spiele")], schlaf: true), historie, [], "2026-11-05 07:30", null, "2026-11-05 16:00"),
                // 9 Tageslimit aufgebraucht im Fenster
                ("Tageslimit aufgebraucht (60 von 60 Min) im Fenster 17:00: morgen erstes Fenster 07:00", P(budget: 60, schule: zeitplan), aufgebraucht, [], "2026-11-04 17:00", null, "2026-11-05 07:00"),
                // 10 Tageslimit aufgebraucht ohne Zeitplan, mit Schlafenszeit
                ("Tageslimit aufgebraucht ohne Zeitplan, mit Schlafenszeit: morgen 07:00", P(budget: 60, schlaf: true), aufgebraucht, [], "2026-11-04 15:00", null, "2026-11-05 07:00"),
                // 11 Tageslimit aufgebraucht ohne Zeitplan und ohne Schlafenszeit
                ("Tageslimit aufgebraucht ohne Zeitplan und ohne Schlafenszeit: morgen 00:00", P(budget: 60), aufgebraucht, [], "2026-11-04 15:00", null, "2026-11-05 00:00"),
                // 12 Sonderplan fuer morgen
                ("Sonderplan morgen (Ausflug 10-12 statt 16-20), heute 20:30: morgen 10:00", sonderHeute, historie, [], "2026-11-04 20:30", null, "2026-11-05 10:00"),
                // 13 anderer Tagestyp: Freitag, Wochenende ab 10:00
                ("Anderer Tagestyp: Freitag 20:30, Wochenende ab 10:00: Samstag 10:00",
                 P(schule: zeitplan, wochenende: [F("Wochenende", 10, 18, "Spiele")]), historie, [], "2026-11-06 20:30", null, "2026-11-07 10:00"),
                // 14 Wochenende ohne Zeit: Freitag 20:30 -> Montag 07:00
                ("Wochenende ohne Zeit (Tageslimit 0): Freitag 20:30 -> Montag 07:00",
                 P(budget: 120, schule: zeitplan, budgetWochenende: 0), historie, [], "2026-11-06 20:30", null, "2026-11-09 07:00"),
                // 15 Kein Zeitplan, Zeit uebrig: jetzt frei
                ("Kein Zeitplan, Zeit uebrig: jetzt frei", P(), historie, [], "2026-11-04 15:00", null, "2026-11-04 15:00"),
                // 16 Pause der Eltern bis 16:30
                ("Pause der Eltern bis 16:30: heute 16:30", P(), historie, [pauseEltern], "2026-11-04 15:10", null, "2026-11-04 16:30"),
                // 17 Pause in der Schlafenszeit bis 22:00
                ("Pause bis 22:00 endet in der Schlafenszeit 21-07: morgen 07:00", P(schlaf: true), historie, [pauseNacht], "2026-11-04 20:10", null, "2026-11-05 07:00"),
                // 18 Unbekannt: Tageslimit 0 -> kein Tag erlaubt
                ("Unbekannt: an keinem Tag Zeit (Tageslimit 0 ueberall)", P(budget: 0), historie, [], "2026-11-04 15:00", null, null),
                // 19 Programm blockiert, Uebersicht erlaubt
                ("Programm: Kategorie Spiele aufgebraucht -> morgen 07:00 (die Uebersicht ist frei)",
                 P(schlaf: true), spieleAufgebraucht, [], "2026-11-04 17:00", "minecraft.exe", "2026-11-05 07:00"),
                // 20 Programm: heute erlaubt, in einem Fenster gesperrt -> naechstes erlaubtes Fenster
                ("Programm: im Fenster 'Lernen' 8-12:30 sind Spiele gesperrt, 12:00 -> 16:00 (Fenster mit Spielen)",
                 P(schule: [F("Lernen", 8, 0, 12, 30, "Lernen"), F("Freizeit", 16, 20, "Spiele")]),
                 historie, [], "2026-11-04 12:00", "minecraft.exe", "2026-11-04 16:00"),
            };

            foreach (var (name, regel, histo, freigaben, heute, prozess, ende) in tabelle)
            {
                var anfang = L(heute);
                var n = ZeitAusblick.NaechsteErlaubteZeit(regel, histo, freigaben, anfang, prozess);
                // A null expectation must match a null result. Any other expectation is parsed as
                // Madrid local time.
                var erwartet = ende is null ? (DateTimeOffset?)null : L(ende);
                // DateTimeOffset equality compares only the instant, so the offset is compared
                // separately. That checks that the result is given in Madrid time, not just at the
                // right moment.
                check($"Naechste erlaubte Zeit: {name} (ist {Zeigen(n)})",
                    n == erwartet && (n is null || n.Value.Offset == erwartet!.Value.Offset));
            }

            // Kategorie aufgebraucht ohne Programm: die Uebersicht darf offen bleiben.
            var regelMitSchlaf = P(budget: 120, schlaf: true);
            // With no process given, a used-up category does not lock the computer. The result is
            // "now".
            check("Naechste erlaubte Zeit: Uebersicht frei, obwohl die Kategorie Spiele aufgebraucht ist (ohne Programm)",
                ZeitAusblick.NaechsteErlaubteZeit(regelMitSchlaf, spieleAufgebraucht, [], L("2026-11-04 17:00")) == L("2026-11-04 17:00"));

            // Unbekannte Nutzung anderer Geraete beruecksichtigen: 60 Min Limit, 60 Min anderswo verbraucht.
            var mitDiskrepanz = P(budget: 60, schlaf: true);
            // The last argument, 3600, stands for the 60 minutes used on other devices, so it is
            // counted in seconds. Those 60 minutes fill the 60-minute limit with an empty ledger.
            // The next day's bedtime ends at 07:00, which gives the expected result.
            check("Naechste erlaubte Zeit: Tageslimit durch andere Geraete aufgebraucht (60 Min anderswo) -> morgen 07:00",
                ZeitAusblick.NaechsteErlaubteZeit(mitDiskrepanz, historie, [], L("2026-11-04 15:00"), null, 3600) == L("2026-11-05 07:00"));

            // WiederFrei: nicht gesperrt -> keine Angabe
            check("WiederFrei: nicht gesperrt -> keine Angabe",
                ZeitAusblick.WiederFreiFuer(P(), historie, [], L("2026-11-04 15:00")) is null);
            // WiederFrei: Luecke zwischen zwei Fenstern -> Uhrzeit genuegt
            var luecke = ZeitAusblick.WiederFreiFuer(P(schule: zeitplan), historie, [], L("2026-11-04 12:00"));
            // If the free time falls on the same day, only the clock time is given and Tag stays
            // null.
            check("WiederFrei: zwischen zwei Fenstern -> Uhrzeit 16:00, kein Tag, Text '16:00'",
                luecke is not null && luecke.Uhrzeit == "16:00" && luecke.Tag is null && luecke.Text == "16:00" && luecke.Bekannt);
            // WiederFrei: nach dem letzten Fenster -> 'morgen 07:00'
            var morgen = ZeitAusblick.WiederFreiFuer(P(schule: zeitplan), historie, [], L("2026-11-04 20:30"));
            check("WiederFrei: nach dem letzten Fenster -> 'morgen 07:00'",
                morgen is not null && morgen.Uhrzeit == "07:00" && morgen.Tag == "morgen" && morgen.Text == "morgen 07:00");
            // WiederFrei: an einem anderen Wochentag -> Wochentag
            var montag = ZeitAusblick.WiederFreiFuer(P(schule: zeitplan, budgetWochenende: 0), historie, [], L("2026-11-06 20:30"));
            // A limit of 0 at the weekend skips Saturday and Sunday. The next school-day window
            // starts Monday at 07:00.
            check("WiederFrei: Freitag -> Montag 07:00 (Wochentag)",
                montag is not null && montag.Uhrzeit == "07:00" && montag.Tag == "Montag" && montag.Text == "Montag 07:00");
            // WiederFrei: gesperrt, Zeit unbekannt -> ehrlich 'nicht bestimmbar'
            var unbekannt = ZeitAusblick.WiederFreiFuer(P(budget: 0), historie, [], L("2026-11-04 15:00"));
            // A limit of 0 on every day gives a result object rather than null. It is still marked
            // as locked, but without any time.
            check("WiederFrei: gesperrt, aber nicht bestimmbar -> Bekannt = false, ohne Uhrzeit",
                unbekannt is not null && unbekannt.Bekannt == false && unbekannt.Zeit is null && unbekannt.Uhrzeit is null && unbekannt.Tag is null);
        }

        /// <summary>
        /// Zeitumstellung: Die Uebergaenge liegen in der Nacht von Samstag auf Sonntag. Die Zeit wird in
        /// IANA-Zeitzone gerechnet; eine Uhrzeit im Uebergang gibt es gar nicht (Fruehling) bzw.
        /// zweimal (Herbst).
        /// </summary>
        static void Zeitumstellung(Action<string, bool> check)
        {
            // Fruehling 2026: Die Schlafenszeit am Wochenende (22:30-08:00) reicht ueber die Zeitumstellung.
            var regelWochenendSchlaf = P(schlafWochenende: true);
            // 28 March 2026 is a Saturday. The weekend bedtime runs from 22:30 into Sunday, the
            // night the clocks go forward.
            var fruehling = ZeitAusblick.NaechsteErlaubteZeit(regelWochenendSchlaf, new ScreenTimeLedger(), [], L("2026-03-28 23:00"));
            // The wall-clock time stays at 08:00. Only the offset changes, to +02:00, because the
            // instant is computed in the zone rather than by adding 9 hours.
            check($"Zeitumstellung Fruehling: Samstag 23:00 Schlafenszeit 22:30-08:00 -> Sonntag 08:00 Sommerzeit (+02:00) ({Zeigen(fruehling)})",
                fruehling == new DateTimeOffset(2026, 3, 29, 8, 0, 0, TimeSpan.FromHours(2)) && fruehling!.Value.Offset == TimeSpan.FromHours(2));
            // Herbst 2026: 25.10. frueh um 03:00 Uhr zurueck auf 02:00; 24.10. 23:00 Uhr in der Schlafenszeit
            var herbst = ZeitAusblick.NaechsteErlaubteZeit(regelWochenendSchlaf, new ScreenTimeLedger(), [], L("2026-10-24 23:00"));
            // Falling back adds one hour to the night. The answer is still 08:00 on the wall
            // clock, now at +01:00.
            check($"Zeitumstellung Herbst: Samstag 23:00 -> Sonntag 08:00 Winterzeit (+01:00) ({Zeigen(herbst)})",
                herbst == new DateTimeOffset(2026, 10, 25, 8, 0, 0, TimeSpan.FromHours(1)) && herbst!.Value.Offset == TimeSpan.FromHours(1));

            // Fruehling: Fenster 02:30-04:00, 02:30 gibt es nicht -> das erste Mal erlaubt ist 03:00 Sommerzeit
            var fensterFrueh = P(wochenende: [F("Frueh", 2, 30, 4, 0, "Spiele")]);
            // The start, 01:00 +01:00 on 29 March, lies before the jump. Wall-clock times from
            // 02:00 to 02:59 do not exist that night, so the window really begins at 03:00 +02:00.
            var fruehlingFenster = ZeitAusblick.NaechsteErlaubteZeit(fensterFrueh, new ScreenTimeLedger(), [],
                new DateTimeOffset(2026, 3, 29, 1, 0, 0, TimeSpan.FromHours(1)));
            check($"Zeitumstellung Fruehling: Fenster ab 02:30 gibt es nicht (02:00 -> 03:00) -> 03:00 Sommerzeit ({Zeigen(fruehlingFenster)})",
                fruehlingFenster == new DateTimeOffset(2026, 3, 29, 3, 0, 0, TimeSpan.FromHours(2)));
            // Herbst: 02:30 gibt es zweimal -> das erste Mal (Sommerzeit)
            var herbstFenster = ZeitAusblick.NaechsteErlaubteZeit(fensterFrueh, new ScreenTimeLedger(), [],
                new DateTimeOffset(2026, 10, 25, 1, 0, 0, TimeSpan.FromHours(2)));
            check($"Zeitumstellung Herbst: 02:30 gibt es zweimal -> das erste Mal (Sommerzeit +02:00) ({Zeigen(herbstFenster)})",
                herbstFenster == new DateTimeOffset(2026, 10, 25, 2, 30, 0, TimeSpan.FromHours(2)));

            // Der Text steht in der Zeitzone der Regel
            check("Zeitumstellung: Text in der Zeitzone der Regel ('morgen 08:00', nicht die UTC-Uhrzeit)",
                ZeitAusblick.WiederFreiFuer(regelWochenendSchlaf, new ScreenTimeLedger(), [], L("2026-03-28 23:00"))?.Text == "morgen 08:00");
        }

        /// <summary>Text der naechsten Zeit / Wiederfrei: klare Saetze.</summary>
        static void Texte(Action<string, bool> check)
        {
            var p = P();
            // heute 12:00
            var now = L("2026-11-04 12:00");
            // Same day gives only the time. The next day gives "morgen". The following days up to
            // six days ahead give the weekday name. 11 November is seven days later and falls on
            // Wednesday again, so the date is added to keep it distinct.
            var faelle = new (string Zeit, string Erwartung)[]
            {
                ("2026-11-04 16:05", "16:05"),
                ("2026-11-05 07:00", "morgen 07:00"),
                ("2026-11-06 09:30", "Freitag 09:30"),
                ("2026-11-09 14:00", "Montag 14:00"),
                ("2026-11-10 08:00", "Dienstag 08:00"),
                ("2026-11-11 08:00", "Mittwoch, 11.11. 08:00"),
            };
            foreach (var (zeit, erwartung) in faelle)
                check($"Text der naechsten Zeit: {zeit} -> '{erwartung}'",
                    ZeitAusblick.Beschreiben(p, now, L(zeit)).Text == erwartung);
            // Die Uhrzeit steht in der Zeitzone der Regel: 15:00Z ist 16:00 in Madrid
            var utc = ZeitAusblick.Beschreiben(p, now, new DateTimeOffset(2026, 11, 4, 15, 0, 0, TimeSpan.Zero));
            check("Text: Uhrzeit immer in der Zeitzone der Regel (UTC-Angabe 15:00Z = 16:00 Madrid)",
                utc is not null && utc.Uhrzeit == "16:00" && utc.Tag is null);
        }

        /// <summary>Aktuelles Fenster: das Fenster, in dem jetzt erlaubte Zeit ist.</summary>
        static void Fenster(Action<string, bool> check)
        {
            // "Gesperrt" has no category, so it does not count as an allowed window. "Nacht" runs
            // from 22:00 across midnight to 02:00.
            var zeitplan = new[] { F("Morgen", 7, 8, "Lernen"), F("Freizeit", 16, 20, "Spiele"),
                                   F("Gesperrt", 20, 0, 20, 30), F("Nacht", 22, 2, "Spiele") };
            var mitPlan = P(schule: zeitplan);
            var f17 = ZeitAusblick.AktuellesFenster(mitPlan, L("2026-11-04 17:00"));
            check("Aktuelles Fenster 17:00: 'Freizeit' 16:00-20:00",
                f17 is not null && f17.Name == "Freizeit" && f17.Start == new TimeOnly(16, 0) && f17.End == new TimeOnly(20, 0));
            check("Aktuelles Fenster 12:00 (Luecke): keins",
                ZeitAusblick.AktuellesFenster(mitPlan, L("2026-11-04 12:00")) is null);
            check("Aktuelles Fenster 20:15: Fenster ohne erlaubte Kategorie zaehlt nicht als erlaubtes Fenster",
                ZeitAusblick.AktuellesFenster(mitPlan, L("2026-11-04 20:15")) is null);
            // 01:00 on 5 November lies in the part of the window that began on the evening of the
            // 4th.
            var f01 = ZeitAusblick.AktuellesFenster(mitPlan, L("2026-11-05 01:00"));
            check("Aktuelles Fenster 01:00: Fenster vom Vorabend ueber Mitternacht ('Nacht' 22-02)",
                f01 is not null && f01.Name == "Nacht");
            // HatZeitplan
            check("Zeitplan vorhanden: ja mit Fenstern, nein ohne",
                ZeitAusblick.HatZeitplan(mitPlan, L("2026-11-04 12:00")) && !ZeitAusblick.HatZeitplan(P(), L("2026-11-04 12:00")));
            // Sonderplan heute aus (leere Liste) zaehlt als kein Zeitplan
            var sonderAus = P(schule: [F("Freizeit", 16, 20, "Spiele")]);
            // An empty override for that day counts as "no schedule", not as a day without allowed
            // windows.
            sonderAus.ScheduleOverrides[new DateOnly(2026, 11, 4)] = [];
            check("Zeitplan: Sonderplan 'heute aus' (leer) gilt als kein Zeitplan",
                !ZeitAusblick.HatZeitplan(sonderAus, L("2026-11-04 12:00")));
        }

        /// <summary>Die Funktion ist reine Lese-Funktion: sie aendert Regel, Nutzung und Freigaben nicht.</summary>
        static void NurLesen(Action<string, bool> check)
        {
            // The used-up "Spiele" limit, the pause and bedtime make the function work through
            // several rules while state is watched.
            var regel = P(budget: 60, schlaf: true, schule: [F("Freizeit", 16, 20, "Spiele")]);
            var histo = new ScreenTimeLedger();
            histo.Add(regel, L("2026-11-04 16:00"), L("2026-11-04 17:00"), "minecraft.exe");
            var freigaben = new List<ScreenTimeGrant> { ScreenTimeGrant.PauseUntil(L("2026-11-04 17:00"), L("2026-11-04 18:00"), "Eltern") };
            // Rule, ledger and grants are serialized together before and after the calls. Any
            // change to a serialized member shows up as a different string.
            string Stand() => JsonSerializer.Serialize(new { regel, histo, freigaben }, ScreenTimeJson.Options);
            var vorher = Stand();
            // Both entry points are called, one of them with a process, so that neither may write
            // back into the inputs.
            _ = ZeitAusblick.NaechsteErlaubteZeit(regel, histo, freigaben, L("2026-11-04 17:30"));
            _ = ZeitAusblick.WiederFreiFuer(regel, histo, freigaben, L("2026-11-04 17:30"), "minecraft.exe");
            check("Naechste erlaubte Zeit ist eine reine Lese-Funktion: Regel, Nutzung und Freigaben unveraendert",
                Stand() == vorher);
        }
    }
}
