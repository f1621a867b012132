using System.Text.Json;

namespace FenvaRix;

// Hilfen und Gruppen des Dienst-Selbsttests, die die anderen Stuecke rufen.
public static partial class WaechterDienstTests
{
    private static string NeuStart => P.StartmenueOrdner;
    private static string AltStart => P.AlterStartmenueOrdner;

    private static bool DateiUnter(FakeSetup f, string ordner) =>
        f.Dateien.Keys.Any(k => k.StartsWith(ordner.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));

    private static int UninstallEintraege(FakeSetup f) =>
        f.RegistryUnterschluessel(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall").Count;

    /// <summary>Das Erkennungsmuster der Softwareverteilung: Anzeigename beginnt mit "FamilyGuard".</summary>
    private static bool Action1Erkennt(object? anzeigename) =>
        anzeigename is string n && n.StartsWith("FamilyGuard", StringComparison.Ordinal);

    /// <summary>Eine 0.5.3-Installation: alter Startmenue-Ordner und Desktop-Symbol fuer alle Benutzer,
    /// HKLM-Run-Eintrag des Helfers, Apps-Eintrag 0.5.3, laufender Dienst; die neue Setup-EXE liegt bereit.</summary>
    private static FakeSetup Stand053()
    {
        var f = Installiert();
        f.Dateien[f.EigeneExe] = "EXE-V054";
        f.Dateien[P.Exe] = "EXE-NEU";
        foreach (var v in f.Verknuepfungen.Keys.ToList()) f.DateiLoeschen(v);
        LnkAblegen(f, Path.Combine(AltStart, "FamilyGuard.lnk"), "--bildschirmzeit");
        LnkAblegen(f, Path.Combine(AltStart, "Website anfragen.lnk"), "--website-anfragen");
        LnkAblegen(f, P.KindDesktopVerknuepfung, "--bildschirmzeit");
        f.RegistryWertSetzen(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "VELVERIO Waechter Helfer", "\"" + P.Exe + "\" --waechter-helfer");
        f.RegistryWertSetzen(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VELVERIOWaechter", "DisplayVersion", "0.5.3");
        f.Ops.Clear();
        return f;
    }

    /// <summary>Dienstkern mit Kind in Sitzung 3 und einem Kanal, der die Anfragen an die Eltern zaehlt.</summary>
    private static (DienstKern, Uhr, ZaehlKanal) ZaehlKern(ScreenTimePolicy regel)
    {
        var uhr = new Uhr { Wall = L("2026-11-04 15:00") };
        var kanal = new ZaehlKanal { Regel = new PolicyEnvelope(1, regel) };
        var kern = new DienstKern(KindKonfig, new FakeSitzungen { Liste = [new WtsSitzung(3, KindSid, true), new WtsSitzung(4, AndereSid, true)] },
            kanal, new FakeMelder(), null, () => uhr.Wall, () => uhr.Mono, new FakeDienstProzesse())
        { SperrseitenUrl = app => "http://127.0.0.1:5999/s/abc/?app=" + app };
        return (kern, uhr, kanal);
    }

    /// <summary>40 Takte mit gesperrtem Spiel; der Hersteller-Helfer hat in der Prozessliste des Dienstes
    /// je Takt eine neue PID. Liefert alle Auftraege an den Helfer.</summary>
    private static List<HelferAktion> AktionenJeTakt(Func<int, int, HelferMeldung> meldung)
    {
        var uhr = new Uhr { Wall = L("2026-11-04 15:00") };
        var pid = 1000;
        var prozesse = new FakeDienstProzesse
        {
            Quelle = sz => [new(100, Spiel, sz), new(50, "VELVERIO-Waechter-Setup.exe", sz), new(pid, HerstellerHelfer, sz)]
        };
        var kern = new DienstKern(KindKonfig, new FakeSitzungen { Liste = [new WtsSitzung(3, KindSid, true)] },
            new ZaehlKanal { Regel = new PolicyEnvelope(1, KurzRegel(0)) }, new FakeMelder(), null, () => uhr.Wall, () => uhr.Mono, prozesse)
        { SperrseitenUrl = app => "http://127.0.0.1:5999/s/abc/?app=" + app };
        var alle = new List<HelferAktion>();
        for (var t = 0; t < 40; t++)
        {
            pid++;
            uhr.Weiter(Waechter.Takt);
            alle.AddRange(kern.Meldung(3, meldung(3, pid)).Aktionen!);
            kern.Takt();
        }
        return alle;
    }

    /// <summary>Das Ergebnis des Kopplungsauftrags neben dem Relay-Ordner des Token-Speichers.</summary>
    private static KoppelErgebnis? Ergebnis(DpapiGeraeteToken tok)
    {
        var datei = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(tok.Datei))!, "auftrag", "koppeln-ergebnis.json");
        return File.Exists(datei) ? JsonSerializer.Deserialize<KoppelErgebnis>(File.ReadAllText(datei), ScreenTimeJson.Options) : null;
    }

    /// <summary>Zustand oeffnen gegen einen Lesefehler, der nach n Versuchen verschwindet.</summary>
    internal sealed class LeseVersuche
    {
        public List<string> log = new();
        public List<TimeSpan> warte = new();
        public int versuche;
        public bool gelegt;

        public Task Warten(TimeSpan d, CancellationToken ct) { warte.Add(d); return Task.CompletedTask; }

        public async Task<string> AclFehlerLesen() => (await DienstStart.ZustandOeffnen(
            () => ++versuche < 3 ? throw new UnauthorizedAccessException("ACL") : "kern", () => gelegt = true, log.Add, Warten, CancellationToken.None))!;

        public async Task<string> BeiseitelegenScheitert() => (await DienstStart.ZustandOeffnen(
            () => ++versuche < 2 ? throw new JsonException("defekt") : "kern", () => throw new IOException("gesperrt"), log.Add, Warten, CancellationToken.None))!;

        public async Task<string> BeiseitegelegtLesen() => (await DienstStart.ZustandOeffnen(
            () => { versuche++; return gelegt ? "kern" : throw new JsonException("defekt"); },
            () => gelegt = true, log.Add, Warten, CancellationToken.None))!;
    }

    /// <summary>Der Zustand bleibt defekt, bis nach der dritten Wartezeit der Stopp kommt.</summary>
    internal sealed class StoppVersuch
    {
        public LeseVersuche Versuche = new();
        public CancellationTokenSource? cts;

        public async Task<string> DefektBisStopp() => (await DienstStart.ZustandOeffnen<string>(
            () => { Versuche.versuche++; throw new JsonException("defekt"); }, () => throw new IOException("gesperrt"), Versuche.log.Add,
            (d, ct) =>
            {
                Versuche.warte.Add(d);
                if (Versuche.warte.Count == 3) cts!.Cancel();
                ct.ThrowIfCancellationRequested();
                return Task.CompletedTask;
            }, cts!.Token))!;
    }

    private static void Sperrmeldung()
    {
        // Ein gesperrtes Spiel: der Auftrag traegt Grund und Sperrseite, der Helfer formuliert daraus die Frage.
        var (kern, uhr, _) = ZaehlKern(KurzRegel(0));
        var aktionen = Laufen(kern, uhr, TimeSpan.FromSeconds(15), true, 3);
        var sperre = aktionen.FirstOrDefault(a => a.Art == "sperrseite" && a.App == Spiel);
        Check("Sperrmeldung: Auftrag 'sperrseite' mit Grund Budget und der Adresse der Sperrseite",
            sperre is { Grund: "Budget", Url: "http://127.0.0.1:5999/s/abc/?app=" + Spiel });
    }

    private static void KinderkontoGegenfaelle()
    {
        var k = new WaechterKonfig(1, "Bratatra", KindSid);
        Check("Schranke: Kind startet Dienst, Setup, Cockpit oder Selbsttest nicht (Exit 45)",
            new[] { new[] { "--waechter-dienst" }, ["/install", "/quiet", "/kind=Bratatra"], ["--cockpit"], ["--selftest-dienst"] }
                .All(a => !KinderkontoSchranke.Erlaubt(k, KindSid, null, a)) && KinderkontoSchranke.Exit == 45);
    }

    private static void SetupInstallVerhalten()
    {
        var f = new FakeSetup();
        var (code, aus) = Setup(f, null, "/install", "/quiet", "/kind=Bratatra");
        Check("Setup /install: Exit 0, EXE kopiert, Konfiguration mit Kind-SID, Dienst eingerichtet und gestartet",
            code == 0 && f.Dateien.GetValueOrDefault(P.Exe) == "EXE-NEU" && WaechterKonfig.Parse(f.Dateien[P.Konfig])?.KindSid == KindSid
            && f.DienstDef is { Automatisch: true } && f.DienstLaeuft && aus.Contains("ERGEBNIS: OK (Exit 0)"));
    }

    private static void SetupDeinstallVerhalten()
    {
        var f = Installiert();
        var (code, aus) = Setup(f, null, "/uninstall", "/quiet");
        Check("Setup /uninstall: Exit 0, Dienst entfernt, Daten und Programmordner weg, Protokolle bleiben",
            code == 0 && f.DienstDef == null && !f.Ordner.Contains(P.Daten) && !f.DateiExistiert(P.Exe)
            && f.Dateien.Keys.Any(x => x.StartsWith(P.Logs, StringComparison.OrdinalIgnoreCase)) && aus.Contains("ERGEBNIS: OK"));
    }

    private static void SetupPlanVerhalten()
    {
        var f = new FakeSetup();
        var (code, aus) = Setup(f, null, "/plan", "/kind=Bratatra");
        Check("Setup /plan: Exit 0, nichts geaendert, Plan nennt Dienst und Kind",
            code == 0 && f.Ops.Count == 0 && aus.Contains("PLAN") && aus.Contains("Bratatra") && aus.Contains("--waechter-dienst"));
    }

    private static void SetupKoppelnVerhalten()
    {
        var f = new FakeSetup { Dienstantwort = a => new KoppelErgebnis(a.Id, true, SetupZeit, "d_0123456789abcdef01234567") };
        var (code, aus) = Setup(f, null, "/install", "/quiet", "/kind=Bratatra", "/koppeln=ab2c-d3ef");
        Check("Setup /koppeln: Exit 0, Auftrag fuer den Dienst abgelegt, Code nicht in der Ausgabe",
            code == 0 && f.AuftragsOrdner.Contains(WaechterKopplung.AuftragOrdner(P)) && !aus.Contains("AB2C-D3EF"));
    }

    private static void KinderFensterWurzel()
    {
        string wurzel = "http://127.0.0.1:5999/s/" + new string('a', 64) + "/";
        var dienst = new ZaehlDienst(() => new DienstAntwort(true, null, [new("kind-seite", "", 0, wurzel + "kind", 0)]));
        var ok = KinderFensterStart.Entscheiden(["--kinderfenster", wurzel + "?app=x.exe"], "--kinderfenster", () => KinderEinstieg.DienstWurzel(dienst));
        Check("Kinder-Fenster: Adresse unter der Wurzel des Dienstes -> 0, Frage 'kind-seite' genau einmal",
            ok is { Code: 0, Wurzel: var w } && w == wurzel && dienst.Fragen == 1 && dienst.Gesendet[0].Frage == "kind-seite");
        var fremd = KinderFensterStart.Entscheiden(["--kinderfenster", "http://127.0.0.1:5999/s/" + new string('b', 64) + "/"], "--kinderfenster",
            () => KinderEinstieg.DienstWurzel(dienst));
        var ohne = KinderFensterStart.Entscheiden(["--kinderfenster", wurzel], "--kinderfenster",
            () => KinderEinstieg.DienstWurzel(new ZaehlDienst(() => null!)));
        var zaehl = new ZaehlDienst(() => null!);
        var falsch = KinderFensterStart.Entscheiden(["--kinderfenster", "https://boese.example/"], "--kinderfenster", () => KinderEinstieg.DienstWurzel(zaehl));
        Check("Kinder-Fenster: fremde Wurzel -> 7, kein Dienst -> 6, falsche Adresse -> 2 ohne Frage an den Dienst",
            fremd.Code == KinderFensterStart.Fremd && ohne.Code == KinderFensterStart.DienstFehlt
            && falsch.Code == KinderFensterStart.Aufruf && zaehl.Fragen == 0);
        var fenster = new WirftFenster();
        Check("Kinder-Einstieg: Fenster scheitert -> Exit 6 mit Meldung",
            KinderEinstieg.Ausfuehren(dienst, fenster, _ => { }) == KinderEinstieg.OeffnenFehlgeschlagen && fenster.Versuche == 1);
    }

    private static void KinderFensterKontext()
    {
        string wurzel = "http://127.0.0.1:5999/s/" + new string('a', 64) + "/";
        var stehend = new StehenderKontext();
        string? ergebnis = null;
        // A thread of its own stands for the window thread whose context never runs posted work.
        var faden = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(stehend);
            ergebnis = KinderFensterStart.OhneFensterKontext(() => KinderEinstieg.DienstWurzel(new AsyncDienst(wurzel + "kind")));
        }) { IsBackground = true };
        faden.Start();
        Check("Kinder-Fenster: die Frage an den Dienst laeuft ohne den Fenster-Kontext und kommt an",
            faden.Join(TimeSpan.FromSeconds(10)) && ergebnis == wurzel && stehend.Angenommen == 0);
    }
}
