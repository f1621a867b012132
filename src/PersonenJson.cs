namespace FenvaRix
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(
        PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
        UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::FenvaRix.FamilieDaten))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::FenvaRix.FamilieAntwort))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::FenvaRix.PersonenAenderung))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::FenvaRix.PersonenMeldung))]
    internal partial class PersonenJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
