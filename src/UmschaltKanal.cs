/*
 * Forwards every `IPolicyChannel` call to a channel that `Setzen` can swap while the service runs.
 * The field is volatile, so other threads see a swap on their next call. A call already running
 * stays on the channel it started with. Website methods work only when the current channel also
 * implements `IWebsiteKanal`.
 */
namespace FenvaRix;

/// <summary>Policykanal, dessen Quelle im Lauf wechselt — Repair erhöht die Geräteausgabe auf dem laufenden Dienst. Liest jede Methode die aktuelle Quelle des Zeitpunkts.</summary>
public sealed class UmschaltKanal(IPolicyChannel start) : IPolicyChannel, IWebsiteKanal
{
    private volatile IPolicyChannel aktuell = start;

    public IPolicyChannel Aktuell => aktuell;
    public void Setzen(IPolicyChannel neu) => aktuell = neu;

    public PolicyEnvelope HoleRegel() => aktuell.HoleRegel();
    public IReadOnlyList<ScreenTimeGrant> HoleFreigaben() => aktuell.HoleFreigaben();
    public IReadOnlyList<AnfrageEntscheidung> HoleEntscheidungen() => aktuell.HoleEntscheidungen();
    public void BestaetigeRegel(int version) => aktuell.BestaetigeRegel(version);
    public void MeldeNutzung(DateOnly tag, long sekunden) => aktuell.MeldeNutzung(tag, sekunden);
    public void MeldeAnfrage(ScreenTimeRequest anfrage) => aktuell.MeldeAnfrage(anfrage);

    /// <summary>
    /// Sending throws when the current channel has no website support, so the caller knows the
    /// request was not delivered.
    /// </summary>
    public void MeldeWebsiteAnfrage(WebsiteAnfrageInhalt anfrage)
    {
        if (aktuell is not IWebsiteKanal website)
        {
            throw new IOException("Nicht mit der Familie (Relay) verbunden");
        }

        website.MeldeWebsiteAnfrage(anfrage);
    }

    public IReadOnlyList<WebsiteRueckmeldung> HoleWebsiteRueckmeldungen()
    {
        // Fetching degrades to an empty list instead of failing, because there is nothing to
        // report.
        return aktuell is IWebsiteKanal website
            ? website.HoleWebsiteRueckmeldungen()
            : [];
    }

    public AndereGeraete HoleAndereGeraete() => aktuell.HoleAndereGeraete();
    public KanalVerbindung Verbindung() => aktuell.Verbindung();
    public bool? AnfrageUebermittelt(string anfrageId) => aktuell.AnfrageUebermittelt(anfrageId);
}
