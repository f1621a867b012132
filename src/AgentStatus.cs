/*
 * Immutable records describe agent devices, status snapshots, heartbeat messages carrying nonce
 * and session, and a session challenge; positional records compare by value.
 */
namespace FenvaRix;

public sealed record AgentGeraet(string Id, string Name, string Rolle, string Status, DateTimeOffset? ZuletztGesehen, string? ComputerName, string? AgentVersion, string Hinweis);
public sealed record AgentStatus(DateTimeOffset Zeit, List<AgentGeraet> Geraete);
public sealed record AgentHeartbeat(string DeviceId, string ProfileId, string Fingerprint, string ComputerName, string AgentVersion, string OsVersion, DateTimeOffset SentAt, string Nonce, string Session);
public sealed record AgentChallenge(string Session);
