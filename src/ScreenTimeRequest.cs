namespace FenvaRix;

/// <summary>
/// Eine Bitte des Kindes an die Eltern.
/// </summary>
public sealed class ScreenTimeRequest
{
    /// <summary>
    /// Set to a new GUID in the "N" format, 32 hex digits with no dashes, when the request is
    /// created.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ChildId { get; set; } = "";
    public BlockReason Reason { get; set; }
    public string? App { get; set; }
    public string? Note { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// DecidedBy and DecidedAt are null until the request has a decision.
    /// </summary>
    public RequestStatus Status { get; set; }
    public string? DecidedBy { get; set; }
    public DateTimeOffset? DecidedAt { get; set; }

    /// <summary>Die Freigabe, die eine Erfüllung erteilt hat.</summary>
    public string? GrantId { get; set; }
}
