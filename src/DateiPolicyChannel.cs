using System.Text.Json;

namespace FenvaRix;

/// <summary>Policy-Channel der FamilyGuard.App: dieselben Klartext-JSON-Dateien, die der Wächter schreibt.</summary>
public sealed class DateiPolicyChannel : IPolicyChannel
{
    private readonly string ordner;

    public DateiPolicyChannel(string ordner)
        => this.ordner = ordner;

    private string P(string name) => Path.Combine(ordner, name);

    public PolicyEnvelope? HoleRegel()
    {
        if (!File.Exists(P("regel.json"))) return null;
        var regel = JsonSerializer.Deserialize<ScreenTimePolicy>(File.ReadAllText(P("regel.json")), ScreenTimeJson.Options)
            ?? throw new JsonException("leer");
        return new PolicyEnvelope(regel.Version, regel);
    }

    public IReadOnlyList<ScreenTimeGrant> HoleFreigaben()
        => File.Exists(P("freigaben.json"))
            ? JsonSerializer.Deserialize<List<ScreenTimeGrant>>(File.ReadAllText(P("freigaben.json")), ScreenTimeJson.Options) ?? throw new JsonException("Freigaben fehlen")
            : [];

    public IReadOnlyList<AnfrageEntscheidung> HoleEntscheidungen()
        => File.Exists(P(AnfrageEntscheidung.Datei))
            ? JsonSerializer.Deserialize<List<AnfrageEntscheidung>>(File.ReadAllText(P(AnfrageEntscheidung.Datei)), ScreenTimeJson.Options) ?? throw new JsonException("Entscheidungen fehlen")
            : [];

    public void BestaetigeRegel(int version) => Schreiben("bestaetigung.json", new { version });

    public void MeldeNutzung(DateOnly tag, long sekunden) => Schreiben("nutzung.json", new { tag, sekunden });

    public void MeldeAnfrage(ScreenTimeRequest anfrage)
    {
        var liste = File.Exists(P("anfragen.json"))
            ? JsonSerializer.Deserialize<List<ScreenTimeRequest>>(File.ReadAllText(P("anfragen.json")), ScreenTimeJson.Options) ?? []
            : [];
        liste.RemoveAll(x => x.Id == anfrage.Id);
        liste.Add(anfrage);
        Schreiben("anfragen.json", liste);
    }

    private void Schreiben<T>(string name, T value)
    {
        var ziel = P(name);
        var tmp = P(name + "." + Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, ScreenTimeJson.Options));
        File.Move(tmp, ziel, overwrite: true);
    }
}
