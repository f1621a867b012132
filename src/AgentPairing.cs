/*
 * Pairs the local agent with one hardcoded parent profile on one computer, keeping enrollment
 * metadata and a separate credential in injected stores. Pair first checks the identity through
 * Parent. It then either revalidates an existing enrollment with Matches and its stored
 * credential, or creates a new one, writing and reading back the credential before the metadata.
 */
namespace FenvaRix;

public sealed record AgentIdentity(string UserName, string ComputerName, string Fingerprint, string OsVersion, string AgentVersion);

public static class AgentPairing
{
    public static string Backend(Konfig config) => config.Port is < 1 or > 65535 ? throw new InvalidOperationException("Ungültiger lokaler Cockpit-Port.") : $"http://127.0.0.1:{config.Port}";
    // Der lokale Agentenpilot ist bewusst an ein konkretes, lokal provisionier-
    // tes Elternprofil gebunden; ein beliebiger Windows-Benutzer darf nie dieses
    // Profil übernehmen.
    public static bool Parent(Konfig config, AgentIdentity identity) => identity.UserName.Equals("Lorrevio", StringComparison.OrdinalIgnoreCase)
        && identity.ComputerName.Equals("LORREVIO-PC", StringComparison.OrdinalIgnoreCase)
        && config.Eltern.Count(x => x.Name == "Lorrevio") == 1
        && identity.Fingerprint is { Length: 64 } && identity.Fingerprint.All(Uri.IsHexDigit);

    /// <summary>
    /// Every stored field, including the backend URL, must equal the current value, so a changed
    /// port invalidates an existing pairing.
    /// </summary>
    public static bool Matches(Konfig config, AgentIdentity identity, AgentEnrollment e) => Parent(config, identity) && Guid.TryParseExact(e.DeviceId, "D", out _) && e.ProfileId == AgentProfile.Id("Eltern", "Lorrevio") && e.ComputerName == identity.ComputerName && e.Fingerprint == identity.Fingerprint && e.Backend == Backend(config);

    public static AgentEnrollment Pair(Konfig config, AgentIdentity identity, IAgentMetadata metadata, IAgentSecrets secrets)
    {
        if (!Parent(config, identity)) throw new InvalidOperationException("Lokaler Pilot ist ausschließlich für das konfigurierte Elternprofil Lorrevio auf LORREVIO-PC erlaubt.");
        var existing = metadata.Read();
        if (existing is not null)
        {
            if (!Matches(config, identity, existing)) throw new InvalidOperationException("Lokale Agentenkopplung passt nicht zu diesem Windows-Konto, PC oder Cockpit.");
            var verification = secrets.Read(AgentBackend.CredentialTarget(existing.DeviceId));
            // An existing enrollment is returned unchanged only when its credential is still 64
            // hex characters; nothing is rewritten on failure.
            if (verification is not { Length: 64 } || !verification.All(Uri.IsHexDigit)) throw new InvalidOperationException("Separates Agenten-Credential fehlt. Kopplung nicht geändert.");
            return existing;
        }
        var enrollment = new AgentEnrollment(Guid.NewGuid().ToString("D"), AgentProfile.Id("Eltern", "Lorrevio"), identity.ComputerName, identity.Fingerprint, Backend(config));
        // 32 random bytes become a 64-character hex secret, the shape required of existing
        // credentials.
        var secret = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        secrets.Write(AgentBackend.CredentialTarget(enrollment.DeviceId), secret);
        // Reading back catches a store that drops writes, and metadata is written only after its
        // credential is confirmed.
        if (secrets.Read(AgentBackend.CredentialTarget(enrollment.DeviceId)) != secret) throw new InvalidOperationException("Agenten-Credential konnte nicht verifiziert werden.");
        metadata.Write(enrollment);
        // Record equality compares all five fields by value.
        if (metadata.Read() != enrollment) throw new InvalidOperationException("Private Agentenkopplung konnte nicht verifiziert werden.");
        return enrollment;
    }
}
