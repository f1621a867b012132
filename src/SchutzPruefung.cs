/*
 * Checks a parsed JSON status report against a fixed shape and returns either null or a short
 * reason string. Pruefen walks the top-level object and each optional section, and each section's
 * fields are handed to a small checker. Obj checks allowed and required names, while Text, Wahl,
 * Zahl, Bool, Liste and Dienst check kind, range and pattern. Each checker throws the private
 * Ungueltig with a reason, which Pruefen catches and returns. A wrong JSON kind that reaches a
 * library getter is reported as "typ".
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FenvaRix;

/// <summary>
/// Prüft die Daten, die der Schutz-Waechter als <c>schutz-status-v1.json</c> liefert.
///
/// Vertrag und Format sind festgelegt; Abweichungen werden abgewiesen.
/// Unbekannte Felder werden abgelehnt.
/// </summary>
public static partial class SchutzPruefung
{
    public const string Format = "visinvision.schutzstatus";
    public const int FormatVersion = 1;

    /// <summary>Obergrenze fuer die Groesse des Berichts in Bytes.</summary>
    public const int MaxBytes = 4096;

    /// <summary>
    /// 64 lowercase hex characters, the form AppLockerAuswertung.Sha256 produces.
    /// </summary>
    [GeneratedRegex(@"\A[0-9a-f]{64}\z")] private static partial Regex HashMuster();
    [GeneratedRegex(@"\A\d{1,4}\.\d{1,4}\.\d{1,4}\z")] private static partial Regex VersionMuster();
    /// <summary>
    /// One to three dot-separated parts, the same shape the marker pattern in AppLockerAuswertung
    /// captures.
    /// </summary>
    [GeneratedRegex(@"\A\d{1,4}(\.\d{1,4}){0,2}\z")] private static partial Regex RegelstandMuster();
    [GeneratedRegex(@"\A[a-z0-9-]{1,40}\z")] private static partial Regex QuelleMuster();
    [GeneratedRegex(@"\A[A-Za-z]{1,40}\z")] private static partial Regex WortMuster();
    /// <summary>
    /// "d_" plus 24 hex digits is exactly 26 characters, the length limit used for deviceId.
    /// </summary>
    [GeneratedRegex(@"\Ad_[0-9a-f]{24}\z")] private static partial Regex GeraetMuster();

    /// <summary>
    /// The allowed-value lists below are compared ordinally, so "enabled" or "running" are
    /// rejected.
    /// </summary>
    private static readonly string[] Modi = { "Enabled", "AuditOnly", "NotConfigured" };
    private static readonly string[] DienstStatus =
        { "Running", "Stopped", "StartPending", "StopPending", "Paused", "ContinuePending", "PausePending", "Missing" };
    private static readonly string[] Starttypen = { "Automatic", "Manual", "Disabled", "Boot", "System", "Missing" };
    private static readonly string[] BitLockerSchutz = { "On", "Off", "Unknown" };

    /// <summary>Kurznamen der AppLocker-Sammlungen.</summary>
    public static readonly string[] Sammlungen = { "exe", "msi", "script", "appx", "dll" };

    /// <summary>
    /// Uses the same pattern that each quellenFehler entry must match.
    /// </summary>
    public static bool QuelleGueltig(string s) => QuelleMuster().IsMatch(s);

    /// <summary>
    /// Gibt <c>null</c>, wenn die Daten passen, sonst einen Pruefgrund.
    /// Ist der Zeitstempel gueltig, liegt er in <paramref name="erstellt"/>.
    /// </summary>
    public static string? Pruefen(JsonElement b, out DateTimeOffset erstellt)
    {
        // If a later field fails, erstellt keeps the parsed timestamp, so callers must check the
        // return value first.
        erstellt = default;
        try
        {
            // Size is measured on the element's raw JSON text encoded as UTF-8, before any field
            // is read; 4097 bytes already fail.
            if (System.Text.Encoding.UTF8.GetByteCount(b.GetRawText()) > MaxBytes)
            {
                throw new Ungueltig("zu gross");
            }
            Obj(b, "bericht",
                new[] { "format", "formatVersion", "deviceId", "rechner", "waechterVersion",
                        "erstelltAm", "dauerMs", "applocker", "konten", "adguard", "defender",
                        "firewall", "secureBoot", "bitlocker", "sicherung", "quellenFehler" },
                new[] { "format", "formatVersion", "deviceId", "waechterVersion", "erstelltAm" });

            // A non-string format makes GetString throw InvalidOperationException, which yields
            // "typ" rather than "format".
            if (b.GetProperty("format").GetString() != Format)
            {
                throw new Ungueltig("format");
            }
            var version = b.GetProperty("formatVersion");
            // TryGetInt32 fails for 1.5 or values beyond Int32, so only the number 1 passes.
            if (version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var v) || v != FormatVersion)
            {
                throw new Ungueltig("formatVersion");
            }
            Text(b.GetProperty("deviceId"), "deviceId", 26, GeraetMuster());
            // Three parts of up to four digits are at most 14 characters, so the pattern binds
            // before the limit of 16.
            Text(b.GetProperty("waechterVersion"), "waechterVersion", 16, VersionMuster());
            var erstelltText = Text(b.GetProperty("erstelltAm"), "erstelltAm", 40, null);
            // A timestamp without an offset is taken as UTC; the text is limited to 40 characters
            // and has no pattern.
            if (!DateTimeOffset.TryParse(
                    erstelltText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
                    out erstellt))
            {
                throw new Ungueltig("erstelltAm");
            }
            if (Opt(b, "rechner") is { } rechner) { Text(rechner, "rechner", 64, null); }
            if (Opt(b, "dauerMs") is { } dauer) { Zahl(dauer, "dauerMs", 600_000); }

            if (Opt(b, "applocker") is { } applocker)
            {
                Obj(applocker, "applocker", new[] { "sammlungen", "regelstand", "policySha256", "dienst" }, Array.Empty<string>());
                if (Opt(applocker, "sammlungen") is { } sammlungen)
                {
                    // Only the known short collection names may appear; each is optional, but a
                    // present one must have modus.
                    Obj(sammlungen, "sammlungen", Sammlungen, Array.Empty<string>());
                    foreach (var name in Sammlungen)
                    {
                        if (Opt(sammlungen, name) is { } s)
                        {
                            Obj(s, name, new[] { "modus", "regeln", "marker" }, new[] { "modus" });
                            Wahl(s.GetProperty("modus"), name + ".modus", Modi);
                            // Both counts must be whole numbers from 0 to 100000, and their
                            // reasons name only the field.
                            if (Opt(s, "regeln") is { } regeln) { Zahl(regeln, "regeln", 100_000); }
                            if (Opt(s, "marker") is { } marker) { Zahl(marker, "marker", 100_000); }
                        }
                    }
                }
                if (Opt(applocker, "regelstand") is { } stand)
                {
                    // At most eight entries, matching the eight versions AppLockerAuswertung
                    // returns.
                    Liste(stand, "regelstand", 8, RegelstandMuster());
                }
                if (Opt(applocker, "policySha256") is { } hash)
                {
                    Text(hash, "policySha256", 64, HashMuster());
                }
                if (Opt(applocker, "dienst") is { } dienst)
                {
                    Dienst(dienst, "applocker.dienst");
                }
            }
            if (Opt(b, "konten") is { } konten)
            {
                Obj(konten, "konten", new[] { "kindIstAdmin", "adminAnzahl" }, Array.Empty<string>());
                if (Opt(konten, "kindIstAdmin") is { } kind) { Bool(kind, "kindIstAdmin"); }
                // adminAnzahl must be a whole number from 0 to 1000.
                if (Opt(konten, "adminAnzahl") is { } anzahl) { Zahl(anzahl, "adminAnzahl", 1000); }
            }
            if (Opt(b, "adguard") is { } adguard)
            {
                Obj(adguard, "adguard", new[] { "dienst" }, Array.Empty<string>());
                if (Opt(adguard, "dienst") is { } dienst) { Dienst(dienst, "adguard.dienst"); }
            }
            if (Opt(b, "defender") is { } defender)
            {
                Obj(defender, "defender", new[] { "echtzeit", "manipulationsschutz" }, Array.Empty<string>());
                foreach (var n in new[] { "echtzeit", "manipulationsschutz" })
                {
                    if (Opt(defender, n) is { } wert) { Bool(wert, n); }
                }
            }
            if (Opt(b, "firewall") is { } firewall)
            {
                Obj(firewall, "firewall", new[] { "domain", "private", "public" }, Array.Empty<string>());
                foreach (var n in new[] { "domain", "private", "public" })
                {
                    if (Opt(firewall, n) is { } wert) { Bool(wert, n); }
                }
            }
            if (Opt(b, "secureBoot") is { } secureboot) { Bool(secureboot, "secureBoot"); }
            if (Opt(b, "bitlocker") is { } bitlocker)
            {
                Obj(bitlocker, "bitlocker", new[] { "schutz", "volume" }, Array.Empty<string>());
                if (Opt(bitlocker, "schutz") is { } schutz) { Wahl(schutz, "bitlocker.schutz", BitLockerSchutz); }
                // volume may hold only ASCII letters, 1 to 40 of them.
                if (Opt(bitlocker, "volume") is { } volume) { Text(volume, "bitlocker.volume", 40, WortMuster()); }
            }
            if (Opt(b, "sicherung") is { } sicherung)
            {
                Obj(sicherung, "sicherung",
                    new[] { "vorhanden", "ankerOk", "version", "zeit" }, Array.Empty<string>());
                if (Opt(sicherung, "vorhanden") is { } vorhanden) { Bool(vorhanden, "vorhanden"); }
                if (Opt(sicherung, "ankerOk") is { } anker) { Bool(anker, "ankerOk"); }
                // sicherung.version takes the regelstand shape, while zeit is free text and is not
                // parsed as a date.
                if (Opt(sicherung, "version") is { } sicherungVersion) { Text(sicherungVersion, "sicherung.version", 16, RegelstandMuster()); }
                if (Opt(sicherung, "zeit") is { } zeit) { Text(zeit, "sicherung.zeit", 40, null); }
            }
            if (Opt(b, "quellenFehler") is { } fehler)
            {
                // Up to 16 entries, each lowercase letters, digits or hyphens.
                Liste(fehler, "quellenFehler", 16, QuelleMuster());
            }
            return null;
        }
        catch (Ungueltig u)
        {
            return u.Message;
        }
        catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or FormatException)
        {
            return "typ";
        }
    }

    /// <summary>
    /// An absent field and an explicit JSON null are both treated as missing, so optional fields
    /// may be null.
    /// </summary>
    private static JsonElement? Opt(JsonElement o, string name) =>
        o.TryGetProperty(name, out var e) && e.ValueKind != JsonValueKind.Null ? e : null;

    /// <summary>
    /// Unknown names are rejected before required ones are checked; a required field must be
    /// present and not null.
    /// </summary>
    private static void Obj(JsonElement e, string was, string[] erlaubt, string[] pflicht)
    {
        if (e.ValueKind != JsonValueKind.Object)
        {
            throw new Ungueltig(was + ": kein Objekt");
        }
        foreach (var eigen in e.EnumerateObject())
        {
            if (!erlaubt.Contains(eigen.Name, StringComparer.Ordinal))
            {
                throw new Ungueltig(was + ": unbekanntes Feld");
            }
        }
        foreach (var name in pflicht)
        {
            if (!e.TryGetProperty(name, out var wert) || wert.ValueKind == JsonValueKind.Null)
            {
                throw new Ungueltig(was + ": " + name + " fehlt");
            }
        }
    }

    /// <summary>
    /// A string fails if it is empty, longer than max UTF-16 chars, holds any control character
    /// such as a tab or newline, or misses the pattern.
    /// </summary>
    private static string Text(JsonElement e, string was, int max, Regex? muster)
    {
        if (e.ValueKind != JsonValueKind.String)
        {
            throw new Ungueltig(was);
        }
        var s = e.GetString()!;
        if (s.Length == 0 || s.Length > max || s.Any(char.IsControl)
            || (muster != null && !muster.IsMatch(s)))
        {
            throw new Ungueltig(was);
        }
        return s;
    }

    private static void Wahl(JsonElement e, string was, string[] werte)
    {
        if (e.ValueKind != JsonValueKind.String || !werte.Contains(e.GetString(), StringComparer.Ordinal))
        {
            throw new Ungueltig(was);
        }
    }

    private static void Zahl(JsonElement e, string was, long max)
    {
        // Fractions, negatives and values beyond Int64 fail; with max 1000, 0 and 1000 pass but
        // 1001 does not.
        if (e.ValueKind != JsonValueKind.Number || !e.TryGetInt64(out var z) || z < 0 || z > max)
        {
            throw new Ungueltig(was);
        }
    }

    private static void Bool(JsonElement e, string was)
    {
        if (e.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new Ungueltig(was);
        }
    }

    private static void Liste(JsonElement e, string was, int max, Regex muster)
    {
        // The entry count is checked before the entries, and each entry is a non-empty string of
        // at most 40 characters that matches the pattern.
        if (e.ValueKind != JsonValueKind.Array || e.GetArrayLength() > max)
        {
            throw new Ungueltig(was);
        }
        foreach (var eintrag in e.EnumerateArray())
        {
            Text(eintrag, was, 40, muster);
        }
    }

    private static void Dienst(JsonElement e, string was)
    {
        // status is required and starttyp is optional, and both must be exact members of their
        // lists.
        Obj(e, was, new[] { "status", "starttyp" }, new[] { "status" });
        Wahl(e.GetProperty("status"), was + ".status", DienstStatus);
        if (Opt(e, "starttyp") is { } s)
        {
            Wahl(s, was + ".starttyp", Starttypen);
        }
    }

    /// <summary>
    /// Its message is the reason Pruefen returns.
    /// </summary>
    private sealed class Ungueltig : Exception
    {
        public Ungueltig(string grund) : base(grund) { }
    }
}
