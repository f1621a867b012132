/*
 * Reads an exported AppLocker policy XML and totals, for each known rule collection, its
 * enforcement mode, its file rules and how many of those carry a versioned marker in their
 * description. Auswerten parses the text with a size-capped reader that does not resolve external
 * content. It then walks the root's RuleCollection children and returns the counts, the distinct
 * marker versions and a hash of the unchanged input, in the forms SchutzPruefung accepts.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace FenvaRix;

/// <summary>
/// Eigene .NET-Auswertung der AppLocker-Richtlinie, fuer den Schutz-Waechter.
/// Hier liest nicht PowerShell, sondern .NET.
/// </summary>
public static partial class AppLockerAuswertung
{
    public const string MarkerPraefix = "VISINVISION-AppLocker v";

    /// <summary>
    /// The description must start with the marker prefix, then one to three dot-separated numbers
    /// of up to four digits, then whitespace or the end; "…v2.10 Basis" captures "2.10", while
    /// "…v2.10b" does not match.
    /// </summary>
    [GeneratedRegex(@"\AVISINVISION-AppLocker v(\d{1,4}(?:\.\d{1,4}){0,2})(?:\s|\z)")]
    private static partial Regex MarkerMuster();

    /// <summary>
    /// Hashes the exact UTF-8 bytes, so any whitespace difference changes the value; lowercase hex
    /// gives the 64 characters that HashMuster checks for policySha256.
    /// </summary>
    public static string Sha256(string xml) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(xml)));

    /// <summary>
    /// Sammlungsstand, gewonnene Regelstaende und Hash aus einer exportierten Richtlinie.
    ///
    /// Mehrere RuleCollection derselben Art werden zusammengezaehlt; es gilt der Modus
    /// der letzten. Eingelesen wird mit DtdProcessing.Prohibit und ohne XmlResolver.
    /// </summary>
    public static (Dictionary<string, SchutzSammlung> Sammlungen, List<string> Regelstand, string Hash) Auswerten(string xml)
    {
        // Each known collection starts as NotConfigured with zero counts, so the result holds
        // every key even when the XML lacks that collection.
        var sammlungen = SchutzPruefung.Sammlungen.ToDictionary(n => n, _ => new SchutzSammlung("NotConfigured", 0, 0));
        var gefunden = new SortedSet<string>(StringComparer.Ordinal);

        var einlesen = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 8L * 1024 * 1024
        };
        var dok = new XmlDocument { XmlResolver = null };
        try
        {
            using (var leser = XmlReader.Create(new StringReader(xml), einlesen))
            {
                dok.Load(leser);
            }
        }
        catch (XmlException e)
        {
            throw new FormatException("AppLocker-XML ungueltig: " + e.GetType().Name);
        }
        var wurzel = dok.DocumentElement;
        if (wurzel is null || wurzel.LocalName != "AppLockerPolicy")
        {
            throw new FormatException("AppLocker-XML: kein AppLockerPolicy");
        }
        foreach (var sammlung in wurzel.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "RuleCollection"))
        {
            // Lowercasing maps Type="Exe" onto the key "exe"; a missing attribute gives an empty
            // name, which is skipped.
            var name = sammlung.GetAttribute("Type").ToLowerInvariant();
            if (!sammlungen.ContainsKey(name))
            {
                continue; // unbekannte Sammlungen zaehlt keiner
            }
            var modusRoh = sammlung.GetAttribute("EnforcementMode");
            // Only the three exact, case-sensitive values are kept; an empty or any other value
            // becomes NotConfigured.
            var modus = modusRoh is { Length: > 0 } and ("Enabled" or "AuditOnly" or "NotConfigured")
                ? modusRoh : "NotConfigured";
            int regeln = 0, marker = 0;
            foreach (var regel in sammlung.ChildNodes.OfType<XmlElement>()
                .Where(e => e.LocalName.StartsWith("File", StringComparison.Ordinal) && e.LocalName.EndsWith("Rule", StringComparison.Ordinal)))
            {
                regeln++;
                var treffer = MarkerMuster().Match(regel.GetAttribute("Description"));
                if (treffer.Success)
                {
                    marker++;
                    gefunden.Add(treffer.Groups[1].Value);
                }
            }
            var alt = sammlungen[name];
            // Two Exe collections with 3 and 2 rules give 5 rules, with the second collection's
            // mode.
            sammlungen[name] = new SchutzSammlung(modus, alt.Regeln + regeln, alt.Marker + marker);
        }
        // Ordinal order sorts "10" before "9"; the cap of eight matches the regelstand limit in
        // SchutzPruefung.
        var regelstand = gefunden.Take(8).ToList();
        return (sammlungen, regelstand, Sha256(xml));
    }
}
