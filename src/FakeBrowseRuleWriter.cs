/*
 * Holds an in-memory rule list behind IBrowseRuleWriter, so tests can drive BrowseRuleSync without
 * real storage. FailRead makes every read throw. FailWrite chooses whether a write throws before
 * touching Rules, or throws after replacing them and counting the write in Writes.
 */
namespace FenvaRix;

/// <summary>Regelliste im Arbeitsspeicher für Tests, mit einstellbaren Fehlern.</summary>
public sealed class FakeBrowseRuleWriter(IEnumerable<string> initial) : IBrowseRuleWriter
{
    public List<string> Rules { get; } = [.. initial];
    public int Writes { get; private set; }
    public bool FailRead { get; set; }
    public Failure FailWrite { get; set; }

    public enum Failure { None, BeforeApply, AfterApply }

    public Task<IReadOnlyList<string>> ReadRules(CancellationToken ct)
    {
        if (FailRead)
        {
            throw new IOException("Fake: Regeln lesen fehlgeschlagen");
        }

        // The returned list is a copy, so later writes to Rules do not change a snapshot the
        // caller already holds.
        return Task.FromResult<IReadOnlyList<string>>([.. Rules]);
    }

    public Task WriteRules(IReadOnlyList<string> rules, CancellationToken ct)
    {
        if (FailWrite == Failure.BeforeApply)
        {
            throw new IOException("Fake: Schreiben fehlgeschlagen");
        }

        Rules.Clear();
        Rules.AddRange(rules);
        Writes++;
        // AfterApply simulates a write that took effect but reported failure, so Rules and Writes
        // already show the new state.
        if (FailWrite == Failure.AfterApply)
        {
            throw new IOException("Fake: Antwort nach Schreiben verloren");
        }

        return Task.CompletedTask;
    }
}
