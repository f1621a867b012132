namespace FenvaRix;

using System.Text.Json;

/// <summary>Value plus the instant it was decided — staleness is shown, never hidden.</summary>
public sealed record Action1Observation<T>(T Value, DateTimeOffset LastSuccessUtc, Action1Freshness Freshness);

/// <summary>
/// The single read surface for Action 1 inside the Cockpit: short-TTL cache over
/// <see cref="Action1ReadOnlyApi"/>. A failed refresh serves the last good value, labeled Stale.
/// </summary>
public sealed class Action1ReadCache
{
    public static readonly TimeSpan EndpointsTtl = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan UpdatesTtl = TimeSpan.FromMinutes(10);

    Action1ReadOnlyApi api;
    TimeProvider clock;
    // Updates are fetched per requested endpoint, not mass-loaded over all endpoints. The cache is
    // capped in slots so a long-running server cannot keep one entry per host ever seen.
    const int MaxUpdateEntries = 1000;
    readonly object sync = new();
    (IReadOnlyList<Action1Endpoint> Items, DateTimeOffset Utc)? endpoints;
    readonly Dictionary<string, (Action1MissingUpdates Updates, DateTimeOffset Utc)> updates = new(StringComparer.Ordinal);
    (IReadOnlyList<Action1Inventar> Items, DateTimeOffset Utc)? inventar;
    readonly Dictionary<string, (IReadOnlyList<Action1Schwachstelle> Items, DateTimeOffset Utc)> schwachstellen = new(StringComparer.Ordinal);

    public Action1ReadCache(Action1ReadOnlyApi api, TimeProvider clock)
    {
        this.api = api; this.clock = clock;
    }

    public async Task<Action1Observation<IReadOnlyList<Action1Endpoint>>> Endpoints(CancellationToken ct)
    {
        (IReadOnlyList<Action1Endpoint> Items, DateTimeOffset Utc)? cached;
        // The snapshot is read under the lock but the fetch runs outside it, so concurrent misses
        // may each call the API; the last writer wins and both answers are valid.
        lock (this.sync) cached = this.endpoints;
        // Example: fetched at 12:00:00, a call at 12:00:59 is Cached and one at 12:01:00
        // refetches.
        if (cached is { } entry && this.clock.GetUtcNow() - entry.Utc < EndpointsTtl)
            return new(entry.Items, entry.Utc, Action1Freshness.Cached);
        try
        {
            var items = await this.api.Endpoints(ct);
            var utc = this.clock.GetUtcNow();
            // The time is taken after the await so the TTL counts from when the data arrived.
            lock (this.sync) this.endpoints = (items, utc);
            return new(items, utc, Action1Freshness.Live);
        }
        // Last-good is only an advantage if a failed refresh still returns it, labeled Stale — never re-thrown.
        catch (Exception e) when (cached is not null && Degradable(e, ct))
        {
            var held = cached.Value;
            // The original fetch time is kept so the dashboard can show how old the served value
            // is.
            return new(held.Items, held.Utc, Action1Freshness.Stale);
        }
    }

    /// <summary>Updates of ONE endpoint, cached per endpoint for <see cref="UpdatesTtl"/>.</summary>
    public async Task<Action1Observation<Action1MissingUpdates>> MissingUpdates(string? endpointId, CancellationToken ct)
    {
        (Action1MissingUpdates Updates, DateTimeOffset Utc)? cached = null;
        lock (this.sync)
            if (endpointId is not null && this.updates.TryGetValue(endpointId, out var hit)) cached = hit;
        if (cached is { } entry && this.clock.GetUtcNow() - entry.Utc < UpdatesTtl)
            return new(entry.Updates, entry.Utc, Action1Freshness.Cached);
        try
        {
            var value = await this.api.MissingUpdates(endpointId, ct);
            var utc = this.clock.GetUtcNow();
            lock (this.sync)
            {
                if (!this.updates.ContainsKey(endpointId!) && this.updates.Count >= MaxUpdateEntries)
                    this.updates.Remove(this.updates.MinBy(kvp => kvp.Value.Utc).Key);
                this.updates[endpointId!] = (value, utc);
            }
            return new(value, utc, Action1Freshness.Live);
        }
        // Last-good is served labeled Stale — never re-thrown.
        catch (Exception e) when (cached is not null && Degradable(e, ct))
        {
            var held = cached.Value;
            return new(held.Updates, held.Utc, Action1Freshness.Stale);
        }
    }

    public async Task<Action1Observation<IReadOnlyList<Action1Inventar>>> Inventar(CancellationToken ct)
    {
        (IReadOnlyList<Action1Inventar> Items, DateTimeOffset Utc)? cached;
        lock (this.sync) cached = this.inventar;
        // Inventory shares the 60-second endpoint TTL rather than the ten-minute updates TTL.
        if (cached is { } entry && this.clock.GetUtcNow() - entry.Utc < EndpointsTtl)
            return new(entry.Items, entry.Utc, Action1Freshness.Cached);
        try
        {
            var items = await this.api.Inventar(ct);
            var utc = this.clock.GetUtcNow();
            lock (this.sync) this.inventar = (items, utc);
            return new(items, utc, Action1Freshness.Live);
        }
        catch (Exception e) when (cached is not null && Degradable(e, ct))
        {
            var held = cached.Value;
            return new(held.Items, held.Utc, Action1Freshness.Stale);
        }
    }

    /// <summary>Schwachstellen of ONE endpoint — lookup per requested endpoint,
    /// cached per endpoint for <see cref="UpdatesTtl"/>.</summary>
    public async Task<Action1Observation<IReadOnlyList<Action1Schwachstelle>>> Schwachstellen(string endpointId, CancellationToken ct)
    {
        (IReadOnlyList<Action1Schwachstelle> Items, DateTimeOffset Utc)? cached = null;
        lock (this.sync)
            if (endpointId is not null && this.schwachstellen.TryGetValue(endpointId, out var hit)) cached = hit;
        if (cached is { } entry && this.clock.GetUtcNow() - entry.Utc < UpdatesTtl)
            return new(entry.Items, entry.Utc, Action1Freshness.Cached);
        try
        {
            var items = await this.api.Schwachstellen(endpointId, ct);
            var utc = this.clock.GetUtcNow();
            lock (this.sync)
            {
                // Same eviction as the updates cache but a separate budget, so up to 1000
                // vulnerability entries are held in addition to 1000 update entries.
                if (!this.schwachstellen.ContainsKey(endpointId) && this.schwachstellen.Count >= MaxUpdateEntries)
                    this.schwachstellen.Remove(this.schwachstellen.MinBy(kvp => kvp.Value.Utc).Key);
                this.schwachstellen[endpointId] = (items, utc);
            }
            return new(items, utc, Action1Freshness.Live);
        }
        catch (Exception e) when (cached is not null && Degradable(e, ct))
        {
            var held = cached.Value;
            return new(held.Items, held.Utc, Action1Freshness.Stale);
        }
    }

    // Only genuine transport/parse faults degrade; all other faults propagate.
    static bool Degradable(Exception e, CancellationToken ct) =>
        !ct.IsCancellationRequested && e is HttpRequestException or JsonException or OperationCanceledException;
}
