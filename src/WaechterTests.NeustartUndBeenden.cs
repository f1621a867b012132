using System.Net;
using System.Text.Json;

namespace FenvaRix;

public static partial class WaechterTests
{
    /// <summary>
    /// Neustart des Waechters: Nutzung, Freigaben, offene Bitten und die Regel kommen aus dem
    /// gespeicherten Zustand zurueck, und die Eltern-Entscheidung zu einer Bitte von vorher wirkt.
    /// </summary>
    private static void Neustart()
    {
        // Each run gets its own folder, so a leftover or parallel run never shares saved state;
        // the finally block removes it.
        var root = Path.Combine(Path.GetTempPath(), "waechter-neustart-" + Guid.NewGuid().ToString("N"));
        try
        {
            var (s, ch, _, w) = Neu(10, true, new WaechterStore(root));
            s.Starte(Spiel);
            w.Tick();
            Lauf(s, w, TimeSpan.FromMinutes(2));
            // The grant is created from the channel's current rule, so the restarted guardian must
            // bring it back unchanged for Contains to match.
            var g = ScreenTimeGrant.ExtraMinutes(ch.Regel!.Policy, s.WallNow, 15, "Eltern");
            ch.Freigaben.Add(g);
            // The request is made before the restart and stays open; the decision for it only
            // arrives after the restart.
            var r = w.MehrZeitBitten(Spiel, "bitte");
            w.Tick();
            // Read after the tick; the restarted guardian must report exactly this value.
            var genutzt = w.Zustand.Ledger.UsedSeconds(Tag);

            // Same store folder and the same s as the first guardian, so this second instance
            // stands for the restart and must rebuild everything from what was saved.
            var (_, ch2, _, w2) = Neu(10, true, new WaechterStore(root), s);
            // genutzt >= 120 keeps the check from passing on nothing: the two minutes of Lauf must
            // have been counted, otherwise 0 == 0 would hold.
            Check($"Neustart: Nutzung ({genutzt} s), Freigabe, offene Bitte und Regel kommen aus dem Zustand zurueck",
                genutzt >= 120 && w2.Zustand.Ledger.UsedSeconds(Tag) == genutzt && w2.Zustand.Freigaben.Contains(g)
                && w2.Zustand.Anfragen.Get(r.Id) is { Status: RequestStatus.Pending } && w2.Zustand.RegelVersion == 1);

            s.Vergehen(Waechter.Takt);
            var g2 = ScreenTimeGrant.ExtraMinutes(ch2.Regel!.Policy, s.WallNow, 30, "Eltern");
            // The decision refers to r from before the restart, so w2 can only match it by r.Id
            // from its reloaded requests.
            ch2.Entscheidungen.Add(Genehmigt(r, s.WallNow, g2));
            w2.Tick();
            Check("Neustart: Eltern-Entscheidung zu einer Bitte von vor dem Neustart wird uebernommen",
                w2.Zustand.Anfragen.Get(r.Id) is { Status: RequestStatus.Approved } neu && neu.GrantId == g2.Id
                && w2.Zustand.Freigaben.Contains(g2));
        }
        finally { PLoeschen(root); }
    }

    /// <summary>
    /// Sanftes Beenden: ein gesperrtes Programm mit Fenster wird zuerst gebeten, sich zu schliessen,
    /// und erst nach der Frist beendet; ohne Fenster oder wenn das Bitten scheitert sofort.
    /// </summary>
    private static void SanftesBeenden()
    {
        var (s, a, w) = SanftLage(true);
        var gesperrt = BisGesperrt(s, a, w);
        Check("Sanftes Beenden: Programm mit Fenster wird bei der Sperre gebeten, sich zu schliessen, nicht sofort beendet",
            a.Sperren.Count == 1 && s.Gefragt.SequenceEqual(new[] { (300, EchtesSpiel) }) && s.S.Kills.Count == 0);
        var beendet = BisBeendet(s, w, Waechter.Takt);
        // The end must come later than one Takt after the lock, or the program was killed on the
        // next tick without waiting, and no later than SanftFrist.
        Check($"Sanftes Beenden: bleibt es offen, wird es nach der Frist beendet ({(beendet - gesperrt)?.TotalSeconds} s)",
            beendet is { } b && b - gesperrt > Waechter.Takt && b - gesperrt <= SanftFrist);

        var (s2, a2, w2) = SanftLage(true);
        // This program closes itself when asked, so no kill may follow and it must be gone from
        // the process list.
        s2.SchliesstSich.Add(EchtesSpiel);
        BisGesperrt(s2, a2, w2);
        BisBeendet(s2, w2, Waechter.Takt);
        Check("Sanftes Beenden: schliesst es sich selbst, wird nichts beendet",
            s2.Gefragt.Count == 1 && s2.S.Kills.Count == 0 && !s2.S.Liste.Any(p => p.Name == EchtesSpiel));

        var (s3, a3, w3) = SanftLage(false);
        BisGesperrt(s3, a3, w3);
        var (s4, a4, w4) = SanftLage(true);
        // Wirft makes the close request throw; the guardian must then kill at once rather than
        // wait for the deadline.
        s4.Wirft = true;
        BisGesperrt(s4, a4, w4);
        Check("Sanftes Beenden: ohne Fenster oder wenn das Bitten scheitert, wird sofort beendet",
            s3.Gefragt.Count == 0 && s3.S.Kills.SequenceEqual(new[] { EchtesSpiel }) && s4.S.Kills.SequenceEqual(new[] { EchtesSpiel }));
    }

    /// <summary>
    /// Kinderseite: die Bitte um Freigabe eines gesperrten Programms ueber HTTP, so wie kind.js sie
    /// sendet; ohne eigenen Kopf oder von fremder Origin abgelehnt.
    /// </summary>
    private static async Task KinderSeite()
    {
        // Spiel has state "block", so the request below concerns a locked program.
        var (system, _, _, w, _) = MitProgrammen(30, true, (Spiel, "block", null));
        system.Starte(Spiel);
        w.Tick();
        await using var seite = await WaechterSperrseite.StartenAsync(w);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // Strips the trailing "kind" from the child URL; a URL ending in /kind becomes the same
        // URL ending in /.
        var basis = seite.KindUrl()[..^"kind".Length];
        var json = JsonSerializer.Serialize(new { exe = Spiel, notiz = "bitte" });

        // Correct origin but no X-Waechter header: must still get 403, so the origin alone is
        // never enough.
        var ohneKopf = await http.SendAsync(PostAnfrage(basis, "http://127.0.0.1:" + seite.Port, "kind/programm", json, kopf: false));
        var fremd = await http.SendAsync(PostAnfrage(basis, "http://evil.example", "kind/programm", json));
        // No request may exist after both rejections.
        Check("Kinderseite: Programm-Bitte ohne X-Waechter oder von fremder Origin abgelehnt (403), nichts angelegt",
            ohneKopf.StatusCode == HttpStatusCode.Forbidden && fremd.StatusCode == HttpStatusCode.Forbidden
            && w.Zustand.Anfragen.Items.Count == 0);

        var ok = await http.SendAsync(KindProgrammAnfrage(basis, seite.Port, json));
        using var antwort = JsonDocument.Parse(await ok.Content.ReadAsStringAsync());
        Check("Kinderseite: Bitte um Freigabe des gesperrten Programms angelegt",
            ok.StatusCode == HttpStatusCode.OK && antwort.RootElement.GetProperty("anfrage").GetString() is { } id
            && w.Zustand.Anfragen.Get(id) is { Reason: BlockReason.Program, App: Spiel, Status: RequestStatus.Pending });

        // The same program again while a request is open, and a program that is not locked, both
        // give 409; the count stays at 1.
        var doppelt = await http.SendAsync(KindProgrammAnfrage(basis, seite.Port, json));
        var frei = await http.SendAsync(KindProgrammAnfrage(basis, seite.Port, JsonSerializer.Serialize(new { exe = "notepad.exe" })));
        Check("Kinderseite: zweite Bitte und nicht gesperrtes Programm -> 409 mit dem Text fuer das Kind",
            doppelt.StatusCode == HttpStatusCode.Conflict && frei.StatusCode == HttpStatusCode.Conflict
            && (await doppelt.Content.ReadAsStringAsync()).Contains(Waechter.TextBitteOffen, StringComparison.Ordinal)
            && (await frei.Content.ReadAsStringAsync()).Contains(Waechter.TextNichtGesperrt, StringComparison.Ordinal)
            && w.Zustand.Anfragen.Items.Count == 1);
    }

    /// <summary>
    /// Melden: nach dem Abruf gehen die gesehenen EXE-Namen an die Eltern; nur gemeldete verlassen
    /// den Vorrat.
    /// </summary>
    private static async Task ProgrammMelden()
    {
        var sperren = new ProgrammSperren(null);
        sperren.Gesehen(Spiel);
        // A full path with capitals must be reported as its lower-case EXE name; "kein-programm"
        // must not be reported at all, which is why only two names remain.
        sperren.Gesehen("C:\\Spiele\\Notepad.EXE");
        sperren.Gesehen("kein-programm");
        var gemeldet = new List<IReadOnlyList<string>>();
        // The first report throws, so the seen names must stay queued for the next try.
        var scheitert = true;
        var jetzt = PJetzt;
        var abruf = new ProgrammAbruf(sperren, null,
            (z, ct) => Task.FromResult<JsonElement?>(JsonElementAus("""{"apps":[],"at":"2026-11-04T14:00:00Z"}""")),
            (namen, z, ct) =>
            {
                gemeldet.Add(namen);
                return scheitert ? throw new HttpRequestException("weg") : Task.FromResult<JsonElement?>(null);
            }, () => jetzt, null);
        await abruf.PruefenAsync(1, CancellationToken.None);
        Check("Melden: gesehene EXE-Namen gehen nach dem Abruf an die Eltern; scheitert das Melden, bleiben sie vorgemerkt",
            gemeldet.Count == 1 && gemeldet[0].SequenceEqual(new[] { "notepad.exe", Spiel }) && sperren.GesehenListe().Count == 2);
        scheitert = false;
        // One Abstand later the check is due again; without it the second PruefenAsync would skip
        // the fetch and never report.
        jetzt += ProgrammAbruf.Abstand;
        await abruf.PruefenAsync(1, CancellationToken.None);
        Check("Melden: gemeldete Namen verlassen den Vorrat", gemeldet.Count == 2 && sperren.GesehenListe().Count == 0);
    }
}
