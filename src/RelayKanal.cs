using System.Security.Principal;
using System.Text.Json;

namespace FenvaRix;

/// <summary>Eine noch nicht vom Relay quittierte Rueckmeldung zu einer Regelversion.</summary>
public sealed record RelayAckEintrag(long Version, string Result, string Detail);

/// <summary>Die Quittung eines Wunsches mit Ergebnis, Versuchen und Tag.</summary>
public sealed record WunschQuittung(
    string WunschId, string Ergebnis, string Detail, int Versuche = 0, DateOnly? Tag = null)
{
    public int Versuche { get; set; } = Versuche;
}

/// <summary>Der gespeicherte Kanalzustand: das Konto, die Regel, die offenen
/// Quittungen, Anfragen und Entscheidungen. Das Geraetetoken lebt im Windows-Tresor.</summary>
public sealed class RelayKanalZustand {
    /// <summary>
    /// Deserialized from JSON, so any property may be null or default when absent from the file.
    /// </summary>
    public string RelayUrl { get; set; }
    public string DeviceId { get; set; }
    public string FamilyId { get; set; }
    public bool Widerrufen { get; set; }
    public long RegelVersion { get; set; }
    public ScreenTimePolicy Regel { get; set; }
    public string RegelHinweis { get; set; }
    public List<RelayAckEintrag> AcksOffen { get; set; } = new();
    public List<ScreenTimeRequest> AnfragenOffen { get; set; } = new();
    public Dictionary<string, string> AnfrageZuordnung { get; set; } = new();
    public long EntscheidungSeq { get; set; }
    public List<AnfrageEntscheidung> Entscheidungen { get; set; } = new();
    public List<WebsiteAnfrageInhalt> WebOffen { get; set; } = new();
    public Dictionary<string, WebsiteAnfrageInhalt> WebZuordnung { get; set; } = new();
    public Dictionary<string, WebsiteRueckmeldung> WebStand { get; set; } = new();
    public List<string> ErledigteWunschIds { get; set; } = new();
    public List<ScreenTimeGrant> ZeitFreigaben { get; set; } = new();
    public List<WunschQuittung> QuittungenOffen { get; set; } = new();
}

/// <summary>Beobachtung am Kanal, nach aussen lesbar.</summary>
public sealed record RelayKanalStatus(
    RelayKanalLage Lage, int Fehler, TimeSpan LetzteWartezeit,
    DateTimeOffset? LetzterKontakt, string LetzterFehler);

/// <summary>Ob der Kanal gerade verbunden ist und wann er zuletzt Kontakt hatte.</summary>
public sealed record KanalVerbindung(bool Verbunden, DateTimeOffset? LetzterKontakt);

/// <summary>Der Zustand unter dem Datenordner: der fortgeschriebene Stand des
/// gekoppelten Relays (<c>relay-kanal.json</c>).</summary>
public sealed class RelayKanalStore {
    private readonly string dir;
    private readonly string file;
    private readonly IReadOnlyCollection<SecurityIdentifier> zusatz;

    public RelayKanalStore(string datenordner, IReadOnlyCollection<SecurityIdentifier> zusatz = null) {
        dir = Path.GetFullPath(datenordner);
        this.zusatz = zusatz;
        PrivateStoreFiles.PrepareDirectory(dir, zusatz);
        file = Path.Combine(dir, "relay-kanal.json");
    }

    public string Datei => file;

    public RelayKanalZustand Laden() {
        // A missing file yields a fresh empty state instead of an error.
        if (!File.Exists(file)) {
            return new RelayKanalZustand();
        }
        // The file's permissions are checked before its content is read.
        PrivateStoreFiles.CheckPrivate(file, false, zusatz);
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A file whose JSON is the literal null throws instead of returning null.
        return JsonSerializer.Deserialize<RelayKanalZustand>(stream, ScreenTimeJson.Options)
            ?? throw new JsonException("leer");
    }

    public void Speichern(RelayKanalZustand z) {
        // A unique temp name in the same folder lets concurrent saves avoid colliding and keeps
        // the final move within one volume.
        var tmp = Path.Combine(dir, $"relay-kanal.{Guid.NewGuid():N}.tmp");
        try {
            // CreateNew fails if the temp file exists instead of writing into a foreign file.
            using (var stream = PrivateStoreFiles.OpenPrivate(tmp, FileMode.CreateNew, zusatz)) {
                JsonSerializer.Serialize(stream, z, ScreenTimeJson.Options);
                // Flush to disk before the move, so the replaced file never points at unwritten
                // data.
                stream.Flush(true);
            }
            PrivateStoreFiles.ReplaceByMove(tmp, file);
            // The moved file is checked again, since the move replaces the previous file.
            PrivateStoreFiles.CheckPrivate(file, false, zusatz);
        } finally {
            // Runs after failures too; after a successful move the temp file no longer exists.
            if (File.Exists(tmp)) {
                File.Delete(tmp);
            }
        }
    }

    /// <summary>Den Zustand loeschen. True, wenn eine Datei entfernt wurde.</summary>
    public bool Loeschen() {
        if (!File.Exists(file)) {
            return false;
        }
        File.Delete(file);
        return true;
    }
}
