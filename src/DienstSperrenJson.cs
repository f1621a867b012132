using System.Text.Json.Serialization;

namespace FenvaRix
{
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(DiensteStatus))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(DienstAenderung))]
[JsonSerializable(typeof(DienstErgebnis))]
[JsonSerializable(typeof(DienstMeldung))]
public partial class DienstSperrenJson : JsonSerializerContext
{
}
}
