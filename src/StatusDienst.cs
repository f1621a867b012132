/*
 * Builds a read-only protection status for the cockpit from AdGuard, DoH filter tests and the
 * relay. Ermitteln first prepares the parent entries, then reads the child server and its device
 * list, fetches the relay device list once, and runs KindPruefen for each child. KindPruefen
 * collects checks (server copy, endpoint filter tests, relay heartbeat, protection report, DNS
 * log, today's blocks, optional update criterion) and reduces them with AmpelRegel.Gesamt. Most
 * failures become grey checks whose error code and exception detail go to the optional log
 * callback. A failure is rethrown only when it is a cancellation that the token actually
 * requested.
 */
namespace FenvaRix;

/// <summary>
/// Ermittelt den Schutzstatus der Kinder- und Eltern-Geräte aus AdGuard, DoH-Filtertests
/// und dem Relay-Stand der Wächter. Schreiben: nichts.
/// </summary>
public sealed class StatusDienst
{
    private Konfig _konfig;
    private IAdGuardLesen _adGuard;
    /// <summary>
    /// Receives the DoH endpoint URL and the domain to resolve; the returned answer's RCode and Ips
    /// decide each filter test.
    /// </summary>
    private Func<string, string, CancellationToken, Task<Doh.Antwort>> _dohAbfrage;
    private bool _testmodus;
    /// <summary>
    /// Null means no relay is attached. Lebenszeichen then reports grey and the protection report
    /// gets the "not attached" text.
    /// </summary>
    private Func<CancellationToken, Task<IReadOnlyList<RelayGeraet>>>? _relayGeraete;
    /// <summary>
    /// Optional sink taking a category and a message; Fehler writes full exception details here.
    /// </summary>
    private Action<string, string>? _protokoll;
    /// <summary>
    /// Optional extra check that is appended to each child's list just before the overall light is
    /// computed.
    /// </summary>
    private Func<KindKonfig, Pruefung>? _updatesKriterium;

    /// <summary>
    /// Only stores the arguments. Nothing is validated or called here.
    /// </summary>
    public StatusDienst(Konfig k, IAdGuardLesen ag, Func<string, string, CancellationToken, Task<Doh.Antwort>> dohAbfrage, bool testmodus = false, Func<CancellationToken, Task<IReadOnlyList<RelayGeraet>>>? relayGeraete = null, Action<string, string>? protokoll = null, Func<KindKonfig, Pruefung>? updates = null) { _konfig = k; _adGuard = ag; _dohAbfrage = dohAbfrage; _testmodus = testmodus; _relayGeraete = relayGeraete; _protokoll = protokoll; _updatesKriterium = updates; }

    /// <summary>
    /// Parents are built before AdGuard is contacted, so every early return below still carries
    /// them.
    /// </summary>
    public async Task<CockpitStatus> Ermitteln(CancellationToken ct = default)
    {
        var hinweise = new List<string> { "Grün setzt Kinderserver-Schutz, bestandenen Filtertest, ein frisches Wächter-Lebenszeichen und einen frischen Schutzbericht des Kinder-PCs (AppLocker, Konto, AdGuard-Dienst, Defender, Firewall; höchstens 45 Min. alt) voraus; eine DNS-Anfrage allein ist kein Nachweis." };
        // Eltern-/Admin-Geräte bekommen einen AdGuard-Abgleich als Elternsicht,
        // ohne Kinderschutz zu verlangen, und werden nicht als Kindergerät bewertet.
        var eltern = _konfig.Eltern.Select(e => new KindStatus(e.Name, Ampel.Grau,
            "Eltern/Admin – Gerätestatus noch nicht geprüft", new List<Pruefung>
        {
            new Pruefung("AdGuard-Zuordnung", Ampel.Grau,
                $"Vorgesehen: {e.ServerName}. Nicht als Kindergerät bewertet.", false)
                 }, null, null)).ToList();
        // Runs only if the reader also implements the parent interface. It replaces each
        // placeholder by index, so eltern must stay in the same order as _konfig.Eltern.
        // Exceptions from these calls are not caught here.
        if (_adGuard is IAdGuardElternLesen elternApi)
            for (int i = 0; i < _konfig.Eltern.Count; i++)
                eltern[i] = await elternApi.ElternGeraet(_konfig.Eltern[i], ct);
        Pruefung server;
        List<Geraet> geraete;
        try
        {
            // A missing server returns a red server check with an empty child list, so no child is
            // evaluated.
            var s = await _adGuard.KinderServer(ct);
            if (s == null) return new CockpitStatus(DateTimeOffset.Now, _testmodus, new Pruefung("Kinderserver", Ampel.Rot, "Server nicht gefunden", false), new List<KindStatus>(), hinweise,
                eltern);
            // All five settings must be on. A single false makes the check red, and that red
            // reaches every child through the mandatory copy in KindPruefen.
            bool ok = s.Schutz && s.Kindersicherung && s.Erwachsene && s.SafeSearch && s.YouTube;
            server = new Pruefung($"Server „{s.Name}“", ok ? Ampel.Gruen : Ampel.Rot,
                ok ? $"Kinderschutz eingeschaltet ({s.Geraete} Gerät(e))" : "Kinderschutz-Einstellung unvollständig – AdGuard-Dashboard prüfen", false);
            // The device list is read inside the same try, so its failure also ends in the grey
            // AG-01 result.
            geraete = await _adGuard.Geraete(ct);
        }
        catch (Exception ex)
        {
            // This catch has no filter, so any exception here, cancellation included, ends as this
            // grey AdGuard status without children.
            return new CockpitStatus(DateTimeOffset.Now, _testmodus, new Pruefung("AdGuard", Ampel.Grau,
                Fehler("AG-01", "Keine Verbindung zu AdGuard", ex), false), new List<KindStatus>(), hinweise,
                eltern);
        }
        // Relay-Stand einmal holen und für jedes Kind denselben Wert verwenden.
        var relayStand = default((IReadOnlyList<RelayGeraet>? Geraete, bool Fehler));
        if (_relayGeraete != null)
        {
            // On failure Fehler is set to true, and Lebenszeichen turns that into a grey, unknown
            // heartbeat. If no relay is configured, the default (null, false) is kept.
            try { relayStand = (await _relayGeraete(ct), false); }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            { relayStand = (null, true); } // Status-Abruf fehlgeschlagen: keine falsche Sicherheit
        }
        var kinder = new List<KindStatus>();
        // Children are checked one after another with the same device list, server check and relay
        // snapshot.
        foreach (var kind in _konfig.Kinder) kinder.Add(await KindPruefen(kind, geraete, server, relayStand, ct));
        return new CockpitStatus(DateTimeOffset.Now, _testmodus, server, kinder, hinweise,
            eltern);
    }

    /// <summary>Stabiler Code plus Detail im Cockpit-Protokoll.</summary>
    private string Fehler(string code, string text, Exception e)
    { _protokoll?.Invoke("status", $"[{code}] {text}: {e.GetType().Name}: {e.Message}");
      // The caller only sees text and code. The exception type and message appear only in the log.
      return $"{text} (Fehlercode {code}, Details im Cockpit-Log)."; }

    private async Task<KindStatus> KindPruefen(KindKonfig kind, List<Geraet> geraete, Pruefung server,
        (IReadOnlyList<RelayGeraet>? Geraete, bool Fehler) relay, CancellationToken ct)
    {
        // Matched case-insensitively by name. If several devices share the name, the first one in
        // the list wins.
        var g = geraete.FirstOrDefault(x => string.Equals(x.Name, kind.AdGuardGeraet, StringComparison.OrdinalIgnoreCase));
        // Ohne bestätigtes AdGuard-Gerät darf NICHT Grün gezeigt werden,
        // nur weil am Wächter irgendetwas online ist. Erst grau „noch nicht
        // eingerichtet".
        if (g == null) return new KindStatus(kind.Name, Ampel.Grau,
            $"Noch nicht eingerichtet (kein Gerät „{kind.AdGuardGeraet}“ am Kinderserver)",
            new List<Pruefung>(), null, null);
        // Marking the copy mandatory means a red server makes the child red. A green server alone
        // is not enough for green.
        var p = new List<Pruefung> { server with { Titel = "Kinderserver-Schutz", Pflicht = true } };
        var fehler = new List<string>(); int tests = 0;
        // The endpoint is derived from the matched device's Id, so the tests exercise that
        // device's cloud filter, not the PC's real route.
        var ep = $"https://d.adguard-dns.com/dns-query/{g.Id}";
        // Shares tests and fehler with the enclosing method. Every attempt counts, including ones
        // that throw.
        async Task DohTest(TestDomain t, string art)
        {
            tests++;
            try
            {
                var a = await _dohAbfrage(ep, t.Domain, ct);
                bool ok = art switch
                {
                    "gesperrt" => t.ErwarteteIp != null ? a.Ips.Contains(t.ErwarteteIp) : (a.RCode != 0 || a.Ips.Count == 0 || a.Ips.All(i => i == "0.0.0.0")),
                    "safesearch" => t.ErwarteteIp != null && a.Ips.Contains(t.ErwarteteIp),
                    // Erlaubt erfordert eine echte DNS-Antwort ohne Sperradresse
                    // (weder 0.0.0.0 noch die Sperrseite 94.140.14.35).
                    _ => a.RCode == 0 && a.Ips.Count > 0 && !a.Ips.Contains("0.0.0.0") && !a.Ips.Contains("94.140.14.35")
                };
                // The failure line lists the returned addresses, or "keine Antwort" when none came
                // back.
                if (!ok) fehler.Add($"{t.Domain} ({art}) → {string.Join(",", a.Ips.DefaultIfEmpty("keine Antwort"))}");
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            { fehler.Add($"{t.Domain}: {Fehler("DNS-01", "Abfrage fehlgeschlagen", ex)}"); }
        }
        // Blocked tests run first, then SafeSearch, then allowed tests, each sequentially.
        foreach (var t in _konfig.Filtertest.Gesperrt) await DohTest(t, "gesperrt");
        foreach (var t in _konfig.Filtertest.SafeSearch) await DohTest(t, "safesearch");
        foreach (var t in _konfig.Filtertest.Erlaubt) await DohTest(t, "erlaubt");
        // With five tests and no failures the check is green with "5/5". Any single failure makes
        // this mandatory check red. With zero tests it stays grey, so the child cannot become
        // green.
        p.Add(tests == 0 ? new Pruefung("Cloud-Webfilter (Endpunkt-Test)", Ampel.Grau, "Unbekannt – keine Filtertests konfiguriert; tatsächliche DNS-Route nicht geprüft.", true)
             : fehler.Count == 0 ? new Pruefung("Cloud-Webfilter (Endpunkt-Test)", Ampel.Gruen, $"{tests}/{tests} konfigurierte Tests am Cloud-Endpunkt bestanden. Die tatsächliche DNS-Route des Windows-Geräts ist damit nicht geprüft.", true)
             : new Pruefung("Cloud-Webfilter (Endpunkt-Test)", Ampel.Rot, "FEHLER am Cloud-Endpunkt: " + string.Join("; ", fehler), true));

        // Gerätebezug über das Lebenszeichen des Kind-Wächters am Relay.
        var (leben, schutzGeraet) = Lebenszeichen(kind, relay);
        // The heartbeat check is mandatory, so a grey or yellow heartbeat keeps the child from
        // green.
        p.Add(leben);

        // Schutzbericht des Kinder-PCs (Benutzerkonto, AppLocker,
        // AdGuard-Dienst des Nutzers, Defender, Firewall). Ohne frischen Bericht
        // niemals „geschützt", selbst wenn AdGuard Anfragen zeigt.
        p.AddRange(SchutzAmpel.Bewerten(schutzGeraet, leben.Ampel == Ampel.Gruen, DateTimeOffset.UtcNow,
            _relayGeraete == null ? "Nicht angebunden – ohne Relay kein Schutzbericht des Geräts." : leben.Text));
        // Receives the same relay device and whether the heartbeat was green.
        p.Add(SchutzAmpel.HelferPruefung(schutzGeraet, leben.Ampel == Ampel.Gruen));

        // Testanfragen (Testdomains) zählen nicht als „echte" Anfragen: die
        // Filtertests oben landen selbst im Protokoll, sonst würde die Prüfung
        // sich selbst bestätigen.
        var testDomains = _konfig.Filtertest.Gesperrt.Concat(_konfig.Filtertest.SafeSearch).Concat(_konfig.Filtertest.Erlaubt)
            .Select(t => t.Domain).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Both stay null when the log reads fail, and are passed as such into KindStatus.
        string? zuletzt = null; int? sperren = null;
        var jetzt = DateTimeOffset.Now;
        try
        {
            // Window is the last 24 hours. Test-domain queries are removed so the filter tests
            // above cannot count as device activity.
            var eintraege = await _adGuard.Protokoll(g.Id, jetzt.AddHours(-24), jetzt, false, ct);
            var alle = eintraege.Where(e => !testDomains.Contains(e.Domain)).ToList();
            DateTimeOffset? letzteZeit = alle.Count > 0 ? alle.Max(e => e.Zeit) : null;
            zuletzt = letzteZeit?.ToLocalTime().ToString("dd.MM. HH:mm");
            // With no query the age becomes double.MaxValue and can never be fresh. For example,
            // with AktivMinuten 30 a query 12 minutes old is green. If there is no query at all,
            // the result is yellow when the heartbeat is green and grey otherwise.
            double aktuellMin = letzteZeit.HasValue ? (jetzt - letzteZeit.Value).TotalMinutes : double.MaxValue;
            p.Add(aktuellMin <= _konfig.Filtertest.AktivMinuten
                ? new Pruefung("DNS-Protokoll (Cloud)", Ampel.Gruen, $"Frische Anfrage am Geräte-Endpunkt: {zuletzt} Uhr. Kein Nachweis für Erreichbarkeit oder Schutz des Geräts.", false)
                // Frischer Herzschlag + keine DNS-Anfrage über AdGuard = Umgehung
                // (anderer DNS, VPN …) — ehrlich als Warnung, nie als „totes Gerät".
                : (letzteZeit == null && leben.Ampel == Ampel.Gruen)
                    ? new Pruefung("DNS-Protokoll (Cloud)", Ampel.Gelb, "Gerät meldet sich, aber seit 24 Stunden keine DNS-Anfrage über AdGuard – Umgehung möglich (anderer DNS, VPN). Erreichbarkeit laut Wächter gegeben.", false)
                    : letzteZeit == null
                        ? new Pruefung("DNS-Protokoll (Cloud)", Ampel.Grau, "Keine Anfragen in den letzten 24 Stunden. Erreichbarkeit und Ursache unbekannt.", false)
                    : new Pruefung("DNS-Protokoll (Cloud)", Ampel.Grau, $"Letzte Anfrage {zuletzt} Uhr. Keine frischen DNS-Daten; Erreichbarkeit und Ursache unbekannt.", false));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        { p.Add(new Pruefung("DNS-Protokoll (Cloud)", Ampel.Grau, Fehler("AG-02", "Protokoll nicht lesbar; Erreichbarkeit unbekannt", ex), false)); }
        try
        {
            // Midnight of the current local date, keeping the current offset.
            var heute = new DateTimeOffset(jetzt.Date, jetzt.Offset);
            var eintraege = await _adGuard.Protokoll(g.Id, heute, jetzt, true, ct);
            sperren = eintraege.Count(e => !testDomains.Contains(e.Domain));
            // Always green and not mandatory, so the block count informs without affecting the
            // overall light.
            p.Add(new Pruefung("Sperren heute", Ampel.Gruen, $"{sperren} protokollierte Sperren seit Tagesbeginn (ohne konfigurierte Testdomains).", false));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        { p.Add(new Pruefung("Sperren heute", Ampel.Grau, Fehler("AG-03", "Unbekannt – Protokoll nicht vollständig lesbar", ex), false)); }
        // Appended last, so it is included in AmpelRegel.Gesamt like every other check.
        if (_updatesKriterium != null) p.Add(_updatesKriterium(kind));
        // Red beats yellow. Green requires every mandatory check to be green. Anything else is
        // grey.
        var ampel = AmpelRegel.Gesamt(p);
        // Nicht geprüfte Grau-Kriterien erscheinen in der Abschlusszeile:
        // bei Grün dahinter der ehrliche Hinweis „Nicht geprüft: …",
        // bei Grau selbst die offenen Pflichtprüfungen.
        var grauTitel = p.Where(x => x.Ampel == Ampel.Grau).Select(x => x.Titel).ToList();
        // In the grey case the list of mandatory non-green titles is never empty. The server copy
        // is mandatory, so grey can only arise from a mandatory check that is not green.
        var zusammenfassung = ampel switch
        {
            Ampel.Rot => "ACHTUNG – verifizierter Fehler: " + string.Join(", ", p.Where(x => x.Ampel == Ampel.Rot).Select(x => x.Titel)),
            Ampel.Gelb => "Warnung: " + string.Join(", ", p.Where(x => x.Ampel == Ampel.Gelb).Select(x => x.Titel)),
            Ampel.Gruen => "Geschützt nachgewiesen (Kinderserver, Filtertest, Wächter-Lebenszeichen, Schutzbericht des PCs)." + (grauTitel.Count > 0 ? " Nicht geprüft: " + string.Join(", ", grauTitel) + "." : ""),
            _ => "Unbekannt – nicht nachgewiesen: " + string.Join(", ", p.Where(x => x.Pflicht && x.Ampel != Ampel.Gruen).Select(x => x.Titel))
        };
        // sperren and zuletzt are null when their log read failed.
        return new KindStatus(kind.Name, ampel, zusammenfassung, p, sperren, zuletzt);
    }


    /// <summary>
    /// Ein Lebenszeichen gilt bis zu 10 Minuten als frisch; ein Gerät, das online
    /// ist und sich in dieser Frist meldet, ist Grün, sonst Gelb. Gibt zusätzlich
    /// das verwendete Gerät zurück (null ohne Relay/Gerät), damit der Schutzbericht
    /// geholt wird.
    /// </summary>
    public static readonly TimeSpan LebenszeichenFrisch = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Returns the heartbeat check plus the chosen relay device. The device is null in every grey
    /// case, and SchutzAmpel then has no report to evaluate.
    /// </summary>
    private (Pruefung Pruefung, RelayGeraet? Geraet) Lebenszeichen(KindKonfig kind,
        (IReadOnlyList<RelayGeraet>? Geraete, bool Fehler) relay)
    {
        if (_relayGeraete == null) return (new Pruefung("Wächter-Lebenszeichen (Gerät online)", Ampel.Grau,
            "Nicht angebunden – ohne Relay-Verbindung kein Nachweis, dass das Gerät online und geschützt ist.", true), null);
        if (relay.Fehler || relay.Geraete == null) return (new Pruefung("Wächter-Lebenszeichen (Gerät online)", Ampel.Grau,
            "Relay gerade nicht lesbar – Erreichbarkeit unbekannt.", true), null);
        // Revoked devices are ignored. With RelayGeraet set, the name must match exactly, ignoring
        // case. Otherwise the child's name only has to occur in the device name, so "K1" matches
        // "K1-Laptop".
        var treffer = relay.Geraete.Where(d => !d.Revoked && (
            string.IsNullOrEmpty(kind.RelayGeraet) ? d.Name.Contains(kind.Name, StringComparison.OrdinalIgnoreCase)
                : string.Equals(d.Name, kind.RelayGeraet, StringComparison.OrdinalIgnoreCase))).ToList();
        if (treffer.Count == 0) return (new Pruefung("Wächter-Lebenszeichen (Gerät online)", Ampel.Grau,
            "Kein gekoppeltes Gerät mit Wächter gefunden.", true), null);
        // Several matches resolve to the most recently seen device. Devices never seen sort last.
        var geraet = treffer.OrderByDescending(x => x.LastSeenAt ?? DateTimeOffset.MinValue).First();
        // Null when the device was never seen, which rules out green below.
        var alter = geraet.LastSeenAt is { } ls ? DateTimeOffset.UtcNow - ls : (TimeSpan?)null;
        var letzter = geraet.LastSeenAt?.ToLocalTime().ToString("dd.MM. HH:mm") ?? "nie";
        // Falls back from the report's version to the agent version, then to "?".
        string wv = SchutzAmpel.WaechterVersion(geraet) ?? geraet.AgentVersion ?? "?";
        // Sichtbarkeit = aktuelles Online + frisches Lebenszeichen.
        if (geraet.Online && alter is { } a && a <= LebenszeichenFrisch)
            return (new Pruefung("Wächter-Lebenszeichen (Gerät online)", Ampel.Gruen,
                $"„{geraet.Name}“ meldet sich (zuletzt {letzter} Uhr, Wächter {wv}).", true,
                geraet.LastSeenAt), geraet);
        // Offline, or silent for more than ten minutes, gives yellow. The device is still returned
        // so its protection report is evaluated with a non-green heartbeat.
        return (new Pruefung("Wächter-Lebenszeichen (Gerät online)", Ampel.Gelb,
            $"„{geraet.Name}“ ist offline oder meldet sich nicht (zuletzt {letzter} Uhr).", true,
            geraet.LastSeenAt), geraet);
    }

}
