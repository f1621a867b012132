using System.Globalization;

namespace FenvaRix;

/// <summary>Ein Tag der Aktivitaet: Sekunden null = keine Daten (nie eine erfundene 0); Anteil in Prozent des staerksten Tages.</summary>
public sealed record KindAktivitaetTag(string Datum, string Wochentag, string Kurz, bool Heute, long? Sekunden, int Anteil);

/// <summary>Nutzung einer Art (Kategorie) heute.</summary>
public sealed record KindArtNutzung(string Name, long Sekunden);

/// <summary>Die Aktivitaet der letzten 7 Tage (der letzte ist heute) aus der lokalen Zeitzaehlung.</summary>
public sealed record KindAktivitaet(
    IReadOnlyList<KindAktivitaetTag> Tage,
    long WocheSekunden,
    int TageMitDaten,
    IReadOnlyList<KindArtNutzung> ArtenHeute);

/// <summary>Baut die Aktivitaet der Kind-Ansicht aus Regel und Zaehlung (Ledger).</summary>
public static class KinderAktivitaet
{
    public static KindAktivitaet Woche(ScreenTimePolicy p, ScreenTimeLedger ledger, DateTimeOffset now)
    {
        var heute = p.LocalDate(now);
        var werte = new List<(DateOnly Datum, long? Sekunden)>(KinderWoche.Tage);
        for (var i = KinderWoche.Tage - 1; i >= 0; i--)
        {
            var d = heute.AddDays(-i);
            // Nur ein Tag mit Eintrag in der Zaehlung hat Daten.
            werte.Add((d, ledger.Days.TryGetValue(d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), out var u)
                ? u.TotalSeconds : null));
        }
        var max = werte.Max(w => w.Sekunden ?? 0);
        var tage = werte.Select(w => new KindAktivitaetTag(
            w.Datum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            KinderWoche.Wochentage[(int)w.Datum.DayOfWeek],
            w.Datum.ToString("dd.MM.", CultureInfo.InvariantCulture),
            w.Datum == heute,
            w.Sekunden,
            max > 0 && w.Sekunden is { } s ? (int)Math.Round(s * 100.0 / max) : 0)).ToList();
        var arten = ledger.Days.TryGetValue(heute.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), out var h)
            ? h.CategorySeconds.Where(c => c.Value > 0)
                .OrderByDescending(c => c.Value).ThenBy(c => c.Key, StringComparer.Ordinal)
                .Select(c => new KindArtNutzung(c.Key, c.Value)).ToList()
            : [];
        return new KindAktivitaet(tage, werte.Sum(w => w.Sekunden ?? 0), werte.Count(w => w.Sekunden is not null), arten);
    }
}
