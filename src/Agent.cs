/*
 * Defines immutable records for agent devices, status snapshots, messages, heartbeats, challenges
 * and enrollment, plus a System.Text.Json source-generated context that writes them with camelCase
 * property names, so DeviceId becomes deviceId.
 */
using System.Text.Json.Serialization;

namespace FenvaRix;

/// <summary>
/// ZuletztGesehen, ComputerName and AgentVersion are nullable, so a device entry can be serialized
/// without them.
/// </summary>
public sealed record AgentGeraet(
    string Id,
    string Name,
    string Rolle,
    string Status,
    DateTimeOffset? ZuletztGesehen,
    string? ComputerName,
    string? AgentVersion,
    string Hinweis);

/// <summary>
/// AgentGeraet is not registered itself, but the source generator covers it through this record's
/// Geraete list.
/// </summary>
public sealed record AgentStatus(
    DateTimeOffset Zeit,
    List<AgentGeraet> Geraete);

public sealed record AgentMeldung(string Nachricht);

public sealed record AgentHeartbeat(
    string DeviceId,
    string ProfileId,
    string Fingerprint,
    string ComputerName,
    string AgentVersion,
    string OsVersion,
    DateTimeOffset SentAt,
    string Nonce,
    string Session
);

public sealed record AgentChallenge(string Session);

public sealed record AgentEnrollment(
    string DeviceId,
    string ProfileId,
    string ComputerName,
    string Fingerprint,
    string Backend
);

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(AgentStatus))]
[JsonSerializable(typeof(AgentMeldung))]
[JsonSerializable(typeof(AgentHeartbeat))]
[JsonSerializable(typeof(AgentChallenge))]
[JsonSerializable(typeof(AgentEnrollment))]
public partial class AgentJson : JsonSerializerContext
{
}
