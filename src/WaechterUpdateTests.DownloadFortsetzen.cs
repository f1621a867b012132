/*
 * Runs resumable update download scenarios end to end. Each scenario builds its own scratch folder
 * and scripted source, calls LaufMit, and checks the result's kind, text and log, the source's
 * request offsets and byte counts, and the files left on disk. Jetzt is shared state that the
 * checks treat as the current time. Each scenario moves it across the 30-minute pause, the 6-hour
 * attempt lock or the 24-hour window, and the finally block puts it back to its start value.
 * Afterwards the wait times from UpdatePlan.WartezeitNach and part-file cleanup are checked, then
 * DownloadHttpFortsetzen runs.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Range = System.Range;

namespace FenvaRix;

/// <summary>
/// Abnahme des fortgesetzten Update-Downloads: Abriss, Pause, Fortsetzen per Range,
/// Server ohne Range, manipulierte oder zu lange Teil-Dateien, Obergrenze je Version,
/// Wartezeiten nach dem Abriss und Aufraeumen der Teil-Dateien.
/// </summary>
public static partial class WaechterUpdateTests
{
    /// <summary>
    /// Scenarios in one block share a folder, source and clock, so their runs depend on the order
    /// written here; each new block resets Jetzt to start first.
    /// </summary>
    private static async Task DownloadFortsetzen()
    {
        // The timed steps below compute their clock values from these constants, so pinning them
        // keeps the scenarios testing the intended 30-minute, 24-hour and 6-hour values.
        Check("Konstanten: Pause 30 Min, hoechstens 6 Download-Versuche je Version in 24 h, Versuchssperre 6 h unveraendert",
            UpdateKonstanten.DownloadPause == TimeSpan.FromMinutes(30)
            && UpdateKonstanten.DownloadFenster == TimeSpan.FromHours(24)
            && UpdateKonstanten.VersuchSperre == TimeSpan.FromHours(6));

        // The clock value is kept so each scenario can rewind to it and the finally block can
        // restore it even when a run throws.
        var start = Jetzt;
        try
        {
            // ---- Abriss bei 120000 Byte: Fehler, Fruehwiederholung, nichts startet ----
            var p = Payload(Neu, 300_000);
            // A separate folder per scenario keeps versuche.json, downloads.json and part files
            // from one scenario out of the next.
            var ordner = Path.Combine(Scratch("f2-fortsetzen"), "update");
            var sys = new FakeSystem(ordner);
            // The source stops the first transfer after 120000 of the 300000 payload bytes.
            var q = new FortsetzQuelle(Manifest(Neu, DownloadUrl, p), p) { AbbruchNach = 120_000 };
            var teil = Path.Combine(ordner, Neu + ".part");

            var l1 = await LaufMit(q, sys);
            // An interrupted transfer must come back as Fehler with FruehWiederholen set, not as
            // Abgelehnt. Nothing may be started or queried (Gestartet and Abgefragt both empty),
            // and no setup file may exist.
            Check($"Abriss nach {120_000} Byte: Fehler (kein Abgelehnt), Fruehwiederholung gemeldet, nichts installiert/gestartet ({l1.E!.Art}: {l1.E.Text})",
                l1.E != null && l1.E.Art == UpdateArt.Fehler && l1.E.FruehWiederholen
                && sys.Gestartet.Count == 0 && !File.Exists(Path.Combine(ordner, "VELVERIO-Waechter-Setup.exe"))
                && sys.Abgefragt.Count == 0);
            // The abort is recorded only in downloads.json, and versuche.json stays absent, so the
            // 6-hour attempt is still available.
            Check("Abriss: der 6-Stunden-Versuch ist NICHT verbraucht (kein Eintrag in versuche.json), der Download steht im Download-Protokoll",
                !File.Exists(Path.Combine(ordner, "versuche.json")) && File.Exists(Path.Combine(ordner, "downloads.json")));
            // The part file must hold exactly the 120000 bytes that arrived, and the message must
            // state that count.
            Check("Abriss: Teil-Datei bleibt mit genau den angekommenen Bytes, Text nennt es",
                File.Exists(teil) && new FileInfo(teil).Length == 120_000
                && l1.E.Text.Contains("Teil-Datei bleibt") && l1.E.Text.Contains(((long)120_000).ToString()));

            // Sofort danach: Pause greift, kein neuer Download.
            var l2 = await LaufMit(q, sys);
            // DateiAufrufe staying at 1 proves the pause blocked any new request.
            Check("Sofort danach: Pause (30 Min) - kein neuer Download, Art Gesperrt, Teil-Datei unveraendert",
                l2.E!.Art == UpdateArt.Gesperrt && l2.E.Text.Contains("Pause") && q.DateiAufrufe == 1
                && new FileInfo(teil).Length == 120_000);

            // 29 Min 59 s später: immer noch Pause.
            Jetzt = start + UpdateKonstanten.DownloadPause - TimeSpan.FromSeconds(1);
            // One second before the pause ends the run must still be blocked, which fixes the
            // boundary from below.
            var l3 = await LaufMit(q, sys);
            Check("29:59 Min nach dem Abriss: noch Pause", l3.E!.Art == UpdateArt.Gesperrt && q.DateiAufrufe == 1);

            // 30 Min später: Fortsetzen ab Byte 120000 - der Server liefert nur den Rest.
            Jetzt = start + UpdateKonstanten.DownloadPause;
            // At exactly start plus 30 minutes the run goes ahead, so the pause counts as over
            // once its full length has passed.
            var l4 = await LaufMit(q, sys);
            // Anfragen records each request's start offset: 0, then 120000. Geliefert equal to
            // 300000 means the second request carried only the remaining 180000 bytes.
            Check($"Nach 30 Min: zweiter Lauf setzt ab Byte {120_000} fort" +
                  $" ({string.Join(",", q.Anfragen)}), liefert nur den Rest und startet das Setup ({l4.E!.Art}: {l4.E.Text})",
                l4.E.Art == UpdateArt.Gestartet
                && q.Anfragen.SequenceEqual(new long[] { 0, 120_000 }) && q.Geliefert == p.Length
                && sys.Gestartet.Count == 1);
            // A hash equal to that of the whole payload shows the kept part and the resumed rest
            // were joined in order.
            Check("Fortgesetzt: gestartetes Setup ist byteweise die ganze Datei (sha256 stimmt), Teil-Datei ist weg",
                sys.Gestartet[0].Sha == Sha(p) && !File.Exists(teil));
            // Only a started setup writes versuche.json, and it also drops this version from
            // downloads.json.
            Check("Setup gestartet: jetzt ist der 6-Stunden-Versuch verbraucht (versuche.json), das Download-Protokoll der Version ist geleert",
                File.Exists(Path.Combine(ordner, "versuche.json"))
                && !File.ReadAllText(Path.Combine(ordner, "downloads.json")).Contains(Neu));

            // Folgefall nach gestartetem Setup: wie bisher (6-Stunden-Gesperrt), kein Download.
            Jetzt += TimeSpan.FromHours(1);
            // One hour after the start lies inside the 6-hour lock, so DateiAufrufe stays at 2.
            var l5 = await LaufMit(q, sys);
            Check("Nach gestartetem Setup: wie bisher hoechstens ein Versuch je 6 h (Gesperrt, kein Download)",
                l5.E!.Art == UpdateArt.Gesperrt && l5.E.Text.Contains("6 h")
                && q.DateiAufrufe == 2 && sys.Gestartet.Count == 1);

            // ---- Server ignoriert Range → saubere Wiederholung von Anfang an ----
            Jetzt = start;
            var o = Path.Combine(Scratch("f2-ohnerange"), "update");
            var sys2 = new FakeSystem(o);
            // With Range false the source answers the resume request with a full 200 response
            // instead of a partial one.
            var qo = new FortsetzQuelle(Manifest(Neu, DownloadUrl, p), p) { AbbruchNach = 120_000, Range = false };
            await LaufMit(qo, sys2);
            Jetzt = start + UpdateKonstanten.DownloadPause;
            var l7 = await LaufMit(qo, sys2);
            // Geliefert is 120000 from the aborted first run plus 300000 resent in full, 420000 in
            // total. The client must rewrite the file from byte 0, or the hash check would fail.
            Check($"Server ohne Range (200): zweite Anfrage will ab {120_000}, bekommt alles von vorn - Datei wird neu geschrieben, Setup gestartet ({l7.E!.Art}: {l7.E.Text})",
                l7.E.Art == UpdateArt.Gestartet
                && qo.Anfragen.SequenceEqual(new long[] { 0, 120_000 })
                && qo.Geliefert == 120_000 + p.Length && sys2.Gestartet[0].Sha == Sha(p));

            // ---- manipulierte Teil-Datei → Manifest-sha256-Pruefung lehnt ab, neu laden ----
            Jetzt = start;
            var o2 = Path.Combine(Scratch("f2-manipuliert"), "update");
            var sys3 = new FakeSystem(o2);
            // The folder is prepared before planting the part file, because File.WriteAllBytes
            // does not create missing directories.
            sys3.OrdnerVorbereiten();
            var falsch = new byte[50_000];
            Random.Shared.NextBytes(falsch);
            File.WriteAllBytes(Path.Combine(o2, Neu + ".part"), falsch);
            var q3 = new FortsetzQuelle(Manifest(Neu, DownloadUrl, p), p);
            var l8 = await LaufMit(q3, sys3);
            // Requests go to 50000 and then 0. The first run resumes from the planted length, the
            // hash fails, the part is discarded, and exactly one fresh download follows.
            Check($"Manipulierte Teil-Datei (50000 falsche Byte): nach der Pruefung verworfen, einmal von vorn geladen, Setup gestartet ({l8.E!.Art}: {l8.E.Text})",
                l8.E.Art == UpdateArt.Gestartet
                && q3.Anfragen.SequenceEqual(new long[] { 50_000, 0 })
                && sys3.Gestartet[0].Sha == Sha(p)
                && l8.Log.Any(x => x.Contains("verworfen")));

            // Manifest mit falscher sha256: auch nach frischem Laden abgelehnt
            var o3 = Path.Combine(Scratch("f2-manipuliert2"), "update");
            var sys4 = new FakeSystem(o3);
            sys4.OrdnerVorbereiten();
            File.WriteAllBytes(Path.Combine(o3, Neu + ".part"), falsch);
            // The manifest hash comes from a separately built payload while the source serves p;
            // the checks expect these to mismatch.
            var falschSha = Sha(Payload(Neu, 300_000));
            var q4 = new FortsetzQuelle(Manifest(Neu, DownloadUrl, p, null, falschSha), p);  // sha256 falsch
            var l9 = await LaufMit(q4, sys4);
            // Rejection must leave neither a part file nor a setup file behind.
            Check("Falscher sha256 im Manifest (auch frisch geladen): Abgelehnt, nichts installiert, keine Teil-Datei, keine Setup-Datei",
                l9.E!.Art == UpdateArt.Abgelehnt && l9.E.Text.Contains("sha256")
                && sys4.Gestartet.Count == 0 && !Directory.EnumerateFiles(o3, "*.part").Any()
                && !File.Exists(Path.Combine(o3, "VELVERIO-Waechter-Setup.exe"))
                && sys4.Abgefragt.Count == 0);
            var la = await LaufMit(q4, sys4);
            // Two requests happened in the first run: a resume from 50000 and a retry from 0. The
            // second run adds none, so DateiAufrufe equals that count.
            Check("Pruefungs-Ablehnung verbraucht weiterhin den 6-Stunden-Versuch (naechster Lauf: Gesperrt, kein Download)",
                la.E!.Art == UpdateArt.Gesperrt && q4.DateiAufrufe == q4.Anfragen.Count && q4.Anfragen.Count == 2);

            // ---- Server liefert mehr als angekuendigt → abgelehnt ----
            var zuViel = new byte[p.Length + 10];
            Array.Copy(p, zuViel, p.Length);
            var o4 = Path.Combine(Scratch("f2-zulang"), "update");
            var sys5 = new FakeSystem(o4);
            sys5.OrdnerVorbereiten();
            // A 100-byte genuine prefix makes the client resume from byte 100 against a body
            // longer than announced.
            File.WriteAllBytes(Path.Combine(o4, Neu + ".part"), p.AsSpan(0, 100).ToArray()); // die ersten 100 echten Bytes
            var q5 = new FortsetzQuelle(Manifest(Neu, DownloadUrl, p), zuViel); // Server liefert 10 Byte zu viel
            var lb = await LaufMit(q5, sys5);
            // Only "not started" is asserted here, not a specific result kind.
            Check("Teil-Datei bekannt, Server liefert zu viel: sofort abgebrochen, abgelehnt (Groessenpruefung bleibt streng)",
                lb.E!.Art != UpdateArt.Gestartet && sys5.Gestartet.Count == 0
                && !File.Exists(Path.Combine(o4, "VELVERIO-Waechter-Setup.exe")));

            // ---- Abbruchkette: sechs Abrisse im 24-h-Fenster, danach Sperre; neueres Setup zaehlt nicht ----
            Jetzt = start;
            var o5 = Path.Combine(Scratch("f2-grenze"), "update");
            var sys6 = new FakeSystem(o5);
            // Server ohne Range bricht jedes Mal nach 1000 Byte ab.
            var q6 = new FortsetzQuelle(Manifest(Neu, DownloadUrl, p), p) { AbbruchNach = 1000, ImmerAbbrechen = true, Range = false };
            var arten = new List<UpdateArt>();
            // Runs are 31 minutes apart, just past the pause, so all six fall at 0 to 155 minutes,
            // well inside 24 hours.
            for (int i = 0; i < 6; i++)
            {
                var li = await LaufMit(q6, sys6);
                arten.Add(li.E!.Art);
                Jetzt += TimeSpan.FromMinutes(31);
            }
            Check($"Sechs Abrisse in Folge (je 31 Min Abstand): alle sechs werden versucht (Fehler), nie ein Setup, nie die 6-h-Sperre",
                arten.All(x => x == UpdateArt.Fehler) && q6.DateiAufrufe == 6 && sys6.Gestartet.Count == 0
                && !File.Exists(Path.Combine(o5, "versuche.json")));
            // The seventh run is at 186 minutes. FruehWiederholen must be false so the scheduler
            // falls back to the normal interval.
            var lc = await LaufMit(q6, sys6);
            Check($"Siebter Versuch am selben Tag: Gesperrt (Obergrenze 6), kein Download ({lc.E!.Text})",
                lc.E.Art == UpdateArt.Gesperrt && lc.E.Text.Contains("hoechstens 6") && q6.DateiAufrufe == 6
                && lc.E.FruehWiederholen == false);
            // 24 h-Fenster: erst 24 h nach dem ERSTEN Versuch fällt er heraus, vorher bleibt die Sperre
            Jetzt = start + TimeSpan.FromHours(23);
            var ld = await LaufMit(q6, sys6);
            Check("23 h nach dem ersten Versuch: weiter gesperrt", ld.E!.Art == UpdateArt.Gesperrt && q6.DateiAufrufe == 6);
            // At 24 h 1 min the run at start has left the window, leaving five attempts, so a
            // seventh download (DateiAufrufe 7) is allowed.
            Jetzt = start + TimeSpan.FromHours(24) + TimeSpan.FromMinutes(1);
            var le = await LaufMit(q6, sys6);
            Check("Nach 24 h faellt der erste Versuch aus dem Fenster: wieder ein Download-Versuch",
                le.E!.Art == UpdateArt.Fehler && q6.DateiAufrufe == 7);

            // Ein NEUERES Setup startet unabhaengig davon:
            Jetzt = start;
            // The limit is per version: 0.5.0 in the same folder and at the same clock is not
            // blocked by 0.4.0's six attempts.
            var np = Payload("0.5.0", 300_000);
            var url0 = "https://taltavo.tech/updates/VELVERIO-Waechter-Setup-0.5.0.exe";
            var qn = new FortsetzQuelle(Manifest("0.5.0", url0, np), np);
            var lf = await LaufMit(qn, sys6);
            Check("Neuere Version 0.5.0 im selben Ordner: wird geladen und gestartet, obwohl 0.4.0 die Obergrenze erreicht hat",
                lf.E!.Art == UpdateArt.Gestartet && qn.DateiAufrufe == 1);

            // ---- neue EXE meldet die falsche Version: Abgelehnt, 6-h-Versuch verbraucht ----
            var o6 = Path.Combine(Scratch("f2-setupphase"), "update");
            // The Version override reports 9.9.9 for any file, so the downloaded setup never
            // matches Neu.
            var sys7 = new FakeSystem(o6)
            {
                Version = _ => "9.9.9",
            };
            var q7 = new FortsetzQuelle(Manifest(Neu, DownloadUrl, p), p);
            var l20 = await LaufMit(q7, sys7);                       // Download fertig, neue EXE meldet falsche Version
            var l21 = await LaufMit(q7, sys7);                       // Versuch ist verbraucht
            Check("Vollstaendiger Download, aber die neue EXE meldet die falsche Version: Abgelehnt und der 6-h-Versuch" +
                  " ist verbraucht (zweiter Lauf Gesperrt, nur ein Download)",
                l20.E!.Art == UpdateArt.Abgelehnt
                && l21.E!.Art == UpdateArt.Gesperrt
                && q7.DateiAufrufe == 1 && sys7.Gestartet.Count == 0);
        }
        finally { Jetzt = start; }

        // Wartezeit: nach einem Abriss kurz, sonst wie bisher.
        var r0 = new Random(7);
        // With FruehWiederholen set, each of 500 samples must lie in [30 min, 32 min).
        var frueh = Enumerable.Range(0, 500)
            .Select(_ => UpdatePlan.WartezeitNach(new UpdateErgebnis(UpdateArt.Fehler, Neu, "x", true), r0)).ToList();
        var normal = Enumerable.Range(0, 500)
            .Select(_ => UpdatePlan.WartezeitNach(new UpdateErgebnis(UpdateArt.Fehler, Neu, "x", false), r0)).ToList();
        var ohne = Enumerable.Range(0, 500)
            .Select(_ => UpdatePlan.WartezeitNach(null, r0)).ToList();
        // Both a Fehler without early retry and a null result must use the normal range
        // [Intervall, Intervall plus MaxJitter).
        Check("Wartezeit nach abgebrochenem Download: Pause + 0-2 Min. (nie unter 30 Min), sonst unveraendert 6 h + 0-30 Min.",
            frueh.All(t => t >= UpdateKonstanten.DownloadPause && t < UpdateKonstanten.DownloadPause + TimeSpan.FromMinutes(2))
            && normal.Concat(ohne).All(t => t >= UpdateKonstanten.Intervall && t < UpdateKonstanten.Intervall + UpdateKonstanten.MaxJitter));

        // Aufraeumen: mit Frist bleibt die frische Teil-Datei, ohne Frist nicht.
        var aufraeum = Scratch("f2-aufraeumen");
        var frischTeil = Path.Combine(aufraeum, "0.4.0.part");
        var altTeil = Path.Combine(aufraeum, "0.3.9.part");
        var setupDatei = Path.Combine(aufraeum, "VELVERIO-Waechter-Setup.exe");
        foreach (var datei in new[] { frischTeil, altTeil, setupDatei })
            File.WriteAllText(datei, "x");
        // The old part file is dated two days back. The check relies on that being older than the
        // cutoff, while the fresh file is newer.
        File.SetLastWriteTimeUtc(altTeil, DateTime.UtcNow - TimeSpan.FromDays(2));
        // The cutoff is now minus TeilDateiMaxAlter; part files written after it are kept for
        // resuming.
        UpdateDienst.Aufraeumen(aufraeum, _ => { }, DateTimeOffset.UtcNow - UpdateKonstanten.TeilDateiMaxAlter);
        Check("Dienst-Aufraeumen mit Frist: frische Teil-Datei bleibt (Fortsetzen), alte Teil-Datei und fertige Setup-Datei werden entfernt",
            File.Exists(frischTeil) && !File.Exists(altTeil) && !File.Exists(setupDatei));
        // A null cutoff removes every part file, however recent.
        UpdateDienst.Aufraeumen(aufraeum, _ => { }, null);
        Check("Dienst-Aufraeumen ohne Frist (wie bisher): jede Teil-Datei weg", !File.Exists(frischTeil));

        await DownloadHttpFortsetzen();
    }

    /// <summary>
    /// Builds a 206 response whose body is p from offset ab to the end, with a Content-Range
    /// header. For a 300000-byte p and ab 120000 the body is 180000 bytes and the header says
    /// 120000-299999/300000. The gesamt and bis arguments let callers announce a range or total
    /// that differs from the body.
    /// </summary>
    private static HttpResponseMessage Teil(byte[] p, long ab, long? gesamt = null, long? bis = null)
    {
        var antwort = new HttpResponseMessage(HttpStatusCode.PartialContent)
        {
            Content = new ByteArrayContent(p[(int)ab..]),
        };
        antwort.Content.Headers.ContentRange = new ContentRangeHeaderValue(ab, bis ?? p.Length - 1, gesamt ?? p.Length);
        return antwort;
    }
}
