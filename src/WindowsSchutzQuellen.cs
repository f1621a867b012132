using System.Runtime.Versioning;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.ServiceProcess;
using System.Security.Principal;
using System.Security.AccessControl;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace FenvaRix;

// Sammelt den Zustand aus der Anleitung als maschinell lesbares Ergebnis.
// Die eigentlichen Ausführungen und Lesungen liegen hinter `ISchutzQuellen`, damit die Auswertung
// ohne echtes Gerät prüfbar bleibt.
[SupportedOSPlatform("windows")]
public sealed class WindowsSchutzQuellen : ISchutzQuellen
{
    /// <summary>
    /// Registry key below HKLM whose values map each backup XML file name to its expected SHA-256
    /// hex string; a backup counts as machine-usable only when its hash matches this anchor.
    /// </summary>
    public const string AnkerSchluessel = @"SOFTWARE\VELVERIO\AppLocker\Sicherungen";
    /// <summary>
    /// Cap of 2 MiB on buffered script output; lines arriving once the buffer has reached this
    /// length are dropped, so the parsed result may be truncated.
    /// </summary>
    private const int MaxAusgabe = 2 * 1024 * 1024;

    private string datenWurzel;
    public WindowsSchutzQuellen(string datenWurzel)
    {
        this.datenWurzel = datenWurzel;
    }

    public string Rechner
    {
        get { return Environment.MachineName; }
    }

    // Das Skript liegt im Programm und wird kodiert übergeben — Argumente sind keine Schnittstelle.
    public SchutzPsDaten PowerShell(TimeSpan zeitlimit)
    {
        // Absolute path under the system directory, so no powershell.exe earlier on PATH is
        // started instead.
        string exe = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        ProcessStartInfo psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            // Arbeitsverzeichnis festpinnen, damit nichts aus einem fremden CWD geladen wird.
            WorkingDirectory = Environment.SystemDirectory
        };
        foreach (string a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-EncodedCommand", SchutzSkript.Kodiert() })
        {
            psi.ArgumentList.Add(a);
        }
        using (Process p = Process.Start(psi) ?? throw new InvalidOperationException("powershell startet nicht"))
        {
            StringBuilder aus = new StringBuilder();
            // Die Ausgabe nur begrenzt puffern — ein Gerät darf nicht durch lange Ausgabe Speicher binden.
            p.OutputDataReceived += (_, e) =>
            {
                // The output callback runs on a pool thread, so the builder is locked here and
                // again when read after exit.
                if (e.Data != null) lock (aus) { if (aus.Length < MaxAusgabe) aus.AppendLine(e.Data); }
            };
            // Standard error is drained and discarded; left unread, a full error pipe could block
            // the script.
            p.ErrorDataReceived += (_, _) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            if (!p.WaitForExit(zeitlimit))
            {
                // Das Zeitlimit ist Pflicht: sonst kann ein Gerät den gesamten Durchgang verzögern
                // oder einfrieren — er fällt nach dem Zeitlimit ohne Sammlung aus.
                try { p.Kill(true); } catch (InvalidOperationException) { } // längst beendet
                throw new System.TimeoutException("powershell-zeitlimit");
            }
            // The parameterless wait lets the asynchronous output readers finish; the timed wait
            // above can return before the last lines have been delivered.
            p.WaitForExit();
            string nutz;
            lock (aus) { nutz = aus.ToString(); }
            return SchutzSkript.Lesen(nutz);
        }
    }

    public SchutzDienstInfo Dienst(string name)
    {
        try
        {
            using ServiceController sc = new ServiceController(name);
            // Reading Status throws InvalidOperationException when no service of that name exists,
            // which maps to "Missing" below.
            string status = sc.Status.ToString();
            string start = null;
            // Start type is queried separately, so a known status is still reported when only the
            // start type cannot be read; it then stays null.
            try { start = sc.StartType.ToString(); }
            catch (InvalidOperationException) { /* Start-Art nicht lesbar → unbekannt */ }
            return new SchutzDienstInfo(status, start);
        }
        catch (InvalidOperationException)
        {
            return new SchutzDienstInfo("Missing", "Missing");
        }
    }

    // Die Administratorengruppe wird per NetLocalGroupGetMembers gelesen — kein externes Programm.
    public IReadOnlyList<string> AdminSids()
    {
        SecurityIdentifier gruppe = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        // The group name is localized, so it is resolved from the well-known SID rather than
        // written as a literal; NetLocalGroupGetMembers wants the bare name without the "BUILTIN\"
        // prefix.
        string kennung = gruppe.Translate(typeof(NTAccount)).Value;
        string rein = kennung.Contains('\\') ? kennung.Substring(kennung.IndexOf('\\') + 1) : kennung;
        // Level 0 returns an array of pointers to member SIDs; prefmax -1 asks for all entries in
        // one buffer, so no resume handle is needed.
        int rc = NetLocalGroupGetMembers(null, rein, 0, out IntPtr buf, -1, out int gelesen, out _, IntPtr.Zero);
        if (rc != 0) throw new Win32Exception(rc);
        try
        {
            List<string> sids = new List<string>();
            for (int i = 0; i < gelesen; i++)
            {
                // Each level-0 entry is a single pointer to a SID, so entry i sits at offset i *
                // IntPtr.Size.
                IntPtr zeiger = Marshal.ReadIntPtr(buf, i * IntPtr.Size);
                sids.Add(new SecurityIdentifier(zeiger).Value);
            }
            return sids;
        }
        finally { NetApiBufferFree(buf); }
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    internal static extern int NetLocalGroupGetMembers(string server, string group, int level, out IntPtr buf, int prefmax, out int read, out int total, IntPtr resume);

    [DllImport("netapi32.dll")]
    internal static extern int NetApiBufferFree(IntPtr buf);

    // Die Sicherung liegt im Datenbereich des Programms. Maschinell nutzbar ist sie nur bei intakter
    // Seitenmarke UND passendem Windows-Anker in der Registry (und, falls angegeben, passendem
    // deklariertem Hash).
    public SchutzSicherung Sicherung()
    {
        // The backup folder must exist, must not be a reparse point and must be owned by
        // Administrators or SYSTEM; otherwise it is treated like no backup.
        string ordner = Path.Combine(datenWurzel, "applocker-sicherung");
        // Ablegend, nicht vertrauend: eine unvertraute Sicherung wird genauso behandelt wie
        // „keine Sicherung".
        if (!Directory.Exists(ordner) || (new DirectoryInfo(ordner).Attributes & FileAttributes.ReparsePoint) != 0
            || !BesitzerVertraut(ordner))
        {
            return new SchutzSicherung(false, null, null, null);
        }
        DirectoryInfo di = new DirectoryInfo(ordner);
        // Höchstens zwanzig Seitenmarken, und zwar die neuesten: sonst kann ein gefülltes Verzeichnis die
        // Lesung teuer machen. Die neueste gültige Seitenmarke bestimmt das Ergebnis.
        foreach (FileInfo f in di.GetFiles("applocker-status-*.json").OrderByDescending(f => f.Name, StringComparer.Ordinal).Take(20))
        {
            // Empty files, files over 16 KiB and files with an untrusted owner are skipped, not
            // rejected, so an older valid marker can still count.
            if (f.Length > 16384 || f.Length == 0 || !BesitzerVertraut(f.FullName))
            {
                continue;
            }
            string version = null, zeit = null, sha = null;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(f.FullName));
                JsonElement root = doc.RootElement;
                // Without the exact marker string the file is not a backup marker and is skipped.
                if (!root.TryGetProperty("marker", out JsonElement m) || m.GetString() != "VELVERIO-AppLocker-Sicherung")
                {
                    continue;
                }
                version = root.TryGetProperty("version", out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                zeit = root.TryGetProperty("zeit", out JsonElement z) && z.ValueKind == JsonValueKind.String ? z.GetString() : null;
                sha = root.TryGetProperty("sha256", out JsonElement s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
            }
            catch (JsonException)
            {
                continue;
            }
            // The XML is paired by name: "applocker-status-X.json" maps to
            // "applocker-backup-X.xml" in the same folder.
            string xml = Path.Combine(ordner, f.Name.Replace("applocker-status-", "applocker-backup-").Replace(".json", ".xml"));
            bool? maschinell = null;
            // A missing, oversized (over 8 MiB) or foreign-owned XML still reports a present
            // backup, but not a machine-usable one.
            if (File.Exists(xml) && new FileInfo(xml).Length <= 8388608 && BesitzerVertraut(xml))
            {
                string hash;
                using (FileStream fs = File.OpenRead(xml)) hash = Convert.ToHexString(SHA256.HashData(fs));
                using RegistryKey anker = Registry.LocalMachine.OpenSubKey(AnkerSchluessel);
                string erwartet = anker?.GetValue(Path.GetFileName(xml)) as string;
                // Maschinell nutzbar = Seitenmarke intakt UND Windows-Anker vorhanden UND passend.
                maschinell = erwartet != null && string.Equals(erwartet, hash, StringComparison.OrdinalIgnoreCase)
                    && (sha == null || string.Equals(sha, hash, StringComparison.OrdinalIgnoreCase));
            }
            else maschinell = false;
            // The first marker that parses wins; because names are sorted ordinal descending, that
            // is the newest only when the names sort chronologically.
            return new SchutzSicherung(
                true,
                maschinell,
                // Fremddateien sind niemals vertraut — Versionsmuster prüfen.
                version != null && version.Length <= 16 && version.All(c => char.IsAsciiDigit(c) || c == '.') ? version : null,
                // Fremddateien sind niemals vertraut: keine Steuerzeichen und keine Überlängen.
                zeit != null && zeit.Length <= 40 && !zeit.Any(char.IsControl) ? zeit : null);
        }
        // Reached when no marker among the newest twenty passes the checks.
        return new SchutzSicherung(false, null, null, null);
    }

    // Ordner/Datei gehört Administratoren oder SYSTEM — sonst unvertraut.
    static bool BesitzerVertraut(string datei)
    {
        // A path naming a directory reads the directory ACL, anything else the file ACL; a
        // vanished file can therefore throw here.
        FileSystemSecurity sec = Directory.Exists(datei)
            ? (FileSystemSecurity)new DirectoryInfo(datei).GetAccessControl()
            : new FileInfo(datei).GetAccessControl();
        SecurityIdentifier besitzer = sec.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        // SYSTEM und Administratoren gelten — jedes andere Konto ist Fremdmanipulation, also ablegend.
        return besitzer != null && (besitzer.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
            || besitzer.IsWellKnown(WellKnownSidType.LocalSystemSid));
    }
}
