namespace FenvaRix;

[global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::FenvaRix.KontoAnmeldung))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::FenvaRix.KontoPasswortwechsel))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::FenvaRix.KontoAnlage))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::FenvaRix.KindPasswortReset))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::FenvaRix.KontenAntwort))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::FenvaRix.KontoKontext))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::FenvaRix.KontoSitzung))]
internal partial class KontenHttpJson : global::System.Text.Json.Serialization.JsonSerializerContext
{
}
