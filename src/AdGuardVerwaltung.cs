/*
 * Builds the AdGuard management components after validating the configuration. It also checks that
 * the API adapter targets the children's server and no parent server. A single AdGuardSchreibkern,
 * which writes its audit under "audit", and a single AdGuardSoll, stored under "soll", are shared
 * by Listen, Kinderschutz and Abgleich. Auswertung instead reads through the separate HttpClient.
 */
namespace FenvaRix;

/// <summary>
/// Zusammenbau der AdGuard-Verwaltung. Hält die Protokoll-Invarianten an
/// einer Stelle: ein gemeinsamer Schreibkern für alle Komponenten.
/// </summary>
public sealed class AdGuardVerwaltung
{
    public required AdGuardListen Listen { get; init; }
    public required AdGuardKinderschutz Kinderschutz { get; init; }
    public required AdGuardAuswertung Auswertung { get; init; }
    public required AdGuardAbgleich Abgleich { get; init; }
    public required AdGuardSoll Soll { get; init; }

    public static string SollOrdner(string adguardOrdner)
    {
        return Path.Combine(adguardOrdner, "soll");
    }

    /// <param name="mindestAbstand">Sofern nicht angegeben, 0,5 s.</param>
    public static AdGuardVerwaltung Erstellen(
        DienstSperrenApi api,
        HttpClient lesen,
        Konfig k,
        string key,
        string ordner,
        TimeProvider zeit,
        TimeSpan? mindestAbstand = null,
        DatenSicherung? sicherung = null,
        Action<string>? warnung = null)
    {
        var fehler = KonfigPruefung.Fehler(k);
        // A null or empty error list counts as a valid configuration.
        if (fehler is not null && fehler.Count > 0)
        {
            throw new InvalidOperationException("Konfiguration ungültig: " + string.Join(" ", fehler));
        }
        var kinderServerId = k.AdGuard.KinderServerId;
        // The children's id must match exactly. The parent check ignores case, so a parent id that
        // differs only in case is also rejected.
        if (!string.Equals(api.ServerId, kinderServerId, StringComparison.Ordinal)
            || k.Eltern.Any(e => string.Equals(e.ServerId, api.ServerId, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Der Schreibadapter ist nicht an den Kinderserver gebunden.");
        }

        // Device names come from the configured children; empty names are dropped and duplicates
        // removed.
        var geraete = k.Kinder.Select(x => x.AdGuardGeraet).Where(x => x.Length > 0).Distinct().ToList();
        var kern = new AdGuardSchreibkern(api, kinderServerId, Path.Combine(ordner, "audit"), zeit);
        var soll = new AdGuardSoll(SollOrdner(ordner), sicherung, warnung);

        return new AdGuardVerwaltung
        {
            Soll = soll,
            Listen = new AdGuardListen(api, kern, k.AdGuard.KinderServerName, geraete, k.AdGuard.ProKindBeta, zeit, soll, warnung),
            Kinderschutz = new AdGuardKinderschutz(api, kern, k.AdGuard.KinderServerName, soll),
            Abgleich = new AdGuardAbgleich(api, kern, soll, zeit),
            Auswertung = new AdGuardAuswertung(
                lesen, k.AdGuard.ApiBase, kinderServerId, key, geraete, zeit,
                mindestAbstand ?? TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(60)),
        };
    }
}
