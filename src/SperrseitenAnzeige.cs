/*
 * Wraps another display. Warnings pass straight through. A block page is shown by the inner
 * display first, and then a browser window opens at a URL built from the app name, unless there is
 * no opener or the URL is empty.
 */
namespace FenvaRix;

/// <summary>Zeigt beim Sperren zusätzlich die lokale Begründungsseite.</summary>
public sealed class SperrseitenAnzeige(IWaechterAnzeige basis, IFensterOeffner fenster, Func<string, string> url) : IWaechterAnzeige
{
    public void Warnung(UsageWarning warnung, string app, long restSekunden) => basis.Warnung(warnung, app, restSekunden);

    public void Sperrseite(string app, BlockReason grund) => Sperrseite(app, grund, null);

    public void Sperrseite(string app, BlockReason grund, SperrMeldung meldung)
    {
        basis.Sperrseite(app, grund, meldung);
        var ziel = url(app);
        if (fenster is not null && ziel.Length > 0) fenster.Oeffnen(ziel);
    }
}
