using System.Security.Cryptography;
using System.Text.Json;

namespace FenvaRix;

// Auftrag zur Kopplung an den Dienst.
public sealed record KoppelAuftrag(
    int Version,
    string Id,
    string Relay,
    string Code,
    string Geraet,         // Geraetename, den die Eltern in der Aufstellung sehen
    DateTimeOffset Erstellt);

// Rueckmeldung des Dienstes zur Kopplung.
public sealed record KoppelErgebnis(
    string Id,
    bool Ok,
    DateTimeOffset Zeit,
    string? Geraet = null,
    string? Fehler = null);

// Pfade und Pruefungen der Kopplung.
public static class WaechterKopplung
{
    public const string LiveRelay = "https://relay.example/";

    public static string AuftragOrdner(WaechterPfade p) => Path.Combine(p.Daten, "auftrag");
    public static string AuftragDatei(WaechterPfade p) => Path.Combine(AuftragOrdner(p), "koppeln.json");
    public static string ErgebnisDatei(WaechterPfade p) => Path.Combine(AuftragOrdner(p), "koppeln-ergebnis.json");

    public static string RelayDaten(WaechterPfade p) => Path.Combine(p.Daten, "relay");
    public static string TokenDatei(WaechterPfade p) => Path.Combine(RelayDaten(p), "geraet.bin");

    public static readonly TimeSpan MaxAlter = TimeSpan.FromMinutes(15);

    // Zwei Vierergruppen ohne I / O / 0 / 1; '-' dazwischen ist optional,
    // Gross-/Kleinschreibung egal.
    private static readonly System.Text.RegularExpressions.Regex CodeMuster = new(
        @"\A[A-HJ-NP-Z2-9]{4}-?[A-HJ-NP-Z2-9]{4}\z",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant
        | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    public static bool CodeGueltig(string? code) => code is not null && CodeMuster.IsMatch(code);

    // Vorschlag fuer den Geraetenamen aus dem Kindkonto.
    public static string StandardGeraetename(string kindKonto)
    {
        // "max" becomes "Maxs PC"; an empty account name gives "Kinders PC".
        var rechner = kindKonto.Length == 0 ? "Kinder" : char.ToUpperInvariant(kindKonto[0]) + kindKonto[1..];
        return rechner + "s PC";
    }

    /// <summary>
    /// A name must have 1 to 64 characters, no leading or trailing whitespace and no control
    /// characters.
    /// </summary>
    public static bool GeraetenameGueltig(string? n) => n is { Length: > 0 and <= 64 }
        && n.Trim() == n
        && !n.Any(char.IsControl);
}
