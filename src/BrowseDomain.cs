namespace FenvaRix;

/// <summary>
/// Prüft und normalisiert Domains für Erlaubnisregeln.
/// </summary>
public static class BrowseDomain
{
    /// <summary>
    /// 253 is the DNS limit for a host name without the trailing dot.
    /// </summary>
    public const int MaxLength = 253;
    public const string EndungFehler = "Das ist eine Domain-Endung (z. B. co.uk), keine einzelne Website.";

    private static readonly HashSet<string> ZweitEbenen = new(StringComparer.Ordinal)
    {
        "co", "com", "org", "net", "gov", "ac", "edu",
        "gob", "ne", "or", "nom", "mil", "ltd", "plc", "sch",
        "info", "biz",
    };

    /// <summary>
    /// On failure domain is empty and error holds a message for the user; on success error is null.
    /// </summary>
    public static bool TryNormalize(string? input, out string domain, out string error)
    {
        (domain, error) = Normalize(input);
        return error is null;
    }

    private static (string Domain, string? Error) Normalize(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return Fehler("Bitte eine Webadresse eingeben.");
        }

        string s = input.Trim();
        // The 2048 limit and the whitespace check run before the http prefix is added, so "a
        // b.com" is refused rather than parsed.
        if (s.Length > 2048 || s.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)))
        {
            return Fehler("Die Adresse enthält ungültige Zeichen.");
        }

        // Ohne Schema ist http angenommen; andere Schemata sind unmöglich.
        if (!s.Contains("://", StringComparison.Ordinal))
        {
            s = "http://" + s;
        }

        if (!Uri.TryCreate(s, UriKind.Absolute, out Uri? uri)
            || uri.Scheme is not ("http" or "https"))
        {
            return Fehler("Nur Webadressen (http/https) sind möglich.");
        }

        // Benutzername oder Passwort gehören nicht in eine Besuchsliste.
        if (uri.UserInfo.Length > 0 || HostPart(s).Contains('@'))
        {
            return Fehler("Adressen mit Benutzername sind nicht möglich.");
        }

        if (uri.HostNameType != UriHostNameType.Dns)
        {
            return Fehler("IP-Adressen und lokale Namen sind nicht möglich.");
        }

        string host;
        try
        {
            // IdnHost turns Unicode names into their ASCII form so that rules compare and match as
            // plain ASCII.
            host = uri.IdnHost;
        }
        catch (UriFormatException)
        {
            return Fehler("Die Adresse ist ungültig.");
        }

        host = host.ToLowerInvariant();
        if (host.EndsWith('.'))
        {
            host = host[..^1];
        }

        if (host.StartsWith("www.", StringComparison.Ordinal) && host.IndexOf('.', 4) > 0)
        {
            host = host[4..];
        }

        if (!IsValidHost(host))
        {
            return Fehler("Das ist keine gültige Website-Adresse.");
        }

        return (host, null);
    }

    /// <summary>Der Teil nach dem Schema, ohne Pfad, Anfrage und Fragment.</summary>
    private static string HostPart(string s)
    {
        int start = s.IndexOf("://", StringComparison.Ordinal) + 3;
        int end = s.IndexOfAny(['/', '?', '#'], start);
        return end >= 0 ? s[start..end] : s[start..];
    }

    /// <summary>DNS-Regeln für Hostnamen nach bereits erfolgter IDN-Prüfung.</summary>
    private static bool IsValidHost(string h)
    {
        if (h.Length == 0 || h.Length > MaxLength)
        {
            return false;
        }

        // A trailing dot was already removed, so an empty label here means ".." or a leading dot.
        string[] labels = h.Split('.');
        if (labels.Length < 2)
        {
            return false;
        }

        foreach (string label in labels)
        {
            // Labels are checked after lowercasing and IDN conversion, so only a-z, 0-9 and inner
            // hyphens remain valid.
            if (label.Length is 0 or > 63
                || label[0] == '-' || label[^1] == '-'
                || !label.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-'))
            {
                return false;
            }
        }

        // Eine rein numerische Endung ist keine Domain.
        return !labels[^1].All(char.IsAsciiDigit);
    }

    /// <summary>Kanonische Domain ist normalisierte Eingabe ohne Änderung.</summary>
    private static bool IsCanonical(string d) => TryNormalize(d, out string n, out _) && n == d;

    /// <summary>
    /// Erkennt Domain-Endungen über die Endungsliste, samt Zweitebenen-Fallback
    /// für zweiteilige Länderendungen.
    /// </summary>
    public static bool IsPublicSuffix(string domain)
    {
        // Fallback example: "co.uk" has two labels, a two-letter last label and "co" in
        // ZweitEbenen, so it counts as a suffix even if the list lacks it.
        string[] labels = domain.Split('.');
        return PublicSuffix.IstEndung(domain)
            || (labels.Length == 2 && labels[1].Length == 2 && ZweitEbenen.Contains(labels[0]));
    }

    /// <summary>
    /// Erzeugt die Regel aus kanonischer Domain. Ungültige Domains oder
    /// reine Endungen sind bewusst unmöglich: keine offene Freigabe der
    /// ganzen Internetwelt und keine IP-Freigabe.
    /// </summary>
    public static string AllowRule(string domain)
    {
        if (!IsCanonical(domain) || IsPublicSuffix(domain))
        {
            throw new ArgumentException("Ungültige Domain für Erlaubnisregel", nameof(domain));
        }

        // For "example.org" the rule is "@@||example.org^".
        return "@@||" + domain + "^";
    }

    /// <summary>Erkennt nur vollständig kanonische Allow-Regeln.</summary>
    public static bool IsAllowRule(string rule) =>
        rule is not null
        && rule.Length > 5
        && rule.StartsWith("@@||", StringComparison.Ordinal)
        && rule.EndsWith('^')
        && IsCanonical(rule[4..^1]);

    /// <summary>
    /// The empty domain is never used on error; callers look only at the error.
    /// </summary>
    internal static (string Domain, string? Error) Fehler(string error) => ("", error);
}
