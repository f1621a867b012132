using System.Text;
using System.Text.RegularExpressions;

namespace FenvaRix;

/// <summary>
/// Symbol, mit dem im Standardbrowser das Eltern Web geoeffnet wird.
/// Die Datei ist eine .url mit eigenem Symbol.
/// </summary>
public static class ElternWeb
{
    public const string Adresse = "https://taltavo.tech/login";

    /// <summary>Fruehere Adresse, bleibt akzeptiert,
    /// damit Symbole auf aelteren Geraeten als unsere erkannt werden.</summary>
    public const string FruehereAdresse = "https://taltavo.tech/";
    public const string Beschreibung = "FamilyGuard Eltern: Eltern-Web im Browser oeffnen";

    public const int MaxBytes = 4 * 1024;

    /// <summary>
    /// Lines end in CRLF; the file always points at the current address, never the earlier one.
    /// </summary>
    public static string UrlDatei(string iconPfad) =>
        "[InternetShortcut]\r\n" +
        $"URL={Adresse}\r\n" +
        $"IconFile={iconPfad}\r\n" +
        "IconIndex=0\r\n";

    /// <summary>True, wenn der Inhalt unsere Datei ist: eine .url auf eine der uns
    /// gehoerenden Adressen (aktuell oder fruehere Adresse). Fremdes wird nie
    /// angetastet.</summary>
    public static bool IstUnsere(string inhalt)
    {
        // Leading whitespace before the section header is tolerated, the header case is ignored,
        // but the address comparison is exact.
        if (string.IsNullOrWhiteSpace(inhalt) ||
            !inhalt.TrimStart().StartsWith("[InternetShortcut]", StringComparison.OrdinalIgnoreCase))
            return false;
        // Exactly one URL line must exist; a file with two URL lines is not ours, even if one
        // matches.
        var adressen = UrlZeile.Matches(inhalt);
        return adressen.Count == 1 &&
               (adressen[0].Groups[1].Value.Trim() == Adresse ||
                adressen[0].Groups[1].Value.Trim() == FruehereAdresse);
    }

    private static readonly Regex UrlZeile = new(@"^URL=(.*)$", RegexOptions.Multiline | RegexOptions.CultureInvariant);
}

/// <summary>
/// Lesen mit harter Obergrenze; null, wenn der Inhalt groesser ist.
/// </summary>
public static class BegrenztesLesen
{
    public static string? Text(Stream s, int maxBytes)
    {
        // One byte more than the limit is read so that content of exactly maxBytes can be told
        // apart from longer content; with 4096, reading 4097 bytes yields null.
        var puffer = new byte[maxBytes + 1];
        var gelesen = 0;
        while (gelesen < puffer.Length)
        {
            int n = s.Read(puffer, gelesen, puffer.Length - gelesen);
            if (n <= 0) break;
            gelesen += n;
        }
        // Reading stops at the first zero-byte read, so a shorter stream is returned whole; an
        // empty stream gives an empty string.
        return gelesen > maxBytes ? null : System.Text.Encoding.UTF8.GetString(puffer, 0, gelesen);
    }
}
