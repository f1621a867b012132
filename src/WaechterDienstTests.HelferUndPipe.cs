/*
 * Exercises the helper loop, the named-pipe link to the service, session enumeration and the
 * hardened state store, each in its own test method that reports through Check. Helfer drives
 * HelferKern with fakes: each Takt sends one message to the fake service and carries out the
 * actions in its scripted reply. The fakes keep their lists across calls, so later checks count on
 * earlier kills and reminders. Pipe inspects the pipe ACL, then starts a real server under a
 * unique name and sends well-formed, overlong and malformed messages before cancelling it.
 * Sitzungen and Store read real system state.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace FenvaRix;

public static partial class WaechterDienstTests
{
    // --- Helfer-Ladeaktion (HelferKern mit Testdoppeln: deterministisch, ohne reales System) ---

    private static void Helfer()
    {
        // Eigenes Konto = Kind → aktiv; anderes Konto, keine Konfiguration, keine SID → beendet sich.
        Check("Helfer nur fuer das Kindkonto aktiv", HelferKern.IstKind(KindKonfig, KindSid)
            && HelferKern.IstKind(KindKonfig, KindSid.ToLowerInvariant()));
        // Any one of a foreign SID, a missing configuration or a missing SID must make IstKind
        // false.
        Check("Helfer beendet sich bei anderem Benutzer / ohne Konfig / ohne SID",
            !HelferKern.IstKind(KindKonfig, AndereSid) && !HelferKern.IstKind(null, KindSid)
            && !HelferKern.IstKind(KindKonfig, null));

        // Takt: Meldung an den Dienst → Auftrag → genau eine der fünf Aktionen.
        FakeHelferSys sys = new();
        // These fakes are shared by several kernels below, so their recorded lists grow across the
        // whole method.
        FakeDienst dienst = new();
        FakeErinnerung erinnerung = new();
        FakeFenster browser = new();
        // The last argument is the test-mode name filter; null means no filter.
        HelferKern kern = new(sys, dienst, erinnerung, browser, null);

        // An accepted reply with no actions isolates the outgoing message for inspection.
        dienst.Antwort = new DienstAntwort(true, null, new List<HelferAktion>());
        var takt = kern.Takt();
        var meldung = dienst.Gesendet.Single();
        // The expected foreground name, idle seconds, process count and PID are the values the
        // fake system reports.
        Check("Meldung enthaelt Vordergrund, Leerlauf, Prozesse und eigene PID",
            takt.DienstErreichbar && meldung.Vordergrund?.Name == Spiel && meldung.LeerlaufSekunden == 7
            && meldung.Prozesse.Count == 4 && meldung.Pid == 50);

        dienst.Antwort = new DienstAntwort(true, null,
            new() { new HelferAktion("warnung5", Spiel, 300, null, 0, null, null) });
        kern.Takt();
        // The reminder text must show the app name with its .exe suffix removed.
        Check("warnung5 -> Erinnerungsfenster 'Noch 5 Minuten' mit App-Namen ohne .exe",
            erinnerung.Liste.Count == 1 && erinnerung.Liste[0].Item2.Contains("5 Minuten")
            && erinnerung.Liste[0].Item2.Contains("minecraft") && !erinnerung.Liste[0].Item2.Contains(".exe"));
        dienst.Antwort = new DienstAntwort(true, null,
            new() { new HelferAktion("warnung1", Spiel, 60, null, 0, null, null) });
        kern.Takt();
        // Index 1 because the warnung5 reminder already occupies index 0.
        Check("warnung1 -> Erinnerungsfenster 'Noch 1 Minute'",
            erinnerung.Liste.Count == 2 && erinnerung.Liste[1].Item2.Contains("1 Minute"));

        dienst.Antwort = new DienstAntwort(true, null,
            new() { new HelferAktion("sperrseite", Spiel, 0, "http://127.0.0.1:5999/s/abc/?app=minecraft.exe", 0, null, null) });
        kern.Takt();
        // The URL points at a loopback host, which is the form the kernel opens.
        Check("sperrseite -> bestehende Sperrseite im Browserfenster geoeffnet",
            browser.Urls.SequenceEqual(new[] { "http://127.0.0.1:5999/s/abc/?app=minecraft.exe" }));
        dienst.Antwort = new DienstAntwort(true, null,
            new() { new HelferAktion("sperrseite", Spiel, 0, "https://boese.example/", 0, null, null) });
        kern.Takt();
        // The count stays at 1 because the URL on an external host is dropped and nothing new is
        // opened.
        Check("sperrseite mit fremder URL wird nicht geoeffnet", browser.Urls.Count == 1);
        // Kein Browserfenster vorhanden: Hinweisfenster statt Sperrseite.
        HelferKern ohneBrowser = new(sys, dienst, erinnerung, null, null);
        // This kernel has no browser window, so the lock-page action must fall back to a reminder
        // window.
        dienst.Antwort = new DienstAntwort(true, null,
            new() { new HelferAktion("sperrseite", Spiel, 0, "http://127.0.0.1:5999/s/abc/?app=minecraft.exe", 0, null, null) });
        ohneBrowser.Takt();
        // The fallback is the third reminder after the two warnings.
        Check("Kein Browser vorhanden: Hinweisfenster 'Zeit ist um' statt Sperrseite",
            erinnerung.Liste.Count == 3 && erinnerung.Liste[2].Item2.Contains("Zeit"));

        // beenden: eigene PID + passender Name.
        dienst.Antwort = new DienstAntwort(true, null,
            new() { new HelferAktion("beenden", Spiel, 0, null, 100, null, null) });
        var erg = kern.Takt();
        // The kill succeeds only because PID 100 and the app name agree in the fake process list;
        // the result names the killed app.
        Check("beenden -> gesperrte App (PID 100) beendet",
            sys.Kills.SequenceEqual(new[] { 100 }) && erg.Erledigt.Contains("beendet:minecraft.exe"));

        // Gegen jede Anweisung geschützt: Liste, sich selbst, unbekannte PID,
        // Name passt nicht zur PID — es wird nie beendet.
        dienst.Antwort = new DienstAntwort(true, null, new()
        {
            new HelferAktion("beenden", "explorer.exe", 0, null, 5, null, null),          // Schutzliste
            new HelferAktion("beenden", "VELVERIO-Waechter-Setup.exe", 0, null, 50, null, null), // Setup/Installer
            new HelferAktion("beenden", Spiel, 0, null, 4711, null, null),                           // keine Prozessliste zur PID
            new HelferAktion("beenden", "notepad.exe", 0, null, 100, null, null),         // Name passt nicht
        });
        kern.Takt();
        // Kills still holds only the PID 100 entry from the previous step, so none of these four
        // orders added a kill.
        Check("Nie beendet: Schutzliste, sich selbst, unbekannte PID, Name passt nicht zur PID", sys.Kills.Count == 1);

        // A fresh fake whose own PID is 100, so the otherwise valid order targets the helper
        // itself.
        FakeHelferSys selbst = new() { OwnPid = 100 };
        HelferKern kernSelbst = new(selbst, dienst, erinnerung, browser, null);
        dienst.Antwort = new DienstAntwort(true, null,
            new() { new HelferAktion("beenden", Spiel, 0, null, 100, null, null) });
        kernSelbst.Takt();
        Check("Helfer beendet nie sich selbst, auch wenn Name und PID sonst passen", selbst.Kills.Count == 0);

        // --testmodus: nur die technische Testspiel-Kennung darf beendet werden.
        HelferKern tm = new(sys, dienst, erinnerung, browser, name => name.StartsWith("vv-testspiel-", StringComparison.Ordinal));
        // Both orders would be valid without a filter; the filter admits only names with the
        // test-game prefix.
        dienst.Antwort = new DienstAntwort(true, null, new()
        {
            new HelferAktion("beenden", Spiel, 0, null, 100, null, null),       // kein Testspiel
            new HelferAktion("beenden", "vv-testspiel-a.exe", 0, null, 101, null, null), // Testspiel
        });
        tm.Takt();
        // The 100 comes from the earlier beenden step. This kernel adds only 101, because the
        // Spiel order at PID 100 fails the filter.
        Check("Testmodus-Filter: nur vv-testspiel-* beendet", sys.Kills.SequenceEqual(new[] { 100, 101 }));

        // Fehlertoleranz: kein Dienst → kein Fehler, nichts ausgeführt.
        dienst.Antwort = null;
        // A null reply simulates an unreachable service.
        var offline = kern.Takt();
        // Kills stays at 2, unchanged from the test-mode step.
        Check("Dienst nicht erreichbar: nichts ausgefuehrt", !offline.DienstErreichbar && offline.Erledigt.Count == 0 && sys.Kills.Count == 2);
        dienst.Antwort = new DienstAntwort(false, "abgelehnt",
            new() { new HelferAktion("beenden", Spiel, 0, null, 100, null, null) });
        kern.Takt();
        // A reply marked not accepted is ignored even though it carries a valid beenden order.
        Check("Abgelehnte Antwort: Auftraege werden ignoriert", sys.Kills.Count == 2);

        // Harter Puffer: je Antwort höchstens 64 Aktionen.
        dienst.Antwort = new DienstAntwort(true, null,
            Enumerable.Range(0, 200).Select(_ => new HelferAktion("warnung1", Spiel, 60, null, 0, null, null)).ToList());
        var viele = kern.Takt();
        // Three reminders existed before this step, so at most 64 new ones gives the limit 3 + 64
        // = 67, even though 200 actions were sent.
        Check("Hoechstens 64 Auftraege je Antwort", erinnerung.Liste.Count <= 67 && viele.Erledigt.Count <= 64);
    }

    // --- Pipe-Server/-Client: Rundreise, ACL, Ablehnung, Ersatzantwort ---

    private static async Task Pipe()
    {
        var ich = WindowsIdentity.GetCurrent().User!;
        var kind = new SecurityIdentifier(KindSid);
        var eigeneSitzung = Process.GetCurrentProcess().SessionId;

        // ACL als reine Datenstruktur prüfen (kein echtes Pipe-Objekt).
        var acl = WaechterPipe.Sicherheit(ich, kind);
        // Only explicit rules are read, with identities resolved to SIDs so they can be compared
        // as strings.
        var regeln = acl.GetAccessRules(true, false, typeof(SecurityIdentifier))
            .Cast<PipeAccessRule>().ToList();
        PipeAccessRule? Regel(string sidWert) => regeln.FirstOrDefault(
            r => string.Equals(r.IdentityReference.Value, sidWert, StringComparison.OrdinalIgnoreCase));
        // A rule counts only if it allows access and contains every requested rights bit.
        bool Hat(string sidWert, PipeAccessRights gefordert) => Regel(sidWert) is { } r
            && r.AccessControlType == AccessControlType.Allow && (r.PipeAccessRights & gefordert) == gefordert;
        Check("Pipe-ACL: SYSTEM und Administratoren Vollzugriff, Kind Lesen/Schreiben",
            Hat("S-1-5-18", PipeAccessRights.FullControl)
            && Hat("S-1-5-32-544", PipeAccessRights.FullControl)
            && Hat(KindSid, PipeAccessRights.ReadWrite));
        // Without CreateNewInstance the child account cannot open its own server end under the
        // pipe name. Every rule must also belong to one of the three expected SIDs.
        Check("Pipe-ACL: Kind darf keine eigene Pipe-Instanz anlegen, keine weiteren Konten",
            !Hat(KindSid, PipeAccessRights.CreateNewInstance)
            && regeln.All(r => new[] { "S-1-5-18", "S-1-5-32-544", KindSid }.Any(
                s => string.Equals(r.IdentityReference.Value, s, StringComparison.OrdinalIgnoreCase))));

        // A random suffix keeps each run on its own pipe name.
        var name = "VELVERIO-Waechter-test-" + Guid.NewGuid().ToString("N");
        // The current user stands in for the child here, so this process may connect as a client.
        var sec = WaechterPipe.Sicherheit(ich, ich);
        // Caps the whole server lifetime at 60 seconds if cancellation below is never reached.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60.0));

        // Records the session the server reports for each handled message; the checks count its
        // entries to tell whether the handler ran.
        var gesehen = new List<int>();
        var server = WaechterPipe.ServerAsync(name, sec, Environment.ProcessPath!,
            (sitzung, m) => { gesehen.Add(sitzung); return new DienstAntwort(true, null,
                new() { new HelferAktion("warnung5", Spiel, 300, null, 0, null, null) }); },
            cts.Token);
        // The test server runs in this process's session, so only that session is accepted as the
        // pipe owner.
        var gut = new PipeDienstVerbindung(name, sitzungErlaubt: s => s == eigeneSitzung, TimeSpan.FromSeconds(5));
        // Senden is synchronous, so it runs on a pool thread while the server task keeps serving.
        var antwort = await Task.Run(() => gut.Senden(KindMeldung()));
        Check("Pipe-Rundreise: Antwort mit Auftrag, Server sieht die echte Client-Sitzung",
            antwort is { Angenommen: true } && antwort.Aktionen.Single().App == Spiel
            && gesehen.SequenceEqual(new[] { eigeneSitzung }));

        // Unechter Dienst (Pipe-Besitzer hat eine andere Sitzung als erwartet) → Helfer meldet sich
        // nicht an und führt keinen Dienst-Auftrag aus. Der Pipe-Besitzer darf nichts sehen.
        var falsch = new PipeDienstVerbindung(name, sitzungErlaubt: s => s == 0, TimeSpan.FromSeconds(5));
        // The real owner is not in session 0, so this client must reject the server and return
        // null without the handler running.
        var antwortFalsch = await Task.Run(() => falsch.Senden(KindMeldung()));
        Check("Helfer lehnt Server ausserhalb von Sitzung 0 ab (kein Dienst = keine Auftraege)",
            antwortFalsch is null && gesehen.Count == 1);

        // Ueberlange Nachricht (> 256 KiB): abgelehnt, ohne den Handler aufzurufen.
        using (var roh = new NamedPipeClientStream(".", name, PipeDirection.InOut))
        {
            await roh.ConnectAsync(5000);
            // 256 × 1024 + 10 = 262154 bytes, just over the size limit, and without a newline.
            var datenUeber = new byte[256 * 1024 + 10];
            Array.Fill(datenUeber, (byte)'a');
            // The server may close the pipe mid-write, so an IOException is expected and ignored.
            try { await roh.WriteAsync(datenUeber.AsMemory()); }
            catch (IOException) { }
            var buf = new byte[4096];
            var n = 0;
            // A closed pipe, an error or a 5-second timeout leaves n at 0, giving an empty reply
            // string.
            try { n = await roh.ReadAsync(buf).AsTask().WaitAsync(TimeSpan.FromSeconds(5)); }
            catch (Exception ex) when (ex is IOException or TimeoutException) { }
            var rohAntwort = Encoding.UTF8.GetString(buf, 0, n);
            // Passing needs only that nothing was accepted and that the handler count is still 1.
            Check("Ueberlange Nachricht: abgelehnt, Handler nicht aufgerufen",
                !rohAntwort.Contains("\"angenommen\":true") && gesehen.Count == 1);
        }

        // Ungültiges JSON: der Server antwortet mit angenommen=false.
        using (var roh = new NamedPipeClientStream(".", name, PipeDirection.InOut))
        {
            await roh.ConnectAsync(5000);
            // Unlike the overlong payload this ends with a newline, so the server receives a
            // complete but unparsable message.
            await roh.WriteAsync(Encoding.UTF8.GetBytes("{kein json\n").AsMemory());
            var buf = new byte[4096];
            var n = await roh.ReadAsync(buf).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            var rohAntwort = Encoding.UTF8.GetString(buf, 0, n);
            Check("Ungueltiges JSON: Antwort angenommen=false",
                rohAntwort.Contains("\"angenommen\":false") && gesehen.Count == 1);
        }

        // Der Server lebt nach den Angriffen weiter.
        var antwortLetzte = await Task.Run(() => gut.Senden(KindMeldung()));
        // The count of 2 shows that only the two well-formed sends ever reached the handler.
        Check("Server bleibt nach Angriffen erreichbar", antwortLetzte is { Angenommen: true } && gesehen.Count == 2);
        cts.Cancel();
        // Cancellation can end the server task with OperationCanceledException, which is expected
        // here.
        try { await server.WaitAsync(TimeSpan.FromSeconds(10)); } catch (OperationCanceledException) { }
        Check("Server endet nach Abbruch", server.IsCompleted);

        // Helfer ohne Dienst: null, innerhalb der Frist, ohne Ausnahme.
        var ohneDienst = new PipeDienstVerbindung("VELVERIO-Waechter-test-gibtsnicht-" + Guid.NewGuid().ToString("N"),
            sitzungErlaubt: _ => true, TimeSpan.FromSeconds(1));
        // The timeout is 1 second; the 5-second bound checks that Senden gives up on time instead
        // of hanging.
        var sw = Stopwatch.StartNew();
        Check("Kein Dienst: Helfer bekommt null innerhalb der Frist",
            ohneDienst.Senden(KindMeldung(3)) is null && sw.Elapsed < TimeSpan.FromSeconds(5));
    }

    // --- Sitzungsenumeration (WTS) ---

    private static void Sitzungen()
    {
        var alle = new WtsSitzungen().Alle();
        // The test's own session is found by the current process's session ID.
        var eigene = alle.FirstOrDefault(s => s.Id == Process.GetCurrentProcess().SessionId);
        Check($"WTS (nur lesend): eigene Sitzung mit eigener SID gefunden ({alle.Count} Sitzungen)",
            eigene is not null && eigene.BenutzerSid == WindowsIdentity.GetCurrent().User!.Value && eigene.Aktiv);
        // For every entry, either the ID is not 0 or no user SID is attached.
        Check("WTS: Sitzung 0 (Dienste) hat keinen Benutzer", alle.All(s => s.Id != 0 || s.BenutzerSid is null));
    }

    // --- Zustandsspeicher (dienstlicher Store, Administratoren-ACL) ---

    private static void Store()
    {
        var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var verz = Path.Combine(Scratch("store"), "zustand");
        // The administrators group is passed as the allowed owner set for this store.
        var store = new WaechterStore(verz, [admins]);
        var zust = new WaechterZustand { RegelVersion = 3 };
        store.Speichern(zust);
        // A new store instance reads from disk, so the value cannot come from an in-memory copy.
        var gelesen = new WaechterStore(verz, [admins]).Laden();
        Check("Dienst-Zustand mit Administratoren-Vollzugriff speicherbar und lesbar",
            gelesen.RegelVersion == 3);
        // Genau zwei Einträge (Eigentümer und Administratoren), keine Benutzer-Gruppe.
        var regeln = new FileInfo(store.Datei).GetAccessControl()
            .GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().ToList();
        // Inherited rules are included, so the count of 2 also shows that no inheritance from the
        // scratch folder leaked in. S-1-5-32-545 is the built-in Users group.
        Check("Zustandsdatei: nur Eigentuemer + Administratoren, keine Benutzer",
            regeln.Count == 2 && regeln.Any(r => r.IdentityReference.Equals(admins))
            && !regeln.Any(r => r.IdentityReference.Value == "S-1-5-32-545"));

        // Ohne Admin-Freigabe wird die gehärtete Datei abgelehnt.
        bool abgelehnt;
        try
        {
            // A store without an admin list must throw InvalidOperationException when loading the
            // file written above; reaching the next line means it was not rejected.
            new WaechterStore(verz, null).Laden();
            abgelehnt = false;
        }
        catch (InvalidOperationException)
        {
            abgelehnt = true;
        }
        Check("Ohne ausdrueckliche Admin-Freigabe wird dieselbe Datei abgelehnt", abgelehnt);
    }

    /// <summary>Legt ein frisches Arbeitsverzeichnis für einen Test an.</summary>
    private static string Scratch(string name)
    {
        // An 8-character GUID prefix gives each call its own directory under the local application
        // data folder.
        var pfad = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "hermes", "cache", "scratch", "selftest-dienst", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(pfad);
        return pfad;
    }

    /// <summary>Inhalte der Setup-Logdateien unter P.Logs, deren Pfad den Modus enthält.</summary>
    private static string SetupLog(FakeSetup f, string modus) =>
        string.Join("\n", f.Dateien.Where(x => x.Key.StartsWith(P.Logs + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                                               && x.Key.Contains(modus)).Select(x => x.Value));
}
