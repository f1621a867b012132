/*
 * Runs the website-request self-test and turns it into a pass count and an exit code. Ausfuehren
 * runs the test groups in a fixed order, and every result goes through Check, which updates the
 * shared static counters. Vertrag feeds JSON built by J and Entscheidung into WebsiteVertrag's
 * readers and its cross-check. WaechterAnfragen drives one Waechter through fake system and
 * channel objects with a temp-folder store: it queues requests, edits the replies in
 * FakeKanal.Rueck in place, and calls Tick to apply them. It then reopens the same store to test
 * restart behaviour and the per-child view.
 */
using System.Text.Json;

// WebsiteTests – Selbsttest der Kindes-Website-Freischaltung: Vertrag (gültige/ungültige Anfrage
// und Entscheidung, Domain-Manipulation), neue Anfrage im Wächter->Cockpit-Kanal,
// Warteschlange/Deduplizierung/Obergrenze, Vertrauensgrenze der Rückmeldung (fremde Domain
// ignoriert), jede Entscheidung exakt einmal, Domain-Normalisierung im Wächter, 1-Tag-Ablauf,
// Neustart und Anzeige nur für das eigene Kind.
namespace FenvaRix;

public static partial class WebsiteTests
{
    /// <summary>
    /// n counts all checks and fehler counts the failed ones. Both are static and shared by every
    /// group, so Ausfuehren resets them before each run.
    /// </summary>
    static int n, fehler;
    /// <summary>
    /// Fixed reference time with a +02:00 offset. It serves as creation time, decision time and the
    /// base for the 24-hour expiry, and the channel check expects the Waechter's creation time to
    /// equal it.
    /// </summary>
    static readonly DateTimeOffset T0 = new(2026, 6, 1, 12, 0, 0, TimeSpan.FromHours(2));

    /// <summary>
    /// Only counts and prints an OK or FEHL line, never throws, so a failed check does not stop the
    /// checks after it.
    /// </summary>
    static void Check(string name, bool ok) { n++; if (!ok) fehler++; Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name); }

    /// <summary>
    /// Returns 0 when every check passed and 1 otherwise; args is only handed to the relay group.
    /// </summary>
    public static async Task<int> Ausfuehren(string[] args)
    {
        n = fehler = 0;
        // The array order is the execution order, and the synchronous groups are wrapped to return
        // a completed task so all entries fit Func<Task>.
        foreach (var (name, t) in new (string, Func<Task>)[]
        {
            ("Vertrag", () => { Vertrag(); return Task.CompletedTask; }),
            ("Waechter", () => { WaechterAnfragen(); return Task.CompletedTask; }),
            ("Sperrseite", Sperrseite),
            ("Umsetzung", Umsetzung),
            ("Relay", () => MitRelay(args)),
        })
        {
            // The filter lets OutOfMemoryException propagate. Any other exception is recorded as
            // one failed check named after the group, that group's remaining checks are skipped,
            // and the loop moves on to the next group.
            try { await t(); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { Check($"{name}: ohne unerwartete Ausnahme ({ex.GetType().Name}: {ex.Message})", false); }
        }
        // For example, 40 checks with 2 failures print 38/40.
        Console.WriteLine($"Website-Selbsttest: {n - fehler}/{n} bestanden");
        return fehler != 0 ? 1 : 0;
    }

    /// <summary>
    /// Serializes with ScreenTimeJson.Options so property names and value formats match what the
    /// WebsiteVertrag readers receive.
    /// </summary>
    static JsonElement J(object o) => JsonSerializer.SerializeToElement(o, ScreenTimeJson.Options);

    /// <summary>
    /// The defaults describe a valid permanent approval, and each test overrides one parameter to
    /// produce an invalid variant. When bis is not given and dauer is "1tag", bis is derived as the
    /// decision time plus 24 hours in round-trip "O" format. For example, T0 at 12:00+02:00 gives
    /// 12:00+02:00 on the next day. For any other duration bis stays null unless passed explicitly.
    /// </summary>
    static object Entscheidung(
        string anfrageId, string kind, string domain,
        string status = "Approved", string? dauer = "dauerhaft", DateTimeOffset? am = null, string? bis = null,
        string? freigabeId = "0123456789abcdef0123456789abcdef", string? umsetzung = "eltern-pc",
        string format = "visinvision.website.decision", int formatVersion = 1) =>
        new
        {
            format, formatVersion,
            anfrageId, kindId = kind, domain, status, dauer,
            bis = bis ?? (dauer == "1tag" ? (am ?? T0).AddHours(24).ToString("O") : null),
            entschiedenAm = (am ?? T0).ToString("O"), von = "Eltern",
            freigabeId, umsetzung,
        };

    static void Vertrag()
    {
        // Covers a request whose fields all pass; the note is optional here but must survive
        // reading unchanged.
        var a = WebsiteVertrag.AnfrageLesen(J(new { localId = "a1", kindId = "lenja", domain = "example.org", note = "Hausaufgaben", createdAt = T0 }));
        Check("Vertrag: gültige Anfrage gelesen (Domain, Kind, Notiz, Zeit)",
            a is not null && a.LocalId == "a1" && a.KindId == "lenja" && a.Domain == "example.org" && a.Note == "Hausaufgaben" && a.CreatedAt == T0);
        // Each listed domain, including the empty string and a wildcard, must make the reader
        // return null.
        Check("Vertrag: Anfrage mit nicht kanonischer Domain abgelehnt (www./Großschreibung/IP/Einzelname)",
            new[] { "www.example.org", "Example.org", "127.0.0.1", "localhost", "*.example.org", "" }
                .All(d => WebsiteVertrag.AnfrageLesen(J(new { localId = "a1", kindId = "k", domain = d, createdAt = T0 })) is null));
        // Each of the three objects omits exactly one required field: kindId, localId or
        // createdAt.
        Check("Vertrag: Anfrage ohne Kind/ID/Zeit abgelehnt",
            WebsiteVertrag.AnfrageLesen(J(new { localId = "a1", domain = "example.org", createdAt = T0 })) is null
            && WebsiteVertrag.AnfrageLesen(J(new { kindId = "k", domain = "example.org", createdAt = T0 })) is null
            && WebsiteVertrag.AnfrageLesen(J(new { localId = "a1", kindId = "k", domain = "example.org" })) is null);

        // f receives the error text and must stay null on success. b is reused below as the
        // baseline for Pruefen.
        var b = WebsiteVertrag.EntscheidungLesen(J(Entscheidung("a1", "lenja", "example.org")), out var f);
        Check("Vertrag: dauerhafte Genehmigung gelesen (Freigabe-ID, ohne Ablauf)",
            b is not null && b.Status == RequestStatus.Approved && b.Dauer == "dauerhaft" && b.Bis is null
            && b.FreigabeId == "0123456789abcdef0123456789abcdef" && f is null);

        var e = WebsiteVertrag.EntscheidungLesen(J(Entscheidung("a1", "lenja", "example.org", dauer: "1tag")), out f);
        Check("Vertrag: 1-Tag-Genehmigung mit Ablauf genau 24 Std. nach Entscheidung",
            e is not null && e.Dauer == "1tag" && e.Bis == T0.AddHours(24));
        // Only exactly 24 hours is accepted, and the error text is expected to mention 24.
        Check("Vertrag: 1 Tag mit anderem Ablauf (25 Std.) abgelehnt",
            WebsiteVertrag.EntscheidungLesen(J(Entscheidung("a1", "k", "example.org", dauer: "1tag", bis: T0.AddHours(25).ToString("O"))), out f) is null
            && f!.Contains("24"));
        Check("Vertrag: dauerhaft mit Ablauf abgelehnt",
            WebsiteVertrag.EntscheidungLesen(J(Entscheidung("a1", "k", "example.org", dauer: "dauerhaft", bis: T0.AddHours(1).ToString("O"))), out f) is null);
        Check("Vertrag: fremdes Format / Version 2 / unbekannte Dauer abgelehnt",
            WebsiteVertrag.EntscheidungLesen(J(Entscheidung("a1", "k", "example.org", format: "fremd")), out f) is null
            && WebsiteVertrag.EntscheidungLesen(J(Entscheidung("a1", "k", "example.org", formatVersion: 2)), out f) is null
            && WebsiteVertrag.EntscheidungLesen(J(Entscheidung("a1", "k", "example.org", dauer: "1woche")), out f) is null);
        // The same 32-digit ID in uppercase is rejected, so the reader treats case as significant;
        // a missing umsetzung is rejected too.
        Check("Vertrag: Genehmigung ohne gültige Freigabe-ID / ohne Umsetzung eltern-pc abgelehnt",
            WebsiteVertrag.EntscheidungLesen(J(Entscheidung("a1", "k", "example.org", freigabeId: "XYZ")), out f) is null
            && WebsiteVertrag.EntscheidungLesen(J(Entscheidung("a1", "k", "example.org", freigabeId: "0123456789ABCDEF0123456789ABCDEF")), out f) is null
            && WebsiteVertrag.EntscheidungLesen(J(Entscheidung("a1", "k", "example.org", umsetzung: null)), out f) is null);
        Check("Vertrag: Genehmigung mit nicht kanonischer Domain abgelehnt",
            WebsiteVertrag.EntscheidungLesen(J(Entscheidung("a1", "k", "www.example.org")), out f) is null);

        // A valid denial has null dauer, Freigabe-ID and umsetzung. The second call keeps the
        // default Freigabe-ID and must fail.
        var c = WebsiteVertrag.EntscheidungLesen(J(Entscheidung("a1", "k", "example.org", "Denied", null, freigabeId: null, umsetzung: null)), out var fz);
        Check("Vertrag: Ablehnung gelesen; Ablehnung mit Freigabe-ID abgelehnt",
            c is not null && c.Status == RequestStatus.Denied && c.FreigabeId is null
            && WebsiteVertrag.EntscheidungLesen(J(Entscheidung("a1", "k", "example.org", "Denied", null)), out fz) is null);

        // Request matching b in ID, child and domain; its null note plays no part in the
        // comparison.
        var h = new WebsiteAnfrageInhalt("a1", "lenja", "example.org", null, T0);
        // Pruefen returns null when request, decision and the relay's lowercase result agree, and
        // returns an error text otherwise.
        Check("Vertrag: passende Entscheidung geprüft ok", WebsiteVertrag.Pruefen(h, b, "approved") is null);
        // with copies b and changes only the domain, so this isolates the domain comparison.
        var d = WebsiteVertrag.Pruefen(h, b with { Domain = "boese.example" }, "approved");
        Check("Vertrag: Domain-Manipulation (andere Domain) erkannt", d is not null && d.Contains("Domain"));
        // A missing relay result (null) also counts as a contradiction.
        Check("Vertrag: andere Anfrage-ID / anderes Kind / Relay-Ergebnis widersprüchlich erkannt",
            WebsiteVertrag.Pruefen(h, b with { AnfrageId = "a2" }, "approved") is not null
            && WebsiteVertrag.Pruefen(h, b with { KindId = "mirko" }, "approved") is not null
            && WebsiteVertrag.Pruefen(h, b, "denied") is not null
            && WebsiteVertrag.Pruefen(h, b, null) is not null);
    }

    /// <summary>
    /// Gives each call its own temp path by appending 8 hex digits of a new GUID, so runs do not
    /// share stored state; the folder is not created here.
    /// </summary>
    static string Ordner(string name) => Path.Combine(Path.GetTempPath(), "vv-website-tests", name + "-" + Guid.NewGuid().ToString("N")[..8]);

    static void WaechterAnfragen()
    {
        // The steps depend on each other: the queue fills to five entries, and later replies
        // replace earlier ones in kanal.Rueck between ticks.
        var sys = new FakeSystem();
        var kanal = new FakeKanal();
        var ordner = Ordner("waechter");
        // The options bind this Waechter to child "lenja", and every request it creates carries
        // that child ID.
        var w = new Waechter(sys, kanal, new StilleAnzeige(), new WaechterStore(ordner), new WaechterOptionen(false, null, "lenja"));
        w.Tick();

        // Eingang normalisiert die Adresse wie im Cockpit.
        var a = w.WebsiteAnfragen("https://www.Example.ORG/hausaufgaben?x=1", "  Für Mathe  ");
        Check("Wächter: Adresse wird wie im Cockpit normalisiert (example.org), Notiz getrimmt",
            a is not null && a.Domain == "example.org" && a.Zustand == "wird-gesendet"
            && w.Zustand.Websites.Single().Note == "Für Mathe" && w.Zustand.Websites.Single().KindId == "lenja");
        // The pattern binds ge only when exactly one request was sent; it must carry the
        // normalized domain, the trimmed note and T0.
        Check("Wächter: Anfrage geht sofort an den Kanal {localId, kindId, domain, note, createdAt}",
            kanal.Gemeldet.SingleOrDefault() is { } ge && ge.LocalId == a.Id && ge.KindId == "lenja"
            && ge.Domain == "example.org" && ge.Note == "Für Mathe" && ge.CreatedAt == T0);
        // A second Tick must not send the same request again.
        w.Tick();
        Check("Wächter: Tick meldet eine Anfrage nicht doppelt", kanal.Gemeldet.Count == 1);

        // Besides throwing, rejected addresses must leave the stored count at 1.
        Check("Wächter: ungültige Adressen abgelehnt (IP, Einzelname, leer, ftp)",
            new[] { "http://127.0.0.1/", "localhost", "", " ", "ftp://example.org" }
                .All(x => Wirft<ArgumentException>(() => w.WebsiteAnfragen(x))) && w.Zustand.Websites.Count == 1);
        // The last call also checks that the exception text tells the child it is a
        // "Domain-Endung".
        Check("Wächter: Domain-Endung (co.uk, me.uk, www.co.uk) als Kinderanfrage abgelehnt, mit Text fürs Kind",
            new[] { "co.uk", "https://www.co.uk/", "me.uk" }.All(x => Wirft<ArgumentException>(() => w.WebsiteAnfragen(x))) && w.Zustand.Websites.Count == 1
            && Wirft<ArgumentException>(() => w.WebsiteAnfragen("co.uk"), e => e.Message.Contains("Domain-Endung")));

        // A second request for a still-open domain returns the existing entry, even with a
        // different note.
        var gleiche = w.WebsiteAnfragen("example.org", "nochmal");
        Check("Wächter: gleiche Domain noch offen -> dieselbe Anfrage, keine zweite", gleiche.Id == a.Id && w.Zustand.Websites.Count == 1);
        // A 500-character note must come back cut to 200 characters.
        var lang = w.WebsiteAnfragen("lang.example", new string('x', 500));
        Check("Wächter: Notiz auf 200 Zeichen gekürzt", w.Zustand.Websites.Single(x => x.Id == lang.Id).Note.Length == 200);
        // The open requests are now a, lang, c, d and e (five), so the sixth in the next check
        // must throw InvalidOperationException.
        foreach (var d2 in new[] { "c.example", "d.example", "e.example" }) w.WebsiteAnfragen(d2);
        Check("Wächter: höchstens 5 offene Website-Anfragen",
            Wirft<InvalidOperationException>(() => w.WebsiteAnfragen("f.example")) && w.Zustand.Websites.Count == 5);

        // Relay-Annahme -> wartet.
        kanal.Rueck.Add(new WebsiteRueckmeldung(a.Id, "example.org", RequestStatus.Pending, null, null, null, null, null, null));
        // A Pending reply for a's ID moves the view to "wartet".
        w.Tick();
        Check("Wächter: vom Relay angenommen -> 'wartet' (bei den Eltern)", Ansicht(w, a.Id) is { Zustand: "wartet" });

        // Entscheidung (mit Freigabe-ID + Umsetzung) -> wartet, erlaubt-wartet (gesperrt), freigeschaltet.
        kanal.Rueck[0] = new WebsiteRueckmeldung(a.Id, "example.org", RequestStatus.Approved, "dauerhaft", null, T0.AddMinutes(1), null, null, null);
        // Entry 0 is replaced rather than appended, simulating an updated reply for the same
        // request. An approval without umsetzung is shown as "erlaubt-wartet" and still blocked.
        w.Tick();
        var wa = Ansicht(w, a.Id);
        Check("Wächter: genehmigt ohne Umsetzung -> 'erlaubt-wartet' (noch gesperrt)",
            wa is { Zustand: "erlaubt-wartet", Dauer: "dauerhaft" } && wa.Text.Contains("gesperrt"));
        kanal.Rueck[0] = kanal.Rueck[0] with { Umsetzung = "applied", UmsetzungAm = T0.AddMinutes(2) };
        w.Tick();
        Check("Wächter: Eltern-PC meldet umgesetzt -> 'freigeschaltet'", Ansicht(w, a.Id) is { Zustand: "freigeschaltet" });

        // Entscheidung einmal pro Anfrage: spätere Gegenentscheidung ignoriert.
        kanal.Rueck[0] = kanal.Rueck[0] with { Status = RequestStatus.Denied, Umsetzung = "failed", UmsetzungDetail = "x", UmsetzungAm = T0.AddMinutes(3) };
        // A later Denied reply with a failed report must not change a decision that has already
        // been recorded.
        w.Tick();
        var wa2 = Ansicht(w, a.Id);
        Check("Wächter: endgültige Entscheidung unveränderlich (spätere Ablehnung samt Meldung ignoriert)", wa2 is { Zustand: "freigeschaltet" });

        // Vertrauensgrenze: fremde Domain -> keine Wirkung; Ablehnung; 1-Tag-Freigabe.
        var c1 = w.Zustand.Websites.Single(x => x.Domain == "c.example");
        // The reply names c1's ID but a different domain, so the view must stay at its initial
        // "wird-gesendet".
        kanal.Rueck.Add(new WebsiteRueckmeldung(c1.Id, "boese.example", RequestStatus.Approved, "dauerhaft", null, T0, "applied", null, T0));
        w.Tick();
        var fremd = Ansicht(w, c1.Id);
        Check("Wächter: Rückmeldung mit anderer Domain ignoriert (Manipulation)", fremd is { Zustand: "wird-gesendet" });
        var d1 = w.Zustand.Websites.Single(x => x.Domain == "d.example");
        kanal.Rueck.Add(new WebsiteRueckmeldung(d1.Id, "d.example", RequestStatus.Denied, null, null, T0, null, null, null));
        var e3 = w.Zustand.Websites.Single(x => x.Domain == "e.example");
        kanal.Rueck.Add(new WebsiteRueckmeldung(e3.Id, "e.example", RequestStatus.Approved, "1tag", T0.AddHours(24), T0, "applied", null, T0.AddMinutes(1)));
        kanal.Rueck.Add(new WebsiteRueckmeldung(lang.Id, "lang.example", RequestStatus.Approved, "1tag", T0.AddHours(24), T0, "failed", "AdGuard nicht erreichbar – nichts geändert", T0.AddMinutes(1)));
        // Three replies (denial, applied 1-day and failed 1-day) are processed in a single Tick.
        w.Tick();
        Check("Wächter: Ablehnung -> 'abgelehnt'", Ansicht(w, d1.Id) is { Zustand: "abgelehnt" });
        var fg = Ansicht(w, e3.Id);
        Check("Wächter: 1 Tag umgesetzt -> 'freigeschaltet' mit Ablaufzeit", fg is { Zustand: "freigeschaltet", Dauer: "1tag", Bis: DateTimeOffset bis } && bis == T0.AddHours(24));
        var fg2 = Ansicht(w, lang.Id);
        Check("Wächter: Umsetzung fehlgeschlagen -> 'fehlgeschlagen' mit Grund", fg2 is { Zustand: "fehlgeschlagen" } && fg2.Detail.Contains("AdGuard"));

        // Späteste Umsetzungsmeldung gewinnt (ältere Meldungen ignoriert).
        kanal.Rueck[^1] = kanal.Rueck[^1] with { Umsetzung = "applied", UmsetzungDetail = null, UmsetzungAm = T0.AddMinutes(5) };
        // Reports are ordered by UmsetzungAm: applied at minute 5 replaces failed at minute 1.
        w.Tick();
        Check("Wächter: spätere Umsetzungsmeldung ersetzt die frühere (failed -> applied)", Ansicht(w, lang.Id) is { Zustand: "freigeschaltet" });
        kanal.Rueck[^1] = kanal.Rueck[^1] with { Umsetzung = "failed", UmsetzungDetail = "alt", UmsetzungAm = T0.AddMinutes(4) };
        // Failed at minute 4 is older than minute 5 and must be ignored.
        w.Tick();
        Check("Wächter: ältere Umsetzungsmeldung überschreibt keine neuere", Ansicht(w, lang.Id) is { Zustand: "freigeschaltet" });
        kanal.Rueck[^1] = kanal.Rueck[^1] with { Umsetzung = "failed", UmsetzungDetail = "Von den Eltern am PC wieder gesperrt.", UmsetzungAm = T0.AddMinutes(6) };
        // Failed at minute 6 after the site was unlocked is shown as "wieder-gesperrt" with the
        // reported detail.
        w.Tick();
        var alt = Ansicht(w, lang.Id);
        Check("Wächter: nach Freischaltung gemeldetes failed -> 'wieder-gesperrt'",
            alt is { Zustand: "wieder-gesperrt" } && alt.Detail.Contains("wieder gesperrt"));
        kanal.Rueck[^1] = kanal.Rueck[^1] with { Umsetzung = "applied", UmsetzungDetail = null, UmsetzungAm = T0.AddMinutes(7) };
        // Applied at minute 7 is newer again and unlocks the site once more.
        w.Tick();

        // 1-Tag-Freigabe läuft ab; danach darf dieselbe Domain neu angefragt werden.
        sys.Weiter(TimeSpan.FromHours(25));
        // The fake clock has moved 25 hours past T0, which is beyond e3's T0+24h expiry.
        w.Tick();
        Check("Wächter: 1-Tag-Freigabe nach Ablauf -> 'abgelaufen'", Ansicht(w, e3.Id) is { Zustand: "abgelaufen" });
        // After expiry the same domain must produce a new request with a different ID.
        Check("Wächter: nach Ablauf darf dieselbe Domain neu angefragt werden", w.WebsiteAnfragen("e.example").Id != e3.Id);

        // Neustart: freigeschaltet-Status überlebt; Anzeige nur für das eigene Kind.
        var w2 = new Waechter(new FakeSystem(), new FakeKanal(), new StilleAnzeige(), new WaechterStore(ordner), new WaechterOptionen(false, null, "lenja"));
        // w2 shares only the store folder with w and gets a fresh system and channel, so both
        // states must have been loaded from WaechterStore.
        Check("Wächter: Website-Anfragen und Rückmeldungen überstehen einen Neustart",
            w2.WebsiteStatus().Any(x => x.Id == a.Id && x.Zustand == "freigeschaltet")
            && w2.WebsiteStatus().Any(x => x.Id == d1.Id && x.Zustand == "abgelehnt"));
        // Same folder but child "mirko": none of lenja's entries may appear.
        var w3 = new Waechter(new FakeSystem(), new FakeKanal(), new StilleAnzeige(), new WaechterStore(ordner), new WaechterOptionen(false, null, "mirko"));
        Check("Wächter: Anzeige nur für das eigene Kind", w3.WebsiteStatus().Count == 0);

        // Ohne Relay-Kopplung (bloßer Ordnerkanal): Anfrage bleibt lokal 'nicht-verbunden'.
        var q = Ordner("ordnerkanal");
        // Created explicitly because Ordner only builds the path and DateiPolicyChannel works on
        // this folder.
        Directory.CreateDirectory(q);
        // The plain folder channel is used without relay pairing, and w4 gets its own store so it
        // does not see the earlier entries.
        var w4 = new Waechter(new FakeSystem(), new UmschaltKanal(new DateiPolicyChannel(q)), new StilleAnzeige(), new WaechterStore(Ordner("w3")), new WaechterOptionen(false, null, "lenja"));
        var s = w4.WebsiteAnfragen("example.org");
        w4.Tick();
        // The state must be "nicht-verbunden" right after the request and still after a Tick.
        Check("Wächter ohne Relay-Kopplung: Anfrage bleibt lokal, Anzeige 'nicht-verbunden'",
            s.Zustand == "nicht-verbunden" && Ansicht(w4, s.Id) is { Zustand: "nicht-verbunden" });
    }

    /// <summary>
    /// Returns null when no view has this ID, and the property patterns in the checks then fail.
    /// </summary>
    static WebsiteAnsicht? Ansicht(Waechter w, string id) => w.WebsiteStatus().FirstOrDefault(x => x.Id == id);
}
