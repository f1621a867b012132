using System.Text.Json.Serialization;

namespace FenvaRix;

/// <summary>
/// Status-Antwort des Cockpits (/api/status und --once): camelCase, Ampeln als Namen, leere Werte
/// als null.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UseStringEnumConverter = true)]
[JsonSerializable(typeof(CockpitStatus))]
public partial class CockpitJson : JsonSerializerContext
{
}
