/*
 * Runs a console self-test for the ask-to-browse feature and returns an exit code instead of using
 * a test framework. The sections run in a fixed order and check different things: domain and
 * request normalization, grant timing and expiry in a policy time zone, JSON round trips, the
 * preview simulator, and rule syncing against a fake writer. The last section joins requests,
 * grants and syncing end to end. Every section reports through Check, which updates the two shared
 * static counters that Ausfuehren resets at the start and reads at the end. All times are fixed
 * wall-clock values built by L, so results never depend on the machine clock.
 */
using System.Text.Json;
namespace FenvaRix;
/// Auto-Tests für „Ask to Browse“. Kein xUnit: feste Zeitpunkte in der europäischen
/// Festland-Zeitzone, feste Ergebnisse, nichts Zufälliges.
public static partial class AskToBrowseTests
{
    /// <summary>
    /// Total number of checks run, shared by every section and reset only in Ausfuehren.
    /// </summary>
    private static int count;
    /// <summary>
    /// Number of failed checks; Ausfuehren turns this into the exit code.
    /// </summary>
    private static int failed;
    /// <summary>
    /// This is a static readonly initializer, so if the host does not know this zone id, the
    /// failure surfaces as a type initialization error on first use of the class.
    /// </summary>
    static readonly TimeZoneInfo Madrid = TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid");

    /// <summary>
    /// Records the result and prints it without throwing, so one failing check never stops the
    /// checks after it.
    /// </summary>
    private static void Check(string name, bool ok) { count++; if (!ok) failed++; Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name); }

    /// Lokaler (Festlandzeit) Zeitpunkt als DateTimeOffset, wie in den übrigen Tests.
    private static DateTimeOffset L(string local)
    {
        // The parsed value has an unspecified kind, so the offset is looked up for that wall time
        // in the Madrid zone. For example, 16:00 in November gets +01:00 and 20:00 in late October
        // gets +02:00.
        var wall = DateTime.Parse(local);
        return new DateTimeOffset(wall, Madrid.GetUtcOffset(wall));
    }
    /// <summary>
    /// Only the version and the zone are set; the zone is what rest-of-day endings and
    /// stale-request expiry are computed in.
    /// </summary>
    private static ScreenTimePolicy P() => new() { Version = 1, TimeZoneId = "Europe/Madrid" };

    /// Läuft eine Anfrage und erwartet eine Ausnahme vom angegebenen Typ (oder einem davon abgeleiteten).
    private static async Task<bool> ThrowsAsync<T>(Func<Task> a) where T : Exception
    {
        // Returns true only for T or a subclass of it; no exception, or any other exception type,
        // counts as failure. The catch-all must come after catch (T).
        try { await a(); return false; }
        catch (T) { return true; }
        catch { return false; }
    }
    /// <summary>
    /// Synchronous counterpart of ThrowsAsync with the same rule: only T or a subclass counts.
    /// </summary>
    private static bool Throws<T>(Action a) where T : Exception
    {
        try { a(); return false; }
        catch (T) { return true; }
        catch { return false; }
    }
    public static async Task<int> Ausfuehren()
    {
        // Resetting here makes a second call report only its own run.
        count = failed = 0;

        // 1) Domain- und Anfrage-Normalisierung
        Domains();
        // Both domain and request checks are synchronous and each builds its own state.
        Requests();

        // 2) Tagesende, Zeitumstellung, Regelzeitzone, Grenzen
        Expiry();

        // 3) Begrenzung und Persistenz
        Persistence();
        // Uses the preview simulator with its own injected clock, independent of the stores above.
        Preview();

        // 4) Sicheres Schreiben der eigenen Regeln (Fake-Schreiber, Fehlerfälle)
        await Sync();

        // 5) Ende-zu-Ende ohne echten Schreiber
        await EndToEnd();

        // Kein Schreiber in diese Dateien: die einzige Implementierung bleibt der Fake.
        Check("Kein Live-Schreiber: einzige IBrowseRuleWriter-Implementierung ist der Fake",
            typeof(AskToBrowseTests).Assembly.GetTypes()
                .Where(t => !t.IsInterface && typeof(IBrowseRuleWriter).IsAssignableFrom(t))
                .Select(t => t.Name).SequenceEqual(["FakeBrowseRuleWriter"]));

        // Prints passed over total, e.g. 3 failures out of 120 prints 117/120.
        Console.WriteLine($"Ask-to-Browse-Selbsttest: {count - failed}/{count} bestanden");
        // Returns 0 only when every check passed, and 1 otherwise.
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Returns the normalized domain, or null when TryNormalize rejects the input; the error text
    /// is discarded here.
    /// </summary>
    private static string? N(string s) => BrowseDomain.TryNormalize(s, out var d, out _) ? d : null;

    private static void Domains()
    {
        // Scheme, path, query and a leading www are dropped and the host is lowercased.
        Check("URL mit Pfad/Abfrage -> Domain ohne www", N("https://www.YouTube.com/watch?v=1") == "youtube.com");
        Check("Schema optional, Punkt am Ende entfernt", N("Wikipedia.org.") == "wikipedia.org");
        Check("Port und Pfad ohne Schema werden abgetrennt", N("kids.example.org:8080/x") == "kids.example.org");
        // Non-ASCII labels come back in their ASCII-compatible encoded form.
        Check("Umlautdomain wird Punycode", N("bücher.de") == "xn--bcher-kva.de");
        // The www prefix is kept when removing it would leave only a single label.
        Check("www.com bleibt (kein Einzel-Label)", N("www.com") == "www.com");
        Check("Unterdomain bleibt erhalten", N("http://m.example.com") == "m.example.com");
        // The inputs cover empty, whitespace-only and null values, single labels, IP literals,
        // credentials, other schemes, rule syntax, wildcards, edge hyphens, empty labels, numeric
        // endings and underscores. They also cover a 64-character label and a name of 26
        // nine-letter labels plus 25 dots plus ".com", which is 263 characters. The displayed name
        // is sliced by the original length; escaping only lengthens the string, so the range stays
        // valid and is capped at 40.
        foreach (var bad in new[] { "", "   ", (string?)null, "localhost", "192.168.1.1", "http://[::1]/",
            "http://user@evil.com", "ftp://x.com", "javascript:alert(1)", "evil.com^$important",
            "a b.com", "*.example.com", "example", "-bad.com", "x..com", "||evil.com^", "evil.com\n@@||x^",
            "evil.com\t@@||x^", "example.123", "bad-.com", "ex_ample.com", new string('a', 64) + ".com",
            string.Join('.', Enumerable.Repeat("abcdefghi", 26)) + ".com", "@@||schule.example^" })
            Check("Ungültig abgelehnt: " + (bad ?? "null").Replace("\n", "\\n").Replace("\t", "\\t")[..Math.Min((bad ?? "null").Length, 40)],
                N(bad) == null);
        // Only surrounding whitespace is trimmed; an inner tab, as in the earlier bad inputs,
        // still causes rejection.
        Check("Leerraum am Rand (eingefügt) wird entfernt", N("  evil.com\t") == "evil.com");
        // The fragment is cut off before validation, so rule characters after # never reach the
        // domain.
        Check("Fragment mit Regelzeichen bleibt reine Domain",
            N("evil.com/#@@||x^") == "evil.com");

        // The third out value carries a message meant for display when normalization fails.
        Check("Fehlertext für Kind/Eltern vorhanden",
            !BrowseDomain.TryNormalize("localhost", out _, out var e) && !string.IsNullOrWhiteSpace(e));
        // The allow rule is the normalized domain wrapped as @@|| … ^ with no modifiers.
        Check("Erlaubnisregel hat festes AdGuard-Format", BrowseDomain.AllowRule("youtube.com") == "@@||youtube.com^");
        // AllowRule validates its argument itself and throws rather than building a rule from
        // unchecked text.
        Check("Regel aus ungültiger Domain verweigert",
            Throws<ArgumentException>(() => BrowseDomain.AllowRule("evil.com^$important")));
        // IsAllowRule accepts only exactly what AllowRule would produce: a missing @@ prefix, a $
        // modifier, or a www host (which normalization removes) are all rejected.
        Check("Regel-Erkennung: nur selbst erzeugbares Format",
            BrowseDomain.IsAllowRule("@@||youtube.com^") && !BrowseDomain.IsAllowRule("@@||evil.com^$important")
            && !BrowseDomain.IsAllowRule("||youtube.com^") && !BrowseDomain.IsAllowRule("@@||www.youtube.com^"));
        // Öffentliche Endung alleine: nie freigebbar, auch nicht über die AdGuard-Eingabe,
        // auch nicht mehrteilige Endungen wie pvt.k12.ma.us.
        foreach (var endung in new[] { "co.uk", "me.uk", "com.au", "foo.kawasaki.jp", "co.at", "pvt.k12.ma.us" })
            Check("Erlaubnisregel fuer Domain-Endung verweigert (wie AdGuard-Eingabe): " + endung,
                Throws<ArgumentException>(() => BrowseDomain.AllowRule(endung))
                && !AdGuardListen.DomainEingabe(endung, out _, out _));
        // Eine einzelne Website unter einer öffentlichen Endung darf freigebbar bleiben.
        Check("Einzelne Website unter einer Endung bleibt freigebbar (bbc.co.uk, city.kawasaki.jp)",
            BrowseDomain.AllowRule("bbc.co.uk") == "@@||bbc.co.uk^"
            && BrowseDomain.AllowRule("city.kawasaki.jp") == "@@||city.kawasaki.jp^");
    }

    /// <summary>
    /// One store is shared through all of these steps, so later checks depend on the requests,
    /// grants and decisions made earlier.
    /// </summary>
    private static void Requests()
    {
        var pol = P();
        // A fixed afternoon time; all later times in this method are offsets from it.
        var now = L("2026-11-05 16:00");
        var s = new BrowseRequests();

        // The URL is normalized to its domain and the note is trimmed.
        var r = s.Create("welrovel", "https://www.youtube.com/watch?v=1", "  Für Mathe-Video  ", now);
        Check("Anfrage speichert normalisierte Domain, Kind, Zeit, offen",
            r.Domain == "youtube.com" && r.ChildId == "welrovel" && r.CreatedAt == now
            && r.Status == RequestStatus.Pending && r.Note == "Für Mathe-Video");

        // Keine Doppelanfrage derselben normalisierten Domain für dasselbe Kind.
        Check("Gleiche Domain gleiches Kind: keine Doppelanfrage",
            ReferenceEquals(s.Create("welrovel", "youtube.com", null, now), r) && s.Items.Count == 1);

        // Ungültige Anfragen werden nicht gespeichert.
        Check("Ungültige Adresse -> ArgumentException, nichts gespeichert",
            Throws<ArgumentException>(() => s.Create("welrovel", "localhost", null, now)) && s.Items.Count == 1);
        // A child id that is only whitespace is treated as missing.
        Check("Kind fehlt -> ArgumentException", Throws<ArgumentException>(() => s.Create(" ", "wikipedia.org", null, now)));

        // Auch der Kinderweg prüft die öffentliche Endung: „www.co.uk“ wird zu „co.uk“,
        // die Anfrage wird abgelehnt und nicht gespeichert.
        var auchEndung = new BrowseRequests();
        // Removing www leaves a bare public suffix, so the child's request is rejected before
        // anything is stored.
        Check("Kinderanfrage fuer Domain-Endung (www.co.uk -> co.uk) abgelehnt, nichts gespeichert",
            Throws<ArgumentException>(() => auchEndung.Create("welrovel", "https://www.co.uk/", null, now))
            && auchEndung.Items.Count == 0);
        // Bereits gespeicherte Endungs-Anfrage, von Hand angelegt wie ein alter Stand: die
        // Elternfreigabe wird verweigert, die Anfrage bleibt offen.
        var altEndung = new BrowseRequest { ChildId = "welrovel", Domain = "me.uk", CreatedAt = now };
        // Added straight to Items, bypassing Create's checks, so that Approve has to recheck the
        // domain itself.
        auchEndung.Items.Add(altEndung);
        // On rejection the approval must leave no grant and must not change the request status.
        Check("Elternfreigabe einer gespeicherten Endungs-Anfrage verweigert: keine Freigabe, Anfrage bleibt offen",
            Throws<ArgumentException>(() => auchEndung.Approve(altEndung.Id, BrowseApproval.Hour1, "mama", pol, now))
            && auchEndung.Grants.Count == 0 && altEndung.Status == RequestStatus.Pending);

        // Notiz auf 200 Zeichen gekürzt.
        Check("Notiz auf 200 Zeichen gekürzt",
            s.Create("bratatra", "wikipedia.org", new string('x', 500), now).Note.Length == 200);

        // Bis zu 5 offene Anfragen je Kind, eine weitere abgewiesen.
        for (var i = 0; i < 4; i++) s.Create("welrovel", $"seite{i}.example.org", null, now);
        // The first child already has one pending request, and four more make five, so the sixth
        // is rejected with InvalidOperationException. Invalid input, by contrast, gives
        // ArgumentException.
        Check("Höchstens 5 offene Anfragen je Kind",
            Throws<InvalidOperationException>(() => s.Create("welrovel", "seite9.example.org", null, now))
            && s.Pending("welrovel").Count == 5);

        // Zwei Kinder beeinflussen einander nicht.
        Check("Anderes Kind nicht betroffen", s.Pending("bratatra").Count == 1);

        // Genehmigung: 15 Minuten.
        var g = s.Approve(r.Id, BrowseApproval.Minutes15, "Lorrevio", pol, now);
        // A 15-minute approval runs from the decision time, e.g. 16:00 until 16:15.
        Check("15 Min.: Freigabe gilt ab jetzt bis +15 Min.",
            g.From == now && g.Until == now.AddMinutes(15) && g.Domain == "youtube.com" && g.ChildId == "welrovel" && g.By == "Lorrevio");
        // The request is linked to its grant through GrantId, and the decider and decision time
        // are recorded.
        Check("Anfrage genehmigt mit Entscheider/Zeit/GrantId",
            r.Status == RequestStatus.Approved && r.DecidedBy == "Lorrevio" && r.DecidedAt == now && r.GrantId == g.Id);
        // DesiredRules returns the rules whose grants are active at the given instant.
        Check("Regel aktiv während Freigabe",
            s.DesiredRules(now.AddMinutes(14)).SequenceEqual(["@@||youtube.com^"]));
        // The interval is half-open: active at 16:14 and gone at exactly 16:15.
        Check("Regel endet genau nach 15 Min. (Ende exklusiv)", s.DesiredRules(now.AddMinutes(15)).Count == 0);
        // A clock set back to before From activates nothing, so grants are not open-ended in the
        // past.
        Check("Rückgestellte Uhr vor Freigabebeginn aktiviert nichts", s.DesiredRules(now.AddMinutes(-1)).Count == 0);
        // A request that has already been decided cannot be approved again, and no second grant is
        // created.
        Check("Doppelte Entscheidung abgelehnt",
            Throws<InvalidOperationException>(() => s.Approve(r.Id, BrowseApproval.Hour1, "Lorrevio", pol, now))
            && s.Grants.Count == 1);
        // An unknown id is bad input and gives ArgumentException, unlike an invalid state change.
        Check("Unbekannte ID abgelehnt", Throws<ArgumentException>(() => s.Approve("gibt-es-nicht", BrowseApproval.Hour1, "Lorrevio", pol, now)));
        // A blank decider is rejected and the request stays pending.
        Check("Entscheider fehlt abgelehnt",
            Throws<ArgumentException>(() => s.Approve(s.Pending("bratatra")[0].Id, BrowseApproval.Hour1, " ", pol, now))
            && s.Pending("bratatra").Count == 1);

        // Während aktiver Freigabe keine neue Anfrage derselben Domain.
        Check("Während aktiver Freigabe keine neue Anfrage derselben Domain",
            Throws<InvalidOperationException>(() => s.Create("welrovel", "youtube.com", null, now.AddMinutes(5))));
        // Nach Ablauf neue Anfrage möglich.
        var neu = s.Create("welrovel", "youtube.com", null, now.AddMinutes(20));
        // At +20 minutes the 15-minute grant has ended, so Create accepts the same domain again as
        // a new request.
        Check("Nach Ablauf neue Anfrage möglich", neu.Id != r.Id);

        // Ablehnung: keine Freigabe, danach erneute Anfrage möglich.
        var a = s.Pending("bratatra")[0];
        // Denies the second child's pending request at the same instant.
        s.Deny(a.Id, "Lorrevio", now);
        // A denial records who decided but creates no grant, so no rule appears.
        Check("Ablehnung: Status/Entscheider, keine Regel",
            a.Status == RequestStatus.Denied && a.DecidedBy == "Lorrevio" && a.GrantId == null
            && !s.DesiredRules(now).Contains("@@||wikipedia.org^"));
        // A denied request counts as decided, so approving it later is an invalid state change.
        Check("Abgelehnte Anfrage nicht nachträglich genehmigbar",
            Throws<InvalidOperationException>(() => s.Approve(a.Id, BrowseApproval.Hour1, "Lorrevio", pol, now)));
        // Denial does not block the domain; a new request is created with a new id.
        Check("Nach Ablehnung neue Anfrage möglich", s.Create("bratatra", "wikipedia.org", null, now.AddMinutes(1)).Id != a.Id);

        // Zwei Kinder, gleiche Domain: eine gemeinsame Regel, Widerruf wirkt je Freigabe.
        var b = s.Approve(s.Pending("bratatra")[0].Id, BrowseApproval.Hour1, "Lorrevio", pol, now);
        // An hour approval ends exactly one hour after the decision.
        Check("1 Std. Freigabe", b.Until == now.AddHours(1));
        // A third child requests the same domain; pending limits and duplicate checks are per
        // child.
        var c = s.Create("emma", "wikipedia.org", null, now);
        // The second grant for the same domain is kept separate so it can be revoked on its own.
        var g2 = s.Approve(c.Id, BrowseApproval.Hour1, "Lorrevio", pol, now);
        // DesiredRules deduplicates by rule text, so two active grants give one rule.
        Check("Zwei Kinder gleiche Domain -> eine Regel", s.DesiredRules(now.AddMinutes(1)).Count(x => x == "@@||wikipedia.org^") == 1);
        // Revokes only the second child's grant at +10 minutes.
        s.Revoke(b.Id, "Lorrevio", now.AddMinutes(10));
        // The third child's grant is still active, so the shared rule remains.
        Check("Widerruf eines Kindes lässt Regel für anderes Kind bestehen",
            s.DesiredRules(now.AddMinutes(11)).Contains("@@||wikipedia.org^"));
        // Revoking the last active grant for the domain removes its rule.
        s.Revoke(g2.Id, "Lorrevio", now.AddMinutes(12));
        // Revocation cuts Until down to the revocation time, so the end-exclusive check already
        // fails at +12.
        Check("Widerruf beendet Regel sofort", !s.DesiredRules(now.AddMinutes(12)).Contains("@@||wikipedia.org^")
            && s.Grants.Single(x => x.Id == g2.Id).Until == now.AddMinutes(12));
        // The revoker and time are stored on the grant itself.
        Check("Widerruf protokolliert wer/wann",
            s.Grants.Single(x => x.Id == g2.Id) is { RevokedBy: "Lorrevio" } w
            && w.RevokedAt == now.AddMinutes(12));
        // Widerruf nach Ablauf verlängert nicht.
        s.Revoke(g.Id, "Lorrevio", now.AddHours(2));
        // Revoking at +2 hours, after the grant's own end at +15 minutes, leaves Until unchanged;
        // revocation only shortens a grant.
        Check("Widerruf nach Ablauf verlängert nicht", s.Grants.Single(x => x.Id == g.Id).Until == now.AddMinutes(15));
        // Revoking an unknown grant id gives ArgumentException.
        Check("Widerruf unbekannter Freigabe abgelehnt", Throws<ArgumentException>(() => s.Revoke("nein", "Lorrevio", now)));

        // Statusliste kind-spezifisch, aktive Freigaben je Kind.
        Check("Aktive Freigaben je Kind sichtbar",
            s.ActiveGrants(now.AddMinutes(1)).Select(x => x.ChildId).Distinct().Count() >= 1
            && s.ActiveGrants(now.AddHours(3)).Count == 0);
    }

    /// <summary>
    /// Checks rest-of-day end times in the policy zone across the autumn clock change, and expiry
    /// of pending requests from earlier local days.
    /// </summary>
    private static void Expiry()
    {
        var pol = P();
        // A fresh store, so the pending limit is not reached by Requests' data.
        var s = new BrowseRequests();
        // „Rest des Tages“ endet um lokale Mitternacht, auch an Tagen der Zeitumstellung.
        var von = L("2026-11-05 23:00");
        // 23:00 at +01:00 gives a grant until local midnight, which is one hour.
        var g = s.Approve(s.Create("welrovel", "example.org", null, von).Id, BrowseApproval.RestOfDay, "Lorrevio", pol, von);
        Check("Rest des Tages endet um lokaler Mitternacht", g.Until == L("2026-11-06 00:00") && g.Until - g.From == TimeSpan.FromHours(1));
        // The evening before the clock change, still in summer time.
        var vg = L("2026-10-24 20:00");
        var gv = s.Approve(s.Create("welrovel", "a.example.org", null, vg).Id, BrowseApproval.RestOfDay, "Lorrevio", pol, vg);
        // Midnight comes before the change, so it still carries +02:00.
        Check("Vorabend Zeitumstellung: Mitternacht +02:00", gv.Until == new DateTimeOffset(2026, 10, 25, 0, 0, 0, TimeSpan.FromHours(2)));
        // The morning after the change, already at +01:00.
        var tg = L("2026-10-25 10:00");
        var gt = s.Approve(s.Create("welrovel", "b.example.org", null, tg).Id, BrowseApproval.RestOfDay, "Lorrevio", pol, tg);
        // From 10:00 until the next midnight at +01:00 is 14 hours, even though the day itself has
        // 25 hours.
        Check("Tag der Zeitumstellung: Ende 00:00 +01:00 (14 h)",
            gt.Until == new DateTimeOffset(2026, 10, 26, 0, 0, 0, TimeSpan.FromHours(1)) && gt.Until - gt.From == TimeSpan.FromHours(14));
        // Regelzeitzone UTC: Ende um Mitternacht UTC, nicht um Mitternacht Festlandzeit.
        var utc = new ScreenTimePolicy { TimeZoneId = "UTC" };
        // 23:00 at +01:00 is 22:00 UTC, so a UTC policy ends the grant at UTC midnight, two hours
        // later.
        var gu = s.Approve(s.Create("bratatra", "c.example.org", null, von).Id, BrowseApproval.RestOfDay, "Lorrevio", utc, von);
        Check("Regelzeitzone zählt, nicht Rechnerzeit", gu.Until == new DateTimeOffset(2026, 11, 6, 0, 0, 0, TimeSpan.Zero));
        // 00:30 Festlandzeit ist 23:30 UTC: nur der Rest bis Mitternacht UTC.
        var knapp = L("2026-11-06 00:30");
        // 00:30 at +01:00 is 23:30 UTC on the previous UTC day.
        var gk = s.Approve(s.Create("bratatra", "d.example.org", null, knapp).Id, BrowseApproval.RestOfDay, "Lorrevio", utc, knapp);
        // The policy zone picks the day, not the offset carried by the timestamp, so only 30
        // minutes remain.
        Check("Regelzeitzone zählt, nicht Zeitzone des Zeitstempels",
            gk.Until == new DateTimeOffset(2026, 11, 6, 0, 0, 0, TimeSpan.Zero) && gk.Until - gk.From == TimeSpan.FromMinutes(30));

        // Offene Anfrage vom Vortag verfällt, heutige Anfrage bleibt offen.
        var gestern = s.Create("bratatra", "gestern.example.org", null, L("2026-11-04 21:00"));
        // Created on the current local day, so it must survive the expiry pass below.
        var heute = s.Create("bratatra", "heute.example.org", null, L("2026-11-05 08:00"));
        // Compares each pending request's local date in the policy zone with the local date of
        // now; older ones become Expired, with DecidedAt set to now.
        s.ExpireStale(pol, L("2026-11-05 09:00"));
        // Only requests from an earlier local day expire; the other request from today keeps its
        // status.
        Check("Offene Anfrage vom Vortag verfällt, heutige bleibt", gestern.Status == RequestStatus.Expired
            && gestern.DecidedAt == L("2026-11-05 09:00") && heute.Status == RequestStatus.Pending);
        // Expired is a decided state, so approving the request is rejected like any second
        // decision.
        Check("Verfallene Anfrage nicht genehmigbar",
            Throws<InvalidOperationException>(() => s.Approve(gestern.Id, BrowseApproval.Hour1, "Lorrevio", pol, L("2026-11-05 09:00"))));

    }

    private static void Persistence()
    {
        var pol = P();
        var now = L("2026-11-05 16:00");
        var s = new BrowseRequests();
        // One approved request with an hour grant, active until 17:00.
        var g = s.Approve(s.Create("welrovel", "youtube.com", "x", now).Id, BrowseApproval.Hour1, "Lorrevio", pol, now);
        // A pending request for a second child, so both request states are part of the round trip.
        s.Create("bratatra", "wikipedia.org", null, now);
        // Serializes the whole store with the shared options also used by the preview snapshot.
        var json = System.Text.Json.JsonSerializer.Serialize(s, ScreenTimeJson.Options);
        // Deserialize can return null for a JSON null, which cannot happen for the text just
        // written, hence the null-forgiving operator.
        var back = System.Text.Json.JsonSerializer.Deserialize<BrowseRequests>(json, ScreenTimeJson.Options)!;
        // The restored store must give the same rules at 16:30 as the original, which shows that
        // grant times and statuses survive the round trip.
        Check("Anfragen und Freigaben überstehen Neustart (JSON)",
            back.Items.Count == 2 && back.Grants.Single().Until == g.Until
            && back.DesiredRules(now.AddMinutes(30)).SequenceEqual(["@@||youtube.com^"])
            && back.Pending("bratatra").Count == 1);

        // Eigene Regeln überstehen ebenfalls den Neustart.
        var original = new BrowseRuleSync();
        // Owned is the set of rules the sync added itself; it must persist, or rules added before
        // a restart could never be removed.
        original.Owned.Add("@@||youtube.com^");
        // Round-trips the sync object with the same options as the store.
        var zurueckGelesen = System.Text.Json.JsonSerializer.Deserialize<BrowseRuleSync>(System.Text.Json.JsonSerializer.Serialize(original, ScreenTimeJson.Options), ScreenTimeJson.Options)!;
        // The restored owned list must hold exactly the rule that was added.
        Check("Eigene Regeln überstehen Neustart (JSON)", zurueckGelesen.Owned.SequenceEqual(["@@||youtube.com^"]));
    }

    /// <summary>
    /// Drives the preview simulator through its string-based API and checks only its JSON snapshot,
    /// moving time by reassigning the local clock variable.
    /// </summary>
    private static void Preview()
    {
        // Mittwoch, 4. Nov. 2026, 23:40: Website-Anfrage auch während der Auszeit.
        var now = L("2026-11-04 23:40");
        // The lambda captures now, so each later assignment to now moves the simulated clock
        // without any call into the simulator.
        var sim = new VorschauHost.FamilySim(() => now);
        // Serializing as object uses the runtime type of the snapshot, so all its properties
        // appear under the names the options produce.
        JsonElement Snap() => JsonSerializer.SerializeToElement<object>(sim.Snapshot(), ScreenTimeJson.Options);
        // Finds the child by id; Single throws unless exactly one child matches.
        JsonElement Kind(string id = "welrovel")
            => Snap().GetProperty("kinder").EnumerateArray().Single(k => k.GetProperty("id").GetString() == id);
        // Returns the id of the child's only pending request, and throws if there are none or
        // several.
        string OffeneAnfrage(string id = "welrovel")
            => Kind(id).GetProperty("webAnfragen").EnumerateArray()
                .Single(r => r.GetProperty("status").GetString() == "Pending").GetProperty("id").GetString()!;

        // 23:40 falls in the child's downtime, yet the site request is still accepted; a null
        // result means success.
        Check("Vorschau: Website-Anfrage unabhängig von Bildschirmzeit-Auszeit",
            sim.RequestBrowse("welrovel", new BrowseAnfrage("example.org", null)) is null && Kind().GetProperty("grund").GetString() == "Downtime");
        // The id is captured for the expiry check that follows.
        var id = OffeneAnfrage();
        // The decision string "15" gives a 15-minute grant and one rule in the fake writer.
        Check("Vorschau: 15 Minuten Website genehmigen",
            sim.DecideBrowse(id, "15") is null
            && Snap().GetProperty("website").GetProperty("regelnFake").GetArrayLength() == 1);
        // Moves the clock to 23:55, exactly the grant's end.
        now = now.AddMinutes(15);
        // The end is exclusive, so at 23:55 the fake rule is gone and the grant shows as inactive.
        Check("Vorschau: genau am Ablauf Fake-Regel entfernt und Freigabe inaktiv",
            Snap().GetProperty("website").GetProperty("regelnFake").GetArrayLength() == 0
            && !Kind().GetProperty("webFreigaben")[0].GetProperty("aktiv").GetBoolean());
        // After the grant ends, the same domain can be requested again, under a new id.
        Check("Vorschau: nach Ablauf erneut beantragbar",
            sim.RequestBrowse("welrovel", new BrowseAnfrage("example.org", null)) is null && OffeneAnfrage() != id);

        // Nächster lokaler Tag: die offene Vortagsanfrage verfällt vor der Entscheidung.
        id = OffeneAnfrage();
        // Midnight starts the next local day, while the pending request is from 23:55 the day
        // before.
        now = L("2026-11-05 00:00");
        // No snapshot is taken first, so the expiry must happen inside DecideBrowse itself. The
        // decision fails with a non-null result, the request becomes Expired, and only the earlier
        // 15-minute grant exists.
        Check("Vorschau: Vortagsanfrage vor Entscheidung verfällt ohne vorheriges Lesen",
            sim.DecideBrowse(id, "60") is not null
            && Kind().GetProperty("webAnfragen").EnumerateArray().Single(r => r.GetProperty("id").GetString() == id).GetProperty("status").GetString() == "Expired"
            && Kind().GetProperty("webFreigaben").GetArrayLength() == 1);
        // The expired request no longer blocks the domain on the new day.
        Check("Vorschau: neues lokales Datum erlaubt neue Anfrage derselben Domain",
            sim.RequestBrowse("welrovel", new BrowseAnfrage("example.org", null)) is null);
        // The decision string "tag" grants the rest of the day.
        sim.DecideBrowse(OffeneAnfrage(), "tag");
        // Exactly one of the child's grants is active: the new one.
        var tag = Kind().GetProperty("webFreigaben").EnumerateArray().Single(g => g.GetProperty("aktiv").GetBoolean()).GetProperty("bis");
        // A grant that starts at 00:00 runs a full local day, to the next midnight.
        Check("Vorschau: Resttag ab Mitternacht endet an nächster lokaler Mitternacht", tag.GetDateTimeOffset() == L("2026-11-06 00:00"));

        // The second child requests the same domain at 00:00.
        sim.RequestBrowse("bratatra", new BrowseAnfrage("example.org", null));
        // Approved for 60 minutes, until 01:00.
        sim.DecideBrowse(OffeneAnfrage("bratatra"), "60");
        // Resets only the first child's data through the simulator's action command.
        sim.Action("welrovel", "zuruecksetzen");
        // Only the first child's requests and grants are removed. One rule is left in the fake,
        // coming from the second child's grant for the same domain.
        Check("Vorschau: Kind zurücksetzen entfernt nur eigene Website-Anfragen/Freigaben",
            Kind().GetProperty("webAnfragen").GetArrayLength() == 0
            && Kind().GetProperty("webFreigaben").GetArrayLength() == 0
            && Kind("bratatra").GetProperty("webFreigaben").GetArrayLength() == 1
            && Snap().GetProperty("website").GetProperty("regelnFake").GetArrayLength() == 1);
        // At 01:00 the second child's 60-minute grant ends exactly.
        now = now.AddHours(1);
        // With no active grant left, the rule list empties with no further command.
        Check("Vorschau: fremde verbleibende Freigabe läuft ebenfalls aus",
            Snap().GetProperty("website").GetProperty("regelnFake").GetArrayLength() == 0);

        // A request made at 01:00, which becomes a previous-day request once the clock moves on.
        sim.RequestBrowse("bratatra", new BrowseAnfrage("gestern.example.org", null));
        // One day later, with nothing else called before the snapshot.
        now = now.AddDays(1);
        // Taking a snapshot alone runs the expiry, so no request from the earlier day is left
        // pending.
        Check("Vorschau: reine Statusabfrage lässt offene Vortagsanfragen verfallen",
            Kind("bratatra").GetProperty("webAnfragen").EnumerateArray().All(r => r.GetProperty("status").GetString() != "Pending"));

        // Setting the clock this way also resets the whole simulation.
        sim.SetClock("samstag");
        // After the reset every child has empty web requests and grants, and no fake rules remain.
        Check("Vorschau: vollständiger Simulationsreset entfernt Website-Verlauf und Fake-Regeln",
            Snap().GetProperty("kinder").EnumerateArray().All(k =>
                k.GetProperty("webAnfragen").GetArrayLength() == 0 && k.GetProperty("webFreigaben").GetArrayLength() == 0)
            && Snap().GetProperty("website").GetProperty("regelnFake").GetArrayLength() == 0);
    }
    // ---------------------------------------------------------------- eigene Regeln (sicheres Schreiben)

    /// Abgleich mit dem Fake-Schreiber: hinzufügen, entfernen, unverändert, Fehlerfälle.
    private static async Task Sync()
    {
        // No cancellation is used anywhere in these steps.
        var ct = CancellationToken.None;
        // The fake starts with two rules not added by the sync, one of them an allow rule in the
        // same format.
        var fake = new FakeBrowseRuleWriter(["||ads.example^", "@@||schule.example^"]);
        // One sync object carries its Owned set through every step, so the steps build on each
        // other.
        var sync = new BrowseRuleSync();

        // Erlaubnisregel wird eingesetzt, fremde Regeln bleiben unverändert und in Reihenfolge.
        var r = await sync.Apply(fake, ["@@||youtube.com^"], ct);
        // New rules are appended after existing ones, and exactly one write is made.
        Check("Abgleich fügt Regel hinzu, fremde Regeln unverändert in Reihenfolge",
            fake.Rules.SequenceEqual(["||ads.example^", "@@||schule.example^", "@@||youtube.com^"]) && r.Changed
            && r.Added.SequenceEqual(["@@||youtube.com^"]) && fake.Writes == 1);
        // Only rules the sync added itself go into Owned.
        Check("Hinzugefügte Regel als eigene gemerkt", sync.Owned.SequenceEqual(["@@||youtube.com^"]));

        // Zweiter Abgleich: kein erneutes Schreiben.
        var r2 = await sync.Apply(fake, ["@@||youtube.com^"], ct);
        // When nothing changes, the sync writes nothing, so the write count stays at 1.
        Check("Unveränderter Sollzustand schreibt nicht", !r2.Changed && fake.Writes == 1);

        // Regel läuft aus: eigene Regel entfernt, fremde bleiben.
        var r3 = await sync.Apply(fake, [], ct);
        // Removal touches only owned rules; the two rules present at the start stay in place.
        Check("Abgelaufene eigene Regel entfernt, fremde bleiben",
            fake.Rules.SequenceEqual(["||ads.example^", "@@||schule.example^"]) && r3.Removed.SequenceEqual(["@@||youtube.com^"])
            && sync.Owned.Count == 0);

        // Eine bereits vorhandene fremde Regel wird weder doppelt eingetragen noch als eigene
        // übernommen und bleibt auch nach Ablauf des Sollzustands bestehen.
        await sync.Apply(fake, ["@@||schule.example^"], ct);
        // A desired rule that already exists is neither added nor claimed. The count of 2 writes
        // is the add and the removal before it; this step wrote nothing.
        Check("Bereits vorhandene fremde Regel nicht doppelt, nicht übernommen",
            fake.Rules.Count(x => x == "@@||schule.example^") == 1 && sync.Owned.Count == 0 && fake.Writes == 2);
        // The rule was never owned, so an empty desired set leaves it in place.
        await sync.Apply(fake, [], ct);
        // The rule the sync did not add is still present.
        Check("Fremde Regel bleibt nach Ablauf bestehen", fake.Rules.Contains("@@||schule.example^"));

        // Ungültige Sollregel wird abgelehnt: kein Schreiben.
        var writes = fake.Writes;
        // A rule without the @@ prefix fails validation before any write is made.
        Check("Ungültige Sollregel -> ArgumentException, kein Schreiben",
            await ThrowsAsync<ArgumentException>(() => sync.Apply(fake, ["||evil.example^"], ct)) && fake.Writes == writes);
        // A rule with a $ modifier is rejected the same way.
        Check("Regel mit Modifikator abgelehnt",
            await ThrowsAsync<ArgumentException>(() => sync.Apply(fake, ["@@||evil.example^$important"], ct)) && fake.Writes == writes);

        // Lesefehler -> Fehler sichtbar, kein Schreiben, Restbestand unverändert.
        fake.FailRead = true;
        // The read error is passed on as IOException, nothing is written, and Owned stays empty.
        Check("Lesefehler -> Fehler sichtbar, kein Schreiben",
            await ThrowsAsync<IOException>(() => sync.Apply(fake, ["@@||a.example.org^"], ct))
            && fake.Writes == writes && sync.Owned.Count == 0);
        // Reads work normally again from here on.
        fake.FailRead = false;

        // Schreibfehler vor der Wirkung: Fehler sichtbar, Regel nicht eingetragen.
        fake.FailWrite = FakeBrowseRuleWriter.Failure.BeforeApply;
        // The write fails before taking effect, so the error is passed on and the rule is absent.
        Check("Schreibfehler -> Fehler sichtbar, Regeln unverändert",
            await ThrowsAsync<IOException>(() => sync.Apply(fake, ["@@||a.example.org^"], ct))
            && !fake.Rules.Contains("@@||a.example.org^"));
        // Writes work normally again from here on.
        fake.FailWrite = FakeBrowseRuleWriter.Failure.None;
        // Nächster Abgleich nach dem Schreibfehler: keine verwaiste Eigenmarke.
        await sync.Apply(fake, [], ct);
        // Afterwards Owned is empty and the rule is absent, so no owned entry is left without a
        // matching rule.
        Check("Nach Schreibfehler ohne Wirkung: verwaiste Eigenmarke bereinigt",
            sync.Owned.Count == 0 && !fake.Rules.Contains("@@||a.example.org^"));

        // Schreibfehler, obwohl die Regel doch gelandet ist: der Fehler bleibt sichtbar,
        // die Regel darf keine stillschweigende Dauerfreigabe werden.
        fake.FailWrite = FakeBrowseRuleWriter.Failure.AfterApply;
        // The write takes effect and then throws, so the error is reported even though the rule is
        // present.
        Check("Schreibfehler nach Wirkung meldet Fehler",
            await ThrowsAsync<IOException>(() => sync.Apply(fake, ["@@||b.example.org^"], ct))
            && fake.Rules.Contains("@@||b.example.org^"));
        // Writes work normally again from here on.
        fake.FailWrite = FakeBrowseRuleWriter.Failure.None;
        // Beim nächsten fehlerfreien Abgleich wird sie mit dem Ende der Freigabe wieder entfernt.
        await sync.Apply(fake, [], ct);
        // The sync removes only owned rules, so this result requires the partly written rule to
        // have been tracked as owned despite the error.
        Check("Teilweise gelandete Regel wird trotzdem wieder entfernt (keine Dauerfreigabe)",
            !fake.Rules.Contains("@@||b.example.org^") && sync.Owned.Count == 0);

        // Manuelle Entfernung der eigenen Regel: kein Fehler, Eigenmarke aufgeräumt.
        await sync.Apply(fake, ["@@||c.example.org^"], ct);
        // Removed directly from the fake, outside the sync, to stand for a manual edit.
        fake.Rules.Remove("@@||c.example.org^");
        // The owned rule is already missing; the sync must not fail and must drop it from Owned.
        await sync.Apply(fake, [], ct);
        // No error occurs, Owned is empty and the rule stays absent.
        Check("Manuell entfernte eigene Regel: kein Fehler, Eigenmarke aufgeräumt",
            sync.Owned.Count == 0 && !fake.Rules.Contains("@@||c.example.org^"));

        // Fremde Regeln nach allen Tests unverändert.
        Check("Fremde Regeln nach allen Abgleichen unverändert",
            fake.Rules.SequenceEqual(["||ads.example^", "@@||schule.example^"]));
    }

    /// Ende-zu-Ende ohne echten Schreiber: Anfrage -> Genehmigung -> Erlaubnisregel im Fake -> Ablauf -> Entfernung.
    private static async Task EndToEnd()
    {
        // Uses the same fixed policy zone as the other sections.
        var pol = P();
        // All later times in this method are offsets from 17:00.
        var now = L("2026-11-05 17:00");
        var s = new BrowseRequests();
        var sync = new BrowseRuleSync();
        // One block rule not added by the sync, which must survive every step unchanged.
        var fake = new FakeBrowseRuleWriter(["||tiktok.com^"]);

        // Normalized to the bare domain without www or path.
        var r = s.Create("welrovel", "https://www.khanacademy.org/math", "Hausaufgabe", now);
        // A pending request yields no desired rules, and the sync does not write when nothing
        // changes.
        await sync.Apply(fake, s.DesiredRules(now), CancellationToken.None);
        // Zero writes and the original single rule.
        Check("Ende-zu-Ende Fake: offene Anfrage erzeugt keine Regel",
            fake.Writes == 0 && fake.Rules.SequenceEqual(["||tiktok.com^"]));

        // Approved at 17:01 for 15 minutes, so the grant lasts until 17:16.
        s.Approve(r.Id, BrowseApproval.Minutes15, "Lorrevio", pol, now.AddMinutes(1));
        // At 17:02 the grant is active, and its rule is written.
        await sync.Apply(fake, s.DesiredRules(now.AddMinutes(2)), CancellationToken.None);
        // The allow rule is now in the fake.
        Check("Ende-zu-Ende Fake: Genehmigung -> Erlaubnisregel im Fake", fake.Rules.Contains("@@||khanacademy.org^"));

        // At 17:16 the end-exclusive grant is over, so the desired set is empty and the owned rule
        // is removed.
        await sync.Apply(fake, s.DesiredRules(now.AddMinutes(16)), CancellationToken.None);
        // Exactly two writes in total: the add and the removal.
        Check("Ende-zu-Ende Fake: nach Ablauf Regel automatisch entfernt",
            fake.Rules.SequenceEqual(["||tiktok.com^"]) && fake.Writes == 2);
    }
}
