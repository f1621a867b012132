using System.Globalization;
using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// Test-Satz der Sperrmeldungen auf dem PC.
///
/// Die Regel bei jedem Fall: erst die Durchsetzung (ScreenTimeEngine) fragen,
/// dann muss die Meldung der von ihr ermittelten Lage entsprechen. Zusaetzlich
/// ein Raster ueber Regeln, Nutzungen, Programme, Tage und Uhrzeiten
/// (siehe <see cref="Konsistenz"/>).
/// </summary>
public static class SperrMeldungTests
{
    private static readonly TimeZoneInfo Madrid = TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid");

    private static readonly string[] Arten = ["Spiele", "Soziale Netzwerke", "Unterhaltung", "Web", "Lernen"];
    private static readonly string[] Wochentage =
        ["Sonntag", "Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag"];

    // Was in einem Kindertext nicht vorkommt: Programmnamen, Kategorien
    // (= Art), Regelnamen (Budget, Schedule), englische Gruende, Entschuldigung
    // und Selbstbeschuldigung.
    private static readonly string[] Verboten =
    [
        ".exe", "Kategorie", "Budget", "Schedule", "Downtime", "Category", "Paused",
        "Evaluate", "Fehler", "schuld", "verboten", "falsch", "Exception",
    ];

    private static readonly Dictionary<string, string> ArtApp = new()
    {
        ["Spiele"] = "steam.exe",
        ["Soziale Netzwerke"] = "discord.exe",
        ["Unterhaltung"] = "netflix.exe",
        ["Web"] = "brave.exe",
        ["Lernen"] = "lernapp.exe",
    };

    private const string Steam = "steam.exe";
    private const string Discord = "discord.exe";
    private const string Netflix = "netflix.exe";
    private const string Brave = "brave.exe";
    private const string Lernapp = "lernapp.exe";
    private const string Fremd = "unbekannt.exe";
    private const string Word = "winword.exe";

    private static DateTimeOffset L(string local)
    {
        var dt = DateTime.ParseExact(local, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        return new DateTimeOffset(dt, Madrid.GetUtcOffset(dt));
    }

    private static ScheduleWindow F(string name, int von, int bis, params string[] kat) =>
        new(name, new TimeOnly(von, 0), new TimeOnly(bis, 0), new HashSet<string>(kat));

    private static ScreenTimePolicy P(bool zeitplan = true, bool schlaf = true,
        int? budgetWochenende = 180, bool sonderplan = false, bool kreativ = false)
    {
        var p = new ScreenTimePolicy
        {
            Version = 1,
            TimeZoneId = "Europe/Madrid",
            School = new DayRules
            {
                BudgetMinutes = 120,
                Downtime = schlaf ? [new TimeWindow(new TimeOnly(21, 30), new TimeOnly(7, 0))] : [],
                CategoryMinutes = new Dictionary<string, int>
                {
                    ["Spiele"] = 60, ["Soziale Netzwerke"] = 30, ["Unterhaltung"] = 60, ["Web"] = 45,
                },
                Schedule = zeitplan
                    ? [
                        F("Lernen", 15, 16, "Lernen"),
                        F("Freizeit", 16, 20, "Spiele", "Lernen", "Soziale Netzwerke", "Unterhaltung", "Web"),
                    ]
                    : [],
            },
            Weekend = new DayRules
            {
                BudgetMinutes = budgetWochenende,
                Downtime = schlaf ? [new TimeWindow(new TimeOnly(22, 30), new TimeOnly(8, 0))] : [],
                CategoryMinutes = new Dictionary<string, int>
                {
                    ["Spiele"] = 90, ["Soziale Netzwerke"] = 45, ["Unterhaltung"] = 90, ["Web"] = 60,
                },
                Schedule = zeitplan ? [F("Wochenende", 10, 20, "Spiele", "Lernen", "Soziale Netzwerke", "Unterhaltung", "Web")] : [],
            },
            AlwaysAllowed = new HashSet<string> { Word },
            AppCategories = new Dictionary<string, string>
            {
                [Steam] = "Spiele", [Discord] = "Soziale Netzwerke", [Netflix] = "Unterhaltung",
                [Brave] = "Web", [Lernapp] = "Lernen",
            },
        };
        if (sonderplan)
        {
            p.ScheduleOverrides[new DateOnly(2026, 11, 5)] = [F("Ausflug", 10, 12, "Spiele")];
        }
        if (kreativ)
        {
            p.School.CategoryMinutes["Kreativ"] = 30;
            p.AppCategories["paint.exe"] = "Kreativ";
        }
        return p;
    }

    private static WiederFrei W(string uhrzeit, string? tag) => new(L("2026-11-05 07:00"), uhrzeit, tag);

    private static ScreenTimeLedger Genutzt(ScreenTimePolicy p, string tag, params (string app, int min)[] nutzung)
    {
        var led = new ScreenTimeLedger();
        var zeit = L(tag + " 08:00");
        foreach (var (app, min) in nutzung)
        {
            led.Add(p, zeit, zeit.AddMinutes(min), app, null);
            zeit = zeit.AddMinutes(min);
        }
        return led;
    }

    // =================================================================
    // Tabelle
    // =================================================================

    public static void Ausfuehren(Action<string, bool> check)
    {
        Tabelle(check);
        Besonderes(check);
        Konsistenz(check);
        Anfragen(check);
        Praezise(check);
    }

    private static void Fall(Action<string, bool> check, string name, ScreenTimePolicy p,
        ScreenTimeLedger led, string jetzt, string app, BlockReason grund, string titel, string satz, string wieder,
        string? hinweis = null, ScreenTimeGrant[]? g = null, DateTimeOffset? zeit = null)
    {
        var jetztZeit = zeit ?? L(jetzt);
        var u = ScreenTimeEngine.Evaluate(p, led, g ?? Array.Empty<ScreenTimeGrant>(), jetztZeit, app, false, 0);
        var m = SperrMeldungen.Aus(p, led, g ?? Array.Empty<ScreenTimeGrant>(), jetztZeit, app, u);
        check(
            $"Sperrmeldung {name}: Grund {grund}, Titel '{titel}', Satz '{satz}', Wieder '{wieder}', " +
            $"Hinweis '{hinweis}' [ist: {u.Reason} | {m?.Titel} | {m?.Satz} | {m?.Wieder} | {m?.Hinweis}]",
            u is not null && u.State == UsageState.Blocked && u.Reason == grund && m is not null
            && m.Grund == grund && m.Titel == titel && m.Satz == satz && m.Wieder == wieder
            && m.Hinweis == hinweis && m.Anfrage?.Art == "zeit" && m.Anfrage?.Knopf == "Um mehr Zeit bitten");
    }

    private static void Tabelle(Action<string, bool> check)
    {
        var pWir = P();
        Fall(check, "Spielezeit aufgebraucht (Zeitplan, Mi 17:00)", pWir,
            Genutzt(pWir, "2026-11-04", (Steam, 60)), "2026-11-04 17:00", Steam,
            BlockReason.Category, "Zeitlimit",
            "Deine Spielezeit ist für heute vorbei.", "Morgen ab 16:00 Uhr darfst du wieder spielen.");
        var pNur = P(zeitplan: false);
        Fall(check, "Spielezeit aufgebraucht (ohne Zeitplan, Schlafenszeit bis 07:00)", pNur,
            Genutzt(pNur, "2026-11-04", (Steam, 60)), "2026-11-04 17:00", Steam,
            BlockReason.Category, "Zeitlimit",
            "Deine Spielezeit ist für heute vorbei.", "Morgen ab 07:00 Uhr darfst du wieder spielen.");
        var pLeer = P(zeitplan: false, schlaf: false);
        Fall(check, "Spielezeit aufgebraucht (ohne Zeitplan, ohne Schlafenszeit): morgen ab Mitternacht = nur 'Morgen'",
            pLeer, Genutzt(pLeer, "2026-11-04", (Steam, 60)), "2026-11-04 17:00", Steam,
            BlockReason.Category, "Zeitlimit",
            "Deine Spielezeit ist für heute vorbei.", "Morgen darfst du wieder spielen.");

        Fall(check, "Soziale Netzwerke aufgebraucht", pWir,
            Genutzt(pWir, "2026-11-04", (Discord, 30)), "2026-11-04 17:00", Discord,
            BlockReason.Category, "Zeitlimit",
            "Deine Zeit für Soziale Netzwerke ist für heute vorbei.",
            "Morgen ab 16:00 Uhr darfst du wieder Soziale Netzwerke nutzen.");
        Fall(check, "Unterhaltung aufgebraucht", pWir,
            Genutzt(pWir, "2026-11-04", (Netflix, 60)), "2026-11-04 17:00", Netflix,
            BlockReason.Category, "Zeitlimit",
            "Deine Unterhaltungszeit ist für heute vorbei.",
            "Morgen ab 16:00 Uhr darfst du wieder Unterhaltungsprogramme nutzen.");
        Fall(check, "Web aufgebraucht", pWir,
            Genutzt(pWir, "2026-11-04", (Brave, 45)), "2026-11-04 17:00", Brave,
            BlockReason.Category, "Zeitlimit",
            "Deine Zeit im Web ist für heute vorbei.", "Morgen ab 16:00 Uhr darfst du wieder ins Web gehen.");
        var pKreativ = P(zeitplan: false, schlaf: false, kreativ: true);
        Fall(check, "Unbekannte Art 'Kreativ' aufgebraucht (kein Geschlecht erfunden)", pKreativ,
            Genutzt(pKreativ, "2026-11-04", ("paint.exe", 30)), "2026-11-04 17:00", "paint.exe",
            BlockReason.Category, "Zeitlimit",
            "Deine Zeit für Programme der Art „Kreativ“ ist für heute vorbei.",
            "Morgen darfst du wieder Programme der Art „Kreativ“ nutzen.");

        var led120 = Genutzt(pWir, "2026-11-04", (Lernapp, 120));
        Fall(check, "Tageslimit aufgebraucht (Lernprogramm; morgen 15:00 fuer alles)", pWir, led120,
            "2026-11-04 17:00", Lernapp, BlockReason.Budget, "Zeitlimit",
            "Deine Bildschirmzeit für heute ist aufgebraucht.",
            "Morgen ab 15:00 Uhr darfst du wieder lernen.");
        Fall(check, "Tageslimit aufgebraucht (Spiel: erst morgen 16:00 im Freizeitfenster)", pWir, led120,
            "2026-11-04 17:00", Steam, BlockReason.Budget, "Zeitlimit",
            "Deine Bildschirmzeit für heute ist aufgebraucht.",
            "Morgen ab 16:00 Uhr darfst du wieder spielen.");

        // Zeitplan, Fenstergrund (Mi 20:00 ist nach dem Freizeitfenster).
        Fall(check, "Freizeitfenster beendet (Mi 20:00): Spiel", pWir, new ScreenTimeLedger(), "2026-11-04 20:00", Steam,
            BlockReason.Schedule, "Keine Bildschirmzeit", "Deine Bildschirmzeit ist für jetzt zu Ende.",
            "Morgen ab 16:00 Uhr darfst du wieder spielen.");
        Fall(check, "Freizeitfenster beendet (Mi 20:00): Lernprogramm", pWir, new ScreenTimeLedger(), "2026-11-04 20:00", Lernapp,
            BlockReason.Schedule, "Keine Bildschirmzeit", "Deine Bildschirmzeit ist für jetzt zu Ende.",
            "Morgen ab 15:00 Uhr darfst du wieder lernen.");
        Fall(check, "Vor dem ersten Fenster (Mi 12:00): noch nichts eingeplant, Spiel ab 16:00", pWir, new ScreenTimeLedger(),
            "2026-11-04 12:00", Steam, BlockReason.Schedule, "Keine Bildschirmzeit",
            "Jetzt ist keine Bildschirmzeit eingeplant.", "Ab 16:00 Uhr darfst du wieder spielen.");
        Fall(check, "Vor dem ersten Fenster (Mi 12:00): Lernprogramm ab 15:00", pWir, new ScreenTimeLedger(), "2026-11-04 12:00", Lernapp,
            BlockReason.Schedule, "Keine Bildschirmzeit",
            "Jetzt ist keine Bildschirmzeit eingeplant.", "Ab 15:00 Uhr darfst du wieder lernen.");
        // Im Fenster, nicht erlaubt.
        Fall(check, "Lernfenster 15-16 (Mi 15:30): Spiele nicht erlaubt, Lernprogramme gehen weiter", pWir, new ScreenTimeLedger(),
            "2026-11-04 15:30", Steam, BlockReason.Schedule, "Gerade nicht erlaubt",
            "Spiele sind jetzt nicht erlaubt.", "Ab 16:00 Uhr darfst du wieder spielen.",
            hinweis: "Lernprogramme kannst du weiter nutzen.");
        Fall(check, "Lernfenster (Mi 15:30): Soziale Netzwerke nicht erlaubt", pWir, new ScreenTimeLedger(), "2026-11-04 15:30", Discord,
            BlockReason.Schedule, "Gerade nicht erlaubt",
            "Soziale Netzwerke sind jetzt nicht erlaubt.", "Ab 16:00 Uhr darfst du wieder Soziale Netzwerke nutzen.",
            hinweis: "Lernprogramme kannst du weiter nutzen.");
        Fall(check, "Lernfenster (Mi 15:30): unbekanntes Programm - keine Zeit erfunden", pWir, new ScreenTimeLedger(),
            "2026-11-04 15:30", Fremd, BlockReason.Schedule, "Gerade nicht erlaubt",
            "Dieses Programm ist jetzt nicht erlaubt.", "Wann es wieder geht, ist noch nicht bekannt.",
            hinweis: "Lernprogramme kannst du weiter nutzen.");
        // Tageslimit erreicht, trotzdem Zeitplan-Sperre.
        Fall(check, "Lernfenster, Tageslimit aufgebraucht: KEIN Hinweis 'Lernprogramme weiter' (die Regel erlaubt gerade nichts mehr)",
            pWir, led120, "2026-11-04 15:30", Steam, BlockReason.Schedule, "Gerade nicht erlaubt",
            "Spiele sind jetzt nicht erlaubt.", "Morgen ab 16:00 Uhr darfst du wieder spielen.");
        // Lernen-Limit aufgebraucht: auch das Lernprogramm ist jetzt gesperrt.
        Fall(check, "Lernfenster, Lernen-Limit aufgebraucht: KEIN Hinweis (Probe-Programm der Art Lernen waere gesperrt)",
            LernLimit(), Genutzt(LernLimit(), "2026-11-04", (Lernapp, 30)), "2026-11-04 15:30", Steam,
            BlockReason.Schedule, "Gerade nicht erlaubt",
            "Spiele sind jetzt nicht erlaubt.", "Ab 16:00 Uhr darfst du wieder spielen.");

        // Tageslimit 0 am Wochenende: nach dem Freitagsfenster geht es erst am Montag 16:00
        // weiter = Wochentag + Uhrzeit, nie 'morgen'.
        var pO = P(budgetWochenende: 0);
        Fall(check, "Freitag 20:30 nach dem Fenster, Wochenende ohne Zeit (Tageslimit 0): erst Montag - Wochentag statt 'morgen'",
            pO, new ScreenTimeLedger(), "2026-11-06 20:30", Steam, BlockReason.Schedule, "Keine Bildschirmzeit",
            "Deine Bildschirmzeit ist für jetzt zu Ende.", "Am Montag ab 16:00 Uhr darfst du wieder spielen.");
        // Sonderplan morgen.
        var pSonder = P(sonderplan: true);
        Fall(check, "Sonderplan morgen (Ausflug 10-12 nur Spiele): morgen 10:00 ist das Spiel das Erste, was geht = 'Bildschirmzeit'",
            pSonder, new ScreenTimeLedger(), "2026-11-04 20:30", Steam, BlockReason.Schedule, "Keine Bildschirmzeit",
            "Deine Bildschirmzeit ist für jetzt zu Ende.", "Morgen ab 10:00 Uhr darfst du wieder spielen.");
        Fall(check, "Sonderplan morgen: Lernprogramm erst Freitag 15:00 (nicht 'morgen')", pSonder, new ScreenTimeLedger(),
            "2026-11-04 20:30", Lernapp, BlockReason.Schedule, "Keine Bildschirmzeit",
            "Deine Bildschirmzeit ist für jetzt zu Ende.", "Am Freitag ab 15:00 Uhr darfst du wieder lernen.");

        // Schlafenszeit, Hin und Zurueck und Grenzen.
        Fall(check, "Schlafenszeit Mi 22:00: morgen 07:00", pNur, new ScreenTimeLedger(), "2026-11-04 22:00", Lernapp,
            BlockReason.Downtime, "Schlafenszeit", "Jetzt ist Schlafenszeit.", "Morgen ab 07:00 Uhr hast du wieder Bildschirmzeit.");
        Fall(check, "Schlafenszeit Mi 23:59: noch 'morgen'", pNur, new ScreenTimeLedger(), "2026-11-04 23:59", Steam,
            BlockReason.Downtime, "Schlafenszeit", "Jetzt ist Schlafenszeit.", "Morgen ab 07:00 Uhr hast du wieder Bildschirmzeit.");
        Fall(check, "Schlafenszeit Do 00:00: schon 'heute' (nur Uhrzeit)", pNur, new ScreenTimeLedger(), "2026-11-05 00:00", Steam,
            BlockReason.Downtime, "Schlafenszeit", "Jetzt ist Schlafenszeit.", "Ab 07:00 Uhr hast du wieder Bildschirmzeit.");
        Fall(check, "Schlafenszeit Do 02:00", pNur, new ScreenTimeLedger(), "2026-11-05 02:00", Lernapp,
            BlockReason.Downtime, "Schlafenszeit", "Jetzt ist Schlafenszeit.", "Ab 07:00 Uhr hast du wieder Bildschirmzeit.");
        Fall(check, "Schlafenszeit Sa 23:00 (Wochenende 22:30-08:00): morgen 08:00", pNur, new ScreenTimeLedger(),
            "2026-11-07 23:00", Lernapp, BlockReason.Downtime, "Schlafenszeit",
            "Jetzt ist Schlafenszeit.", "Morgen ab 08:00 Uhr hast du wieder Bildschirmzeit.");
        Fall(check, "Schlafenszeit So 23:00: Montag-Morgen = morgen 08:00 (Nachlauf der Sonntags-Zeit)", pNur, new ScreenTimeLedger(),
            "2026-11-08 23:00", Lernapp, BlockReason.Downtime, "Schlafenszeit",
            "Jetzt ist Schlafenszeit.", "Morgen ab 08:00 Uhr hast du wieder Bildschirmzeit.");

        // Zeitumstellung in Europe/Madrid.
        Fall(check, "Zeitumstellung Fruehjahr: Sa 27.03.2027 23:00 -> morgen 08:00", pNur, new ScreenTimeLedger(),
            "2027-03-27 23:00", Lernapp, BlockReason.Downtime, "Schlafenszeit",
            "Jetzt ist Schlafenszeit.", "Morgen ab 08:00 Uhr hast du wieder Bildschirmzeit.");
        Fall(check, "Zeitumstellung Fruehjahr: So 28.03.2027 03:30 (gerade nach dem Sprung) -> heute 08:00", pNur, new ScreenTimeLedger(),
            "2027-03-28 03:30", Lernapp, BlockReason.Downtime, "Schlafenszeit",
            "Jetzt ist Schlafenszeit.", "Ab 08:00 Uhr hast du wieder Bildschirmzeit.");
        Fall(check, "Zeitumstellung Herbst: Sa 30.10.2027 23:00 -> morgen 08:00", pNur, new ScreenTimeLedger(),
            "2027-10-30 23:00", Lernapp, BlockReason.Downtime, "Schlafenszeit",
            "Jetzt ist Schlafenszeit.", "Morgen ab 08:00 Uhr hast du wieder Bildschirmzeit.");
        var herbstErst = new DateTimeOffset(2027, 10, 31, 2, 30, 0, TimeSpan.FromHours(2)); // erstes Mal, +02:00
        var herbstZweit = new DateTimeOffset(2027, 10, 31, 2, 30, 0, TimeSpan.FromHours(1)); // zweites Mal, +01:00
        Fall(check, "Zeitumstellung Herbst: So 31.10.2027 02:30 (erstes Mal, +02:00) -> heute 08:00", pNur,
            new ScreenTimeLedger(), "", Lernapp, BlockReason.Downtime, "Schlafenszeit",
            "Jetzt ist Schlafenszeit.", "Ab 08:00 Uhr hast du wieder Bildschirmzeit.", zeit: herbstErst);
        Fall(check, "Zeitumstellung Herbst: So 31.10.2027 02:30 (zweites Mal, +01:00) -> heute 08:00", pNur,
            new ScreenTimeLedger(), "", Lernapp, BlockReason.Downtime, "Schlafenszeit",
            "Jetzt ist Schlafenszeit.", "Ab 08:00 Uhr hast du wieder Bildschirmzeit.", zeit: herbstZweit);

        // Zeitzonen: Regel-Zeitzone, nicht Geraetezeit.
        Fall(check, "Regel-Zeitzone: jetzt als UTC 16:00Z (= 17:00 Madrid): Uhrzeit in Madrid", pWir,
            Genutzt(pWir, "2026-11-04", (Steam, 60)),
            "", Steam, BlockReason.Category, "Zeitlimit", "Deine Spielezeit ist für heute vorbei.",
            "Morgen ab 16:00 Uhr darfst du wieder spielen.", zeit: L("2026-11-04 17:00").ToUniversalTime());
        Fall(check, "Regel-Zeitzone: Mitternacht Madrid (Di 23:30Z = Mi 00:30 Madrid, Winterzeit): schon 'heute'",
            pNur, new ScreenTimeLedger(), "", Lernapp, BlockReason.Downtime, "Schlafenszeit",
            "Jetzt ist Schlafenszeit.", "Ab 07:00 Uhr hast du wieder Bildschirmzeit.",
            zeit: new DateTimeOffset(2026, 11, 3, 23, 30, 0, TimeSpan.Zero));
        // Auszeit der Eltern.
        var auszeit = ScreenTimeGrant.PauseUntil(L("2026-11-04 15:00"), L("2026-11-04 16:30"), "Eltern");
        Fall(check, "Auszeit der Eltern bis 16:30", pLeer, new ScreenTimeLedger(), "2026-11-04 15:10", Lernapp,
            BlockReason.Paused, "Auszeit", "Deine Eltern haben eine Auszeit eingestellt.",
            "Ab 16:30 Uhr hast du wieder Bildschirmzeit.", g: [auszeit]);
    }

    private static ScreenTimePolicy LernLimit()
    {
        var p = P();
        p.School.CategoryMinutes["Lernen"] = 30;
        return p;
    }

    // =================================================================
    // Besonderes: Programm gesperrt, Uebersicht, JSON, Namen, Text, Anfrage
    // =================================================================

    private static void Besonderes(Action<string, bool> check)
    {
        var p = P();
        var leer = new ScreenTimeLedger();
        var jetzt = L("2026-11-04 17:00");
        var d = new UsageDecision(UsageState.Blocked, BlockReason.Program, 0, UsageWarning.None);
        var m = SperrMeldungen.Aus(p, leer, Array.Empty<ScreenTimeGrant>(), jetzt, Steam, d);
        check(
            "Sperrmeldung Programm gesperrt (Eltern): eigener Grund, die Eltern entscheiden, " +
            $"Anfrage = Freigabe (nicht 'mehr Zeit') [{m?.Satz} | {m?.Wieder}]",
            m is not null && m.Titel == "Gesperrt"
            && m.Satz == "Deine Eltern haben dieses Programm auf diesem PC gesperrt."
            && m.Wieder == "Ob du es wieder nutzen darfst, entscheiden deine Eltern."
            && m.WiederAb is null && m.Hinweis is null
            && m.Anfrage == new SperrAnfrage("programm", "Eltern um Freigabe bitten"));

        // Nichts gesperrt -> keine Meldung (Lernprogramm im Lernfenster).
        check("Sperrmeldung: nicht gesperrt (Lernprogramm im Lernfenster) -> keine Meldung, also kein Knopf",
            SperrMeldungen.Aus(p, leer, Array.Empty<ScreenTimeGrant>(), L("2026-11-04 15:30"), Lernapp,
                ScreenTimeEngine.Evaluate(p, leer, Array.Empty<ScreenTimeGrant>(), L("2026-11-04 15:30"), Lernapp)) is null);
        // 'Immer erlaubt' laeuft auch ausserhalb jedes Fensters weiter.
        var uErlaubt = ScreenTimeEngine.Evaluate(p, leer, Array.Empty<ScreenTimeGrant>(), L("2026-11-04 20:00"), Word);
        check("Sperrmeldung: 'Immer erlaubt' laeuft auch ausserhalb jedes Fensters weiter (Word Mi 20:00) -> keine Meldung",
            uErlaubt is not null && uErlaubt.State == UsageState.AlwaysAllowed
            && SperrMeldungen.Aus(p, leer, Array.Empty<ScreenTimeGrant>(), L("2026-11-04 20:00"), Word,
                ScreenTimeEngine.Evaluate(p, leer, Array.Empty<ScreenTimeGrant>(), L("2026-11-04 20:00"), Word)) is null);
        // Freigegebene Zeit, kein Grund -> keine Meldung.
        check("Sperrmeldung: freigegebene Zeit (Pause der Eltern ist vorbei) -> keine Meldung",
            SperrMeldungen.Aus(p, leer, Array.Empty<ScreenTimeGrant>(), jetzt, Lernapp,
                new UsageDecision(UsageState.Allowed, BlockReason.None, 600, UsageWarning.None)) is null);
        check("Sperrmeldung: Grund 'None' ergibt keine Meldung (SperrMeldungen.Erstellen)",
            SperrMeldungen.Erstellen(new SperrKontext(BlockReason.None, null, true, null, false, false, false,
                Array.Empty<string>())) is null);

        // Uebersicht (App: null): dieselben Saetze, ohne Programmnamen. Tageslimit aufgebraucht.
        var ledLimit = Genutzt(p, "2026-11-04", (Lernapp, 120));
        var uTag = ScreenTimeEngine.EvaluateUebersicht(p, ledLimit, Array.Empty<ScreenTimeGrant>(), jetzt);
        var mTag = SperrMeldungen.Aus(p, ledLimit, Array.Empty<ScreenTimeGrant>(), jetzt, null, uTag);
        check($"Sperrmeldung Uebersicht Tageslimit: Satz + 'Morgen ab 15:00 Uhr hast du wieder Bildschirmzeit.' " +
              $"[{mTag?.Satz} | {mTag?.Wieder}]",
            mTag is not null
            && mTag.Satz == "Deine Bildschirmzeit für heute ist aufgebraucht."
            && mTag.Wieder == "Morgen ab 15:00 Uhr darfst du wieder lernen."
            && mTag.Hinweis is null);
        // Uebersicht nach dem Fenster: 'ist für jetzt zu Ende' + morgen 15:00.
        var jetztUhr = L("2026-11-04 20:00");
        var mScheduleMi = SperrMeldungen.Aus(p, leer, Array.Empty<ScreenTimeGrant>(), jetztUhr, null,
            ScreenTimeEngine.EvaluateUebersicht(p, leer, Array.Empty<ScreenTimeGrant>(), jetztUhr));
        check("Sperrmeldung Uebersicht nach dem Fenster (Mi 20:00): 'zu Ende' + morgen 15:00 " +
              $"[{mScheduleMi?.Satz} | {mScheduleMi?.Wieder}]",
            mScheduleMi is not null && mScheduleMi.Titel == "Keine Bildschirmzeit"
            && mScheduleMi.Satz == "Deine Bildschirmzeit ist für jetzt zu Ende."
            && mScheduleMi.Wieder == "Morgen ab 15:00 Uhr darfst du wieder lernen.");
        // Uebersicht im Lernfenster: nicht gesperrt (Lernen erlaubt).
        var jetztLern = L("2026-11-04 15:30");
        check("Sperrmeldung Uebersicht im Lernfenster: nicht gesperrt (eine Art ist erlaubt) -> keine Meldung",
            SperrMeldungen.Aus(p, leer, Array.Empty<ScreenTimeGrant>(), jetztLern, null,
                ScreenTimeEngine.EvaluateUebersicht(p, leer, Array.Empty<ScreenTimeGrant>(), jetztLern)) is null);

        // Zeitform (Wieder ...).
        check("Zeitform: heute 16:00 -> 'Ab 16:00 Uhr hast du wieder Bildschirmzeit.'",
            WiederText(W("16:00", null)) == "Ab 16:00 Uhr hast du wieder Bildschirmzeit.");
        check("Zeitform: morgen 07:00 / morgen 00:00",
            WiederText(W("07:00", "morgen")) == "Morgen ab 07:00 Uhr hast du wieder Bildschirmzeit."
            && WiederText(W("00:00", "morgen")) == "Morgen hast du wieder Bildschirmzeit.");
        check("Zeitform: Wochentag 'Montag 07:00' / 'Montag 00:00'",
            WiederText(W("07:00", "Montag")) == "Am Montag ab 07:00 Uhr hast du wieder Bildschirmzeit."
            && WiederText(W("00:00", "Montag")) == "Am Montag hast du wieder Bildschirmzeit.");
        check("Zeitform: ab einer Woche mit Datum",
            WiederText(W("07:00", "Mittwoch, 11.11.")) == "Am Mittwoch, 11.11., ab 07:00 Uhr hast du wieder Bildschirmzeit.");
        check("Zeitform: nicht bestimmbar -> ehrlich 'noch nicht bekannt', keine Uhrzeit erfunden",
            WiederText(new WiederFrei(null, null, null)) == "Wann es wieder geht, ist noch nicht bekannt.");

        // Art-Name: grossgeschrieben, von internen Schreibweisen befreit, kuerzbar.
        check("Art-Name: 'SPIELE' (Grossschreibung egal) -> 'Spielezeit'",
            SatzZuArt("SPIELE") == "Deine Spielezeit ist für heute vorbei.");
        check("Art-Name: Steuerzeichen und Anfuehrungszeichen entfernt, auf 40 Zeichen gekuerzt",
            SatzZuArt("Ab\nc\"d") == "Deine Zeit für Programme der Art „Abcd“ ist für heute vorbei."
            && SatzZuArt(new string('x', 80)) == "Deine Zeit für Programme der Art „" + new string('x', 40) + "“ ist für heute vorbei.");
        check("Art-Name: leer -> neutraler Satz ohne Art",
            SatzZuArt("  ") == "Deine Zeit für diese Programme ist für heute vorbei.");

        // JSON: Hin und Zurueck, Namen klein.
        var m2 = SperrMeldungen.Aus(p, Genutzt(p, "2026-11-04", (Steam, 60)), Array.Empty<ScreenTimeGrant>(),
            jetzt, Steam, ScreenTimeEngine.Evaluate(p, Genutzt(p, "2026-11-04", (Steam, 60)),
                Array.Empty<ScreenTimeGrant>(), jetzt, Steam))!;
        var json = JsonSerializer.Serialize(m2, ScreenTimeJson.Options);
        var zurueck = JsonSerializer.Deserialize<SperrMeldung>(json, ScreenTimeJson.Options);
        check($"Sperrmeldung JSON: Hin und zurueck identisch, Namen klein ({json[..Math.Min(json.Length, 90)]}...)",
            zurueck == m2 && json.Contains("\"satz\"", StringComparison.Ordinal)
            && json.Contains("\"anfrage\":{\"art\":\"zeit\"", StringComparison.Ordinal));

        // Ja/Nein-Dialog: Satz, Zeitform und die Frage, ueber dieselbe SperrAnfrage.
        var dlg = m2.Dialog();
        check($"Ja/Nein-Text: Satz, Zeit und Frage, ohne '.exe' [{dlg.Replace("\n", "|")}]",
            dlg == "Deine Spielezeit ist für heute vorbei.\n\nMorgen ab 16:00 Uhr darfst du wieder spielen.\n\n" +
                   "Möchtest du deine Eltern um mehr Zeit bitten?");
        check("Ja/Nein-Text bei Programm-Sperre fragt nach der Freigabe (nicht nach mehr Zeit)",
            m!.Dialog().EndsWith("Möchtest du deine Eltern bitten, das Programm freizugeben?", StringComparison.Ordinal)
            && !m.Dialog().Contains("mehr Zeit", StringComparison.Ordinal));
        var mLernLernfenster = SperrMeldungen.Aus(p, leer, Array.Empty<ScreenTimeGrant>(), jetztLern, Steam,
            ScreenTimeEngine.Evaluate(p, leer, Array.Empty<ScreenTimeGrant>(), jetztLern, Steam))!;
        var dlg2 = mLernLernfenster.Dialog();
        check($"Ja/Nein-Text im Lernfenster nennt auch, was weitergeht [{dlg2.Replace("\n", "|")}]",
            dlg2 == "Spiele sind jetzt nicht erlaubt.\n\nAb 16:00 Uhr darfst du wieder spielen. " +
                    "Lernprogramme kannst du weiter nutzen.\n\nMöchtest du deine Eltern um mehr Zeit bitten?");

        string? WiederText(WiederFrei w) =>
            SperrMeldungen.Erstellen(new SperrKontext(BlockReason.Downtime, null, false, w, true, false, false,
                Array.Empty<string>()))?.Wieder;
        string? SatzZuArt(string kategorie) =>
            SperrMeldungen.Erstellen(new SperrKontext(BlockReason.Category, kategorie, true, W("07:00", "morgen"),
                false, false, false, Array.Empty<string>()))?.Satz;
    }

    // =================================================================
    // Konsistenz: Satz und ermittelte Sperre stimmen fuer jeden Fall
    // des Rasters ueberein.
    // =================================================================

    private static void Konsistenz(Action<string, bool> check)
    {
        // Pruefzeitpunkte je Tag, mit den Grenzen der Fenster und Schlafenszeiten.
        var zeitpunkte = new[] { "00:00", "00:01", "06:59", "07:00", "07:30", "08:00", "10:00", "12:00",
            "14:59", "15:00", "15:30", "16:00", "17:00", "19:59", "20:00", "21:29", "21:30", "22:29",
            "22:30", "23:59" };
        var (faelle, gesperrt, mitZeit, mitHinweis) = (0, 0, 0, 0);
        var fehler = new Dictionary<string, List<string>>();
        void Fehl(string regel, string text)
        {
            if (!fehler.TryGetValue(regel, out var liste)) fehler[regel] = liste = [];
            if (liste.Count < 3) liste.Add(text);
            else if (liste.Count == 3) liste.Add("...");
        }
        var regeln = new (string Name, ScreenTimePolicy P)[]
        {
            ("Zeitplan + Schlafenszeit", P()),
            ("nur Schlafenszeit", P(zeitplan: false)),
            ("Wochenende ohne Zeit + Sonderplan", P(budgetWochenende: 0, sonderplan: true)),
            ("weder Zeitplan noch Schlafenszeit", P(zeitplan: false, schlaf: false)),
        };
        var tage = Enumerable.Range(0, 7).Select(i => new DateOnly(2026, 11, 4).AddDays(i))
            .Concat(Enumerable.Range(0, 5).Select(i => new DateOnly(2027, 3, 26).AddDays(i)))
            .Concat(Enumerable.Range(0, 5).Select(i => new DateOnly(2027, 10, 29).AddDays(i))).ToArray();
        var programme = new[] { Steam, Discord, Lernapp, Brave, Fremd, Word };
        foreach (var (name, p) in regeln)
        {
            foreach (var tag in tage)
            {
                foreach (var uhr in zeitpunkte)
                {
                    var t = L(tag.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " " + uhr);
                    var tagS = tag.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    var nutzungen = new (string Name, ScreenTimeLedger L)[]
                    {
                        ("leer", new ScreenTimeLedger()),
                        ("Spiele voll", Genutzt(p, tagS, (Steam, 60))),
                        ("Tageslimit voll", Genutzt(p, tagS, (Steam, 60), (Discord, 30), (Lernapp, 30))),
                    };
                    foreach (var (nutzung, led) in nutzungen)
                    {
                        foreach (var app in programme)
                        {
                            faelle++;
                            var kontext = $"{name} / {nutzung} / {app} / {tagS} {uhr}";
                            var u = ScreenTimeEngine.Evaluate(p, led, Array.Empty<ScreenTimeGrant>(), t, app);
                            var m = SperrMeldungen.Aus(p, led, Array.Empty<ScreenTimeGrant>(), t, app, u);
                            // P1: Meldung genau dann, wenn gesperrt.
                            if ((u.State == UsageState.Blocked) != (m is not null))
                            {
                                Fehl("P1 Meldung genau dann, wenn gesperrt", kontext);
                                continue;
                            }
                            if (m is null) continue;
                            gesperrt++;
                            // P2: der Grund nennt dieselbe Sperre wie die Durchsetzung.
                            if (m.Grund != u.Reason)
                                Fehl("P2 Grund wie die Durchsetzung", $"{kontext} ({u.Reason}/{m.Grund})");
                            // P8: jede Zeit-Sperre zeigt den einen Bitte-Satz, keine Programm-Freigabe.
                            if (m.Anfrage?.Art != "zeit")
                                Fehl("P8 gesperrt -> Bitte um mehr Zeit moeglich", kontext);
                            var alle = string.Join(" | ", m.Titel, m.Satz, m.Wieder, m.Hinweis);
                            // P6: keine Entschuldigung, Selbstbeschuldigung, Programmnamen oder Internes.
                            if (Verboten.FirstOrDefault(v => alle.Contains(v, StringComparison.OrdinalIgnoreCase)) is { } v)
                                Fehl("P6 kindgerechte Sprache", $"{kontext} enthaelt '{v}'");
                            if (m.WiederAb is { } wieder)
                            {
                                mitZeit++;
                                // P3: zur genannten Zeit erlaubt; eine Minute vorher gesperrt.
                                if (ScreenTimeEngine.Evaluate(p, led, Array.Empty<ScreenTimeGrant>(), wieder, app).State == UsageState.Blocked)
                                    Fehl("P3a Durchsetzung sperrt zur genannten Zeit nicht mehr", $"{kontext} ({wieder:u})");
                                if (wieder > t.AddMinutes(1) &&
                                    ScreenTimeEngine.Evaluate(p, led, Array.Empty<ScreenTimeGrant>(), wieder.AddMinutes(-1), app).State != UsageState.Blocked)
                                    Fehl("P3b eine Minute vorher sperrt die Durchsetzung noch", $"{kontext} ({wieder:u})");
                                // P4/P5: Tag (heute/morgen/Wochentag) und Uhrzeit in der Regel-Zeitzone;
                                // 00:00 traegt keine Uhrzeit, nur den Tag.
                                var wLokal = p.ToLocal(wieder);
                                var tagUnterschied = wLokal.Date.Subtract(p.ToLocal(t).Date).Days;
                                var erwTag = tagUnterschied <= 0
                                    ? "Ab " : tagUnterschied == 1 ? "Morgen" : "Am " + Wochentage[(int)wLokal.DayOfWeek];
                                var erwUhr = wLokal.ToString("HH:mm", CultureInfo.InvariantCulture);
                                if (m.Wieder is null || !m.Wieder.StartsWith(erwTag, StringComparison.Ordinal))
                                    Fehl("P5 Tag stimmt (heute/morgen/Wochentag)", $"{kontext} ('{m.Wieder}' erwartet '{erwTag}')");
                                else if (erwUhr != "00:00" && !m.Wieder.Contains(erwUhr + " Uhr", StringComparison.Ordinal))
                                    Fehl("P4 Uhrzeit der Regel-Zeitzone steht im Text", $"{kontext} ('{m.Wieder}' erwartet {erwUhr})");
                            }
                            else if (m.Wieder != "Wann es wieder geht, ist noch nicht bekannt.")
                                Fehl("P3c ohne bekannte Zeit sagt der Text 'noch nicht bekannt'", $"{kontext} ('{m.Wieder}')");
                            // P9: 'Bildschirmzeit' nur, wenn zur genannten Zeit jede eingerichtete Art, fuer die
                            // ein Probe-Programm ermittelbar ist, tatsaechlich erlaubt ist.
                            if (m.WiederAb is { } bbWieder && m.Wieder is not null && m.Wieder.Contains("Bildschirmzeit", StringComparison.Ordinal))
                            {
                                var unerfuellt = ArtApp.Where(a => KinderArten.Eingerichtet(p, p.LocalDate(bbWieder)).Contains(a.Key))
                                    .Where(a => !Frei(p, led, bbWieder, a.Value)).Select(a => a.Key).ToList();
                                if (unerfuellt.Count > 0)
                                    Fehl("P9 'Bildschirmzeit' nur, wenn zur genannten Zeit jede Art erlaubt ist",
                                        $"{kontext} ('{m.Wieder}', zu: {string.Join(',', unerfuellt)})");
                            }
                            // P7: der Hinweis erscheint genau dann (im Fenster, Zeitplan-Sperre, ein Probe-Programm
                            // einer Art frei), und nennt genau die jetzt erlaubten.
                            var freieArten = new (string Art, string Sag, bool Drin)[]
                            {
                                ("Lernen", "Lernprogramme", Frei(p, led, t, Lernapp)),
                                ("Spiele", "Spiele", Frei(p, led, t, Steam)),
                                ("Soziale Netzwerke", "Soziale Netzwerke", Frei(p, led, t, Discord)),
                                ("Web", "Web", Frei(p, led, t, Brave)),
                                ("Unterhaltung", "Unterhaltung", Frei(p, led, t, Netflix)),
                            };
                            var soll = u.Reason == BlockReason.Schedule && ZeitAusblick.AktuellesFenster(p, t) is not null
                                       && freieArten.Any(e => e.Drin);
                            if (soll != m.Hinweis is not null)
                                Fehl("P7a Hinweis nur im Fall 'Fenster laeuft, Programm nicht erlaubt, anderes erlaubt'",
                                    $"{kontext} ('{m.Hinweis}')");
                            else if (m.Hinweis is not null)
                            {
                                mitHinweis++;
                                foreach (var e in freieArten)
                                    if (m.Hinweis.Contains(e.Sag, StringComparison.Ordinal) != e.Drin)
                                        Fehl("P7b Hinweis nennt genau die jetzt erlaubten Arten",
                                            $"{kontext} ('{m.Hinweis}', {e.Sag}: erlaubt={e.Drin})");
                            }
                        }
                    }
                }
            }
        }
        // Die Abdeckung kommt aus diesem Test.
        check($"Sperrmeldung Raster: {faelle} Faelle (4 Regeln x 3 Nutzungen x 6 Programme x {tage.Length} Tage x " +
              $"{zeitpunkte.Length} Zeitpunkte, inkl. 23:59/00:00, Wochenende, Sonderplan, " +
              $"Zeitumstellung 28.03./31.10.2027), davon {gesperrt} gesperrt, {mitZeit} mit Zeit, {mitHinweis} mit Hinweis",
            faelle > 20000 && gesperrt > 3000 && mitZeit > 1500 && mitHinweis > 100);
        foreach (var regel in new[]
        {
            "P1 Meldung genau dann, wenn gesperrt", "P2 Grund wie die Durchsetzung",
            "P3a Durchsetzung sperrt zur genannten Zeit nicht mehr", "P3b eine Minute vorher sperrt die Durchsetzung noch",
            "P3c ohne bekannte Zeit sagt der Text 'noch nicht bekannt'", "P4 Uhrzeit der Regel-Zeitzone steht im Text",
            "P5 Tag stimmt (heute/morgen/Wochentag)", "P6 kindgerechte Sprache", "P9 'Bildschirmzeit' nur, wenn zur genannten Zeit jede Art erlaubt ist",
            "P7a Hinweis nur im Fall 'Fenster laeuft, Programm nicht erlaubt, anderes erlaubt'",
            "P7b Hinweis nennt genau die jetzt erlaubten Arten", "P8 gesperrt -> Bitte um mehr Zeit moeglich",
        })
        {
            check("Sperrmeldung Raster " + regel + (fehler.TryGetValue(regel, out var liste)
                ? " - Abweichungen: " + string.Join("; ", liste) : ""), !fehler.ContainsKey(regel));
        }
    }

    // Das Programm ist laut Durchsetzung jetzt nicht gesperrt.
    private static bool Frei(ScreenTimePolicy p, ScreenTimeLedger led, DateTimeOffset now, string app) =>
        ScreenTimeEngine.Evaluate(p, led, Array.Empty<ScreenTimeGrant>(), now, app).State != UsageState.Blocked;

    // =================================================================
    // Anfrage: hoechstens ein Knopf, immer dieselben Fragewoerter
    // =================================================================

    private static void Anfragen(Action<string, bool> check)
    {
        var m = new SperrMeldung(BlockReason.Budget, "t", "Satz.", "Wieder.", null, null);
        check("Anfrage: ohne moegliche Bitte steht im Ja/Nein-Text keine Frage und kein Wort 'bitten'",
            !m.Dialog().Contains("bitten", StringComparison.Ordinal) && m.Dialog() == "Satz.\n\nWieder.");

        var p = P();
        var leer = new ScreenTimeLedger();
        // Jeder Zeit-Grund ergibt denselben Knopf.
        var allezeit = new[] { BlockReason.Budget, BlockReason.Category, BlockReason.Downtime, BlockReason.Paused, BlockReason.Schedule }
            .All(r => SperrMeldungen.Erstellen(new SperrKontext(r, "Spiele", true, W("16:00", null),
                false, false, false, Array.Empty<string>()))?.Anfrage?.Art == "zeit");
        check("Anfrage: bei jeder Zeit-Sperre 'Um mehr Zeit bitten' - nie eine Programm-Freigabe", allezeit);
        // Programm-Sperre: nur die Freigabe-Bitte, keine Zeit-Bitte.
        var mProg = SperrMeldungen.Erstellen(new SperrKontext(BlockReason.Program, "Spiele", true, null,
            false, false, false, Array.Empty<string>()));
        check("Anfrage: bei einer Programm-Sperre der Eltern nur die Freigabe-Bitte, keine Zeit-Bitte",
            mProg is not null && mProg.Anfrage?.Art == "programm" && mProg.Anfrage.Knopf.Contains("Freigabe", StringComparison.Ordinal));
        // Keine Meldung, kein Knopf.
        check("Anfrage: nicht gesperrt -> Aus liefert keine Meldung, damit weder Knopf noch Frage",
            SperrMeldungen.Aus(p, leer, Array.Empty<ScreenTimeGrant>(), L("2026-11-04 17:00"), Steam,
                ScreenTimeEngine.Evaluate(p, leer, Array.Empty<ScreenTimeGrant>(), L("2026-11-04 17:00"), Steam)) is null);
    }

    // =================================================================
    // Praezise Saetze: Art, Sonderplan, mehrere Arten, Gegenproben
    // =================================================================

    private static void Praezise(Action<string, bool> check)
    {
        var leer = new ScreenTimeLedger();
        var pSonder = P(sonderplan: true);
        var jetzt = L("2026-11-05 10:00");
        check("Sonderplan-Vorbedingung: um 10:00 sind laut Durchsetzung nur Spiele erlaubt " +
              "(Lernen, Web, Soziale Netzwerke, Unterhaltung nicht)",
            Frei(pSonder, leer, jetzt, Steam) && !Frei(pSonder, leer, jetzt, Lernapp)
            && !Frei(pSonder, leer, jetzt, Brave) && !Frei(pSonder, leer, jetzt, Discord) && !Frei(pSonder, leer, jetzt, Netflix));
        check("Sonderplan, Uebersicht (kein Programm): 'darfst du wieder spielen' statt allgemeiner 'Bildschirmzeit' " +
              $"[{WiederUebersicht(pSonder, "2026-11-04 20:30")}]",
            WiederUebersicht(pSonder, "2026-11-04 20:30") == "Morgen ab 10:00 Uhr darfst du wieder spielen.");
        check("Sonderplan, Spiel: 'darfst du wieder spielen' " +
              $"[{WiederProgramm(pSonder, "2026-11-04 20:30", Steam)}]",
            WiederProgramm(pSonder, "2026-11-04 20:30", Steam) == "Morgen ab 10:00 Uhr darfst du wieder spielen.");
        check("Sonderplan, Lernprogramm: eigene Zeit (Freitag 15:00), 'wieder lernen' " +
              $"[{WiederProgramm(pSonder, "2026-11-04 20:30", Lernapp)}]",
            WiederProgramm(pSonder, "2026-11-04 20:30", Lernapp) == "Am Freitag ab 15:00 Uhr darfst du wieder lernen.");
        check("Sonderplan, unbekanntes Programm ohne Art: keine falsche Erlaubnis, nur 'dieses Programm' " +
              $"[{WiederProgramm(pSonder, "2026-11-04 20:30", Fremd)}]",
            WiederProgramm(pSonder, "2026-11-04 20:30", Fremd) is { } dF && !dF.Contains("Bildschirmzeit", StringComparison.Ordinal));
        // Ein Fenster mit drei Arten: die Aufzaehlung nennt genau diese.
        var pMehr = P();
        pMehr.School.Schedule = [F("Nachmittag", 17, 19, "Spiele", "Web", "Lernen")];
        check("Mehrere Arten erlaubt: Aufzaehlung genau dieser Arten, kein 'Bildschirmzeit' " +
              $"[{WiederUebersicht(pMehr, "2026-11-04 20:30")}]",
            WiederUebersicht(pMehr, "2026-11-04 20:30") == "Morgen ab 17:00 Uhr darfst du wieder: Lernprogramme, Spiele, Web.");
        check("Regel mit Lernfenster 15-16: Uebersicht Mi 12:00 -> 'Ab 15:00 Uhr darfst du wieder lernen.' " +
              $"[{WiederUebersicht(P(), "2026-11-04 12:00")}]",
            WiederUebersicht(P(), "2026-11-04 12:00") == "Ab 15:00 Uhr darfst du wieder lernen.");
        var pOf = P(); pOf.School.Schedule = [F("Alles", 16, 20, "Spiele", "Soziale Netzwerke", "Unterhaltung", "Web", "Lernen")];
        check("Gegenprobe: ohne Zeitplan nach der Schlafenszeit geht alles -> 'hast du wieder Bildschirmzeit' " +
              $"[{WiederUebersicht(P(zeitplan: false), "2026-11-04 22:00")}]",
            WiederUebersicht(P(zeitplan: false), "2026-11-04 22:00") == "Morgen ab 07:00 Uhr hast du wieder Bildschirmzeit.");
        check("Gegenprobe: Fenster mit allen Arten -> 'hast du wieder Bildschirmzeit' (Uebersicht und Programm) " +
              $"[{WiederUebersicht(pOf, "2026-11-04 20:30")} | {WiederProgramm(pOf, "2026-11-04 20:30", Steam)}]",
            WiederUebersicht(pOf, "2026-11-04 20:30") == "Morgen ab 16:00 Uhr hast du wieder Bildschirmzeit."
            && WiederProgramm(pOf, "2026-11-04 20:30", Steam) == "Morgen ab 16:00 Uhr hast du wieder Bildschirmzeit.");

        string? WiederUebersicht(ScreenTimePolicy p, string zeit) =>
            SperrMeldungen.Aus(p, leer, Array.Empty<ScreenTimeGrant>(), L(zeit), null,
                ScreenTimeEngine.EvaluateUebersicht(p, leer, Array.Empty<ScreenTimeGrant>(), L(zeit)))?.Wieder;
        string? WiederProgramm(ScreenTimePolicy p, string zeit, string app) =>
            SperrMeldungen.Aus(p, leer, Array.Empty<ScreenTimeGrant>(), L(zeit), app,
                ScreenTimeEngine.Evaluate(p, leer, Array.Empty<ScreenTimeGrant>(), L(zeit), app))?.Wieder;
    }
}
