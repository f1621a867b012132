namespace FenvaRix;

/// <summary>Liest und schreibt die Regelliste.</summary>
public interface IBrowseRuleWriter
{
    /// <summary>
    /// Returns every line of the shared list, including lines this app does not own.
    /// </summary>
    Task<IReadOnlyList<string>> ReadRules(CancellationToken ct);
    Task WriteRules(IReadOnlyList<string> rules, CancellationToken ct);
}
