using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace FenvaRix;

public static partial class WaechterDienstTests
{
    private static readonly TimeZoneInfo Madrid = TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid");
    internal static readonly WaechterPfade P = new("C:\\Program Files\\VELVERIO", "C:\\ProgramData\\VELVERIO",
        "C:\\ProgramData\\Microsoft\\Windows\\Start Menu\\Programs", "C:\\Users\\Public\\Desktop");
    private static readonly DateTimeOffset SetupZeit = new(2026, 11, 5, 18, 0, 0, TimeSpan.FromHours(1));
    private static readonly WaechterKonfig KindKonfig = new(1, "Felix", KindSid);
    private static readonly string[] EigeneLnk = ["FamilyGuard.lnk", "Website anfragen.lnk"];
    private static readonly string DienstSchritt = "Dienst VELVERIOWaechter (FamilyGuard Wächter), Startart automatisch, Neustart nach Fehler";
    private static readonly WaechterPfade RP = new("C:\\Program Files\\VELVERIO", "C:\\ProgramData\\VELVERIO",
        "C:\\ProgramData\\Microsoft\\Windows\\Start Menu\\Programs", "C:\\Users\\Public\\Desktop");
    private static readonly string AltName = "VELVERIO";
    private static readonly string[] Inst = ["/install", "/quiet", "/kind=Felix"];
    private static readonly string[] Upd = ["/install", "/quiet", "/kind=Felix", "/update"];

    /// <summary>Inhalt einer .url-Datei mit Adresse und Symbol.</summary>
    private static string InternetVerknuepfung(string url, string icon = @"C:\x.ico") =>
        "[InternetShortcut]\r\nURL=" + url + "\r\nIconFile=" + icon + "\r\nIconIndex=0\r\n";

    /// <summary>Pflege mit den Test-Pfaden: ein IO-Fehler eines Schritts wird protokolliert, die Pflege macht weiter.</summary>
    private static SymbolPflege PflegeMit(FakeSetup f, List<string> protokoll) =>
        new(f, RP,
            (name, aktion) => { try { aktion(); protokoll.Add("OK " + name); return true; }
                catch (System.IO.IOException ex) { protokoll.Add("WARNUNG " + name + ": " + ex.Message); return false; } },
            protokoll.Add);

    /// <summary>Eine eigene Eltern-Verknuepfung mit der alten Adresse ist keine Nutzeraenderung - Pflege und
    /// /install stellen sie auf den Einstieg /login um. Fremde Adressen (andere Unterseiten, andere Parameter,
    /// andere Hosts, Host-Tricks, http) bleiben unveraendert.</summary>
    private static void ElternWebLogin()
    {
        Check("Eltern-Web: Ziel ist der bestaetigte Einstieg https://taltavo.tech/login (nicht die Marketingseite '/')",
            ElternWeb.Adresse == ElternLogin);
        string datei = ElternWeb.UrlDatei(RP.ElternIcon);
        Check(".url-Datei: genau eine URL-Zeile mit /login, Eltern-Symbol aus dem Programmordner, keine Legacy-Adresse",
            datei.Contains("\r\nURL=https://taltavo.tech/login\r\n")
            && !datei.Contains("URL=https://taltavo.tech/\r\n")
            && datei.Contains("IconFile=" + RP.ElternIcon)
            && datei.Split("URL=").Length == 2); // genau eine URL-Zeile (zwei Teile)
        // Eigene Legacy-Verknuepfungen sind als URL erkennbar und werden migriert (wie die aktuelle Adresse;
        // der Symbolpfad ist fuer die Herkunftserkennung egal).
        Check("Eigene Legacy-URL '/' wird als eigene, migrierbare Herkunft erkannt (wie die aktuelle Adresse; Symbolpfad egal)",
            ElternWeb.IstUnsere(InternetVerknuepfung(ElternAlt)) && ElternWeb.IstUnsere(InternetVerknuepfung(ElternLogin))
            && ElternWeb.IstUnsere(InternetVerknuepfung(ElternAlt, @"C:\Alt\FamilyGuard-Eltern.ico")));
        // Fremde URLs bleiben fremd: keine anderen Unterseiten oder Parameter, keine PWA-Startadresse (?source=pwa),
        // kein http, keine Host-Tricks, keine anderen Hosts.
        string[] fremd =
        [
            "https://taltavo.tech/app", "https://taltavo.tech/login?x=1", "https://taltavo.tech/?source=pwa",
            "http://taltavo.tech/", "https://taltavo.tech", "https://taltavo.tech.evil.example/",
            "https://evil.example/https://taltavo.tech/", "https://taltavo.tech@evil.example/",
            "https://example.org/", "file:///C:/Windows/System32/cmd.exe",
        ];
        Check("Fremde URLs bleiben fremd: andere Unterseiten, Parameter, PWA-Startadresse, http, Host-Tricks, andere Hosts, Befehle",
            fremd.All(u => !ElternWeb.IstUnsere(InternetVerknuepfung(u))));
        // A second URL line or a different section header makes the file foreign even if one line
        // matches, so a crafted file cannot pass as ours by also containing our address.
        Check("Zwei URL-Zeilen (eine davon unsere) oder fremder Kopf: nicht unsere",
            !ElternWeb.IstUnsere("[InternetShortcut]\r\nURL=https://taltavo.tech/\r\nURL=https://example.org/\r\n")
            && !ElternWeb.IstUnsere("[Fremd]\r\nURL=https://taltavo.tech/\r\n"));

        // Pflege-Zweig (Dienst): beide Seiten - Desktop und Startmenue - werden migriert, ihr Symbol bleibt erhalten,
        // und die Migration zaehlt nicht als Rueckfall fuer den kuenftigen Setup-Aufraeumschritt.
        var f = new FakeSetup();
        var protokoll = new List<string>();
        // Desktop and Start menu are both seeded with the legacy address so the check proves the
        // upkeep migrates each side independently.
        string desk = ElternUrl(true, ElternProfil), start = ElternUrl(false, ElternProfil);
        f.Dateien[desk] = InternetVerknuepfung(ElternAlt, RP.ElternIcon);
        f.Dateien[start] = InternetVerknuepfung(ElternAlt, RP.ElternIcon);
        // Ops is cleared after seeding so only writes made by the upkeep itself are counted.
        f.Ops.Clear();
        var pflege = PflegeMit(f, protokoll).Pflegen(KindSid, "Felix", wahlfrei: false);
        Check("Pflege migriert die Legacy-Datei '/' auf /login (Desktop und Startmenue), ohne sie als 'neu' fuer den Rueckfall zu zaehlen",
            f.Dateien[desk] == ElternWeb.UrlDatei(RP.ElternIcon) && f.Dateien[start] == ElternWeb.UrlDatei(RP.ElternIcon)
            && f.Dateien[desk].Contains(ElternLogin)
            && f.Ops.Contains("DateiSchreiben|" + desk) && f.Ops.Contains("DateiSchreiben|" + start)
            && pflege.ElternNeu.Count == 0);

        // Fremde Verknuepfungen bleiben unveraendert und unberuehrt: eine fremde Adresse (andere Parameter) und die
        // PWA-Startadresse (?source=pwa) sind weder einzuordnen noch umzukopieren.
        var g = new FakeSetup();
        var protokoll2 = new List<string>();
        string fremdeAdr = InternetVerknuepfung("https://taltavo.tech/login?x=1");
        g.Dateien[ElternUrl(true, ElternProfil)] = fremdeAdr;
        g.Dateien[ElternUrl(false, ElternProfil)] = InternetVerknuepfung("https://taltavo.tech/?source=pwa");
        g.Ops.Clear();
        PflegeMit(g, protokoll2).Pflegen(KindSid, "Felix", wahlfrei: false);
        Check("Fremde Verknuepfungen (andere /login-Adresse, PWA-Startadresse) werden nie angefasst",
            g.Dateien[ElternUrl(true, ElternProfil)] == fremdeAdr
            && g.Dateien[ElternUrl(false, ElternProfil)].Contains("source=pwa")
            && !g.Ops.Any(x => x.StartsWith("DateiSchreiben|") && x.EndsWith(".url", StringComparison.Ordinal)));

        // /install zieht ebenfalls nach (Legacy-Herkunft).
        var h = new FakeSetup();
        h.Dateien[ElternUrl(true, ElternProfil)] = InternetVerknuepfung(ElternAlt, RP.ElternIcon);
        h.Dateien[ElternUrl(false, ElternProfil)] = InternetVerknuepfung(ElternAlt, RP.ElternIcon);
        // Item1 of the setup run is its exit code; 0 means the install over legacy files
        // succeeded.
        int codeI = SetupReal(h, Inst).Item1;
        Check("/install ueber die Legacy-Datei: Exit 0, beide Dateien zeigen auf /login",
            codeI == 0 && h.Dateien[ElternUrl(true, ElternProfil)].Contains("URL=https://taltavo.tech/login\r\n")
            && h.Dateien[ElternUrl(false, ElternProfil)].Contains("URL=https://taltavo.tech/login\r\n"));

        // Ehrliche Texte: Hilfe und /plan nennen ein geoeffnetes Eltern-Web; von einer App (PWA) ist nicht die Rede.
        string hilfe = SetupReal(new FakeSetup(), ["/plan", "/kind=Felix"]).Item2;
        Check("Ehrliche Texte: Hilfe und /plan nennen eine Browser-Verknuepfung und behaupten keine App/PWA",
            WaechterSetup.Hilfe.Contains("Browser-Verknuepfung") && hilfe.Contains("Browser-Verknuepfung")
            && !WaechterSetup.Hilfe.Contains("PWA") && !hilfe.Contains("PWA")
            && ElternWeb.Beschreibung.Contains("Browser") && !ElternWeb.Beschreibung.Contains("PWA"));
        Check("/plan nennt als Ziel die /login-Adresse", hilfe.Contains(ElternLogin) && !hilfe.Contains("Ziel https://taltavo.tech/ "));
    }

    /// <summary>Legt einen symbolischen Verweis an; false, wenn das ohne die noetigen Rechte nicht geht.</summary>
    private static bool VerweisAnlegen(string link, string ziel)
    {
        // Creating symbolic links on Windows usually needs elevation or developer mode; without
        // them the link checks are skipped.
        try { System.IO.File.CreateSymbolicLink(link, ziel); return true; }
        catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException) { return false; }
    }

    /// <summary>Hartverweis (gleicher Inhalt, mehrere Namen); false, wenn er sich nicht anlegen laesst.</summary>
    private static bool HartVerweis(string neu, string vorhanden)
    {
        try
        {
            // Ausserhalb von Windows gibt es kein CreateHardLinkW - `ln` ist dort das Gegenstueck.
            if (OperatingSystem.IsWindows()) return WinHartVerweis(neu, vorhanden, nint.Zero);
            // On other systems `ln` without -s creates a hard link; a non-zero exit code counts as
            // "not possible" and skips the dependent checks.
            using var ln = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ln", [vorhanden, neu])
            { RedirectStandardError = true, UseShellExecute = false })!;
            ln.WaitForExit();
            return ln.ExitCode == 0;
        }
        // IOException = Zielsystem ohne Hardlinks: kein Test-Fehlschlag, der Zweig ist dann nicht beweisbar.
        catch (Exception ex) when (ex is System.IO.IOException || ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)
        { return false; }
    }

    /// <summary>Begrenztes Lesen von .url-Dateien - im Speicher, im echten Dateisystem, im Dienst, im Helfer
    /// und bei der Deinstallation.</summary>
    private static void BegrenztesLesenUndVertrauen()
    {
        string guten = InternetVerknuepfung(ElternLogin, RP.ElternIcon);
        Check("Begrenztes Lesen: Inhalt unter dem Limit kommt vollstaendig zurueck",
            BegrenztesLesen.Text(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(guten)), 4096) == guten);
        Check("Begrenztes Lesen: genau 4096 Bytes werden gelesen, 4097 nicht (null)",
            BegrenztesLesen.Text(new MemoryStream(new byte[4096]), 4096) is { Length: 4096 }
            && BegrenztesLesen.Text(new MemoryStream(new byte[4097]), 4096) == null);
        var wachsend = new WachsenderStrom(10, 1024 * 1024);
        // The stream reports a length of 10 but delivers 1 MiB, so a length check alone would
        // pass; the reader must stop after limit plus one bytes and return null, which Geliefert
        // bounds at 4097.
        Check("Datei waechst NACH der Groessenpruefung (meldet 10 Bytes, liefert 1 MiB): null, und es werden hoechstens Limit+1 Bytes gelesen (nicht ungegrenzt)",
            BegrenztesLesen.Text(wachsend, 4096) == null && wachsend.Geliefert <= 4097);
        // Ungueltiges UTF-8: wirft nicht - Lesungen werden zu Text, der nie "unsere" ist.
        string? gelesen = null;
        bool wurfLesen = false;
        // Invalid UTF-8 must not throw; the catch only records a throw so the check can fail with
        // a message instead of aborting the test run.
        try { gelesen = BegrenztesLesen.Text(new MemoryStream([0xFF, 0xFE, 0x41]), 4096); }
        catch (Exception ex) when (ex is System.Text.DecoderFallbackException || ex is ArgumentException) { wurfLesen = true; }
        Check("Kein gueltiges UTF-8: wirft nicht (wird zu Text, der nie 'unsere' ist)", !wurfLesen && gelesen != null && !ElternWeb.IstUnsere(gelesen));

        // Echtes Dateisystem (kein FakeSetup): begrenztes Lesen eigener Dateien.
        string wurzel = Scratch("begrenzt");
        var sys = new WindowsSetupSystem(null);
        string klein = Path.Combine(wurzel, "klein.url");
        File.WriteAllText(klein, guten);
        string exakt = Path.Combine(wurzel, "exakt.url");
        File.WriteAllBytes(exakt, new byte[4096]);
        string eins = Path.Combine(wurzel, "eins.url");
        File.WriteAllBytes(eins, new byte[4097]);
        string gross = Path.Combine(wurzel, "gross.url");
        File.WriteAllBytes(gross, new byte[8 * 1024 * 1024]); // 8 MiB Echtdaten
        Check("Echt (Scratch): kleine Datei gelesen, 4096 Bytes gelesen, 4097 und 8 MiB = null, fehlende Datei und Ordner = null",
            sys.DateiLesenBegrenzt(klein, 4096) == guten
            && sys.DateiLesenBegrenzt(exakt, 4096) is { Length: 4096 }
            && sys.DateiLesenBegrenzt(eins, 4096) == null
            && sys.DateiLesenBegrenzt(gross, 4096) == null
            && sys.DateiLesenBegrenzt(Path.Combine(wurzel, "fehlt.url"), 4096) == null
            && sys.DateiLesenBegrenzt(wurzel, 4096) == null);
        // Symlink / Reparse-Ziel (mit Rechten): wird nicht gelesen.
        string verweis = Path.Combine(wurzel, "link.url");
        // Even though the link target is small and well formed, the link is refused, so a link
        // cannot redirect the read to another file.
        if (VerweisAnlegen(verweis, klein))
            Check("Echt (Scratch): ein Link (Symlink/Reparse-Punkt) wird nicht gelesen (null), auch wenn das Ziel klein ist",
                sys.DateiLesenBegrenzt(verweis, 4096) == null);

        // Dienst/Helfer: eine uebergrosse Datei ist fremd; die eigene Datei daneben bleibt.
        string gross2 = InternetVerknuepfung(ElternLogin, RP.ElternIcon) + new string('x', 5000);
        // This precondition makes the oversized-file cases meaningful: the first 4096 bytes look
        // exactly like our shortcut, so only the size limit can mark the file as foreign.
        Check("Test-Voraussetzung: die uebergrosse Datei sieht bis zum Limit wie unsere aus",
            gross2.StartsWith(guten, StringComparison.Ordinal) && System.Text.Encoding.UTF8.GetByteCount(gross2) > 4096);
        var fG = new FakeSetup();
        var protG = new List<string>();
        string deG = ElternUrl(true, ElternProfil), stG = ElternUrl(false, ElternProfil);
        fG.Dateien[deG] = gross2; // uebergrosse Datei
        fG.Dateien[stG] = ElternWeb.UrlDatei(RP.ElternIcon); // die richtige Datei daneben
        fG.Ops.Clear();
        PflegeMit(fG, protG).Pflegen(KindSid, "Felix", wahlfrei: false);
        // An oversized file is neither overwritten nor deleted, because its origin cannot be
        // checked within the limit.
        Check("Pflege (Dienst): uebergrosse .url gilt als fremd - weder ueberschrieben noch geloescht; die richtige daneben bleibt unberuehrt",
            fG.Dateien.GetValueOrDefault(deG) == gross2 && !fG.Ops.Contains("DateiSchreiben|" + deG)
            && !fG.Ops.Contains("DateiLoeschen|" + deG) && fG.Dateien[stG] == ElternWeb.UrlDatei(RP.ElternIcon));
        // Das Dienst-Lesen ist ueberall begrenzt: kein DateiLesen-Aufruf auf .url-Pfaden im Dienstlauf.
        Check("Der Dienst liest keine .url mit dem unbegrenzten DateiLesen (auch nicht beim zweiten Vergleichslesen)",
            !fG.UnbegrenztGelesen.Any(x => x.EndsWith(".url", StringComparison.OrdinalIgnoreCase)));
        // Helfer (Kind-Token): dasselbe Bild - die uebergrosse Datei auf dem Kinderdesktop ist fremd.
        var fH = new FakeSetup();
        // The child's desktop lies on a different drive than the profile, so the helper must work
        // with the folders it is given, not derived paths.
        const string deskK = "D:\\OneDrive\\Desktop", startK = "C:\\Users\\Felix\\AppData\\Roaming\\Microsoft\\Windows\\Start Menu\\Programs";
        fH.Ordner.Add(deskK);
        fH.Ordner.Add(startK);
        string uebergrossKind = Path.Combine(deskK, "FamilyGuard Eltern.url");
        fH.Dateien[uebergrossKind] = gross2;
        fH.Ops.Clear();
        PflegeMit(fH, new List<string>()).KindSicherstellen(deskK, startK);
        Check("Helfer (Kind-Token): uebergrosse .url auf dem Desktop des Kindes bleibt unveraendert (fremd), kein ungegrenztes Lesen",
            fH.Dateien.GetValueOrDefault(uebergrossKind) == gross2 && !fH.Ops.Contains("DateiLoeschen|" + uebergrossKind)
            && !fH.UnbegrenztGelesen.Any(x => x.EndsWith(".url", StringComparison.OrdinalIgnoreCase)));
        // Deinstallation: die uebergrosse .url bleibt (fremd), die eigene wird entfernt.
        var fD = new FakeSetup();
        // Installing first creates our shortcuts; the oversized file is then placed over the
        // desktop one so uninstall meets one foreign and one own file.
        SetupReal(fD, Inst);
        fD.Dateien[deG] = gross2;
        fD.Dateien[stG] = ElternWeb.UrlDatei(RP.ElternIcon);
        int codeU = SetupReal(fD, ["/uninstall", "/quiet"]).Item1;
        Check("Deinstallation: uebergrosse .url bleibt (fremd), die eigene daneben wird entfernt",
            codeU == 0 && fD.Dateien.GetValueOrDefault(deG) == gross2 && !fD.DateiExistiert(stG));
    }

    private static void AtomaresSchreiben()
    {
        string wurzel = Scratch("atomar");
        var sys = new WindowsSetupSystem(null);
        string ziel = Path.Combine(wurzel, "FamilyGuard Eltern.url");
        sys.DateiSchreiben(ziel, "ERSTER");
        // Exactly one file may remain in the folder, so no temporary or '.neu' file is left behind
        // after the replace.
        Check("DateiSchreiben: schreibt, ersetzt atomar und laesst keine .neu-/Temp-Datei zurueck",
            File.ReadAllText(ziel) == "ERSTER" && Directory.GetFiles(wurzel).Select(Path.GetFileName).SequenceEqual(["FamilyGuard Eltern.url"]));
        sys.DateiSchreibenBytes(ziel, [1, 2, 3]);
        Check("DateiSchreibenBytes: ebenso", File.ReadAllBytes(ziel).AsSpan().SequenceEqual(new byte[] { 1, 2, 3 })
            && Directory.GetFiles(wurzel).Length == 1);
        // Vorhandener Symlink auf dem deterministischen '<url>.neu': das Opfer darf nicht beschrieben werden;
        // der Inhalt landet am eigentlichen Ziel.
        string opfer = Path.Combine(wurzel, "opfer.txt");
        File.WriteAllText(opfer, "ORIGINAL");
        string ziel2 = Path.Combine(wurzel, "z2.url");
        // The '.neu' name next to the target is predictable, so a link placed there in advance
        // must not receive the new content; without link rights the check is skipped, not failed.
        if (VerweisAnlegen(ziel2 + ".neu", opfer))
        {
            sys.DateiSchreiben(ziel2, "NEU");
            Check("Ein vorhandener Symlink auf dem vorhersagbaren '<url>.neu' wird nie verfolgt: Opfer unveraendert, Ziel geschrieben",
                File.ReadAllText(opfer) == "ORIGINAL" && File.ReadAllText(ziel2) == "NEU");
        }
        string ziel3 = Path.Combine(wurzel, "z3.url");
        string opfer3 = Path.Combine(wurzel, "opfer3.txt");
        File.WriteAllText(opfer3, "ORIGINAL3");
        // A hard link cannot be told from a plain file by its attributes, so this case checks
        // separately that the existing '.neu' entry is replaced rather than written through into
        // the shared content.
        if (HartVerweis(ziel3 + ".neu", opfer3))
        {
            sys.DateiSchreibenBytes(ziel3, System.Text.Encoding.UTF8.GetBytes("NEU3"));
            Check("Ein vorhandener Hardlink auf '<url>.neu' wird nie ueberschrieben (Bytes-Variante): Opfer unveraendert",
                File.ReadAllText(opfer3) == "ORIGINAL3" && File.ReadAllText(ziel3) == "NEU3");
            // ... ebenso in der Text-Variante.
            string ziel4 = Path.Combine(wurzel, "z4.url");
            string opfer4 = Path.Combine(wurzel, "opfer4.txt");
            File.WriteAllText(opfer4, "ORIGINAL4");
            HartVerweis(ziel4 + ".neu", opfer4);
            sys.DateiSchreiben(ziel4, "NEU4");
            Check("... und in der Text-Variante", File.ReadAllText(opfer4) == "ORIGINAL4" && File.ReadAllText(ziel4) == "NEU4");
        }
        // Ist das Ziel selbst ein Link, wird der Link ersetzt - nie sein Ziel beschrieben.
        string opfer5 = Path.Combine(wurzel, "opfer5.txt");
        File.WriteAllText(opfer5, "ORIGINAL5");
        string ziel5 = Path.Combine(wurzel, "z5.url");
        // Here the target itself is a link; replacing it must swap the directory entry so that
        // opfer5 keeps its content.
        if (VerweisAnlegen(ziel5, opfer5))
        {
            sys.DateiSchreiben(ziel5, "NEU5");
            Check("Ist das Ziel selbst ein Symlink, wird der Link ersetzt, nicht sein Ziel beschrieben: Opfer unveraendert",
                File.ReadAllText(opfer5) == "ORIGINAL5" && File.ReadAllText(ziel5) == "NEU5");
        }
    }

    /// <summary>Fuehrt den Website-Einstieg gegen einen Test-Dienst mit vorgegebener Antwort und ein Test-Fenster aus.</summary>
    private static (int Code, List<string> Meldungen, FakeFenster Browser, FakeDienst Dienst) WebsiteEinstiegLauf(DienstAntwort? antwort)
    {
        var dienst = new FakeDienst { Antwort = antwort };
        var fenster = new FakeFenster();
        var zeilen = new List<string>();
        int code = WebsiteEinstieg.Ausfuehren(dienst, fenster, zeilen.Add);
        return (code, zeilen, fenster, dienst);
    }

    /// <summary>Ein Relay-Geraet des Kindes, dessen Status optional ein Helfer-Feld traegt.</summary>
    internal static RelayGeraet RelayGeraetMit(object helfer, bool mitFeld = true)
    {
        object status;
        // Without mitFeld the status lacks the helper field entirely, which differs from a field
        // that is present with a null value.
        if (!mitFeld)
            status = new { waechter = new { version = "0.4.0" } };
        else
            status = new { waechter = new { version = "0.4.0", helfer } };
        return new RelayGeraet("dev-h1", "Felix-PC", "windows", DateTimeOffset.UtcNow.AddDays(-3), DateTimeOffset.UtcNow,
            true, false, null, "0.1.0", 2, 2, "applied", JsonSerializer.SerializeToElement(status, ScreenTimeJson.Options), null);
    }

    /// <summary>40 Takte Dienstkern mit laufendem Spiel in Sitzung 3: liefert die Helfer-Aktionen je Takt und die
    /// vom Dienst selbst beendeten Prozesse.</summary>
    internal static List<(int t, HelferAktion a)> HelferLauf(bool? fenster, out List<(int Zeitpunkt, int Pid)> dienstBeendet)
    {
        var uhr = new Uhr { Wall = L("2026-11-04 15:00") };
        var sitzungen = new FakeSitzungen { Liste = [new WtsSitzung(3, KindSid, true, false)] };
        var prozesse = new FakeDienstProzesse
        {
            Quelle = sitz => [new WaechterProzess(100, Spiel, sitz, null), new WaechterProzess(50, "VELVERIO-Waechter-Setup.exe", sitz, null)]
        };
        var kern = new DienstKern(KindKonfig, sitzungen, new ZaehlKanal { Regel = new PolicyEnvelope(1, KurzRegel(1)) }, new FakeMelder(), null,
            () => uhr.Wall, () => uhr.Mono, prozesse, null, null, null)
        {
            SperrseitenUrl = app => "http://127.0.0.1:5999/s/abc/?app=" + app
        };
        var aktionen = new List<(int t, HelferAktion a)>();
        dienstBeendet = new List<(int Zeitpunkt, int Pid)>();
        // The 40 ticks each advance the clock by one Waechter.Takt before the report, so actions
        // are recorded against the previous tick (takt - 1) and service kills against the current
        // one.
        for (int takt = 1; takt <= 40; takt++)
        {
            uhr.Weiter(Waechter.Takt);
            var meldung = new HelferMeldung(50, new WaechterProzess(100, Spiel, 3, null), 0,
                [new WaechterProzess(100, Spiel, 3, fenster), new WaechterProzess(50, "VELVERIO-Waechter-Setup.exe", 3, null)], null);
            foreach (var aktion in kern.Meldung(3, meldung).Aktionen)
                aktionen.Add((takt - 1, aktion));
            // Only kills added during this tick are taken, by comparing against the count from
            // before the Takt call.
            int vorher = prozesse.Beendet.Count;
            kern.Takt();
            for (int n = vorher; n < prozesse.Beendet.Count; n++)
                dienstBeendet.Add((takt, prozesse.Beendet[n].Item1));
        }
        return aktionen;
    }

    /// <summary>Erfolgreiche Kopplung fuer den gegebenen Auftrag.</summary>
    internal static KoppelErgebnis KoppelnOk(KoppelAuftrag auftrag) =>
        new(auftrag.Id, true, SetupZeit, "d_0123456789abcdef01234567", null);
}
