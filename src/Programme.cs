/*
 * Parses, checks, queries and stores a list of per-program rules: each entry is allowed, blocked
 * or allowed until a deadline. A fetched JSON answer goes through ProgrammListenFormat.Lesen,
 * which either returns a whole list or null with an error text. ProgrammSperren holds the current
 * list for lookups and separately collects executable names seen at runtime until they are
 * reported. ProgrammListenStore writes the list to a private data folder and reads it back,
 * re-running the same bounds checks before the list is used.
 */
using System.Globalization;
using System.Security.Principal;
using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// Exe is derived from Pfad through ScreenTimePolicy.NormalizeApp and is the key used for matching;
/// Bis only carries a value for time-limited entries.
/// </summary>
public sealed record ProgrammEintrag(string Id, string Pfad, string Exe,
    ProgrammZustand Zustand, DateTimeOffset? Bis)
{
    /// <summary>
    /// Only Erlaubt is never blocked; a Befristet entry without Bis is blocked at once, and with
    /// Bis 18:00 it is still allowed at 17:59 but blocked from 18:00 on (the comparison is
    /// inclusive); Gesperrt and Unbekannt both fall to the blocking default.
    /// </summary>
    public bool GesperrtAm(DateTimeOffset jetzt) => Zustand switch
    {
        ProgrammZustand.Erlaubt => false,
        ProgrammZustand.Befristet => Bis is not { } b || jetzt >= b,
        _ => true
    };
}

/// <summary>
/// Stand is the "at" time taken from the answer, GeholtAm the local fetch time passed in by the
/// caller.
/// </summary>
public sealed record ProgrammListe(IReadOnlyList<ProgrammEintrag> Programme,
    DateTimeOffset? Stand, DateTimeOffset? GeholtAm)
{
    public static readonly ProgrammListe Leer = new([], null, null);
}

public static class ProgrammListenFormat
{
    public const int MaxEintraege = 1000;
    public const int MaxPfad = 1024;
    public const int MaxId = 64;

    /// <summary>
    /// Checks run in a fixed order and the first failure sets fehler and returns null, so a single
    /// bad entry discards the whole answer rather than yielding a partial list.
    /// </summary>
    public static ProgrammListe? Lesen(JsonElement? antwort, DateTimeOffset geholtAm,
        out string? fehler)
    {
        fehler = null;
        if (antwort is not { ValueKind: JsonValueKind.Object } a)
        { fehler = "Antwort leer oder kein Objekt"; return null; }
        if (!a.TryGetProperty("apps", out var apps) || apps.ValueKind != JsonValueKind.Array)
        { fehler = "apps fehlt"; return null; }
        if (!a.TryGetProperty("at", out var at)
            || at.ValueKind != JsonValueKind.String
            || !at.TryGetDateTimeOffset(out var stand))
        { fehler = "at fehlt"; return null; }
        // The count is checked before any entry is parsed: 1000 entries pass, 1001 are rejected
        // outright.
        if (apps.GetArrayLength() > MaxEintraege)
        { fehler = $"mehr als {MaxEintraege} Eintraege"; return null; }
        var liste = new List<ProgrammEintrag>();
        foreach (var e in apps.EnumerateArray())
        {
            // On failure the error text set by Eintrag is passed straight out through fehler.
            var eintrag = Eintrag(e, out fehler);
            if (eintrag is null) return null;
            liste.Add(eintrag);
        }
        return new ProgrammListe(liste.ToArray(), stand, geholtAm);
    }

    // Eintrag muss ganz sein (id, path, exe, state; until nur bei
    // zeitlimit)
    private static ProgrammEintrag? Eintrag(JsonElement o, out string? fehler)
    {
        // Preset so the non-object return below still reports a reason.
        fehler = "Eintrag ungueltig";
        if (o.ValueKind != JsonValueKind.Object) return null;
        var id = Text(o, "id");
        if (id is null || id.Length is 0 or > MaxId)
        { fehler = "Eintrag ohne id"; return null; }
        var path = Text(o, "path");
        if (path is null || path.Length is 0 or > MaxPfad)
        { fehler = "Eintrag ohne Programmpfad"; return null; }
        // A path that normalizes to an empty string is reported the same way as a missing path.
        var exe = ScreenTimePolicy.NormalizeApp(path);
        if (exe is not { Length: > 0 })
        { fehler = "Eintrag ohne Programmpfad"; return null; }
        var state = Text(o, "state");
        if (state is null) { fehler = "Eintrag ohne Zustand"; return null; }
        DateTimeOffset? until = null;
        // A missing or JSON-null until means no deadline; any other non-string or unparsable value
        // rejects the entry even when its state is not "timed".
        if (o.TryGetProperty("until", out var u) && u.ValueKind != JsonValueKind.Null)
        {
            if (u.ValueKind != JsonValueKind.String || !u.TryGetDateTimeOffset(out var t))
            { fehler = "until kein Zeitpunkt"; return null; }
            until = t;
        }
        // Unrecognized state strings become Unbekannt, which GesperrtAm treats as blocked.
        var zustand = state switch
        {
            "allow" => ProgrammZustand.Erlaubt,
            "block" => ProgrammZustand.Gesperrt,
            "timed" => ProgrammZustand.Befristet,
            _ => ProgrammZustand.Unbekannt
        };
        // Cleared only here, so callers see null exactly when an entry is returned.
        fehler = null;
        return new ProgrammEintrag(id, path, exe, zustand,
            zustand == ProgrammZustand.Befristet ? until : null);
    }

    /// <summary>
    /// A present but non-string value, such as a numeric id, yields null just like a missing one.
    /// </summary>
    private static string? Text(JsonElement o, string name)
        => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    // Dasselbe Grenzmass wie beim Lesen dieses Stores: Platte ist ohnehin
    // Angreiferland
    internal static bool Gueltig(ProgrammListe? l)
        => l?.Programme is { } e && e.Count <= MaxEintraege
           && e.All(x => x is not null
                         && x.Id is { Length: > 0 and <= MaxId }
                         && x.Pfad is { Length: > 0 and <= MaxPfad }
                         && x.Exe is { Length: > 0 } && x.Exe == ScreenTimePolicy.NormalizeApp(x.Pfad)
                         && Enum.IsDefined(x.Zustand)
                         && ((x.Zustand == ProgrammZustand.Befristet) || x.Bis is null));
}

/// <summary>
/// Lookups read the list through Volatile without locking, so Setzen swaps the whole list in one
/// reference write; the seen-names set is guarded by sync instead.
/// </summary>
public sealed class ProgrammSperren
{
    private readonly System.Threading.Lock sync = new();
    private readonly HashSet<string> gesehen = new(StringComparer.Ordinal);

    /// <summary>
    /// Once 300 names are held, new ones are dropped until Gemeldet removes some; repeats of a held
    /// name take no extra room.
    /// </summary>
    public const int MaxGesehen = 300;
    private const int MaxName = 260;
    private ProgrammListe liste;

    public ProgrammSperren(ProgrammListe? start = null)
        => liste = start ?? ProgrammListe.Leer;

    public ProgrammListe Liste => System.Threading.Volatile.Read(ref liste);

    public void Setzen(ProgrammListe neu)
        => System.Threading.Volatile.Write(
            ref liste, neu ?? throw new ArgumentNullException(nameof(neu)));

    /// <summary>
    /// Any matching entry that blocks is enough: if the same exe appears as both allow and block,
    /// the block wins. An empty normalized name is never blocked.
    /// </summary>
    public bool Gesperrt(string app, DateTimeOffset jetzt)
    {
        var norm = ScreenTimePolicy.NormalizeApp(app);
        if (norm.Length is 0) return false;
        foreach (var e in Liste.Programme)
            if (string.Equals(e.Exe, norm, StringComparison.Ordinal) && e.GesperrtAm(jetzt)) return true;
        return false;
    }

    // Nur ausfuehrbare Dateinamen mit Endung passen
    public void Gesehen(string app)
    {
        var n = ScreenTimePolicy.NormalizeApp(app);
        if (n.Length is 0 or > MaxName || !n.EndsWith(".exe", StringComparison.Ordinal)
            || n.Any(char.IsControl))
            return;
        // The cap is checked under the same lock as the add, so concurrent callers cannot push the
        // count past MaxGesehen.
        lock (sync) if (gesehen.Count < MaxGesehen) gesehen.Add(n);
    }

    // Alphabetisch: der Vorrat kommt aus einer Menge, deren Reihenfolge wir
    // nicht versprechen
    public IReadOnlyList<string> GesehenListe()
    {
        // The sorted copy is made under the lock, so callers get a snapshot that later Gesehen
        // calls do not change.
        lock (sync) return gesehen.Order(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Names not in the set are ignored; removal frees room under the cap.
    /// </summary>
    internal void Gemeldet(IEnumerable<string> namen)
    {
        lock (sync) foreach (var n in namen) gesehen.Remove(n);
    }
}

public sealed class ProgrammListenStore
{
    public string Datei { get; }
    private readonly string dir;
    public const string DateiName = "programm-liste.json";
    private readonly IReadOnlyCollection<SecurityIdentifier>? extra;

    /// <summary>
    /// The directory is prepared before Datei is set, and the extra SIDs are kept for every later
    /// permission check.
    /// </summary>
    public ProgrammListenStore(string datenordner,
        IReadOnlyCollection<SecurityIdentifier>? zusaetzlichVollzugriff = null)
    {
        dir = Path.GetFullPath(datenordner);
        extra = zusaetzlichVollzugriff;
        PrivateStoreFiles.PrepareDirectory(dir, extra);
        Datei = Path.Combine(dir, DateiName);
    }

    /// <summary>
    /// A missing file yields the empty list; an existing file must pass the privacy check and
    /// Gueltig, otherwise an exception is thrown.
    /// </summary>
    public ProgrammListe Laden()
    {
        if (!File.Exists(Datei)) return ProgrammListe.Leer;
        PrivateStoreFiles.CheckPrivate(Datei, false, extra);
        using var fs = new FileStream(Datei, FileMode.Open, FileAccess.Read, FileShare.Read);
        var l = JsonSerializer.Deserialize<ProgrammListe>(fs, ScreenTimeJson.Options);
        if (!ProgrammListenFormat.Gueltig(l))
            throw new JsonException("Programmliste unplausibel");
        return l!;
    }

    /// <summary>
    /// Writes to a fresh temp name opened with CreateNew, flushes to disk, then moves it over
    /// Datei; if anything throws before the move, finally removes the leftover temp file.
    /// </summary>
    public void Speichern(ProgrammListe l)
    {
        var temp = Path.Combine(dir, $"programm-liste.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var fs = PrivateStoreFiles.OpenPrivate(temp, FileMode.CreateNew, extra))
            { JsonSerializer.Serialize(fs, l, ScreenTimeJson.Options); fs.Flush(true); }
            PrivateStoreFiles.ReplaceByMove(temp, Datei);
            PrivateStoreFiles.CheckPrivate(Datei, false, extra);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// For the listed failure types the file is renamed to Datei plus ".defekt-" and a UTC
    /// timestamp, and the empty list is returned.
    /// </summary>
    public ProgrammListe LadenOderBeiseite(Action<string> log)
    {
        try { return Laden(); }
        catch (Exception e) when (e is JsonException or IOException
            or UnauthorizedAccessException or InvalidOperationException
            or NotSupportedException)
        {
            try
            {
                File.Move(Datei, Datei + ".defekt-" +
                    DateTime.UtcNow.ToString("yyyyMMdd-HHmmss",
                        CultureInfo.InvariantCulture));
            }
            catch (Exception m) when (m is IOException or UnauthorizedAccessException)
            {
                // When the rename fails, the unreadable file stays under its name, and the empty
                // list is still returned.
                log("programme: defekte Liste nicht beiseitelegbar (" + m.GetType().Name + ")");
                return ProgrammListe.Leer;
            }
            log("programme: gespeicherte Liste unlesbar (" + e.GetType().Name
                + ") - beiseitegelegt, neuer Abruf");
            return ProgrammListe.Leer;
        }
    }
}
