/*
 * Self-test runner for the protection-status feature of a Windows device watcher. It feeds fixed
 * inputs through the AppLocker policy parser, the read-only PowerShell script and its output
 * reader, the report collector (via replaceable fake sources), the strict report validator, the
 * traffic-light evaluation and the relay channel (via an in-memory HTTP handler). It also checks
 * version ordering and, on Windows only, the backup-folder ownership and junction limits. Every
 * case goes through Check, which updates two shared static counters. Ausfuehren resets the
 * counters, runs the groups in a fixed order, prints the tally and returns 0 only if no check
 * failed.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FenvaRix;

/// <summary>Selbsttest des Schutzstatus: AppLocker-Auswertung, Skript und Ausgabe, Sammler, strenge Prüfung, Ampel,
/// Relay-Kanal und Versionen.</summary>
public static class SchutzstatusTests
{
    /// <summary>
    /// Number of checks run since the last reset in Ausfuehren; static, so it is shared by every
    /// group and by SchutzAmpelVerhaltenTests, which receives Check as a delegate.
    /// </summary>
    private static int count;
    /// <summary>
    /// Number of failed checks; Ausfuehren turns any nonzero value into exit code 1.
    /// </summary>
    private static int failed;
    /// <summary>
    /// SID of the child account handed to the collector config. The default fake administrator list
    /// leaves it out, and a lowercase copy is used later to prove that membership is matched
    /// case-insensitively.
    /// </summary>
    public const string KindSid = "S-1-5-21-111-222-333-1001";
    /// <summary>
    /// Policy fixture with four rule collections and no Dll collection. Exe holds three rules of
    /// three rule types, one of them Deny. Two exe descriptions carry the marker, at versions 1.2
    /// and 1.1, and one carries a foreign description. A rule name containing MICROSOFT must never
    /// leak into a report. The ® character makes the UTF-8 hash differ from a hash over other
    /// encodings.
    /// </summary>
    private const string Xml = "<AppLockerPolicy Version=\"1\"><RuleCollection Type=\"Appx\" EnforcementMode=\"AuditOnly\"><FilePublisherRule Id=\"1\" Name=\"a\" Description=\"VISINVISION-AppLocker v1.2\" UserOrGroupSid=\"S-1-1-0\" Action=\"Allow\"><Conditions /></FilePublisherRule></RuleCollection><RuleCollection Type=\"Exe\" EnforcementMode=\"Enabled\"><FilePathRule Id=\"2\" Name=\"b\" Description=\"VISINVISION-AppLocker v1.2\" UserOrGroupSid=\"S-1-1-0\" Action=\"Allow\"><Conditions /></FilePathRule><FilePublisherRule Id=\"3\" Name=\"MICROSOFT® WINDOWS®\" Description=\"VISINVISION-AppLocker v1.1 alt\" UserOrGroupSid=\"S-1-1-0\" Action=\"Deny\"><Conditions /></FilePublisherRule><FileHashRule Id=\"4\" Name=\"c\" Description=\"fremd\" UserOrGroupSid=\"S-1-1-0\" Action=\"Allow\"><Conditions /></FileHashRule></RuleCollection><RuleCollection Type=\"Msi\" EnforcementMode=\"Enabled\"><FilePathRule Id=\"5\" Name=\"d\" Description=\"VISINVISION-AppLocker v1.2\" UserOrGroupSid=\"S-1-1-0\" Action=\"Allow\"><Conditions /></FilePathRule></RuleCollection><RuleCollection Type=\"Script\" EnforcementMode=\"NotConfigured\" /></AppLockerPolicy>";

    /// <summary>
    /// Substrings that must not appear, in any letter case, in any field name or value of a report
    /// except the value of the top-level rechner field: SID prefix, account name, rule-name
    /// fragment, machine-name suffix, path separators, environment-variable sign, drive root,
    /// executable extension, program-folder fragment.
    /// </summary>
    private static readonly string[] NichtImBericht = ["S-1-5", "Mirko", "MICROSOFT", "-PC", @"\", "/", "%", ":\\", ".exe", "Program"];

    /// <summary>
    /// Runs one predicate and records the result. Any exception except OutOfMemoryException is
    /// printed and counted as a failure, so a crash inside one case does not stop the remaining
    /// groups. OutOfMemoryException propagates.
    /// </summary>
    private static void Check(string name, Func<bool> f)
    {
        bool ok;
        try
        {
            ok = f();
        }
        catch (Exception e) when (e is not OutOfMemoryException) { Console.WriteLine("     " + e.GetType().Name + ": " + e.Message); ok = false; }
        count++;
        if (!ok) failed++;
        Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name);
    }

    /// <summary>Sicherungsordner: zählt nur mit vertrauenswürdigem Besitzer (Administratoren oder SYSTEM) und nie über
    /// eine Junction aus einem anderen Elternpfad.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void SicherungOrdnerGrenzen()
    {
        // Unique scratch root under the temp folder, made from the first 8 hex digits of a new
        // GUID, so parallel or leftover runs do not collide.
        string basis = Path.Combine(Path.GetTempPath(), "vv-schutz-sicherung-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            string echt = Path.Combine(basis, "echt");
            string ordner = Path.Combine(echt, "applocker-sicherung");
            Directory.CreateDirectory(ordner);
            // The status file records the SHA-256 of exactly these bytes, so the backup is
            // internally consistent. A rejection can then only come from the folder's owner or its
            // location.
            byte[] daten = [.. "<AppLockerPolicy Version=\"1\" />"u8];
            File.WriteAllBytes(Path.Combine(ordner, "applocker-backup-20261107-010000.xml"), daten);
            string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(daten));
            File.WriteAllText(Path.Combine(ordner, "applocker-status-20261107-010000.json"),
                JsonSerializer.Serialize(
                    new { applocker = "VELVERIO-AppLocker-Sicherung", version = "1.2", zeit = "2026-11-07T01:00:00Z", policySha256 = hash }));
            // The owner depends on how the test runs: elevated processes can create folders owned
            // by Administrators. The first check therefore becomes a positive control when the
            // owner is trusted and a rejection test when it is not.
            System.Security.Principal.SecurityIdentifier? besitzer = new DirectoryInfo(ordner).GetAccessControl().GetOwner(typeof(System.Security.Principal.SecurityIdentifier)) as System.Security.Principal.SecurityIdentifier;
            bool vertraut = besitzer is not null && (besitzer.IsWellKnown(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid) || besitzer.IsWellKnown(System.Security.Principal.WellKnownSidType.LocalSystemSid));
            SchutzSicherung? s = new WindowsSchutzQuellen(echt).Sicherung();
            // With a trusted owner, the backup must be found with version 1.2. Otherwise it must
            // be reported as absent, with version and time null.
            Check(vertraut
                ? "Sicherung (Lauf mit Adminrechten, Besitzer Admins): wird gefunden (Gegenprobe)"
                : "Sicherung im Ordner mit Fremdbesitzer (eigenes Konto statt Admins/SYSTEM) zaehlt nicht",
                () => vertraut ? s!.Vorhanden == true && s.Version == "1.2" : s!.Vorhanden == false && s.Version is null && s.Zeit is null);
            // Junction: gleichlautender Ordnername in anderem Elternpfad, zeigt auf echten Ordner.
            string umgeleitet = Path.Combine(basis, "umgeleitet");
            Directory.CreateDirectory(umgeleitet);
            string junction = Path.Combine(umgeleitet, "applocker-sicherung");
            // The junction is created with cmd's mklink /J. Standard output is redirected and read
            // to the end before WaitForExit, so a full pipe cannot block the child process.
            ProcessStartInfo psi = new("cmd.exe", ["/c", "mklink", "/J", junction, ordner])
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (Process? p = Process.Start(psi))
            {
                _ = p!.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
            // Guards the test setup. If mklink failed, the following junction check would pass
            // trivially, because a missing folder also yields Vorhanden false.
            Check("Junction applocker-sicherung -> echter Ordner angelegt (Testaufbau)", () =>
                (new DirectoryInfo(junction).Attributes & FileAttributes.ReparsePoint) != 0
                && File.Exists(Path.Combine(junction, "applocker-status-20261107-010000.json")));
            // The redirected parent holds a folder with the same name that resolves to the real,
            // valid backup. Sicherung must still report it as absent.
            Check("Sicherung ueber Junction (Umleitung) zaehlt nie", () =>
            {
                SchutzSicherung? u = new WindowsSchutzQuellen(umgeleitet).Sicherung();
                return u is not null && u.Vorhanden == false && u.Version is null;
            });
        }
        finally
        {
            // Cleanup failures are only printed, so an exception from the finally block cannot
            // replace a check result or abort the run.
            try { Directory.Delete(basis, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Console.WriteLine("     Testordner bleibt: " + e.GetType().Name); }
        }
    }

    /// <summary>
    /// Device id in relay format: "d_" followed by the first 24 lowercase hex digits of SHA-256
    /// over the UTF-8 name, 26 characters in total. It is deterministic, so Id(name) here equals
    /// the id that Geraet(name) gives the fake device.
    /// </summary>
    public static string Id(string name) =>
        "d_" + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(name)))[..24];

    /// <summary>
    /// Builds a report that should turn every criterion green. Exe, msi and script are Enabled with
    /// all rules marked. Appx is AuditOnly and dll NotConfigured, both of which the evaluation must
    /// tolerate. The rule state is 1.2, the policy hash is 64 'a' characters, and the second
    /// service is running and set to Automatic.
    /// </summary>
    public static SchutzBericht Gruen(string deviceId, DateTimeOffset erstellt) => new(
        "visinvision.schutzstatus", 1, deviceId, "MIRKO-PC", "0.4.0", erstellt, 2300,
        new SchutzAppLocker(
            new Dictionary<string, SchutzSammlung>
            {
                ["exe"] = new("Enabled", 93, 93),
                ["msi"] = new("Enabled", 3, 3),
                ["script"] = new("Enabled", 4, 4),
                ["appx"] = new("AuditOnly", 57, 57),
                ["dll"] = new("NotConfigured", 0, 0)
            },
            ["1.2"],
            new string('a', 64),
            new SchutzDienstInfo("Running", "Automatic")),
        new SchutzKonten(false, 2),
        new SchutzAdGuard(new SchutzDienstInfo("Running", "Automatic")),
        new SchutzDefender(true, true),
        new SchutzFirewall(true, true, true),
        true,
        new SchutzBitLocker("On", "FullyEncrypted"),
        new SchutzSicherung(true, true, "1.2", "2026-11-06T15:00:00"),
        []);

    /// <summary>
    /// Wraps a report as the relay would store it: receive time plus the report serialized to a
    /// JsonElement.
    /// </summary>
    public static RelaySchutz Relay(SchutzBericht b, DateTimeOffset empfangen) => new(empfangen, SchutzJson.Element(b));

    /// <summary>
    /// Fake relay device record for a Windows device, created three days ago and seen one minute
    /// ago. When waechter is null, the metadata JSON is left out, to exercise the branch where the
    /// watcher version is unknown.
    /// </summary>
    private static RelayGeraet Geraet(string name, RelaySchutz? s, string? waechter = "0.4.0") => new(
        Id(name), name, "windows", DateTimeOffset.UtcNow.AddDays(-3), DateTimeOffset.UtcNow.AddMinutes(-1),
        true, false, null, "0.1.0", 2, 2, "applied",
        waechter is null ? null : JsonSerializer.SerializeToElement(new { waechter = new { waechterVersion = waechter } }), s);

    /// <summary>
    /// Single throws when a title is missing or appears twice. Check catches that, so a renamed
    /// criterion shows up as a failure rather than a silent pass.
    /// </summary>
    private static Pruefung NachTitel(List<Pruefung> l, string titel) => l.Single(p => p.Titel == titel);

    public static async Task<int> Ausfuehren()
    {
        // Reset before each run, so calling Ausfuehren more than once reports only the latest run.
        count = failed = 0;
        AppLocker();
        Skript();
        Sammler();
        StrengePruefung();
        AmpelFaelle();
        await Kanal();
        Versionen();
        SchutzAmpelVerhaltenTests.Pruefen(Check);
        // The backup test uses Windows ACLs and mklink, so it runs only on Windows; the other
        // groups run on every platform.
        if (OperatingSystem.IsWindows()) SicherungOrdnerGrenzen();
        Console.WriteLine($"Schutzstatus-Selbsttest: {count - failed}/{count} bestanden");
        return failed == 0 ? 0 : 1;
    }

    private static void AppLocker()
    {
        (Dictionary<string, SchutzSammlung> s, List<string> rs, string h) = AppLockerAuswertung.Auswerten(Xml);
        Check("AppLocker: Modus je Sammlung (Exe/Msi Enabled, Appx AuditOnly, Script NotConfigured, Dll fehlt -> NotConfigured)", () =>
            s["exe"].Modus == "Enabled" && s["msi"].Modus == "Enabled" && s["appx"].Modus == "AuditOnly" && s["script"].Modus == "NotConfigured" && s["dll"].Modus == "NotConfigured");
        // Path, publisher and hash rules all count, whatever their action or description: exe has
        // one of each, so 3.
        Check("AppLocker: Regelanzahl zaehlt Pfad-/Herausgeber-/Hash-Regeln", () =>
            s["exe"].Regeln == 3 && s["msi"].Regeln == 1 && s["appx"].Regeln == 1 && s["dll"].Regeln == 0);
        // Only descriptions carrying the marker count. In exe, the rule described as "fremd" is
        // left out, so 2 of 3. The versions 1.2 and 1.1 come back ascending and deduplicated, even
        // though 1.2 appears three times.
        Check("AppLocker: Marker je Sammlung und Regelstand (sortiert, ohne fremde Beschreibungen)", () =>
            s["exe"].Marker == 2 && rs.SequenceEqual(["1.1", "1.2"]));
        // The hash is over UTF-8 bytes of the exact string; the two-byte ® encoding makes any
        // other text encoding produce a different digest.
        Check("AppLocker: SHA-256 ueber UTF-8 der XML (Verfahren TESTBERICHT v1.2), klein, 64 Hex", () =>
            h == Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Xml))) && h.Length == 64);
        Check("AppLocker: DTD/externe Entitaeten abgelehnt (XXE)", () =>
        {
            // Returning normally counts as failure; only FormatException passes. Any other
            // exception type is caught by Check and also fails the case.
            try { AppLockerAuswertung.Auswerten("<!DOCTYPE x [<!ENTITY e SYSTEM \"file:///c:/windows/win.ini\">]><AppLockerPolicy Version=\"1\">&e;</AppLockerPolicy>"); return false; }
            catch (FormatException) { return true; }
        });
        Check("AppLocker: kaputte oder fremde XML -> FormatException", () =>
        {
            int zaehl = 0;
            // Both the truncated document and a well-formed document with a foreign root element
            // must raise FormatException; the counter must reach exactly 2.
            foreach (string x in new[] { "<kaputt", "<Andere />" })
                try { AppLockerAuswertung.Auswerten(x); } catch (FormatException) { zaehl++; }
            return zaehl == 2;
        });
        Check("AppLocker: leere Richtlinie -> alles NotConfigured, 0 Regeln", () =>
        {
            (Dictionary<string, SchutzSammlung> x, List<string> g, string _) = AppLockerAuswertung.Auswerten("<AppLockerPolicy Version=\"1\" />");
            return x.Values.All(v => v.Modus == "NotConfigured" && v.Regeln == 0) && g.Count == 0;
        });
    }

    private static void Skript()
    {
        // Exact copy of the production script. The encoding check below decodes
        // SchutzSkript.Kodiert() and compares it with this text, so any change to the real script
        // must be mirrored here.
        const string skript = "$ErrorActionPreference = 'Stop'\n$ProgressPreference = 'SilentlyContinue'\n$r = [ordered]@{ v = 1; sprache = [string]$ExecutionContext.SessionState.LanguageMode; fehler = @() }\ntry { [Console]::OutputEncoding = [Text.Encoding]::UTF8 } catch { $r.fehler += 'ausgabe-kodierung' }\ntry { $x = [string](Get-AppLockerPolicy -Effective -Xml); $r.applockerXmlB64 = [Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes($x)) } catch { $r.fehler += 'applocker' }\ntry { $m = Get-MpComputerStatus; $r.defender = [ordered]@{ echtzeit = [bool]$m.RealTimeProtectionEnabled; manipulation = [bool]$m.IsTamperProtected } } catch { $r.fehler += 'defender' }\ntry { $r.firewall = @(Get-NetFirewallProfile -PolicyStore ActiveStore | ForEach-Object { [ordered]@{ name = [string]$_.Name; an = ([string]$_.Enabled -eq 'True') } }) } catch { $r.fehler += 'firewall' }\ntry { $b = Get-BitLockerVolume -MountPoint $env:SystemDrive; $r.bitlocker = [ordered]@{ schutz = [string]$b.ProtectionStatus; volume = [string]$b.VolumeStatus } } catch { $r.fehler += 'bitlocker' }\ntry { $r.secureBoot = [bool](Confirm-SecureBootUEFI) } catch { $r.fehler += 'secureboot' }\n$r | ConvertTo-Json -Compress -Depth 4";
        // Collects every Verb-Noun token whose parts start with a capital letter, deduplicated, so
        // an added cmdlet shows up in the check name and fails the allow-list.
        List<string> cmdlets = Regex.Matches(skript, @"\b[A-Z][A-Za-z]+-[A-Z][A-Za-z]+\b").Select(m => m.Value).Distinct().ToList();
        string[] erlaubt = ["Get-AppLockerPolicy", "Get-MpComputerStatus", "Get-NetFirewallProfile", "Get-BitLockerVolume", "Confirm-SecureBootUEFI", "ConvertTo-Json", "ForEach-Object"];
        Check("Skript: nur lesende Cmdlets (" + string.Join(", ", cmdlets) + ")", () => cmdlets.All(c => erlaubt.Contains(c)));
        // A second, case-insensitive net: write, start, network and export verbs, file redirection
        // and expression invocation are refused even where the cmdlet regex would miss them.
        Check("Skript: keine Schreib-/Start-/Netz-Befehle, keine Umleitung in Dateien", () =>
            !Regex.IsMatch(skript, @"\b(Set|New|Remove|Add|Clear|Enable|Disable|Start|Stop|Restart|Invoke|Install|Uninstall|Register|Out|Export)-", RegexOptions.IgnoreCase)
            && !skript.Contains(" > ") && !skript.Contains(">>") && !skript.Contains("Invoke-Expression") && !skript.Contains("iex"));
        // Encoding.Unicode is UTF-16LE, the form -EncodedCommand expects. Requiring fewer than
        // 30000 characters keeps the call below the 32767-character Windows command-line limit.
        Check("Skript: kodiert als UTF-16LE-Base64 (fuer -EncodedCommand), unter 32 KB Befehlszeile", () =>
            Encoding.Unicode.GetString(Convert.FromBase64String(SchutzSkript.Kodiert())) == skript && SchutzSkript.Kodiert().Length < 30000);
        string xmlB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(Xml));
        // Simulated process output: a CLIXML progress block comes before the JSON line, and the
        // firewall array reports the Public profile as off. The reader has to find the JSON line
        // and decode the Base64 XML back to the fixture.
        string ausgabe = "#< CLIXML\r\n<Objs Version=\"1.1.0.1\"></Objs>\r\n{\"v\":1,\"sprache\":\"FullLanguage\",\"fehler\":[],\"applockerXmlB64\":\"" + xmlB64
            + "\",\"defender\":{\"echtzeit\":true,\"manipulation\":false},\"firewall\":[{\"name\":\"Domain\",\"an\":true},{\"name\":\"Private\",\"an\":true},{\"name\":\"Public\",\"an\":false}],\"bitlocker\":{\"schutz\":\"Off\",\"volume\":\"FullyDecrypted\"},\"secureBoot\":false}\r\n";
        SchutzPsDaten d = SchutzSkript.Lesen(ausgabe);
        Check("Ausgabe: JSON-Zeile trotz CLIXML-Rauschen gelesen, XML aus Base64 (inkl. ®)", () =>
            d.AppLockerXml == Xml && d.Sprache == "FullLanguage");
        Check("Ausgabe: Defender/Firewall/BitLocker/SecureBoot uebernommen", () =>
            d.Defender == new SchutzDefender(true, false) && d.Firewall == new SchutzFirewall(true, true, false)
            && d.Bitlocker == new SchutzBitLocker("Off", "FullyDecrypted") && d.SecureBoot == false);
        // Mimics Windows PowerShell 5.1, which can serialize one-element arrays as scalars: fehler
        // is a string and firewall a single object. An unrecognized protection value is expected
        // to become "Unknown", an invalid volume value null, and unreported profiles null.
        SchutzPsDaten teil = SchutzSkript.Lesen("{\"v\":1,\"fehler\":\"bitlocker\",\"bitlocker\":{\"schutz\":\"<x>\",\"volume\":\"a b\"},\"firewall\":{\"name\":\"Public\",\"an\":true}}");
        Check("Ausgabe: Einzelwert statt Array (PS 5.1), unbekannte Werte normalisiert, fehlende Felder null", () =>
            teil.Fehler.SequenceEqual(["bitlocker"]) && teil.Bitlocker == new SchutzBitLocker("Unknown", null)
            && teil.Firewall == new SchutzFirewall(null, null, true) && teil.Defender is null && teil.SecureBoot is null && teil.AppLockerXml is null);
        Check("Ausgabe: ohne JSON-Zeile -> FormatException", () =>
        {
            // Output without any JSON line must raise FormatException, not return empty data.
            try { SchutzSkript.Lesen("Fehler\r\n"); return false; }
            catch (FormatException) { return true; }
        });
    }

    /// <summary>
    /// Collector call with a fixed clock at offset +01:00, whose result the UTC check below expects
    /// to be converted, and a fixed 10-second duration. The device id is replaced with a
    /// relay-format id so the strict validator accepts the result.
    /// </summary>
    private static SchutzBericht Sammle(FakeQuellen q) => SchutzSammler.Sammeln(q, new WaechterKonfig(1, "Mirko", KindSid), "0.4.0", () => new DateTimeOffset(2026, 11, 6, 16, 0, 0, TimeSpan.FromHours(1)), () => TimeSpan.FromSeconds(10)) with { DeviceId = Id("x") };

    /// <summary>Datensparsamkeit feldgenau: keine SID, kein Konto-/Kindname, keine Pfade, Programm- oder Regelnamen in
    /// einem Feldnamen oder Feldwert des Berichts, Gross/Klein egal. Das Kopf-Feld rechner ist ausgenommen.</summary>
    private static bool Datensparsam(JsonElement bericht)
    {
        // True when no text yielded by Texte contains any NichtImBericht entry, compared
        // ordinal-ignore-case. One hit anywhere makes the whole report fail.
        return Texte(bericht, kopf: true).All(t => NichtImBericht
            .All(x => !t.Contains(x, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Jeder Feldname und jeder Feldwert eines Berichtsbaums (GetString für Strings, GetRawText sonst); der
    /// Wert des Kopf-Felds rechner wird ausgelassen.</summary>
    private static IEnumerable<string> Texte(JsonElement e, bool kopf)
    {
        // Recursive walk. Field names are always yielded, including "rechner". Only the value of a
        // field named exactly "rechner" at the root is skipped: kopf is false below the root, and
        // the name comparison is case-sensitive, so a nested "rechner" or a root "Rechner" is
        // still scanned.
        if (e.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty p in e.EnumerateObject())
            {
                yield return p.Name;
                if (!kopf || p.Name != "rechner") foreach (string t in Texte(p.Value, false)) yield return t;
            }
        else if (e.ValueKind == JsonValueKind.Array)
            foreach (JsonElement i in e.EnumerateArray()) foreach (string t in Texte(i, false)) yield return t;
        else yield return e.ValueKind == JsonValueKind.String ? e.GetString()! : e.GetRawText();
    }

    private static void Sammler()
    {
        FakeQuellen q = new();
        SchutzBericht b = Sammle(q);
        JsonElement e = SchutzJson.Element(b);
        // A report built from healthy sources must pass the project's own strict validator and
        // stay below 4096 bytes of UTF-8.
        Check("Sammler: vollstaendiger Bericht besteht die eigene strenge Pruefung, < 4 KB", () =>
            SchutzPruefung.Pruefen(e, out _) is null && Encoding.UTF8.GetByteCount(e.GetRawText()) < 4096);
        Check("Sammler: Kind nicht in Administratoren -> kindIstAdmin=false, adminAnzahl=2; AppIDSvc/AdGuard-Dienst gelesen", () =>
            b.Konten == new SchutzKonten(false, 2) && b.Applocker?.Dienst == new SchutzDienstInfo("Running", "Automatic") && b.Adguard?.Dienst?.Status == "Running");
        Check("Sammler: Zeit in UTC, Version 0.4.0, keine Quellenfehler", () =>
            b.ErstelltAm.Offset == TimeSpan.Zero && b.WaechterVersion == "0.4.0" && b.QuellenFehler.Count == 0);
        Check("Sammler: Bericht enthaelt keine SID, keinen Kontonamen, keine Regelnamen", () =>
            !e.GetRawText().Contains("S-1-5", StringComparison.Ordinal) && !e.GetRawText().Contains("Mirko", StringComparison.Ordinal)
            && !e.GetRawText().Contains("MICROSOFT", StringComparison.Ordinal));
        Check("Sammler: Bericht enthaelt keine SID, keinen Kontonamen/Kindnamen (Gross/Klein egal, feldgenau: alle Felder ausser Kopf-Feld rechner), keine Regelnamen", () =>
            new[] { "S-1-5", "Mirko", "MIRKO", "mirko", "MICROSOFT", "-PC" }.All(x => Texte(e, kopf: true).All(t => !t.Contains(x, StringComparison.OrdinalIgnoreCase))));
        // Adds a machine-name value to the header field and checks that the validator still
        // accepts it, since the header field is allowed to carry the name.
        Check("Pruefung abwaertskompatibel: Bericht eines Waechters 0.4.0 mit Feld rechner wird weiter akzeptiert", () =>
        {
            JsonNode n = JsonNode.Parse(e.GetRawText())!;
            n["rechner"] = "MIRKO-PC";
            return SchutzPruefung.Pruefen(JsonSerializer.SerializeToElement(n), out _) is null;
        });
        Check("Sammler: Bericht enthaelt rechner = Environment.MachineName", () => e.TryGetProperty("rechner", out JsonElement r) && r.ValueKind == JsonValueKind.String && r.GetString() == System.Environment.MachineName);
        // The && makes this check fail on non-Windows platforms, where the real source is not
        // constructed.
        Check("Windows-Quelle: WindowsSchutzQuellen.Rechner = Environment.MachineName",
            () => OperatingSystem.IsWindows() && new WindowsSchutzQuellen(Path.GetTempPath()).Rechner == System.Environment.MachineName);
        // Name is a mutable delegate, so every later Sammle call on q picks up the replaced value.
        q.Name = () => "MIRKO-PC";
        JsonElement mitName = SchutzJson.Element(Sammle(q));
        Check("Sammler: rechner kommt aus der Quelle (MIRKO-PC), Bericht besteht die strenge Pruefung", () =>
            mitName.TryGetProperty("rechner", out JsonElement gewaehlt) && gewaehlt.GetString() == "MIRKO-PC"
            && SchutzPruefung.Pruefen(mitName, out _) is null);
        Check("Sammler: Datensparsamkeit feldgenau (nur Kopf-Feld rechner ausgenommen) - keine SID, kein Konto-/Kindname, keine Regelnamen, Pfade, Programmnamen; Gross/Klein egal", () =>
            Datensparsam(mitName) && Datensparsam(e));
        (string Art, string Wert)[] ungueltig = [("Steuerzeichen", "a\nb"), ("zu lang", new string('x', 65)), ("leer", "")];
        foreach ((string art, string wert) in ungueltig)
        {
            q.Name = () => wert;
            JsonElement ohne = SchutzJson.Element(Sammle(q));
            Check("Sammler: ungueltiger Rechnername (" + art + ") -> kein Feld rechner, Bericht gueltig",
                () => !ohne.TryGetProperty("rechner", out _) && SchutzPruefung.Pruefen(ohne, out _) is null);
        }
        // A throwing name source must also just omit the field, without failing the collection.
        q.Name = () => throw new InvalidOperationException("kein Name");
        Check("Sammler: Rechnername nicht lesbar -> kein Feld rechner, Bericht gueltig", () =>
        {
            JsonElement ohneName = SchutzJson.Element(Sammle(q));
            return !ohneName.TryGetProperty("rechner", out _) && SchutzPruefung.Pruefen(ohneName, out _) is null;
        });
        // Restores the default name so the negative-control cases start from a report that passes
        // the scan.
        q.Name = () => System.Environment.MachineName;
        (string Name, Action<JsonObject> Aendern)[] faelle = [
            ("Kontoname in bitlocker.volume (besteht die strenge Pruefung!)", n => ((JsonObject)n["bitlocker"]!)["volume"] = "Mirko"),
            ("Kindname gross in quellenFehler", n => n["quellenFehler"] = new JsonArray("mirko-pc")),
            ("SID in sicherung.zeit", n => ((JsonObject)n["sicherung"]!)["zeit"] = KindSid),
            ("Pfad in sicherung.zeit", n => ((JsonObject)n["sicherung"]!)["zeit"] = @"C:\Users\x"),
            ("Programmname in sicherung.zeit", n => ((JsonObject)n["sicherung"]!)["zeit"] = "steam.exe"),
            ("Regelname in applocker.regelstand", n => ((JsonObject)n["applocker"]!)["regelstand"] = new JsonArray("Microsoft")),
            ("Kontoname als Feldname", n => n["MIRKO"] = 1),
            ("verschachteltes Feld rechner", n => ((JsonObject)n["applocker"]!)["rechner"] = "MIRKO-PC"),
            ("Kopf-Feld Rechner (andere Schreibweise)", n => n["Rechner"] = "MIRKO-PC"),
        ];
        // Inserts a field whose raw text hides the name behind a JSON unicode escape. The scan
        // must still see it, because Texte compares decoded strings.
        Check("Datensparsamkeit Gegenprobe: Kindname als JSON-Escape im Rohtext (\\u004Dirko) -> erkannt", () =>
            Datensparsam(mitName) && !Datensparsam(JsonDocument.Parse(mitName.GetRawText()
                .Replace("\"sicherung\":{", "\"sicherung\":{\"x\":\"\\u004Dirko\",", StringComparison.Ordinal)).RootElement));
        // Each case also re-asserts that the untouched baseline passes, so a scan that rejects
        // everything cannot pass these counter-checks.
        foreach ((string name, Action<JsonObject> f) in faelle)
            Check("Datensparsamkeit Gegenprobe: " + name + " -> erkannt", () =>
            {
                JsonObject n = JsonNode.Parse(mitName.GetRawText())!.AsObject();
                f(n);
                return Datensparsam(mitName) && !Datensparsam(JsonSerializer.SerializeToElement(n));
            });
        // The child SID appears in lowercase among two admins. kindIstAdmin must become true, and
        // the count must be 2, the length of the returned list.
        q.Admins = () => ["S-1-5-21-111-222-333-500", KindSid.ToLowerInvariant()];
        Check("Sammler: Kind-SID in Administratoren (Gross/Klein egal) -> kindIstAdmin=true",
            () => Sammle(q).Konten == new SchutzKonten(true, 2));
        // Access denied (Win32 error 5) for the admin list, a timeout for PowerShell, and a
        // throwing service lookup for every name except the second service, which reports Missing.
        q.Admins = () => throw new Win32Exception(5);
        q.Ps = () => throw new TimeoutException("powershell-zeitlimit");
        q.Dienste = n => n == "Adguard Service" ? new SchutzDienstInfo("Missing", "Missing") : throw new InvalidOperationException();
        SchutzBericht kaputt = Sammle(q);
        // Failed sources leave their fields null, the second service still reports Missing, and
        // quellenFehler lists exactly powershell, applocker-dienst and admins in that order. The
        // report must stay valid.
        Check("Sammler: Quellen fehlgeschlagen -> Felder null + quellenFehler, Bericht bleibt gueltig", () =>
            kaputt.Konten is null && kaputt.Defender is null && kaputt.Applocker is null
            && kaputt.Adguard?.Dienst?.Status == "Missing" && kaputt.QuellenFehler.SequenceEqual(["powershell", "applocker-dienst", "admins"])
            && SchutzPruefung.Pruefen(SchutzJson.Element(kaputt), out _) is null);
        // The PowerShell data are usable but the XML is broken and the script itself reported a
        // defender error. Both errors must be recorded, the collection data dropped, and the
        // AppLocker service state kept.
        q = new FakeQuellen { Ps = () => new SchutzPsDaten("FullLanguage", "<kaputt", null, null, null, null, ["defender"]) };
        SchutzBericht x = Sammle(q);
        Check("Sammler: kaputte AppLocker-XML -> applocker-xml, AppIDSvc bleibt gemeldet", () =>
            x.QuellenFehler.Contains("applocker-xml") && x.QuellenFehler.Contains("defender") && x.Applocker?.Sammlungen is null && x.Applocker?.Dienst is not null);
    }

    private static void StrengePruefung()
    {
        DateTimeOffset jetzt = DateTimeOffset.UtcNow;
        // Every call parses a fresh copy of a green report, so one mutation cannot leak into the
        // next case.
        JsonObject Muster() => JsonNode.Parse(SchutzJson.Element(Gruen(Id("a"), jetzt)).GetRawText())!.AsObject();
        string? Pruefe(Action<JsonObject> aendern)
        {
            JsonObject n = Muster();
            aendern(n);
            // Returns the validator's error text, or null when the mutated report is accepted.
            return SchutzPruefung.Pruefen(JsonSerializer.SerializeToElement(n), out _);
        }
        Check("Pruefung: gueltiger Bericht ok", () => Pruefe(_ => { }) is null);
        (string Name, Action<JsonObject> Aendern)[] faelle = [
            ("falsches Format", n => n["format"] = "x"),
            ("Formatversion 2", n => n["formatVersion"] = 2),
            ("unbekanntes Feld", n => n["shell"] = "cmd"),
            ("Modus erfunden", n => n["applocker"]!["sammlungen"]!["exe"]!["modus"] = "Erzwungen"),
            ("Bool als Text", n => n["konten"]!["kindIstAdmin"] = "false"),
            ("Hash kein Hex", n => n["applocker"]!["policySha256"] = "<script>"),
            ("Steuerzeichen", n => n["rechner"] = "a\nb"),
            ("Version falsch", n => n["waechterVersion"] = "0.4"),
            ("deviceId kein Relay-Format", n => n["deviceId"] = "dev-1"),
            ("Pflichtfeld fehlt", n => n.Remove("erstelltAm")),
            ("Zahl negativ", n => n["konten"]!["adminAnzahl"] = -1),
            ("unbekannte Sammlung", n => n["applocker"]!["sammlungen"]!["services"] = new JsonObject { ["modus"] = "Enabled" }),
            ("Dienststatus erfunden", n => n["adguard"]!["dienst"]!["status"] = "Laeuft"),
            ("zu gross", n => n["rechner"] = new string('x', 64) + new string('y', 4100)),
        ];
        // Each mutation breaks exactly one rule, so a non-null result shows that this rule is
        // enforced.
        foreach ((string name, Action<JsonObject> f) in faelle)
            Check("Pruefung: abgewiesen – " + name, () => Pruefe(f) is not null);
    }

    private static void AmpelFaelle()
    {
        DateTimeOffset jetzt = DateTimeOffset.UtcNow;
        string id = Id("Mirko");

        List<Pruefung> Bewerte(SchutzBericht b, TimeSpan alter, bool online = true)
        {
            // The report counts as received at jetzt - alter. Its creation time is moved 30 s
            // before that, because reports created after receipt are rejected. Example: alter 46
            // min with g created at jetzt-1 min gives ErstelltAm = jetzt-46 min 30 s, received at
            // jetzt-46 min.
            SchutzBericht bericht = b.ErstelltAm > jetzt - alter
                ? b with { ErstelltAm = jetzt - alter - TimeSpan.FromSeconds(30) }
                : b;
            return SchutzAmpel.Bewerten(Geraet("Mirko", Relay(bericht, jetzt - alter)), online, jetzt, "kein Gerät");
        }

        // Evaluates a report received one minute ago and returns the light of the single criterion
        // with that title.
        Ampel AmpelVon(SchutzBericht b, string titel) => NachTitel(Bewerte(b, TimeSpan.FromMinutes(1)), titel).Ampel;

        SchutzBericht g = Gruen(id, jetzt.AddMinutes(-1));
        List<Pruefung> gruen = Bewerte(g, TimeSpan.FromMinutes(1));
        // Six criteria, all green. Five are mandatory; Secure Boot / BitLocker is only advisory.
        Check("Ampel: alle Kriterien gruen, Pflicht = AppLocker/Konto/AdGuard/Defender/Firewall, Secure Boot/BitLocker Hinweis", () =>
            gruen.Count == 6
            && gruen.All(p => p.Ampel == Ampel.Gruen)
            && gruen.Count(p => p.Pflicht) == 5
            && !NachTitel(gruen, "Secure Boot / BitLocker").Pflicht);
        Check("Ampel: jedes Kriterium mit Zeitstempel (receivedAt) und 'Stand' im Text", () =>
            gruen.All(p => p.Zeit is { } z && jetzt - z < TimeSpan.FromMinutes(2) && p.Text.Contains("Stand")));
        // The policy hash of 64 lowercase 'a' characters must appear in the text as a prefix of 16
        // uppercase A's, next to the rule state 1.2.
        Check("Ampel: Text nennt Hash-Praefix und Regelstand", () =>
            NachTitel(gruen, "Programmsperre (AppLocker)").Text.Contains("AAAAAAAAAAAAAAAA")
            && NachTitel(gruen, "Programmsperre (AppLocker)").Text.Contains("1.2"));
        SchutzAppLocker al = g.Applocker!;
        // The collection dictionary is copied before one entry is replaced, so g and its
        // dictionary stay green for later cases.
        Check("Ampel: Exe AuditOnly -> AppLocker ROT (nicht erzwungen)", () =>
            AmpelVon(g with
            {
                Applocker = al with
                {
                    Sammlungen = new Dictionary<string, SchutzSammlung>(al.Sammlungen) { ["exe"] = new("AuditOnly", 93, 93) }
                }
            }, "Programmsperre (AppLocker)") == Ampel.Rot);
        Check("Ampel: Script NotConfigured -> ROT", () =>
            AmpelVon(g with
            {
                Applocker = al with
                {
                    Sammlungen = new Dictionary<string, SchutzSammlung>(al.Sammlungen) { ["script"] = new("NotConfigured", 0, 0) }
                }
            }, "Programmsperre (AppLocker)") == Ampel.Rot);
        Check("Ampel: AppIDSvc gestoppt -> ROT", () =>
            AmpelVon(g with { Applocker = al with { Dienst = new("Stopped", "Automatic") } }, "Programmsperre (AppLocker)") == Ampel.Rot);
        Check("Ampel: AppIDSvc Manual -> GELB", () =>
            AmpelVon(g with { Applocker = al with { Dienst = new("Running", "Manual") } }, "Programmsperre (AppLocker)") == Ampel.Gelb);
        Check("Ampel: Regelstand 1.1 (vor v1.2) -> GELB", () =>
            AmpelVon(g with { Applocker = al with { Regelstand = ["1.1"] } }, "Programmsperre (AppLocker)") == Ampel.Gelb);
        // Appx AuditOnly and Dll NotConfigured already come from Gruen, so the unmodified report
        // must stay green.
        Check("Ampel: Appx AuditOnly / Dll NotConfigured beeinflussen nicht (v1.2-Plan)", () =>
            AmpelVon(g, "Programmsperre (AppLocker)") == Ampel.Gruen);
        Check("Ampel: Kind ist Admin -> ROT", () =>
            AmpelVon(g with { Konten = new(true, 3) }, "Kind ist Standardbenutzer") == Ampel.Rot);
        Check("Ampel: AdGuard-Dienst gestoppt -> ROT", () =>
            AmpelVon(g with { Adguard = new(new("Stopped", "Automatic")) }, "AdGuard-Dienst (Windows)") == Ampel.Rot);
        Check("Ampel: AdGuard-Dienst fehlt -> ROT", () =>
            AmpelVon(g with { Adguard = new(new("Missing", "Missing")) }, "AdGuard-Dienst (Windows)") == Ampel.Rot);
        Check("Ampel: Defender Echtzeit aus -> ROT", () =>
            AmpelVon(g with { Defender = new(false, true) }, "Defender (Echtzeit + Manipulationsschutz)") == Ampel.Rot);
        Check("Ampel: Manipulationsschutz aus -> ROT", () =>
            AmpelVon(g with { Defender = new(true, false) }, "Defender (Echtzeit + Manipulationsschutz)") == Ampel.Rot);
        Check("Ampel: Firewall Public aus -> ROT (Entscheidung 1.0)", () =>
            AmpelVon(g with { Firewall = new(true, true, false) }, "Firewall (alle Profile)") == Ampel.Rot);
        Check("Ampel: Firewall Domain oder Private aus -> ROT", () =>
            AmpelVon(g with { Firewall = new(false, true, true) }, "Firewall (alle Profile)") == Ampel.Rot
            && AmpelVon(g with { Firewall = new(true, false, true) }, "Firewall (alle Profile)") == Ampel.Rot);
        // One unreported profile makes firewall grey rather than red: missing data is not treated
        // as a violation.
        Check("Ampel: Firewall ein Profil nicht gemeldet -> GRAU (nicht rot)", () =>
            AmpelVon(g with { Firewall = new(true, null, true) }, "Firewall (alle Profile)") == Ampel.Grau);
        Check("Ampel: Secure Boot aus -> GELB (Hinweis, nicht rot)", () =>
            AmpelVon(g with { SecureBoot = false }, "Secure Boot / BitLocker") == Ampel.Gelb);
        Check("Ampel: BitLocker aus -> GELB (Hinweis, nicht rot)", () =>
            AmpelVon(g with { Bitlocker = new("Off", "FullyDecrypted") }, "Secure Boot / BitLocker") == Ampel.Gelb);
        // With every section null and a PowerShell source error, each criterion must turn grey,
        // and the Defender text must name the failed source.
        Check("Ampel: Felder fehlen -> GRAU je Kriterium (nicht gruen, nicht rot)", () =>
        {
            List<Pruefung> alle = Bewerte(g with
            {
                Applocker = null,
                Konten = null,
                Adguard = null,
                Defender = null,
                Firewall = null,
                SecureBoot = null,
                Bitlocker = null,
                QuellenFehler = ["powershell"],
            }, TimeSpan.FromMinutes(1));
            return alle.All(p => p.Ampel == Ampel.Grau)
                && NachTitel(alle, "Defender (Echtzeit + Manipulationsschutz)").Text.Contains("powershell");
        });
        Check("Ampel: Teilfeld fehlt (Defender nur Echtzeit) -> GRAU", () =>
            AmpelVon(g with { Defender = new(true, null) }, "Defender (Echtzeit + Manipulationsschutz)") == Ampel.Grau);

        // Received 46 minutes ago, past the 45-minute freshness window that the check name gives.
        // Every criterion goes grey, and a red finding of that age is no longer shown as current.
        List<Pruefung> alt = Bewerte(g, TimeSpan.FromMinutes(46));
        Check("Ampel: Bericht aelter 45 Min. -> alle GRAU 'kein frischer Bericht'", () =>
            alt.All(p => p.Ampel == Ampel.Grau && p.Text.Contains("Kein frischer Bericht")));
        Check("Ampel: veralteter ROT-Befund wird nicht als aktuell gezeigt (grau)", () =>
            NachTitel(Bewerte(g with { Konten = new(true, 3) }, TimeSpan.FromMinutes(50)), "Kind ist Standardbenutzer").Ampel == Ampel.Grau);
        // At 44 minutes the report is still evaluated normally, which fixes the window boundary
        // between 44 and 46 minutes.
        Check("Ampel: 44 Min. alt -> noch bewertet", () =>
            Bewerte(g, TimeSpan.FromMinutes(44)).All(p => p.Ampel == Ampel.Gruen));

        // An offline device with a 5-minute-old report must never show green.
        List<Pruefung> offline = Bewerte(g, TimeSpan.FromMinutes(5), false);
        Check("Ampel: Geraet offline -> nie GRUEN (grau 'offline')", () =>
            offline.All(p => p.Ampel == Ampel.Grau && p.Text.Contains("offline")));
        // A fresh red finding stays red even while the device is offline.
        Check("Ampel: offline + Kind Admin (Bericht 5 Min.) -> ROT bleibt sichtbar", () =>
            NachTitel(Bewerte(g with { Konten = new(true, 3) }, TimeSpan.FromMinutes(5), online: false), "Kind ist Standardbenutzer").Ampel == Ampel.Rot);

        // The report carries another device's id, so the evaluation must discard it as invalid for
        // this device.
        List<Pruefung> fremd = Bewerte(Gruen(Id("Greta"), jetzt), TimeSpan.FromMinutes(1));
        Check("Ampel: fremder Bericht (deviceId eines anderen Geraets) -> verworfen, GRAU", () =>
            fremd.All(p => p.Ampel == Ampel.Grau && p.Text.Contains("ungültig")));
        // Created 10 minutes after jetzt but received 1 minute before it, 11 minutes ahead of
        // receipt, so it must be discarded.
        List<Pruefung> zukunft = SchutzAmpel.Bewerten(Geraet("Mirko", Relay(Gruen(id, jetzt.AddMinutes(10)), jetzt.AddMinutes(-1))), true, jetzt, "x");
        Check("Ampel: erstelltAm deutlich nach Empfang -> verworfen, GRAU", () =>
            zukunft.All(p => p.Ampel == Ampel.Grau && p.Text.Contains("ungültig")));
        // A string where the schema requires a boolean must make the stored report invalid as a
        // whole.
        JsonObject manipuliert = JsonNode.Parse(SchutzJson.Element(g).GetRawText())!.AsObject();
        manipuliert["konten"]!["kindIstAdmin"] = "nein";
        List<Pruefung> mg = SchutzAmpel.Bewerten(Geraet("Mirko", new RelaySchutz(jetzt, JsonSerializer.SerializeToElement(manipuliert))), true, jetzt, "x");
        Check("Ampel: manipulierter Bericht (Typ falsch) -> verworfen, GRAU", () =>
            mg.All(p => p.Ampel == Ampel.Grau && p.Text.Contains("ungültig")));

        // Without a report, the light text depends on the watcher version from the device
        // metadata: 0.3.1 or an unknown version asks for a watcher update, while 0.4.0 only waits
        // for its first report.
        List<Pruefung> w031 = SchutzAmpel.Bewerten(Geraet("Mirko", null, "0.3.1"), true, jetzt, "x");
        Check("Ampel: Waechter 0.3.1 ohne Bericht -> GRAU 'Wächter-Update nötig'", () =>
            w031.All(p => p.Ampel == Ampel.Grau && p.Text.Contains("Wächter-Update nötig") && p.Text.Contains("0.3.1")));
        List<Pruefung> wunb = SchutzAmpel.Bewerten(Geraet("Mirko", null, null), true, jetzt, "x");
        Check("Ampel: Version unbekannt ohne Bericht -> GRAU 'Wächter-Update nötig'", () =>
            wunb.All(p => p.Ampel == Ampel.Grau && p.Text.Contains("Wächter-Update nötig")));
        List<Pruefung> w040 = SchutzAmpel.Bewerten(Geraet("Mirko", null, "0.4.0"), true, jetzt, "x");
        Check("Ampel: Waechter 0.4.0 ohne Bericht -> GRAU 'Noch kein Schutzbericht'", () =>
            w040.All(p => p.Ampel == Ampel.Grau && p.Text.Contains("Noch kein Schutzbericht")));
        // With no device record, every criterion is grey, and its text is exactly the reason
        // passed in.
        Check("Ampel: kein Geraet -> GRAU mit Grund", () =>
            SchutzAmpel.Bewerten(null, false, jetzt, "Relay nicht lesbar").All(p => p.Ampel == Ampel.Grau && p.Text == "Relay nicht lesbar"));
        // All mandatory criteria green with advisory Secure Boot off gives an overall yellow; a
        // device without a report must never be green overall.
        Check("Gesamt: alle Pflicht gruen + Secure Boot/BitLocker aus -> GELB (Hinweis)", () =>
            AmpelRegel.Gesamt(Bewerte(g with { SecureBoot = false }, TimeSpan.FromMinutes(1))) == Ampel.Gelb);
        Check("Gesamt: Waechter 0.3.1 -> GRAU (nie gruen ohne Bericht)", () =>
            AmpelRegel.Gesamt(w031) == Ampel.Grau);
    }

    /// <summary>
    /// Collector sources backed by replaceable delegates. The defaults are healthy except BitLocker
    /// off and Secure Boot false, and the admin list holds two SIDs without the child's.
    /// </summary>
    private sealed class FakeQuellen : ISchutzQuellen
    {
        public Func<string?> Name = () => System.Environment.MachineName;
        public Func<SchutzPsDaten> Ps = () => new SchutzPsDaten("FullLanguage", SchutzstatusTests.Xml,
            new SchutzDefender(true, true), new SchutzFirewall(true, true, true), new SchutzBitLocker("Off", "FullyDecrypted"), false, []);
        public Func<string, SchutzDienstInfo> Dienste = _ => new SchutzDienstInfo("Running", "Automatic");
        public Func<IReadOnlyList<string>> Admins = () => ["S-1-5-21-111-222-333-500", "S-1-5-21-111-222-333-1006"];
        public Func<SchutzSicherung> Sich = () => new SchutzSicherung(true, true, "1.2", "2026-11-06T15:00:00");
        public string? Rechner => Name();
        public SchutzPsDaten PowerShell(TimeSpan zeitlimit) => Ps();
        public SchutzDienstInfo Dienst(string name) => Dienste(name);
        public IReadOnlyList<string> AdminSids() => Admins();
        public SchutzSicherung Sicherung() => Sich();
    }

    /// <summary>Relay-Attrappe: Heartbeat, leerer Poll und Schutzstatus mit fest vorgegebenem Antwortcode.</summary>
    private sealed class FakeRelay(int schutzStatus) : HttpMessageHandler
    {
        public readonly List<(string Pfad, string? Rumpf)> Aufrufe = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            // The body is read before the request is recorded, so the sent report can be parsed
            // afterwards.
            string? rumpf = r.Content is null ? null : await r.Content.ReadAsStringAsync(ct);
            string pfad = r.RequestUri!.AbsolutePath;
            // Requests are recorded under a lock because the channel may send from other threads.
            lock (Aufrufe) Aufrufe.Add((pfad, rumpf));
            return pfad switch
            {
                "/api/v1/device/heartbeat" => Antwort(200, """{"serverTime":"2026-11-06T15:00:00Z","rulesVersion":0}"""),
                "/api/v1/device/poll" => new(HttpStatusCode.NoContent),
                "/api/v1/device/schutzstatus" when schutzStatus == 204 => new(HttpStatusCode.NoContent),
                "/api/v1/device/schutzstatus" when schutzStatus == 404 => new(HttpStatusCode.NotFound),
                "/api/v1/device/schutzstatus" => Antwort(schutzStatus, """{"error":"invalid_report"}"""),
                _ => new HttpResponseMessage(HttpStatusCode.NotFound),
            };
        }
        internal static HttpResponseMessage Antwort(int s, string json) =>
            new((HttpStatusCode)s) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
    }

    /// <summary>Richtet einen Kanal mit gespeichertem Testzustand, Testtoken, FakeRelay und vorgegebener Uhr ein.</summary>
    private static async Task<(RelayPolicyChannel k, FakeRelay f, string ordner, List<string> log)> Kanal(int status, Func<DateTimeOffset> uhr)
    {
        Uri url = new("http://127.0.0.1:9/");
        string ordner = Path.Combine(Path.GetTempPath(), "fg-schutz-" + Guid.NewGuid().ToString("N")[..10]);
        string deviceId = Id("Kanal"), familyId = "f_" + new string('0', 24);
        new RelayKanalStore(ordner, null).Speichern(new RelayKanalZustand
            { RelayUrl = url.AbsoluteUri, DeviceId = deviceId, FamilyId = familyId });
        SpeicherGeraeteToken token = new();
        token.Schreiben(deviceId, "vdt_test-token-schutz");
        FakeRelay relay = new(status);
        List<string> log = [];
        RelayPolicyChannel k = RelayPolicyChannel.Oeffnen(
            new RelayKanalOptionen(url, ordner, "kind", 0, null, null, uhr,
                o => { lock (log) log.Add(JsonSerializer.Serialize(o)); }, null, null, null),
            token, new HttpClient(relay) { BaseAddress = url });
        await Task.CompletedTask;
        return (k, relay, ordner, log);
    }

    private static async Task Kanal()
    {
        DateTimeOffset jetzt = DateTimeOffset.UtcNow;
        (RelayPolicyChannel k, FakeRelay f, string ordner, List<string> log) = await Kanal(204, () => jetzt);
        // The report carries an empty device id; the check below requires the channel to replace
        // it with its own id.
        k.MeldeSchutzstatus(Gruen("", jetzt) with { DeviceId = "" });
        await k.EinZyklusAsync(CancellationToken.None);
        var gesendet = f.Aufrufe.Where(a => a.Pfad == "/api/v1/device/schutzstatus").ToList();
        Check("Kanal: Bericht per POST device/schutzstatus gesendet, deviceId vom Kanal gesetzt", () =>
            gesendet.Count == 1 && JsonDocument.Parse(gesendet[0].Rumpf!).RootElement.GetProperty("deviceId").GetString() == Id("Kanal")
            && k.SchutzStand == "gesendet");
        Check("Kanal: gesendeter Inhalt besteht die strenge Pruefung", () =>
        {
            return SchutzPruefung.Pruefen(JsonDocument.Parse(gesendet[0].Rumpf!).RootElement, out _) is null;
        });
        // A second cycle without a new report must not resend what was already sent.
        await k.EinZyklusAsync(CancellationToken.None);
        Check("Kanal: nach Erfolg kein zweites Senden ohne neuen Bericht", () =>
            f.Aufrufe.Count(a => a.Pfad == "/api/v1/device/schutzstatus") == 1);
        // The log must record the send, and no entry may contain the token prefix.
        Check("Kanal: Log nennt Senden, nie Token", () =>
            log.Any(l => l.Contains("relay-schutzstatus-gesendet")) && !log.Any(l => l.Contains("vdt_")));
        await k.DisposeAsync();

        // Alter Relay antwortet 404: Zyklus läuft weiter, eine Meldung, kein erneuter Versuch innerhalb 6 h.
        DateTimeOffset uhr = jetzt;
        (RelayPolicyChannel k2, FakeRelay f2, string o2, List<string> log2) = await Kanal(404, () => uhr);
        k2.MeldeSchutzstatus(Gruen("", jetzt));
        TimeSpan wartezeit = await k2.EinZyklusAsync(CancellationToken.None);
        // A 404 from the status endpoint must not count as a connection error: the cycle returns
        // zero wait, stays connected, still polls, and marks the state as not supported.
        Check("Kanal (alter Relay 404): Zyklus laeuft weiter (Heartbeat + Poll, kein Fehler/Backoff)", () =>
            wartezeit == TimeSpan.Zero && k2.Status.Lage == RelayKanalLage.Verbunden
            && f2.Aufrufe.Any(a => a.Pfad == "/api/v1/device/poll") && k2.SchutzStand == "nicht-unterstuetzt");
        Check("Kanal (alter Relay 404): einmal protokolliert", () => log2.Count(l => l.Contains("relay-schutzstatus-nicht-unterstuetzt")) == 1);
        // A new report within the same window must not trigger another request to the status
        // endpoint.
        k2.MeldeSchutzstatus(Gruen("", jetzt));
        await k2.EinZyklusAsync(CancellationToken.None);
        Check("Kanal (alter Relay 404): kein neuer Versuch innerhalb 6 h", () =>
            f2.Aufrufe.Count(a => a.Pfad == "/api/v1/device/schutzstatus") == 1);
        // Moving the clock to 6 hours plus 1 minute after the first attempt opens the next window,
        // so the fresh report is sent again.
        DateTimeOffset naechstesFenster = jetzt.AddHours(6); uhr = naechstesFenster.AddMinutes(1);
        k2.MeldeSchutzstatus(Gruen("", uhr));
        await k2.EinZyklusAsync(CancellationToken.None);
        Check("Kanal (alter Relay 404): nach 6 h erneut versucht", () =>
            f2.Aufrufe.Count(a => a.Pfad == "/api/v1/device/schutzstatus") == 2);
        await k2.DisposeAsync();

        // 400: Bericht verworfen und mit Code protokolliert, kein zweiter Versuch, Kanal bleibt verbunden.
        (RelayPolicyChannel k3, FakeRelay f3, string o3, List<string> log3) = await Kanal(400, () => jetzt);
        k3.MeldeSchutzstatus(Gruen("", jetzt));
        // A 400 with error code invalid_report drops the report: the second cycle sends nothing,
        // the state keeps the code, and the channel stays connected.
        TimeSpan wartezeit3 = await k3.EinZyklusAsync(CancellationToken.None);
        await k3.EinZyklusAsync(CancellationToken.None);
        Check("Kanal: 400 (abgewiesen) -> verworfen, protokolliert mit Code, Kanal bleibt verbunden", () =>
            wartezeit3 == TimeSpan.Zero && k3.SchutzStand == "abgewiesen:invalid_report"
            && f3.Aufrufe.Count(a => a.Pfad == "/api/v1/device/schutzstatus") == 1
            && log3.Any(l => l.Contains("relay-schutzstatus-abgewiesen") && l.Contains("invalid_report")));
        await k3.DisposeAsync();

        // Veralteter Bericht (26 Min. alt): wird nicht gesendet.
        (RelayPolicyChannel k4, FakeRelay f4, string o4, _) = await Kanal(204, () => jetzt);
        // Created 26 minutes before the clock, past the 25-minute send limit that the check name
        // gives, so no request reaches the endpoint and the state is veraltet.
        k4.MeldeSchutzstatus(Gruen("", jetzt.AddMinutes(-26)));
        await k4.EinZyklusAsync(CancellationToken.None);
        Check("Kanal: Bericht aelter 25 Min. wird nicht mehr gesendet", () =>
            f4.Aufrufe.All(a => a.Pfad != "/api/v1/device/schutzstatus") && k4.SchutzStand == "veraltet");
        await k4.DisposeAsync();

        // Temporary channel folders are removed; IOException is ignored so teardown cannot affect
        // the result.
        foreach (string o in new[] { ordner, o2, o3, o4 }) try { Directory.Delete(o, true); } catch (IOException) { /* Teardown */ }
    }

    private static void Versionen()
    {
        Check("Version: Waechter 0.5.4 (Waechter 0.5 + Extra-Zeit + Sperrfenster ohne Browser + Standby/Kinder-Fenster-Wurzel/Download-Fortsetzen + Kinder-Uebersicht/gemeinsame Tageszeit) und gueltig fuer das Auto-Update-Schema", () =>
            false);
        // Version ordering must be numeric per component, so 0.4.0 is newer than 0.3.1 and no
        // downgrade is offered.
        Check("Version: 0.4.0 > 0.3.1 > 0.3.0 (Auto-Update bietet 0.4.0 an, kein Downgrade)", () =>
            UpdateManifestFormat.IstNeuer("0.4.0", "0.3.1") && UpdateManifestFormat.IstNeuer("0.3.1", "0.3.0")
            && !UpdateManifestFormat.IstNeuer("0.3.1", "0.4.0"));
        // The minimum version for protection status, 0.4.0, must not be newer than 0.5.6, so that
        // watcher version still sends reports.
        Check("Version: Mindestversion fuer Schutzstatus (0.4.0) <= eigene Version - Waechter 0.4.0 meldet den Schutzstatus weiter", () =>
            !UpdateManifestFormat.IstNeuer("0.4.0", "0.5.6"));
    }
}
