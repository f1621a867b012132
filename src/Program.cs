/*
 * Entry point that picks one mode from the command-line arguments and returns its exit code.
 * Checks run top to bottom and the first match wins. Most use args.Contains, which matches whole
 * arguments anywhere in the list; a few require an exact argument count or position. Without a
 * legacy switch the program runs KontenProduct. With one, only the --agent-, --setup and --once
 * paths remain, and --once prints a single status snapshot as JSON, returning 2 when anything is
 * red.
 */
using System.Text.Json;
using FenvaRix;

public class Program
{
    static async Task<int> Main(string[] args)
    {
        // Schranke zuerst – BEVOR Konfiguration geladen oder Audit geschrieben wird.
        // Die App läuft elevated (requireAdministrator): ein blockierter Kinderstart
        // darf schon beim Laden von cockpit.json keine Spuren hinterlassen.
        if (OperatingSystem.IsWindows())
            if (KinderkontoSchranke.Pruefen(args) is { } schrankenCode) return schrankenCode;
        if (OperatingSystem.IsWindows())
            if (ElternHinweisWindows.Pruefen(args) is { } hinweisCode) return hinweisCode;
        // These are exact single-argument forms only; with other arguments present they fall
        // through to later checks.
        if (args.Length == 1 && args[0] == "--version") { Console.WriteLine(WaechterDienstNamen.Version); return 0; }
        if (args.Length == 1 && args[0] == "--produkt-version") { Console.WriteLine(FenvaRix.ProduktInfo.Version); return 0; }
        if (args.Contains("--selftest-release"))
            return ReleaseTests.Ausfuehren();
        if (args.Contains("--selftest-auth"))
            return await CockpitAuthTests.Ausfuehren();
        if (args.Contains("--selftest-ampel"))
            return await AmpelTests.Ausfuehren();
        if (args.Contains("--selftest-betrieb"))
            return await BetriebTests.Ausfuehren();
        if (args.Contains("--selftest-daten"))
            return DatenTests.Ausfuehren();
        if (args.Contains("--selftest-log"))
            return await LogTests.Ausfuehren();
        if (args.Contains("--selftest-ui"))
            return await UiSicherheitTests.Ausfuehren();
        if (args.Contains("--selftest-schutzstatus"))
            return await SchutzstatusTests.Ausfuehren();
        if (OperatingSystem.IsWindows() && args.Contains("--schutzstatus-probe"))
            return SchutzProbeCli.Run(args);
        if (args.Contains("--selftest-telegram"))
            return await BenachrichtigungenTests.Ausfuehren();
        if (args.Contains("--selftest-dienstzugang"))
            return await DienstzugangTests.Ausfuehren(args);
        // The child window needs its switch as the first argument plus at least one more, and the
        // whole array is handed to KinderFensterHost.Run.
        if (OperatingSystem.IsWindows() && args.Length >= 2 && args[0] == "--kinderfenster")
            return KinderFensterHost.Run(args);
        if (OperatingSystem.IsWindows() && args.Length == 1 && args[0] == KinderEinstieg.Schalter)
            return KinderFensterHost.EinstiegStarten();
        if (OperatingSystem.IsWindows() && args.Length == 1 && args[0] == "--website-anfragen")
            return WebsiteEinstieg.Starten();
        if (OperatingSystem.IsWindows() && args.Contains("--selftest-update"))
            return await WaechterUpdateTests.Ausfuehren();
        // Signatur-Schlüssel und Offline-Paket (Veröffentlichung aus entpacktem Code).
        if (OperatingSystem.IsWindows() && (args.Contains("--update-schluessel-erzeugen")
            || args.Contains("--update-veroeffentlichen")))
            return UpdateWerkzeug.Run(args);
        if (OperatingSystem.IsWindows() && args.Contains("--selftest-dienst"))
            return await WaechterDienstTests.Ausfuehren();
        // Bildschirmzeit-Dateimodell (ohne Windows-Dienst).
        if (args.Contains("--selftest-screentime"))
            return args.Contains("--serve-ui")
                ? await VorschauOfflineTests.Serve(args)
                : ScreenTimeTests.Ausfuehren();
        if (args.Contains("--selftest-relay"))
            return await RelayTests.Ausfuehren(args);
        if (args.Contains("--selftest-website"))
            return await WebsiteTests.Ausfuehren(args);
        if (args.Contains("--selftest-cockpit"))
            return CockpitTests.Ausfuehren();
        if (args.Contains("--waechter-koppeln") || args.Contains("--waechter-entkoppeln"))
            return await RelayKopplungCli.Run(args);
        if (args.Contains("--relay-eltern-pruefen") || args.Contains("--relay-eltern-einrichten"))
            return await RelayElternCli.Run(args);
        if (args.Contains("--selftest-waechter"))
            return await WaechterTests.Ausfuehren();
        if (args.Contains("--selftest-browse-adguard"))
            // Strikt VOR --selftest-browse prüfen: dieses Token ist ein eigenständiger Selbsttest
            // (HTTP-Anlage + Kontrolle je Profil); Vorrang der ersteren Abfrage wäre sonst verwechselbar.
            return await BrowseAdGuardTests.Ausfuehren();
        if (args.Contains("--selftest-browse"))
            return await AskToBrowseTests.Ausfuehren();
        if (args.Contains("--waechter"))
            return await WaechterCli.Run(args);
        if (args.Contains("--vorschau"))
            return await VorschauHost.Run();
        if (args.Contains("--cockpit"))
            return await CockpitHost.Run(args);                // Cockpit am Server (Kestrel), mit Anmeldung
        if (args.Contains("--selftest-action1-lesen"))
            return await Action1LesenTests.Ausfuehren();
        if (args.Contains("--action1-pruefen"))
            return await Action1Pruefen.Run(args);
        if (args.Contains("--selftest-action1"))
            return await Action1ContractTests.Ausfuehren();
        if (args.Contains("--selftest-adguard"))
            return await AdGuardContractTests.Ausfuehren();
        if (args.Contains("--selftest-product"))
            return await KontenProductTests.Ausfuehren();
        if (args.Contains("--selftest-konten"))
            return args.Contains("--serve-ui")
                ? await KontenUiTests.Serve()
                : await KontenTests.Ausfuehren();
        if (args.Contains("--selftest-personen"))
            return args.Contains("--serve-ui")
                ? await PersonenTests.ServeUi()
                : await PersonenTests.Ausfuehren();
        if (args.Contains("--selftest-agent"))
            return await AgentTests.Ausfuehren();
        if (args.Contains("--selftest-dienste"))
            return await DienstSperrenTests.Ausfuehren();
        if (args.Contains("--selftest-adguard-w2"))
            return await AdGuardVerwaltungTests.Ausfuehren();
        // This matches only the bare --selftest argument, since Contains compares whole strings;
        // the more specific self-test switches are matched above.
        if (args.Contains("--selftest"))
            return await Selbsttest.Ausfuehren();

        // Der Idle-Waechter-Dienst laeuft als SYSTEM (Sitzung 0)
        // und kann keine Fenster anlegen. Die Benachrichtigung erscheint daher im
        // interaktiven Agenten in der Nutzersitzung, den der Dienst pro Abmeldung startet.
        if (OperatingSystem.IsWindows() && args.Contains("--waechter-dienst"))
            return await WaechterDienstHost.Run(args);
        if (OperatingSystem.IsWindows() && args.Contains("--waechter-helfer"))
            return await WaechterHelferHost.Run(args);
        if (OperatingSystem.IsWindows() && args.Contains("--waechter-erinnerung-probe"))
            return WaechterHelferHost.ErinnerungProbe();

        // Hinweis-/Etappen-Fenster aus dem Baustein.
        if (OperatingSystem.IsWindows() && WaechterSetup.IstSetupAufruf(args, Environment.ProcessPath))
            return WaechterSetup.Starten(args);

        // Legacy handling is forced by any of these exact switches or by any argument starting
        // with --agent-. Without one, every remaining combination, including no arguments at all,
        // goes to KontenProduct.Run.
        bool legacyErzwungen = args.Any(x => x is "--legacy" or "--test" or "--once"
            or "--setup" or "--selftest" || x.StartsWith("--agent-", StringComparison.Ordinal));
        if (!legacyErzwungen)
            return await KontenProduct.Run(args);
        // Account-mode switches mixed with legacy switches are rejected with exit code 1 before
        // any configuration is read.
        if (args.Any(x => x is "--konten" or "--owner-setup" or "--data-dir"))
        {
            Console.Error.WriteLine("Kontenmodus und Legacy-Befehle dürfen nicht gemischt werden.");
            return 1;
        }

        // cockpit.json is read from the application directory, with property names matched
        // case-insensitively and JSON comments skipped. A missing file or invalid JSON throws
        // here.
        var cfg = JsonSerializer.Deserialize<Konfig>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cockpit.json")),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip })!;

        // Agent commands are dispatched before the --setup and --once checks, so they run with the
        // loaded configuration whatever other switches are present.
        if (args.Any(x => x.StartsWith("--agent-", StringComparison.Ordinal)))
            return await AgentCli.Run(args, cfg);

        if (args.Contains("--setup"))
        {
            Console.WriteLine("FenvaRix – Einrichtung");
            Console.WriteLine("Den AdGuard-DNS-API-Schlüssel einfügen (Strg+V) und Enter drücken. Er wird nicht angezeigt.");
            var schluessel = Secrets.ReadHidden("API-Schlüssel: ");
            // A key shorter than 20 characters is refused with exit code 1, and nothing is stored.
            if (schluessel.Length < 20)
            {
                Console.WriteLine("Das sieht nicht nach einem API-Schlüssel aus. Abbruch.");
                return 1;
            }
            Secrets.Write("FenvaRix/AdGuardApiKey", schluessel);
            Console.WriteLine("Gespeichert im Windows-Anmeldeinformationsspeicher (nur für dieses Benutzerkonto).");
            return 0;
        }

        // --test swaps the live API and the DNS lookups for mocks below; it only takes effect
        // together with --once.
        bool testmodus = args.Contains("--test");

        // Ab Release 1.0 ist die ehemalige Konsolenausgabe des rohen Kind-Status ohne
        // Anmeldung gesperrt. Sie legte unauthentifizierte Inhalte in den Audit-Puffer.
        // Die authentifizierte Status-Antwort 'Status.Projektion' bereitet dasselbe Modell
        // vor; sie hat keine Systemzugaenge.
        if (!args.Contains("--once"))
        {
            // Any legacy call without --once, such as --legacy or --test alone, ends here with
            // exit code 4.
            Console.Error.WriteLine("Das bisherige Cockpit ohne Anmeldung (--legacy/--test) ist ab Release 1.0 abgeschaltet. Bitte \"--cockpit\" verwenden (mit Anmeldung).");
            return 4;
        }

        // This client, with its 20-second timeout, is used only for the DNS-over-HTTPS lookups;
        // the live API adapter gets its own client with the same timeout.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        IAdGuardLesen api;
        Func<string, string, CancellationToken, Task<Doh.Antwort>> doh;
        if (testmodus)
        {
            api = new AdGuardMock(cfg.AdGuard.KinderServerId);
            // The mock resolver ignores the endpoint and the cancellation token and answers from
            // the loaded configuration.
            doh = (_, name, _) => Task.FromResult(Selbsttest.MockDoh(cfg, name));
        }
        else
        {
            var schluessel = Secrets.AdGuardSchluessel(false);
            // Without a stored key the run stops with exit code 1 and a hint to run --setup first.
            if (string.IsNullOrWhiteSpace(schluessel))
            {
                Console.WriteLine("Kein API-Schlüssel gespeichert. Bitte zuerst:  FenvaRix.exe --setup");
                return 1;
            }
            api = new AdGuardApi(new HttpClient { Timeout = TimeSpan.FromSeconds(20) }, cfg.AdGuard.ApiBase, cfg.AdGuard.KinderServerId, schluessel);
            var dohClient = new Doh(http);
            doh = (ep, name, ct) => dohClient.QueryA(ep, name, ct);
        }

        var dienst = new StatusDienst(cfg, api, doh, testmodus);
        // CancellationToken.None means the snapshot cannot be cancelled from here.
        var status = await dienst.Ermitteln(CancellationToken.None);

        Console.WriteLine(JsonSerializer.Serialize(status, CockpitJson.Default.CockpitStatus));
        // Exit code 2 means at least one child's overall light or the server light is red; for
        // example, one red child among green ones still gives 2. Otherwise the result is 0.
        return status.Kinder.Any(x => x.Gesamt == Ampel.Rot) || status.Server.Ampel == Ampel.Rot ? 2 : 0;
    }
}
