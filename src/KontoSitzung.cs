namespace FenvaRix;

/// <summary>
/// What a signed-in account sees of its session: the account, the CSRF value for POSTs and the
/// absolute end (eight hours after sign-in).
/// </summary>
public sealed record KontoSitzung(KontoKontext Account, string CsrfToken, DateTimeOffset ExpiresAt);

/// <summary>
/// A new session: the raw token goes into the cookie, the session back to the caller.
/// </summary>
public sealed record KontoTicket(string Token, KontoSitzung Session);

/// <summary>
/// Role names: Eltern/Kind for the local accounts, superadmin for the cockpit's superadmin.
/// </summary>
public static class Rolle
{
    public const string Eltern = "Eltern";
    public const string Kind = "Kind";
    public const string Superadmin = "superadmin";
}

[global::System.Text.Json.Serialization.JsonSourceGenerationOptions(
    PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
    UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::FenvaRix.KontenDaten))]
internal partial class KontenJson : global::System.Text.Json.Serialization.JsonSerializerContext
{
}
