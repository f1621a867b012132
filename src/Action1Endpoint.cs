namespace FenvaRix;

using System.Net.Http.Headers;
using System.Text.Json;

/// <summary>An endpoint as reported by Action 1, with its text fields kept as delivered.</summary>
public sealed record Action1Endpoint(
    string Id, string Name, string Platform, string OnlineStatus, string LastSeen,
    string? OperatingSystem = null, string? RebootRequired = null, string? AgentVersion = null, string? LastBootTime = null);
