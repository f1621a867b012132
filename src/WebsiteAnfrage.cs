namespace FenvaRix;

/// <summary>
/// Kindseitige Website-Anfrage. Die Domain ist von
/// Anfang an kanonisch (<see cref="WebsiteVertrag.AnfrageLesen"/>).
/// </summary>
public sealed class WebsiteAnfrage
{
    /// <summary>
    /// The default is 32 lowercase hex characters, the same shape that IstFreigabeId requires.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// An empty string rather than null until it is set, so that comparisons with the decision's
    /// KindId never see null.
    /// </summary>
    public string KindId { get; set; } = "";

    public string Domain { get; set; } = "";

    /// <summary>Optionaler Grund des Kindes (bis 500 Zeichen im Vertrag).</summary>
    public string? Note { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// This is the child-side state, set separately from the decision and not read back from it.
    /// </summary>
    public RequestStatus Status { get; set; }

    public bool Gesendet { get; set; }

    /// <summary>'1tag' oder 'dauerhaft' — gespiegelt aus der bestätigten Entscheidung.</summary>
    public string? Dauer { get; set; }

    /// <summary>Ablauf der Freigabe: der signierte Zeitpunkt (entschiedenAm + 24 Std.).</summary>
    public DateTimeOffset? Bis { get; set; }

    /// <summary>
    /// Kept separately from Bis so the 24-hour link between them can be checked again later.
    /// </summary>
    public DateTimeOffset? EntschiedenAm { get; set; }

    public string? Umsetzung { get; set; }

    /// <summary>
    /// Free-form detail about how the approval was carried out; nothing in WebsiteVertrag checks
    /// it.
    /// </summary>
    public string? UmsetzungDetail { get; set; }

    public DateTimeOffset? UmsetzungAm { get; set; }

    /// <summary>War die Domain zum Entscheidungszeitpunkt freigeschaltet?</summary>
    public bool WarFreigeschaltet { get; set; }
}

/// <summary>Anfrage des Kindes, aus der signierten Nutzlast gelesen.</summary>
public sealed record WebsiteAnfrageInhalt(
    string LocalId, string KindId, string Domain, string? Note, DateTimeOffset CreatedAt);

/// <summary>Entscheidung des Elternteils (Endformat). <c>Bis</c>/<c>FreigabeId</c>/<c>Umsetzung</c> nur bei Approved.</summary>
public sealed record WebsiteEntscheidungInhalt(
    string AnfrageId, string KindId, string? Domain, RequestStatus Status,
    string? Dauer, DateTimeOffset? Bis, DateTimeOffset EntschiedenAm, string Von,
    string? FreigabeId, string? Umsetzung);
