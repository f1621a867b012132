/*
 * Provides a policy channel backed by plain JSON files in one folder: it reads the rule, grants
 * and decisions, and writes the confirmation, usage and request list. Reads return null or an
 * empty list when their file is missing. A file whose JSON deserializes to null throws
 * JsonException. Every write goes through Schreiben, which fills a temp file first and only then
 * moves it over the target.
 */
using System.Text.Json;

namespace FenvaRix;

/// <summary>Policy-Channel der FamilyGuard.App: dieselben Klartext-JSON-Dateien, die der Wächter schreibt.</summary>
public sealed class DateiPolicyChannel : IPolicyChannel
{
    private readonly string ordner;

    public DateiPolicyChannel(string ordner)
        => this.ordner = ordner;

    private string Pfad(string name) => Path.Combine(ordner, name);

    public PolicyEnvelope? HoleRegel()
    {
        // A missing file means no rule is available yet. The envelope takes its version from the
        // deserialized policy itself.
        if (!File.Exists(Pfad("regel.json"))) return null;
        var regel = JsonSerializer.Deserialize<ScreenTimePolicy>(File.ReadAllText(Pfad("regel.json")), ScreenTimeJson.Options)
            ?? throw new JsonException("leer");
        return new PolicyEnvelope(regel.Version, regel);
    }

    public IReadOnlyList<ScreenTimeGrant> HoleFreigaben()
        => File.Exists(Pfad("freigaben.json"))
            ? JsonSerializer.Deserialize<List<ScreenTimeGrant>>(File.ReadAllText(Pfad("freigaben.json")), ScreenTimeJson.Options) ?? throw new JsonException("Freigaben fehlen")
            : [];

    public IReadOnlyList<AnfrageEntscheidung> HoleEntscheidungen()
        => File.Exists(Pfad(AnfrageEntscheidung.Datei))
            ? JsonSerializer.Deserialize<List<AnfrageEntscheidung>>(File.ReadAllText(Pfad(AnfrageEntscheidung.Datei)), ScreenTimeJson.Options) ?? throw new JsonException("Entscheidungen fehlen")
            : [];

    /// <summary>
    /// Each call overwrites the whole file, so only the latest confirmed version or usage value is
    /// kept.
    /// </summary>
    public void BestaetigeRegel(int version) => Schreiben("bestaetigung.json", new { version });

    public void MeldeNutzung(DateOnly tag, long sekunden) => Schreiben("nutzung.json", new { tag, sekunden });

    public void MeldeAnfrage(ScreenTimeRequest anfrage)
    {
        var liste = File.Exists(Pfad("anfragen.json"))
            ? JsonSerializer.Deserialize<List<ScreenTimeRequest>>(File.ReadAllText(Pfad("anfragen.json")), ScreenTimeJson.Options) ?? []
            : [];
        // Any entry with the same Id is dropped before appending, so re-reporting a request
        // replaces it and moves it to the end. Unlike the other reads, a null list here becomes an
        // empty one instead of throwing.
        liste.RemoveAll(x => x.Id == anfrage.Id);
        liste.Add(anfrage);
        Schreiben("anfragen.json", liste);
    }

    private void Schreiben<T>(string name, T value)
    {
        var ziel = Pfad(name);
        // A new Guid in the N format gives each write its own temp name in the target's folder, so
        // two writers never share a temp file.
        var tmp = Pfad(name + "." + Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, ScreenTimeJson.Options));
        File.Move(tmp, ziel, overwrite: true);
    }
}
