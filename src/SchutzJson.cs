/*
 * Describes a protection status report as records and converts it to and from a JsonElement, with
 * both directions sharing one option set so names and null handling match.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenvaRix;

public sealed record SchutzBericht(
    string Format, int FormatVersion, string DeviceId, string Rechner,
    string WaechterVersion, DateTimeOffset ErstelltAm, long? DauerMs,
    SchutzAppLocker Applocker, SchutzKonten Konten, SchutzAdGuard Adguard,
    SchutzDefender Defender, SchutzFirewall Firewall, bool? SecureBoot,
    SchutzBitLocker Bitlocker, SchutzSicherung Sicherung, List<string> QuellenFehler);

public sealed record SchutzSicherung(bool? Vorhanden, bool? AnkerOk, string Version, string Zeit);

public static class SchutzJson
{
    /// <summary>
    /// Web defaults give camelCase names on write and case-insensitive matching on read; null
    /// values such as an absent DauerMs are left out of the output entirely.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
        { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public static JsonElement Element(SchutzBericht b) => JsonSerializer.SerializeToElement(b, Options);
    /// <summary>
    /// Returns null when the element is a JSON null literal.
    /// </summary>
    public static SchutzBericht? Lesen(JsonElement e) => JsonSerializer.Deserialize<SchutzBericht>(e, Options);
}
