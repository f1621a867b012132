using System.Text.Json.Serialization;

namespace FenvaRix
{
    [JsonSourceGenerationOptions(UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, RespectRequiredConstructorParameters = true)]
    [JsonSerializable(typeof(WebsiteAuftragsDaten))]
    internal partial class WebsiteAuftragsJson : JsonSerializerContext
    {
    }
}
