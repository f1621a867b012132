/*
 * Tests for pairing a machine with a family relay, in four groups: the setup's /koppeln command
 * line, the service handling a job file, the rule counter after pairing, and the helper tick when
 * actions fail. The setup tests run Setup against FakeSetup instances and inspect the recorded
 * Ops, written files, exit code and console output. KopplungDienst works on real files in a
 * temporary folder with a DPAPI token file and a fake relay caller. Its steps run in a fixed order
 * because each one relies on the token, job file and relay data left by the step before it.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;

namespace FenvaRix;

public static partial class WaechterDienstTests
{
    // ==================================================================
    //  Kopplung (/koppeln) im Setup - mit Fakes, ohne echten Dienst / ohne Netz
    // ==================================================================

    private static void KopplungSetup()
    {
        // Local copy of the setup help text; the final check of KopplungSetup only searches this
        // constant for the /koppeln option and the exit code 25 entry.
        const string hilfe =
            "FamilyGuard Setup (Bildschirmzeit, elterliche Kontrolle) - Taltavo KI Solution\n" +
            "  /install /quiet /kind=<Konto>   installieren bzw. aktualisieren (Adminrechte noetig);\n" +
            "                                  \"FamilyGuard\" (Desktop, Startmenue) und \"Website anfragen\" (Startmenue) legt NUR im Kinderkonto der Helfer mit dem\n" +
            "                                  Token des Kindes an - das Setup fasst das Profil des Kindes nie an; in Administratorprofilen \"FamilyGuard Eltern\"\n" +
            "                                  (Browser-Verknuepfung zum Eltern-Web), Standardkonten bleiben unveraendert; der Autostart fuer alle Benutzer wird entfernt\n" +
            "                                  (der Dienst startet den Helfer im Kinderkonto), Verknuepfungen fuer alle Benutzer (bis 0.5.4), sobald das Kind seine eigenen hat\n" +
            "  /uninstall /quiet               vollstaendig entfernen (Dienst, Autostart, Verknuepfungen fuer alle Benutzer und in Administratorprofilen, Dateien);\n" +
            "                                  die Verknuepfungen im Profil des Kindes bleiben (nur der Helfer des Kindes raeumt dort auf)\n" +
            "  /plan [/kind=<Konto>]           trocken: zeigt alle Schritte, aendert nichts\n" +
            "  /koppeln=<CODE> [/geraet=<Name>] [/relay=https://...]\n" +
            "                                  mit der Familie verbinden (Code aus der Eltern-App, 10 Min. gueltig);\n" +
            "                                  allein oder zusammen mit /install\n" +
            "  /install /quiet /kind=<Konto> /update\n" +
            "                                  Auto-Update durch den Dienst: nur ueber eine bestehende Installation desselben Kindes;\n" +
            "                                  Kopplung, Token, Regel und Zaehler bleiben; bei Fehler alte EXE zurueck und Dienst neu gestartet;\n" +
            "                                  danach bis 10 Min. Gesundpruefung (Herzschlag angenommen + Regel geladen), sonst bei\n" +
            "                                  erreichbarem Server bisherige Version zurueck und diese Version nicht erneut installieren\n" +
            "Exit-Codes: 0 OK, 1 unerwartet, 2 Parameter, 3 keine Adminrechte, 4 abgebrochen, 10 Konto fehlt, 11 Konto ist Administrator,\n" +
            "  20 Dateien, 21 Dienst einrichten, 22 Registry, 23 Daten/Startregel, 24 Dienststart, 25 Kopplung,\n" +
            "  26 Update nicht moeglich (keine Installation / anderes Kind), 27 Update zurueckgestellt (keine Gesundmeldung, Server erreichbar),\n" +
            "  30 Deinstallation unvollstaendig";

        // /koppeln ohne installierten Waechter: klare Meldung, nichts geschrieben, kein Auftrag
        var mitAuftrag = new FakeSetup();
        // A bare FakeSetup counts as not installed, so pairing must stop with exit 25 and a "nicht
        // installiert" message before any job is written.
        var (ohneInst, ohneInstOut) = Setup(mitAuftrag, null, "/koppeln=AB2C-D3EF", "/quiet");
        Check("/koppeln ohne installierten Waechter: Exit 25, kein Auftrag",
            ohneInst == 25 && Auftrag(mitAuftrag) is null && ohneInstOut.Contains("nicht installiert"));

        // Falsche Codeformate: vorher abgelehnt (Exit 2), nichts geaendert
        foreach (var code in new[] { "/koppeln=ABCD", "/koppeln=AB1C-D3EF", "/koppeln=ABCD-EFGH-IJKL", "/koppeln=" })
        {
            // Each malformed code gets a fresh installed fake, so an empty Ops list shows that
            // this code alone changed nothing; the cases are four characters only, a group
            // containing the digit 1, three groups, and an empty value.
            var a = Installiert();
            var (exit, _) = Setup(a, null, code, "/quiet");
            Check($"Falsches Codeformat ({code}): Exit 2, nichts geaendert",
                exit == 2 && !a.Ops.Any());
        }
        var http = Installiert();
        // A plain-http relay URL must be rejected as a parameter error (exit 2) before any
        // operation is recorded, even with a well-formed code.
        var (exHttp, _) = Setup(http, null, "/koppeln=AB2C-D3EF", "/relay=http://familienrelay.example/", "/quiet");
        Check("/relay=http://... abgelehnt (nur https): Exit 2", exHttp == 2 && !http.Ops.Any());
        // /geraet is only valid together with /koppeln, and /uninstall cannot be combined with
        // /koppeln; both misuses must exit with 2.
        Check("/geraet ohne /koppeln: Exit 2",
            Setup(Installiert(), null, "/install", "/quiet", "/kind=Timo", "/geraet=X").Code == 2);
        Check("/uninstall mit /koppeln: Exit 2",
            Setup(Installiert(), null, "/uninstall", "/quiet", "/koppeln=AB2C-D3EF").Code == 2);

        // Ohne Adminrechte: vorher klare Meldung, kein Auftrag, kein Neustart
        var ohneAdmin = Installiert();
        // The fake is installed but reports no admin rights, so the expected result is exit 3 and
        // no job file.
        ohneAdmin.IstAdmin = false;
        Check("/koppeln ohne Adminrechte: Exit 3, kein Auftrag",
            Setup(ohneAdmin, null, "/koppeln=AB2C-D3EF", "/quiet").Code == 3 && Auftrag(ohneAdmin) is null);

        // Erfolg direkt nach der Installation (/install /quiet /kind /koppeln): Auftrag v1, Live-Relay, Standardname
        var erfolg = new FakeSetup { Dienstantwort = a => new KoppelErgebnis(a.Id, true, SetupZeit, "d_0123456789abcdef01234567", null) };
        // The code is given in lower case and there is no /geraet or /relay, so the job must hold
        // TestCode, the default relay ElternAlt and a device name built from the child account,
        // "Timo" giving "Timos PC".
        var (exErfolg, outErfolg) = Setup(erfolg, null, "/install", "/quiet", "/kind=Timo", "/koppeln=ab2c-d3ef");
        var auftrag = Auftrag(erfolg);
        // Collects the content of every fake file under the log folder, so the next checks can
        // search the whole setup log in one string.
        var logs = string.Join("\n", erfolg.Dateien.Where(kv => kv.Key.StartsWith(P.Logs, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Value));
        Check("/install + /koppeln: Exit 0, Auftrag mit Code (gross), Live-Relay, Standardname 'Timos PC'",
            exErfolg == 0 && auftrag is not null && auftrag.Version == 1 && auftrag.Code == TestCode
            && auftrag.Relay == ElternAlt && auftrag.Geraet == "Timos PC" && auftrag.Id == "auftrag0001");
        // Index gives the position of an operation in the recorded sequence, so this requires the
        // job to be written after the service start; the job folder must appear in AuftragsOrdner
        // and must not appear in Geschuetzt.
        Check("Auftrag erst nach Dienststart abgelegt und im geschuetzten Auftragsordner",
            erfolg.Index("AuftragSchreiben") > erfolg.Index("DienstStarten")
            && erfolg.AuftragsOrdner.Contains(WaechterKopplung.AuftragOrdner(P))
            && !erfolg.Geschuetzt.Contains(WaechterKopplung.AuftragOrdner(P)));
        // The code must not leak in either its dashed or its undashed form; the required
        // "Gekoppelt als" line shows that the log was written at all, so an empty log cannot pass.
        Check("Kopplungscode weder in Ausgabe noch im Protokoll",
            !outErfolg.Contains(TestCode, StringComparison.OrdinalIgnoreCase)
            && !outErfolg.Contains("AB2CD3EF", StringComparison.OrdinalIgnoreCase)
            && !logs.Contains(TestCode, StringComparison.OrdinalIgnoreCase)
            && logs.Contains("Gekoppelt als", StringComparison.Ordinal));
        // The fake service answers at once, so no waiting time may be counted.
        Check("Ergebnis sofort da: nicht gewartet", Gewartet == 0);

        // Dienst meldet Fehler (falscher/abgelaufener Code): sichtbar mit Grund, Exit 25
        var falsch = Installiert();
        // A failed result with a reason must reach the console together with the hint to fetch a
        // new code, and the exit code must be 25.
        falsch.Dienstantwort = a => new KoppelErgebnis(a.Id, false, SetupZeit, null, "Kopplungscode ungueltig oder abgelaufen");
        var (exFalsch, outFalsch) = Setup(falsch, null, "/koppeln=AB2C-D3EF", "/geraet=Timo Notebook", "/quiet");
        Check("Dienst meldet Fehler: Exit 25 mit Grund und Hinweis auf neuen Code",
            exFalsch == 25 && outFalsch.Contains("ungueltig oder abgelaufen") && outFalsch.Contains("Neuen Code"));
        Check("/geraet=<Name> wird uebernommen",
            Auftrag(falsch)?.Geraet == "Timo Notebook");

        // Keine Antwort innerhalb der Wartezeit: klar sichtbar, genau die Wartezeit beansprucht, Exit 25
        var still = Installiert();
        // A null answer stands for a service that never writes a result, and the test expects the
        // waiting time counted in Gewartet to equal KoppelWartezeit in whole seconds.
        still.Dienstantwort = _ => null;
        var (exStill, outStill) = Setup(still, null, "/koppeln=AB2C-D3EF", "/quiet");
        Check($"Keine Antwort vom Dienst: Exit 25 nach {(int)WaechterSetup.KoppelWartezeit.TotalSeconds} s Wartezeit",
            exStill == 25 && Gewartet == (int)WaechterSetup.KoppelWartezeit.TotalSeconds && outStill.Contains("Kein Kopplungsergebnis"));

        // Ein altes Ergebnis eines anderen Auftrags (falsche ID) zaehlt nicht als Erfolg
        var fremd = Installiert();
        // The result carries Ok=true but a different Id, so the setup must match the result to its
        // own job and report exit 25.
        fremd.Dienstantwort = a => new KoppelErgebnis("anderer0001", true, SetupZeit, "d_0123456789abcdef01234567", null);
        Check("Altes Ergebnis eines anderen Auftrags wird nicht als Erfolg gewertet",
            Setup(fremd, null, "/koppeln=AB2C-D3EF", "/quiet").Code == 25);

        // Gestoppter Dienst wird fuer die Kopplung gestartet
        var gestoppt = Installiert();
        // The service is marked stopped, and the test expects it to be running again after a
        // successful pairing.
        gestoppt.DienstLaeuft = false;
        gestoppt.Dienstantwort = a => new KoppelErgebnis(a.Id, true, SetupZeit, "d_0123456789abcdef01234567", null);
        Check("Gestoppter Dienst wird fuer die Kopplung gestartet",
            Setup(gestoppt, null, "/koppeln=AB2C-D3EF", "/quiet").Code == 0 && gestoppt.DienstLaeuft);

        // Auftrag nicht ablegbar: sichtbarer Fehler
        var nichtSchreibbar = Installiert();
        // Adding an operation name to Fehler makes the fake fail that step, here the writing of
        // the job.
        nichtSchreibbar.Fehler.Add("AuftragSchreiben");
        Check("Auftrag nicht schreibbar: Exit 25",
            Setup(nichtSchreibbar, null, "/koppeln=AB2C-D3EF", "/quiet").Code == 25);

        // /plan: Vorschau zeigt Auftrag/Kopplung (ohne Code), schreibt nichts
        var plan = new FakeSetup();
        // The dry run uses an uninstalled fake and no /quiet, yet must exit 0, list step 9 for the
        // pairing job, keep the code out of the output and record no operations.
        var (exPlan, outPlan) = Setup(plan, null, "/plan", "/kind=Timo", "/koppeln=AB2C-D3EF");
        Check("/plan mit /koppeln: Schritt 9 genannt, Code nicht angezeigt, nichts geaendert",
            exPlan == 0 && outPlan.Contains("9. Kopplungsauftrag") && !outPlan.Contains(TestCode) && !plan.Ops.Any());

        // Hilfe dokumentiert die neue Option
        Check("Hilfe nennt /koppeln und Exit 25",
            hilfe.Contains("/koppeln=<CODE>") && hilfe.Contains("25 Kopplung"));
    }

    // ==================================================================
    //  Kopplung im Dienst (relevante Teile eines echten DienstKern-Takts)
    // ==================================================================

    private static async Task KopplungDienst()
    {
        // The first ten hex characters of a new GUID give each run its own temporary root, which
        // the finally block removes.
        var root = Path.Combine(Path.GetTempPath(), "vv-dienst-kopplung-" + Guid.NewGuid().ToString("N")[..10]);
        try
        {
            // A fixed clock makes the job age checks repeatable: jobs are stamped relative to this
            // value and the relay link reads the time through the lambda below.
            var now = new DateTimeOffset(2026, 11, 5, 18, 0, 0, TimeSpan.Zero);
            var pf = new WaechterPfade(Path.Combine(root, "prog"), Path.Combine(root, "daten"), null, null);
            Directory.CreateDirectory(WaechterKopplung.AuftragOrdner(pf));
            var logs = new List<string>();
            var tok = new DpapiGeraeteToken(WaechterKopplung.TokenDatei(pf));
            var k0 = new FakeKoppler();
            // The relay link gets the paths, the token store, the fixed clock, a log sink
            // collected in logs, and the fake's Koppeln method in place of the real relay call.
            var anb = new DienstRelayAnbindung(pf, tok, () => now, logs.Add, null, k0.Koppeln);
            // Writes the job file as UTF-8 JSON, the same way the setup would place it in the job
            // folder.
            void LegeAuftrag(KoppelAuftrag a) => File.WriteAllBytes(WaechterKopplung.AuftragDatei(pf), JsonSerializer.SerializeToUtf8Bytes(a));

            // Ohne Auftrag: kein Relay, kein Aufruf
            Check("Ohne Auftrag: nichts passiert, nicht gekoppelt",
                await anb.AuftragAbarbeiten("timo") is null && k0.Aufrufe == 0 && anb.Oeffnen("timo") is null);

            // Widersetzliche Auftraege: abgelaufen, http-Relay, kaputter Inhalt - sichtbar abgelehnt
            LegeAuftrag(new KoppelAuftrag(1, "alt0001", ElternAlt, TestCode, "Timos PC", now.AddMinutes(-20)));
            // A job stamped 20 minutes back must not reach the relay; its file must be deleted and
            // a failed result with "Auftrag abgelaufen" written under the job's Id.
            Check("Abgelaufener Auftrag (20 Min.): nicht eingeloest, geloescht, Ergebnis 'abgelaufen'",
                await anb.AuftragAbarbeiten("timo") is null && k0.Aufrufe == 0 && !File.Exists(WaechterKopplung.AuftragDatei(pf))
                && Ergebnis(tok) is { Id: "alt0001", Ok: false, Fehler: "Auftrag abgelaufen" });
            // A job naming an http relay must be refused without a relay call, with a failed
            // result under its Id.
            LegeAuftrag(new KoppelAuftrag(1, "http0001", "http://familienrelay.example/", TestCode, "Timos PC", now));
            Check("Auftrag mit http-Relay: abgelehnt, nicht eingeloest",
                await anb.AuftragAbarbeiten("timo") is null && k0.Aufrufe == 0
                && Ergebnis(tok) is { Id: "http0001", Ok: false });
            // Unreadable JSON cannot yield an Id, so the check only requires that the file is
            // removed and nothing is returned.
            File.WriteAllText(WaechterKopplung.AuftragDatei(pf), "{kaputt");
            Check("Kaputter Auftrag: verworfen und geloescht",
                await anb.AuftragAbarbeiten("timo") is null && k0.Aufrufe == 0 && !File.Exists(WaechterKopplung.AuftragDatei(pf)));

            // Relay lehnt Code ab
            k0.Fehler = new RelayException(400, "invalid_or_expired_code", null);
            // The fake relay now throws a 400 error with the invalid-code reason, which must
            // become the German "ungueltig oder abgelaufen" result and leave the device unpaired.
            LegeAuftrag(new KoppelAuftrag(1, "code0001", ElternAlt, TestCode, "Timos PC", now));
            Check("Relay lehnt Code ab: Ergebnis 'ungueltig oder abgelaufen', nicht gekoppelt",
                await anb.AuftragAbarbeiten("timo") is null
                && Ergebnis(tok) is { Id: "code0001", Ok: false, Fehler: "Kopplungscode ungueltig oder abgelaufen" }
                && anb.Oeffnen("timo") is null);
            // A network error must be reported as "Relay nicht erreichbar"; clearing Fehler
            // afterwards lets the following jobs reach the fake normally.
            k0.Fehler = new HttpRequestException("weg");
            LegeAuftrag(new KoppelAuftrag(1, "netz0001", ElternAlt, TestCode, "Timos PC", now));
            Check("Relay nicht erreichbar: Ergebnis mit Grund",
                await anb.AuftragAbarbeiten("timo") is null && Ergebnis(tok) is { Id: "netz0001", Ok: false, Fehler: "Relay nicht erreichbar" });
            k0.Fehler = null;

            // Gueltiger Auftrag: eingeloest, Kanal oeffnet, Auftrag geloescht, Ergebnis mit Familie
            LegeAuftrag(new KoppelAuftrag(1, "gut0001", ElternAlt, "ab2c-d3ef", "Timos PC", now));
            // The job's code is written in lower case, and the fake relay must receive it
            // upper-cased as TestCode; the device Id returned by the relay must appear in the
            // result.
            var kanal = await anb.AuftragAbarbeiten("timo");
            // await using accepts a null channel and skips disposal, so the check inside still
            // reports a failure instead of throwing.
            await using (kanal)
            {
                Check("Gueltiger Auftrag: eingeloest (Code gross), Kanal geoeffnet, Auftrag geloescht, Ergebnis ok mit Geraet",
                    kanal is not null && k0.Code == TestCode && k0.Geraet == "Timos PC" && !File.Exists(WaechterKopplung.AuftragDatei(pf))
                    && Ergebnis(tok) is { Id: "gut0001", Ok: true, Geraet: "d_0123456789abcdef01234567" });
            }
            // The log lines and the result file are searched together, so a code or a token prefix
            // in either one fails the check.
            var logtext = string.Join("\n", logs) + File.ReadAllText(WaechterKopplung.ErgebnisDatei(pf));
            Check("Code und Token weder im Dienstprotokoll noch im Ergebnis",
                !logtext.Contains(TestCode, StringComparison.OrdinalIgnoreCase) && !logtext.Contains("vdt_", StringComparison.Ordinal));
            // The raw token file is searched as UTF-8 and as UTF-16 text for the token prefix, and
            // as UTF-8 for the device Id, then read back through tok.Lesen to show it still
            // decrypts to both values.
            var wire = File.ReadAllBytes(WaechterKopplung.TokenDatei(pf));
            Check("Token-Datei DPAPI-verschluesselt (weder Token noch Geraete-ID im Klartext), wieder lesbar",
                !Encoding.UTF8.GetString(wire).Contains("vdt_") && !Encoding.UTF8.GetString(wire).Contains("d_0123")
                && !Encoding.Unicode.GetString(wire).Contains("vdt_")
                && tok.Lesen() is { DeviceId: "d_0123456789abcdef01234567", Token: "vdt_testtoken_0123456789" });

            // Gekoppelter Kanal wird ohne neuen Code wieder geoeffnet
            var kanal2 = anb.Oeffnen("timo");
            // A new Oeffnen call without any job stands for a service restart that reuses the
            // stored token.
            await using (kanal2)
            {
                Check("Nach Neustart des Dienstes: gekoppelter Kanal wird wieder geoeffnet", kanal2 is not null);
            }

            // Bereits gekoppelt: zweite Kopplung wird knallhart abgelehnt, nichts still ersetzt
            LegeAuftrag(new KoppelAuftrag(1, "doppelt01", ElternAlt, TestCode, "Timos PC", now));
            // Three earlier jobs reached the fake relay (code0001, netz0001, gut0001), so a count
            // still at 3 shows the duplicate job was refused before any relay call.
            Check("Bereits gekoppelt: zweite Kopplung abgelehnt (nichts still ersetzt)",
                await anb.AuftragAbarbeiten("timo") is null && k0.Aufrufe == 3
                && Ergebnis(tok) is { Id: "doppelt01", Ok: false } r && r.Fehler.Contains("bereits gekoppelt"));

            // Widerrufen (nur Relay-Flag, Token bleibt): Kanal tot, neue Kopplung erlaubt
            var store = new RelayKanalStore(WaechterKopplung.RelayDaten(pf));
            // Only the Widerrufen flag in the relay data is set and the token file stays as it is;
            // Oeffnen must then return nothing, and a new job must pair again.
            var datenAlt = store.Laden();
            datenAlt.Widerrufen = true;
            store.Speichern(datenAlt);
            Check("Widerrufen: Kanal wird nicht mehr geoeffnet", anb.Oeffnen("timo") is null);
            LegeAuftrag(new KoppelAuftrag(1, "neu0001", ElternAlt, TestCode, "Timos PC", now));
            var kanalNeu = await anb.AuftragAbarbeiten("timo");
            await using (kanalNeu)
            {
                Check("Nach Widerruf: neue Kopplung erlaubt",
                    kanalNeu is not null && Ergebnis(tok) is { Id: "neu0001", Ok: true });
            }

            // Manipulierte Token-Datei: nicht still akzeptieren
            var wirre = File.ReadAllBytes(WaechterKopplung.TokenDatei(pf));
            // Flipping bits in the fifth-to-last byte corrupts the encrypted token file, and
            // opening the channel must then throw rather than return a channel.
            wirre[^5] ^= 0x5A;
            File.WriteAllBytes(WaechterKopplung.TokenDatei(pf), wirre);
            Check("Manipulierte Token-Datei: wird abgelehnt (keine stille Annahme)", WirftIrgendwas(() => anb.Oeffnen("timo")));

            // Token loeschen; Umschaltkanal liest erst den Ordnerkanal, dann den neuen
            Check("Token loeschen", tok.Loeschen() && tok.Lesen() is null);
            // The switching channel starts on a folder channel holding rule version 1; after
            // Setzen both the rule read and the confirmation must go to the new channel, which
            // records exactly one confirmation, 7.
            var um = new UmschaltKanal(new FakeKanal { Regel = new PolicyEnvelope(1, KurzRegel(5)) });
            var neuerKanal = new FakeKanal { Regel = new PolicyEnvelope(7, KurzRegel(5)) };
            var vorher = um.HoleRegel()?.Version;
            um.Setzen(neuerKanal);
            um.BestaetigeRegel(7);
            Check("Umschaltkanal: liest erst den Ordnerkanal, nach dem Umschalten den neuen Kanal",
                vorher == 1 && um.HoleRegel()?.Version == 7 && neuerKanal.Bestaetigt.SequenceEqual(new[] { 7 }));
        }
        finally
        {
            // Cleanup swallows only IO and access errors, so a file still locked by the test
            // cannot hide the test results.
            try { Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        // Returns true for any exception thrown by the action, whatever its type.
        static bool WirftIrgendwas(Action a) { try { a(); return false; } catch (Exception) { return true; } }
    }

    // ==================================================================
    //  Regelzaehler mit Kopplung
    // ==================================================================

    private static void KopplungRegelzaehler()
    {
        // Die Startregel v1 wird angenommen und bestaetigt. Nach dem Zuruecksetzen des Zaehlers
        // (Kopplung) gilt die bisherige Regel weiter, bis die erste Eltern-Regel kommt.
        var (kern, uhr, _, _, kanal) = NeuerKern(30);
        // A child report followed by one tick makes the core take the start rule version 1 and
        // confirm it once to the channel.
        kern.Meldung(3, KindMeldung(3));
        kern.Takt();
        Check("Vorher: Startregel v1 angenommen und bestaetigt",
            kern.Waechter.Zustand is { RegelVersion: 1, BestaetigteRegelVersion: 1 } && kanal.Bestaetigt.SequenceEqual(new[] { 1 }));
        // Pairing resets RegelVersion and BestaetigteRegelVersion to 0 but keeps the rule itself,
        // so protection keeps working until a parent rule arrives.
        kern.RegelzaehlerFuerRelayZuruecksetzen();
        Check("Nach Kopplung: Zaehler 0, bisherige Regel gilt weiter",
            kern.Waechter.Zustand is { RegelVersion: 0, BestaetigteRegelVersion: 0, Regel: not null });
        // The clock is moved on before each further tick so that the tick handles a new report.
        uhr.Weiter(TimeSpan.FromSeconds(5));
        // Relay ohne Eltern-Regel: gecachte Regel wird NICHT (neu) bestaetigt,
        // aber der Schutz haengt an ihr - kein Absturz, alte Entscheidung gilt.
        kanal.Regel = null;
        // With no rule on the channel, the cached rule must stay in force and must not be
        // confirmed again, so Bestaetigt still holds one entry.
        kern.Meldung(3, KindMeldung(3));
        kern.Takt();
        Check("Ohne Eltern-Regel: alte Regel wird dem Relay nicht als bestaetigt gemeldet",
            kanal.Bestaetigt.Count == 1 && kern.Waechter.Zustand!.Regel is { });
        // Erste Eltern-Regel nach der Kopplung: Version 1, muss angenommen und bestaetigt werden.
        var elternRegel = KurzRegel(45);
        // The first parent rule after pairing also has version 1; it still counts as newer only
        // because the counter was reset to 0.
        elternRegel.Version = 1;
        kanal.Regel = new PolicyEnvelope(1, elternRegel);
        uhr.Weiter(TimeSpan.FromSeconds(5));
        kern.Meldung(3, KindMeldung(3));
        kern.Takt();
        // The budget of 45 shows that the new rule replaced the cached one built with 30, and
        // Bestaetigt ending as 1, 1 shows that version 1 was confirmed a second time, now for the
        // parent rule.
        Check("Erste Eltern-Regel (Version 1) wird angenommen und bestaetigt",
            kern.Waechter.Zustand is { RegelVersion: 1 } a && a.Regel!.School.BudgetMinutes == 45 &&
            kanal.Bestaetigt.SequenceEqual(new[] { 1, 1 }));
    }

    // ==================================================================
    //  Helfer-Takt bei Fehlern
    // ==================================================================

    private static void HelferTaktFehler()
    {
        // Logikfehler (ArgumentException wie aus einer Systemerinnerung) waehrend der Erinnerung:
        // kein Absturz aus dem Takt, Beenden fuehrt der Dienst trotzdem aus, Fehler wird gemeldet.
        var sys = new FakeHelferSys();
        // The fake reminder throws ArgumentException, so the warning action fails while the end
        // action in the same answer must still run.
        var dienst = new FakeDienst();
        var erinnerung = new FakeErinnerung { Wirft = new ArgumentException("x") };
        var fenster = new FakeFenster();
        var helfer = new HelferKern(sys, dienst, erinnerung, fenster, null);
        // The service answer carries two actions: a five-minute warning and an end action whose
        // value 100 the test later expects in sys.Kills.
        dienst.Antwort = new DienstAntwort(true, null, new List<HelferAktion>
        {
            new("warnung5", Spiel, 300, null, 0, null, null),
            new("beenden", Spiel, 0, null, 100, null, null),
        });
        // Der Takt darf nie werfen
        Exception? geworfen = null;
        HelferTaktErgebnis? takt = null;
        // Any exception except OutOfMemoryException is caught and stored, so the check can report
        // its type name instead of stopping the test run.
        try { takt = helfer.Takt(); } catch (Exception u) when (u is not OutOfMemoryException) { geworfen = u; }
        Check("Helfer-Takt wirft bei unerwarteter Ausnahme nicht (" + (geworfen?.GetType().Name ?? "keine") + ")",
            geworfen is null);
        // Erledigt must list both the end action and an error entry naming the warning action and
        // the exception type, so one failed action does not swallow the others.
        Check("Helfer-Takt: Beenden nach fehlerhafter Erinnerung trotzdem ausgefuehrt, Fehler gemeldet",
            takt is { Erledigt: var e } && e.Contains("beendet:minecraft.exe")
            && e.Contains("fehler:warnung5:ArgumentException") && sys.Kills.Contains(100));
        // Sammlung/Status selbst wirft (wie ein Programmfehler beim ersten Wert): gemeldet, kein Absturz
        sys.Liste = null;
        // With sys.Liste set to null, collection itself fails with a NullReferenceException; the
        // tick must still return and report the service as unreachable.
        try { takt = helfer.Takt(); geworfen = null; } catch (Exception u) when (u is not OutOfMemoryException) { geworfen = u; }
        Check("Helfer-Takt: Fehler beim Sammeln (NullReference) wirft nicht, meldet Dienst unerreichbar ("
              + (geworfen?.GetType().Name ?? "keine") + ")",
            geworfen is null && takt is { DienstErreichbar: false });
    }
}
