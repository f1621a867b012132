/*
 * Keeps a child's screen-time requests and moves each one from pending to approved, denied or
 * expired. Create reuses a matching open request instead of adding another. Approve turns an open
 * request into a grant from ScreenTimeGrant and records who decided. Deny only records the
 * decision, and ExpireStale closes pending requests from earlier local days. Approve and Deny both
 * go through Open, so a request can be decided only once, and only the grant's Id is stored here.
 */
namespace FenvaRix;

public sealed class ScreenTimeRequests
{
    public List<ScreenTimeRequest> Items { get; set; } = new();

    public const int MaxNote = 200;

    /// Neue Anfrage; eine offene Anfrage gleichen Typs wird wiederverwendet.
    public ScreenTimeRequest Create(string childId, BlockReason reason, string app, string? note, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(childId)) throw new ArgumentException("Kind fehlt", nameof(childId));
        var normalized = ScreenTimePolicy.NormalizeApp(app);
        // For a Program block, a pending request matches only with the same normalized app (null
        // when empty). For any other reason, any pending non-Program request of the child is
        // reused, so a pending Budget request is returned for a new Category request.
        var existing = Items.FirstOrDefault(r => r.ChildId == childId
            && r.Status == RequestStatus.Pending
            && (reason == BlockReason.Program
                ? r.Reason == BlockReason.Program && r.App == (normalized.Length > 0 ? normalized : null)
                : r.Reason != BlockReason.Program));
        if (existing != null) return existing;
        note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        // The note is trimmed first, then cut to 200 characters.
        if (note != null && note.Length > MaxNote) note = note[..MaxNote];
        var request = new ScreenTimeRequest
        {
            ChildId = childId,
            Reason = reason,
            App = normalized.Length > 0 ? normalized : null,
            Note = note,
            CreatedAt = now,
        };
        Items.Add(request);
        return request;
    }

    public IReadOnlyList<ScreenTimeRequest> Pending(string childId) =>
        Items.Where(r => r.ChildId == childId && r.Status == RequestStatus.Pending).ToList();

    public ScreenTimeRequest? Get(string id) => Items.FirstOrDefault(r => r.Id == id);

    /// Bei Freigabe wird sofort das passende Zeitkonto angelegt.
    public ScreenTimeGrant Approve(string id, ApprovalOption option, string by, ScreenTimePolicy p, DateTimeOffset now)
    {
        var req = Open(id);
        ScreenTimeGrant grant;
        if (option == ApprovalOption.RestOfDay)
            grant = ScreenTimeGrant.UnlimitedToday(p, now, by);
        else
        {
            // Any option other than RestOfDay and Hour1 yields 15 minutes.
            var minutes = option == ApprovalOption.Hour1 ? 60 : 15;
            // Budget and category limits get minutes added to the day's allowance. Other reasons
            // get a window of 15 or 60 minutes starting at now.
            grant = req.Reason is BlockReason.Budget or BlockReason.Category
                ? ScreenTimeGrant.ExtraMinutes(p, now, minutes, by)
                : ScreenTimeGrant.AllowFor(now, minutes, by);
        }
        req.Status = RequestStatus.Approved;
        req.DecidedBy = by;
        req.DecidedAt = now;
        req.GrantId = grant.Id;
        return grant;
    }

    public void Deny(string id, string by, DateTimeOffset now)
    {
        var req = Open(id);
        req.Status = RequestStatus.Denied;
        req.DecidedBy = by;
        req.DecidedAt = now;
    }

    /// Alte offene Anfragen laufen am nächsten lokalen Tag aus.
    public void ExpireStale(ScreenTimePolicy p, DateTimeOffset now)
    {
        var today = p.LocalDate(now);
        // Dates are compared in local time, so a request created at 23:50 yesterday expires at any
        // time today. DecidedBy stays unset.
        foreach (var r in Items.Where(r => r.Status == RequestStatus.Pending && p.LocalDate(r.CreatedAt) < today))
        {
            r.Status = RequestStatus.Expired;
            r.DecidedAt = now;
        }
    }

    private ScreenTimeRequest Open(string id)
    {
        var req = Get(id) ?? throw new ArgumentException("Anfrage unbekannt", nameof(id));
        // Approved, denied and expired requests all throw here, so running ExpireStale before
        // Approve makes yesterday's open request impossible to approve.
        if (req.Status != RequestStatus.Pending) throw new InvalidOperationException("Anfrage ist bereits entschieden");
        return req;
    }
}
