/*
 * Declares the shared vocabulary for update outcomes, the child account's usage-time state, the
 * remaining-minutes warning level, and the integer exit codes of the setup program. The enums take
 * implicit values from zero in declaration order, so inserting or reordering members changes their
 * numbers.
 */
namespace FenvaRix;

/// <summary>Update-Ergebnis.</summary>
public enum UpdateArt
{
    KeinUpdate,
    Gesperrt,
    Abgelehnt,
    Fehler,
    Gestartet,
    /// <summary>The manifest offers no newer version.</summary>
    Aktuell
}

/// <summary>Zustand der Nutzungszeit des Kinderkontos.</summary>
public enum UsageState
{
    Allowed,
    /// <summary>Kein Tageslimit.</summary>
    Unlimited,
    AlwaysAllowed,
    Blocked
}

/// <summary>Restminuten-Warnstufe.</summary>
public enum UsageWarning
{
    None,
    FiveMinutes,
    OneMinute,
    /// <summary>
    /// Declared last, so FifteenMinutes is 3, above OneMinute at 2: the numeric order does not
    /// follow the minutes.
    /// </summary>
    FifteenMinutes
}

/// <summary>Exit-Codes von VELVERIO-Waechter-Setup.exe.</summary>
public static class WaechterSetupExit
{
    public const int Ok = 0;
    public const int Unerwartet = 1;
    public const int Parameter = 2;
    public const int KeinAdmin = 3;
    public const int Abgebrochen = 4;
    public const int KontoFehlt = 10;
    public const int KontoIstAdmin = 11;
    public const int Dateien = 20;
    public const int Dienst = 21;
    public const int Registry = 22;
    public const int Daten = 23;
    public const int DienstStart = 24;
    public const int Kopplung = 25;
    public const int UpdateNichtMoeglich = 26;
    public const int DeinstallationUnvollstaendig = 30;
    /// <summary>
    /// Codes group as 1 to 4 general, 10 to 11 account, 20 to 27 install steps and 30 uninstall.
    /// </summary>
    public const int Zurueckgestellt = 27;
}
