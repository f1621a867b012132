/*
 * Keeps a JSON journal of website release, revocation and expiry orders, and runs each order
 * through the settings writer only after recording it as uncertain. Ausfuehren holds the marker
 * file open, loads and prunes the journal, appends the order as Ungewiss and saves it. It then
 * runs the writer action and marks the entry Verifiziert only when the result is verified, so any
 * failure in between leaves the entry Ungewiss. Uncertain entries block AutomatischerAblauf until
 * Aufklaeren checks a release order against the current settings and records Verifiziert or
 * NichtAusgefuehrt. Every load and save validates the whole journal, and errors other than
 * DienstFehler and cancellation surface as a 503 with no retry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace FenvaRix;

/// <summary>Durable Freigabe-/Widerruf-/Ablaufaufträge mit Ungewiss-Sperre; keine automatische Wiederholung.</summary>
public sealed class BrowseAuftraege
{
    /// <summary>
    /// Hard cap on stored entries, checked in Validate; Widerrufen and Ablauf orders may fill the
    /// journal up to this count.
    /// </summary>
    internal const int MaxEintraege = 1000;
    /// <summary>
    /// Freigeben orders are refused once the pruned journal plus the new order would exceed this
    /// count, so the last 100 slots can only be taken by Widerrufen and Ablauf orders.
    /// </summary>
    internal const int FreigabeGrenze = 900;
    /// <summary>
    /// Settled entries older than this are dropped by Bereinigen.
    /// </summary>
    internal static readonly TimeSpan Aufbewahrung = TimeSpan.FromDays(30);
    private readonly BrowseAdGuard writer;
    private readonly DienstSperrenApi api;
    /// <summary>
    /// zielHash is written into a new journal and must match on every load, so a journal created
    /// for another target fails validation.
    /// </summary>
    private readonly string root, file, zielHash;
    private readonly Action<string>? warnung;
    public BrowseAuftraege(DienstSperrenApi api, string auditPfad, string speicherPfad,
        Action<string>? warnung = null)
    {
        // The writer performs the settings changes that Ausfuehren records before and after.
        writer = new BrowseAdGuard(api, auditPfad);
        zielHash = api.ZielHash;
        this.api = api;
        this.warnung = warnung;
        // A full path makes the marker, journal and temp files all resolve under one fixed
        // directory.
        root = Path.GetFullPath(speicherPfad);
        file = Path.Combine(root, "auftraege.json");
    }
    public WebsiteAuftrag[] Lesen()
    {
        // Any failure here, including a missing or invalid journal, is reported as the generic
        // storage error.
        try { using var _ = Oeffnen(); return Load().Auftraege; }
        catch (Exception) { throw SpeicherFehler(); }
    }
    public Task<WebsiteErgebnis> Freigeben(string auftragId, WebsiteFreigabe freigabe, string revision,
        bool bestaetigung, DateTimeOffset jetzt, CancellationToken ct = default)
    {
        // bestaetigung must be true, and the Freigabe must pass FreigabeGueltig for the current
        // time before the journal is touched.
        if (!Id(auftragId) || !bestaetigung || !Revision(revision)
            || !FreigabeGueltig(freigabe, jetzt))
            throw new DienstFehler(400, "Gültiger Auftrag, Freigabe, Revision und ausdrückliche Bestätigung erforderlich.");
        // The order enters the journal as Ungewiss with no result, and Ausfuehren upgrades it only
        // after the writer confirms.
        return Ausfuehren(new WebsiteAuftrag(auftragId, "Freigeben", freigabe.Id, freigabe, revision, jetzt,
            "Ungewiss", null),
            () => writer.Freigeben(freigabe, revision, bestaetigung, jetzt, ct), ct);
    }
    public Task<WebsiteErgebnis> Widerrufen(string auftragId, string freigabeId, string revision,
        bool bestaetigung, DateTimeOffset jetzt, CancellationToken ct = default)
    {
        if (!Id(auftragId) || !Id(freigabeId) || !Revision(revision) || !bestaetigung)
            throw new DienstFehler(400, "Gültiger Auftrag, Freigabe-ID, Revision und ausdrückliche Bestätigung erforderlich.");
        // Revocations carry only the Freigabe-ID and no Freigabe object, matching the rule
        // Validate enforces for Widerrufen.
        return Ausfuehren(new WebsiteAuftrag(auftragId, "Widerrufen", freigabeId, null, revision, jetzt,
            "Ungewiss", null),
            () => writer.Widerrufen(freigabeId, revision, bestaetigung, ct), ct);
    }
    public Task<WebsiteErgebnis> Ablauf(string auftragId, string revision, DateTimeOffset jetzt, CancellationToken ct = default)
    {
        if (!Id(auftragId) || !Revision(revision))
            throw new DienstFehler(400, "Gültiger Ablaufauftrag und aktuelle Revision erforderlich.");
        // Expiry orders use an empty FreigabeId, which Validate requires for Ablauf.
        return Ausfuehren(new WebsiteAuftrag(auftragId, "Ablauf", "", null, revision, jetzt, "Ungewiss", null),
            () => writer.Ablauf(revision, jetzt, ct), ct);
    }
    internal static void PruefeGeklaert(WebsiteAuftrag[] auftraege)
    {
        // Any Ungewiss entry blocks the call, whatever its action.
        if (auftraege.Any(x => x.Zustand == "Ungewiss"))
            throw new DienstFehler(409, "Automatischer Ablauf gesperrt: ungewissen Website-Auftrag zuerst aufklären. Keine automatische Wiederholung.");
    }
    internal Task<WebsiteErgebnis> AutomatischerAblauf(string auftragId, string revision,
        DateTimeOffset jetzt, CancellationToken ct = default)
    {
        if (!Id(auftragId) || !Revision(revision))
            throw new DienstFehler(400, "Gültiger Ablaufauftrag und aktuelle Revision erforderlich.");
        // Unlike Ablauf, this passes nurGeklaert, so the journal must hold no Ungewiss entry
        // before the order is even recorded.
        return Ausfuehren(new WebsiteAuftrag(auftragId, "Ablauf", "", null, revision, jetzt, "Ungewiss", null),
            () => writer.AutomatischerAblauf(revision, jetzt, ct), ct, nurGeklaert: true);
    }
    /// <summary>Prüft ausschließlich die Freigabe-ID in den aktuellen Einstellungen; verändert nie das Browsing.</summary>
    internal async Task<bool> Aufklaeren(string auftragId, WebsiteFreigabe erwartet, CancellationToken ct)
    {
        try
        {
            using var _ = Oeffnen(); var data = Load();
            // A null auftragId, or an ID not in the journal, skips the journal update, and only
            // the live settings are checked.
            int i = auftragId == null ? -1 : Array.FindIndex(data.Auftraege, x => x.Id == auftragId);
            // A known order must be a Freigeben whose stored Freigabe equals erwartet; otherwise
            // nothing is read or changed.
            if (i >= 0 && (data.Auftraege[i].Aktion != "Freigeben"
                || data.Auftraege[i].Freigabe != erwartet))
                throw new DienstFehler(409, "Auftrag passt nicht zur Freigabe. Nichts geändert.");
            // Settings are read while holding the API's write semaphore, which is released even if
            // the read fails.
            await api.SchreibSperre.WaitAsync(ct);
            JsonNode json;
            try { json = await api.Einstellungen(ct); }
            finally { api.SchreibSperre.Release(); }
            // A Freigabe with the same ID but different content is treated as a conflict, not as
            // present or absent.
            var aktuell = BrowseAdGuard.Gefunden(json, erwartet.Id);
            if (aktuell != null && aktuell != erwartet)
                throw new DienstFehler(409, "Freigabe-ID mit anderem Inhalt vorhanden. Nichts geändert.");
            bool found = aktuell != null;
            // Only Ungewiss entries are rewritten; a settled entry keeps its state, while the
            // return value still reports what the settings show. For example, found gives
            // Verifiziert with the revision taken from json, and not found gives NichtAusgefuehrt
            // with no result.
            if (i >= 0 && data.Auftraege[i].Zustand == "Ungewiss")
            {
                data.Auftraege[i] = data.Auftraege[i] with
                {
                    Zustand = found ? "Verifiziert" : "NichtAusgefuehrt",
                    Ergebnis = found ? new WebsiteErgebnis(true, true, DienstSperren.Revision(json)) : null
                };
                Save(data);      // nur nach positivem oder negativem Autoritätsnachweis
            }
            return found;
        }
        catch (DienstFehler) { throw; }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { throw SpeicherFehler(); }
    }
    /// <summary>
    /// Only the 32-character lowercase "N" form passes, because the parsed GUID must format back to
    /// exactly the input, so uppercase input fails.
    /// </summary>
    private static bool Id(string? value) => Guid.TryParseExact(value, "N", out var id) && id.ToString("N") == value;
    /// <summary>
    /// Exactly 64 hex digits, in either case.
    /// </summary>
    private static bool Revision(string? value) => value is not null && value.Length == 64
        && value.All(Uri.IsHexDigit);
    /// <summary>
    /// The domain must already be normalized, and Bis must have no sub-second part and lie after
    /// jetzt by at most 26 hours. For example, with jetzt at 10:00, Bis at 12:00:00 the next day
    /// passes but 12:00:01 fails.
    /// </summary>
    private static bool FreigabeGueltig(WebsiteFreigabe? value, DateTimeOffset jetzt) =>
        value is not null && Id(value.Id) && BrowseDomain.TryNormalize(value.Domain, out var d, out _)
        && d == value.Domain && value.Bis > jetzt && value.Bis - jetzt <= TimeSpan.FromHours(26)
        && value.Bis.Ticks % TimeSpan.TicksPerSecond == 0;
    private async Task<WebsiteErgebnis> Ausfuehren(WebsiteAuftrag auftrag, Func<Task<WebsiteErgebnis>> action,
        CancellationToken ct, bool nurGeklaert = false)
    {
        try
        {
            // Cancellation is checked here only before the journal is touched; the writer action
            // receives the token on its own.
            ct.ThrowIfCancellationRequested();
            // The marker stream stays open for the whole load, append, action and update sequence.
            using var _ = Oeffnen();
            var data = Load();
            if (nurGeklaert) BrowseAuftraege.PruefeGeklaert(data.Auftraege);
            // Duplicate IDs are refused so a repeated call cannot run the same order twice; the
            // caller must read the recorded outcome instead.
            if (data.Auftraege.Any(x => x.Id == auftrag.Id))
                throw new DienstFehler(409, "Auftrags-ID bereits vorhanden. Ausgang nachlesen; keine Wiederholung.");
            // Pruning happens in memory and is saved only together with the new order.
            var behalten = Bereinigen(data.Auftraege, auftrag.Zeitpunkt);
            var grenze = auftrag.Aktion == "Freigeben" ? FreigabeGrenze : MaxEintraege;
            // With 899 kept entries a Freigeben passes (899 + 1 = 900), and with 900 it is
            // refused, while Widerrufen or Ablauf still pass up to 999 kept entries.
            if (behalten.Length + 1 > grenze)
            {
                WarnWeg.Sicher(warnung,
                    $"Ablauf gestört: Website-Auftragsjournal voll ({behalten.Length} nicht bereinigbare " +
                    $"Einträge, davon {behalten.Count(x => x.Zustand == "Ungewiss")} ungewiss) – {auftrag.Aktion} abgelehnt.");
                throw new DienstFehler(503, "Website-Auftragsjournal voll: ungewisse Aufträge zuerst aufklären bzw. laufende Freigaben ablaufen lassen. Nichts geändert.");
            }
            // The order is saved as Ungewiss before the action runs, so an error or crash during
            // the action leaves a durable uncertain entry.
            data = data with { Auftraege = [.. behalten, auftrag] };
            Save(data);
            var ergebnis = await action();
            // An unverified result becomes InvalidDataException and therefore the 503 storage
            // error, leaving the entry Ungewiss.
            if (!ergebnis.Verifiziert) throw new InvalidDataException();
            // The new order is the last element of the array built above, so it is replaced in
            // place.
            data.Auftraege[^1] = auftrag with { Zustand = "Verifiziert", Ergebnis = ergebnis };
            Save(data);
            return ergebnis;
        }
        catch (DienstFehler) { throw; }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { throw SpeicherFehler(); }
    }
    internal static WebsiteAuftrag[] Bereinigen(WebsiteAuftrag[] auftraege, DateTimeOffset jetzt)
    {
        // raus collects indices to drop, starting with settled entries older than Aufbewahrung.
        var raus = new HashSet<int>();
        for (int i = 0; i < auftraege.Length; i++)
            if (Geklaert(auftraege[i], jetzt) && auftraege[i].Zeitpunkt < jetzt - Aufbewahrung)
                raus.Add(i);
        // extra is how many more settled entries must go for at most FreigabeGrenze − 1 to remain.
        // For example, 950 entries with 10 expired gives 950 − 10 − 899 = 41, so the 41 oldest
        // remaining settled entries are dropped, ties going by position. If too few entries are
        // settled, fewer are dropped and the capacity check in Ausfuehren decides.
        int extra = auftraege.Length - raus.Count - (FreigabeGrenze - 1);
        if (extra > 0)
            foreach (int i in Enumerable.Range(0, auftraege.Length)
                .Where(i => !raus.Contains(i) && Geklaert(auftraege[i], jetzt))
                .OrderBy(i => auftraege[i].Zeitpunkt).ThenBy(i => i).Take(extra).ToList())
                raus.Add(i);
        // The same array is returned when nothing is dropped; survivors keep their order.
        return raus.Count == 0 ? auftraege : auftraege.Where((a, i) => !raus.Contains(i)).ToArray();
    }
    /// <summary>
    /// An entry is settled when it is not Ungewiss and, for Freigeben, its release has already
    /// ended, so running releases are never pruned.
    /// </summary>
    private static bool Geklaert(WebsiteAuftrag x, DateTimeOffset jetzt) => x.Zustand != "Ungewiss"
        && (x.Aktion != "Freigeben" || x.Freigabe is not { } f || f.Bis <= jetzt);
    private static DienstFehler SpeicherFehler() => new(503,
        "Website-Auftragszustand nicht sicher lesbar oder speicherbar. Ausgang ungewiss; keine automatische Wiederholung oder Rücknahme.");
    private FileStream Oeffnen()
    {
        PrivateStoreFiles.PrepareDirectory(root);
        var marker = Path.Combine(root, "auftraege.lock");
        // Whether the marker exists decides between first-time setup and opening an existing
        // journal.
        bool existing = File.Exists(marker);
        var stream = PrivateStoreFiles.OpenPrivate(marker, existing ? FileMode.Open : FileMode.CreateNew);
        try
        {
            PrivateStoreFiles.NoLinks(file);
            if (!existing)
            {
                // A journal found without a marker is refused rather than adopted.
                if (File.Exists(file)) throw new InvalidDataException();
                // The marker holds the single byte 1, flushed to disk before the empty journal is
                // written.
                stream.WriteByte(1); stream.Flush(true);
                Save(new WebsiteAuftragsDaten(1, zielHash, []));
            }
            else if (stream.Length != 1 || stream.ReadByte() != 1 || !File.Exists(file))
                throw new InvalidDataException();
        }
        catch { stream.Dispose(); throw; }
        // The caller owns the returned stream and closes the marker by disposing it.
        return stream;
    }
    private WebsiteAuftragsDaten Load()
    {
        PrivateStoreFiles.CheckPrivate(file);
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        var length = fs.Length;
        // Files that are empty or larger than 1 MiB are rejected before parsing.
        if (length <= 0 || length > 1_048_576) throw new InvalidDataException();
        using var doc = JsonDocument.Parse(fs);
        // Duplicate property names are rejected at every nesting level, so a second value cannot
        // silently override the first during deserialization.
        KeineDoppeltenFelder(doc.RootElement);
        var data = JsonSerializer.Deserialize(doc.RootElement, WebsiteAuftragsJson.Default.WebsiteAuftragsDaten)
            ?? throw new JsonException();
        Validate(data); return data;
    }
    private static void KeineDoppeltenFelder(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var p in element.EnumerateObject())
            {
                if (!names.Add(p.Name)) throw new JsonException();
                KeineDoppeltenFelder(p.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var item in element.EnumerateArray()) KeineDoppeltenFelder(item);
    }
    private void Validate(WebsiteAuftragsDaten data)
    {
        // Besides field formats, these rules tie FreigabeId and Freigabe to the action and allow
        // NichtAusgefuehrt only for Freigeben. A verified result with a 64-hex revision is
        // required exactly when the entry is Verifiziert. Freigabe validity is checked against the
        // order's own Zeitpunkt, so stored releases still pass after Bis has passed.
        if (data.Schema != 1 || data.ZielHash != zielHash || data.Auftraege == null
            || data.Auftraege.Length > MaxEintraege || data.Auftraege.Any(x => x is null || !Id(x.Id)
            || !Revision(x.Revision)
            || x.Aktion is not ("Freigeben" or "Widerrufen" or "Ablauf")
            || x.Aktion == "Freigeben" && (!Id(x.FreigabeId) || !FreigabeGueltig(x.Freigabe, x.Zeitpunkt)
                || x.FreigabeId != x.Freigabe!.Id)
            || x.Aktion == "Widerrufen" && (!Id(x.FreigabeId) || x.Freigabe is not null)
            || x.Aktion == "Ablauf" && (x.FreigabeId != "" || x.Freigabe is not null)
            || x.Zustand is not ("Ungewiss" or "Verifiziert" or "NichtAusgefuehrt")
            || x.Zustand == "NichtAusgefuehrt" && x.Aktion is "Widerrufen" or "Ablauf"
            || x.Zustand == "Verifiziert" && x.Ergebnis?.Verifiziert != true
            || x.Zustand == "Verifiziert" && !Revision(x.Ergebnis?.Revision)
            || x.Zustand != "Verifiziert" && x.Ergebnis is not null)
            || data.Auftraege.Select(x => x.Id).Distinct(StringComparer.Ordinal).Count() != data.Auftraege.Length)
            throw new InvalidDataException();
    }
    private void Save(WebsiteAuftragsDaten data)
    {
        // Validation runs before writing, so a state that fails Validate is never written.
        Validate(data);
        // The temp file sits in the same directory, so the move replaces the journal instead of
        // rewriting it in place.
        var temp = Path.Combine(root, "pending-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            using (var fs = PrivateStoreFiles.OpenPrivate(temp, FileMode.CreateNew))
            {
                JsonSerializer.Serialize(fs, data, WebsiteAuftragsJson.Default.WebsiteAuftragsDaten);
                // This is the same 1 MiB limit as in Load, so a saved journal can be read back.
                if (fs.Length > 1_048_576) throw new InvalidDataException();
                fs.Flush(true);
            }
            PrivateStoreFiles.NoLinks(file);
            if (File.Exists(file)) PrivateStoreFiles.CheckPrivate(file);
            // overwrite is set only when the journal exists, so the first save creates it.
            File.Move(temp, file, overwrite: File.Exists(file));
            PrivateStoreFiles.CheckPrivate(file);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
