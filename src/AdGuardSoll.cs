using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenvaRix;

/// <summary>
/// Der von Hand verwaltete Wunschzustand der Bloecklisten: Eintraege und
/// Bloecklisten-Schalter.
///
/// Die Datei liegt als privates Stueck im Ordner (nur der Eigner in der
/// Zugriffsliste), wird beim Lesen geprueft und bei Defekt aus der
/// Sicherung wiederhergestellt. Das Schema ist eins.
///
/// Die Datei sagt nur, was gelten soll; diese Klasse weiss von AdGuard Home nichts.
/// </summary>
public sealed class AdGuardSoll
{
    private readonly string ordner;
    private readonly DatenSicherung? sicherung;
    private readonly Action<string>? warnung;
    private readonly object sync;

    public AdGuardSoll(string ordner, DatenSicherung? sicherung=null, Action<string>? warnung=null)
        { this.ordner=ordner; this.sicherung=sicherung; this.warnung=warnung; sync=new object(); }

    public string Datei => Path.Combine(ordner, "soll.json");

    /// <summary>
    /// Gelesen wird jedesmal von der Platte.
    /// </summary>
    public Daten Lesen()
    {
        // Reads and writes share one lock; the same thread can take it again, which lets Aendern
        // call Lesen while it already holds the lock.
        lock(sync)
        {
            // With no file yet the result is empty, with no Stand and Vorhanden false, so a first
            // write starts from an empty state.
            if(!File.Exists(Datei))
                return new Daten(new List<ListenEintrag>(),
                    new Dictionary<string,bool>(StringComparer.Ordinal), null, false);
            PrivateStoreFiles.CheckPrivate(Datei, false, null);
            // Only InvalidDataException triggers a restore; I/O errors and failures from the
            // privacy check propagate unchanged.
            try { return Parsen(File.ReadAllBytes(Datei)); }
            catch(InvalidDataException)
                when(sicherung!=null && sicherung.Wiederherstellen(Datei, b =>
                {
                    // The restore accepts a backup only if that backup parses; after a successful
                    // restore the file is read and parsed again.
                    try { Parsen(b); return true; }
                    catch(InvalidDataException) { return false; }
                }, warnung))
                { return Parsen(File.ReadAllBytes(Datei)); }
        }
    }

    private static Daten Parsen(byte[] roh)
    {
        try
        {
            var o=JsonNode.Parse(roh)as JsonObject ?? throw new InvalidDataException("Soll-Datei unlesbar");
            // A missing or non-integer schema also fails here, because a null never equals 1.
            if((int?)o["schema"]!=1) throw new InvalidDataException("Soll-Datei: unbekanntes Schema");
            var eintraege=o["eintraege"]!.AsArray().Select(x =>
            {
                var id=(string)x!["id"]!;
                var art=(string)x["art"]! =="sperre"?ListenArt.Sperre:ListenArt.Freigabe;
                var domain=(string)x["domain"]!;
                var kind=(string)x["kind"]!;
                // "bis" is stored as Unix seconds, so any sub-second part is dropped when saving
                // and reading back.
                DateTimeOffset? bis=x["bis"]==null?null
                    :DateTimeOffset.FromUnixTimeSeconds((long)x["bis"]!);
                return new ListenEintrag(id, art, domain, kind, bis);
            }).ToList();
            var schalter=o["schalter"]!.AsObject()
                .ToDictionary(x=>x.Key, x=>(bool)x.Value!, StringComparer.Ordinal);
            return new Daten(eintraege, schalter,
                DateTimeOffset.Parse((string)o["stand"]!, CultureInfo.InvariantCulture), true);
        }
        catch(Exception e) when(e is JsonException or InvalidOperationException or FormatException
                or NullReferenceException or InvalidCastException or ArgumentException)
        { throw new InvalidDataException("Soll-Datei beschaedigt: "+e.GetType().Name); }
    }

    /// <summary>
    /// Eine Aenderung ist ein Takt unter der Sperre: lesen, setzen, mit neuem
    /// Stand zuerst neben der Datei anlegen, dann hinueberruecken -
    /// wer liest, findet entweder die alte voll oder die neue voll da,
    /// nie etwas dazwischen.
    /// </summary>
    private void Aendern(Action<List<ListenEintrag>, Dictionary<string,bool>> f)
    {
        lock(sync)
        {
            // Reading under the same lock means concurrent changes are never lost between reading
            // and writing.
            var aktuell=Lesen();
            f(aktuell.Eintraege, aktuell.Schalter);
            var json=new JsonObject
            {
                ["schema"]=1,
                ["stand"]=DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                ["eintraege"]=new JsonArray(aktuell.Eintraege.Select(x=>(JsonNode)new JsonObject
                {
                    ["id"]=x.Id, ["art"]=x.Art==ListenArt.Sperre?"sperre":"freigabe",
                    ["domain"]=x.Domain, ["kind"]=x.Kind,
                    ["bis"]=x.Bis is{} b ? b.ToUnixTimeSeconds() : null
                }).ToArray()),
                ["schalter"]=new JsonObject(aktuell.Schalter.Select(x=>KeyValuePair.Create(x.Key,(JsonNode)x.Value)))
            };
            PrivateStoreFiles.PrepareDirectory(ordner);
            var neu=Datei+".neu";
            using(var s=PrivateStoreFiles.OpenPrivate(neu, FileMode.Create))
            {
                s.Write(Encoding.UTF8.GetBytes(json.ToJsonString()));
                // Flushing to disk before the move ensures the renamed file is complete even after
                // a crash.
                s.Flush(true);
            }
            // The move replaces the old file in one step, so readers never see a partly written
            // file.
            PrivateStoreFiles.ReplaceByMove(neu, Datei);
        }
    }

    /// <summary>
    /// Setting by Id removes any earlier entry with the same Id first, so each Id appears at most
    /// once and the new entry goes at the end.
    /// </summary>
    internal void EintragSetzen(ListenEintrag e)
        => Aendern((l,s) => { l.RemoveAll(x => x.Id==e.Id); l.Add(e); });

    internal void EintragEntfernen(string id)
        => Aendern((l,_) => { l.RemoveAll(x => x.Id==id); });

    internal void SchalterSetzen(string feld, bool wert)
        => Aendern((_,s) => { s[feld]=wert; });

    /// <summary>
    /// Ersetzt den ganzen Inhalt der Datei in einem Schritt.
    /// </summary>
    internal void Ersetzen(IEnumerable<ListenEintrag> eintraege, IDictionary<string,bool> schalter)
        => Aendern((l,s) =>
        {
            l.Clear(); l.AddRange(eintraege);
            // The switch dictionary keeps its ordinal comparer because it is cleared and refilled
            // instead of replaced.
            s.Clear(); foreach(var(k,v)in schalter) s[k]=v;
        });

    public sealed record Daten(
        List<ListenEintrag> Eintraege,
        Dictionary<string,bool> Schalter,
        DateTimeOffset? Stand,
        bool Vorhanden);
}

/// <summary>Eine Zeile des Abgleichs: Soll und Ist nebeneinander mit dem Ergebnis.</summary>
public sealed record AbgleichZeile(
    string Bereich, string Schluessel, string Titel, string Soll, string Ist, string Status);

public sealed record AbgleichStand(
    DateTimeOffset Zeit, bool SollVorhanden, bool Gleich,
    List<AbgleichZeile> Zeilen, List<string> Hinweise, string Revision);

public sealed record AbgleichAenderung(string Aktion, string Revision, bool Bestaetigung = false);
