/*
 * Integration tests for the website-approval channel. MitRelay starts a local relay process on a
 * free loopback port and creates a test family through its admin API. KanalKette then pairs a
 * simulated child device, sends website requests through the watcher and channel, and answers them
 * as the parent with payloads built by AppEntscheidung. After each Zyklus it checks what the child
 * sees. Dauerhaft tests the permanent-rule writer against a simulated provider, and the fake
 * system, display and channel classes let the watcher run without real processes or UI.
 */
using System;using System.Collections.Generic;using System.Globalization;using System.IO;using System.Linq;using System.Net;using System.Net.Http;using System.Net.Http.Headers;using System.Net.Sockets;using System.Security.Cryptography;using System.Text;using System.Text.Json;using System.Text.Json.Nodes;using System.Threading;using System.Threading.Tasks;

namespace FenvaRix;

/// <summary>
/// Website-Freigabe-Kanal gegen einen LOKALEN Relay-Prozess auf
/// dynamischem Loopback-Port.
/// </summary>
public static partial class WebsiteTests
{
    /// <summary>
    /// Polls f until it returns true or the deadline passes (20 s by default), sleeping 600 ms
    /// between tries. The listed exception types count as "not ready yet" and are swallowed, while
    /// any other exception propagates. The deadline is checked only after an attempt, so f runs at
    /// least once even with ms = 0.
    /// </summary>
    static async Task<bool> Bis(Func<Task<bool>> f, int ms = 20000)
    {
        DateTime ende = DateTime.UtcNow.AddMilliseconds(ms);
        while (true)
        {
            try { if (await f()) return true; }
            catch (Exception e) when (e is HttpRequestException or RelayException or JsonException or InvalidOperationException) { }
            if (DateTime.UtcNow > ende) return false;
            await Task.Delay(600);
        }
    }

    /// <summary>
    /// Binding to port 0 makes the OS pick a free loopback port. The port is read back and the
    /// listener is stopped again, so only the number is returned.
    /// </summary>
    static int FreierPort() { TcpListener l = new(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

    internal static string? Arg(string[] a, string name)
    {
        // Returns the element after the first occurrence of name. Returns null if the flag is
        // absent or is the last argument, e.g. ["--dotnet"] yields null and ["--dotnet","x"]
        // yields "x".
        int i = Array.IndexOf(a, name);
        return i < 0 || i + 1 >= a.Length ? null : a[i + 1];
    }

    /// <summary>
    /// Builds an anonymous object shaped like a parent decision payload. "nein" produces a Denied
    /// decision, and any other option is an approval whose duration is that option string. The
    /// domain argument lets a test send a domain other than the requested one.
    /// </summary>
    internal static object AppEntscheidung(WebsiteAnfrageInhalt w, string option, DateTimeOffset jetzt, string? domain = null)
    {
        // Formats in UTC with milliseconds and a trailing Z, using the invariant culture so the
        // separators never depend on the machine locale.
        static string iso(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        // The decision time is the later of now and createdAt + 1 s, truncated to whole seconds.
        // For example, createdAt 10:00:00.500 and now 10:00:01.200 give max = 10:00:01.500, which
        // truncates to 10:00:01.000. That is still later than createdAt, because truncation drops
        // less than the added second.
        long ms = Math.Max(jetzt.ToUnixTimeMilliseconds(), w.CreatedAt.ToUnixTimeMilliseconds() + 1000L) / 1000L * 1000L;
        DateTimeOffset entschieden = DateTimeOffset.FromUnixTimeMilliseconds(ms);
        // A denial carries no duration, expiry, grant id or fulfillment, so those fields are
        // explicitly null-typed to keep their keys in the JSON.
        if (option == "nein")
            return new
            {
                format = WebsiteVertrag.Format, formatVersion = 1, anfrageId = w.LocalId, kindId = w.KindId, domain = domain ?? w.Domain,
                entschiedenAm = iso(entschieden), von = "Eltern", status = "Denied",
                dauer = (string?)null, bis = (string?)null, freigabeId = (string?)null, umsetzung = (string?)null
            };
        // Only "1tag" gets an expiry, 24 hours after the decision time. The grant id is 16 random
        // bytes in lowercase hex (32 characters), the same shape as the ids used in Dauerhaft.
        return new
        {
            format = WebsiteVertrag.Format, formatVersion = 1, anfrageId = w.LocalId, kindId = w.KindId, domain = domain ?? w.Domain,
            entschiedenAm = iso(entschieden), von = "Eltern", status = "Approved",
            dauer = option, bis = option == "1tag" ? iso(entschieden.AddHours(24)) : null,
            freigabeId = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)), umsetzung = "eltern-pc"
        };
    }

    /// <summary>
    /// The relay receives only the SHA-256 hex hash of a random admin token, while the token itself
    /// is kept here as the bearer credential for creating the family. Port 0 asks the relay to
    /// choose its own port.
    /// </summary>
    internal static async Task<TestRelay> RelayStarten(string dotnet, string dll, string root, StringBuilder log)
    {
        string admin = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        string passwort = "Pw-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));
        string adminHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(admin)));
        RelayTests.LokalerRelay relay = await RelayTests.LokalerRelay.Starten(dotnet, dll, Path.Combine(root, "relay-daten"), adminHash, 0, log);
        using HttpClient adm = new() { BaseAddress = relay.Basis };
        adm.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", admin);
        HttpResponseMessage r = await adm.PostAsync("api/v1/admin/families",
            new StringContent(JsonSerializer.Serialize(new { name = "Website-Test", password = passwort }), Encoding.UTF8, "application/json"));
        // The HTTP status is not inspected. If the response has no familyId, GetProperty throws,
        // and the whole run stops here.
        string familie = JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.GetProperty("familyId").GetString()!;
        return new TestRelay(relay, relay.Basis, familie, passwort);
    }

    static async Task MitRelay(string[] args)
    {
        // With --ohne-relay, all relay-based checks are skipped and only a notice is printed.
        if (args.Contains("--ohne-relay"))
        {
            Console.WriteLine("AUS  echter Relay (--ohne-relay)");
            return;
        }
        string? dll = Arg(args, "--relay-dll") ?? Environment.GetEnvironmentVariable("VV_RELAY_DLL");
        // A missing or nonexistent DLL is recorded as a failed check instead of throwing, so the
        // other test groups still run.
        if (dll is null || !File.Exists(dll))
        {
            Check("Relay-DLL vorhanden (--relay-dll): " + (dll ?? "nicht angegeben"), false);
            return;
        }
        string lokal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "hermes", "tools", "dotnet-10.0.403", "dotnet.exe");
        // Resolution order: the --dotnet flag, then DOTNET_EXE, then a locally installed SDK if
        // that file exists, otherwise "dotnet" from PATH.
        string dotnet = Arg(args, "--dotnet") ?? Environment.GetEnvironmentVariable("DOTNET_EXE") ?? (File.Exists(lokal) ? lokal : "dotnet");
        string root = Ordner("relay");
        Directory.CreateDirectory(root);
        StringBuilder log = new();
        TestRelay tr = await RelayStarten(dotnet, dll, root, log);
        // await using disposes the relay process when this method ends, including when one of the
        // chains throws.
        await using RelayTests.LokalerRelay relay = tr.Prozess;
        // Confirms a loopback base address, a port other than two fixed ones, and a family id that
        // IstId accepts with prefix 'f'.
        Check($"Relay: lokaler Relay läuft auf dynamischem Loopback-Port ({tr.Basis.Port}), Testfamilie angelegt",
            tr.Basis.IsLoopback && tr.Basis.Port is not (5077 or 5078) && RelayEndpoint.IstId(tr.Familie, 'f'));
        // Both chains share the same relay and family, and KanalKette runs first.
        await KanalKette(tr, root);
        await VolleKette(tr, root);
        // Scans the captured relay output for the two token prefixes and the family password.
        Check("Relay-Log ohne Tokens/Passwort", !log.ToString().Contains("vdt_") && !log.ToString().Contains("vpt_") && !log.ToString().Contains(tr.Passwort));
    }

    /// <summary>
    /// Pairs one simulated device: the parent creates a pairing code and the device redeems it. The
    /// device token lands in the in-memory store tok, which the channel later reads. Each device
    /// gets its own random six-character data folder, so devices never share channel or watcher
    /// state.
    /// </summary>
    internal static async Task<TestGeraet> GeraetKoppeln(TestRelay tr, RelayElternClient eltern, string root, string name, string kind)
    {
        RelayKopplungscode code = await eltern.KopplungscodeErzeugen(name);
        string daten = Path.Combine(root, "geraet-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        SpeicherGeraeteToken tok = new();
        RelayPolicyChannel.KopplungErgebnis koppel = await RelayPolicyChannel.Koppeln(tr.Basis, daten, code.Code, name, tok);
        FakeKanalLog log = new();
        // The zero interval and the log.Add callback let tests drive cycles by hand and inspect
        // log lines. The ! assumes Oeffnen finds the pairing written just before.
        RelayPolicyChannel kanal = RelayPolicyChannel.Oeffnen(new RelayKanalOptionen(tr.Basis, daten, kind, 0, null, null, null, log.Add, null, null, TimeSpan.Zero), tok)!;
        FakeSystem sys = new() { Jetzt = DateTimeOffset.UtcNow };
        // The watcher runs on the fake system and the silent display, and keeps its state under
        // the device folder.
        Waechter w = new(sys, kanal, new StilleAnzeige(), new WaechterStore(Path.Combine(daten, "zustand")), new WaechterOptionen(false, null, kind));
        return new TestGeraet(koppel.DeviceId, kanal, w, sys, log, daten, tok);
    }

    internal static async Task Zyklus(TestGeraet g)
    {
        // Wall time follows the real clock because the relay stamps with real time. The monotonic
        // clock is pushed one second so the watcher sees time passing.
        g.Sys.Jetzt = DateTimeOffset.UtcNow; g.Sys.Mono += TimeSpan.FromSeconds(1);
        g.Waechter.Tick();
        await g.Kanal.EinZyklusAsync();             // schicken + holen
        await g.Kanal.EinZyklusAsync();             // bestätigen
        // This second Tick lets the watcher apply whatever the two channel cycles fetched, so
        // callers can check the child's view right after Zyklus returns.
        g.Waechter.Tick();
    }

    static async Task KanalKette(TestRelay tr, string root)
    {
        CancellationToken ct = CancellationToken.None;
        using RelayElternClient eltern = new(tr.Basis);
        await eltern.Anmelden(tr.Familie, tr.Passwort, "Website-Test", ct);
        TestGeraet g = await GeraetKoppeln(tr, eltern, root, "Mikas PC", "mika");
        await using RelayPolicyChannel kanal = g.Kanal;

        await Zyklus(g);
        // Uppercase host, www prefix and path are deliberate. The check below expects the relay to
        // receive the bare lowercase "example.org".
        WebsiteAnsicht a = g.Waechter.WebsiteAnfragen("https://www.Example.org/seite", "Referat");
        await Zyklus(g);
        List<RelayAnfrage> offen = (await eltern.Anfragen("pending", ct)).Where(x => x.Type == "website").ToList();
        // Exactly one pending website request is expected. Otherwise inhalt stays null and the
        // following checks fail.
        WebsiteAnfrageInhalt? inhalt = offen.Count == 1 ? WebsiteVertrag.AnfrageLesen(offen[0].Payload) : null;
        Check("Kanal: Wächter sendet type website {localId, kindId, domain, note, createdAt} (Domain normalisiert)",
            inhalt is not null && inhalt.KindId == "mika" && inhalt.Domain == "example.org" && inhalt.Note == "Referat"
            && inhalt.LocalId == a.Id && offen[0].DeviceId == g.DeviceId);
        // "wartet" requires the relay to have accepted the request, not merely the watcher having
        // queued it.
        Check("Kanal: Kind sieht 'wartet' (vom Relay angenommen)", Ansicht(g.Waechter, a.Id)?.Zustand == "wartet");

        // Re-reports the same LocalId. The "all" query below also counts decided entries, so a
        // second relay entry would show up even after a decision.
        g.Kanal.MeldeWebsiteAnfrage(new WebsiteAnfrageInhalt(a.Id, "mika", "example.org", "Referat", inhalt?.CreatedAt ?? default));
        await Zyklus(g);
        Check("Kanal: dieselbe Anfrage erneut gemeldet -> kein zweiter Relay-Eintrag",
            (await eltern.Anfragen("all", ct)).Count(x => x.Type == "website") == 1);
        // Every later step needs the parsed payload to build decisions.
        if (inhalt is null) return;

        await eltern.EntscheidenRoh(offen[0].RequestId, "approved", AppEntscheidung(inhalt, "dauerhaft", DateTimeOffset.UtcNow), ct);
        await Zyklus(g);
        WebsiteAnsicht? l = Ansicht(g.Waechter, a.Id);
        // An approval alone must not unlock the site; it stays "erlaubt-wartet" until a
        // fulfillment report arrives.
        Check("Kanal: Genehmigung (dauerhaft) kommt an -> 'erlaubt-wartet' (noch gesperrt)",
            l is not null && l.Zustand == "erlaubt-wartet" && l.Dauer == "dauerhaft");
        await eltern.Umsetzung(offen[0].RequestId, "applied", null, ct);
        await Zyklus(g);
        Check("Kanal: fulfillment applied über GET device/requests/{id} -> 'freigeschaltet'", Ansicht(g.Waechter, a.Id)?.Zustand == "freigeschaltet");

        WebsiteAnsicht b = g.Waechter.WebsiteAnfragen("spiele.example", null);
        await Zyklus(g);
        // Single throws unless exactly one pending request carries this LocalId, which ties each
        // relay entry to its watcher request.
        RelayAnfrage rb = (await eltern.Anfragen("pending", ct)).Single(x => WebsiteVertrag.AnfrageLesen(x.Payload)?.LocalId == b.Id);
        await eltern.EntscheidenRoh(rb.RequestId, "denied", AppEntscheidung(WebsiteVertrag.AnfrageLesen(rb.Payload)!, "nein", DateTimeOffset.UtcNow), ct);
        await Zyklus(g);
        Check("Kanal: Ablehnung -> Kind sieht 'abgelehnt'", Ansicht(g.Waechter, b.Id)?.Zustand == "abgelehnt");

        WebsiteAnsicht c = g.Waechter.WebsiteAnfragen("schule.example", null);
        await Zyklus(g);
        RelayAnfrage rc = (await eltern.Anfragen("pending", ct)).Single(x => WebsiteVertrag.AnfrageLesen(x.Payload)?.LocalId == c.Id);
        // The decision names a different domain than the request. The channel must drop it and log
        // a line containing "relay-website-ignoriert" and "Domain".
        await eltern.EntscheidenRoh(rc.RequestId, "approved", AppEntscheidung(WebsiteVertrag.AnfrageLesen(rc.Payload)!, "dauerhaft", DateTimeOffset.UtcNow, "boese.example"), ct);
        await Zyklus(g);
        Check("Kanal: Entscheidung mit anderer Domain verworfen (Kind bleibt 'wartet', Protokoll nennt Grund)",
            Ansicht(g.Waechter, c.Id)?.Zustand == "wartet" && g.Log.Zeilen.Any(z => z.Contains("relay-website-ignoriert") && z.Contains("Domain")));

        WebsiteAnsicht d = g.Waechter.WebsiteAnfragen("lexikon.example", null);
        await Zyklus(g);
        RelayAnfrage rd = (await eltern.Anfragen("pending", ct)).Single(x => WebsiteVertrag.AnfrageLesen(x.Payload)?.LocalId == d.Id);
        await eltern.EntscheidenRoh(rd.RequestId, "approved", AppEntscheidung(WebsiteVertrag.AnfrageLesen(rd.Payload)!, "1tag", DateTimeOffset.UtcNow), ct);
        // The failure report carries a reason, which the child's view must expose in Detail.
        await eltern.Umsetzung(rd.RequestId, "failed", "AdGuard nicht erreichbar – nichts geändert", ct);
        await Zyklus(g);
        WebsiteAnsicht? h = Ansicht(g.Waechter, d.Id);
        Check("Kanal: fulfillment failed -> 'fehlgeschlagen' mit Grund", h is not null && h.Zustand == "fehlgeschlagen" && h.Detail.Contains("AdGuard"));
        // Waits over a second so the applied report is clearly newer than the failed one. The
        // check then expects the newer report to win.
        await Task.Delay(1100);
        await eltern.Umsetzung(rd.RequestId, "applied", null, ct);
        await Zyklus(g);
        l = Ansicht(g.Waechter, d.Id);
        Check("Kanal: spätere Meldung applied ersetzt failed -> 'freigeschaltet' (1 Tag, mit Ablauf)",
            l is not null && l.Zustand == "freigeschaltet" && l.Dauer == "1tag" && l.Bis.HasValue);

        // Closes the channel explicitly, then reopens from the same folder and token store to
        // simulate a restart.
        await g.Kanal.DisposeAsync();
        await using RelayPolicyChannel neu = RelayPolicyChannel.Oeffnen(new RelayKanalOptionen(tr.Basis, g.Daten, "mika", 0, null, null, null, null, null, null, TimeSpan.Zero), g.Token)!;
        // Two applied entries are expected: example.org and the later-fixed one-day request. The
        // persisted file must hold no device token.
        Check("Kanal: Website-Stand übersteht Neustart (relay-kanal.json, ohne Token)",
            neu.HoleWebsiteRueckmeldungen().Count(x => x.Umsetzung == "applied") == 2 && !File.ReadAllText(neu.Datei).Contains("vdt_"));
    }

    static async Task Dauerhaft()
    {
        using Umgebung u = new();
        BrowseDauerhaft w = new(u.Api, u.Audit);
        bool auditVorPut = false;
        // The provider calls this hook at PUT time. It records whether a "-vorher.json" snapshot
        // already exists in the audit folder, proving the snapshot precedes the write.
        u.Provider.AuditVorPut = () => auditVorPut = Directory.Exists(u.Audit) && Directory.GetFiles(u.Audit).Any(f => f.EndsWith("-vorher.json"));
        const string id = "0123456789abcdef0123456789abcdef";
        const string id2 = "fedcba9876543210fedcba9876543210";

        // Each call passes the revision of the current settings plus the confirmation flag. Writes
        // counts the PUTs the provider has received.
        WebsiteErgebnis? a = await w.Freigeben(id, "example.org", DienstSperren.Revision(u.Provider.Settings), true);
        // The payload must contain exactly one top-level key with exactly one nested key, i.e.
        // only the rules list is sent.
        Check("Dauerhaft-Schreiber: Snapshot vor PUT, nur user_rules_settings.rules gesendet, Readback verifiziert",
            (a is not null && a.Verifiziert && a.Geaendert) & auditVorPut
            && u.Provider.Payload.AsObject().Count == 1 && u.Provider.Payload["user_rules_settings"]!.AsObject().Count == 1);
        WebsiteErgebnis? b = await w.Freigeben(id, "example.org", DienstSperren.Revision(u.Provider.Settings), true);
        Check("Dauerhaft-Schreiber: gleiche Freigabe-ID erneut -> No-op ohne PUT", b is not null && b.Verifiziert && !b.Geaendert && u.Provider.Writes == 1);
        Check("Dauerhaft-Schreiber: gleiche ID mit anderer Domain -> 409",
            await FehlerCode(() => w.Freigeben(id, "andere.example", DienstSperren.Revision(u.Provider.Settings), true)) == 409 && u.Provider.Writes == 1);
        // A revision that doesn't match the current settings must be rejected before any PUT.
        Check("Dauerhaft-Schreiber: veraltete Revision -> 409, kein PUT",
            await FehlerCode(() => w.Freigeben(id2, "b.example", new string('0', 64), true)) == 409 && u.Provider.Writes == 1);
        // Missing confirmation, a www-prefixed domain and a non-hex id are each rejected with 400,
        // and the write count stays at 1.
        Check("Dauerhaft-Schreiber: ohne Bestätigung / ungültige Domain / ungültige ID -> 400",
            await FehlerCode(() => w.Freigeben(id2, "b.example", DienstSperren.Revision(u.Provider.Settings), false)) == 400
            && await FehlerCode(() => w.Freigeben(id2, "www.b.example", DienstSperren.Revision(u.Provider.Settings), true)) == 400
            && await FehlerCode(() => w.Freigeben("XYZ", "b.example", DienstSperren.Revision(u.Provider.Settings), true)) == 400
            && u.Provider.Writes == 1);
        Check("Dauerhaft-Schreiber: Sperren mit falscher Domain -> 409, nichts entfernt",
            await FehlerCode(() => w.Sperren(id, "andere.example", DienstSperren.Revision(u.Provider.Settings), true)) == 409
            && BrowseDauerhaft.Liste(u.Provider.Settings).Count == 1);

        // In this mode the provider accepts the PUT but its readback shows no change. Writes
        // reaching exactly 2 proves one PUT and no retry.
        u.Provider.Mode = "no-apply";
        Check("Dauerhaft-Schreiber: PUT angenommen, aber Readback ohne Änderung -> 502 (ungewiss), kein Retry",
            await FehlerCode(() => w.Freigeben(id2, "b.example", DienstSperren.Revision(u.Provider.Settings), true)) == 502 && u.Provider.Writes == 2);
        u.Provider.Mode = "";

        JsonArray rules = u.Provider.Settings["user_rules_settings"]!["rules"]!.AsArray();
        // Appends a damaged copy of the writer's own marker and keeps rules_count consistent with
        // the array. The writer must then refuse with 502 and write nothing.
        rules.Add("! VELVERIO-BROWSE-DAUERHAFT v1 kaputt");
        u.Provider.Settings["user_rules_settings"]!["rules_count"] = rules.Count;
        int vorher = u.Provider.Writes;
        Check("Dauerhaft-Schreiber: beschädigter eigener Marker -> keine Änderung",
            await FehlerCode(() => w.Freigeben("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", "c.example", DienstSperren.Revision(u.Provider.Settings), true)) == 502
            && u.Provider.Writes == vorher);
        // The one-day parser treats lines with that prefix as its own, so the permanent marker
        // must not share it.
        Check("Dauerhaft-Marker kollidiert nicht mit dem 1-Tag-Parser (Ablauf liest ihn als fremd)",
            !BrowseDauerhaft.Marker.StartsWith("! VELVERIO-BROWSE v1 ", StringComparison.Ordinal));
    }

    /// <summary>
    /// Maps success to 200 and DienstFehler to its status code. Any other exception propagates to
    /// the caller.
    /// </summary>
    internal static async Task<int> FehlerCode(Func<Task> f)
    {
        try { await f(); return 200; }
        catch (DienstFehler e) { return e.StatusCode; }
    }

    internal sealed class FakeSystem : IWaechterSystem
    {
        public DateTimeOffset Jetzt = T0;
        public TimeSpan Mono = TimeSpan.FromHours(1);
        public DateTimeOffset WallNow => Jetzt;
        public TimeSpan Monotonic => Mono;
        public int OwnSessionId => 2;
        public int OwnPid => 4242;
        public WaechterProzess? Foreground() => null;
        public TimeSpan Idle() => TimeSpan.Zero;
        public bool SessionLocked() => false;
        public IReadOnlyList<WaechterProzess> Processes() => Array.Empty<WaechterProzess>();
        public bool Kill(int pid, string expectedName) => false;
        public void Weiter(TimeSpan d) { Jetzt += d; Mono += d; }
    }

    /// <summary>
    /// Swallows warnings and block pages so the watcher can run headless.
    /// </summary>
    internal sealed class StilleAnzeige : IWaechterAnzeige
    {
        public void Warnung(UsageWarning warnung, string app, long restSekunden) { }
        public void Sperrseite(string app, BlockReason grund) { }
    }

    /// <summary>
    /// In-memory channel with no policy or screen-time data. It records website requests and
    /// returns whatever replies a test puts into Rueck.
    /// </summary>
    internal sealed class FakeKanal : IPolicyChannel, IWebsiteKanal
    {
        public readonly List<WebsiteAnfrageInhalt> Gemeldet = new();
        public readonly List<WebsiteRueckmeldung> Rueck = new();
        public PolicyEnvelope? HoleRegel() => null;
        public IReadOnlyList<ScreenTimeGrant> HoleFreigaben() => Array.Empty<ScreenTimeGrant>();
        public IReadOnlyList<AnfrageEntscheidung> HoleEntscheidungen() => Array.Empty<AnfrageEntscheidung>();
        public void BestaetigeRegel(int version) { }
        public void MeldeNutzung(DateOnly tag, long sekunden) { }
        public void MeldeAnfrage(ScreenTimeRequest anfrage) { }
        public void MeldeWebsiteAnfrage(WebsiteAnfrageInhalt anfrage)
        {
            // Ignores repeats of a LocalId, mirroring the deduplication that KanalKette expects
            // from the relay.
            if (!Gemeldet.Any(x => x.LocalId == anfrage.LocalId)) Gemeldet.Add(anfrage);
        }
        /// <summary>
        /// Returns a copy, so a caller iterating it is unaffected by later changes to Rueck.
        /// </summary>
        public IReadOnlyList<WebsiteRueckmeldung> HoleWebsiteRueckmeldungen() => Rueck.ToList();
    }

    internal sealed partial record TestRelay(RelayTests.LokalerRelay Prozess, Uri Basis, string Familie, string Passwort);
}
