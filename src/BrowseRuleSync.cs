namespace FenvaRix;

/// <summary>
/// Ergebnis eines Abgleichs: ob geschrieben wurde und welche Regeln
/// hinzukamen oder entfielen.
/// </summary>
public sealed record BrowseSyncResult(bool Changed, IReadOnlyList<string> Added,
    IReadOnlyList<string> Removed);

/// <summary>
/// Ändert nur Regeln, die diese App selbst angelegt hat und noch besitzt;
/// alle anderen Zeilen der Liste bleiben unverändert.
/// </summary>
public sealed class BrowseRuleSync
{
    /// <summary>
    /// Rules this app wrote; the state is kept between runs so that other lines are never removed.
    /// </summary>
    public List<string> Owned { get; set; } = [];

    public async Task<BrowseSyncResult> Apply(IBrowseRuleWriter writer,
        IReadOnlyCollection<string> desired, CancellationToken ct)
    {
        foreach (string d in desired)
        {
            // Checked before reading, so an invalid rule never causes a read or a write.
            if (!BrowseDomain.IsAllowRule(d))
            {
                throw new ArgumentException("Ungültige Sollregel: " + d, nameof(desired));
            }
        }

        var want = desired.Distinct().ToList();
        IReadOnlyList<string> current = await writer.ReadRules(ct);

        // Zu entfernen: eigene Regeln, die nicht mehr gewollt sind. Fremde Zeilen bleiben.
        var toRemove = current.Where(r => Owned.Contains(r) && !want.Contains(r)).Distinct().ToList();
        var toAdd = want.Where(r => !current.Contains(r)).ToList();
        // Owned rules that vanished from the list are dropped from ownership and never added back
        // unless still wanted.
        var kept = Owned.Distinct().Where(r => current.Contains(r) && !toRemove.Contains(r)).ToList();

        if (toRemove.Count == 0 && toAdd.Count == 0)
        {
            Owned = kept;
            return new BrowseSyncResult(false, [], []);
        }

        // Besitz wird vor dem Schreiben vermerkt, damit neue Regeln auch nach einem
        // Fehler beim Schreiben im nächsten Durchlauf als eigene gelten.
        Owned = Owned.Distinct().Concat(toAdd).Distinct().ToList();

        var merged = current.Where(r => !toRemove.Contains(r)).Concat(toAdd).ToList();
        await writer.WriteRules(merged, ct);

        // Set only after a write succeeds; ownership of removed rules ends here.
        Owned = kept.Concat(toAdd).Distinct().ToList();
        return new BrowseSyncResult(true, toAdd, toRemove);
    }
}
