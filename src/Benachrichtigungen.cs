using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenvaRix;

/// <summary>
/// Empfänger als Zahl ODER als Text (chat_id): sowohl eine Zahl als auch dieselbe Zahl in Anführungszeichen ist gültig.
/// Beim Schreiben immer Text.
/// </summary>
internal sealed class ZahlOderText : JsonConverter<string>
{
    public override string Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) => r.TokenType switch
    {
        JsonTokenType.String => r.GetString() ?? "",
        JsonTokenType.Number => r.TryGetInt64(out var n) ? n.ToString(CultureInfo.InvariantCulture) : "",
        JsonTokenType.Null   => "",
        _ => throw new JsonException("TelegramChatId: Text oder Zahl erwartet."),
    };

    public override void Write(Utf8JsonWriter w, string v, JsonSerializerOptions o) => w.WriteStringValue(v);
}

/// <summary>
/// Die Schalter der Benachrichtigungen, die die Eltern im Eltern-Web ändern.
/// </summary>
public sealed class BenachrichtigungsEinstellungen
{
    public bool Aktiv { get; set; }
    public bool DomainAnzeigen { get; set; }

    /// <summary>
    /// Die Ereignisarten, die ausgeschaltet sind.
    /// </summary>
    public List<string> Aus { get; set; } = new();

    /// <summary>
    /// Ein Testereignis geht immer durch, auch wenn der Schalter der Art aus steht.
    /// Sonst ließe sich die Zustellung nicht prüfen.
    /// </summary>
    public bool An(EreignisArt a) => a == EreignisArt.Test || !Aus.Contains(EreignisArten.Id(a));

    internal BenachrichtigungsEinstellungen Kopie() => new()
    {
        Aktiv = Aktiv,
        DomainAnzeigen = DomainAnzeigen,
        Aus = Aus.ToList(),
    };
}

/// <summary>
/// Das, was der Ablauf sich merkt. Darin sind bewusst keine Namen oder Gründe gespeichert,
/// nur Schlüssel und Uhrzeiten.
/// </summary>
internal sealed class BenachrichtigungsZustand
{
    /// <summary>Wann zu einem Schlüssel zuletzt gesendet wurde; für die Entprellung.</summary>
    public Dictionary<string, DateTimeOffset> Zuletzt { get; set; } = new();

    /// <summary>Gemeldete, noch offene Probleme je Schlüssel, mit der Angabe, ob sie dringend waren.</summary>
    public Dictionary<string, bool> Offen { get; set; } = new();

    /// <summary>Einmalige Vorgänge, die schon bekanntgemacht oder bewusst gelassen wurden; schützt vor Wiederholung.</summary>
    public Dictionary<string, DateTimeOffset> Erledigt { get; set; } = new();

    /// <summary>Wann Zustellversuche stattfanden, für die Obergrenze.</summary>
    public List<DateTimeOffset> Gesendet { get; set; } = new();

    /// <summary>Gemerkte Kennungen mit ihrer Frist.</summary>
    public Dictionary<string, DateTimeOffset> Gemerkt { get; set; } = new();
}

/// <summary>
/// Ein Eintrag im Verlauf, den das Cockpit zeigt. Bewusst ohne Namen und ohne Gründe.
/// Nur Uhrzeit, Art und Ergebnis, also etwa "gesendet" oder "kein-token".
/// </summary>
public sealed record VerlaufEintrag(DateTimeOffset Zeit, string Art, string Ergebnis);

/// <summary>
/// Meldet wichtige Ereignisse per Telegram an die Eltern.
///
/// Mögliche Ergebnisse: gesendet, aus, schalter-aus, ruhezeit, entprellt, kein-chat, kein-token,
/// gesperrt, rate-limit sowie fehler:&lt;Code&gt;, wenn der Dienst abgewiesen hat.
/// Je Stunde gibt es höchstens 20 Zustellversuche.
/// </summary>
public sealed class Benachrichtiger
{
    private readonly string zustandDatei;
    private readonly string einstellungenDatei;
    private readonly string chat;
    private readonly ITelegramSender sender;
    private readonly TimeProvider uhr;
    private readonly ProduktLog? log;
    private readonly TimeZoneInfo zone;
    private readonly SemaphoreSlim sperre = new(1, 1);
    private BenachrichtigungsEinstellungen einst;
    private readonly BenachrichtigungsZustand zustand;
    public static readonly TimeSpan Entprellung = TimeSpan.FromHours(6);
    private static readonly TimeSpan Merkdauer  = TimeSpan.FromDays(7);
    public const int MaxProStunde = 20;
    /// <summary>Die Obergrenze, wie die Bedienseite sie nennt.</summary>
    public const int Stundenlimit = MaxProStunde;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>Was die Regelschleife meldet, wenn der automatische Ablauf steht.</summary>
    public const string AblaufGestoert = "Ablauf gestört:";

    /// <summary>
    /// Was zuletzt je Schlüssel protokolliert wurde, damit gleiche Ergebnisse
    /// nicht wiederholt ins Log gehen.
    /// </summary>
    private readonly Dictionary<string, string> protokolliert = new();

    /// <summary>Die angestoßenen Zustellungen, auf die das Cockpit vor dem Beenden warten kann.</summary>
    private readonly List<Task> laufend = new();
    private readonly List<VerlaufEintrag> verlauf = new();

    /// <summary>
    ///     Lädt Zustand und Einstellungen aus dem Datenordner, der vorher angelegt wird.
    /// </summary>
    public Benachrichtiger(string ordner, BenachrichtigungsKonfig konfig, ITelegramSender sender,
                           TimeProvider uhr, ProduktLog? log, TimeZoneInfo? zone = null)
    {
        var ordnerPfad = Path.GetFullPath(ordner);
        Directory.CreateDirectory(Path.GetDirectoryName(ordnerPfad)!);
        PrivateStoreFiles.PrepareDirectory(ordnerPfad, null);
        zustandDatei      = Path.Combine(ordnerPfad, "zustand.json");
        einstellungenDatei = Path.Combine(ordnerPfad, "einstellungen.json");
        chat              = (konfig.TelegramChatId ?? "").Trim();
        this.sender       = sender;
        this.uhr          = uhr;
        this.log          = log;
        // Quiet hours are 22:00–07:00 in this zone. The default zone is used when the caller
        // passes none.
        this.zone         = zone ?? TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid");
        einst             = Laden<BenachrichtigungsEinstellungen>(einstellungenDatei) ?? new();
        // Nur bekannte Arten bleiben.
        einst.Aus         = einst.Aus.Where(x => EreignisArten.TryParse(x, out _)).Distinct().ToList();
        zustand           = Laden<BenachrichtigungsZustand>(zustandDatei) ?? new();
    }

    public bool ChatEingerichtet => TelegramBotSender.ChatGueltig(chat);

    /// <summary>Nur die letzten vier Stellen des Chats gehen nach außen.</summary>
    public string? ChatMaskiert => ChatEingerichtet ? "…" + chat[^4..] : null;

    public bool TokenEingerichtet => sender.Eingerichtet;

    /// <summary>Chat, Schalter und Token müssen vorliegen.</summary>
    public bool Aktiv => ChatEingerichtet && Einstellungen.Aktiv && sender.Eingerichtet;

    public BenachrichtigungsEinstellungen Einstellungen
    {
        // A copy is returned so that callers cannot change the internal settings without the lock.
        get { sperre.Wait(); try { return einst.Kopie(); } finally { sperre.Release(); } }
    }

    /// <summary>Die letzten Verlaufseinträge, neueste zuerst.</summary>
    public IReadOnlyList<VerlaufEintrag> Verlauf
    {
        get { lock (verlauf) { return verlauf.AsEnumerable().Reverse().ToList(); } }
    }
    public bool Ruhezeit(DateTimeOffset t)
    {
        var lokal = TimeZoneInfo.ConvertTime(t, zone);
        // The end hour is exclusive: 06:59 is quiet, 07:00 is not. From 22:00 on it is quiet.
        return lokal.Hour >= 22 || lokal.Hour < 7;
    }

    public async Task<MeldeErgebnis> Melden(Ereignis e, CancellationToken ct)
    {
        await sperre.WaitAsync(ct);
        try
        {
            var jetzt = uhr.GetUtcNow();
            // Cleanup runs before the checks, so entries older than seven days no longer debounce.
            // Zuletzt keys that are still open are kept.
            Aufraeumen(jetzt);
            var k = e.Schluessel;

            // Checks run in a fixed order and the first match wins: off, then the type switch,
            // then debounce, then quiet hours. Red events skip only the quiet-hours check, never
            // the debounce or the switch. One-off events are debounced against Erledigt for as
            // long as the entry lives; recurring ones use Zuletzt for six hours.
            var sperrgrund = !ChatEingerichtet || !einst.Aktiv ? "aus"
                : !einst.An(e.Art)                           ? "schalter-aus"
                : e.Einmalig && zustand.Erledigt.ContainsKey(k) ? "entprellt"
                : !e.Einmalig && zustand.Zuletzt.TryGetValue(k, out var frueher) && jetzt - frueher < Entprellung ? "entprellt"
                : !e.Rot     && Ruhezeit(jetzt)                 ? "ruhezeit" : null;

            // A one-off event whose type is switched off is still marked as done. Turning the
            // switch back on later will then not replay it within the seven days it is kept.
            if (sperrgrund == "schalter-aus" && e.Einmalig) { zustand.Erledigt[k] = jetzt; Speichern(); }

            // Only when no reason blocks it does delivery run. Quiet hours or debounce mean no
            // message and no change to the state.
            var ergebnis = sperrgrund ?? await Zustellen(e.Text, jetzt, ct);

            // State changes only on a real send. A failed, throttled or blocked attempt leaves
            // Zuletzt untouched, so the next report tries again right away.
            if (ergebnis == "gesendet")
            {
                zustand.Zuletzt[k] = jetzt;
                // A recurring event is recorded as open together with its red flag. Erholt later
                // sends the all-clear, and that flag decides whether the all-clear may break quiet
                // hours.
                if (e.Einmalig) zustand.Erledigt[k] = jetzt; else zustand.Offen[k] = e.Rot;
                Speichern();
            }
            Protokoll(EreignisArten.Id(e.Art), k, ergebnis);
            return new(ergebnis);
        }
        finally { sperre.Release(); }
    }
    public async Task<MeldeErgebnis> Erholt(Erholung e, CancellationToken ct)
    {
        await sperre.WaitAsync(ct);
        try
        {
            var jetzt = uhr.GetUtcNow();
            var k     = e.Schluessel;
            // Ohne offene Meldung gibt es auch keine Entwarnung.
            if (!zustand.Offen.TryGetValue(k, out var warDringend))
                return new("kein-problem");
            var ergebnis = !ChatEingerichtet || !einst.Aktiv ? "aus"
                : !einst.An(e.Art)                           ? "schalter-aus"
                : (!warDringend && Ruhezeit(jetzt))         ? "ruhezeit" : null;
            // When the type is switched off or notifications are off, the open problem is dropped
            // without a message, so no all-clear can come later. Quiet hours leave it open, and it
            // is tried again on the next recovery report.
            if (ergebnis is "aus" or "schalter-aus") { zustand.Offen.Remove(k); Speichern(); }
            ergebnis ??= await Zustellen(e.Text, jetzt, ct);
            if (ergebnis == "gesendet") { zustand.Offen.Remove(k); Speichern(); }
            // The " erholt" suffix keeps recovery results apart from the report results of the
            // same key in the duplicate check of Protokoll.
            Protokoll(EreignisArten.Id(e.Art), k + " erholt", ergebnis);
            return new(ergebnis);
        }
        finally { sperre.Release(); }
    }
    /// <summary>
    /// Ändert nur die übergebenen Schalter und speichert sie. Gibt einen Fehlertext zurück, wenn eine
    /// Ereignisart unbekannt ist; dann bleibt alles unverändert.
    /// </summary>
    public string? Aendern(bool? aktiv = null, bool? domainAnzeigen = null, Dictionary<string, bool>? ereignisse = null, string wer = "")
    {
        foreach (var id in ereignisse?.Keys ?? Enumerable.Empty<string>())
            if (!EreignisArten.TryParse(id, out _)) return "Unbekannte Ereignisart.";
        sperre.Wait();
        try
        {
            var neu = einst.Kopie();
            if (aktiv is { } a) neu.Aktiv = a;
            if (domainAnzeigen is { } d) neu.DomainAnzeigen = d;
            foreach (var (id, an) in ereignisse ?? [])
            {
                neu.Aus.Remove(id);
                if (!an) neu.Aus.Add(id);
            }
            Schreiben(einstellungenDatei, neu);
            einst = neu;
        }
        finally { sperre.Release(); }
        Log("Einstellungen durch " + Anzeige(wer, "unbekannt") + " geändert.");
        return null;
    }

    public async Task<MeldeErgebnis> Testnachricht(string wer, CancellationToken ct)
    {
        await sperre.WaitAsync(ct);
        try
        {
            var jetzt = uhr.GetUtcNow();
            Aufraeumen(jetzt);
            string ergebnis;
            // A test ignores the master switch, the type switches, quiet hours and debounce. Only
            // the chat, the token, the block and the hourly cap stop it.
            if (!ChatEingerichtet) { ergebnis = "kein-chat"; }
            else ergebnis = await Zustellen(
                "Testnachricht vom FamilyGuard Cockpit (ausgelöst von " + Anzeige(wer, "Eltern") +
                "). Hier kommen nur Hinweise – Entscheidungen bitte im Eltern-Web nach Anmeldung.", jetzt, ct);
            Log("Testnachricht durch " + wer + ": " + ergebnis);
            // The test goes straight into the history under "test" and skips Protokoll, so every
            // test is recorded even when the result repeats.
            Merke("test", ergebnis);
            return new(ergebnis);
        }
        finally { sperre.Release(); }
    }

    /// <summary>
    /// Eine Warnung aus dem Betrieb. Nur <see cref="AblaufGestoert"/>, fehlgeschlagene Sicherungen und
    /// beschädigte Dateien werden an die Eltern gemeldet, im Hintergrund; alle anderen Warnungen bleiben im Cockpit.
    /// </summary>
    public void Warnung(string meldung)
    {
        // The checks are tested in this order. A message that contains both
        // "Sicherung"/"fehlgeschlagen" and "beschädigt" is reported as a failed backup.
        var e = meldung.StartsWith(AblaufGestoert, StringComparison.Ordinal)
            ? new Ereignis(EreignisArt.FreigabeAbgelaufen, "ablauf:gestoert", true,
                "⚠️ Familien-Cockpit: Automatischer Ablauf befristeter Freigaben gestört – "
                + "Freigaben laufen evtl. nicht ab. Bitte im Cockpit prüfen (Details im Cockpit-Log).", false)
            : meldung.Contains("Sicherung", StringComparison.OrdinalIgnoreCase)
              && meldung.Contains("fehlgeschlagen", StringComparison.OrdinalIgnoreCase)
                ? new Ereignis(EreignisArt.SicherungFehler, "sicherung:fehlgeschlagen", true,
                    "⚠️ Familien-Cockpit: Sicherung fehlgeschlagen – eine Datensicherung konnte nicht erstellt werden. "
                    + "Details im Cockpit-Log.", false)
                : meldung.Contains("beschädigt", StringComparison.OrdinalIgnoreCase)
                  || meldung.Contains("beschaedigt", StringComparison.OrdinalIgnoreCase)
                    ? new Ereignis(EreignisArt.SicherungFehler, "sicherung:integritaet", true,
                        "⚠️ Familien-Cockpit: Integritätsprüfung – eine beschädigte Datei wurde erkannt und aus "
                        + "der Sicherung zurückgespielt. Bitte im Cockpit prüfen.", false)
                    : null;
        if (e is null) return;

        // Im Hintergrund zustellen, damit der Aufrufer nicht wartet.
        var aufgabe = Task.Run(async () =>
        {
            // Melden takes the same semaphore and serialises itself. CancellationToken.None makes
            // sure a background warning is never dropped by the caller being cancelled.
            try { await Melden(e, CancellationToken.None); }
            catch (Exception ausnahme) when (ausnahme is not OutOfMemoryException)
            { Log("Warnung nicht zugestellt: " + ausnahme.GetType().Name); }
        });
        // Finished tasks are removed on every add, so the list only holds unfinished deliveries
        // and does not keep growing.
        lock (laufend)
        {
            laufend.RemoveAll(x => x.IsCompleted);
            laufend.Add(aufgabe);
        }
    }

    /// <summary>Wartet auf die zuletzt noch laufenden Zustellungen. Das Cockpit ruft es beim Beenden auf.</summary>
    public Task Leeren() { lock (laufend) return Task.WhenAll(laufend.ToArray()); }
    internal IReadOnlyDictionary<string, DateTimeOffset> Gemerkt()
    {
        // Synchronous wait on the same semaphore that the async methods use. It must not be called
        // while holding it, or it will deadlock.
        sperre.Wait();
        try { return new Dictionary<string, DateTimeOffset>(zustand.Gemerkt); }
        finally { sperre.Release(); }
    }
    internal void Merken(string id, DateTimeOffset bis)
    {
        sperre.Wait();
        try
        { if (!zustand.Gemerkt.TryGetValue(id, out var frueher) || frueher != bis)
              { zustand.Gemerkt[id] = bis; Speichern(); } }
        finally { sperre.Release(); }
    }
    internal void Vergessen(string id)
    {
        sperre.Wait();
        try
        { if (zustand.Gemerkt.Remove(id)) Speichern(); }
        finally { sperre.Release(); }
    }

    private async Task<string> Zustellen(string text, DateTimeOffset jetzt, CancellationToken ct)
    {
        if (!sender.Eingerichtet) return "kein-token";
        if (sender.GesperrtBis > jetzt) return "gesperrt";
        // The cap is a sliding window. With 20 attempts in the last hour, the 21st is refused
        // until the oldest one is at least 60 minutes old.
        zustand.Gesendet.RemoveAll(t => jetzt - t >= TimeSpan.FromHours(1));
        if (zustand.Gesendet.Count >= MaxProStunde) return "rate-limit";
        var er = await sender.Senden(chat, Bereinigen(text), ct);
        // Jeder Versuch zählt für die Obergrenze.
        if (er.Versuche > 0) { zustand.Gesendet.Add(jetzt); Speichern(); }
        return er.Ok ? "gesendet"
             : er.Code == "gesperrt" ? "gesperrt"
             : "fehler:" + er.Code;
    }

    private void Aufraeumen(DateTimeOffset jetzt)
    {
        // A one-off key becomes reportable again seven days after its last record.
        foreach (var k in zustand.Erledigt.Where(x => jetzt - x.Value > Merkdauer).Select(x => x.Key).ToList())
            zustand.Erledigt.Remove(k);
        foreach (var k in zustand.Zuletzt.Where(x => jetzt - x.Value > Merkdauer && !zustand.Offen.ContainsKey(x.Key)).Select(x => x.Key).ToList())
            zustand.Zuletzt.Remove(k);
        // Gemerkte Einträge verfallen sieben Tage nach ihrer Frist.
        foreach (var k in zustand.Gemerkt.Where(x => jetzt - x.Value > Merkdauer).Select(x => x.Key).ToList())
            zustand.Gemerkt.Remove(k);
        zustand.Gesendet.RemoveAll(t => jetzt - t >= TimeSpan.FromHours(1));
    }

    /// <summary>Keine Steuerzeichen außer Zeilenumbrüchen, höchstens 1000 Zeichen.</summary>
    internal static string Bereinigen(string text)
    {
        var sauber = new string(text.Where(c => c == '\n' || !char.IsControl(c)).ToArray()).Trim();
        // Trimming happens before the cut, so the 1000 characters are counted without leading or
        // trailing whitespace. Control characters other than '\n' are removed before the length
        // check.
        return sauber.Length <= 1000 ? sauber : sauber[..1000];
    }

    /// <summary>Nur Buchstaben, Ziffern, Leerzeichen, '-', '.' und '_', höchstens 40 Zeichen; sonst der Ersatz.</summary>
    internal static string Anzeige(string? s, string ersatz)
    {
        var sauber = new string((s ?? "").Where(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_').ToArray()).Trim();
        // Example: "Anna<script>" becomes "Annascript". A string made only of removed characters
        // turns into the fallback.
        return sauber.Length == 0 ? ersatz : (sauber.Length <= 40 ? sauber : sauber[..40]);
    }

    /// <summary>Kurze Kennungen aus ASCII-Buchstaben, Ziffern, '-' und '_' bleiben unverändert, alle anderen werden gehasht und gekürzt.</summary>
    internal static string Id(string? s) =>
        s is { Length: > 0 and <= 64 } && s.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_')
            ? s
            : "h" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s ?? ""))).Substring(0, 16);

    /// <summary>
    /// Schreibt das Ergebnis ins Log und in den Verlauf; ein unverändertes Ergebnis außer "gesendet"
    /// wird je Schlüssel nur einmal festgehalten.
    /// </summary>
    private void Protokoll(string art, string schluessel, string grund)
    {
        lock (protokolliert)
        {
            // Only an unchanged repeat of a result other than "gesendet" is skipped. After a
            // different result, the same one is logged again.
            if (grund != "gesendet" && protokolliert.TryGetValue(schluessel, out var frueher) && frueher == grund) return;
            protokolliert[schluessel] = grund;
        }
        Log($"{art} {schluessel}: {grund}");
        Merke(art, grund);
    }

    private void Merke(string art, string grund)
    {
        lock (verlauf)
        {
            verlauf.Add(new VerlaufEintrag(uhr.GetUtcNow(), art, grund));
            // The history keeps at most 30 entries, and the oldest is dropped first.
            if (verlauf.Count > 30) verlauf.RemoveAt(0);
        }
    }

    private void Log(string text) => log?.Schreiben("benachrichtigung", text);

    private void Speichern()
    {
        // Ein Fehler beim Speichern des Zustands wird nur protokolliert.
        try { Schreiben(zustandDatei, zustand); }
        catch (Exception ausnahmen) when (ausnahmen is IOException or UnauthorizedAccessException or InvalidOperationException)
        { Log("Zustand nicht gespeichert: " + ausnahmen.GetType().Name); }
    }
    private static void Schreiben<T>(string datei, T wert)
    {
        // Erst in eine temporäre Datei schreiben, dann die Zieldatei ersetzen.
        var temp = datei + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var ziel = PrivateStoreFiles.OpenPrivate(temp, FileMode.CreateNew, null))
        {
            JsonSerializer.Serialize(ziel, wert, Json);
            // Flushing to disk before the swap makes sure the target file is replaced only by
            // fully written content.
            ziel.Flush(flushToDisk: true);
        }
        PrivateStoreFiles.ReplaceByMove(temp, datei);
    }
    private T? Laden<T>(string datei) where T : class
    {
        if (!File.Exists(datei)) return null;
        try
        {
            using var kanal = PrivateStoreFiles.OpenPrivate(datei, FileMode.Open, null);
            // Content that cannot be read falls back to default values. The damaged file stays in
            // place until the next Speichern overwrites it.
            return JsonSerializer.Deserialize<T>(kanal, Json);
        }
        catch (Exception ausnahmen) when (ausnahmen is IOException or UnauthorizedAccessException
                                            or InvalidOperationException or JsonException)
        { Log(Path.GetFileName(datei) + " nicht lesbar (" + ausnahmen.GetType().Name + ") – Standardwerte"); return null; }
    }
}

public sealed record Action1Kritisch(string Geraet, int Anzahl);
