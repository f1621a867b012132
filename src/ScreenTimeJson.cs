using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenvaRix;

/// Gemeinsame JSON-Optionen für Tag-/Grant-Datei und API (camelCase, Enums als Text).
public static class ScreenTimeJson
{
    /// <summary>Hoechstgroesse einer JSON-Zeile auf der Pipe zwischen Helfer und Dienst (256 KiB).</summary>
    public const int MaxBytes = 256 * 1024;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Enums are read and written
    /// as their names, not numbers.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };
}
