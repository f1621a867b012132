/*
 * These checks cover the "--website-anfragen" entry and the service's own enforcement against
 * false helper reports. In the entry, the helper asks the service for the website page address and
 * validates it before opening a browser. Each outcome is checked against its exit code and
 * message: 0 opened, 3 no service, 4 other account, 5 refused or unusable answer, 6 browser
 * failed. The same path then runs over a real named pipe against a DienstKern with fakes, and once
 * as a real child process of the EXE. The last cases check that the service ends a blocked game
 * itself when the helper reports a false process list or a false PID.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;

namespace FenvaRix;

/// <summary>Harness-Fälle: Dienstkern mit Fakes (Client-Sitzung, Regel-Abruf, ausführende App, Beenden) plus echte Named-Pipe.</summary>
public static partial class WaechterDienstTests
{
    // --- Einstieg "Website anfragen" (Helfer fragt den Dienst statt Browser-Prozessliste) ---

    static void EinstiegSchalter()
    {
        // The argument is paired with a path that carries the setup EXE name, so the switch alone
        // must decide that this is no setup call.
        Check("--website-anfragen ist kein Setup-Aufruf (auch unter dem Setup-EXE-Namen)",
            !WaechterSetup.IstSetupAufruf(["--website-anfragen"], @"C:\Program Files\VELVERIO\VELVERIO-Waechter-Setup.exe"));

        // Helfer-Seite: Frage wird ohne Prozessliste erzwungen (aeltere Dienste erkennen sie nicht)
        var meldung = WebsiteEinstieg.Anfrage();
        // Serializing with the shared options checks the wire form itself: lower-case property
        // names and an explicit "prozesse":null rather than an omitted field.
        var json = System.Text.Json.JsonSerializer.Serialize(meldung, ScreenTimeJson.Options);
        Check("Anfrage: Frage 'website-seite' ohne Prozessliste (aelterer Dienst lehnt ab statt zu verbuchen)",
            meldung != null && meldung.Frage == "website-seite" && meldung.Prozesse == null
            && json.Contains("\"frage\":\"website-seite\"") && json.Contains("\"prozesse\":null"));

        // Adressprüfung: nur die eigene Variante
        Check("Gueltige Adresse: nur http://127.0.0.1:<port>/s/<64 hex>/web", WebsiteEinstieg.AdresseGueltig(GueltigeWebUrl)
            && !WebsiteEinstieg.AdresseGueltig(null) && !WebsiteEinstieg.AdresseGueltig("")
            && !WebsiteEinstieg.AdresseGueltig(GueltigeWebUrl.Replace("http://", "https://"))
            && !WebsiteEinstieg.AdresseGueltig(GueltigeWebUrl.Replace("127.0.0.1", "localhost"))
            && !WebsiteEinstieg.AdresseGueltig(GueltigeWebUrl.Replace("127.0.0.1", "127.0.0.2"))
            && !WebsiteEinstieg.AdresseGueltig(GueltigeWebUrl + "/x")
            && !WebsiteEinstieg.AdresseGueltig(GueltigeWebUrl + "?u=https://boese.example")
            && !WebsiteEinstieg.AdresseGueltig(GueltigeWebUrl.Replace("/web", "/"))
            && !WebsiteEinstieg.AdresseGueltig("http://127.0.0.1:5999/s/abc/web")
            && !WebsiteEinstieg.AdresseGueltig(GueltigeWebUrl.Replace(":5999", ":99999"))
            && !WebsiteEinstieg.AdresseGueltig(GueltigeWebUrl.Replace(":5999", ":0"))
            && !WebsiteEinstieg.AdresseGueltig(GueltigeWebUrl.Replace(":5999", ""))
            && !WebsiteEinstieg.AdresseGueltig(GueltigeWebUrl.Replace("0123456789abcdef0123",
                "0123456789ABCDEF0123"))
            && !WebsiteEinstieg.AdresseGueltig(" " + GueltigeWebUrl)
            && !WebsiteEinstieg.AdresseGueltig(GueltigeWebUrl + "\n"));

        // Erfolg: Dienst nennt die Seitenadresse -> nur diese exakte Adresse wird geoeffnet
        var erfolg = WebsiteEinstiegLauf(new DienstAntwort(true, null, [new HelferAktion("website-seite", "", 0, GueltigeWebUrl, 0)]));
        // WebsiteEinstiegLauf feeds a fake service answer to the entry and returns the exit code,
        // the fake browser, the shown messages and what was sent. On success the URL from the
        // single "website-seite" action must be opened unchanged and nothing shown.
        Check("Dienst nennt die Adresse: Seite genau damit geoeffnet, Exit 0, keine Meldung",
            erfolg.Code == 0 && erfolg.Browser.Urls.SequenceEqual([GueltigeWebUrl]) && erfolg.Meldungen.Count == 0);
        // Exactly one sent message proves the entry asks once and adds no second question or
        // process report.
        Check("Gesendet wird genau eine Frage 'website-seite'",
            erfolg.Dienst.Gesendet.Count == 1 && erfolg.Dienst.Gesendet[0] is { Frage: "website-seite", Prozesse: null });

        // Dienst nicht erreichbar
        var k1 = WebsiteEinstiegLauf(null);
        // A null answer stands for a service that cannot be reached; the text is compared in full
        // and must be the only message.
        Check("Kein Waechter erreichbar: Exit 3, klare Meldung, nichts geoeffnet",
            k1.Code == 3 && k1.Browser.Urls.Count == 0
            && k1.Meldungen.Single()
                == "Der FamilyGuard Wächter antwortet gerade nicht. Darum kann \"Website anfragen\" nicht geöffnet werden."
                + "\n\nBitte später noch einmal versuchen oder den PC neu starten. Hilft das nicht, sag deinen Eltern Bescheid."
            && k1.Meldungen[0].Contains("antwortet gerade nicht"));

        // Nicht das Kind (Eltern-Konto, falscher Sitzungschef)
        var k2 = WebsiteEinstiegLauf(new DienstAntwort(false, "Sitzung gehoert nicht zum Kinderkonto", new List<HelferAktion>()));
        // A refusal whose reason says the session is not the child account's maps to exit 4 with a
        // hint naming the child account.
        Check("Anderes Konto (z. B. Eltern): Exit 4, Hinweis 'nur im Kinderkonto'",
            k2.Code == 4 && k2.Browser.Urls.Count == 0
            && k2.Meldungen.Single().Contains("Kinderkonto"));

        // Nicht erkannt: aelterer Dienst kennt die Frage nicht, aber auch kein Absturz
        var k3 = WebsiteEinstiegLauf(new DienstAntwort(false, "Meldung ungueltig", new List<HelferAktion>()));
        // "Meldung ungueltig" is the refusal an older service gives for an unknown question; it
        // must give exit 5 and exactly one message, not an exception.
        Check("Aelterer Dienst (kennt die Frage nicht): Exit 5, nichts geoeffnet",
            k3.Code == 5 && k3.Browser.Urls.Count == 0 && k3.Meldungen.Count == 1);

        // Nicht verfuegbar: Website gerade aus
        var k4 = WebsiteEinstiegLauf(new DienstAntwort(false, "Seite nicht verfuegbar", new List<HelferAktion>()));
        // The "Seite nicht verfuegbar" refusal also ends with exit 5, but with its own exact
        // wording.
        Check("Seite nicht verfuegbar: Exit 5 mit Meldung",
            k4.Code == 5 && k4.Meldungen.Single()
                == "Die Seite \"Website anfragen\" ist gerade nicht verfügbar. Bitte in einer Minute noch einmal versuchen.");

        // Fremde/falsche Adresse aus dem Dienst: nie blind oeffnen
        foreach (var boese in new[] { "https://boese.example/", "http://127.0.0.1:5999/s/abc/web",
                                      GueltigeWebUrl.Replace("/web", "/?app=x.exe"),
                                      "file:///C:/Windows/system32/cmd.exe" })
        {
            // An accepted answer is still checked with AdresseGueltig; a foreign host, a short
            // token, an added query and a file URL must each give exit 5 without any browser call.
            var b = WebsiteEinstiegLauf(new DienstAntwort(true, null,
                [new HelferAktion("website-seite", "", 0, boese, 0)]));
            // The label takes at most 40 characters; Math.Min keeps the range valid for shorter
            // addresses.
            Check("Fremde/abweichende Adresse (" + boese[..Math.Min(boese.Length, 40)] + "): nicht geoeffnet, Exit 5",
                b.Code == 5 && b.Browser.Urls.Count == 0);
        }

        // Angenommene Meldung ohne Seitenadresse (aelterer Dienst, fremder Helfer)
        var k5 = WebsiteEinstiegLauf(new DienstAntwort(true, null,
            [new HelferAktion("sperrseite", "", 0, GueltigeWebUrl, 0)]));
        // Only an action of Art "website-seite" counts, so a "sperrseite" action opens nothing
        // even when its URL is valid.
        Check("Antwort ohne 'website-seite'-Aktion: nichts geoeffnet",
            k5.Code == 5 && k5.Browser.Urls.Count == 0);
        // A null action list must be handled as "no page" and give exit 5, not throw.
        var k6 = WebsiteEinstiegLauf(new DienstAntwort(true, null, null));
        Check("Antwort ohne Aktionsliste: kein Absturz, Exit 5", k6.Code == 5);

        // Browser-Start schlaegt fehl: klare Meldung, keine Stille
        var browser = new WerfendesFenster();
        var gemeldet = new List<string>();
        var d5 = new FakeDienst { Antwort = new DienstAntwort(true, null,
            [new HelferAktion("website-seite", "", 0, GueltigeWebUrl, 0)]) };
        // Ausfuehren is called directly with gemeldet.Add as the message sink. The failure must
        // give exit 6, and the one message must include the URL so the child can open it by hand.
        var code5 = WebsiteEinstieg.Ausfuehren(d5, browser, gemeldet.Add);
        Check("Browser startet nicht: Exit 6, Meldung nennt die Adresse zum Selbst-Oeffnen",
            code5 == 6 && browser.Versuche == 1 && gemeldet.Single().Contains(GueltigeWebUrl));

        // abgelehnt stays false if Oeffnen returns normally; only an ArgumentException counts as
        // refused.
        bool abgelehnt;
        try { new StandardBrowser().Oeffnen("https://boese.example/"); abgelehnt = false; }
        catch (ArgumentException) { abgelehnt = true; }
        // The real StandardBrowser must refuse a foreign address itself, so the address rule does
        // not rest on callers alone.
        Check("StandardBrowser oeffnet nie eine fremde Adresse (ArgumentException, kein Prozessstart)", abgelehnt);
    }

    /// <summary>Echte Named-Pipe: Sitzungssicherheit am Verbindungspfad + Frage-Aufruf zwischen Einstieg und Dienstkern.</summary>
    static async Task EinstiegPipe()
    {
        // The current user's SID is both the child SID in the config and the identity given to the
        // pipe security, so this process can connect and counts as the child.
        var me = WindowsIdentity.GetCurrent().User!;
        // The fake session list maps this process's own session to the current SID, so the service
        // treats it as the child's session.
        var sitzung = Process.GetCurrentProcess().SessionId;
        // A GUID suffix keeps the pipe apart from other runs and from an installed service's pipe.
        var pipe = "VELVERIO-Waechter-test-" + Guid.NewGuid().ToString("N");
        var sitzungen = new FakeSitzungen { Liste = [new WtsSitzung(sitzung, me.Value, true, false)] };
        var uhr = new Uhr { Wall = L("2026-11-04 15:00") };
        // WebsiteSeitenUrl supplies the address the service returns for "website-seite"; the fixed
        // Uhr makes the wall and mono times predictable.
        var d = new DienstKern(new WaechterKonfig(1, "Ich", me.Value), sitzungen,
            new FakeKanal { Regel = new PolicyEnvelope(1, KurzRegel(60)) }, new FakeMelder(),
            store: null, wall: () => uhr.Wall, mono: () => uhr.Mono, dienstProzesse: new FakeDienstProzesse())
        { WebsiteSeitenUrl = () => GueltigeWebUrl };
        // The 60-second limit ends the server if something hangs.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // ServerAsync keeps running in the background and hands each incoming message to d.Meldung
        // until the token is cancelled.
        var server = WaechterPipe.ServerAsync(pipe, WaechterPipe.Sicherheit(me, me),
            Environment.ProcessPath!, d.Meldung, cts.Token);
        // The connection accepts only this process's session and waits at most 5 seconds.
        var verbindung = new PipeDienstVerbindung(pipe, s => s == sitzung, TimeSpan.FromSeconds(5));

        // Einstieg fragt ueber die echte Pipe
        var antwort = await Task.Run(() => WebsiteEinstieg.Ermitteln(verbindung));
        Check("Echte Pipe: Einstieg bekommt die Seitenadresse vom Dienstkern",
            antwort != null && antwort.Code == 0 && antwort.Url == GueltigeWebUrl);
        var browser = new FakeFenster();
        var code = await Task.Run(() => WebsiteEinstieg.Ausfuehren(verbindung, browser, _ => { }));
        Check("Echte Pipe: Ausfuehren oeffnet genau diese Adresse",
            code == 0 && browser.Urls.SequenceEqual([GueltigeWebUrl]));
        // A normal helper message on the same connection must still be accepted after the website
        // question, so the two kinds of message do not get in each other's way.
        var normal = await Task.Run(() => verbindung.Senden(KindMeldung(sitzung)));
        Check("Echte Pipe: normale Helfer-Meldung danach weiter angenommen",
            normal != null && normal.Angenommen);

        // Sitzung gehoert nicht dem Kind (anderer Chef): Dienstkern lehnt ab -> Exit 4, kein Browser
        sitzungen.Liste = [new WtsSitzung(sitzung, AndereSid, true, false)];
        var andere = await Task.Run(() => WebsiteEinstieg.Ermitteln(verbindung));
        Check("Echte Pipe: Sitzung gehoert nicht dem Kind -> Exit 4, keine Adresse",
            andere != null && andere.Code == 4 && andere.Url == null);

        // Cancelling stops the server; its OperationCanceledException is the expected end, but a
        // wait longer than 10 seconds is not caught.
        cts.Cancel();
        try { await server.WaitAsync(TimeSpan.FromSeconds(10)); } catch (OperationCanceledException) { }

        // Kein Dienst: "Waechter antwortet gerade nicht"
        var leer = new PipeDienstVerbindung("VELVERIO-Waechter-test-gibtsnicht-" + Guid.NewGuid().ToString("N"),
            _ => true, TimeSpan.FromSeconds(1));
        // No server listens on this new name; the short 1-second timeout must give the same exit 3
        // text as the fake case.
        var k1 = WebsiteEinstieg.Ermitteln(leer);
        Check("Echte Pipe: kein Dienst -> Exit 3 'antwortet gerade nicht'",
            k1 != null && k1.Code == 3 && k1.Meldung
                == "Der FamilyGuard Wächter antwortet gerade nicht. Darum kann \"Website anfragen\" nicht geöffnet werden."
                   + "\n\nBitte später noch einmal versuchen oder den PC neu starten. Hilft das nicht, sag deinen Eltern Bescheid.");
    }

    /// <summary>EXE-Prozesstest: Einstieg ganz ohne Fenster, wenn kein Waechter-Dienst erreichbar ist
    /// ("Waechter antwortet gerade nicht" + Exit 3). Laeuft ein echter Waechter-Dienst, wird der Fall uebersprungen.</summary>
    static void EinstiegProzess()
    {
        // Listing \\.\pipe\ shows every open named pipe; if the real service pipe is there, the
        // case is skipped so an installed service is never contacted.
        var dienst = Directory.GetFiles(@"\\.\pipe\")
            .Any(x => x.EndsWith(@"\" + WaechterDienstNamen.Pipe, StringComparison.OrdinalIgnoreCase));
        if (dienst)
        {
            Check("EXE --website-anfragen: uebersprungen, hier laeuft ein echter Waechter-Dienst (nicht anfassen)", true);
            return;
        }
        // When Aus returns true, this case ends here.
        if (OhneEigeneExe.Aus("EXE --website-anfragen ohne Waechter-Dienst")) return;
        // No shell, no window and redirected output: the check needs exit 3 and the message on
        // standard output without any visible window.
        var psi = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        psi.ArgumentList.Add("--website-anfragen");
        using var p = Process.Start(psi)!;
        // Reading standard output starts before the wait, so the child cannot stall on a full
        // output pipe while the parent waits.
        var ausgabe = p.StandardOutput.ReadToEndAsync();
        var endete = p.WaitForExit(30000);
        // After 30 seconds the process is killed; an InvalidOperationException (already exited) is
        // ignored, and the label then shows -1.
        if (!endete) { try { p.Kill(); } catch (InvalidOperationException) { } }
        Check($"EXE --website-anfragen ohne Waechter-Dienst: Exit 3 mit Meldung, ohne Fenster (Exit {(endete ? p.ExitCode : -1)})",
            endete && p.ExitCode == 3 && ausgabe.Result.Contains("FamilyGuard") && ausgabe.Result.Contains("Website anfragen"));
    }

    // --- Helfer-Faelschungsschutz durch den Dienst ---
    // Der Dienst muss selbst erkennen, dass das gesperrte Spiel noch laeuft,
    // und es selbst beenden - und nur dann.
    static (DienstKern d, Uhr uhr, FakeMelder m, FakeDienstProzesse dp) FaelschungsKern(int budget, FakeDienstProzesse dp)
    {
        var uhr = new Uhr { Wall = L("2026-11-04 15:00") };
        var sitzungen = new FakeSitzungen { Liste = [new WtsSitzung(3, KindSid, true, false), new WtsSitzung(4, AndereSid, true, false)] };
        var melder = new FakeMelder();
        var kanal = new FakeKanal { Regel = new PolicyEnvelope(1, KurzRegel(budget)) };
        // Session 3 belongs to the child and session 4 to another account. The budget in minutes
        // goes into KurzRegel, and SperrseitenUrl appends the app name to the block page address.
        var d = new DienstKern(KindKonfig, sitzungen, kanal, melder,
            store: null, wall: () => uhr.Wall, mono: () => uhr.Mono, dienstProzesse: dp)
        { SperrseitenUrl = app => "http://127.0.0.1:5999/s/abc/?app=" + app };
        // dp is returned as well, so callers can read Beendet, the list of processes the service
        // ended itself.
        return (d, uhr, melder, dp);
    }

    static void HelferFaelschung()
    {
        // 1) Helfer laesst es laufen (Budget zur Sperrzeit aufgebraucht, Helfer meldet eine leere Prozessliste):
        //    der Dienst nimmt das Spiel ueber die eigene Prozessliste und beendet selbst.
        var f1 = FaelschungsKern(budget: 1, new FakeDienstProzesse());
        // With a 1-minute budget, two minutes of play block the game; the precondition accepts a
        // kill order for PID 100 or at least 60 used seconds.
        Laufen(f1.d, f1.uhr, TimeSpan.FromMinutes(2), kind: true, sitzung: 3);
        Check("Vorbedingung: Spiel nach 2 Min. gesperrt (Beenden-Auftrag an den echten Helfer)",
            f1.d.Meldung(3, KindMeldung(3)).Aktionen.Any(a => a.Art == "beenden" && a.Pid == 100)
            || Genutzt(f1.d) >= 60);
        // This helper message lists no processes, claiming nothing runs while the blocked game
        // still does.
        var luegen = new HelferMeldung(4711, new WaechterProzess(7, "calc.exe", 3), 0, [], null);
        var ausgefuehrt = new List<HelferAktion>();
        // Clearing Beendet leaves only kills made during the false reports below.
        f1.dp.Beendet.Clear();
        for (var i = 0; i < 8; i++)
        {
            // Each of the eight rounds moves one Takt forward, sends the false report, then runs
            // Takt, giving the service several chances to act.
            f1.uhr.Weiter(Waechter.Takt);
            ausgefuehrt.AddRange(f1.d.Meldung(3, luegen).Aktionen);
            f1.d.Takt();
        }
        // A kill order for PID 100 despite the empty report can only come from the service's own
        // process list.
        Check("Gefaelschte leere Prozessliste - Dienst sieht das laufende gesperrte Spiel selbst (Beenden-Auftrag PID 100)",
            ausgefuehrt.Any(a => a.Art == "beenden" && a.Pid == 100 && a.App == Spiel));
        // Beendet holds (PID, name, session) for each process the service ended itself.
        Check("'Helfer' fuehrt den Auftrag nicht aus - Dienst beendet das gesperrte Spiel selbst (PID, Name, Sitzung 3)",
            f1.dp.Beendet.Contains((100, Spiel, 3)));
        // Count > 0 keeps All from passing on an empty list; every entry must be the blocked game
        // in session 3.
        Check("Dienst beendet selbst nur das gesperrte Spiel (nie Schutzliste, Immer erlaubt, Helfer, fremde Sitzung)",
            f1.dp.Beendet.Count > 0 && f1.dp.Beendet.All(b => b == (100, Spiel, 3)));

        // 2) Helfer meldet die gesperrte App selbst als Helfer-Prozess: PID nicht gueltig (an der PID laeuft
        //    nicht die Helfer-EXE) -> Dienst beendet das gesperrte Spiel selbst.
        var f2 = FaelschungsKern(budget: 1, new FakeDienstProzesse());
        Laufen(f2.d, f2.uhr, TimeSpan.FromMinutes(2), kind: true, sitzung: 3);
        // Here the helper gives PID 100, the blocked game's own PID, as its PID; the service must
        // still end the game.
        var pidfaelschung = new HelferMeldung(100, new WaechterProzess(7, "calc.exe", 3), 0, [], null);
        f2.dp.Beendet.Clear();
        for (var i = 0; i < 8; i++)
        {
            f2.uhr.Weiter(Waechter.Takt);
            f2.d.Meldung(3, pidfaelschung);
            f2.d.Takt();
        }
        Check("Meldung mit PID der gesperrten App als Helfer-PID - Spiel wird trotzdem beendet (PID nur gueltig, wenn dort die Helfer-EXE laeuft)",
            f2.dp.Beendet.Contains((100, Spiel, 3)));

        // 3) Budget nicht aufgebraucht (Gegenprobe): der Dienst greift nicht ein.
        var f3 = FaelschungsKern(budget: 60, new FakeDienstProzesse());
        Laufen(f3.d, f3.uhr, TimeSpan.FromMinutes(2), kind: true, sitzung: 3);
        // With a 60-minute budget, two minutes stay inside the limit and nothing may be ended.
        Check("Gegenprobe: Spiel innerhalb des Budgets - Dienst beendet nichts", f3.dp.Beendet.Count == 0);

        // 4) Die Dienst-Prozessliste ist nicht lesbar:
        //    Status 'prozesse-ungeprueft' (nicht 'ok'); die Zeit zaehlt als unueberwacht.
        var f4 = FaelschungsKern(budget: 60, new FakeDienstProzesse { Quelle = _ => null });
        // A Quelle that returns null stands for an unreadable process list; the last report must
        // say "prozesse-ungeprueft" and count unmonitored seconds.
        Laufen(f4.d, f4.uhr, TimeSpan.FromSeconds(30), kind: true, sitzung: 3);
        Check($"Dienst-Prozessliste nicht lesbar - Status 'prozesse-ungeprueft' statt 'ok', unueberwacht zaehlt ({f4.m.Liste.LastOrDefault()?.UnueberwachtSekundenHeute} s)",
            f4.m.Liste.LastOrDefault() is { Zustand: "prozesse-ungeprueft", UnueberwachtSekundenHeute: > 0 });

        // 5) Gegenprobe: ehrlicher Helfer, Dienst-Prozessliste lesbar -> Status 'ok' (unveraendert).
        var f5 = FaelschungsKern(budget: 60, new FakeDienstProzesse());
        // The same 30 seconds with a readable list must leave the last report at "ok".
        Laufen(f5.d, f5.uhr, TimeSpan.FromSeconds(30), kind: true, sitzung: 3);
        Check("Gegenprobe: ehrlicher Helfer mit lesbarer Dienst-Prozessliste bleibt 'ok'",
            f5.m.Liste.LastOrDefault()?.Zustand == "ok");

        if (OhneEigeneExe.Aus("Startup-Hooks abgeschaltet (Laufzeitschalter der EXE)")) return;
        // The switch must be present and false; a missing switch also fails, because TryGetSwitch
        // then returns false.
        Check("Startup-Hooks abgeschaltet (DOTNET_STARTUP_HOOKS laedt keinen fremden Code in die Helfer-EXE)",
            AppContext.TryGetSwitch("System.StartupHookProvider.IsSupported", out var hooks) && !hooks);
    }

}
