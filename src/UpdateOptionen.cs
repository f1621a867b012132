/*
 * Holds the update result and option records, plus a small file-backed record of when each version
 * was last tried. UpdateVersuche reloads the JSON file on each call, so Gesperrt sees what Merken
 * last wrote.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace FenvaRix;

public sealed record UpdateErgebnis(UpdateArt Art, string Version, string Text, bool FruehWiederholen = false);

public sealed record UpdateOptionen(Uri ManifestUrl, string ErlaubterHost,
    IReadOnlyList<string> VertrauenswuerdigeSchluessel, string AktuelleVersion, string KindKonto)
{
    /// <summary>Produktions-Optionen; vertrauenswuerdige Schluessel = gesamte eingebettete Liste.</summary>
    public static UpdateOptionen Produktion(Uri manifest, string kind)
        => new(manifest, UpdateKonstanten.Host, WaechterUpdateSchluessel.Vertrauenswuerdig, WaechterDienstNamen.Version, kind);
    /// <summary>Erster vertrauenswuerdiger Schluessel, sonst Leerstring.</summary>
    public string OeffentlicherSchluessel => VertrauenswuerdigeSchluessel is { Count: >= 1 } ? VertrauenswuerdigeSchluessel[0] : "";
}

internal sealed class UpdateVersuche
{
    private string datei;
    public UpdateVersuche(string datei) => this.datei = datei;

    /// <summary>
    /// A missing file, a file over 16384 bytes, invalid JSON or a JSON null all give an empty map;
    /// other I/O errors propagate.
    /// </summary>
    private Dictionary<string, DateTimeOffset> Laden()
    {
        try
        {
            if (File.Exists(datei) && new FileInfo(datei).Length <= 16384)
            {
                var d = JsonSerializer.Deserialize<Dictionary<string, DateTimeOffset>>(File.ReadAllText(datei), ScreenTimeJson.Options);
                if (d != null) return d;
            }
        }
        catch (JsonException) { }
        return [];
    }

    public DateTimeOffset? Gesperrt(string version, DateTimeOffset jetzt)
    {
        var d = Laden();
        // Duration makes the gap absolute, so a stored time in the future, for example after a
        // clock change, also blocks the version.
        if (d.TryGetValue(version, out var t) && (jetzt - t).Duration() < UpdateKonstanten.VersuchSperre) return t;
        return null;
    }

    public void Merken(string version, DateTimeOffset jetzt)
    {
        var d = Laden();
        d[version] = jetzt;
        // Only the 20 most recent attempts are kept, including the one just stored.
        foreach (var k in d.OrderByDescending(x => x.Value).Skip(20).Select(x => x.Key).ToList())
            d.Remove(k);
        // The map is written to a uniquely named temporary file and then moved over the real file;
        // the finally block removes the temporary file if the move did not happen.
        var neu = datei + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(neu, JsonSerializer.Serialize(d, ScreenTimeJson.Options));
            PrivateStoreFiles.ReplaceByMove(neu, datei);
        }
        finally
        {
            if (File.Exists(neu)) File.Delete(neu);
        }
    }
}
