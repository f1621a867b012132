/*
 * Holds the PowerShell script for the protection module and the code on both ends of that
 * exchange. Kodiert prepares the script for -EncodedCommand. Lesen turns the captured stdout back
 * into a SchutzPsDaten value. Lesen reads each section only when it has the expected JSON kind. A
 * missing or mistyped section becomes null, and a bad policy encoding becomes an error name
 * instead of aborting the parse.
 */
using System.Text;
using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// PowerShell-Erhebung des Schutz-Moduls: ein einziger Befehl, der AppLocker-Richtlinie,
/// Defender, Firewall, BitLocker und Secure Boot als eine JSON-Zeile liefert. Jede Teil-Erhebung
/// steht in ihrem eigenen try; was fehlt, landet in der Fehlerliste und wird im Bericht als Lücke
/// gezeigt – die Richtlinien-XML reist Base64-kodiert, weil sie UTF-8 und Zeilenumbrüche enthält.
/// </summary>
public static class SchutzSkript
{
    /// <summary>Das Skript an powershell -EncodedCommand.</summary>
    public const string Text = """
        $ErrorActionPreference = 'Stop'
        $ProgressPreference = 'SilentlyContinue'
        $r = [ordered]@{ v = 1; sprache = [string]$ExecutionContext.SessionState.LanguageMode; fehler = @() }
        try { [Console]::OutputEncoding = [Text.Encoding]::UTF8 } catch { $r.fehler += 'ausgabe-kodierung' }
        try { $x = [string](Get-AppLockerPolicy -Effective -Xml); $r.applockerXmlB64 = [Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes($x)) } catch { $r.fehler += 'applocker' }
        try { $m = Get-MpComputerStatus; $r.defender = [ordered]@{ echtzeit = [bool]$m.RealTimeProtectionEnabled; manipulation = [bool]$m.IsTamperProtected } } catch { $r.fehler += 'defender' }
        try { $r.firewall = @(Get-NetFirewallProfile -PolicyStore ActiveStore | ForEach-Object { [ordered]@{ name = [string]$_.Name; an = ([string]$_.Enabled -eq 'True') } }) } catch { $r.fehler += 'firewall' }
        try { $b = Get-BitLockerVolume -MountPoint $env:SystemDrive; $r.bitlocker = [ordered]@{ schutz = [string]$b.ProtectionStatus; volume = [string]$b.VolumeStatus } } catch { $r.fehler += 'bitlocker' }
        try { $r.secureBoot = [bool](Confirm-SecureBootUEFI) } catch { $r.fehler += 'secureboot' }
        $r | ConvertTo-Json -Compress -Depth 4
        """;

    /// <summary>Base64(UTF-16LE) – genau das, was <c>-EncodedCommand</c> erwartet.</summary>
    public static string Kodiert() => Convert.ToBase64String(Encoding.Unicode.GetBytes(Text));

    /// <summary>
    /// Die letzte Zeile des stdout, die mit <c>{</c> beginnt, ist das JSON – PowerShell-Profile und
    /// Modul-Ladezeilen kommen davor. Fehlt eine solche Zeile oder ist die Wurzel kein Objekt, ist das ein
    /// <see cref="FormatException"/>.
    /// </summary>
    public static SchutzPsDaten Lesen(string stdout)
    {
        // Trimming each line also removes the trailing \r of CRLF output, so StartsWith sees the
        // brace.
        var zeile = stdout.Split('\n').Select(static zeile => zeile.Trim()).LastOrDefault(static zeile => zeile.StartsWith('{'))
            ?? throw new FormatException("keine JSON-Zeile");

        // MaxDepth 6 covers the script's nesting: root object, firewall array and profile object.
        // Deeper input makes Parse throw a JsonException, not a FormatException.
        using var json = JsonDocument.Parse(zeile, new JsonDocumentOptions { MaxDepth = 6 });
        var wurzel = json.RootElement;
        if (wurzel.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException("kein Objekt");
        }

        // Die eingereichten Quellennamen kommen von außen und gehen nur gefiltert weiter.
        var fehler = new List<string>();
        if (wurzel.TryGetProperty("fehler", out var fehlerElement))
        {
            // An array contributes at most its first 16 entries. Any other value is checked as one
            // single entry.
            foreach (var eintrag in fehlerElement.ValueKind == JsonValueKind.Array
                ? fehlerElement.EnumerateArray().Take(16).ToList()
                : [fehlerElement])
            {
                // Non-string entries and names rejected by QuelleGueltig are dropped without a
                // trace.
                if (eintrag.ValueKind == JsonValueKind.String && SchutzPruefung.QuelleGueltig(eintrag.GetString()))
                {
                    fehler.Add(eintrag.GetString()!);
                }
            }
        }

        string? xml = null;
        if (wurzel.TryGetProperty("applockerXmlB64", out var b64) && b64.ValueKind == JsonValueKind.String)
        {
            try
            {
                xml = Encoding.UTF8.GetString(Convert.FromBase64String(b64.GetString()!));
            }
            catch (FormatException)
            {
                // Invalid Base64 adds this name and leaves xml null.
                fehler.Add("applocker-kodierung");
            }
        }

        // Each Defender flag is null unless the field is a JSON boolean, so a missing field stays
        // distinct from false.
        var defender = wurzel.TryGetProperty("defender", out var def) && def.ValueKind == JsonValueKind.Object
            ? new SchutzDefender(Boolesch(def, "echtzeit"), Boolesch(def, "manipulation"))
            : null;

        SchutzFirewall? firewall = null;
        if (wurzel.TryGetProperty("firewall", out var fw))
        {
            // Accepts the array the script builds and also a lone profile object. Any other kind
            // gives an empty list.
            var liste = fw.ValueKind == JsonValueKind.Array
                ? fw.EnumerateArray().ToList()
                : fw.ValueKind == JsonValueKind.Object ? [fw] : [];
            // Uses the first entry whose name matches case-insensitively, and FirstOrDefault
            // yields null when nothing matches. Example: [{name:Domain,an:true}] gives Domain
            // true, with Private and Public null.
            bool? Profil(string name) => liste
                .Where(eintrag => eintrag.ValueKind == JsonValueKind.Object && eintrag.TryGetProperty("name", out var n)
                    && n.ValueKind == JsonValueKind.String && string.Equals(n.GetString(), name, StringComparison.OrdinalIgnoreCase))
                .Select(eintrag => Boolesch(eintrag, "an")).FirstOrDefault();
            // An empty list leaves firewall null instead of a record with three unknown profiles.
            if (liste.Count > 0)
            {
                firewall = new SchutzFirewall(Profil("Domain"), Profil("Private"), Profil("Public"));
            }
        }

        SchutzBitLocker? bitlocker = null;
        if (wurzel.TryGetProperty("bitlocker", out var bl) && bl.ValueKind == JsonValueKind.Object)
        {
            var schutz = bl.TryGetProperty("schutz", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
            var status = bl.TryGetProperty("volume", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            // The protection status is reduced to On, Off or Unknown. The volume status is kept
            // only as 1 to 40 ASCII letters: FullyEncrypted passes, while a value with a space
            // becomes null.
            bitlocker = new SchutzBitLocker(schutz is "On" or "Off" ? schutz : "Unknown",
                status is { Length: > 0 and <= 40 } && status.All(char.IsAsciiLetter) ? status : null);
        }

        // Only a JSON true or false counts. A string such as "True" gives null.
        bool? secureBoot = wurzel.TryGetProperty("secureBoot", out var sb)
            && sb.ValueKind is JsonValueKind.True or JsonValueKind.False ? sb.GetBoolean() : null;

        // The language mode is kept only when it consists purely of ASCII letters, as in
        // FullLanguage or ConstrainedLanguage.
        string? sprache = wurzel.TryGetProperty("sprache", out var sp) && sp.ValueKind == JsonValueKind.String
                && sp.GetString()!.All(char.IsAsciiLetter)
            ? sp.GetString()
            : null;

        return new SchutzPsDaten(sprache, xml, defender, firewall, bitlocker, secureBoot, fehler);
    }

    /// <summary>
    /// Lesen uses this for every optional flag. It returns null when o is not an object, when the
    /// property is absent, or when its value is not a JSON boolean.
    /// </summary>
    internal static bool? Boolesch(JsonElement o, string n) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(n, out var v)
            && (v.ValueKind is JsonValueKind.True or JsonValueKind.False)
            ? v.GetBoolean()
            : null;
}
