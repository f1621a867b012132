namespace FenvaRix;

using System.Globalization;

/// <summary>
/// <para>ES: Estado de conexión y momento del último contacto correcto.</para>
/// <para>DE: Verbindungsstatus sowie Zeitpunkt des letzten erfolgreichen Kontakts.</para>
/// </summary>
public sealed record KindVerbindung(bool Verbunden, string LetzterKontakt);

/// <summary>
/// <para>ES: Convierte la marca del último contacto en un texto breve de hora local.</para>
/// <para>DE: Übersetzt die Marke des letzten Kontakts in eine kurze lokale Zeitangabe.</para>
/// </summary>
public static class KinderVerbindung
{
    /// <summary>
    /// <para>ES: Formato local compacto; sin marca devuelve null.</para>
    /// <para>DE: Kompakte lokale Zeitangabe; ohne Marke ist der Rückgabewert null.</para>
    /// </summary>
    public static string? Text(DateTimeOffset? kontakt, DateTimeOffset jetzt, TimeZoneInfo zone)
    {
        if (kontakt is null) return null;
        // The label uses the zone's local wall time, not the offset kontakt carries.
        DateTimeOffset lokal = TimeZoneInfo.ConvertTime(kontakt.Value, zone);
        // Counts calendar days between the two local dates, not elapsed hours: a contact at 23:50
        // seen at 00:10 is one day back. Both moments use the same zone, so a zone change does not
        // shift the count.
        int tage = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(jetzt, zone).DateTime).DayNumber - DateOnly.FromDateTime(lokal.DateTime).DayNumber;
        string uhrzeit = lokal.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Zero or negative days, including a contact later than jetzt, show time only.
        return tage <= 0 ? uhrzeit : tage == 1 ? $"gestern {uhrzeit}" : $"{lokal.ToString("dd.MM.", CultureInfo.InvariantCulture)} {uhrzeit}";
    }
}
