namespace FenvaRix;

/// <summary>Gesamtampel: Rot wenn irgendetwas rot ist, sonst Gelb wenn irgendetwas gelb ist,
/// sonst Grün nur wenn alle Pflichtprüfungen grün sind, sonst Grau.</summary>
public static class AmpelRegel
{
    /// <summary>
    /// An empty list, or one with no mandatory checks, gives grey, never green.
    /// </summary>
    public static Ampel Gesamt(IReadOnlyList<Pruefung> p)
    {
        if (p.Any(x => x.Ampel == Ampel.Rot)) return Ampel.Rot;
        if (p.Any(x => x.Ampel == Ampel.Gelb)) return Ampel.Gelb;
        // Any() is needed because All() on an empty set is true and would otherwise report green
        // with no mandatory checks.
        if (p.Any(x => x.Pflicht) && p.Where(x => x.Pflicht).All(x => x.Ampel == Ampel.Gruen)) return Ampel.Gruen;
        return Ampel.Grau;
    }
}

/// <summary>Prüfung der reinen Konfiguration ohne Netz. Ein Eltern-Server darf nie
/// als Kinderserver eingetragen sein.</summary>
public static class KonfigPruefung
{
    public static List<string> Fehler(Konfig k)
    {
        var f = new List<string>();
        var a = k.AdGuard;
        // Neu/alt gegeneinander prüfen, sobald beide gesetzt sind.
        if (a.NeuId.Length > 0 && a.AltServerId?.Length > 0 && a.AltServerId != a.NeuId)
            f.Add("KinderServerId und SpanienServerId (alter Name) widersprechen sich.");
        // The parent-server clash is checked only when an ID is present, so a missing ID produces
        // a single error.
        if (string.IsNullOrWhiteSpace(a.KinderServerId)) f.Add("KinderServerId fehlt.");
        else if (k.Eltern.Any(e => string.Equals(e.ServerId, a.KinderServerId, StringComparison.OrdinalIgnoreCase)))
            f.Add("KinderServerId " + a.KinderServerId + " ist ein Eltern-Server – Kinderaktionen dürfen dort nie schreiben.");
        f.AddRange(FamilienZuordnung.Fehler(k));
        return f;
    }
}
