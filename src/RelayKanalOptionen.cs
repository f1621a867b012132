/*
 * Bundles settings into an immutable positional record in which only Relay and Datenordner are
 * required and every other parameter has a default.
 */
using System.Security.Principal;

namespace FenvaRix;

/// <summary>
/// Nullable parameters default to null here, so any fallback value is left to the code reading
/// them.
/// </summary>
public sealed record RelayKanalOptionen(
    Uri Relay,
    string Datenordner,
    string KindId = "kind",
    int PollWarteSekunden = 25,
    TimeSpan? OfflineNach = null,
    TimeSpan? HeartbeatAlle = null,
    Func<DateTimeOffset>? Uhr = null,
    Action<object>? Log = null,
    IReadOnlyCollection<SecurityIdentifier>? Zusatz = null,
    Func<object>? StatusZusatz = null,
    TimeSpan? UmsetzungPruefenAlle = null);
