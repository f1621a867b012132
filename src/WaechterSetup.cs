/*
 * Runs the setup of the guard service from the command line. Ausfuehren parses the switches,
 * validates them, and sends control to one of four paths: a read-only Plan, Installieren (which
 * also covers /update), Koppeln, or Deinstallieren. Every change to the machine goes through the
 * ISetupSystem port, while the clock, the confirmation prompt, the wait and the id generator are
 * injected. Installation runs mandatory steps through Schritt, which throws a SchrittFehler
 * carrying an exit code, and optional steps through Komfort. An update also backs up the previous
 * exe, waits for a health marker and can roll back. Fields such as logDatei, letzterFehler,
 * hinweis, symbolErg and runAlt carry state from one step to later steps, to the rollback and to
 * the update result file.
 */
namespace FenvaRix
{
    using System.Runtime.Versioning;
    using System.Text.Json;

    /// <summary>
    /// Setup des Waechters: installiert bzw. aktualisiert Programm, Daten, Dienst und den Eintrag in
    /// "Programme und Features", koppelt den PC mit der Familie und entfernt alles wieder.
    /// Windows-Zugriffe kommen ueber den Port ISetupSystem; Zeit, Rueckfrage und Ausgabe sind injizierbar.
    /// Ablauf: trockener Plan moeglich (/plan), sonst /install /quiet /kind=Konto bzw. /uninstall /quiet.
    /// </summary>
    public sealed class WaechterSetup
    {
        /// <summary>Hilfetext der Konsolenausgabe.</summary>
        public const string Hilfe =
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

        /// <summary>
        /// The port through which this class reads and changes services, files, registry values,
        /// accounts and profiles.
        /// </summary>
        private ISetupSystem sys;
        private WaechterPfade pfade;
        /// <summary>
        /// Receives every log line, every plan line, the help text and parameter errors.
        /// </summary>
        private TextWriter aus;
        /// <summary>
        /// Clock for log timestamps, log file names, InstallDate, the coupling job, the health
        /// check file and the update result.
        /// </summary>
        private Func<DateTimeOffset> jetzt;
        /// <summary>
        /// Optional confirmation. When it is null, no question is asked even without /quiet.
        /// </summary>
        private IBestaetigung? frage;
        /// <summary>
        /// Pause used between polls in the health check and in the coupling wait. It defaults to
        /// Thread.Sleep.
        /// </summary>
        private readonly Action<TimeSpan> warte;
        /// <summary>
        /// Produces the id written into a coupling job, so that only the result carrying the same
        /// id is accepted. By default it is a GUID in "N" format (32 hex digits).
        /// </summary>
        private readonly Func<string> neueId;
        /// <summary>
        /// Null until LogStart creates the log folders. It stays null if they cannot be created,
        /// and Log then writes only to aus.
        /// </summary>
        private string? logDatei;

        public WaechterSetup(
            ISetupSystem sys,
            WaechterPfade pfade,
            TextWriter aus,
            Func<DateTimeOffset> jetzt,
            IBestaetigung? frage = null,
            Action<TimeSpan>? warte = null,
            Func<string>? neueId = null)
        {
            this.sys = sys;
            this.pfade = pfade;
            this.aus = aus;
            this.jetzt = jetzt;
            this.frage = frage;
            this.warte = warte ?? Thread.Sleep;
            this.neueId = neueId ?? (() => Guid.NewGuid().ToString("N"));
        }

        /// <summary>Die EXE VELVERIO-Waechter-Setup.exe oder ein Aufruf mit Setup-Schaltern (/install, /uninstall, /plan) startet das Setup.</summary>
        public static bool IstSetupAufruf(string[] args, string prozessPfad)
        {
            // True when the running file's name equals WaechterDienstNamen.Exe, compared
            // case-insensitively. A null process path is compared as "".
            var eigen = string.Equals(Path.GetFileName(prozessPfad ?? ""), WaechterDienstNamen.Exe, StringComparison.OrdinalIgnoreCase);
            // Under its own file name, any call is setup except one whose first argument starts
            // with "--" (for example --waechter-dienst, the service mode). Under any other name,
            // only /install, /uninstall or /plan anywhere in args counts. Example: own name with
            // no arguments gives true; another name with "/PLAN" gives true; own name with
            // "--waechter-helfer" gives false.
            return eigen
                ? args.Length == 0 || !args[0].StartsWith("--", StringComparison.Ordinal)
                : args.Any(a => a.Equals("/install", StringComparison.OrdinalIgnoreCase) || a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase) || a.Equals("/plan", StringComparison.OrdinalIgnoreCase));
        }

        private string Exe
        {
            get
            {
                return this.pfade.Exe;
            }
        }

        private string RegelDatei
        {
            get
            {
                // Rule file in the channel folder. The data step writes it only when it is
                // missing, so an update or reinstall keeps the rule already there.
                return Path.Combine(this.pfade.Kanal, "regel.json");
            }
        }

        /// <summary>Startbefehl des Dienstes.</summary>
        private string DienstPfad
        {
            get
            {
                // The exe path is quoted so that a path with spaces stays one token of the service
                // command line.
                return "\"" + this.Exe + "\" --waechter-dienst";
            }
        }

        private string HelferPfad
        {
            get
            {
                // Used only in the plan text to show how the helper is started.
                return "\"" + this.Exe + "\" --waechter-helfer";
            }
        }

        /// <summary>Pflege der Verknuepfungen; die Ausfuehrung der einzelnen Schritte ist injiziert.</summary>
        private SymbolPflege Symbole(Func<string, Action, bool> ausfuehren)
        {
            // The ausfuehren delegate decides how a failing shortcut step is treated. Installation
            // passes Komfort (warn and continue), rollback passes Versuch, and uninstall passes a
            // wrapper that records failures.
            return new SymbolPflege(this.sys, this.pfade, ausfuehren, this.Log);
        }

        /// <summary>0 Erfolg; 1 unerwartet; 2 falsche Parameter; 3 keine Adminrechte; 4 Abbruch; 10 Konto fehlt; 11 Konto ist Administrator; 20 Dateien; 21 Dienst einrichten; 22 Registry; 23 Daten/Startregel; 24 Dienststart; 25 Kopplung; 26 Update nicht moeglich; 27 Update zurueckgestellt; 30 Deinstallation unvollstaendig.</summary>
        public int Ausfuehren(string[] args)
        {
            // Switches are matched in lowercase, but each value after "=" is cut from the original
            // argument so its case is kept. A repeated switch overwrites the earlier one, so with
            // "/kind=a /kind=b" the kind is b.
            var install = false;
            var uninstall = false;
            var plan = false;
            var quiet = false;
            var update = false;
            string? kind = null;
            string? koppelCode = null;
            string? koppelGeraet = null;
            string? koppelRelay = null;
            foreach (var arg in args)
            {
                var a = arg.ToLowerInvariant();
                if (a == "/install")
                {
                    install = true;
                    continue;
                }
                if (a == "/uninstall")
                {
                    uninstall = true;
                    continue;
                }
                if (a == "/plan")
                {
                    plan = true;
                    continue;
                }
                if (a == "/quiet")
                {
                    quiet = true;
                    continue;
                }
                if (a == "/update")
                {
                    update = true;
                    continue;
                }
                if (a.StartsWith("/kind=", StringComparison.Ordinal))
                {
                    // 6 is the length of "/kind=", so "/kind=Lena" yields "Lena". The cuts below
                    // use 9, 8 and 7, the lengths of their own prefixes.
                    kind = arg.Substring(6);
                    continue;
                }
                if (a.StartsWith("/koppeln=", StringComparison.Ordinal))
                {
                    koppelCode = arg.Substring(9);
                    continue;
                }
                if (a.StartsWith("/geraet=", StringComparison.Ordinal))
                {
                    koppelGeraet = arg.Substring(8);
                    continue;
                }
                if (a.StartsWith("/relay=", StringComparison.Ordinal))
                {
                    koppelRelay = arg.Substring(7);
                    continue;
                }
                // The first unknown argument ends parsing at once, with the help text and exit 2,
                // before anything else is checked.
                aus.WriteLine("Unbekanntes Argument: " + arg);
                aus.Write(Hilfe);
                return 2;
            }

            // These checks run before the admin check, so a malformed call returns 2 even without
            // admin rights.
            if (koppelCode != null && !WaechterKopplung.CodeGueltig(koppelCode))
            {
                return this.Fehler("Kopplungscode hat ein falsches Format (erwartet XXXX-XXXX)");
            }
            if (koppelGeraet != null && !WaechterKopplung.GeraetenameGueltig(koppelGeraet))
            {
                return this.Fehler("Geraetename ungueltig (1-64 Zeichen)");
            }
            if ((koppelGeraet != null || koppelRelay != null) && koppelCode == null)
            {
                return this.Fehler("/geraet und /relay nur zusammen mit /koppeln=<CODE>");
            }
            if (update)
            {
                // /update is only accepted as an addition to /install. It rejects /uninstall,
                // /plan and /koppeln.
                if (!install || uninstall || plan || koppelCode != null)
                {
                    return this.Fehler("/update nur zusammen mit /install /kind=<Konto> (ohne /koppeln, /plan, /uninstall)");
                }
            }
            Uri relayUri;
            try
            {
                // The relay is validated even when no coupling is requested, because the built-in
                // default is used when /relay is absent. A rejected address surfaces as
                // ArgumentException.
                relayUri = RelayEndpoint.Pruefen(koppelRelay ?? "https://taltavo.tech/", false);
            }
            catch (ArgumentException)
            {
                return this.Fehler("Relay-Adresse ungueltig (nur https://<host>/)");
            }

            // Plan: ohne Adminrechte, aendert nichts.
            if (plan)
            {
                if (kind != null && !WaechterKonfig.KontoNameGueltig(kind))
                {
                    return this.Fehler("Kontoname ungueltig");
                }
                // The relay is passed only when a coupling code was given, so the plan lists the
                // coupling step only in that case.
                return Plan(kind, koppelCode != null ? relayUri : null);
            }

            // Both /install and /uninstall, or none of the three actions, prints only the help
            // text and returns 2.
            if ((install && uninstall) || (!install && !uninstall && koppelCode == null))
            {
                aus.Write(Hilfe);
                return 2;
            }
            if (uninstall && koppelCode != null)
            {
                return this.Fehler("/koppeln passt nicht zu /uninstall");
            }
            // kind may still be null here when /kind was absent. The error text covers both the
            // missing and the invalid case.
            if (install && !WaechterKonfig.KontoNameGueltig(kind))
            {
                return this.Fehler("/kind=<Konto> fehlt oder ist ungueltig");
            }
            if (!sys.IstAdmin)
            {
                aus.WriteLine("FEHLER: Adminrechte fehlen (als Administrator oder SYSTEM, z. B. ueber Action1, ausfuehren). (Exit 3)");
                return 3;
            }
            // The question is asked only without /quiet and only when a confirmation is injected.
            // The wording follows the mode: install, uninstall, or otherwise coupling only.
            if (!quiet && this.frage != null)
            {
                var frageText = install
                    ? "FamilyGuard fuer das Kinderkonto '" + kind + "' installieren?"
                    : uninstall ? "FamilyGuard vollstaendig entfernen?" : "Diesen PC mit der Familie verbinden?";
                if (!this.frage.Fragen(frageText))
                {
                    aus.WriteLine("Abgebrochen. (Exit 4)");
                    return 4;
                }
            }
            if (uninstall)
            {
                return this.Deinstallieren();
            }
            // What remains here is coupling alone: no /install and no /uninstall, but a code.
            if (!install)
            {
                return this.Koppeln(koppelCode, relayUri, koppelGeraet, false);
            }
            var installErgebnis = this.Installieren(kind, update);
            // Coupling after an install runs only when the install returned 0. Otherwise the
            // install's exit code is returned and the code is not used.
            if (installErgebnis == 0 && koppelCode != null)
            {
                return this.Koppeln(koppelCode, relayUri, koppelGeraet, true);
            }
            return installErgebnis;
        }

        private int Fehler(string text)
        {
            // Every parameter error also prints the help text and returns exit 2.
            aus.WriteLine("FEHLER: " + text);
            aus.Write(Hilfe);
            return 2;
        }

        private void LogStart(string modus)
        {
            try
            {
                // The data root is created before the Logs folder. Either failure only leaves
                // logDatei null, with a warning.
                if (!sys.OrdnerExistiert(pfade.DatenWurzel))
                {
                    sys.OrdnerAnlegen(pfade.DatenWurzel);
                }
                if (!sys.OrdnerExistiert(pfade.Logs))
                {
                    sys.OrdnerAnlegen(pfade.Logs);
                }
                // One file per run, named after the mode and the local time to the second, for
                // example waechter-setup-install-<yyyyMMdd-HHmmss>.log.
                logDatei = Path.Combine(pfade.Logs, $"waechter-setup-{modus}-{jetzt().ToString("yyyyMMdd-HHmmss")}.log");
            }
            catch (Exception e) when ((e is IOException) || (e is UnauthorizedAccessException))
            {
                logDatei = null;
                aus.WriteLine("WARNUNG: Protokollordner nicht anlegbar: " + e.Message);
            }
            // The header is logged even when no log file could be created, so it still reaches
            // aus.
            Log($"FamilyGuard Setup {WaechterDienstNamen.Version}, Modus {modus}, EXE {sys.EigeneExe}");
        }

        private void Log(string text)
        {
            // Each line carries the local time with its UTC offset. It goes to aus first, so the
            // line is shown even when appending to the file fails.
            var zeile = $"{jetzt().ToString("yyyy-MM-dd HH:mm:ss zzz")} {text}";
            aus.WriteLine(zeile);
            if (logDatei == null)
            {
                return;
            }
            try
            {
                sys.DateiAnhaengen(logDatei, zeile + Environment.NewLine);
            }
            catch (Exception e) when ((e is IOException) || (e is UnauthorizedAccessException))
            {
                // Protokollierung wird nie Ursache eines Fehlers.
            }
        }

        /// <summary>Komfortschritt: schlaegt er fehl, wird das protokolliert - die Installation laeuft weiter.</summary>
        private bool Komfort(string name, Action a)
        {
            // Catches everything except OutOfMemoryException, logs it as WARNUNG and returns
            // false. The caller carries on, so an optional step never ends the installation.
            try
            {
                a();
                Log("OK     " + name);
                return true;
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                Log($"WARNUNG {name}: {e.GetType().Name}: {e.Message} - Installation laeuft weiter");
                return false;
            }
        }

        /// <summary>Schritt, dessen Fehler protokolliert und als false gemeldet wird (kein Abbruch).</summary>
        private bool Versuch(string name, Action a)
        {
            // Same catch rule as Komfort, but logged as FEHLER. The caller uses the bool, for
            // example to count uninstall failures or to decide whether rollback may continue.
            try
            {
                a();
                Log("OK     " + name);
                return true;
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                Log($"FEHLER {name}: {e.GetType().Name}: {e.Message}");
                return false;
            }
        }

        /// <summary>Pflichtschritt mit Ergebnisprotokoll; Fehler mit Exit-Code.</summary>
        private void Schritt(int code, string name, Action a)
        {
            // Any other exception is wrapped with this step's exit code. A SchrittFehler thrown by
            // a nested Schritt passes through unchanged and keeps its inner code. The step name
            // becomes the exception message, which later lands in letzterFehler.
            try
            {
                a();
                Log("OK     " + name);
            }
            catch (Exception e) when (!(e is SchrittFehler))
            {
                Log($"FEHLER {name}: {e.GetType().Name}: {e.Message}");
                throw new SchrittFehler(code, name, e);
            }
        }

        private string UpdateSicherung
        {
            get
            {
                // Copy of the previous exe. It is made only during /update, before the new exe is
                // copied in, and Rueckfall copies it back.
                return Path.Combine(this.pfade.Update, "vorherige.exe");
            }
        }

        /// <summary>/install /quiet /kind=Konto: Pruefung, Schritte, Rueckmeldung. Exit 0, 10 Konto fehlt, 11 Konto ist Administrator, 20-27 Installation bzw. Update. Ueber bestehende Installation = aktualisieren (Startregel bleibt); beim Update bei Fehler Rueckfall auf die vorherige Version.</summary>
        private int Installieren(string kind, bool update = false)
        {
            // Each call opens a fresh log file. Only an update also writes the result file for the
            // service.
            LogStart(update ? "update" : "install");
            var r = this.InstallierenSchritte(kind, update);
            if (update)
            {
                UpdateErgebnisAblegen(r);
            }
            return r;
        }

        /// <summary>Legt das Ergebnis fuer den Dienst ab (update\ergebnis.json).</summary>
        private void UpdateErgebnisAblegen(int r)
        {
            // On success the result carries hinweis, for example the offline note from the health
            // check. On failure it carries letzterFehler.
            var ergebnis = new UpdateSetupErgebnis(WaechterDienstNamen.Version, r == 0, r, jetzt(), r == 0 ? this.hinweis : this.letzterFehler);
            try
            {
                // The result is stored as update\ergebnis.json. Failing to write it is only
                // logged; the exit code r stays as it is.
                sys.AuftragSchreiben(Path.Combine(this.pfade.Update, "ergebnis.json"), JsonSerializer.Serialize(ergebnis, ScreenTimeJson.Options));
                Log("OK     Update-Ergebnis fuer den Dienst abgelegt");
            }
            catch (Exception e) when ((e is IOException) || (e is UnauthorizedAccessException) || (e is InvalidOperationException))
            {
                Log("FEHLER Update-Ergebnis nicht ablegbar: " + e.GetType().Name);
            }
        }

        /// <summary>
        /// Text of the last failure. It ends up in the update result file.
        /// </summary>
        private string? letzterFehler;
        /// <summary>
        /// Note appended to the success line. It is set only when the health check ended without a
        /// marker while the server was unreachable.
        /// </summary>
        private string? hinweis;

        /// <summary>
        /// What the shortcut maintenance changed in this run, kept so that SymboleZurueck can undo
        /// it. It is reset at the start of each installation.
        /// </summary>
        private SymbolPflege.Ergebnis? symbolErg;
        /// <summary>
        /// Value of the all-users Run entry before this run removed it. Rollback writes it back.
        /// </summary>
        private string? runAlt;

        private int InstallierenSchritte(string kind, bool update)
        {
            // The account checks run first and change nothing: a missing account returns 10, an
            // administrator account returns 11.
            var konto = sys.Konto(kind);
            if (konto == null)
            {
                this.letzterFehler = "Kindkonto fehlt";
                Log("FEHLER Kindkonto '" + kind + "' existiert auf diesem PC nicht. ERGEBNIS: FEHLER (Exit 10)");
                return 10;
            }
            if (konto.IstAdmin)
            {
                this.letzterFehler = "Kindkonto ist Administrator";
                Log("FEHLER Kindkonto '" + konto.Name + "' ist Administrator - es koennte den Waechter selbst entfernen. ERGEBNIS: FEHLER (Exit 11)");
                return 11;
            }
            Log("Kind: " + konto.Name + " SID=" + konto.Sid);
            string? alteVersion = null;
            var gesichert = false;
            var ersetzt = false;
            var liefVorher = false;
            var gekoppelt = false;
            var pruefung = false;
            this.symbolErg = null;
            this.runAlt = null;
            // All update preconditions are checked before anything is stopped: service and exe
            // present, installed child SID equal to the requested one (case-insensitive), and this
            // version not on the do-not-install list. Each failure returns 26 or 27 and leaves the
            // running version untouched.
            if (update)
            {
                var dienst = sys.Dienst(WaechterDienstNamen.Dienst);
                if (dienst == null || !sys.DateiExistiert(Exe))
                {
                    this.letzterFehler = "keine bestehende Installation";
                    Log("FEHLER /update: keine bestehende Installation (Dienst/EXE fehlt). ERGEBNIS: FEHLER (Exit 26)");
                    return 26;
                }
                // An unreadable or missing config leaves alt null, which counts as a mismatch and
                // returns 26.
                string? konfigTxt = null;
                try
                {
                    konfigTxt = sys.DateiLesen(pfade.Konfig);
                }
                catch (Exception e) when ((e is IOException) || (e is UnauthorizedAccessException))
                {
                }
                var alt = konfigTxt == null ? null : WaechterKonfig.Parse(konfigTxt);
                if ((alt == null) || !string.Equals(alt.KindSid, konto.Sid, StringComparison.OrdinalIgnoreCase))
                {
                    this.letzterFehler = "Kind passt nicht zur Installation";
                    Log($"FEHLER /update: installiert ist '{alt?.KindKonto ?? "?"}', angefragt '{konto.Name}' - Kindwechsel nur per /install von Hand. ERGEBNIS: FEHLER (Exit 26)");
                    return 26;
                }
                // The previous DisplayVersion is kept so that rollback can write it back. It is
                // null when the value is missing or not a string.
                alteVersion = sys.RegistryWert(WaechterDienstNamen.UninstallSchluessel, "DisplayVersion") as string;
                Log($"Update von {alteVersion ?? "?"} auf {WaechterDienstNamen.Version}; Kopplung, Token, Regel und Zaehler bleiben unveraendert");
                if (UpdateNichtInstallieren.Enthaelt(ListeLesen(), WaechterDienstNamen.Version))
                {
                    this.letzterFehler = $"zurueckgestellt {WaechterDienstNamen.Version}: steht in der Liste 'nicht erneut installieren' - nicht erneut installiert";
                    Log($"FEHLER /update: {this.letzterFehler}; bisherige Version {alteVersion ?? "?"} laeuft unveraendert weiter. ERGEBNIS: NICHT INSTALLIERT (Exit 27)");
                    return 27;
                }
                // Read before anything changes. It decides whether the new version can report
                // health at all.
                gekoppelt = Gekoppelt();
            }
            try
            {
                // Stopping the service and ending the own processes comes first so that the exe
                // file can be overwritten. liefVorher records that the service must be restarted
                // if a plain install fails.
                this.Schritt(21, "Laufende Version anhalten (Dienst stoppen, eigene Helfer beenden)", () =>
                {
                    var dienst = sys.Dienst(WaechterDienstNamen.Dienst);
                    if (dienst != null && dienst.Laeuft)
                    {
                        liefVorher = true;
                        sys.DienstStoppen(WaechterDienstNamen.Dienst);
                    }
                    if (sys.DateiExistiert(Exe))
                    {
                        sys.EigeneProzesseBeenden(Exe);
                    }
                });
                this.Schritt(20, "Programm nach " + Exe, () =>
                {
                    if (!sys.OrdnerExistiert(pfade.ProgrammOrdner))
                    {
                        sys.OrdnerAnlegen(pfade.ProgrammOrdner);
                    }
                    // When the setup already runs from the install location, nothing is copied.
                    // gesichert and ersetzt then stay false, so there is no health check and
                    // rollback copies nothing back.
                    if (GleicherPfad(sys.EigeneExe, Exe))
                    {
                        return;
                    }
                    // The backup is made only in update mode and only over an existing exe.
                    // ersetzt is set before the copy, so a copy that fails partway still counts as
                    // replaced and rollback restores the backup.
                    if (update && sys.DateiExistiert(Exe))
                    {
                        if (!sys.OrdnerExistiert(pfade.Update))
                        {
                            sys.OrdnerAnlegen(pfade.Update);
                        }
                        sys.DateiKopieren(Exe, UpdateSicherung);
                        gesichert = true;
                        Log("       bisherige EXE gesichert: " + UpdateSicherung);
                    }
                    ersetzt = true;
                    sys.DateiKopieren(sys.EigeneExe, Exe);
                });
                this.Schritt(23, "Daten, Konfiguration und Startregel unter " + pfade.Daten, () =>
                {
                    if (!sys.OrdnerExistiert(pfade.Daten))
                    {
                        sys.OrdnerAnlegen(pfade.Daten);
                    }
                    // Protection is applied on every run, including updates, after the folder
                    // exists.
                    sys.DatenOrdnerSchuetzen(pfade.Daten);
                    if (!sys.OrdnerExistiert(pfade.Kanal))
                    {
                        sys.OrdnerAnlegen(pfade.Kanal);
                    }
                    // The config is rewritten on every run with the child's current name and SID,
                    // which the update precheck compares on the next /update.
                    sys.DateiSchreiben(pfade.Konfig, new WaechterKonfig(1, konto.Name, konto.Sid).Json());
                    // The start rule is written only when no rule exists, so rules already
                    // delivered are not reset.
                    if (!sys.DateiExistiert(RegelDatei))
                    {
                        sys.DateiSchreiben(RegelDatei, JsonSerializer.Serialize(WaechterStartregel.Bratatra(), ScreenTimeJson.Options));
                        Log("       Startregel abgelegt: " + RegelDatei);
                    }
                    else
                    {
                        Log("       vorhandene Regel bleibt unveraendert: " + RegelDatei);
                    }
                });
                this.Schritt(21, "Dienst VELVERIOWaechter (FamilyGuard Wächter), Startart automatisch, Neustart nach Fehler", () =>
                {
                    sys.DienstEinrichten(new DienstDefinition(
                        WaechterDienstNamen.Dienst,
                        WaechterDienstNamen.Anzeige,
                        WaechterDienstNamen.Beschreibung,
                        this.DienstPfad,
                        true,
                        true));
                });
                this.Schritt(22, "Eintrag in Apps/Programme und Features", () =>
                {
                    // Every value is rewritten on each run. InstallDate gets the current local
                    // date as yyyyMMdd, and both uninstall commands point at the installed exe
                    // rather than at the setup file.
                    var uninstall = WaechterDienstNamen.UninstallSchluessel;
                    sys.RegistryWertSetzen(uninstall, "DisplayName", WaechterDienstNamen.Produkt);
                    sys.RegistryWertSetzen(uninstall, "DisplayVersion", WaechterDienstNamen.Version);
                    sys.RegistryWertSetzen(uninstall, "Publisher", WaechterDienstNamen.Hersteller);
                    sys.RegistryWertSetzen(uninstall, "InstallLocation", pfade.ProgrammOrdner);
                    sys.RegistryWertSetzen(uninstall, "DisplayIcon", Exe);
                    sys.RegistryWertSetzen(uninstall, "InstallDate", jetzt().ToString("yyyyMMdd"));
                    sys.RegistryWertSetzen(uninstall, "UninstallString", "\"" + Exe + "\" /uninstall");
                    sys.RegistryWertSetzen(uninstall, "QuietUninstallString", "\"" + Exe + "\" /uninstall /quiet");
                    sys.RegistryWertSetzen(uninstall, "NoModify", 1);
                    sys.RegistryWertSetzen(uninstall, "NoRepair", 1);
                });
                // The old Run value is read before the removal so that the step text can show it
                // and rollback can restore it. Removal happens only when a value exists.
                this.runAlt = sys.RegistryWert(WaechterDienstNamen.RunSchluessel, WaechterDienstNamen.RunWert) as string;
                this.Komfort(
                    this.runAlt == null
                        ? "kein Autostart-Eintrag fuer alle Benutzer (der Dienst startet den Helfer in der Sitzung des Kindes)"
                        : $"Autostart-Eintrag fuer alle Benutzer entfernt (HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run\\VELVERIO Waechter Helfer; der Dienst startet den Helfer in der Sitzung des Kindes): {this.runAlt}",
                    () =>
                {
                    if (this.runAlt != null)
                    {
                        sys.RegistryWertLoeschen(WaechterDienstNamen.RunSchluessel, WaechterDienstNamen.RunWert);
                    }
                });
                // Shortcut changes run through Komfort, so their failures are logged but never
                // stop the installation. The returned result is kept for rollback.
                this.symbolErg = Symbole(Komfort).Pflegen(konto.Sid, konto.Name, true);
                // The health check is prepared only when all four hold: an update, coupled, the
                // old exe backed up, and the new exe copied in. Without a heartbeat or a backup,
                // neither a health verdict nor a rollback would be possible.
                if (update & gekoppelt & gesichert & ersetzt)
                {
                    this.Schritt(20, "Gesundpruefung vorbereitet (alte Gesund-Marke entfernt, vorherige.exe bleibt bis zum Ende)", () =>
                    {
                        // An old marker is removed so that a marker left from an earlier run
                        // cannot count. The check file records the target version and time before
                        // the service is started.
                        if (sys.DateiExistiert(MarkePfad))
                        {
                            sys.DateiLoeschen(MarkePfad);
                        }
                        sys.DateiSchreiben(PruefungPfad, new GesundMarke(WaechterDienstNamen.Version, jetzt()).Json());
                        pruefung = true;
                    });
                }
                // The service start comes last. If it fails, the run returns 24 and, during an
                // update, a pending check is ended and a rollback follows.
                this.Schritt(24, "Dienst starten", () =>
                {
                    sys.DienstStarten(WaechterDienstNamen.Dienst);
                });
            }
            catch (SchrittFehler e)
            {
                // In update mode, a pending check file is removed first, then Rueckfall copies the
                // old exe back only when it was both backed up and replaced. The failed step's
                // code is returned either way.
                this.letzterFehler = e.Message;
                if (update & pruefung)
                {
                    this.PruefungBeenden();
                }
                if (update)
                {
                    var zurueck = this.Rueckfall(gesichert & ersetzt, alteVersion);
                    if (!zurueck)
                    {
                        this.letzterFehler = e.Message + " (Rueckfall unvollstaendig: bisherige EXE nicht wiederhergestellt)";
                    }
                    Log($"ERGEBNIS: UPDATE FEHLGESCHLAGEN bei '{e.Message}' (Exit {e.Code}), " + (zurueck ? "bisherige Version wiederhergestellt" : "RUECKFALL UNVOLLSTAENDIG: bisherige EXE nicht wiederhergestellt - Installation pruefen"));
                    return e.Code;
                }
                // A plain install only restarts the service if it was running before, and points
                // to /uninstall for cleanup.
                if (liefVorher)
                {
                    this.Versuch("Dienst wieder gestartet", () =>
                    {
                        sys.DienstStarten(WaechterDienstNamen.Dienst);
                    });
                }
                Log($"ERGEBNIS: FEHLER bei '{e.Message}' (Exit {e.Code}). Aufraeumen mit: \"{Exe}\" /uninstall /quiet");
                return e.Code;
            }
            // The log records why no health check ran: either there was no backup of the previous
            // version, or the PC is not coupled.
            if (update && !pruefung)
            {
                Log("       Gesundpruefung entfaellt: " + (gekoppelt ? "keine Sicherung der bisherigen Version" : "nicht mit der Familie gekoppelt (kein Herzschlag moeglich)"));
            }
            if (pruefung)
            {
                // null means healthy or offline, and the method continues to the success line. A
                // value (always 27) is returned as is.
                var zurueckgestellt = this.Gesundpruefung(exeZurueck: gesichert & ersetzt, alteVersion);
                if (zurueckgestellt.HasValue)
                {
                    return zurueckgestellt.GetValueOrDefault();
                }
            }
            Log("Der Dienst startet den Helfer in der Sitzung von " + konto.Name + " (sofort, wenn sie angemeldet ist, sonst bei der Anmeldung). ERGEBNIS: OK (Exit 0)" + (this.hinweis == null ? "" : ", " + this.hinweis));
            return 0;
        }

        /// <summary>Gesund-Marke, die die neue Version nach erfolgreichem Start ablegt.</summary>
        private string MarkePfad
        {
            get
            {
                // Marker that the new version writes. MarkeGilt accepts it only when its version
                // matches exactly.
                return Path.Combine(this.pfade.Update, "gesund.json");
            }
        }

        /// <summary>Offene Gesundpruefung: eine neue EXE ist aktiv, ihre Gesund-Marke liegt aber noch nicht vor.</summary>
        private string PruefungPfad
        {
            get
            {
                return Path.Combine(this.pfade.Update, "gesundpruefung.json");
            }
        }

        /// <summary>Liste der zurueckgestellten Versionen (Setup installiert sie nicht erneut).</summary>
        private string ListePfad
        {
            get
            {
                return Path.Combine(this.pfade.Update, "nicht-installieren.json");
            }
        }

        /// <summary>Gekoppelt = vorhandener Token und ein unwiderrufener Relay-Kanal mit Geraetenummer; nur dann ist eine Gesundmeldung der neuen Version moeglich.</summary>
        private bool Gekoppelt()
        {
            // Without a token file the result is false at once. Otherwise relay-kanal.json must
            // parse to a state with a DeviceId and Widerrufen false. A missing file, bad JSON or a
            // read error also gives false.
            try
            {
                if (!sys.DateiExistiert(WaechterKopplung.TokenDatei(pfade)))
                {
                    return false;
                }
                var kanal = sys.DateiLesen(Path.Combine(WaechterKopplung.RelayDaten(pfade), "relay-kanal.json"));
                return kanal != null && JsonSerializer.Deserialize<RelayKanalZustand>(kanal, ScreenTimeJson.Options) is {DeviceId: not null, Widerrufen: false};
            }
            catch (Exception e) when ((e is JsonException) || (e is IOException) || (e is UnauthorizedAccessException))
            {
                return false;
            }
        }

        /// <summary>Gesundpruefung der neuen Version: wartet bis zu MaxWartezeit auf die Gesund-Marke. Ergebnis null = gesund (weiter mit Erfolgsmeldung); sonst Zurueckstellung: neue Version angehalten, vorherige.exe zurueck, Version in die Liste, ERGEBNIS 27. Ohne Gesundmeldung, aber Server nicht erreichbar -> Erfolg mit Hinweis (kein Zurueckstellen wegen Netzstoerung).</summary>
        private int? Gesundpruefung(bool exeZurueck, string? alteVersion)
        {
            // versuche is the number of waits. The loop makes versuche + 1 checks: the first is
            // immediate, the last comes after the full wait. Example: a 600 s maximum with a 30 s
            // poll gives versuche 20, so 21 checks at 0, 30, ..., 600 s with 20 waits between
            // them.
            var ziel = WaechterDienstNamen.Version;
            var maxMinuten = (int) UpdateGesundheit.MaxWartezeit.TotalMinutes;
            var versuche = (int) (UpdateGesundheit.MaxWartezeit / UpdateGesundheit.Abfrage);
            Log($"Gesundpruefung: warte bis {maxMinuten} Min. auf die Gesundmeldung von {ziel} (Herzschlag vom Relay angenommen, Regel geladen)");
            for (var versuch = 0; versuch <= versuche; versuch++)
            {
                if (MarkeGilt(ziel))
                {
                    // The elapsed time is versuch times the poll interval, so a marker found on
                    // the 3rd check with a 30 s poll is reported after 60 s.
                    Log($"OK     Gesundmeldung von {ziel} nach {versuch * (int) UpdateGesundheit.Abfrage.TotalSeconds} s");
                    this.PruefungBeenden();
                    return null;
                }
                if (versuch < versuche)
                {
                    warte(UpdateGesundheit.Abfrage);
                }
            }
            // No marker and no reachable server keeps the new version: the outage could be the
            // network rather than the update. hinweis is set, and the method returns null so the
            // run ends with exit 0.
            if (!ServerErreichbar())
            {
                hinweis = "ohne Gesundmeldung, offline";
                Log($"WARNUNG keine Gesundmeldung von {ziel} binnen {maxMinuten} Min., Server nicht erreichbar - neue Version bleibt (kein Zurueckstellen wegen Netzstoerung)");
                this.PruefungBeenden();
                return null;
            }
            Log($"FEHLER keine Gesundmeldung von {ziel} binnen {maxMinuten} Min., Server erreichbar - bisherige Version wird zurueckgestellt");
            // The version goes on the list first, so a later /update with the same version stops
            // at the precheck with 27. Stopping the new version comes before Rueckfall so that its
            // exe can be overwritten.
            Versuch(ziel + " in die Liste 'nicht erneut installieren' (" + this.ListePfad + ")", () => sys.DateiSchreiben(ListePfad, UpdateNichtInstallieren.MitEintrag(ListeLesen(), ziel, jetzt())));
            Versuch("neue Version angehalten (Dienst stoppen, eigene Helfer beenden)", () =>
            {
                var dienst = sys.Dienst(WaechterDienstNamen.Dienst);
                if (dienst != null && dienst.Laeuft)
                {
                    sys.DienstStoppen(WaechterDienstNamen.Dienst);
                }
                if (sys.DateiExistiert(Exe))
                {
                    sys.EigeneProzesseBeenden(Exe);
                }
            });
            var zurueck = this.Rueckfall(exeZurueck, alteVersion);
            this.PruefungBeenden();
            // Exit 27 is returned whether or not the rollback worked. Only the text in
            // letzterFehler tells the two cases apart.
            this.letzterFehler = zurueck ? $"zurueckgestellt {ziel}: keine Gesundmeldung binnen {maxMinuten} Min. (Server erreichbar)" : $"Zurueckstellen von {ziel} fehlgeschlagen (bisherige EXE nicht wiederhergestellt) - {ziel} laeuft weiter";
            Log($"ERGEBNIS: UPDATE {(zurueck ? "ZURUECKGESTELLT" : "NICHT ZURUECKGESTELLT")}: {this.letzterFehler} (Exit 27)");
            return 27;
        }

        private string? ListeLesen()
        {
            try
            {
                // Read errors give null instead of an exception, so an unreadable list never
                // aborts an update.
                return sys.DateiLesen(ListePfad);
            }
            catch (Exception e) when ((e is IOException) || (e is UnauthorizedAccessException))
            {
                return null;
            }
        }

        private bool MarkeGilt(string version)
        {
            try
            {
                // Only a marker whose version equals the target exactly (ordinal) counts. An older
                // version, an unparsable file or a read error counts as not yet healthy.
                return string.Equals(GesundMarke.Parsen(sys.DateiLesen(MarkePfad))?.Version, version, StringComparison.Ordinal);
            }
            catch (Exception e) when ((e is IOException) || (e is UnauthorizedAccessException))
            {
                return false;
            }
        }

        /// <summary>Nicht pruefbare Server-Erreichbarkeit gilt als offline (Warnung, kein Zurueckstellen).</summary>
        private bool ServerErreichbar()
        {
            try
            {
                // Any failure of the check counts as offline. A failing reachability test can
                // therefore never trigger a rollback.
                return sys.ServerErreichbar();
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                Log("WARNUNG Erreichbarkeit nicht pruefbar (" + e.GetType().Name + ") - gilt als offline");
                return false;
            }
        }

        private void PruefungBeenden()
        {
            // The check file is removed through Versuch, so a failure is only logged. This is
            // called on every way out of a prepared check.
            Versuch("Gesundpruefung beendet (" + PruefungPfad + " entfernt)", () =>
            {
                if (sys.DateiExistiert(PruefungPfad))
                {
                    sys.DateiLoeschen(PruefungPfad);
                }
            });
        }

        /// <summary>Rueckfall auf die vorherige Version: EXE zurueckkopieren, Anzeigeversion und Verknuepfungen zurueck, Dienst wieder starten. true bei fehlerfreiem Zurueckkopieren der EXE.</summary>
        private bool Rueckfall(bool exeZurueck, string? alteVersion)
        {
            Log("Rueckfall auf die bisherige Version:");
            // With nothing to copy back, ok is true. DisplayVersion and shortcuts are reverted
            // only after the old exe is back, so the registry never shows the old version while
            // the new exe remains.
            var ok = !exeZurueck || Versuch("bisherige EXE zurueckkopiert", () => sys.DateiKopieren(this.UpdateSicherung, this.Exe));
            if (alteVersion != null && ok)
            {
                Versuch("DisplayVersion " + alteVersion, () => sys.RegistryWertSetzen(WaechterDienstNamen.UninstallSchluessel, "DisplayVersion", alteVersion));
            }
            if (ok)
            {
                this.SymboleZurueck();
            }
            // The service restart is attempted in every case, even when the copy failed. It then
            // starts whichever exe is in place.
            Versuch("Dienst wieder gestartet", () => sys.DienstStarten(WaechterDienstNamen.Dienst));
            return ok;
        }

        /// <summary>Rueckgaengig: Verknuepfungen zuruecksetzen und den alten Autostart-Eintrag wiederherstellen.</summary>
        private void SymboleZurueck()
        {
            // Each undo step runs through Versuch, so one failure does not stop the others.
            var e = this.symbolErg;
            if (e != null)
            {
                Symbole(Versuch).Zurueck(e);
            }
            if (this.runAlt != null)
            {
                Versuch("HKLM-Run wiederhergestellt: " + this.runAlt, () => sys.RegistryWertSetzen(WaechterDienstNamen.RunSchluessel, WaechterDienstNamen.RunWert, this.runAlt));
            }
        }

        private int Koppeln(string code, Uri relay, string geraet, bool nachInstallation)
        {
            // Every coupling failure logs the reason and returns 25.
            int Fehlschlag(string l)
            {
                Log($"FEHLER {l} ERGEBNIS: KOPPLUNG FEHLGESCHLAGEN (Exit 25)");
                return 25;
            }

            // After an install, the coupling lines go on into the install log. Coupling alone
            // opens its own log.
            if (!nachInstallation)
            {
                LogStart("koppeln");
            }
            // Coupling needs the registered service, which carries out the job. Whether it is
            // running is handled further down.
            var dienst = sys.Dienst(WaechterDienstNamen.Dienst);
            if (dienst == null)
            {
                return Fehlschlag("Der Waechter ist nicht installiert (zuerst /install /quiet /kind=<Konto>).");
            }

            string? alteKonfig = null;
            try
            {
                alteKonfig = sys.DateiLesen(pfade.Konfig);
            }
            catch (Exception e) when ((e is IOException) || (e is UnauthorizedAccessException))
            {
            }
            var konfig = alteKonfig == null ? null : WaechterKonfig.Parse(alteKonfig);
            // Without /geraet, the device name is derived from the child account in the config, or
            // from "" when the config is missing or unreadable.
            var geraetName = geraet ?? WaechterKopplung.StandardGeraetename(konfig?.KindKonto ?? "");
            var neueId = this.neueId();

            // The code is uppercased, and the job carries the fresh id that the result must echo
            // back. The code itself is never written to the log.
            var auftrag = new KoppelAuftrag(1, neueId, relay.AbsoluteUri, code.ToUpperInvariant(), geraetName, jetzt());
            try
            {
                sys.AuftragSchreiben(WaechterKopplung.AuftragDatei(pfade), JsonSerializer.Serialize(auftrag, ScreenTimeJson.Options));
            }
            catch (Exception e) when ((e is IOException) || (e is UnauthorizedAccessException) || (e is InvalidOperationException))
            {
                return Fehlschlag($"Kopplungsauftrag nicht ablegbar: {e.GetType().Name}: {e.Message}.");
            }
            Log($"OK     Kopplungsauftrag fuer \"{geraetName}\" mit {relay.Host} abgelegt (Code wird nicht protokolliert)");

            // The service is started only when it is stopped. A start failure returns 25, since
            // otherwise no result could ever arrive.
            if (!dienst.Laeuft)
            {
                try
                {
                    sys.DienstStarten(WaechterDienstNamen.Dienst);
                    Log("OK     Dienst gestartet");
                }
                catch (Exception e) when (!(e is OutOfMemoryException))
                {
                    return Fehlschlag($"Dienst startet nicht: {e.GetType().Name}: {e.Message}.");
                }
            }
            // One read per second: with the 90 s KoppelWartezeit that is 91 reads and 90
            // one-second waits. The first read comes right after the job is written.
            var wartezeit = (int) KoppelWartezeit.TotalSeconds;
            for (var t = 0; t <= wartezeit; t++)
            {
                KoppelErgebnis? ergebnis = null;
                try
                {
                    var txt = sys.DateiLesen(WaechterKopplung.ErgebnisDatei(pfade));
                    ergebnis = txt == null ? null : JsonSerializer.Deserialize<KoppelErgebnis>(txt, ScreenTimeJson.Options);
                }
                catch (Exception e) when ((e is JsonException) || (e is IOException) || (e is UnauthorizedAccessException))
                {
                }
                // A result carrying another id, such as one left from an earlier job, is ignored.
                // An unreadable or not yet complete file counts as "no result yet".
                if (ergebnis != null && ergebnis.Id == neueId)
                {
                    if (!ergebnis.Ok)
                    {
                        return Fehlschlag("Kopplung: " + ergebnis.Fehler + ". Neuen Code in der Eltern-App erzeugen und erneut /koppeln=<CODE> ausfuehren.");
                    }
                    Log($"Gekoppelt als \"{geraetName}\" (Geraet {ergebnis.Geraet}). Regeln kommen jetzt von der Eltern-App. ERGEBNIS: OK (Exit 0)");
                    return 0;
                }
                if (t < wartezeit)
                {
                    this.warte(TimeSpan.FromSeconds(1.0));
                }
            }
            return Fehlschlag($"Kein Kopplungsergebnis vom Dienst nach {wartezeit} s (Protokoll: {pfade.Logs}\\waechter-dienst.log).");
        }

        private (string? Sid, string? Name) KindAusKonfig()
        {
            try
            {
                var konfigText = sys.DateiLesen(pfade.Konfig);
                var k = konfigText == null ? null : WaechterKonfig.Parse(konfigText);
                // Returns the child's SID and name from the installed config, or nulls when the
                // file is missing or unreadable.
                return (k?.KindSid, k?.KindKonto);
            }
            catch (Exception e) when ((e is IOException) || (e is UnauthorizedAccessException))
            {
                return (null, null);
            }
        }

        /// <summary>/uninstall /quiet: entfernt Dienst, Autostart, eigene Verknuepfungen ausserhalb des Kinderprofils, Registry-Eintrag, Daten und Programmordner. Exit 0 oder 30, wenn ein Schritt fehlschlug; Protokolle bleiben.</summary>
        private int Deinstallieren()
        {
            // Every step runs through VersuchGezaehlt and continues after a failure, so one stuck
            // part does not keep the rest installed. The count decides between exit 0 and 30.
            LogStart("uninstall");
            var fehler = 0;
            void VersuchGezaehlt(string name, Action a)
            {
                if (!this.Versuch(name, a))
                {
                    fehler++;
                }
            }

            // The order matters: the service is stopped before it is deleted, and processes are
            // ended before their files are removed.
            VersuchGezaehlt("Dienst stoppen", () =>
            {
                var d = sys.Dienst(WaechterDienstNamen.Dienst);
                if (d != null && d.Laeuft)
                {
                    sys.DienstStoppen(WaechterDienstNamen.Dienst);
                }
            });
            VersuchGezaehlt("Dienst entfernen", () =>
            {
                if (sys.Dienst(WaechterDienstNamen.Dienst) != null)
                {
                    sys.DienstLoeschen(WaechterDienstNamen.Dienst);
                }
            });
            VersuchGezaehlt("Helfer beenden", () =>
            {
                if (sys.DateiExistiert(Exe))
                {
                    sys.EigeneProzesseBeenden(Exe);
                }
            });
            VersuchGezaehlt("Autostart-Eintrag entfernen", () =>
            {
                if (sys.RegistryWert(WaechterDienstNamen.RunSchluessel, WaechterDienstNamen.RunWert) != null)
                {
                    sys.RegistryWertLoeschen(WaechterDienstNamen.RunSchluessel, WaechterDienstNamen.RunWert);
                }
            });
            // The child is read here, before the folder removals at the end, and handed to
            // shortcut removal with each kind.
            var (kindSid, kindName) = KindAusKonfig();
            void SymboleEntfernen(SymbolPflege.Art art)
            {
                // All shortcut removals of one kind are attempted. Any failure is then raised
                // once, so VersuchGezaehlt counts that kind as a single failed step.
                var alleOk = true;
                Symbole((name, a) =>
                {
                    var ok = Versuch(name, a);
                    alleOk &= ok;
                    return ok;
                }).Entfernen(kindSid, kindName, art);
                if (!alleOk)
                {
                    throw new IOException("mindestens eine Verknuepfung nicht entfernbar (siehe FEHLER-Zeilen davor)");
                }
            }

            VersuchGezaehlt("Symbol 'FamilyGuard' entfernen (Altlast fuer alle Benutzer und Administratorprofile; das Profil des Kindes bleibt unberuehrt)", () => SymboleEntfernen(SymbolPflege.Art.Symbol));
            VersuchGezaehlt("Startmenue-Verknuepfung 'Website anfragen' entfernen (Altlast fuer alle Benutzer und Administratorprofile; das Profil des Kindes bleibt unberuehrt)", () => SymboleEntfernen(SymbolPflege.Art.Website));
            VersuchGezaehlt("Eltern-Verknuepfung 'FamilyGuard Eltern' entfernen (Administratorprofile; leere Startmenue-Ordner aufraeumen)", () => SymboleEntfernen(SymbolPflege.Art.Eltern));
            VersuchGezaehlt("Eintrag in Programme und Features entfernen", () =>
            {
                if (sys.RegistrySchluesselExistiert(WaechterDienstNamen.UninstallSchluessel))
                {
                    sys.RegistrySchluesselLoeschen(WaechterDienstNamen.UninstallSchluessel);
                }
            });
            VersuchGezaehlt("Waechter-Daten entfernen (" + pfade.Daten + ")", () =>
            {
                if (sys.OrdnerExistiert(pfade.Daten))
                {
                    sys.OrdnerLoeschen(pfade.Daten);
                }
            });
            VersuchGezaehlt("Programmordner entfernen (" + pfade.ProgrammOrdner + ")", () =>
            {
                // A running executable cannot be deleted directly on Windows, so when the setup
                // itself runs from the program folder, it is handed to LaufendeExeEntfernen before
                // the folder is deleted.
                if (ImOrdner(sys.EigeneExe, pfade.ProgrammOrdner) && sys.DateiExistiert(sys.EigeneExe))
                {
                    sys.LaufendeExeEntfernen(sys.EigeneExe);
                }
                if (sys.OrdnerExistiert(pfade.ProgrammOrdner))
                {
                    sys.OrdnerLoeschen(pfade.ProgrammOrdner);
                }
            });
            // No step in this method touches pfade.Logs.
            Log("Protokolle bleiben erhalten: " + pfade.Logs);
            // Any counted failure gives 30. For example, two failed steps log "2 Schritt(e)" and
            // return 30.
            if (fehler > 0)
            {
                Log($"ERGEBNIS: UNVOLLSTAENDIG, {fehler} Schritt(e) fehlgeschlagen (Exit 30)");
                return 30;
            }
            Log("ERGEBNIS: OK (Exit 0)");
            return 0;
        }

        /// <summary>/plan [/kind=Konto]: trocken - prueft Zustand und zeigt jeden Schritt, ohne etwas zu aendern; ohne Adminrechte. Exit 0 wenn Plan unauffaellig, 10/11 wenn der Konto-Schritt am angegebenen Konto scheitern wuerde.</summary>
        private int Plan(string? kind, Uri? koppelRelay = null)
        {
            // Plan only reads through sys and writes to aus. It never calls LogStart, so no log
            // file is created.
            void Zeile(string t) {
                aus.WriteLine(t);
            }

            Zeile($"FamilyGuard Setup {WaechterDienstNamen.Version} - PLAN (trocken, aendert nichts)");
            var dienst = sys.Dienst(WaechterDienstNamen.Dienst);
            var uninstall = sys.RegistrySchluesselExistiert(WaechterDienstNamen.UninstallSchluessel);
            var run = sys.RegistryWert(WaechterDienstNamen.RunSchluessel, WaechterDienstNamen.RunWert);
            Zeile("Ist-Zustand (gelesen):");
            Zeile("  Dienst VELVERIOWaechter: " + (dienst == null ? "nicht vorhanden" : dienst.Laeuft ? "vorhanden, laeuft" : "vorhanden, gestoppt"));
            Zeile("  Eintrag Programme und Features: " + (uninstall ? "vorhanden" : "nicht vorhanden"));
            Zeile("  Autostart-Eintrag: " + (run == null
                ? "nicht vorhanden"
                : run + " (HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run, gilt fuer alle Benutzer - wird bei /install entfernt)"));
            Zeile("  " + Exe + ": " + (sys.DateiExistiert(Exe) ? "vorhanden" : "nicht vorhanden"));
            var alteLinks = new[] { pfade.KindDesktopVerknuepfung, pfade.KindVerknuepfung, pfade.WebsiteVerknuepfung, Path.Combine(pfade.AlterStartmenueOrdner, "FamilyGuard.lnk"), Path.Combine(pfade.AlterStartmenueOrdner, "Website anfragen.lnk") }
                .Where(sys.DateiExistiert).ToList();
            Zeile("  Verknuepfungen fuer alle Benutzer (bis 0.5.4, Startmenue und Desktop aller Benutzer): " +
                (alteLinks.Count == 0 ? "nicht vorhanden" : alteLinks.Count + " vorhanden (werden bei /install entfernt): " + string.Join("; ", alteLinks)));
            Zeile("  Startregel " + RegelDatei + ": " + (sys.DateiExistiert(RegelDatei) ? "vorhanden (bleibt bei Aktualisierung)" : "nicht vorhanden"));
            // Either the service or the uninstall key is enough to report an existing
            // installation.
            if ((dienst != null) | uninstall)
            {
                Zeile("  => FamilyGuard ist bereits installiert; /install wuerde aktualisieren.");
            }
            if (!sys.IstAdmin)
            {
                Zeile("Hinweis: Dieser Plan laeuft ohne Adminrechte. /install und /uninstall brauchen Adminrechte (Exit 3).");
            }
            // The exit code follows the install account check: 0 without /kind or with a valid
            // account, 10 if the account is missing, 11 if it is an administrator.
            var exit = 0;
            if (kind == null)
            {
                Zeile("Kindkonto: nicht angegeben - Kontopruefung uebersprungen (fuer /install: /kind=<Konto>).");
            }
            else
            {
                var konto = sys.Konto(kind);
                if (konto == null)
                {
                    Zeile("FEHLER Kindkonto '" + kind + "' existiert nicht. /install wuerde mit Exit 10 abbrechen.");
                    exit = 10;
                }
                else if (konto.IstAdmin)
                {
                    Zeile("FEHLER Kindkonto '" + konto.Name + "' ist Administrator. /install wuerde mit Exit 11 abbrechen.");
                    exit = 11;
                }
                else
                {
                    Zeile($"Kind: {konto.Name} SID={konto.Sid} (existiert, kein Administrator)");
                }
            }
            // The SID comes from the given account, or else from the installed config. With
            // neither, it is null and every profile is shown with an unknown role.
            var kindSid = (kind == null ? null : sys.Konto(kind)?.Sid) ?? KindAusKonfig().Sid;
            IReadOnlyList<BenutzerProfil> profile = Array.Empty<BenutzerProfil>();
            try
            {
                // An unreadable profile list leaves the empty list in place, with a note, and the
                // plan continues.
                profile = ProfilListe.Lesen(sys);
            }
            catch (Exception e) when ((e is IOException) || (e is UnauthorizedAccessException) || (e is InvalidOperationException) || (e is System.Security.SecurityException))
            {
                Zeile("  Benutzerprofile nicht lesbar: " + e.GetType().Name);
            }

            bool IstKind(BenutzerProfil p) {
                return string.Equals(p.Sid, kindSid, StringComparison.OrdinalIgnoreCase);
            }

            // An exception during the admin check counts as "not a parent".
            bool Eltern(BenutzerProfil p) {
                try
                {
                    return sys.AdminVertraut(p.Sid);
                }
                catch (Exception e) when (!(e is OutOfMemoryException))
                {
                    return false;
                }
            }

            Zeile("Benutzerprofile (Registry ProfileList):");
            foreach (var pr in profile)
            {
                // Roles are tested in order: the child first, then parent (admin-trusted), and
                // anything else is a standard account.
                string Rolle()
                {
                    if (kindSid == null)
                    {
                        return "Rolle unbekannt (ohne /kind und ohne Installation)";
                    }
                    if (IstKind(pr))
                    {
                        return "Kinderkonto -> Setup und Dienst veraendern dieses Profil nie; FamilyGuard (Desktop, Startmenue) und Website anfragen (Startmenue) legt der Helfer mit dem Token des Kindes an";
                    }
                    if (Eltern(pr))
                    {
                        return "Eltern-Konto (Administrator) -> FamilyGuard Eltern (Browser-Verknuepfung, Desktop, Startmenue) mit Ziel https://taltavo.tech/login";
                    }
                    return "Standardkonto (nicht administratorvertraut) -> keine Aenderung durch Setup und Dienst";
                }

                Zeile($"  {pr.Pfad}: {Rolle()}");
            }
            var kindProfil = kindSid == null ? null : profile.FirstOrDefault(IstKind);
            if ((kindSid != null) && (kindProfil == null))
            {
                // A known SID without a profile means the child has never signed in.
                Zeile("  Kinderkonto: Profil noch nicht vorhanden (noch nie angemeldet) - der Helfer legt die Symbole bei der ersten Anmeldung an.");
            }
            if (kindProfil != null)
            {
                Zeile("Verknuepfungen im Kinderkonto (nur gelesen; angelegt und bereinigt nur vom Helfer mit dem Token des Kindes):");
                var kindSymbole = SymbolOrte.KindSymbole(pfade, kindProfil.Pfad);
                // Index 0 is labelled as the desktop symbol and every later entry as a start menu
                // shortcut.
                for (var i = 0; i < kindSymbole.Count; i++)
                {
                    Zeile($"  {(i == 0 ? "Desktop-Symbol" : "Startmenue-Verknuepfung")} {kindSymbole[i].Pfad}: {(sys.DateiExistiert(kindSymbole[i].Pfad) ? "vorhanden" : "nicht vorhanden")}");
                }
            }
            // The step list is fixed text with the current paths filled in. Step 9 appears only
            // when coupling was requested.
            Zeile("Schritte bei /install /quiet /kind=" + (kind ?? "<Konto>") + ":");
            Zeile($"  1. Laufenden Dienst stoppen und eigene Helfer ({Exe}) beenden, falls vorhanden");
            Zeile("  2. Programmordner " + pfade.ProgrammOrdner + " anlegen, EXE kopieren nach " + Exe);
            Zeile($"  3. {pfade.Daten} anlegen und schuetzen (SYSTEM/Administratoren Vollzugriff, Benutzer nur lesen); {pfade.Konfig} schreiben");
            Zeile("  4. Startregel (Startregeln Timo: Schultag 2 Std., Wochenende 3 Std., Schlafenszeit 21:30/22:30) nach " + RegelDatei + ", nur falls noch keine Regel existiert");
            Zeile($"  5. Dienst VELVERIOWaechter \"FamilyGuard Wächter\" einrichten: {DienstPfad}, LocalSystem, Startart automatisch, Neustart nach Fehler (1 Min.)");
            Zeile($"  6. HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\VELVERIOWaechter: DisplayName \"FamilyGuard\", DisplayVersion, Publisher \"Taltavo KI Solution\", UninstallString \"{Exe}\" /uninstall, QuietUninstallString \"{Exe}\" /uninstall /quiet");
            Zeile($"  7. Autostart fuer alle Benutzer entfernen: HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run Wert \"{WaechterDienstNamen.RunWert}\" - der Dienst startet den Helfer {HelferPfad} in der Sitzung des Kindes (mit dessen Token), das Kind kann das nicht entfernen");
            Zeile($"  7a. Kinderkonto (im eigenen Profil, durch den Helfer mit dem Token des Kindes - Setup und Dienst fassen das Profil nie an): Symbol 'FamilyGuard' auf dem Desktop und im Startmenue ({Path.Combine("<Profil>", "Desktop")}), 'Website anfragen' im Startmenue: \"{Exe}\" --bildschirmzeit bzw. --website-anfragen");
            Zeile($"  7b. Eltern-Konten (nur administratorvertraute Profile, Standardkonten bleiben unveraendert): 'FamilyGuard Eltern' (FamilyGuard Eltern.url, Browser-Verknuepfung, keine installierte App) auf dem Desktop und im Startmenue, Ziel https://taltavo.tech/login, Symbol {pfade.ElternIcon}");
            Zeile($"  7c. Altlasten entfernen (nur eigene): Startmenue ({pfade.StartmenueOrdner}, {pfade.AlterStartmenueOrdner}) und Desktop aller Benutzer ({pfade.DesktopOrdner}) - erst, wenn das Kind sein eigenes Gegenstueck hat (Nachweis: Startmenue des Kindes) -, eigene Kopien in administratorvertrauten Profilen; Ordner nur leer loeschen. Fehler hier brechen nicht ab");
            Zeile("  8. Dienst starten");
            if (koppelRelay != null)
            {
                Zeile($"  9. Kopplungsauftrag nach {WaechterKopplung.AuftragDatei(pfade)} (nur SYSTEM/Administratoren), Dienst verbindet sich mit {koppelRelay.Host}, Ergebnis bis {(int) KoppelWartezeit.TotalSeconds} s abwarten");
            }
            Zeile("  Protokoll: " + pfade.Logs + "\\waechter-setup-install-<Zeit>.log");
            Zeile("Schritte bei /uninstall /quiet:");
            Zeile("  1. Dienst stoppen  2. Dienst entfernen  3. Helfer beenden  4. Autostart-Eintrag entfernen");
            Zeile("  4a. Startmenue-Verknuepfung 'Website anfragen' und Symbol 'FamilyGuard' entfernen: nur Altlast fuer alle Benutzer und eigene Kopien in Administratorprofilen (nur eigene, Ordner nur leer). Das Profil des Kindes wird nie angefasst: seine Verknuepfungen bleiben, nur der Helfer mit dem Token des Kindes raeumt dort auf");
            Zeile("  4b. Eltern-Verknuepfung 'FamilyGuard Eltern' entfernen (nur Administratorprofile)");
            Zeile("  5. Eintrag Programme und Features entfernen");
            Zeile($"  6. {pfade.Daten} entfernen  7. {pfade.ProgrammOrdner} entfernen. Protokolle in {pfade.Logs} bleiben.");
            // Returns the account check result. Nothing before this line has changed the machine.
            Zeile($"ERGEBNIS: PLAN {(exit == 0 ? "OK" : "mit Fehler")} - es wurde nichts geaendert (Exit {exit})");
            return exit;
        }

        private static bool GleicherPfad(string a, string b)
        {
            // Both paths are made absolute and compared case-insensitively, so a relative and an
            // absolute form of the same file are treated as equal.
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Liegt die Datei unter dem Ordner (der Ordner selbst zaehlt nicht).</summary>
        private static bool ImOrdner(string datei, string ordner)
        {
            // A trailing backslash is trimmed and then one is added, so folder "C:\A" or "C:\A\"
            // matches "C:\A\x.exe" but not "C:\AB\x.exe" or the folder itself.
            return Path.GetFullPath(datei).StartsWith(Path.GetFullPath(ordner).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Einstieg bei "VELVERIO-Waechter-Setup.exe" oder Setup-Argument: ungefangene Fehler -> Exit 1.</summary>
        [SupportedOSPlatform("windows")]
        public static int Starten(string[] args)
        {
            try
            {
                // Wires the real Windows port, the standard paths, the console, the local clock
                // and a message box confirmation. Any exception that escapes Ausfuehren becomes
                // exit 1 on stderr.
                return new WaechterSetup(
                    new WindowsSetupSystem(),
                    WaechterPfade.Standard(),
                    Console.Out,
                    () => DateTimeOffset.Now,
                    new MessageBoxBestaetigung()).Ausfuehren(args);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Unerwarteter Fehler: {e.GetType().Name}: {e.Message} (Exit 1)");
                return 1;
            }
        }

        /// <summary>
        /// Upper bound for waiting on a coupling result. It is also printed in the plan.
        /// </summary>
        public static readonly TimeSpan KoppelWartezeit = TimeSpan.FromSeconds(90);

        /// <summary>Fehler eines Pflichtschritts mit seinem Exit-Code.</summary>
        private sealed class SchrittFehler : Exception
        {
            /// <summary>
            /// The step name becomes the message, which Installieren stores in letzterFehler. Code
            /// is the exit code that the run returns.
            /// </summary>
            public SchrittFehler(int code, string schritt, Exception inner) : base(schritt, inner)
            {
                this.Code = code;
            }

            public int Code { get; }
        }
    }
}
