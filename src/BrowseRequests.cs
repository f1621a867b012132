/*
 * Keeps a child's website requests and the time-limited grants that answer them in two public
 * lists. Create turns a typed address into a normalized domain through BrowseDomain and files a
 * pending request. Approve, Deny and ExpireStale each move a pending request to a final status,
 * and only Approve adds a BrowseGrant and links it through GrantId. Revoke cuts a grant's end back
 * to the present. DesiredRules turns the grants active at a given time into sorted allow rules.
 * All time checks use the caller's now, and day boundaries come from the ScreenTimePolicy.
 */
namespace FenvaRix;

/// <summary>Website-Anfrage eines Kindes.</summary>
public sealed class BrowseRequest
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ChildId { get; set; } = "";
    public string Domain { get; set; } = "";
    public string? Note { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public RequestStatus Status { get; set; }

    // Entscheidung und zugehörige Freigabe.
    public string? DecidedBy { get; set; }
    public DateTimeOffset? DecidedAt { get; set; }
    public string? GrantId { get; set; }
}

public sealed class BrowseGrant
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ChildId { get; set; } = "";
    public string Domain { get; set; } = "";
    public DateTimeOffset From { get; set; }
    /// <summary>
    /// Exclusive end of the grant. Revoke may move it earlier, but never before From; at From the
    /// window is empty.
    /// </summary>
    public DateTimeOffset Until { get; set; }
    public string By { get; set; } = "";
    public string? RevokedBy { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }

    /// <summary>Aktiv ab From (einschließlich) bis Until (ausschließlich).</summary>
    public bool IsActive(DateTimeOffset now) => From <= now && now < Until;
}

public sealed class BrowseRequests
{
    public const int MaxNote = 200;
    public const int MaxPendingPerChild = 5;

    public List<BrowseRequest> Items { get; set; } = [];
    public List<BrowseGrant> Grants { get; set; } = [];

    /// <summary>Offene Website-Anfragen eines Kindes.</summary>
    public IReadOnlyList<BrowseRequest> Pending(string childId)
        => [.. Items.Where(r => r.ChildId == childId && r.Status == RequestStatus.Pending)];

    /// <summary>Sucht eine Anfrage über ihre Kennung.</summary>
    public BrowseRequest? Get(string id) => Items.FirstOrDefault(r => r.Id == id);

    /// <summary>Legt eine Anfrage an. Gibt es schon eine offene Anfrage desselben
    /// Kindes zur gleichen Domain, wird diese zurückgegeben.</summary>
    public BrowseRequest Create(string childId, string address, string note,
        DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(childId))
        {
            throw new ArgumentException("Kind fehlt", nameof(childId));
        }

        if (!BrowseDomain.TryNormalize(address, out string domain, out string error))
        {
            throw new ArgumentException(error, nameof(address));
        }

        if (BrowseDomain.IsPublicSuffix(domain))
        {
            throw new ArgumentException(BrowseDomain.EndungFehler, nameof(address));
        }

        // A grant that is already active for the same child and domain makes a new request
        // pointless, so this check runs before the duplicate lookup and the pending limit.
        if (Grants.Any(g => g.ChildId == childId && g.Domain == domain && g.IsActive(now)))
        {
            throw new InvalidOperationException("Diese Website ist bereits freigegeben");
        }

        // Zwei gleiche Anfragen bleiben eine.
        BrowseRequest? existing = Items.FirstOrDefault(r => r.ChildId == childId
            && r.Domain == domain && r.Status == RequestStatus.Pending);
        // A repeated request returns the existing one before the limit is checked, so a child with
        // five open requests can resend one of them without an error.
        if (existing is not null)
        {
            return existing;
        }

        // A child may have at most MaxPendingPerChild open requests, so a sixth distinct domain is
        // refused until one of them is decided or expires.
        if (Pending(childId).Count >= MaxPendingPerChild)
        {
            throw new InvalidOperationException("Zu viele offene Website-Anfragen");
        }

        // Blank notes become null, and longer notes are cut: a trimmed note of 250 characters
        // keeps its first 200.
        note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        if (note is not null && note.Length > MaxNote)
        {
            note = note[..MaxNote];
        }

        var r = new BrowseRequest { ChildId = childId, Domain = domain, Note = note, CreatedAt = now };
        Items.Add(r);
        return r;
    }

    /// <summary>Gibt die Website für 15 Minuten, eine Stunde oder bis zur nächsten
    /// lokalen Mitternacht frei.</summary>
    public BrowseGrant Approve(string id, BrowseApproval option, string by,
        ScreenTimePolicy p, DateTimeOffset now)
    {
        // Open runs first, so an unknown or already decided request fails before the decider is
        // checked.
        BrowseRequest r = Open(id);
        if (string.IsNullOrWhiteSpace(by))
        {
            throw new ArgumentException("Entscheider fehlt", nameof(by));
        }

        // The domain is checked again because Items is publicly settable. A grant on a public
        // suffix would make AllowRule throw inside DesiredRules.
        if (BrowseDomain.IsPublicSuffix(r.Domain))
        {
            throw new ArgumentException(BrowseDomain.EndungFehler, nameof(id));
        }

        // At 10:00, Hour1 gives an end of 11:00, while RestOfDay ends at the next local midnight
        // in the policy zone.
        DateTimeOffset until = option switch
        {
            BrowseApproval.Minutes15 => now.AddMinutes(15),
            BrowseApproval.Hour1 => now.AddHours(1),
            BrowseApproval.RestOfDay => NextLocalMidnight(p, now),
            _ => throw new ArgumentOutOfRangeException(nameof(option)),
        };

        // Approve adds a grant even when the child already holds an active one for this domain.
        // DesiredRules collapses such duplicates into a single rule.
        var g = new BrowseGrant { ChildId = r.ChildId, Domain = r.Domain,
            From = now, Until = until, By = by };
        Grants.Add(g);
        r.Status = RequestStatus.Approved;
        r.DecidedBy = by;
        r.DecidedAt = now;
        r.GrantId = g.Id;
        return g;
    }

    /// <summary>Lehnt eine offene Anfrage ab.</summary>
    public void Deny(string id, string by, DateTimeOffset now)
    {
        BrowseRequest r = Open(id);
        if (string.IsNullOrWhiteSpace(by))
        {
            throw new ArgumentException("Entscheider fehlt", nameof(by));
        }

        r.Status = RequestStatus.Denied;
        r.DecidedBy = by;
        r.DecidedAt = now;
    }

    /// <summary>Beendet eine Freigabe sofort. Bereits abgelaufene Freigaben bleiben unverändert.</summary>
    public void Revoke(string grantId, string by, DateTimeOffset now)
    {
        BrowseGrant g = Grants.FirstOrDefault(x => x.Id == grantId)
            ?? throw new ArgumentException("Freigabe unbekannt", nameof(grantId));
        if (string.IsNullOrWhiteSpace(by))
        {
            throw new ArgumentException("Entscheider fehlt", nameof(by));
        }

        // Revoking an expired grant does nothing and leaves RevokedBy and RevokedAt unset.
        if (now >= g.Until)
        {
            return;
        }

        // A grant from 10:00 to 10:15 that is revoked at 10:05 ends at 10:05. IsActive(10:05) is
        // then false because the end is exclusive. A grant that has not started yet gets Until
        // equal to From, so it never becomes active.
        g.Until = now < g.From ? g.From : now;
        g.RevokedBy = by;
        g.RevokedAt = now;
    }

    /// <summary>Offene Anfragen früherer Tage verfallen.</summary>
    public void ExpireStale(ScreenTimePolicy p, DateTimeOffset now)
    {
        // Requests created before today's local date expire. DecidedBy stays null because nobody
        // decided them.
        DateOnly today = p.LocalDate(now);
        foreach (BrowseRequest r in Items.Where(
            r => r.Status == RequestStatus.Pending && p.LocalDate(r.CreatedAt) < today))
        {
            r.Status = RequestStatus.Expired;
            r.DecidedAt = now;
        }
    }

    /// <summary>Alle jetzt aktiven Freigaben.</summary>
    public IReadOnlyList<BrowseGrant> ActiveGrants(DateTimeOffset now)
        => [.. Grants.Where(g => g.IsActive(now))];

    /// <summary>Die kanonischen Allow-Regeln aller jetzt aktiven Freigaben.
    /// Mehrere Freigaben auf dieselbe Domain ergeben eine Regel; eine abgelaufene 15-Minuten-
    /// Freigabe verschwindet am nächsten Durchlauf, ohne dass das Kind etwas tun muss.</summary>
    public IReadOnlyList<string> DesiredRules(DateTimeOffset now)
        => [.. ActiveGrants(now).Select(g => g.Domain).Distinct()
            .Select(BrowseDomain.AllowRule).Order(StringComparer.Ordinal)];

    /// <summary>
    /// The result is 00:00 on the day after now's local date. If that wall time falls into a
    /// daylight-saving gap, it moves forward in 30-minute steps until the zone accepts it. A jump
    /// from 00:00 to 01:00 yields 01:00 after two steps.
    /// </summary>
    private static DateTimeOffset NextLocalMidnight(ScreenTimePolicy p, DateTimeOffset now)
    {
        TimeZoneInfo zone = p.Zone();
        DateTime t = p.ToLocal(now).Date.AddDays(1);
        while (zone.IsInvalidTime(t))
        {
            t = t.AddMinutes(30);
        }

        return new DateTimeOffset(t, zone.GetUtcOffset(t));
    }

    /// <summary>Liefert die offene Anfrage zur Kennung.</summary>
    private BrowseRequest Open(string id)
    {
        BrowseRequest r = Get(id) ?? throw new ArgumentException("Anfrage unbekannt", nameof(id));
        if (r.Status != RequestStatus.Pending)
        {
            throw new InvalidOperationException("Anfrage ist bereits entschieden");
        }

        return r;
    }
}
