namespace FenvaRix;

/// <summary>
/// Die veröffentlichten Signaturschlüssel für Waechter-Updates, als feste Kopie im Programm.
/// </summary>
public static class WaechterUpdateSchluessel
{
    /// <summary>Öffentlicher P-256-Schlüssel der Veröffentlichung.</summary>
    public const string Oeffentlich = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEaJhGTrBslf6Bzud81iFP50U7Dt1eKgBibNpbzyikx3keucrXBBC7r2hyXF6FPaGgABWIA0//NOw89AwMHJMoag==";

    /// <summary>P-256-Schlüssel vom MacBook.</summary>
    public const string MacBook = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE52VJ/mpO2Gj+U8ZKpxyXuygwDd4BhxnQlgGrnrfJKz0qN/IzXKwGbpWaIQPbDwho8oodMrWe2M7/6T02gSgfUw==";

    /// <summary>Der Notfallschlüssel (P-256).</summary>
    public const string Notfall = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAETJT7yAe4FCleE+HHL/oVbpL5myGvM1fUoPkC+56hVFm3G7yCOExUu8lGlNmX0TY2cHXRDzQ4KV8ZT8tg3dva/A==";

    /// <summary>Die ausgelieferte Menge vertrauenswürdiger Schlüssel.</summary>
    public static readonly IReadOnlyList<string> Vertrauenswuerdig =
    [
        Oeffentlich,
        MacBook,
        Notfall,
    ];
}
