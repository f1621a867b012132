namespace FenvaRix;

/// <summary>
/// Änderung des Zeitplans für einen Tag oder ein bestimmtes Datum.
/// </summary>
public sealed record ZeitplanAenderung(
    string Tag,
    List<ScheduleWindow> Fenster,
    bool Wochenplan = false,
    string? Datum = null);

/// <summary>
/// Ein Prozess, wie ihn die Wache sieht.
/// </summary>
public sealed record WaechterProzess(
    int Pid,
    string Name,
    int SessionId,
    bool? HatFenster = null);

/// <summary>
/// Zugriff der Wache auf Uhr, Sitzung und Prozesse des Systems.
/// </summary>
public interface IWaechterSystem
{
    DateTimeOffset WallNow { get; }

    TimeSpan Monotonic { get; }

    int OwnSessionId { get; }

    int OwnPid { get; }

    WaechterProzess? Foreground();

    TimeSpan Idle();

    bool SessionLocked();

    IReadOnlyList<WaechterProzess> Processes();

    bool Kill(int pid, string expectedName);

    /// <summary>
    /// Default member: without an override, the guard time is the same as Monotonic.
    /// </summary>
    public TimeSpan WachZeit => Monotonic;

    /// <summary>
    /// Default member: without an override, closing always returns false, so nothing is reported as
    /// closed.
    /// </summary>
    public bool Schliessen(int pid, string expectedName) => false;
}

/// <summary>
/// Anzeige von Warnungen und Sperrseiten für das Kind.
/// </summary>
public interface IWaechterAnzeige
{
    void Warnung(UsageWarning warnung, string? app, long restSekunden);

    void Sperrseite(string? app, BlockReason grund);

    /// <summary>
    /// Without an override, the message is dropped and the two-argument Sperrseite is shown
    /// instead.
    /// </summary>
    public void Sperrseite(string? app, BlockReason grund, SperrMeldung? meldung) => Sperrseite(app, grund);
}

/// <summary>
/// Eine Regel zusammen mit ihrer Version.
/// </summary>
public sealed record PolicyEnvelope(int Version, ScreenTimePolicy Policy);

/// <summary>
/// Entscheidung der Eltern über eine Anfrage des Kindes.
/// </summary>
public sealed record AnfrageEntscheidung(
    string AnfrageId,
    string KindId,
    RequestStatus Status,
    DateTimeOffset EntschiedenAm,
    string? Von,
    ScreenTimeGrant? Freigabe = null)
{
    public const string Datei = "entscheidungen.json";
}

/// <summary>
/// Kanal zwischen Wache und Eltern-Seite.
/// </summary>
public interface IPolicyChannel
{
    PolicyEnvelope? HoleRegel();

    IReadOnlyList<ScreenTimeGrant> HoleFreigaben();

    IReadOnlyList<AnfrageEntscheidung> HoleEntscheidungen();

    void BestaetigeRegel(int version);

    void MeldeNutzung(DateOnly tag, long sekunden);

    void MeldeAnfrage(ScreenTimeRequest anfrage);

    /// <summary>
    /// Default members return null. Callers must treat null as "not available" from channels that
    /// do not override them.
    /// </summary>
    public AndereGeraete? HoleAndereGeraete() => null;

    public KanalVerbindung? Verbindung() => null;

    /// <summary>
    /// The result is nullable. Null stands apart from false, because a channel that does not
    /// override this cannot say whether the request was delivered.
    /// </summary>
    public bool? AnfrageUebermittelt(string anfrageId) => null;
}
