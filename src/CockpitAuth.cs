/*
 * Keeps the cockpit's accounts in an encrypted JSON file, checks passwords against salted
 * PBKDF2-SHA256 hashes, and holds login sessions in memory, keyed by a hash of a random cookie
 * token. The constructor loads the file, falling back to a restored backup when a backup store is
 * given, and writes a one-time setup code while there are no accounts. Map registers the login,
 * setup, logout, password and account endpoints. Erzwingen adds middleware that looks up each
 * routed request in a role table, resolves the session cookie, checks the CSRF header on writes
 * and stores the session in HttpContext.Items, which the password and account handlers read back.
 * Account data is shared under one lock and the failed-login brake under a second one.
 */
using System.Collections.Concurrent;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace FenvaRix;

/// <summary>
/// Cockpit-Zugang im Haushalt-Kontenstil: Konten (admin / superadmin), Ersteinrichtung mit
/// Einrichtungscode, serverseitige Sitzungen mit HttpOnly-Keks, Doppel-Token-CSRF, feste
/// Rollengrenzen je Route. Passwoerter nur als PBKDF2-SHA256 (zufaelliger Salt) + Zufallstoken mit
/// SHA256-Vergleich; Kontendatei mit atomarem Austausch, menschenlesbarer Log ohne Geheimnisse.
/// </summary>
public sealed partial class CockpitAuth
{
    /// <summary>
    /// Name of the cookie that holds the raw session token; the server keeps only the SHA-256 hex
    /// of that token as a dictionary key.
    /// </summary>
    public const string CookieName = "FGSitzung";
    /// <summary>
    /// Length bounds for new passwords, checked by PasswortFehler; Pruefen also returns false for
    /// anything longer than PasswortMax before any hashing is done.
    /// </summary>
    public const int PasswortMin = 12;
    public const int PasswortMax = 128;
    /// <summary>
    /// Iteration count for newly hashed passwords when the constructor gets no override.
    /// </summary>
    internal const int Pbkdf2Iterationen = 600_000;
    /// <summary>
    /// Lowest iteration count the constructor accepts. Ergebnis and Aufraeumen also use this value,
    /// 1000, as the size limit for the failed-attempt table.
    /// </summary>
    internal const int TestIterationenMin = 1000; // nur fuer Automatiktests, Werte sichtbar niedrig
    /// <summary>
    /// Lowest iteration count a stored account may carry when running with the default setting;
    /// Pruefe rejects files whose accounts have fewer.
    /// </summary>
    const int ProduktIterationenMin = 100_000;    // NIST SP 800-132 fuer PBKDF2-SHA256
    /// <summary>
    /// Sessions end after 30 minutes without a request or 12 hours after creation, whichever comes
    /// first; a lockout is never longer than 15 minutes.
    /// </summary>
    static readonly TimeSpan Leerlauf = TimeSpan.FromMinutes(30);
    static readonly TimeSpan Hoechstdauer = TimeSpan.FromHours(12);
    static readonly TimeSpan SperreMax = TimeSpan.FromMinutes(15);
    /// <summary>
    /// The only roles accepted in the file, in Anlegen and in role changes.
    /// </summary>
    static readonly string[] Rollen = ["admin", "superadmin"];
    /// <summary>
    /// Created once per process; the dummy hash for unknown names uses it so that it costs as much
    /// as a real check.
    /// </summary>
    static readonly byte[] DummySalt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
    readonly string ordner;
    readonly string datei;
    readonly TimeProvider uhr;
    readonly DatenSicherung? sicherung;
    readonly Action<string>? warnung;
    readonly ProduktLog? log;
    /// <summary>
    /// Iterations used for new hashes; minIterationen is the lower limit for accounts read from
    /// disk.
    /// </summary>
    readonly int iterationen;
    readonly int minIterationen;

    /// <summary>
    /// Writes under the category "auth"; does nothing when no log was given.
    /// </summary>
    internal void Protokoll(string text) => log?.Schreiben("auth", text);

    /// <summary>
    /// Guards the account list and every read or write of the account file.
    /// </summary>
    readonly Lock sync = new();
    /// <summary>
    /// Laden and Speichern replace this list as a whole rather than editing it, and Liste hands out
    /// a copy.
    /// </summary>
    List<CockpitKonto> konten = [];
    /// <summary>
    /// Keyed by the SHA-256 hex of the token, so the in-memory table never holds the cookie value
    /// itself.
    /// </summary>
    readonly ConcurrentDictionary<string, Sitzung> sitzungen = new(StringComparer.Ordinal);
    /// <summary>
    /// Separate lock for the brake state, so that brake checks do not wait on account file I/O
    /// under sync.
    /// </summary>
    readonly Lock bremseSync = new();
    /// <summary>
    /// Per name: failure count, time of the last failure and end of the lockout. Keys ignore case,
    /// so "Anna" and "anna" share one entry.
    /// </summary>
    readonly Dictionary<string, (int Fehler, DateTimeOffset Zuletzt, DateTimeOffset Sperre)> fehlversuche =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Times of failed logins and unnamed setup attempts; Bremse drops entries older than one
    /// minute and throttles globally from 20 entries.
    /// </summary>
    readonly Queue<DateTimeOffset> versuche = new();

    /// <summary>
    /// Throws InvalidDataException when the folder is not private or the file cannot be read and no
    /// backup restores it.
    /// </summary>
    public CockpitAuth(string ordner, TimeProvider? uhr = null, DatenSicherung? sicherung = null,
        Action<string>? warnen = null, ProduktLog? log = null, int? iterationen = null)
    {
        // A null argument does not match the pattern, so only explicit values below 1000 are
        // rejected; 999 throws, 1000 passes.
        if (iterationen is < TestIterationenMin)
            throw new ArgumentOutOfRangeException(nameof(iterationen));
        // Example: iterationen 2000 hashes new passwords with 2000 rounds and accepts stored
        // accounts down to 1000; no argument means 600,000 and a floor of 100,000.
        this.iterationen = iterationen ?? Pbkdf2Iterationen; // 600.000 fuer echte Konten, Tests duerfen niedriger
        minIterationen = iterationen is null ? ProduktIterationenMin : TestIterationenMin;
        this.sicherung = sicherung;
        this.warnung = warnen;
        this.log = log;
        // An absolute path, so the file paths combined from it below stay fixed even if the
        // working directory changes.
        this.ordner = Path.GetFullPath(ordner);
        this.uhr = uhr ?? TimeProvider.System;
        datei = Path.Combine(this.ordner, "konten.dat");
        EinrichtungscodePfad = Path.Combine(this.ordner, "einrichtungscode.txt");
        // A failed privacy check becomes InvalidDataException, the same type callers see for a
        // damaged account file.
        try { PrivateStoreFiles.PrepareDirectory(this.ordner); }
        catch (InvalidOperationException) { throw new InvalidDataException("Kontenordner ist nicht privat (nur das eigene Windows-Konto darf Zugriff haben)."); }
        // Held for the rest of the constructor, so loading and writing the setup code happen as
        // one step.
        using var guard = sync.EnterScope();
        // On a damaged file, the filter asks the backup store to restore it and passes Pruefe as
        // the test for each candidate. Only when it reports success is the file loaded again;
        // otherwise the original exception propagates.
        try { Laden(); }
        catch (InvalidDataException) when (sicherung is not null && File.Exists(datei)
            && sicherung.Wiederherstellen(datei, b => { try { Pruefe(b, minIterationen); return true; } catch (InvalidDataException) { return false; } }, warnung))
        { Laden(); }
        // The setup code is written only while there are no accounts and no code file; CreateNew
        // throws if the file was created meanwhile, so an existing code is never overwritten.
        if (konten.Count == 0 && !File.Exists(EinrichtungscodePfad))
        {
            using var s = PrivateStoreFiles.OpenPrivate(EinrichtungscodePfad, FileMode.CreateNew);
            // 16 random bytes give 32 upper-case hex characters; Einrichten upper-cases the
            // entered code before comparing.
            var code = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
            s.Write(Encoding.ASCII.GetBytes(code + Environment.NewLine));
            // Flushed to disk so the code shown to the user is really stored before setup can
            // begin.
            s.Flush(flushToDisk: true);
        }
    }

    /// <summary>
    /// Default folder for the account file and setup code, under the user's local application data.
    /// </summary>
    public static string StandardOrdner => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALTAVO-FamilyGuard", "cockpit");
    public string EinrichtungscodePfad { get; }
    public string KontenDatei => datei;

    /// <summary>
    /// Sets konten from disk: a missing file means no accounts. Every read or format error becomes
    /// InvalidDataException that names only the exception type.
    /// </summary>
    void Laden()
    {
        // Runs before the existence check, so a link at that path is handled by NoLinks even if
        // its target is missing.
        PrivateStoreFiles.NoLinks(datei);
        if (!File.Exists(datei)) { konten = []; return; }
        try
        {
            PrivateStoreFiles.CheckPrivate(datei);
            konten = Pruefe(File.ReadAllBytes(datei), minIterationen);
        }
        catch (Exception e) when (e is JsonException or FormatException or System.Security.Cryptography.CryptographicException or InvalidOperationException or IOException)
        { throw new InvalidDataException("Kontendatei nicht lesbar oder manipuliert: " + e.GetType().Name); }
    }

    /// <summary>
    /// Decrypts and checks an account file: schema 1, known roles, unique valid names, salt (16
    /// bytes) and hash (32 bytes) in Base64 and at least minIterationen. Anything else, decryption
    /// and JSON errors included, is an InvalidDataException.
    /// </summary>
    static List<CockpitKonto> Pruefe(byte[] geschuetzt, int minIterationen)
    {
        // Starts empty so that the finally block can zero it even when decryption throws before
        // assigning.
        byte[] klar = [];
        CockpitKontenDatei? d;
        try
        {
            klar = Schutz.Entschluesseln(geschuetzt);
            d = JsonSerializer.Deserialize(klar, CockpitAuthJson.Default.CockpitKontenDatei);
        }
        catch (Exception e) when (e is JsonException or System.Security.Cryptography.CryptographicException)
        { throw new InvalidDataException("Kontendatei nicht lesbar oder manipuliert: " + e.GetType().Name); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(klar); }
        // Anything but schema 1 with a non-null account list is rejected.
        if (d is not { Schema: 1, Konten: { } liste }) throw new InvalidDataException("Unbekanntes Kontenformat.");
        // Duplicates are found ignoring case, matching how Finden and NameFehler compare names.
        var namen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each account needs a name matching the name pattern, a unique name, a known role, enough
        // iterations, a 16-byte salt and a 32-byte hash; the first failing account rejects the
        // whole file.
        foreach (var k in liste)
            if (k?.Name is null || !NameMuster().IsMatch(k.Name) || !namen.Add(k.Name) || !Rollen.Contains(k.Rolle)
                || k.Iterationen < minIterationen || !Base64(k.Salt, 16) || !Base64(k.Hash, 32))
                throw new InvalidDataException("Kontendatei enthaelt ein ungueltiges Konto.");
        return liste;

        // Decodes into a buffer one byte larger than expected, so a value of the right length
        // gives n == laenge while a longer one gives a larger n or fails to decode. Example: a
        // 24-character Base64 salt decodes to 16 bytes and passes.
        static bool Base64(string? t, int laenge)
        {
            var b = new byte[laenge + 1];
            return t is not null && Convert.TryFromBase64String(t, b, out var n) && n == laenge;
        }
    }

    /// <summary>
    /// Reloads when a file exists or accounts are held in memory; if the file was removed
    /// meanwhile, Laden empties the list. With neither, nothing is read.
    /// </summary>
    void Aktualisieren() { if (File.Exists(datei) || konten.Count > 0) Laden(); }

    /// <summary>
    /// Saves by writing an encrypted temporary file in the same folder, flushing it and moving it
    /// over the account file. konten changes only after the move succeeds, so a failed save leaves
    /// memory and disk as they were.
    /// </summary>
    void Speichern(List<CockpitKonto> neu)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new CockpitKontenDatei(1, neu), CockpitAuthJson.Default.CockpitKontenDatei);
        // A fresh random name per save, so a leftover file from an earlier run cannot collide with
        // CreateNew.
        var tempPfad = Path.Combine(ordner, "konten-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var s = PrivateStoreFiles.OpenPrivate(tempPfad, FileMode.CreateNew))
            {
                s.Write(Schutz.Schuetzen(bytes));
                s.Flush(flushToDisk: true);
            }
            PrivateStoreFiles.ReplaceByMove(tempPfad, datei);
        }
        finally
        {
            // The plaintext JSON is zeroed, and the temporary file deleted if it was not moved,
            // whether or not the save succeeded.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
            if (File.Exists(tempPfad)) File.Delete(tempPfad);
        }
        konten = neu;
    }

    /// <summary>
    /// Every call draws a new salt, so a password change also replaces the salt, and the account
    /// takes the current iteration setting.
    /// </summary>
    CockpitKonto NeuesKonto(string name, string rolle, string passwort)
    {
        var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        return new CockpitKonto(name, rolle, Convert.ToBase64String(salt), Convert.ToBase64String(Hash(passwort, salt, iterationen)), iterationen);
    }

    /// <summary>
    /// 32 bytes of output, the hash length Pruefe requires.
    /// </summary>
    static byte[] Hash(string passwort, byte[] salt, int iterationen) =>
        System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passwort), salt, iterationen,
        System.Security.Cryptography.HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// Returns null for a valid password, otherwise the message; null input also gets the message.
    /// Example: 11 characters fail, 12 to 128 pass.
    /// </summary>
    static string? PasswortFehler(string? p) => p is { Length: >= PasswortMin and <= PasswortMax }
        ? null : $"Passwort muss {PasswortMin} bis {PasswortMax} Zeichen haben.";
    /// <summary>
    /// Checks the pattern first, then uniqueness against the loaded accounts ignoring case; returns
    /// null when the name is free.
    /// </summary>
    string? NameFehler(string? n) => n is not null && NameMuster().IsMatch(n)
        ? (konten.Any(k => string.Equals(k.Name, n, StringComparison.OrdinalIgnoreCase)) ? "Dieser Name ist bereits vergeben." : null)
        : "Name: 1-40 Zeichen (Buchstaben, Ziffern, Leerzeichen, . _ -).";

    /// <summary>
    /// First character a letter or digit, then up to 39 letters, digits, spaces, dots, underscores
    /// or hyphens; \z also refuses a trailing newline. Example: "Anna B." passes, " Anna" fails.
    /// </summary>
    [GeneratedRegex(@"^[\p{L}\p{N}][\p{L}\p{N} ._-]{0,39}\z")]
    private static partial Regex NameMuster();

    /// <summary>
    /// Case-insensitive lookup; callers must hold sync.
    /// </summary>
    CockpitKonto? Finden(string name) => konten.FirstOrDefault(k => string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Reloads from disk, so an account file replaced from outside is seen on the next call.
    /// </summary>
    public bool Eingerichtet { get { using var g = sync.EnterScope(); Aktualisieren(); return konten.Count > 0; } }
    public string? Rolle(string name) { using var g = sync.EnterScope(); Aktualisieren(); return Finden(name)?.Rolle; }
    /// <summary>
    /// Reads the loaded list without reloading from disk.
    /// </summary>
    internal int? Iterationen(string name) { using var g = sync.EnterScope(); return Finden(name)?.Iterationen; }
    internal IReadOnlyList<(string Name, string Rolle)> Liste() { using var g = sync.EnterScope(); Aktualisieren(); return konten.Select(k => (k.Name, k.Rolle)).ToList(); }

    /// <summary>
    /// Prueft ein Passwort. Unbekannter Name: scheiterte nur der Hash, entstuende ein Zeitunterschied,
    /// den ein Netzbeobachter gegen Rate-Limits nutzt; deshalb wird mit einem Zufalls-Salt dieselbe
    /// Menge Hash-Arbeit geleistet wie bei einem echten Konto.
    /// </summary>
    public bool Pruefen(string name, string passwort)
    {
        CockpitKonto? k;
        // The lock covers only the lookup; the costly hashing below runs outside it, so logins
        // checked at the same time do not wait on each other.
        using (sync.EnterScope()) { Aktualisieren(); k = Finden(name); }
        if (passwort is null || passwort.Length > PasswortMax) return false;
        // Unknown name: hashes once with the process dummy salt and the current iteration count,
        // then returns false.
        if (k is null) { Hash(passwort, DummySalt, iterationen); return false; }
        // Uses the account's own stored iteration count; FixedTimeEquals compares the 32-byte
        // hashes without stopping at the first difference.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Hash(passwort, Convert.FromBase64String(k.Salt), k.Iterationen), Convert.FromBase64String(k.Hash));
    }

    /// <summary>Erstes Konto (Superadmin) mit dem Einrichtungscode; danach gesperrt.</summary>
    public string? Einrichten(string? code, string? name, string? passwort)
    {
        // Returns null on success or a message; the whole check-and-save runs under sync, so two
        // setup requests cannot both create a first account.
        using var g = sync.EnterScope();
        Aktualisieren();
        if (konten.Count > 0) return "Bereits eingerichtet.";
        string erwartet;
        // Any read error of the code file, including a missing file, ends setup with a message.
        try { erwartet = File.ReadAllText(EinrichtungscodePfad).Trim(); }
        catch (IOException) { return "Kein Einrichtungscode vorhanden."; }
        // The entered code is trimmed and upper-cased, so lower-case or padded input matches;
        // inputs over 64 characters are refused, and FixedTimeEquals returns false for differing
        // lengths.
        if (code is null || code.Length > 64 || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(code.Trim().ToUpperInvariant()), Encoding.ASCII.GetBytes(erwartet)))
            return "Einrichtungscode falsch.";
        var fehler = NameFehler(name) ?? PasswortFehler(passwort);
        if (fehler is not null) return fehler;
        // The first account is always a superadmin.
        Speichern([NeuesKonto(name!, "superadmin", passwort!)]);
        // Deleted only after the account is saved; a failed save leaves the code for another
        // attempt.
        File.Delete(EinrichtungscodePfad);
        return null;
    }

    /// <summary>
    /// Returns null on success or a message; only works after setup and below the account limit.
    /// </summary>
    public string? Anlegen(string? name, string? rolle, string? passwort)
    {
        using var g = sync.EnterScope();
        Aktualisieren();
        if (konten.Count == 0) return "Zuerst die Ersteinrichtung abschliessen.";
        // With 50 accounts stored, the 51st is refused before the role, name and password are
        // checked.
        if (konten.Count >= MaxKonten) return TextZuvieleKonten;
        if (rolle is null || !Rollen.Contains(rolle)) return "Rolle muss admin oder superadmin sein.";
        var fehler = NameFehler(name) ?? PasswortFehler(passwort);
        if (fehler is not null) return fehler;
        Speichern([.. konten, NeuesKonto(name!, rolle, passwort!)]);
        return null;
    }

    /// <summary>
    /// Upper limit on stored accounts, checked in Anlegen.
    /// </summary>
    public const int MaxKonten = 50; // Hoechstzahl zugelassener Konten
    public static readonly string TextZuvieleKonten =
        $"Es sind schon {MaxKonten} Konten angelegt (Hoechstzahl). Bitte zuerst ein nicht mehr benoetigtes Konto loeschen.";

    /// <summary>loeschen | rolle | passwort</summary>
    internal (int Code, string? Fehler) Aendern(string aktion, string name, string? rolle, string? passwort)
    {
        using var g = sync.EnterScope();
        Aktualisieren();
        var k = Finden(name);
        if (k is null) return (404, "Konto unbekannt.");
        List<CockpitKonto> neu;
        switch (aktion)
        {
            case "loeschen":
                // Example: with one superadmin, deleting it gives 409; with two, one of them may
                // go.
                if (k.Rolle == "superadmin" && konten.Count(x => x.Rolle == "superadmin") == 1)
                    return (409, "Der letzte Superadmin kann nicht geloescht werden.");
                // Compares by reference to the found record, so only that entry is removed.
                neu = konten.Where(x => x != k).ToList();
                break;
            case "rolle":
                if (rolle is null || !Rollen.Contains(rolle)) return (400, "Rolle muss admin oder superadmin sein.");
                if (k.Rolle == "superadmin" && rolle != "superadmin"
                    && konten.Count(x => x.Rolle == "superadmin") == 1)
                    return (409, "Der letzte Superadmin bleibt Superadmin.");
                // The record copy changes only the role; name, salt and hash stay.
                neu = konten.Select(x => x == k ? x with { Rolle = rolle } : x).ToList();
                break;
            case "passwort":
                var fehlerPw = PasswortFehler(passwort);
                if (fehlerPw is not null) return (400, fehlerPw);
                // Keeps name and role and gets a fresh salt and hash.
                var neuesKonto = NeuesKonto(k.Name, k.Rolle, passwort!);
                neu = konten.Select(x => x == k ? neuesKonto : x).ToList();
                break;
            default:
                return (400, "Unbekannte Aktion.");
        }
        Speichern(neu);
        // Runs after a successful save only, so a failed save keeps existing sessions.
        SitzungenWiderrufen(k.Name);
        return (204, null);
    }

    // ---- Sitzungen ----
    internal sealed class Sitzung
    {
        public Sitzung(string name, string rolle, string csrf, DateTimeOffset erstellt)
        { Name = name; Rolle = rolle; Csrf = csrf; Erstellt = erstellt; Zuletzt = erstellt; }
        public string Name { get; }
        public string Rolle { get; }
        public string Csrf { get; }
        public DateTimeOffset Erstellt { get; }
        /// <summary>
        /// Set to the time of each successful Aufloesen, which is what the idle timeout measures.
        /// </summary>
        public DateTimeOffset Zuletzt { get; set; }
    }

    /// <summary>
    /// Both creation and lookup key the dictionary through this hash.
    /// </summary>
    static string Schluessel(string token) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>
    /// The caller must have confirmed that the account exists. The stored name takes the account's
    /// own spelling, and both the token and the CSRF value are 32 random bytes written as 64 hex
    /// characters.
    /// </summary>
    internal (string Token, Sitzung Sitzung) SitzungErzeugen(string name)
    {
        string konto;
        string rolle;
        // Copies name and role under the lock; the session keeps this role until Aufloesen sees a
        // different one.
        using (sync.EnterScope()) { var k = Finden(name)!; konto = k.Name; rolle = k.Rolle; }
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        var csrf = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        var s = new Sitzung(konto, rolle, csrf, uhr.GetUtcNow());
        sitzungen[Schluessel(token)] = s;
        return (token, s);
    }

    /// <summary>
    /// Returns null for a missing or malformed token, an unknown session, an expired one or one
    /// whose account role changed. Expired sessions are removed.
    /// </summary>
    internal Sitzung? Aufloesen(string? token)
    {
        // Tokens from SitzungErzeugen are always 64 characters; any other length is refused
        // without hashing.
        if (token is null || token.Length != 64) return null;
        var k = Schluessel(token);
        if (!sitzungen.TryGetValue(k, out var s)) return null;
        var jetzt = uhr.GetUtcNow();
        // Example: created 08:00, last used 08:10, request at 08:45: 35 minutes idle exceeds 30,
        // so the session is removed. Rolle reloads the file, so a deleted account or a changed
        // role also ends it here.
        if (jetzt - s.Zuletzt > Leerlauf || jetzt - s.Erstellt > Hoechstdauer || Rolle(s.Name) != s.Rolle)
        { sitzungen.TryRemove(k, out _); return null; }
        // Each accepted request pushes the idle deadline forward; the 12-hour limit from Erstellt
        // stays.
        s.Zuletzt = jetzt;
        return s;
    }

    /// <summary>
    /// Removes the session if it exists; unknown tokens and null are ignored.
    /// </summary>
    internal void Abmelden(string? token) { if (token is not null) sitzungen.TryRemove(Schluessel(token), out _); }

    /// <summary>
    /// Ends every session of the name, ignoring case; ConcurrentDictionary allows removal while
    /// enumerating.
    /// </summary>
    void SitzungenWiderrufen(string name)
    {
        foreach (var (k, s) in sitzungen)
            if (string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                sitzungen.TryRemove(k, out _);
    }

    // ---- Fehlversuchs-Bremse ----
    internal int FehlversuchEintraege { get { using var g = bremseSync.EnterScope(); return fehlversuche.Count; } }
    /// <summary>
    /// Returns the seconds to wait or null. The check for a known name runs before taking
    /// bremseSync, because Rolle takes the account lock and reads the file.
    /// </summary>
    internal int? Bremse(string? name)
    {
        var bekannt = name is not null && Rolle(name) is not null;
        using (bremseSync.EnterScope())
        {
        var jetzt = uhr.GetUtcNow();
        while (versuche.TryPeek(out var alt) && jetzt - alt >= TimeSpan.FromMinutes(1)) versuche.Dequeue();
        var frisch = name is not null && fehlversuche.TryGetValue(name, out var gefundener)
            && jetzt - gefundener.Zuletzt < TimeSpan.FromMinutes(1);
        // A locked name gets the remaining lock time rounded up. Example: 2.3 s left gives 3.
        if (name is not null && fehlversuche.TryGetValue(name, out var eintrag) && eintrag.Sperre > jetzt)
            return (int)Math.Ceiling((eintrag.Sperre - jetzt).TotalSeconds);
        // With 20 or more events in the last minute, unknown names and names that failed within
        // the last minute wait 60 s; known names without a recent failure still get through.
        if (versuche.Count >= 20 && (!bekannt || frisch)) return 60;
        // A call without a name, the setup endpoint, counts as an attempt in the global queue.
        if (name is null) versuche.Enqueue(jetzt);
        return null;
        }
    }
    /// <summary>
    /// Records the outcome of a check: success clears the name's entry, failure counts toward the
    /// global queue and the name's lockout.
    /// </summary>
    internal void Ergebnis(string name, bool erfolg)
    {
        using var g = bremseSync.EnterScope();
        var jetzt = uhr.GetUtcNow();
        if (erfolg) { fehlversuche.Remove(name); return; }
        versuche.Enqueue(jetzt);
        // The count continues only if the last failure is less than 15 minutes old; otherwise it
        // restarts at zero.
        var (f, _, _) = fehlversuche.TryGetValue(name, out var e) && jetzt - e.Zuletzt < SperreMax ? e : (0, jetzt, jetzt);
        var n = f + 1;
        // Lockout starts with the fifth failure at 2^n seconds, capped at 900: n=5 gives 32 s, n=6
        // gives 64 s, n=10 gives 1024, capped to 900.
        var sperre = n >= 5 ? TimeSpan.FromSeconds(Math.Min(SperreMax.TotalSeconds, Math.Pow(2, n))) : TimeSpan.Zero;
        // Cleanup only runs once the table holds more than 1000 names.
        if (fehlversuche.Count > TestIterationenMin) Aufraeumen(jetzt);
        fehlversuche[name] = (n, jetzt, jetzt + sperre);
    }

    /// <summary>
    /// First removes entries that are not locked and whose last failure is 15 minutes old. If more
    /// than 1000 remain, it removes unlocked entries, oldest failure first, down to 1000; locked
    /// entries are never removed here.
    /// </summary>
    void Aufraeumen(DateTimeOffset jetzt)
    {
        // ToList takes a snapshot, since the dictionary cannot change while it is enumerated
        // directly.
        foreach (var (k, (_, z, sp)) in fehlversuche.ToList())
            if (sp <= jetzt && jetzt - z >= SperreMax) fehlversuche.Remove(k);
        if (fehlversuche.Count <= TestIterationenMin) return;
        foreach (var (k, _) in fehlversuche.Where(x => x.Value.Sperre <= jetzt).OrderBy(x => x.Value.Zuletzt)
            .Take(fehlversuche.Count - TestIterationenMin).ToList()) fehlversuche.Remove(k);
    }

    /// <summary>
    /// Every error answer is JSON of the form {"fehler": text} with the given status.
    /// </summary>
    static IResult Fehler(int code, string text) => Results.Json(new { fehler = text }, statusCode: code);

    /// <summary>
    /// Built from the request's Host header; the login and setup endpoints compare it with the
    /// Origin header.
    /// </summary>
    static string EigenerUrsprung(HttpContext ctx) => "http://" + ctx.Request.Host.Value;
    /// <summary>
    /// Logout and password change pass the same options when deleting the cookie, so path and flags
    /// match the cookie that was set.
    /// </summary>
    static CookieOptions Keks() => new() { Path = "/", HttpOnly = true, SameSite = SameSiteMode.Strict, Secure = false, IsEssential = true };

    /// <summary>
    /// Set by the middleware in Erzwingen; null when no session was stored for this request.
    /// </summary>
    internal static Sitzung? AktuelleSitzung(HttpContext ctx) => ctx.Items[typeof(Sitzung)] as Sitzung;

    /// <summary>Erzwingt Anmeldung und Rolle je Route (Tabelle). Alles ausser der Tabelle und der
    /// erlaubten oeffentlichen Routen ist fuer alle angemeldeten Rollen freigegeben.</summary>
    public void Erzwingen(WebApplication app)
    {
        // UseRouting comes first so that GetEndpoint below already returns the matched endpoint.
        app.UseRouting();
        app.Use(async (ctx, next) =>
        {
            // The raw route template, such as a pattern with parameters, is the table key, not the
            // concrete path.
            var weg = (ctx.GetEndpoint() as RouteEndpoint)?.RoutePattern.RawText ?? "";
            RoutenRolle rolle;
            if (ctx.GetEndpoint() is RouteEndpoint)
            {
                // A routed endpoint missing from the table gets 403, so a route added without a
                // table entry cannot be reached.
                if (!CockpitRouten.Tabelle.TryGetValue(CockpitRouten.Schluessel(ctx.Request.Method, weg), out rolle))
                { await Fehler(403, "Diese Route ist nicht freigegeben.").ExecuteAsync(ctx); return; }
            }
            else rolle = RoutenRolle.Admin; // gibt es gar keine Route, liefert sie einfach 404
            // Public routes skip session and CSRF checks entirely.
            if (rolle == RoutenRolle.Oeffentlich) { await next(); return; }
            if (rolle == RoutenRolle.Agent)
            {
                // This middleware checks only that the header starts with "Bearer " and is at
                // least 16 characters long, then passes the request on.
                var kopf = ctx.Request.Headers.Authorization.ToString();
                if (!kopf.StartsWith("Bearer ", StringComparison.Ordinal) || kopf.Length < 16)
                { await Fehler(401, "Agententoken erforderlich.").ExecuteAsync(ctx); return; }
                await next(); return;
            }
            // Requests with no routed endpoint are handled as Admin, so they also need a session.
            var s = Aufloesen(ctx.Request.Cookies[CookieName]);
            if (s is null)
            {
                // HTML-Seiten des Cockpits leiten zur Anmeldung weiter; alles andere bekommt 401
                var seite = ctx.Request.Path.Value ?? "";
                // Browser page requests for the listed cockpit pages are sent to the login page;
                // API calls and other methods get 401 JSON.
                if (HttpMethods.IsGet(ctx.Request.Method) && (seite is "/" or "/konten" || seite == "/mehr" || seite.StartsWith("/mehr/", StringComparison.Ordinal) || seite is "/adguard" or "/action1" or "/superadmin" or "/benachrichtigungen"))
                { ctx.Response.Redirect("/login"); return; }
                await Fehler(401, "Anmeldung erforderlich.").ExecuteAsync(ctx); return;
            }
            // Admin routes accept both roles; Superadmin routes only superadmin sessions.
            if (rolle == RoutenRolle.Superadmin && s.Rolle != "superadmin")
            { await Fehler(403, "Nur Superadmin.").ExecuteAsync(ctx); return; }
            // Every method except GET and HEAD must send the session's CSRF value in X-CSRF-Token.
            if (!HttpMethods.IsGet(ctx.Request.Method) && !HttpMethods.IsHead(ctx.Request.Method))
            {
                var kopf = ctx.Request.Headers["X-CSRF-Token"].ToString();
                // The length is compared first because FixedTimeEquals on different lengths
                // returns false anyway; equal-length values are compared in constant time.
                if (kopf.Length != s.Csrf.Length || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(kopf), Encoding.ASCII.GetBytes(s.Csrf)))
                { await Fehler(403, "Sicherheitspruefung (CSRF) fehlgeschlagen. Seite neu laden.").ExecuteAsync(ctx); return; }
            }
            // Handlers read this through AktuelleSitzung.
            ctx.Items[typeof(Sitzung)] = s;
            await next();
        });
    }

    /// <summary>
    /// Returns the JSON object of the body, or null for another content type, a body over max bytes
    /// or JSON that is not an object.
    /// </summary>
    static async Task<JsonObject?> Koerper(HttpContext ctx, int max = 4096)
    {
        if (ctx.Request.ContentType?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) != true) return null;
        // One byte more than max: if that byte gets filled, the body was too long. Example: with
        // max 4096, a 4097-byte body reads 4097 bytes and returns null.
        var puffer = new byte[max + 1];
        int gelesen = 0, n;
        while (gelesen < puffer.Length && (n = await ctx.Request.Body.ReadAsync(puffer.AsMemory(gelesen), ctx.RequestAborted)) > 0) gelesen += n;
        if (gelesen > max) return null;
        try { return JsonNode.Parse(puffer.AsMemory(0, gelesen).Span) as JsonObject; }
        catch (JsonException) { return null; }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(puffer); }
    }
    /// <summary>
    /// Only string values count; numbers, booleans, objects and missing keys give null.
    /// </summary>
    static string? Text(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var t) ? t : null;

    /// <summary>Rohe Daten werden unter Windows mit DPAPI (User-Scope) verschluesselt; Fehlversuchs-
    /// Liste bleibt bewusst im Arbeitsspeicher, nach Neustart geleert.</summary>
    internal static class Schutz
    {
        // DPAPI-User-Scope: NIE UI anzeigen (staende als Prozess im Konto-Kontext ohne Desktop)
        const int UiVerboten = 0x1;
        /// <summary>
        /// Fixed extra entropy passed to both calls; data protected with one entropy value cannot
        /// be unprotected with another.
        /// </summary>
        static readonly byte[] Entropie = Encoding.UTF8.GetBytes("TALTAVO-FamilyGuard Cockpit-Konten v1");
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        struct Blob { public int Laenge; public nint Daten; }
        [System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        static extern bool CryptProtectData(ref Blob ein, string beschreibung, ref Blob entropie, nint r, nint p, int flags, out Blob aus);
        [System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        static extern bool CryptUnprotectData(ref Blob ein, nint beschreibung, ref Blob entropie, nint r, nint p, int flags, out Blob aus);
        /// <summary>
        /// Frees the output buffer that CryptProtectData and CryptUnprotectData allocate.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern nint LocalFree(nint p);

        /// <summary>
        /// Pins input and entropy for the native call, copies the native output into a managed
        /// array, frees the native buffer and unpins both arrays, including when the call fails.
        /// </summary>
        static byte[] Ausfuehren(byte[] daten, bool schuetzen)
        {
            // Any other platform throws, and Laden turns that into InvalidDataException only if it
            // is one of the listed exception types.
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("DPAPI nur unter Windows.");
            var ein = System.Runtime.InteropServices.GCHandle.Alloc(daten, System.Runtime.InteropServices.GCHandleType.Pinned);
            var ent = System.Runtime.InteropServices.GCHandle.Alloc(Entropie, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                var e = new Blob { Laenge = daten.Length, Daten = ein.AddrOfPinnedObject() };
                var ea = new Blob { Laenge = Entropie.Length, Daten = ent.AddrOfPinnedObject() };
                Blob aus;
                var ok = schuetzen
                    ? CryptProtectData(ref e, "FamilyGuard", ref ea, 0, 0, UiVerboten, out aus)
                    : CryptUnprotectData(ref e, 0, ref ea, 0, 0, UiVerboten, out aus);
                // A failed call throws CryptographicException with the Win32 error code, which
                // Pruefe reports as a damaged file.
                if (!ok) throw new System.Security.Cryptography.CryptographicException(System.Runtime.InteropServices.Marshal.GetLastPInvokeError());
                try { var b = new byte[aus.Laenge]; System.Runtime.InteropServices.Marshal.Copy(aus.Daten, b, 0, b.Length); return b; }
                finally { LocalFree(aus.Daten); }
            }
            finally
            {
                ein.Free();
                ent.Free();
            }
        }
        public static byte[] Schuetzen(byte[] klar) => Ausfuehren(klar, schuetzen: true);
        public static byte[] Entschluesseln(byte[] geschuetzt) => Ausfuehren(geschuetzt, schuetzen: false);
    }

    /// <summary>
    /// Registers the cockpit's auth endpoints; which of them need a session is decided by the route
    /// table used in Erzwingen.
    /// </summary>
    public void Map(WebApplication app)
    {
        // Reports status and product version.
        app.MapGet("/healthz", () => Results.Json(new { status = "ok", version = ProduktInfo.Version }));
        // keine eingebetteten Geheimnisse im Browserinhalt; fester Inhalt
        app.MapGet("/login", (HttpContext ctx) => { ctx.Response.Headers.ContentSecurityPolicy = "default-src 'none'; script-src 'self'; style-src 'unsafe-inline'; connect-src 'self'; img-src data:; frame-ancestors 'none'; base-uri 'none'; form-action 'none'"; return Results.Content(LoginSeite, "text/html; charset=utf-8"); });
        app.MapGet("/login.js", () => Results.Content(LoginJs, "text/javascript; charset=utf-8"));
        app.MapGet("/sitzung.js", () => Results.Content(SitzungJs, "text/javascript; charset=utf-8"));
        app.MapGet("/konten", (HttpContext ctx) => { ctx.Response.Headers.ContentSecurityPolicy = "default-src 'none'; script-src 'self'; style-src 'unsafe-inline'; connect-src 'self'; img-src data:; frame-ancestors 'none'; base-uri 'none'; form-action 'none'"; return Results.Content(KontenSeite, "text/html; charset=utf-8"); });
        app.MapGet("/konten.js", () => Results.Content(KontenJs, "text/javascript; charset=utf-8"));
        // Returns the CSRF value to the page scripts when logged in; "eingerichtet" is only looked
        // up when there is no session.
        app.MapGet("/api/auth/sitzung", (HttpContext ctx) =>
        {
            var s = Aufloesen(ctx.Request.Cookies[CookieName]);
            return s is not null
                ? Results.Json(new { angemeldet = true, eingerichtet = true, name = s.Name, rolle = s.Rolle, csrf = s.Csrf, version = ProduktInfo.Version })
                : Results.Json(new { angemeldet = false, eingerichtet = Eingerichtet, version = ProduktInfo.Version });
        });
        // Order: Origin check, body, brake, password check, recording the outcome, then replacing
        // any old session with a new one.
        app.MapPost("/api/auth/anmelden", async (HttpContext ctx) =>
        {
            if (ctx.Request.Headers.Origin.ToString() != EigenerUrsprung(ctx)) return Fehler(403, "Origin erforderlich.");
            var d = await Koerper(ctx);
            var name = d is null ? null : Text(d, "name");
            var passwort = d is null ? null : Text(d, "passwort");
            // Names over 40 characters cannot match the name pattern and are refused before they
            // reach the brake table.
            if (name is null || passwort is null || name.Length > 40) return Fehler(400, "Name und Passwort erforderlich.");
            // Retry-After carries the seconds from Bremse.
            if (Bremse(name) is { } wartebis) { Protokoll($"Anmeldung gebremst: {name} ({wartebis} s)"); ctx.Response.Headers.RetryAfter = wartebis.ToString(); return Fehler(429, "Zu viele Fehlversuche. Bitte spaeter erneut versuchen."); }
            var richtig = Pruefen(name, passwort);
            Ergebnis(name, richtig);
            if (!richtig) { Protokoll("Anmeldung fehlgeschlagen: " + name); return Fehler(401, "Name oder Passwort falsch."); }
            // Any session already held by this browser ends before the new token is issued.
            Abmelden(ctx.Request.Cookies[CookieName]); // Fixation: alte Sitzung weg, neue Kennung
            var (token, s) = SitzungErzeugen(name);
            // The raw token goes to the browser only in this cookie; the server keeps its hash.
            ctx.Response.Cookies.Append(CookieName, token, Keks());
            Protokoll($"Anmeldung ok: {s.Name} ({s.Rolle})");
            return Results.Json(new { ok = true, name = s.Name, rolle = s.Rolle, csrf = s.Csrf });
        });
        // Refuses setup once accounts exist, throttles attempts through the global queue, then
        // lets Einrichten check code, name and password.
        app.MapPost("/api/auth/einrichten", async (HttpContext ctx) =>
        {
            if (ctx.Request.Headers.Origin.ToString() != EigenerUrsprung(ctx)) return Fehler(403, "Origin erforderlich.");
            if (Eingerichtet) return Fehler(409, "Bereits eingerichtet.");
            // A null name makes each call count as an attempt in the global queue.
            if (Bremse(null) is { } w) { ctx.Response.Headers.RetryAfter = w.ToString(); return Fehler(429, "Zu viele Versuche."); }
            var d = await Koerper(ctx);
            if (d is null) return Fehler(400, "Ungueltige Anfrage.");
            var ergebnis = Einrichten(Text(d, "code"), Text(d, "name"), Text(d, "passwort"));
            Protokoll(ergebnis is null ? "Ersteinrichtung abgeschlossen (Superadmin angelegt)" : "Ersteinrichtung abgelehnt");
            return ergebnis is null ? Results.StatusCode(201) : Fehler(ergebnis.Contains("Code") ? 403 : 400, ergebnis);
        });
        // Ends the server session and tells the browser to delete the cookie.
        app.MapPost("/api/auth/abmelden", (HttpContext ctx) =>
        {
            Protokoll("Abgemeldet: " + AktuelleSitzung(ctx)?.Name);
            Abmelden(ctx.Request.Cookies[CookieName]);
            ctx.Response.Cookies.Delete(CookieName, Keks());
            return Results.NoContent();
        });
        // Needs the current password. On success Aendern ends every server session of the account
        // and the cookie is deleted, so the user must log in again.
        app.MapPost("/api/auth/passwort", async (HttpContext ctx) =>
        {
            var s = AktuelleSitzung(ctx)!;
            var d = await Koerper(ctx);
            if (d is null) return Fehler(400, "Ungueltige Anfrage.");
            // Throttled under the session's account name, so wrong old passwords count toward that
            // account's lockout.
            if (Bremse(s.Name) is { } w) { ctx.Response.Headers.RetryAfter = w.ToString(); return Fehler(429, "Zu viele Fehlversuche."); }
            var richtig = Pruefen(s.Name, Text(d, "alt")!);
            Ergebnis(s.Name, richtig);
            if (!richtig) return Fehler(403, "Bisheriges Passwort falsch.");
            var (code, fehler) = Aendern("passwort", s.Name, null, Text(d, "neu"));
            if (code == 204) ctx.Response.Cookies.Delete(CookieName, Keks()); // Passwort geaendert: Sitzung erneut anmelden
            return fehler is null ? Results.NoContent() : Fehler(code, fehler);
        });
        // Lists names and roles only, never salts or hashes.
        app.MapGet("/api/auth/konten", () => Results.Json(Liste().Select(k => new { name = k.Name, rolle = k.Rolle }).ToList()));
        // Each account change needs the caller's own password first; a wrong one counts toward the
        // caller's lockout like a failed login.
        app.MapPost("/api/auth/konten", async (HttpContext ctx) =>
        {
            var s = AktuelleSitzung(ctx)!;
            var d = await Koerper(ctx);
            if (d is null) return Fehler(400, "Ungueltige Anfrage.");
            if (Bremse(s.Name) is { } w) { ctx.Response.Headers.RetryAfter = w.ToString(); return Fehler(429, "Zu viele Fehlversuche."); }
            var richtig = Pruefen(s.Name, Text(d, "eigenesPasswort")!);
            Ergebnis(s.Name, richtig);
            if (!richtig) return Fehler(403, "Eigenes Passwort zur Bestaetigung falsch.");
            var aktion = Text(d, "aktion");
            if (aktion == "anlegen")
            {
                var fehler = Anlegen(Text(d, "name"), Text(d, "rolle"), Text(d, "passwort"));
                Protokoll(fehler is null ? $"Konto angelegt: {Text(d, "name")} ({Text(d, "rolle")}) durch {s.Name}" : "Konto anlegen abgelehnt durch " + s.Name);
                return fehler is null ? Results.StatusCode(201) : Fehler(400, fehler);
            }
            // Delete, role and password changes go to Aendern, whose status code is returned with
            // any error.
            if (aktion is "loeschen" or "rolle" or "passwort")
            {
                var (code, fehler) = Aendern(aktion, Text(d, "name")!, Text(d, "rolle"), Text(d, "passwort"));
                Protokoll($"Konto {aktion}: {Text(d, "name")} durch {s.Name} -> {code}");
                return fehler is null ? Results.NoContent() : Fehler(code, fehler);
            }
            return Fehler(400, "Unbekannte Aktion.");
        });
    }

    // ---- Seiten ----
    const string Stil = "body{font:16px/1.4 system-ui,'Segoe UI',sans-serif;background:#f2f2f7;color:#1d1d1f;margin:0}" +
        "main{max-width:420px;margin:8vh auto;background:#fff;border-radius:14px;padding:24px;box-shadow:0 1px 4px rgba(0,0,0,.1)}" +
        "label{display:block;margin:12px 0 4px;font-size:14px}input{width:100%;box-sizing:border-box;padding:10px;border:1px solid #ccc;border-radius:8px;font:inherit}" +
        "button{margin-top:16px;width:100%;padding:11px;border:0;border-radius:8px;background:#0062cc;color:#fff;font:inherit;cursor:pointer}.m{color:#c00;min-height:1.4em;margin-top:10px}.d{color:#6e6e73;font-size:13px}" +
        "table{width:100%;border-collapse:collapse}td{padding:6px 0;border-bottom:1px solid #eee}";

    /// <summary>
    /// Loads the session script before the page script, so its fetch wrapper adds the CSRF header
    /// to the account requests.
    /// </summary>
    internal const string KontenSeite =
        """<!doctype html><html lang="de"><head><meta charset="utf-8"><link rel="icon" href="data:,"><meta name="viewport" content="width=device-width,initial-scale=1">""" +
        """<title>Konten</title><style>""" + Stil + """</style></head><body><main>""" +
        """<h1>Konten</h1><p class="d">Rollen: admin = Elternfunktionen; superadmin = zusaetzlich Konten und Geraete-Kopplung. Eine Kind-Rolle gibt es nicht.</p>""" +
        """<table id="liste"><thead><tr><th scope="col">Name</th><th scope="col">Rolle</th><th scope="col">Aktion</th></tr></thead><tbody></tbody></table>""" +
        """<form id="neu"><h2>Konto anlegen</h2>""" +
        """<label for="n">Name</label><input id="n" maxlength="40" required>""" +
        """<label for="r">Rolle</label><select id="r"><option>admin</option><option>superadmin</option></select>""" +
        """<label for="p">Passwort (mind. 12 Zeichen)</label><input id="p" type="password" minlength="12" maxlength="128" autocomplete="new-password" required>""" +
        """<label for="e">Eigenes Passwort zur Bestaetigung</label><input id="e" type="password" autocomplete="current-password" required>""" +
        """<button type="submit">Anlegen</button></form>""" +
        """<div class="m" id="m" role="alert"></div><p><a href="/">Zurueck zum Cockpit</a></p>""" +
        """</main><script src="/sitzung.js"></script><script src="/konten.js"></script></body></html>""";

    /// <summary>
    /// Fills the table from /api/auth/konten, asks for the own password before deleting, sends
    /// create requests and reloads the list after each change; all text goes in through
    /// textContent.
    /// </summary>
    internal const string KontenJs = """
(()=>{const $=s=>document.querySelector(s),m=t=>{$('#m').textContent=t};
async function laden(){const r=await fetch('/api/auth/konten',{cache:'no-store'});if(!r.ok){m('Nur Superadmin');return}const l=await r.json();const t=$('#liste tbody');t.replaceChildren();
 for(const k of l){const tr=document.createElement('tr');const a=document.createElement('td');a.textContent=k.name;const b=document.createElement('td');b.textContent=k.rolle;
  const c=document.createElement('td');const x=document.createElement('button');x.type='button';x.textContent='Loeschen';x.style.width='auto';x.style.marginTop='0';
  x.addEventListener('click',async()=>{const e=prompt('Eigenes Passwort zur Bestaetigung');if(!e)return;const r=await fetch('/api/auth/konten',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify({aktion:'loeschen',name:k.name,eigenesPasswort:e})});const j=await r.json().catch(()=>({}));m(r.ok?'Geloescht':(j.fehler||r.status));laden()});
  c.appendChild(x);tr.append(a,b,c);t.appendChild(tr)}}
$('#neu').addEventListener('submit',async ev=>{ev.preventDefault();const r=await fetch('/api/auth/konten',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify({aktion:'anlegen',name:$('#n').value,rolle:$('#r').value,passwort:$('#p').value,eigenesPasswort:$('#e').value})});
 $('#p').value=$('#e').value='';const j=await r.json().catch(()=>({}));m(r.status===201?'Angelegt':(j.fehler||r.status));laden()});
laden();})();
""";

    /// <summary>
    /// Holds both the login form and the hidden setup form; the script decides which to show.
    /// </summary>
    internal const string LoginSeite =
        """<!doctype html><html lang="de"><head><meta charset="utf-8"><link rel="icon" href="data:,"><meta name="viewport" content="width=device-width,initial-scale=1">""" +
        """<title>Anmelden</title><style>""" + Stil + """</style></head><body><main>""" +
        """<h1>Anmelden</h1>""" +
        """<form id="anmelden">""" +
        """<label for="n">Name</label><input id="n" autocomplete="username" maxlength="40" required>""" +
        """<label for="p">Passwort</label><input id="p" type="password" autocomplete="current-password" maxlength="128" required>""" +
        """<button type="submit">Anmelden</button>""" +
        """</form>""" +
        """<form id="einrichten" hidden>""" +
        """<p class="d">Ersteinrichtung: Den Einrichtungscode aus der Datei einrichtungscode.txt im privaten Datenordner eingeben. Das erste Konto wird Superadmin.</p>""" +
        """<label for="c">Einrichtungscode</label><input id="c" maxlength="64" autocomplete="off" required>""" +
        """<label for="en">Name</label><input id="en" maxlength="40" autocomplete="username" required>""" +
        """<label for="ep">Passwort (mind. 12 Zeichen)</label><input id="ep" type="password" minlength="12" maxlength="128" autocomplete="new-password" required>""" +
        """<label for="ep2">Passwort wiederholen</label><input id="ep2" type="password" minlength="12" maxlength="128" autocomplete="new-password" required>""" +
        """<button type="submit">Einrichten</button>""" +
        """</form>""" +
        """<div class="m" id="m" role="alert"></div><p class="d" id="v"></p>""" +
        """</main><script src="/login.js"></script></body></html>""";

    /// <summary>
    /// Asks for the session first: a logged-in user goes to the cockpit, and the setup form is
    /// shown while no account exists. Setup checks on the client that both password fields match
    /// before posting.
    /// </summary>
    internal const string LoginJs = """
(()=>{const $=s=>document.querySelector(s),m=t=>{$('#m').textContent=t};
async function post(u,b){return fetch(u,{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(b),credentials:'same-origin'})}
fetch('/api/auth/sitzung',{cache:'no-store'}).then(r=>r.json()).then(j=>{if(j.angemeldet){location.href='/';return}$('#v').textContent='Version '+(j.version||'');if(!j.eingerichtet){$('#anmelden').hidden=true;$('#einrichten').hidden=false}}).catch(()=>m('Nicht erreichbar'));
$('#anmelden').addEventListener('submit',async e=>{e.preventDefault();m('');const r=await post('/api/auth/anmelden',{name:$('#n').value,passwort:$('#p').value});$('#p').value='';
 if(r.ok){location.href='/';return}const j=await r.json().catch(()=>({}));m(j.fehler||('Fehler '+r.status))});
$('#einrichten').addEventListener('submit',async e=>{e.preventDefault();m('');if($('#ep').value!==$('#ep2').value){m('Passwoerter stimmen nicht ueberein');return}
 const r=await post('/api/auth/einrichten',{code:$('#c').value,name:$('#en').value,passwort:$('#ep').value});$('#ep').value=$('#ep2').value='';
 if(r.status===201){$('#einrichten').hidden=true;$('#anmelden').hidden=false;m('Eingerichtet. Jetzt anmelden.');return}const j=await r.json().catch(()=>({}));m(j.fehler||('Fehler '+r.status))});
})();
""";

    /// <summary>
    /// Sitzungsskript fuer die bestehenden Cockpit-Seiten: ihre unveraenderten fetch-Aufrufe
    /// erhalten x-csrf-token automatisch. Bei bestehender Sitzung zeigt die Seite unten
    /// eine kleine Abmelde-/Konten-Leiste.
    /// </summary>
    internal const string SitzungJs = """
(()=>{if(window.__fgSitzung)return;window.__fgSitzung=1;const of=window.fetch.bind(window);let t=null,info=null;
async function sitzung(){if(info)return info;const r=await of('/api/auth/sitzung',{cache:'no-store',credentials:'same-origin'});const j=await r.json();if(!j.angemeldet){location.href='/login';throw new Error('Anmeldung erforderlich')}info=j;t=j.csrf;return j}
window.fetch=async(u,o)=>{o=o||{};const m=(o.method||'GET').toUpperCase();if(m!=='GET'&&m!=='HEAD'){await sitzung();const h=new Headers(o.headers||{});h.set('X-CSRF-Token',t);o=Object.assign({},o,{headers:h})}
 const r=await of(u,o);if(r.status===401&&String(u).indexOf('/api/auth/')<0)location.href='/login';return r};
async function abmelden(){try{await window.fetch('/api/auth/abmelden',{method:'POST'})}finally{location.href='/login'}}
function leiste(j){const d=document.createElement('div');d.setAttribute('data-sitzung','');Object.assign(d.style,{position:'fixed',right:'8px',bottom:'8px',zIndex:9,background:'#fff',color:'#1d1d1f',border:'1px solid rgba(0,0,0,.12)',boxShadow:'0 2px 8px rgba(0,0,0,.18)',borderRadius:'10px',padding:'4px 8px',fontSize:'13px',maxWidth:'calc(100vw - 16px)',boxSizing:'border-box'});
 const s=document.createElement('span');s.textContent=j.name+' ('+j.rolle+') · '+(j.version||'')+' ';d.appendChild(s);
 const z={minHeight:'44px',minWidth:'44px',display:'inline-flex',alignItems:'center',justifyContent:'center',padding:'0 12px',boxSizing:'border-box'};
 if(j.rolle==='superadmin'){const a=document.createElement('a');a.href='/konten';a.textContent='Konten';Object.assign(a.style,z,{marginRight:'4px'});d.appendChild(a)}
 const b=document.createElement('button');b.type='button';b.textContent='Abmelden';Object.assign(b.style,z);b.addEventListener('click',abmelden);d.appendChild(b);document.body.appendChild(d)}
function los(){sitzung().then(leiste).catch(()=>{})}
if(document.readyState==='loading')document.addEventListener('DOMContentLoaded',los);else los();
})();
""";
}

/// <summary>Die Kontendatei als JSON (camelCase): {"schema":1,"konten":[{"name","rolle","salt","hash","iterationen"}]}.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(CockpitKontenDatei))]
internal sealed partial class CockpitAuthJson : JsonSerializerContext;
