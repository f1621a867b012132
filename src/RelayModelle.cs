/*
 * Immutable positional records holding relay acknowledgements, decisions, fulfillments, a
 * versioned rule state with its acknowledgement, and per-device details.
 */
namespace FenvaRix
{
    using System;
    using System.Text.Json;

    public sealed record RelayAck(long Version, string Result, string Detail, DateTimeOffset At);

    public sealed record RelayDecision(string Result, JsonElement? Payload, DateTimeOffset? DecidedAt);

    public sealed record RelayFulfillment(string Result, string Detail, DateTimeOffset At);

    /// <summary>
    /// Payload is optional and defaults to null.
    /// </summary>
    public sealed record RelayRegelStand(long Version, DateTimeOffset? UpdatedAt, RelayAck Ack, JsonElement? Payload = default);

    /// <summary>
    /// RulesVersion and AckedVersion are stored separately, so they can differ; Schutzstatus
    /// defaults to null.
    /// </summary>
    public sealed record RelayGeraet(string DeviceId, string Name, string Platform, DateTimeOffset PairedAt, DateTimeOffset? LastSeenAt, bool Online, bool Revoked, DateTimeOffset? RevokedAt, string AgentVersion, long RulesVersion, long AckedVersion, string AckResult, JsonElement? Status, RelaySchutz? Schutzstatus = null);
}
