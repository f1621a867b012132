/*
 * Supplies the product name together with the version and source commit read from assembly
 * attributes, and a size-bounded, rotating log file whose lines are redacted before they are
 * written. ProduktLog prepares its folder through PrivateStoreFiles. Each write redacts the area
 * and the text, rotates the files when the next line would exceed the limit, and then appends
 * through OpenPrivate while holding a lock.
 */
using System.Reflection;

namespace FenvaRix;

/// <summary>
/// Einheitlicher Produktname mit Version und Quellcommit aus den Assembly-Attributen.
/// </summary>
public static class ProduktInfo
{
    /// <summary>
    /// Falls back to 0.0.0 when the assembly carries no informational version attribute.
    /// </summary>
    public static string Version { get; } =
        typeof(ProduktInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "0.0.0";

    /// <summary>
    /// Quellcommit aus den Assembly-Metadaten, sonst "unbekannt".
    /// </summary>
    public static string Commit { get; } =
        typeof(ProduktInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(static a => a.Key == "QuellCommit")?.Value ?? "unbekannt";

    public static string Anzeige => $"TALTAVO FamilyGuard Cockpit {Version}";
}

/// <summary>
/// Produkt-Logdatei mit lokaler Zeit, Bereich und geschwärztem Text.
/// Schwärzung steht vor jedem Schreiben; Rotation jenseits der
/// Grenze, älteste Generation löschen.
/// </summary>
public sealed class ProduktLog
{
    private readonly string datei;
    private readonly long maxBytes;
    private readonly int maxDateien;
    private readonly Lock sync = new();
    /// <summary>
    /// The patterns run in order, each on the output of the previous one; the last removes any
    /// remaining run of 32 or more hex characters, so a 40-character hash becomes [entfernt].
    /// </summary>
    private static readonly (System.Text.RegularExpressions.Regex Muster, string Ersatz)[] Schwaerzung =
    [
        (new System.Text.RegularExpressions.Regex(@"(?i)\b(Bearer|ApiKey)\s+\S+"), "$1 [entfernt]"),
        (new System.Text.RegularExpressions.Regex(@"\b(vpt|vdt|vct)_[A-Za-z0-9_-]+"), "$1_[entfernt]"),
        (new System.Text.RegularExpressions.Regex(@"\d{5,20}:[A-Za-z0-9_-]{30,64}"), "[entfernt]"),
        (new System.Text.RegularExpressions.Regex(@"FGSitzung=[^;\s]+"), "FGSitzung=***"),
        (new System.Text.RegularExpressions.Regex(@"(?i)X-CSRF-Token:\s*\S+"), "X-CSRF-Token: ***"),
        (new System.Text.RegularExpressions.Regex(@"(?i)""(\w*passwor[dt]\w*|neu|alt|code|\w*token|secret|key)""\s*:\s*""[^""]*"""), "\"$1\":[entfernt]"),
        (new System.Text.RegularExpressions.Regex(@"\b[0-9A-Fa-f]{32,}\b"), "[entfernt]")
    ];
    public static string StandardOrdner => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TALTAVO-FamilyGuard", "logs");
    public ProduktLog(string ordner, string name = "cockpit",
        long maxDateiBytes = 1_048_576, int maxDateien = 5)
    {
        PrivateStoreFiles.PrepareDirectory(Path.GetFullPath(ordner));
        datei = Path.Combine(Path.GetFullPath(ordner), $"{name}.log");
        this.maxBytes = maxDateiBytes;
        // A value below 1 is raised to 1, and then rotation simply deletes the current file.
        this.maxDateien = Math.Max(1, maxDateien);
    }
    public static string Schwaerzen(string text)
    {
        foreach (var (muster, ersatz) in Schwaerzung)
            text = muster.Replace(text, ersatz);
        // Line breaks become spaces, so every entry stays on exactly one log line.
        return text.Replace('\r', ' ').Replace('\n', ' ');
    }
    public void Schreiben(string bereich, string text)
    {
        // Formatting and redaction happen outside the lock; only the size check, the rotation and
        // the append are serialized.
        string zeile = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} [{Schwaerzen(bereich)}] {Schwaerzen(text)}{Environment.NewLine}";
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(zeile);
        using (sync.EnterScope())
        {
            try
            {
                // Rotates when this line would push the file past maxBytes; for example, with the
                // limit at 1,048,576 and a file of 1,048,500 bytes, an 80-byte line rotates first.
                // A single line larger than the limit is still written to a fresh file.
                if (File.Exists(datei) && new FileInfo(datei).Length + bytes.Length > maxBytes)
                    Rotieren();
                using FileStream f = PrivateStoreFiles.OpenPrivate(datei, FileMode.OpenOrCreate);
                // OpenOrCreate starts at offset 0, so seeking to the end turns the write into an
                // append.
                f.Seek(0, SeekOrigin.End);
                f.Write(bytes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Ein nicht schreibbares Protokoll darf eine produktive Aktion nicht abbrechen.
            }
        }
    }
    /// <summary>
    /// Shifts every generation up by one; with maxDateien at 5, .4 is deleted, .3 becomes .4, .2
    /// becomes .3, .1 becomes .2, and the current file becomes .1.
    /// </summary>
    private void Rotieren()
    {
        string letzte = datei + "." + (maxDateien - 1);
        if (maxDateien == 1) { File.Delete(datei); return; }
        if (File.Exists(letzte)) File.Delete(letzte);
        for (int i = maxDateien - 2; i >= 1; i--)
            if (File.Exists($"{datei}.{i}")) File.Move($"{datei}.{i}", $"{datei}.{i + 1}");
        File.Move(datei, datei + ".1");
    }
}
