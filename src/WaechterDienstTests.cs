/*
 * Runs the Windows service self-test without administrator rights and prints one OK or FEHL line
 * per check. The areas covered include the built-in start rule, the service-local configuration
 * file, setup argument parsing and the read-only /plan report. Each group runs through Gruppe or
 * GruppeAsync, so an exception inside a group becomes one failed check and the later groups still
 * run. All checks feed the shared static counters count and failed. Setup-style groups go through
 * the Setup helper, which drives WaechterSetup against a FakeSetup with captured output, a fixed
 * clock and a fixed order id.
 */
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace FenvaRix;

/// <summary>
/// Selbsttest des Windows-Dienstes: Startregel, dienstlokale Konfig, Setup-Aufruf und /plan.
/// Laeuft ohne Administratorrechte gegen ein Fake-Setup. Startaufruf: FenvaRix.exe --selftest.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static partial class WaechterDienstTests
{
    /// <summary>
    /// Only Check changes these totals. Ausfuehren never resets them, so a second run in the same
    /// process adds to the first run's figures.
    /// </summary>
    private static int count, failed;

    /// <summary>
    /// Binds the Win32 CreateHardLinkW function under the local name WinHartVerweis. The arguments
    /// are the new link path, then the existing file, then a security-attributes pointer. It
    /// returns false when the link is not created.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "CreateHardLinkW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool WinHartVerweis(string neu, string vorhanden, nint sicherheit);

    /// <summary>
    /// The child account's SID is in user form. It is internal, so it can be shared within the
    /// assembly. The other two SIDs differ from it only in the last number, so tests can tell the
    /// accounts apart while keeping them on the same machine-style prefix.
    /// </summary>
    internal const string KindSid = @"S-1-5-21-1111111111-2222222222-3333333333-1001";
    private const string AndereSid = @"S-1-5-21-1111111111-2222222222-3333333333-1002";

    private const string Spiel = "minecraft.exe";
    private const string TestCode = "AB2C-D3EF";
    private const string GueltigeWebUrl = "http://127.0.0.1:5999/s/0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef/web";
    private const string HerstellerHelfer = "acersyshardwareservice.exe";
    private const string NeuerOrdner = "Taltavo KI Solution";
    internal const string NeuesProfil = @"C:\Users\Olga";
    private const string NeuSid = @"S-1-5-21-1111111111-2222222222-3333333333-1003";
    private const string ElternAlt = "https://taltavo.tech/";
    private const string ElternLogin = "https://taltavo.tech/login";

    /// <summary>
    /// Counts how often WaechterSetup calls the wait callback. Setup resets it to zero before each
    /// run, so after a call it holds the number of waits from that single run.
    /// </summary>
    private static int Gewartet;
    /// <summary>
    /// Both prefixes are four characters long, so the test names line up in the console output.
    /// </summary>
    private static void Check(string name, bool ok) { count++; if (!ok) failed++; System.Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name); }

    /// <summary>
    /// Checks recorded before the throw stay counted. The catch adds one extra failed check named
    /// after the group, the exception type and its message.
    /// </summary>
    private static void Gruppe(string name, System.Action a) { try { a(); } catch (System.Exception ex) { Check(name + ": unerwartete Ausnahme " + ex.GetType().Name + ": " + ex.Message, false); } }
    /// <summary>
    /// Awaiting inside the try means a faulted task is caught here too, not only an exception
    /// thrown before the first await.
    /// </summary>
    private static async System.Threading.Tasks.Task GruppeAsync(string name, System.Func<System.Threading.Tasks.Task> a) { try { await a(); } catch (System.Exception ex) { Check(name + ": unerwartete Ausnahme " + ex.GetType().Name + ": " + ex.Message, false); } }

    /// <summary>
    /// Turns a local wall-clock string into a point in time with the offset that Madrid reports for
    /// that moment. For example, "2026-11-04 21:45" falls in November, so it gets that zone's
    /// winter offset. This keeps the checks independent of the machine's own time zone.
    /// </summary>
    private static DateTimeOffset L(string lokal)
    {
        // The strings have no zone, so the parsed DateTime has unspecified kind. The
        // DateTimeOffset constructor therefore accepts whatever offset comes back.
        var zeit = DateTime.Parse(lokal);
        return new DateTimeOffset(zeit, Madrid.GetUtcOffset(zeit));
    }

    /// <summary>
    /// Groups run strictly one after another, and each async group is awaited before the next
    /// starts. Groups share the static counters and the Gewartet field, so running them
    /// concurrently would mix their figures.
    /// </summary>
    public static async System.Threading.Tasks.Task<int> Ausfuehren()
    {
        Gruppe("Startregel", Startregel);
        Gruppe("Konfig", Konfig);
        Gruppe("Setup-Aufruf", SetupAufruf);
        Gruppe("Plan", Plan);
        Gruppe("Installation", Installation);
        Gruppe("Installationsfehler", Installationsfehler);
        Gruppe("Deinstallation", Deinstallation);
        Gruppe("Dienstkern", Dienstkern);
        Gruppe("Dienst-Start fail-safe", DienstStartFehler);
        Gruppe("Takt-Fehler fail-safe", TaktFehler);
        Gruppe("Helfer-Takt-Fehler fail-safe", HelferTaktFehler);
        Gruppe("Relay-Schleife fail-safe", RelaySchleifeFehler);
        Gruppe("Helfer", Helfer);
        Gruppe("Kinder-Fenster (0.5.2)", KinderFenster);
        Gruppe("Sperrmeldungen (0.5.5)", Sperrmeldung);
        Gruppe("Sperrmeldungen Nachbesserung: Freigabe-Frage ohne Meldung, Pipe-Bitte nur bei Zeit-Sperre (0.5.5)", SperrmeldungNachbesserung);
        Gruppe("Fensterlose Hersteller-Helfer", FensterloseHelfer);
        Gruppe("Sanftes Beenden (0.5.4)", SanftesBeendenDienst);
        Gruppe("Infobereich-Symbol (0.5.4)", InfobereichDienst);
        await GruppeAsync("Pipe", Pipe);
        Gruppe("Helfer-Meldung faelschen", HelferFaelschung);
        Gruppe("Helferschutz 1.0.1", Helferschutz);
        Gruppe("Helferschutz 1.0.1 Robustheit", HelferschutzRobustheit);
        Gruppe("Helfer startet nur durch den Dienst: erster Start", HelferErsterStart);
        Gruppe("Nicht-Kind-Konten nie gesperrt, gezaehlt, mit Helfer", NichtKindNieGezaehlt);
        Gruppe("Standby: Schlafzeit zaehlt nicht (0.5.3)", Standby);
        await GruppeAsync("Pipe-Absender", PipeAbsender);
        Gruppe("Sitzungen", Sitzungen);
        Gruppe("Store", Store);
        Gruppe("Kopplung Setup", KopplungSetup);
        await GruppeAsync("Kopplung Dienst", KopplungDienst);
        Gruppe("Kopplung Regelzaehler", KopplungRegelzaehler);
        Gruppe("Website-Einstieg Setup", EinstiegSetup);
        Gruppe("Website-Einstieg Verknuepfung echt (Scratch)", EinstiegVerknuepfungEcht);
        Gruppe("Website-Einstieg Dienstkern", EinstiegDienstkern);
        Gruppe("Website-Einstieg Schalter", EinstiegSchalter);
        await GruppeAsync("Website-Einstieg Pipe", EinstiegPipe);
        Gruppe("Website-Einstieg Prozess", EinstiegProzess);
        Gruppe("Kinderkonto-Schranke Gegenfaelle", KinderkontoGegenfaelle);
        Gruppe("Symbole: Orte, Eltern-Web, Profile (0.5.5)", SymboleOrteUndEltern);
        Gruppe("Symbole: Installation nur im Kinderkonto, Eltern-Verknuepfung (0.5.5)", SymboleInstallation);
        Gruppe("Symbole: Bereinigung der Altlast (0.5.5)", SymboleBereinigung);
        Gruppe("Symbole: Pflege durch Dienst und Helfer, Rueckfall (0.5.5)", SymbolePflegeUndRueckfall);
        Gruppe("Symbole: Deinstallation und Plan (0.5.5)", SymboleDeinstallationUndPlan);
        Gruppe("Hinweis fuer Nicht-Kind-Konten (0.5.5)", ElternHinweisLogik);
        Gruppe("Eltern-Web /login, Legacy-URL, ehrliche Texte", ElternWebLogin);
        Gruppe("Begrenztes Lesen untrusted .url", BegrenztesLesenUndVertrauen);
        Gruppe("Atomares Schreiben ohne vorhersagbares .neu", AtomaresSchreiben);
        Gruppe("Kindprofil nie von Setup/Dienst angefasst (Privilegiengrenze)", KindProfilNieAngefasst);
        Gruppe("Administratorvertrauen (SID, Gruppen, Rekursion, fail-closed)", AdminVertrauenGruppen);
        Gruppe("Privilegierte Pflege nur in administratorvertrauten Profilen", PrivilegierteNurFuerAdmins);
        Gruppe("Gegenstueck aus der tatsaechlichen Kindpflege (OneDrive-Desktop)", GegenstueckNachweis);
        Gruppe("/plan Ist-Zustand, Deinstall-Schritte, Scratch-Wache", PlanUndDeinstallation);
        Gruppe("Setup Parameter und Rueckfrage", SetupParameterVerhalten);
        Gruppe("Setup Protokolldatei", SetupProtokollVerhalten);
        Gruppe("Setup Installation", SetupInstallVerhalten);
        Gruppe("Setup Deinstallation", SetupDeinstallVerhalten);
        Gruppe("Setup Plan", SetupPlanVerhalten);
        Gruppe("Setup Kopplung", SetupKoppelnVerhalten);
        Gruppe("Sichtbare Namen 0.5.4", SichtbareNamen);
        Gruppe("Kinder-Fenster Info", KinderFensterInfo);
        Gruppe("Kinder-Fenster Wurzel vom Dienst", KinderFensterWurzel);
        Gruppe("Kinder-Fenster fragt ausserhalb des Fenster-Kontexts", KinderFensterKontext);

        System.Console.WriteLine($"Dienst-Selbsttest: {count - failed}/{count} bestanden");
        // Returns exit code 0 only if at least one check ran and none failed. A run that recorded
        // no checks at all returns 1.
        return (count > 0 && failed == 0) ? 0 : 1;
    }

    private static void Startregel()
    {
        // Every rule check below reads this one object, and its days and times drive all the later
        // Evaluate cases.
        var p = WaechterStartregel.Bratatra();
        Check("Startregel gueltig, Version 1, Zeitzone Europe/Madrid, Sa+So Wochenende",
              p.Validate(out _) && p.Version == 1 && p.TimeZoneId == "Europe/Madrid" && p.WeekendDays.Count == 2 && p.WeekendDays.Contains(DayOfWeek.Saturday) && p.WeekendDays.Contains(DayOfWeek.Sunday));

        const string T1 = "Schultag: 2 Std. gesamt, Spiele 1 Std., Soziale Netzwerke 30 Min., Unterhaltung 1 Std.";
        // Minutes are whole numbers: 2 hours is 120, 1 hour is 60 and 30 minutes is 30. The Count
        // of 3 rules out any extra category.
        Check(T1, p.School.BudgetMinutes == 120 && p.School.CategoryMinutes.Count == 3
              && p.School.CategoryMinutes.GetValueOrDefault("Spiele") == 60
              && p.School.CategoryMinutes.GetValueOrDefault("Soziale Netzwerke") == 30
              && p.School.CategoryMinutes.GetValueOrDefault("Unterhaltung") == 60);
        // The window runs from 21:30 to 07:00, crossing midnight. The comparison uses record
        // equality on the start and end times.
        Check("Schultag: Schlafenszeit 21:30-07:00",
              p.School.Downtime.Count == 1 && p.School.Downtime[0] == new TimeWindow(new TimeOnly(21, 30), new TimeOnly(7, 0)));

        const string T2 = "Wochenende: 3 Std., Spiele 1:30, Soziale 45 Min., Unterhaltung 1:30";
        Check(T2, p.Weekend.BudgetMinutes == 180 && p.Weekend.CategoryMinutes.Count == 3
              && p.Weekend.CategoryMinutes.GetValueOrDefault("Spiele") == 90
              && p.Weekend.CategoryMinutes.GetValueOrDefault("Soziale Netzwerke") == 45
              && p.Weekend.CategoryMinutes.GetValueOrDefault("Unterhaltung") == 90);
        Check("Wochenende: Schlafenszeit 22:30-08:00",
              p.Weekend.Downtime.Count == 1 && p.Weekend.Downtime[0] == new TimeWindow(new TimeOnly(22, 30), new TimeOnly(8, 0)));

        var immerErlaubt = new[] { "winword.exe", "excel.exe", "powerpnt.exe", "onenote.exe", "ms-teams.exe", "teams.exe", "calculatorapp.exe", "calc.exe", "notepad.exe" };
        // The Count must equal 9 and all nine names must be accepted. Together this pins the list
        // to exactly these names, with no extras.
        Check("Immer erlaubt exakt Office/Teams/Rechner/Editor", p.AlwaysAllowed.Count == immerErlaubt.Length && immerErlaubt.All(p.IsAlwaysAllowed));
        Check("Browser sind NICHT immer erlaubt", !new[] { "brave.exe", "chrome.exe", "msedge.exe", "firefox.exe", "opera.exe" }.Any(p.IsAlwaysAllowed));
        Check("App-Kategorien aus dem Katalog (minecraft.exe = Spiele, discord.exe = Soziale Netzwerke)",
              p.CategoryOf(Spiel) == "Spiele" && p.CategoryOf("discord.exe") == "Soziale Netzwerke");

        // One empty ledger serves the next three evaluations, because downtime and always-allowed
        // results here do not depend on any recorded usage.
        var ledger = new ScreenTimeLedger();
        const string T3 = "Mi 21:45: Spiel in Schlafenszeit gesperrt";
        // 2026-11-04 is a Wednesday, which is a school day. 21:45 is after the 21:30 downtime
        // start, so the game is blocked with reason Downtime.
        var mi = ScreenTimeEngine.Evaluate(p, ledger, Array.Empty<ScreenTimeGrant>(), L("2026-11-04 21:45"), Spiel, false, 0L);
        Check(T3, mi is not null && mi.State == UsageState.Blocked && mi.Reason == BlockReason.Downtime);

        const string T4 = "Mi 23:00: Word bleibt nutzbar";
        var miWord = ScreenTimeEngine.Evaluate(p, ledger, Array.Empty<ScreenTimeGrant>(), L("2026-11-04 23:00"), "winword.exe", false, 0L);
        // 23:00 is also inside downtime, so this shows that AlwaysAllowed wins over Downtime for
        // Word.
        Check(T4, miWord.State == UsageState.AlwaysAllowed);

        const string T5 = "Sa 22:00 erlaubt, Sa 22:45 Schlafenszeit";
        // 2026-11-07 is a Saturday, so weekend downtime starts at 22:30. At 22:00 the game is
        // still allowed, while 22:45 is inside the window.
        var sa2200 = ScreenTimeEngine.Evaluate(p, ledger, Array.Empty<ScreenTimeGrant>(), L("2026-11-07 22:00"), Spiel, false, 0L);
        var sa2245 = ScreenTimeEngine.Evaluate(p, ledger, Array.Empty<ScreenTimeGrant>(), L("2026-11-07 22:45"), Spiel, false, 0L);
        Check(T5, sa2200.State == UsageState.Allowed && sa2245.Reason == BlockReason.Downtime);

        const string T6 = "Nach 1 Std. Spielen am Schultag: Spiele gesperrt, Browser noch erlaubt";
        var gespielt = new ScreenTimeLedger();
        // Records 15:00 to 16:00, which is 60 minutes of minecraft.exe. That exactly uses up the
        // 60-minute Spiele limit.
        gespielt.Add(p, L("2026-11-04 15:00"), L("2026-11-04 16:00"), Spiel, Array.Empty<ScreenTimeGrant>());
        // At 16:00 the Spiele allowance is gone, so the game is blocked with reason Category. The
        // total is 60 of 120 minutes, so brave.exe, which is not counted as Spiele, stays allowed.
        var spielWieder = ScreenTimeEngine.Evaluate(p, gespielt, Array.Empty<ScreenTimeGrant>(), L("2026-11-04 16:00"), Spiel, false, 0L);
        var browser = ScreenTimeEngine.Evaluate(p, gespielt, Array.Empty<ScreenTimeGrant>(), L("2026-11-04 16:00"), "brave.exe", false, 0L);
        Check(T6, spielWieder.Reason == BlockReason.Category && browser.State == UsageState.Allowed);
    }

    // --- Konfig -----------------------------------------------------------------------------------

    private static void Konfig()
    {
        var k = new WaechterKonfig(1, "Bratatra", KindSid);
        // Test files go into a per-group scratch directory, never into the real service data
        // folder.
        var dir = Scratch("konfig");
        var pfad = Path.Combine(dir, "konfig.json");
        // Writes the record's own JSON and reads it back. The round trip compares records by
        // value, so every field must survive.
        File.WriteAllText(pfad, k.Json());
        // The round trip compares records by value. KindId comes out as the lower-case account
        // name ("Bratatra" -> "bratatra").
        Check("Konfig Rundreise, KindId = Kontoname klein", WaechterKonfig.Lesen(pfad) == k && k.KindId == "bratatra");

        // Malformed JSON must come back as null rather than an exception.
        File.WriteAllText(pfad, "{kaputt");
        Check("Defekte Konfig -> null", WaechterKonfig.Lesen(pfad) is null);
        // S-1-5-32-544 is the well-known built-in Administrators group. A group SID in place of a
        // user SID has to be rejected.
        File.WriteAllText(pfad, new WaechterKonfig(1, "Bratatra", "S-1-5-32-544").Json());
        Check("Gruppen-SID statt Benutzer -> null", WaechterKonfig.Lesen(pfad) is null);
        File.WriteAllText(pfad, new WaechterKonfig(1, "", KindSid).Json());
        Check("Leerer Kontoname -> null", WaechterKonfig.Lesen(pfad) is null);
        // A missing file gives null as well. Callers can then treat a missing, broken or invalid
        // configuration all the same way.
        Check("Fehlende Konfig -> null", WaechterKonfig.Lesen(Path.Combine(dir, "fehlt.json")) is null);
    }

    // --- Setup-Aufruf -----------------------------------------------------------------------------

    private static (int Code, string Ausgabe) Setup(FakeSetup f, IBestaetigung frage, params string[] args)
    {
        // Collects everything WaechterSetup prints, so checks can search the text for help, plan
        // and warning lines.
        var w = new System.IO.StringWriter();
        Gewartet = 0;
        // The arguments passed in are the fake system, the path set P, the output writer, a fixed
        // clock from SetupZeit, the confirmation object (which may be null), the wait counter and
        // a fixed order id. Together these make every run repeatable.
        int code = new WaechterSetup(
            f, P, w,
            () => SetupZeit, frage,
            _ => Gewartet++,
            // Feste Auftragskennung in den Selbsttests.
            () => "auftrag0001"
        ).Ausfuehren(args);
        return (code, w.ToString());
    }

    /// <summary>
    /// Each recorded operation is a '|'-separated string, and the path sits in the second field.
    /// The result is true only if every path lies under P.Logs or equals P.DatenWurzel, compared
    /// without regard to case. An empty list counts as true, and an entry with no '|' throws.
    /// </summary>
    private static bool NurLogs(FakeSetup f) => f.Ops.All(o => o.Split('|')[1].StartsWith(P.Logs, System.StringComparison.OrdinalIgnoreCase) || o.Split('|')[1].Equals(P.DatenWurzel, System.StringComparison.OrdinalIgnoreCase));

    internal const string KindProfil = @"C:\Users\Bratatra";
    internal const string ElternProfil = @"C:\Users\Lorrevio";

    private static void SetupAufruf()
    {
        // IstSetupAufruf looks at both the arguments and the exe path, with option names compared
        // without regard to case.
        Check("/plan ist Setup-Aufruf", WaechterSetup.IstSetupAufruf(new[] { "/plan" }, @"C:\x\FenvaRix.exe"));
        Check("/INSTALL (Grossschrift) ist Setup-Aufruf", WaechterSetup.IstSetupAufruf(new[] { "/INSTALL", "/quiet", "/kind=Bratatra" }, @"C:\x\FenvaRix.exe"));
        // With no arguments, the decision depends only on the file name: the setup-named exe
        // counts as a setup call, while FenvaRix.exe does not.
        Check("Setup-EXE ohne Argumente ist Setup-Aufruf (startet nie das Cockpit)",
              WaechterSetup.IstSetupAufruf(Array.Empty<string>(), @"C:\Users\a\Downloads\VELVERIO-Waechter-Setup.exe"));
        Check("FenvaRix.exe ohne Argumente ist kein Setup-Aufruf", !WaechterSetup.IstSetupAufruf(Array.Empty<string>(), @"C:\x\FenvaRix.exe"));
        // --selftest is never a setup call, even when started from the setup-named exe.
        Check("--selftest ist kein Setup-Aufruf", !WaechterSetup.IstSetupAufruf(new[] { "--selftest" }, @"C:\x\VELVERIO-Waechter-Setup.exe"));

        var f = new FakeSetup();
        // A null confirmation object means no confirmation is ever given.
        var (code, ausgabe) = Setup(f, null);
        Check("Setup ohne Argumente: Hilfe, Exit 2, keine Aenderung", code == 2 && ausgabe.Contains("/install") && ausgabe.Contains("/uninstall") && ausgabe.Contains("/plan") && f.Ops.Count == 0);
        // The same FakeSetup f is reused for each failing call. Ops still being empty after every
        // call shows that none of the rejected argument sets changed anything, even taken
        // together.
        Check("Unbekanntes Argument -> Exit 2, keine Aenderung", Setup(f, null, "/install", "/quiet", "/kind=Bratatra", "/force").Code == 2 && f.Ops.Count == 0);
        Check("/install und /uninstall zugleich -> Exit 2", Setup(f, null, "/install", "/uninstall", "/quiet", "/kind=Bratatra").Code == 2 && f.Ops.Count == 0);
        Check("/install ohne /kind -> Exit 2", Setup(f, null, "/install", "/quiet").Code == 2 && f.Ops.Count == 0);
        Check("/kind= leer -> Exit 2", Setup(f, null, "/install", "/quiet", "/kind=").Code == 2 && f.Ops.Count == 0);
        // An account name with path characters such as ..\ is refused at the parsing stage, before
        // any operation is recorded.
        Check("/kind mit Pfadzeichen -> Exit 2", Setup(f, null, "/install", "/quiet", "/kind=..\\Bratatra").Code == 2 && f.Ops.Count == 0);
    }

    // --- Plan-Aufruf ------------------------------------------------------------------------------

    private static void Plan()
    {
        // /plan aendert NIE etwas: keine Scratch-Operation ueberhaupt, kein Log
        var f = new FakeSetup();
        // Uses a fresh FakeSetup, so Ops.Count equal to zero proves that /plan did not even write
        // a log entry.
        var (code, ausgabe) = Setup(f, null, "/plan", "/kind=Bratatra");
        Check("/plan: Exit 0 und KEINE einzige Aenderung (auch kein Log)", code == 0 && f.Ops.Count == 0);
        // The plan text must name the exe path, the service name and its automatic start, both
        // registry keys, the start rule, the uninstall string, the log folder, and both internal
        // helper and service switches.
        Check("/plan nennt alle Installationsschritte", ausgabe.Contains(P.Exe) && ausgabe.Contains("VELVERIOWaechter") && ausgabe.Contains("automatisch")
              && ausgabe.Contains(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run")
              && ausgabe.Contains(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VELVERIOWaechter")
              && ausgabe.Contains("Startregel") && ausgabe.Contains("QuietUninstallString") && ausgabe.Contains(P.Logs)
              && ausgabe.Contains("--waechter-helfer") && ausgabe.Contains("--waechter-dienst"));
        Check("/plan nennt Kind mit SID und 'aendert nichts'", ausgabe.Contains("Bratatra") && ausgabe.Contains(KindSid) && ausgabe.Contains("aendert nichts") && ausgabe.Contains("(Exit 0)"));
        Check("/plan nennt auch die Deinstallationsschritte", ausgabe.Contains("/uninstall") && ausgabe.Contains("Dienst stoppen"));

        // Ablehnungen zeigen ebenfalls das NEIN
        var a = new FakeSetup();
        // Exit 10 is for an account that is not found and exit 11 for an administrator account;
        // here Lorrevio is the administrator account. The same instance a is used for both, so the
        // second check also confirms the first left nothing behind.
        Check("/plan mit fehlendem Konto -> Exit 10, keine Aenderung", Setup(a, null, "/plan", "/kind=Niemand").Code == 10 && a.Ops.Count == 0);
        // Reuses the instance a from the previous check. An empty Ops list here also confirms that
        // the missing-account case left nothing behind.
        Check("/plan mit Administratorkonto -> Exit 11, keine Aenderung", Setup(a, null, "/plan", "/kind=Lorrevio").Code == 11 && a.Ops.Count == 0);

        // Ohne Adminrechte: /plan zeigt einen Hinweis
        var n = new FakeSetup { IstAdmin = false };
        // Without administrator rights, /plan still exits 0. It adds a notice about the missing
        // rights instead of failing.
        var (code2, ausgabe2) = Setup(n, null, "/plan", "/kind=Bratatra");
        Check("/plan ohne Adminrechte: Exit 0 mit Hinweis, keine Aenderung", code2 == 0 && ausgabe2.Contains("Adminrechte") && n.Ops.Count == 0);

        // Kontoangabe optional: ohne /kind wird die Kontopruefung uebersprungen, Exit 0
        var o = new FakeSetup();
        var (code3, ausgabe3) = Setup(o, null, "/plan");
        Check("/plan ohne /kind: Exit 0, Kontopruefung als uebersprungen markiert", code3 == 0 && ausgabe3.Contains("nicht angegeben") && o.Ops.Count == 0);

        // Ist-Zustand: auf einem installierten System zeigt /plan "bereits installiert"
        // als Ergebnis, noch immer ohne jede Aenderung
        var inst = new FakeSetup();
        // Installs first so that the fake system is in the installed state. The count taken next
        // is the baseline that /plan must not raise.
        Setup(inst, null, "/install", "/quiet", "/kind=Bratatra");
        int vorher = inst.Ops.Count;
        var (code4, ausgabe4) = Setup(inst, null, "/plan", "/kind=Bratatra");
        // Beyond reporting "bereits installiert", the plan must leave the operation count
        // unchanged and the service still marked as running.
        Check("/plan auf installiertem System: zeigt 'bereits installiert', aendert nichts",
              code4 == 0 && ausgabe4.Contains("bereits installiert") && inst.Ops.Count == vorher && inst.DienstLaeuft);
    }
}
