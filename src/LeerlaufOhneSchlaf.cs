namespace FenvaRix;

/// <summary>
/// Bereinigt den Leerlaufzaehler (GetLastInputInfo/TickCount, beide laufen im Standby weiter) um
/// die Schlafzeit: seit der letzten Abfrage waechst er hoechstens um die Wachzeit.
/// </summary>
public sealed class LeerlaufOhneSchlaf
{
    private uint? eingabe;
    private TimeSpan wachVorher, wert;

    public TimeSpan Korrigieren(uint letzteEingabeMs, uint jetztMs, TimeSpan wachZeit)
    {
        var roh = TimeSpan.FromMilliseconds(unchecked(jetztMs - letzteEingabeMs));
        var wach = wachZeit > wachVorher ? wachZeit - wachVorher : TimeSpan.Zero;
        // Eine neue Eingabe (oder die erste Abfrage) setzt auf den rohen Wert zurueck.
        wert = eingabe != letzteEingabeMs ? roh : roh < wert + wach ? roh : wert + wach;
        eingabe = letzteEingabeMs;
        wachVorher = wachZeit;
        return wert;
    }
}
