/*
 * Keeps a family's person profiles in a JSON file under a root directory and serializes every read
 * and change through one in-process lock per directory plus a lock file. A change checks the
 * request, compares its revision with the stored one, applies the add, edit or delete to a copied
 * list, validates the result and writes it through a temporary file that is then moved into place.
 * Read and written data both pass Validate, which requires the configured seed profiles to appear
 * exactly once each.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace FenvaRix;

public sealed partial class PersonenJsonStore : IPersonenStore
{
    /// <summary>
    /// Shared by all instances and keyed by full root path, ignoring case, so stores for the same
    /// directory in this process lock on the same object.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Gates = new(StringComparer.OrdinalIgnoreCase);
    private readonly string root, file;
    private readonly PersonProfil[] seeds;
    private readonly object gate;
    private readonly Guid? familyId;
    private readonly DatenSicherung? sicherung;
    private readonly Action<string>? warnung;

    public PersonenJsonStore(string root, Konfig config, Guid? familyId = null,
        DatenSicherung? sicherung = null, Action<string>? warnen = null)
    {
        this.sicherung = sicherung;
        this.warnung = warnen;
        if (familyId == Guid.Empty) throw new ArgumentException("Leere Familien-ID.", nameof(familyId));
        this.familyId = familyId;

        // GetFullPath makes different spellings of one directory resolve to the same gate.
        this.root = Path.GetFullPath(root); file = Path.Combine(this.root, "personen.json"); gate = Gates.GetOrAdd(this.root, _ => new object());
        // Seeds get new Guids on each construction; Validate matches them only by binding name,
        // name and role, so these ids never need to match stored ones.
        seeds = config.Eltern.Select(x => new PersonProfil(Guid.NewGuid(), x.Name, "Eltern", x.Name))
            .Concat(config.Kinder.Select(x => new PersonProfil(Guid.NewGuid(), x.Name, "Kind", x.Name))).ToArray();
    }

    public FamilieDaten Lesen() => Locked(Load);
    public FamilieDaten Aendern(PersonenAenderung a) => Locked(() =>
    {
        // Bestaetigung must be exactly true, and Revision must be present and at least 1.
        if (a.Bestaetigung != true || a.Revision is null or < 1 || a.Aktion is not ("hinzufuegen" or "bearbeiten" or "loeschen"))
            throw new PersonenFehler(400, "Aktion, aktuelle Revision und ausdrückliche Bestätigung sind erforderlich.");
        bool delete = a.Aktion == "loeschen";
        if (!delete && (!ValidName(a.Name) || a.Rolle is not ("Eltern" or "Kind")))
            throw new PersonenFehler(400, "Name (1–80 Zeichen ohne Rand-Leerzeichen) und Rolle Eltern oder Kind sind erforderlich.");
        if (delete && (a.Name is not null || a.Rolle is not null)) throw new PersonenFehler(400, "Löschen benötigt nur die Profil-ID.");
        Guid id = Guid.Empty;
        // Adding requires no Id; editing or deleting requires a 36-character hyphenated Guid that
        // is not empty. When adding, id stays Guid.Empty, so the name check below compares against
        // every profile.
        if (a.Aktion == "hinzufuegen" ? a.Id is not null : a.Id?.Length != 36 || !Guid.TryParseExact(a.Id, "D", out id) || id == Guid.Empty)
            throw new PersonenFehler(400, "Ungültige Profil-ID.");
        var data = Load();
        // Optimistic concurrency: a request sent with revision 5 while the file holds 6 gets 409.
        if (a.Revision != data.Revision) throw new PersonenFehler(409, "Profilstand veraltet. Bitte neu laden und erneut bestätigen.");
        // Stops the checked increment below from overflowing.
        if (data.Revision == long.MaxValue) throw new PersonenFehler(503, "Revisionsgrenze erreicht.");
        var list = data.Personen.ToList();
        if (!delete && list.Any(p => p.Id != id && string.Equals(p.Name, a.Name, StringComparison.OrdinalIgnoreCase)))
            throw new PersonenFehler(400, "Dieser Name ist bereits vergeben.");
        if (a.Aktion == "hinzufuegen")
        {
            if (list.Count >= 200) throw new PersonenFehler(400, "Maximal 200 lokale Profile.");
            list.Add(new PersonProfil(Guid.NewGuid(), a.Name!, a.Rolle, null));
        }
        else
        {
            int i = list.FindIndex(p => p.Id == id);
            if (i < 0) throw new PersonenFehler(404, "Profil nicht gefunden.");
            // Only seed profiles carry a binding name, so seeds cannot be renamed, re-roled or
            // deleted.
            if (list[i].CloudBindingName is not null) throw new PersonenFehler(409,
                "Bestehende Profile sind mit Agent/Cloud-DNS verbunden. Umbenennen, Rollenwechsel und Löschen sind hier gesperrt, damit Gerätebindungen erhalten bleiben.");
            if (delete) list.RemoveAt(i);
            else list[i] = list[i] with { Name = a.Name!, Rolle = a.Rolle! };
        }
        // Revision 5 becomes 6 on every successful change.
        FamilieDaten changed = data with { Revision = checked(data.Revision + 1), Personen = list.ToArray() };
        // A result that breaks the store rules throws here, before anything is written, and Locked
        // reports it as 503.
        Validate(changed);
        Save(changed);
        return changed;
    });

    private T Locked<T>(Func<T> action)
    {
        lock (gate)
        try
        {
            PrivateStoreFiles.PrepareDirectory(root); using var lockFile = PrivateStoreFiles.OpenPrivate(Path.Combine(root, "personen.lock"), FileMode.OpenOrCreate);
            // A non-empty lock file means data was written before, so a missing personen.json is
            // an error instead of a fresh start.
            if (lockFile.Length > 0 && !File.Exists(file)) throw new InvalidOperationException();
            var result = action();
            // The marker byte is written only after the first action succeeds.
            if (lockFile.Length == 0) { lockFile.WriteByte(1); lockFile.Flush(true); }
            return result;
        }
        catch (PersonenFehler) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or ArgumentException)
        { throw new PersonenFehler(503, "Profilspeicher nicht sicher lesbar oder schreibbar. Datei und Zugriffsrechte prüfen; kein automatisches Zurücksetzen."); }
    }

    private FamilieDaten Parse(byte[] bytes)
    {
        // Empty input and input over 256 KiB are rejected.
        if (bytes.Length is <= 0 or > 262144) throw new InvalidOperationException();
        using var doc = JsonDocument.Parse(bytes);
        // Repeated keys are rejected before deserializing, so an ambiguous document is not
        // silently resolved.
        RejectDuplicateKeys(doc.RootElement);
        var data = JsonSerializer.Deserialize(doc.RootElement, PersonenJson.Default.FamilieDaten) ?? throw new JsonException();
        Validate(data);
        return data;
    }

    /// <summary>
    /// Reports only parse and validation failures as false; other exceptions still propagate.
    /// </summary>
    private bool IstLesbar(byte[] b) { try { Parse(b); return true; } catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return false; } }

    public string Datei => file;

    /// <summary>
    /// Checks each object separately and recursively; the same key in different objects is allowed.
    /// </summary>
    private static void RejectDuplicateKeys(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in element.EnumerateObject()) { if (!set.Add(item.Name)) throw new JsonException(); RejectDuplicateKeys(item.Value); }
        }
        else if (element.ValueKind == JsonValueKind.Array) foreach (var item in element.EnumerateArray()) RejectDuplicateKeys(item);
    }

    /// <summary>
    /// A name is 1 to 80 characters, has no leading or trailing whitespace, contains no control
    /// characters and is in normalized form.
    /// </summary>
    private static bool ValidName(string? name) => name is { Length: > 0 and <= 80 } &&
        name == name.Trim() && !name.Any(char.IsControl) && name.IsNormalized();
    private void Validate(FamilieDaten d)
    {
        // With a configuration of two parents and one child, exactly three profiles must have a
        // binding name, and each seed must match exactly one profile by binding name, name and
        // role.
        if (d.Schema != 1 || d.LocalFamilyId == Guid.Empty || (familyId is Guid familyGuid && d.LocalFamilyId != familyGuid) ||
            d.Revision < 1 || d.Personen is null || d.Personen.Length > 200 ||
            d.Personen.Any(p => p is null || p.Id == Guid.Empty || !ValidName(p.Name) || p.Rolle is not ("Eltern" or "Kind")) ||
            d.Personen.Select(p => p.Id).Distinct().Count() != d.Personen.Length ||
            d.Personen.Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != d.Personen.Length ||
            d.Personen.Count(p => p.CloudBindingName is not null) != seeds.Length ||
            seeds.Any(s => d.Personen.Count(p => p.CloudBindingName == s.CloudBindingName && p.Name == s.Name && p.Rolle == s.Rolle) != 1))
            throw new InvalidOperationException("Ungültiger Profilspeicher.");
    }
    private void Save(FamilieDaten data)
    {
        // A fresh Guid gives each write its own temporary file name, and CreateNew refuses to
        // reuse an existing one.
        string temp = Path.Combine(root, "pending-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            using (var stream = PrivateStoreFiles.OpenPrivate(temp, FileMode.CreateNew))
            { JsonSerializer.Serialize(stream, data, PersonenJson.Default.FamilieDaten); stream.Flush(true); }
            PrivateStoreFiles.NoLinks(file);
            // Replaces the file only when it already exists.
            File.Move(temp, file, File.Exists(file));
            PrivateStoreFiles.CheckPrivate(file);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
