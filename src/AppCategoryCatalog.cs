using System.Collections.Generic;
using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// App- und Prozesstabelle, die mit der Anwendung ausgeliefert wird.
/// </summary>
public sealed class AppCategoryCatalog
{
    /// <summary>
    /// Keys are the property names of the "apps" object; a repeated name makes ToDictionary throw,
    /// so the table cannot load.
    /// </summary>
    private readonly Dictionary<string, string> apps;

    public int Version { get; }

    /// <summary>Dokumentation und Pflege. Keine Produktlogik.</summary>
    public IReadOnlyList<string> Hinweise { get; }

    private AppCategoryCatalog(JsonElement root)
    {
        // Missing "version", "hinweise" or "apps" properties make GetProperty throw; the table has
        // no defaults.
        Version = root.GetProperty("version").GetInt32();
        Hinweise = [.. root.GetProperty("hinweise")
            .EnumerateArray().Select(p => p.GetString()!)];
        apps = root.GetProperty("apps").EnumerateObject()
            .ToDictionary(p => p.Name, p => p.Value.GetString()!);
    }

    /// <summary>Die mit der Anwendung ausgelieferte Tabelle.</summary>
    public static AppCategoryCatalog LoadDefault()
    {
        using Stream stream = typeof(AppCategoryCatalog).Assembly.GetManifestResourceStream(
            "FenvaRix.app-kategorien.json")
            ?? throw new InvalidOperationException("App-Kategorie-Datei fehlt im Build.");
        using JsonDocument doc = JsonDocument.Parse(stream);
        // The constructor copies all values out, so the element may be disposed with the document
        // right after.
        return new AppCategoryCatalog(doc.RootElement);
    }

    /// <summary>
    /// Arbeitskopie der Zuordnungen; Änderungen daran wirken nicht auf die Tabelle.
    /// </summary>
    public Dictionary<string, string> CreateMappings()
        => new(apps);
}
