/*
 * Keeps family accounts in one JSON file under a root directory, each with a parent or child role
 * and a hashed password. Every operation runs inside Locked, which holds a per-directory lock and
 * a lock file; Load reads and fully validates the file, the operation checks roles and passwords,
 * and Save validates again and replaces the file through a temporary copy. A session version
 * string is derived from the stored password hash, so a password change makes older versions fail
 * with 401. Storage, parse and format errors reach callers as a 503 KontenFehler and never as a
 * fresh empty store.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Identity;

namespace FenvaRix;

public sealed class KontenStore
{
    /// <summary>
    /// Shared across all instances and keyed by the full root path, ignoring case, so two stores
    /// opened on the same directory inside this process take the same lock object.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Gates = new(StringComparer.OrdinalIgnoreCase);
    private readonly string root, file;
    private readonly object gate;
    private readonly KontoDatensatz dummy;
    /// <summary>
    /// The configured 210,000 iterations must fall inside the range ValidHash accepts, or Validate
    /// would reject hashes this hasher just produced.
    /// </summary>
    private readonly PasswordHasher<KontoDatensatz> hasher = new(Microsoft.Extensions.Options.Options.Create(new PasswordHasherOptions { CompatibilityMode = PasswordHasherCompatibilityMode.IdentityV3, IterationCount = 210000 }));
    public KontenStore(string root)
    {
        this.root = Path.GetFullPath(root); file = Path.Combine(this.root, "konten.json"); gate = Gates.GetOrAdd(this.root, _ => new object());
        // Gives Authenticate a real hash to verify against when the login is unknown, so both
        // paths pay the hashing cost. The hash is computed from the record after it is built
        // because HashPassword takes the record as an argument.
        dummy = new KontoDatensatz(Guid.Empty, Guid.Empty, "dummy", "Kind", ""); dummy = dummy with { PasswordHash = hasher.HashPassword(dummy, DienstSperrenHttp.NeuerToken()) };
    }
    public KontoKontext CreateFirstOwner(string login, string password) => CreateFamily(login, password, true);
    internal bool FirstOwnerAvailable() => Locked(() => Load().Accounts.Length == 0);
    public KontoKontext CreateFamily(string login, string password) => CreateFamily(login, password, false);
    /// <summary>
    /// With firstOnly, creation is refused once any account exists. Each call starts a new family
    /// whose first account is a parent, which keeps the every-family-has-a-parent rule in Validate
    /// true. Login names are compared after lowercasing, so "Anna" clashes with "anna".
    /// </summary>
    private KontoKontext CreateFamily(string login, string password, bool firstOnly)
    { RequireCredentials(login, password); return Locked(() => { var d = Load(); if (firstOnly && d.Accounts.Length != 0) throw new KontenFehler(409, "Besitzer bereits eingerichtet. Keine erneute Erstaktivierung."); if (d.Accounts.Any(konto => konto.LoginName == Normalize(login))) throw new KontenFehler(409, "Anmeldename bereits vergeben."); if (d.Accounts.Length >= 1000) throw new KontenFehler(409, "Kontengrenze erreicht."); var family = Guid.NewGuid(); var a = new KontoDatensatz(Guid.NewGuid(), family, Normalize(login), "Eltern", ""); a = a with { PasswordHash = hasher.HashPassword(a, password) }; var nd = d with { Revision = checked(d.Revision + 1), Accounts = [.. d.Accounts, a] }; Save(nd); return Context(a); }); }
    public KontoKontext AddAccount(Guid actorId, string login, string password, string role) => Locked(() =>
    {
        // A missing actor gives a null role and so the same 403 as a child actor.
        var d = Load(); var actor = d.Accounts.SingleOrDefault(a => a.AccountId == actorId); if (actor?.Role != "Eltern") throw new KontenFehler(403, "Elternberechtigung erforderlich.");
        return AddAccount(d, actor, login, password, role);
    });
    internal KontoKontext[] ListAccounts(Guid actorId, string version) => Locked(() => { var d = Load(); var actor = RequireParent(d, actorId, version); return d.Accounts.Where(a => a.FamilyId == actor.FamilyId).Select(Context).OrderBy(a => a.LoginName, StringComparer.Ordinal).ToArray(); });
    /// <summary>
    /// Order matters: the session version is checked first (401), then confirmation (400), then the
    /// parent's own current password (403), before any new account is built.
    /// </summary>
    internal KontoKontext AddChild(Guid actorId, string version, string login, string password, string? currentPassword, bool confirmed) => Locked(() => { var d = Load(); var actor = RequireParent(d, actorId, version); if (!confirmed) throw new KontenFehler(400, "Bewusste Bestätigung erforderlich."); if (currentPassword is null || currentPassword.Length is < 1 or > 128 || hasher.VerifyHashedPassword(actor, actor.PasswordHash, currentPassword) == PasswordVerificationResult.Failed) throw new KontenFehler(403, "Aktuelles Passwort nicht bestätigt."); return AddAccount(d, actor, login, password, "Kind"); });
    /// <summary>
    /// The child must belong to the actor's family and have the child role; anything else,
    /// including another family's child, yields the same 404. Only that record is swapped, and the
    /// revision goes up by one.
    /// </summary>
    internal void ResetChildPassword(Guid actorId, string version, Guid accountId, string? currentPassword, string newPassword, bool confirmed) => Locked(() => { var d = Load(); var actor = RequireParent(d, actorId, version); if (!confirmed) throw new KontenFehler(400, "Bewusste Bestätigung erforderlich."); if (currentPassword is null || currentPassword.Length is < 1 or > 128 || hasher.VerifyHashedPassword(actor, actor.PasswordHash, currentPassword) == PasswordVerificationResult.Failed) throw new KontenFehler(403, "Aktuelles Passwort nicht bestätigt."); var child = d.Accounts.SingleOrDefault(a => a.AccountId == accountId && a.FamilyId == actor.FamilyId && a.Role == "Kind"); if (child is null) throw new KontenFehler(404, "Kindkonto nicht verfügbar."); RequireCredentials(child.LoginName, newPassword); var replacement = child with { PasswordHash = hasher.HashPassword(child, newPassword) }; Save(d with { Revision = checked(d.Revision + 1), Accounts = d.Accounts.Select(a => a.AccountId == child.AccountId ? replacement : a).ToArray() }); return true; });
    /// <summary>
    /// Version is compared against the value freshly derived from the stored hash, so a session
    /// from before a password change fails with 401 even for a parent.
    /// </summary>
    private static KontoDatensatz RequireParent(KontenDaten data, Guid actorId, string version)
    { var a = data.Accounts.SingleOrDefault(konto => konto.AccountId == actorId); if (a is null || Authentication(a).Version != version) throw new KontenFehler(401, "Anmeldung erforderlich."); if (a.Role != "Eltern") throw new KontenFehler(403, "Elternberechtigung erforderlich."); return a; }
    private KontoKontext AddAccount(KontenDaten d, KontoDatensatz actor, string login, string password, string role)
    {
        RequireCredentials(login, password);
        if (role is not ("Eltern" or "Kind")) throw new KontenFehler(400, "Ungültige Kontenrolle.");
        if (d.Accounts.Any(a => a.LoginName == Normalize(login))) throw new KontenFehler(409, "Anmeldename nicht verfügbar.");
        // 1000 matches the upper bound in Validate; going past it here would make Save throw.
        if (d.Accounts.Length >= 1000) throw new KontenFehler(409, "Kontengrenze erreicht.");
        var a = new KontoDatensatz(Guid.NewGuid(), actor.FamilyId, Normalize(login), role, ""); a = a with { PasswordHash = hasher.HashPassword(a, password) };
        // checked makes a revision at int.MaxValue throw OverflowException, which Locked turns
        // into 503 rather than wrapping to a negative revision.
        var nd = d with { Revision = checked(d.Revision + 1), Accounts = [.. d.Accounts, a] }; Save(nd); return Context(a);
    }
    public KontoKontext? Login(string login, string password) => Authenticate(login, password)?.Account;
    /// <summary>
    /// An invalid login format or unknown name still runs a verification against the dummy record.
    /// Success needs both a found account and a passing check; a rehash-needed result also counts
    /// as success.
    /// </summary>
    internal KontoAuthentisierung? Authenticate(string login, string password) => Locked(() => { var d = Load(); var a = ValidLogin(login) ? d.Accounts.SingleOrDefault(x => x.LoginName == Normalize(login)) : null; var check = a ?? dummy; var ok = password is { Length: >= 1 and <= 128 } && hasher.VerifyHashedPassword(check, check.PasswordHash, password) != PasswordVerificationResult.Failed; return a is not null && ok ? Authentication(a) : null; });
    internal KontoAuthentisierung? FindAuthentication(Guid accountId) => Locked(() => { var a = Load().Accounts.SingleOrDefault(x => x.AccountId == accountId); return a is null ? null : Authentication(a); });
    /// <summary>
    /// The action runs while the lock is still held, so it sees the account exactly as it was
    /// checked.
    /// </summary>
    internal T WithAuthentication<T>(Guid accountId, string version, Func<KontoKontext, T> action) => Locked(() => { var a = Load().Accounts.SingleOrDefault(x => x.AccountId == accountId); if (a is null || Authentication(a).Version != version) throw new KontenFehler(401, "Anmeldung erforderlich."); return action(Context(a)); });
    /// <summary>
    /// The current password is checked before the new one is validated; reusing the same password
    /// is refused after both checks pass.
    /// </summary>
    internal void ChangePassword(Guid accountId, string version, string? currentPassword, string newPassword) => Locked(() => { var d = Load(); var current = d.Accounts.SingleOrDefault(a => a.AccountId == accountId); if (current is null || Authentication(current).Version != version) throw new KontenFehler(401, "Anmeldung erforderlich."); if (currentPassword is null || currentPassword.Length is < 1 or > 128 || hasher.VerifyHashedPassword(current, current.PasswordHash, currentPassword) == PasswordVerificationResult.Failed) throw new KontenFehler(403, "Aktuelles Passwort nicht bestätigt."); RequireCredentials(current.LoginName, newPassword); if (currentPassword == newPassword) throw new KontenFehler(400, "Neues Passwort muss sich vom aktuellen unterscheiden."); var replacement = current with { PasswordHash = hasher.HashPassword(current, newPassword) }; var nd = d with { Revision = checked(d.Revision + 1), Accounts = d.Accounts.Select(a => a.AccountId == accountId ? replacement : a).ToArray() }; Save(nd); return true; });
    public KontoKontext? Find(Guid accountId) => Locked(() => { var a = Load().Accounts.SingleOrDefault(x => x.AccountId == accountId); return a is null ? null : Context(a); });
    private static KontoKontext Context(KontoDatensatz a) => new(a.AccountId, a.FamilyId, a.LoginName, a.Role);
    /// <summary>
    /// The version is the uppercase hex SHA-256 of the stored hash string, so it changes whenever
    /// the hash changes, including on every rehash of the same password with a new salt.
    /// </summary>
    private static KontoAuthentisierung Authentication(KontoDatensatz a) => new(Context(a), Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(a.PasswordHash))));
    private static string Normalize(string login) => login.ToLowerInvariant();
    /// <summary>
    /// Only ASCII letters, digits and _ - . @ are allowed, 3 to 80 characters; a null login fails
    /// the pattern and returns false.
    /// </summary>
    private static bool ValidLogin(string login) => login is { Length: >= 3 and <= 80 } && login.All(c => c is ((>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-' or '.' or '@'));
    private static void RequireCredentials(string login, string? password)
    {
        // The lower bound of 15 applies only to new passwords; Authenticate accepts any length
        // from 1 to 128 when checking.
        if (!ValidLogin(login) || password is null || password.Length is < 15 or > 128 || password.Any(char.IsControl)) throw new KontenFehler(400, "Anmeldename (3–80 ASCII-Zeichen) und Passwort (15–128 Zeichen ohne Steuerzeichen) erforderlich.");
    }
    private T Locked<T>(Func<T> action)
    {
        lock (gate)
        {
            try
            {
                PrivateStoreFiles.PrepareDirectory(root);
                using var fence = PrivateStoreFiles.OpenPrivate(Path.Combine(root, "konten.lock"), FileMode.OpenOrCreate);
                // A non-empty lock file means the store was set up before. If konten.json is then
                // missing, this refuses to go on, because Load would otherwise write an empty
                // store and reopen first-owner setup.
                if (fence.Length > 0 && !File.Exists(file)) throw new InvalidOperationException();
                var result = action();
                // The marker byte is written only after the first action succeeds, so a failed
                // first call leaves the store still counting as new.
                if (fence.Length == 0) { fence.WriteByte(1); fence.Flush(true); }
                return result;
            }
            catch (KontenFehler) { throw; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or ArgumentException or OverflowException or FormatException) { throw new KontenFehler(503, "Kontenspeicher nicht sicher verfügbar. Kein automatisches Zurücksetzen; Wiederherstellung prüfen."); }
        }
    }
    private KontenDaten Load()
    {
        PrivateStoreFiles.NoLinks(file);
        // A missing file is created as schema 1, revision 1 with no accounts and saved at once;
        // Locked has already ruled out this case for a store that existed before.
        if (!File.Exists(file)) { var d = new KontenDaten(1, 1, Array.Empty<KontoDatensatz>()); Save(d); return d; }
        PrivateStoreFiles.CheckPrivate(file, false);
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Files that are empty or larger than 1 MiB (1,048,576 bytes) are refused before parsing.
        if (stream.Length is <= 0 or > 1_048_576) throw new InvalidOperationException();
        // Duplicate property names are checked on the parsed tree first, so a document with a
        // repeated name is refused rather than read.
        using var document = JsonDocument.Parse(stream); RejectDuplicates(document.RootElement);
        var data = JsonSerializer.Deserialize(document.RootElement, KontenJson.Default.KontenDaten) ?? throw new JsonException();
        Validate(data);
        return data;
    }
    private static void RejectDuplicates(JsonElement node)
    {
        if (node.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            // Names are compared ordinally, so "Role" and "role" count as different and are both
            // allowed.
            foreach (var property in node.EnumerateObject()) { if (!names.Add(property.Name)) throw new JsonException(); RejectDuplicates(property.Value); }
        }
        else if (node.ValueKind == JsonValueKind.Array) foreach (var item in node.EnumerateArray()) RejectDuplicates(item);
    }
    /// <summary>
    /// Invariants for any loaded or saved state: schema 1, revision at least 1, at most 1000
    /// accounts, non-empty ids, valid lowercase logins, known roles, well-formed hashes, unique
    /// account ids and login names, and at least one parent in every family.
    /// </summary>
    private static void Validate(KontenDaten d) { if (d.Schema != 1 || d.Revision < 1 || d.Accounts is null || d.Accounts.Length > 1000 || d.Accounts.Any(a => a is null || a.AccountId == Guid.Empty || a.FamilyId == Guid.Empty || !ValidLogin(a.LoginName) || a.LoginName != Normalize(a.LoginName) || a.Role is not ("Eltern" or "Kind") || !ValidHash(a.PasswordHash)) || d.Accounts.Select(a => a.AccountId).Distinct().Count() != d.Accounts.Length || d.Accounts.Select(a => a.LoginName).Distinct(StringComparer.Ordinal).Count() != d.Accounts.Length || d.Accounts.GroupBy(a => a.FamilyId).Any(g => !g.Any(a => a.Role == "Eltern"))) throw new InvalidOperationException(); }
    private static bool ValidHash(string? hash)
    {
        // 84 base64 characters decode to at most 63 bytes; a 61-byte value encodes to exactly 84
        // characters with one padding sign. Bad base64 throws FormatException, which Locked maps
        // to 503.
        if (hash is null || hash.Length != 84) return false;
        var bytes = Convert.FromBase64String(hash);
        return bytes.Length == 61 && bytes[0] == 1 &&
            BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(1, 4)) == 2 &&
            BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(5, 4)) is >= 210_000 and <= 1_000_000 &&
            BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(9, 4)) == 16;
    }
    private void Save(KontenDaten data)
    {
        // Validating before writing means a state that breaks an invariant never reaches disk.
        Validate(data);
        // A fresh name each time lets FileMode.CreateNew refuse to reuse any file left behind.
        var pending = Path.Combine(root, $"pending-{Guid.NewGuid():N}.json");
        try
        {
            using (var stream = PrivateStoreFiles.OpenPrivate(pending, FileMode.CreateNew)) { JsonSerializer.Serialize(stream, data, KontenJson.Default.KontenDaten); stream.Flush(true); }
            PrivateStoreFiles.NoLinks(file);
            // Overwrite is requested only when the target exists; the content was flushed to disk
            // first, so the move swaps in a complete file.
            File.Move(pending, file, File.Exists(file));
            PrivateStoreFiles.CheckPrivate(file, false);
        }
        finally { if (File.Exists(pending)) File.Delete(pending); }
    }
}
