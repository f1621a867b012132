/*
 * Authenticates a single enrolled agent, records its heartbeats and reports per-profile agent
 * status from the last accepted one. Authenticate checks the device id and a 64-hex-digit token
 * against a stored secret. Challenge hands out a random per-instance session value, and Accept
 * requires that value in every heartbeat along with the enrolled identity, an unused nonce and a
 * send time within 30 seconds. Accept and Lesen share the last receipt time, the agent version and
 * the nonce table under one lock.
 */
using System.Security.Cryptography;
using System.Text;

namespace FenvaRix;

public sealed class AgentBackend
{
    private Konfig config;
    private AgentEnrollment? enrollment;
    private IAgentSecrets? secrets;
    private Func<DateTimeOffset>? clock;
    private readonly object gate = new();
    /// <summary>
    /// These are 64 hex characters from 32 random bytes, new for each instance, so heartbeats
    /// carrying an older session are refused with 403.
    /// </summary>
    private readonly string session = Convert.ToHexString(
        RandomNumberGenerator.GetBytes(32));
    private readonly Dictionary<string, DateTimeOffset> nonces =
        new(StringComparer.Ordinal);
    private DateTimeOffset? received;
    private string? version;

    public AgentBackend(
        Konfig config, AgentEnrollment? enrollment = null,
        IAgentSecrets? secrets = null,
        Func<DateTimeOffset>? clock = null)
    {
        this.config = config;
        this.enrollment = enrollment;
        this.secrets = secrets;
        this.clock = clock;
    }

    private DateTimeOffset Now() => clock?.Invoke() ?? DateTimeOffset.UtcNow;

    public static string CredentialTarget(string deviceId) =>
        $"FenvaRix/Agent/{deviceId}";

    private bool Enrolled => enrollment is not null
        && AgentProfile.Alle(config).Any(p => p.Profil == enrollment.ProfileId
        && p.Eigentuemer == "Lorrevio" && p.Profilart == "Eltern");

    public bool Authenticate(string deviceId, string token)
    {
        // Only the enrolled device is accepted, and the token must be exactly 64 hex digits.
        // Uri.IsHexDigit allows either letter case, but the byte comparison below is exact, so the
        // case must match the stored secret.
        if (!Enrolled || deviceId != enrollment!.DeviceId || token is null || token.Length != 64
            || !token.All(Uri.IsHexDigit))
        {
            return false;
        }
        try
        {
            var expected = secrets?.Read(CredentialTarget(enrollment!.DeviceId));
            return expected is { Length: 64 } && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(token));
        }
        catch { return false; }
    }
    public string? Challenge(string deviceId, string token) =>
        Authenticate(deviceId, token) ? session : null;

    public int Accept(AgentHeartbeat h, string token)
    {
        lock (gate)
        {
            if (!Authenticate(h.DeviceId, token) || h.ProfileId != enrollment!.ProfileId
                || h.Fingerprint != enrollment.Fingerprint || h.ComputerName != enrollment.ComputerName
                || h.Session != session) return 403;
            var now = Now();
            if (!Guid.TryParseExact(h.Nonce, "D", out _) || !Text(h.AgentVersion, 64)
                || !Text(h.OsVersion, 160) || (now - h.SentAt).Duration() > TimeSpan.FromSeconds(30)) return 400;
            // Entries are kept 65 seconds. A message sent at T passes the skew check from T-30 to
            // T+30, so an entry stored at T-30 must outlive 60 seconds to reject a replay with
            // 409.
            foreach (var expired in nonces.Where(x => now - x.Value > TimeSpan.FromSeconds(65)).Select(x => x.Key).ToArray())
                nonces.Remove(expired);
            if (nonces.ContainsKey(h.Nonce)) return 409;
            // Duplicates are checked first; once 256 nonces are live, new ones get 429.
            if (nonces.Count >= 256) return 429;
            nonces.Add(h.Nonce, now);
            received = now;
            version = h.AgentVersion;
            return 200;
        }
    }
    private static bool Text(string value, int max) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= max && !value.Any(char.IsControl);
    public AgentStatus Lesen()
    {
        lock (gate)
        {
            var now = Now();
            return new AgentStatus(now, AgentProfile.Alle(config).Select(p =>
            {
                var paired = Enrolled && p.Profil == enrollment!.ProfileId;
                // A profile counts as connected only if a heartbeat arrived within the last 90
                // seconds and not in the future, which covers a clock moving backwards.
                var vital = received is { } t && now >= t && (now - t) <= TimeSpan.FromSeconds(90);
                return new AgentGeraet(p.Profil, p.Eigentuemer, p.Profilart,
                    paired ? (vital ? "AgentVerbunden" : "Veraltet") : "NichtEingerichtet",
                    paired ? received : null,
                    paired && received is not null ? enrollment!.ComputerName : null,
                    paired ? version : null,
                    paired ? "Authentisierter Agentenbericht; kein Nachweis für vollständigen Geräteschutz." : "Windows-Agent ist nicht eingerichtet. Kein Nachweis für Geräteschutz.");
            }).ToList());
        }
    }
}
