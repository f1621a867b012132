namespace FenvaRix;

/// <summary>Die Aktivitaet der Kind-Ansicht: sieben Tage bis heute, Tage ohne Zaehlung ohne erfundene 0.</summary>
public static class KinderAktivitaetTests
{
    public static void Ausfuehren(Action<string, bool> check)
    {
        var p = new ScreenTimePolicy { Version = 1, TimeZoneId = "Europe/Madrid", School = new DayRules(), Weekend = new DayRules(),
            AppCategories = new Dictionary<string, string> { ["minecraft.exe"] = "Spiele" } };
        var zone = p.Zone();
        DateTimeOffset L(string s) { var d = DateTime.Parse(s); return new DateTimeOffset(d, zone.GetUtcOffset(d)); }
        var ledger = new ScreenTimeLedger();
        ledger.Add(p, L("2026-10-28 10:00"), L("2026-10-28 12:00"), "minecraft.exe");   // vor den 7 Tagen
        ledger.Add(p, L("2026-11-01 10:00"), L("2026-11-01 11:00"), "chrome.exe");
        ledger.Add(p, L("2026-11-04 10:00"), L("2026-11-04 10:30"), "minecraft.exe");
        var a = KinderAktivitaet.Woche(p, ledger, L("2026-11-04 16:00"));
        check("Aktivitaet: 7 Tage bis heute, ohne Zaehlung null, Summe und Anteil aus den Tagen mit Daten, Arten heute",
            a.Tage.Count == 7 && a.Tage[0].Datum == "2026-10-29" && a.Tage[^1] is { Heute: true, Sekunden: 1800, Anteil: 50 }
            && a.Tage[3] is { Datum: "2026-11-01", Wochentag: "Sonntag", Sekunden: 3600, Anteil: 100 }
            && a.Tage.Count(t => t.Sekunden is null) == 5 && a.WocheSekunden == 5400 && a.TageMitDaten == 2
            && a.ArtenHeute is [{ Name: "Spiele", Sekunden: 1800 }]);
    }
}
