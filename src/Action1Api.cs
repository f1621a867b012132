using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// One missing update for a machine. Only Id, Name, KbNumber, Vendor and Type are required; the
/// other fields default to null and may be omitted.
/// </summary>
public sealed record Action1MissingUpdate(
    string Id,
    string Name,
    string KbNumber,
    string Vendor,
    string Type,
    string? Severity = null,
    string? ReleaseDate = null,
    string? ApprovalStatus = null,
    string? SecurityCve = null,
    string? SlaDeadline = null);

/// <summary>
/// Counts split into critical and all other items.
/// </summary>
public sealed record Action1Zaehler(long Critical, long Other);

/// <summary>
/// Inventory row for one managed computer. Every field is a string except the two Action1Zaehler
/// counts.
/// </summary>
public sealed record Action1Inventar(
    string Id,
    string Name,
    string Serial,
    string Os,
    string Status,
    string OnlineStatus,
    string LastSeen,
    string LastBootTime,
    string RebootRequired,
    string AgentVersion,
    string Manufacturer,
    string CpuName,
    string CpuSize,
    string Ram,
    string Disk,
    string Video,
    string Architecture,
    string Platform,
    Action1Zaehler MissingUpdates,
    Action1Zaehler Vulnerabilities,
    string UpdateStatus,
    string VulnerabilityStatus);

/// <summary>
/// Fehlende Updates eines Geräts, so wie Action1 sie liefert (nur Rohschicht).
/// </summary>
public sealed record Action1MissingUpdates(string Organisation, string Endpoint, IReadOnlyList<Action1MissingUpdate> Items)
{
    public int Count => Items.Count;
}

/// <summary>
/// Eine Schwachstelle eines Geräts. CvssScore bleibt Text, weil Action1 ihn als Text oder Zahl
/// liefert; Software sind die betroffenen Produktnamen.
/// </summary>
public sealed record Action1Schwachstelle(
    string CveId,
    string CvssScore,
    string? CisaKev,
    string PublishedDate,
    string RemediationStatus,
    string RemediationDeadline,
    IReadOnlyList<string> Software);
