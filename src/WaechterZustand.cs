using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenvaRix;

/// <summary>
/// Veränderlicher Zustand der Wache für ein Kind.
/// </summary>
public sealed class WaechterZustand
{
    /// Version der zuletzt <b>zugestellten</b> Regel.
    public int RegelVersion { get; set; }

    /// Version der zuletzt <b>bestätigten</b> Regel.
    public int BestaetigteRegelVersion { get; set; }

    /// <summary>
    /// Stays null until a rule has been received; no rule has been applied before that.
    /// </summary>
    public ScreenTimePolicy? Regel { get; set; }

    /// <summary>
    /// Zuletzt bestätigter Zeitstempel.
    /// </summary>
    public DateTimeOffset? LastTrusted { get; set; }

    /// Wo das Kind sonst angemeldet ist.
    public AndereGeraete? AndereGeraete { get; set; }

    /// Zeitstempel der zuletzt übernommenen <see cref="AndereGeraete"/>.
    public DateTimeOffset? AndereGeraeteStand { get; set; }

    /// Wann die Regel zuletzt abgeglichen wurde.
    public DateTimeOffset? RegelAbgeglichen { get; set; }

    /// <summary>
    /// Initialised here, so a freshly created state starts with an empty ledger instead of null.
    /// </summary>
    public ScreenTimeLedger Ledger { get; set; } = new();

    /// <summary>
    /// Starts as an empty list, so a new state has no grants.
    /// </summary>
    public List<ScreenTimeGrant> Freigaben { get; set; } = [];

    public ScreenTimeRequests Anfragen { get; set; } = new();

    public List<WebsiteAnfrage> Websites { get; set; } = [];
}
