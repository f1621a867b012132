/*
 * Immutable records that carry a read-only snapshot: a per-device view with nested hardware,
 * assignment, summary, update and vulnerability data, and an overview that bundles a device list
 * with request-rate diagnostics.
 */
namespace FenvaRix;

/// <summary>
/// Holds the contact time both as a nullable timestamp and as a string, and the status both as
/// Status and StatusRoh; nothing in the record links each pair, so whoever builds it must keep them
/// consistent.
/// </summary>
public sealed record Action1GeraetSicht(
    string Id,
    string Name,
    string Seriennummer,
    string OsName,
    string OsVersion,
    string Build,
    Action1Hardware Hardware,
    DateTimeOffset? LetzterKontaktUtc,
    string LetzterKontakt,
    string Status,
    string StatusRoh,
    string NeustartNoetig,
    string AgentVersion,
    Action1Zuordnung Zuordnung,
    Action1Zusammenfassung Zusammenfassung,
    Action1Liste<Action1UpdateSicht> Updates,
    Action1Liste<Action1SchwachstelleSicht> Schwachstellen,
    IReadOnlyList<Action1Hinweis> Hinweise,
    Action1AmpelSicht UpdatesAmpel,
    IReadOnlyList<Action1Aktion> Aktionen);

/// <summary>
/// The 429 time and the Retry-After seconds are nullable, so a missing value stays distinct from
/// zero.
/// </summary>
public sealed record Action1Diagnose(
    int AnfragenLetzteMinute,
    int MaxProMinute,
    DateTimeOffset? Letzte429Utc,
    int? RetryAfterSekunden);

/// <summary>
/// AbgerufenUtc is required while the success and unreachable times are nullable, so an overview
/// always has a fetch time even when neither of the other two is set.
/// </summary>
public sealed record Action1Uebersicht(
    string Status,
    string Hinweis,
    DateTimeOffset AbgerufenUtc,
    DateTimeOffset? LetzterErfolgUtc,
    DateTimeOffset? NichtErreichbarSeitUtc,
    IReadOnlyList<Action1GeraetSicht> Geraete,
    Action1Diagnose Diagnose);
