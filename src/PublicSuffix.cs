using System.Globalization;

namespace FenvaRix;

/// <summary>
/// Die eingebettete Endungsliste (Public Suffix List, ICANN-Teil) und die Frage, ob eine Domain
/// selbst eine öffentliche Endung ist – samt Platzhalter- (*.ck) und Ausnahmeregeln (!www.ck).
/// </summary>
public static class PublicSuffix
{
    private static readonly Lazy<string> text = new(() =>
    {
        using var stream = typeof(PublicSuffix).Assembly.GetManifestResourceStream("FenvaRix.public_suffix_list.dat")
            ?? throw new InvalidOperationException("Endungsliste fehlt im Build.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    });

    private static readonly Lazy<(HashSet<string> Regeln, HashSet<string> Platzhalter, HashSet<string> Ausnahmen)> liste = new(() =>
    {
        var idn = new IdnMapping();
        HashSet<string> regeln = new(StringComparer.Ordinal), platzhalter = new(StringComparer.Ordinal), ausnahmen = new(StringComparer.Ordinal);
        foreach (var zeile in Text.Split('\n'))
        {
            var r = zeile.Trim();
            if (r.Length == 0 || r.StartsWith("//", StringComparison.Ordinal)) continue;
            var ziel = r[0] == '!' ? ausnahmen : r.StartsWith("*.", StringComparison.Ordinal) ? platzhalter : regeln;
            r = r.TrimStart('!', '*', '.');
            ziel.Add(idn.GetAscii(r).ToLowerInvariant());
        }
        return (regeln, platzhalter, ausnahmen);
    });

    /// <summary>Der eingebettete Listentext, unverändert.</summary>
    public static string Text => text.Value;

    /// <summary>Ob die (kanonische, ASCII-)Domain selbst eine öffentliche Endung ist.</summary>
    public static bool IstEndung(string domain)
    {
        var d = domain.Trim().TrimEnd('.').ToLowerInvariant();
        if (d.Length == 0) return false;
        var (regeln, platzhalter, ausnahmen) = liste.Value;
        if (ausnahmen.Contains(d)) return false;
        var punkt = d.IndexOf('.');
        // Ein einzelnes Label ist nach der Standardregel „*“ immer eine Endung.
        return punkt < 0 || regeln.Contains(d) || platzhalter.Contains(d[(punkt + 1)..]);
    }
}
