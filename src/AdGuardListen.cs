/*
 * Manages marked block and allow entries inside the AdGuard Home user rules of the children's
 * server, and leaves every other rule untouched. Each entry is a marker line followed directly by
 * its rule. Reads parse the settings into entries and build the display state. Every change goes
 * through kern.Ausfuehren with a revision and a callback that edits a deep copy and returns the
 * complete new rules list; after the write, the optional soll mirror is updated. User edits use
 * the strict parser, which rejects any damaged pair. The expiry path uses a tolerant parser and
 * shares the volatile fields that feed AblaufZustand.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenvaRix;

/// <summary>
/// Sperr- und Freigabeliste für beide Kinder am Kinderserver. Jeder Eintrag steht als
/// markiertes Regelpaar in den AdGuard-Home-Benutzerregeln: eine Markerzeile
/// (<see cref="Marker"/>) und direkt danach die Regel <c>||domain^</c> (Sperre) bzw.
/// <c>@@||domain^$important</c> (Freigabe). Fremde Regeln bleiben unverändert.
/// </summary>
/// <remarks>
/// Befristete Einträge werden über <see cref="AblaufAusfuehren"/> entfernt; erst danach wird
/// die <c>soll.json</c> nachgeführt. Solange <see cref="AblaufAktiv"/> aus ist, sind
/// befristete Einträge nicht erlaubt.
/// </remarks>
public sealed class AdGuardListen
{
    private readonly DienstSperrenApi api;
    private readonly AdGuardSchreibkern kern;
    private readonly string serverName;
    /// <summary>
    /// Configured device names that may be chosen for per-child rules; these are compared
    /// ordinally, so case must match exactly.
    /// </summary>
    private readonly IReadOnlyList<string> kinderGeraete;
    private readonly bool proKindBeta;
    /// <summary>
    /// Clock used to compute expiry deadlines in Hinzufuegen. Injecting it lets the time be
    /// controlled.
    /// </summary>
    private readonly TimeProvider zeit;
    /// <summary>
    /// Optional mirror of the entries, updated only after AdGuard has been written; when null, that
    /// step is skipped.
    /// </summary>
    private readonly AdGuardSoll? soll;
    /// <summary>
    /// Optional warning sink, called through WarnWeg.Sicher in BeschaedigtMelden; when it is null,
    /// a failed report is never retried.
    /// </summary>
    private readonly Action<string>? warnung;

    /// <summary>Kennzeichnender Anfang jeder Markerzeile.</summary>
    public const string Marker = "! VELVERIO-LISTE v1 ";

    /// <summary>Kleinste Befristung in Minuten.</summary>
    public const int MinMinuten = 5;
    /// <summary>Größte Befristung in Minuten (30 Tage).</summary>
    public const int MaxMinuten = 43200;

    private const string BetaHinweis =
        "Pro Kind (Beta, ungeprüft): Regeln mit $client='Gerätename' sind laut AdGuard-Doku möglich, " +
        "die Wirkung wurde live NICHT geprüft. Wird ein Gerät umbenannt, greift die Regel nicht mehr.";

    /// <summary>
    /// Set only by the callback that AblaufAusfuehren passes to kern.Ausfuehren and never reset in
    /// this class. Once set, expiry stops and new time-limited entries are refused until restart.
    /// </summary>
    private volatile bool angehalten;
    /// <summary>
    /// Text of the last expiry disruption. A successful check or run clears it.
    /// </summary>
    private volatile string? ablaufHinweis;
    /// <summary>
    /// Number of damaged marker lines seen by the last tolerant check, or -1 when the rules were
    /// not readable at all.
    /// </summary>
    private volatile int beschaedigt;
    /// <summary>
    /// Last damage count already reported; it is swapped atomically and set back to 0 when a report
    /// fails, so the next check reports again.
    /// </summary>
    private int gemeldet;

    public AdGuardListen(DienstSperrenApi api,
        AdGuardSchreibkern kern,
        string serverName,
        IReadOnlyList<string> kinderGeraete,
        bool proKindBeta,
        TimeProvider zeit,
        AdGuardSoll? soll = null,
        Action<string>? warnung = null)
    {
        this.api = api;
        this.kern = kern;
        this.serverName = serverName;
        this.kinderGeraete = kinderGeraete;
        this.proKindBeta = proKindBeta;
        this.zeit = zeit;
        this.soll = soll;
        this.warnung = warnung;
    }

    /// <summary>Bestimmt, ob befristete Einträge automatisch ablaufen.</summary>
    public bool AblaufAktiv { get; set; }

    /// <summary>Zustandstext des automatischen Ablaufs. Wird nie gecacht.</summary>
    public string AblaufZustand {
        // Checks run in order of severity (off, halted, disrupted, damaged), so only the most
        // serious state is shown. A value of -1 in beschaedigt never reaches the last branch text,
        // because an unreadable state also sets ablaufHinweis.
        get {
            if (!AblaufAktiv) {
                return "aus (kein automatischer Ablauf eingerichtet; befristete Einträge sind nicht möglich)";
            }
            if (angehalten) {
                return "angehalten: ein Ablauf konnte nicht verifiziert werden. Befristete Einträge laufen nicht mehr automatisch ab – bitte prüfen lassen und das Cockpit neu starten.";
            }
            var h = ablaufHinweis;
            if (h is not null) {
                return "aktiv, letzter Durchlauf gestört: " + h;
            }
            return beschaedigt > 0
                ? $"aktiv, aber {beschaedigt} beschädigte Markerzeile(n) übersprungen (z. B. im AdGuard-Dashboard bearbeitet) – "
                    + "intakte befristete Einträge laufen weiter ab, Bearbeiten der Listen ist bis zur Korrektur gesperrt."
                : "aktiv";
        }
    }

    /// <summary>Liest die aktuellen AdGuard-Einstellungen und baut daraus den Anzeige-Stand.</summary>
    public async Task<ListenStand> Lesen(CancellationToken ct = default)
    {
        // Fetches the current settings fresh on every call; there is no caching.
        return Stand(await api.Einstellungen(ct));
    }

    private ListenStand Stand(JsonNode settings)
    {
        // Maps an entry to its display row; an entry without a child is labelled "beide-kinder".
        ListenEintragAnzeige Zeile(ListenEintrag e) => new(
            e.Id,
            e.Art == ListenArt.Sperre ? "sperre" : "freigabe",
            e.Domain,
            e.Kind == null ? "beide-kinder" : "kind",
            e.Kind,
            e.Bis,
            Regel(e));
        var regeln = BrowseAdGuard.BenutzerRegeln(settings, false);
        // Uses the strict parser, so a damaged marker pair makes this throw InvalidDataException
        // instead of showing partial lists.
        var eintraege = Eintraege(settings);
        // The foreign-rule count subtracts two lines per entry, because each entry occupies a
        // marker line and a rule line. Example: 10 rules with 3 entries gives 4 foreign rules.
        return new ListenStand(
            serverName,
            DienstSperren.Revision(settings),
            (bool)settings["user_rules_settings"]!["enabled"]!,
            regeln.Count - 2 * eintraege.Count,
            eintraege.Where(x => x.Art == ListenArt.Sperre).Select(Zeile).ToList(),
            eintraege.Where(x => x.Art == ListenArt.Freigabe).Select(Zeile).ToList(),
            new ProKindInfo(proKindBeta, kinderGeraete.ToList(), proKindBeta ? BetaHinweis : "Aus. " + BetaHinweis),
            AblaufAktiv && !angehalten, AblaufZustand,
            "beide-kinder",
            "Diese Listen gelten für beide Kinder (ein gemeinsamer Kinderserver)."
            + " Fremde Regeln, z. B. aus dem AdGuard-Dashboard oder aus Website-Anfragen, bleiben unverändert.");
    }

    /// <summary>Legt einen Eintrag an oder entfernt ihn. Verlangt Bestätigung und Revision; befristete Einträge brauchen einen aktiven Ablauf.</summary>
    public async Task<ListenErgebnis> Aendern(ListenAenderung antrag, string akteur, CancellationToken ct)
    {
        // The property pattern also rejects a null request, not only an unconfirmed one.
        if (antrag is not { Bestaetigt: true }) {
            throw new DienstFehler((int)HttpStatusCode.BadRequest, "Bitte die Änderung ausdrücklich bestätigen.");
        }

        // The revision is checked for form here and later handed to kern.Ausfuehren together with
        // the change.
        if (!AdGuardSchreibkern.RevisionGueltig(antrag.Revision)) {
            throw new DienstFehler((int)HttpStatusCode.BadRequest, "Gültige Revision erforderlich. Bitte neu laden.");
        }

        var art = antrag.Art switch {
            "sperre" => ListenArt.Sperre,
            "freigabe" => ListenArt.Freigabe,
            _ => throw new DienstFehler((int)HttpStatusCode.BadRequest, "Art muss „sperre“ oder „freigabe“ sein."),
        };

        // The list type is validated before the action, so both paths receive a valid ListenArt.
        return antrag.Aktion switch {
            "hinzufuegen" => await Hinzufuegen(antrag, art, akteur, ct),
            "entfernen" => await Entfernen(antrag, art, akteur, ct),
            _ => throw new DienstFehler((int)HttpStatusCode.BadRequest, "Aktion muss „hinzufuegen“ oder „entfernen“ sein."),
        };
    }

    private async Task<ListenErgebnis> Hinzufuegen(ListenAenderung antrag, ListenArt art, string akteur, CancellationToken ct)
    {
        // DomainEingabe returns the normalized domain, which is the form stored in the marker line
        // and the rule.
        if (!DomainEingabe(antrag.Domain, out var domain, out var nichtGültig)) {
            throw new DienstFehler((int)HttpStatusCode.BadRequest, nichtGültig);
        }

        DateTimeOffset? bis = null;
        // A null or zero duration means no time limit. Otherwise the value must be 5 to 43200
        // minutes; the message prints 43200/60/24 = 30 days.
        if (antrag.Dauer is { } minuten && minuten != 0) {
            if (minuten is < MinMinuten or > MaxMinuten) {
                throw new DienstFehler((int)HttpStatusCode.BadRequest, $"Befristung: {MinMinuten} Minuten bis {MaxMinuten / 60 / 24} Tage.");
            }

            // Time-limited entries are refused with 409 while expiry is off or halted, because
            // nothing would remove them.
            if (!AblaufAktiv || angehalten) {
                throw new DienstFehler((int)HttpStatusCode.Conflict,
                    "Der automatische Ablauf ist nicht aktiv – befristete Einträge würden nicht entfernt. Bitte unbefristet eintragen oder den Ablauf prüfen lassen.");
            }

            // Truncating to whole Unix seconds makes the deadline match exactly what MarkerZeile
            // writes and ParseMarker reads back. Example: now at 1000 s plus 5 minutes gives 1300
            // s.
            bis = DateTimeOffset.FromUnixTimeSeconds(zeit.GetUtcNow().ToUnixTimeSeconds() + minuten * 60L);
        }

        // An empty child field is treated like a missing one, so the entry applies to both
        // children.
        var kind = string.IsNullOrEmpty(antrag.Kind) ? null : antrag.Kind;
        if (kind != null) {
            if (!proKindBeta) {
                throw new DienstFehler((int)HttpStatusCode.Conflict,
                    "Pro-Kind-Regeln (Beta, ungeprüft) sind ausgeschaltet. Ohne Kind gilt die Regel für beide Kinder.");
            }

            // Checks go from cheapest to most expensive: the configured list, then the $client
            // syntax, then the live device list from the server.
            if (!kinderGeraete.Contains(kind, StringComparer.Ordinal)) {
                throw new DienstFehler((int)HttpStatusCode.BadRequest, "Nur die in der Konfiguration eingetragenen Kindergeräte sind wählbar.");
            }

            try {
                ClientWert(kind);
            } catch (ArgumentException) {
                throw new DienstFehler((int)HttpStatusCode.BadRequest, "Dieser Gerätename ist als $client nicht sicher verwendbar.");
            }

            List<string> geraete;
            try {
                geraete = await api.Geraete(ct);
            } catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) {
                var meldung = AdGuardFehlerText.Fuer(ex, false);
                throw new DienstFehler(meldung.HttpStatus, meldung.Text + " Es wurde nichts geändert.");
            }

            if (!geraete.Contains(kind, StringComparer.Ordinal)) {
                throw new DienstFehler((int)HttpStatusCode.Conflict,
                    "Das Gerät „" + kind + "“ ist am Kinderserver nicht (mehr) vorhanden – eine $client-Regel würde nicht greifen. Es wurde nichts geändert.");
            }
        }

        // The "N" format gives 32 lowercase hex digits, the only id form accepted by ParseMarker
        // and Entfernen.
        var eintrag = new ListenEintrag(Guid.NewGuid().ToString("N"), art, domain, kind, bis);
        // Both generated lines are capped at 1024 characters.
        if (Regel(eintrag).Length > 1024 || MarkerZeile(eintrag).Length > 1024) {
            throw new DienstFehler((int)HttpStatusCode.BadRequest, "Die Regel wäre länger als 1024 Zeichen.");
        }

        // Set inside the callback when a matching entry already exists, then read after the write.
        ListenEintrag? vorhanden = null;
        var (geaendert, nachher) = await kern.Ausfuehren(antrag.Revision,
            new AdGuardAudit(akteur, "hinzufuegen", Beschreibung(eintrag)),
            before => {
                var kopie = before.DeepClone();
                var regeln = BrowseAdGuard.BenutzerRegeln(kopie, false);
                // Enabled is checked against the settings the callback receives rather than an
                // earlier read.
                if (!(bool)kopie["user_rules_settings"]!["enabled"]!) {
                    throw new DienstFehler((int)HttpStatusCode.Conflict,
                        "Die Benutzerregeln sind am Kinderserver ausgeschaltet – neue Regeln würden nicht wirken. Es wurde nichts geändert.");
                }

                // The strict parser throws on any damaged pair, so adding is blocked until the
                // marker lines are repaired.
                var mitIndex = MitIndex(regeln);
                // The same type, domain and child count as a duplicate. The existing entry, with
                // its id and deadline, is kept and a new duration is ignored.
                vorhanden = mitIndex.Select(x => x.Item2).FirstOrDefault(x => x.Art == art && x.Domain == domain && x.Kind == kind);
                if (vorhanden != null) {
                    // Returning the original settings with no payload marks the callback's
                    // no-change case.
                    return (before, null);
                }

                // The same domain and child already on the other list is a conflict. The same
                // domain with a different child is allowed.
                if (mitIndex.Any(x => x.Item2.Art != art && x.Item2.Domain == domain && x.Item2.Kind == kind)) {
                    throw new DienstFehler((int)HttpStatusCode.Conflict,
                        $"„{domain}“ steht bereits auf der {(art == ListenArt.Sperre ? "Freigabeliste" : "Sperrliste")}. Bitte dort zuerst entfernen.");
                }

                // The marker line goes first and the rule directly after it, because both parsers
                // expect the rule at marker index + 1.
                regeln.Add(MarkerZeile(eintrag));
                regeln.Add(Regel(eintrag));
                // The payload carries the complete rules list, foreign rules included.
                return (kopie, Payload(regeln));
            }, ct, null);

        // The mirror receives the entry that is actually stored: the existing one for a duplicate,
        // otherwise the new one.
        soll?.EintragSetzen(vorhanden ?? eintrag);
        var gespeichert = vorhanden ?? eintrag;
        return new ListenErgebnis(true, geaendert,
            vorhanden == null
                ? $"{(art == ListenArt.Sperre ? "Sperre" : "Freigabe")} für „{domain}“ eingetragen – {Geltungstext(gespeichert)}{(bis.HasValue ? ", befristet" : "")}. Vollständig zurückgelesen."
                : "„" + domain + "“ ist bereits eingetragen – nichts geändert, Zustand erneut geprüft.",
            Stand(nachher));
    }

    private async Task<ListenErgebnis> Entfernen(ListenAenderung antrag, ListenArt art, string akteur, CancellationToken ct)
    {
        // Only 32 lowercase hex digits are accepted, the same form Hinzufuegen generates.
        if (antrag.Id is not { Length: 32 } id || !id.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'))) {
            throw new DienstFehler((int)HttpStatusCode.BadRequest, "Gültige Eintrags-ID erforderlich.");
        }

        // The domain serves as confirmation and must match the stored entry together with the list
        // type.
        if (!DomainEingabe(antrag.Domain, out var domain, out _)) {
            throw new DienstFehler((int)HttpStatusCode.BadRequest, "Die Domain des Eintrags ist zur Bestätigung erforderlich.");
        }

        var (geaendert, nachher) = await kern.Ausfuehren(antrag.Revision,
            new AdGuardAudit(akteur, "entfernen", (art == ListenArt.Sperre ? "Sperre " : "Freigabe ") + domain),
            before => {
                var kopie = before.DeepClone();
                var regeln = BrowseAdGuard.BenutzerRegeln(kopie, false);
                // Ids are unique after strict parsing, so there is at most one match.
                var treffer = MitIndex(regeln).Where(x => x.Item2.Id == id).ToList();
                if (treffer.Count == 0) {
                    throw new DienstFehler((int)HttpStatusCode.NotFound, "Der Eintrag ist nicht (mehr) vorhanden. Bitte neu laden.");
                }

                var (index, gefunden) = treffer[0];
                if (gefunden.Domain != domain || gefunden.Art != art) {
                    throw new DienstFehler((int)HttpStatusCode.Conflict, "Der Eintrag gehört zu einer anderen Domain oder Liste. Bitte neu laden.");
                }

                // The rule line is removed before the marker. Removing the marker first would
                // shift the rule into index, and the second RemoveAt would delete the following
                // foreign line.
                regeln.RemoveAt(index + 1);
                regeln.RemoveAt(index);
                return (kopie, Payload(regeln));
            }, ct, null);

        // The mirror is updated only after the AdGuard write has returned.
        soll?.EintragEntfernen(id);
        return new ListenErgebnis(true, geaendert,
            $"„{domain}“ von der {(art == ListenArt.Sperre ? "Sperrliste" : "Freigabeliste")} entfernt. Vollständig zurückgelesen.",
            Stand(nachher));
    }

    /// <summary>
    /// Gibt es zum Stichtag abgelaufene Einträge? Beschädigte Markerzeilen werden übersprungen
    /// und gemeldet; sind die Regeln gar nicht lesbar, lautet die Antwort Nein.
    /// </summary>
    internal bool AblaufNoetig(JsonNode settings, DateTimeOffset stichtag)
    {
        try {
            // Tolerant parsing lets intact entries still expire while damaged marker lines are
            // only counted.
            var mitIndex = MitIndexTolerant(BrowseAdGuard.BenutzerRegeln(settings, false), out var kaputt);
            ablaufHinweis = null;
            BeschaedigtMelden(kaputt);
            // Entries without a deadline have Bis null and never count as due. A deadline equal to
            // the reference time is due.
            return mitIndex.Any(x => x.Item2.Bis is { } ende && ende <= stichtag);
        } catch (Exception ex) when (ex is InvalidDataException or JsonException or InvalidOperationException
                                         or NullReferenceException or InvalidCastException or FormatException) {
            // Unreadable rules leave a hint and report -1, and the answer is no, so nothing is
            // removed.
            ablaufHinweis = "Markerzeilen der Listen beschädigt; nichts entfernt.";
            BeschaedigtMelden(-1);
            return false;
        }
    }

    /// <summary>
    /// Meldet einen geänderten Beschädigungszustand genau einmal; bei fehlgeschlagener Meldung
    /// wird im nächsten Durchlauf erneut gemeldet.
    /// </summary>
    private void BeschaedigtMelden(int kaputt)
    {
        // The visible count is updated on every call, even when no report follows.
        beschaedigt = kaputt;
        // A report is made only when the count changes to a nonzero value. Example: 0 then 3
        // reports once; 3 then 3 stays quiet; 3 then 0 resets silently.
        var vorher = Interlocked.Exchange(ref gemeldet, kaputt);
        if (kaputt == 0 || kaputt == vorher) {
            return;
        }

        // When the warning could not be delivered and a sink exists, gemeldet goes back to 0 so
        // the next check with the same count reports again.
        if (!WarnWeg.Sicher(warnung, Benachrichtiger.AblaufGestoert + (kaputt < 0
                ? " Regeln der Sperr-/Freigabeliste nicht lesbar – befristete Listen-Einträge laufen nicht ab."
                : $" {kaputt} beschädigte Markerzeile(n) in der Sperr-/Freigabeliste übersprungen – intakte befristete Einträge laufen weiter ab, bitte prüfen."))
            && warnung != null) {
            Interlocked.Exchange(ref gemeldet, 0);
        }
    }

    /// <summary>
    /// Ein Ablauf-Durchlauf: entfernt alle zum Stichtag abgelaufenen Regelpaare und führt danach
    /// die <c>soll.json</c> nach. Gibt eine neue Kennung und das Ergebnis zurück, sonst null.
    /// </summary>
    internal async Task<(string, WebsiteErgebnis)?> AblaufAusfuehren(string revision, DateTimeOffset stichtag, CancellationToken ct)
    {
        // Off or halted returns null at once, without reading AdGuard.
        if (!AblaufAktiv || angehalten) {
            return null;
        }

        try {
            var faellig = new List<string>();
            var (geaendert, nachher) = await kern.Ausfuehren(revision,
                new AdGuardAudit("Ablauf", "ablauf", "abgelaufene befristete Einträge"),
                before => {
                    // Cleared at the start of each callback invocation, so faellig only ever holds
                    // ids from its last run.
                    faellig.Clear();
                    var kopie = before.DeepClone();
                    var regeln = BrowseAdGuard.BenutzerRegeln(kopie, false);
                    // Damaged marker lines are skipped and stay in the rules unchanged.
                    var mitIndex = MitIndexTolerant(regeln, out _);
                    // Pairs are removed from the highest index down, so earlier positions stay
                    // valid. Example: pairs at 2 and 6; removing 7 and 6 first leaves 2 and 3
                    // untouched.
                    foreach (var (index, e) in mitIndex
                                 .Where(x => x.Item2.Bis is { } ende && ende <= stichtag)
                                 .OrderByDescending(x => x.Item1)) {
                        regeln.RemoveAt(index + 1);
                        regeln.RemoveAt(index);
                        faellig.Add(e.Id);
                    }

                    if (faellig.Count != 0) {
                        return (kopie, Payload(regeln));
                    }

                    return (before, null);
                }, ct, () => angehalten = true);

            // AdGuard is already current here. A failure while updating the mirror only leaves a
            // hint and does not undo the removal.
            ablaufHinweis = null;
            try {
                foreach (var id in faellig) {
                    soll?.EintragEntfernen(id);
                }
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) {
                ablaufHinweis = "AdGuard aktuell, aber soll.json nicht nachgeführt (" + ex.GetType().Name + ") – bitte prüfen.";
            }

            // Returns a fresh random id together with the revision of the settings after the run.
            return (Guid.NewGuid().ToString("N"), new WebsiteErgebnis(true, geaendert, DienstSperren.Revision(nachher)));
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
            throw;
        } catch (DienstFehler ex) {
            // A halt keeps its own status text. Otherwise 409 is read as a concurrent change, to
            // be retried on the next run, and any other status as unreadable AdGuard.
            if (!angehalten) {
                ablaufHinweis = ex.StatusCode == (int)HttpStatusCode.Conflict
                    ? "Einstellungen gleichzeitig geändert; nächster Durchlauf."
                    : "AdGuard nicht lesbar; nichts entfernt.";
            }
            return null;
        }
    }

    /// <summary>
    /// The list is cloned because a System.Text.Json node can belong to only one parent, and rules
    /// is still attached to the copied settings.
    /// </summary>
    private static JsonObject Payload(JsonArray rules) => new() {
        ["user_rules_settings"] = new JsonObject {
            ["rules"] = rules.DeepClone(),
        },
    };

    private static string Geltungstext(ListenEintrag e) => e.Kind != null
        ? "gilt nur für " + e.Kind + " (Beta, ungeprüft)"
        : "gilt für beide Kinder (gemeinsamer Kinderserver)";

    /// <summary>
    /// Audit text; a deadline is written in round-trip "O" format with invariant culture.
    /// </summary>
    private static string Beschreibung(ListenEintrag e) =>
        $"{(e.Art == ListenArt.Sperre ? "Sperre" : "Freigabe")} {e.Domain} ({(e.Kind == null ? "beide Kinder" : "nur " + e.Kind)}"
        + $"{(e.Bis is { } ende ? ", bis " + ende.ToString("O", CultureInfo.InvariantCulture) : "")})";

    /// <summary>Alle markierten Einträge; wirft <see cref="InvalidDataException"/> bei beschädigten Regelpaaren.</summary>
    public static IReadOnlyList<ListenEintrag> Eintraege(JsonNode settings) =>
        MitIndex(BrowseAdGuard.BenutzerRegeln(settings, false)).Select(x => x.Item2).ToList();

    /// <summary>
    /// Strict variant: unlike AblaufNoetig, it throws on damaged marker pairs instead of skipping
    /// them.
    /// </summary>
    public static bool AblaufFaellig(JsonNode settings, DateTimeOffset stichtag) =>
        Eintraege(settings).Any(x => x.Bis is { } ende && ende <= stichtag);

    /// <summary>
    /// Strict scan: each marker must parse, carry an unused id and be followed by exactly Regel(e).
    /// Any deviation throws, so callers never act on a partly valid list.
    /// </summary>
    private static List<(int, ListenEintrag)> MitIndex(JsonArray rules)
    {
        var liste = new List<(int, ListenEintrag)>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < rules.Count; i++) {
            var zeile = (string)rules[i]!;
            if (!zeile.StartsWith(Marker, StringComparison.Ordinal)) {
                continue;
            }

            var e = ParseMarker(zeile.Substring(Marker.Length))
                ?? throw new InvalidDataException("Markerzeile beschädigt; keine Regel wird verändert.");
            if (!ids.Add(e.Id) || i + 1 >= rules.Count || (string?)rules[i + 1] != Regel(e)) {
                throw new InvalidDataException("Markiertes Regelpaar beschädigt; keine Regel wird verändert.");
            }

            liste.Add((i, e));
            // Skips the rule line that belongs to the marker just read.
            i++;
        }
        return liste;
    }

    /// <summary>
    /// Tolerant scan: a damaged marker is counted and its following line is not consumed, so that
    /// line is checked as an ordinary line. Duplicate ids are not checked here.
    /// </summary>
    private static List<(int, ListenEintrag)> MitIndexTolerant(JsonArray rules, out int beschaedigt)
    {
        var liste = new List<(int, ListenEintrag)>();
        beschaedigt = 0;
        for (var i = 0; i < rules.Count; i++) {
            var zeile = (string)rules[i]!;
            if (!zeile.StartsWith(Marker, StringComparison.Ordinal)) {
                continue;
            }

            var e = ParseMarker(zeile.Substring(Marker.Length));
            if (e == null || i + 1 >= rules.Count || (string?)rules[i + 1] != Regel(e)) {
                beschaedigt++;
            } else {
                liste.Add((i, e));
                i++;
            }
        }
        return liste;
    }

    private static ListenEintrag? ParseMarker(string rest)
    {
        // Five space-separated fields: type, id, Unix seconds (0 for no limit), child field,
        // domain. Example: "sperre <32 hex> 0 alle beispiel.de".
        var teile = rest.Split(' ');
        if (teile.Length != 5) {
            return null;
        }

        ListenArt? art = teile[0] switch {
            "sperre" => ListenArt.Sperre,
            "freigabe" => ListenArt.Freigabe,
            _ => null,
        };
        if (art == null || teile[1].Length != 32 || !teile[1].All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'))) {
            return null;
        }

        // NumberStyles.None rejects signs and whitespace. The round-trip comparison rejects
        // leading zeros such as "007", so each value has exactly one spelling. Values above the
        // cap count as damaged.
        if (!long.TryParse(teile[2], NumberStyles.None, CultureInfo.InvariantCulture, out var sekunden)
            || sekunden.ToString(CultureInfo.InvariantCulture) != teile[2]
            || sekunden > 253402300799L) {
            return null;
        }

        string? kind = null;
        // "alle" means both children. Otherwise the field is "kind:" plus base64url UTF-8, decoded
        // with an encoder that throws on invalid bytes.
        if (teile[3] != "alle") {
            if (!teile[3].StartsWith("kind:", StringComparison.Ordinal)) {
                return null;
            }

            try {
                kind = new UTF8Encoding(false, true).GetString(Base64Url(teile[3].Substring(5)));
                ClientWert(kind);
            } catch (Exception ex) when (ex is FormatException or ArgumentException) {
                return null;
            }

            // Re-encoding must give exactly the same field, which rejects other spellings of the
            // same name.
            if (KindFeld(kind) != teile[3]) {
                return null;
            }
        }

        // The domain must already be in normalized form, as MarkerZeile writes it.
        if (!BrowseDomain.TryNormalize(teile[4], out var domain, out _) || domain != teile[4]) {
            return null;
        }

        return new ListenEintrag(teile[1], art.Value, domain, kind,
            sekunden != 0 ? DateTimeOffset.FromUnixTimeSeconds(sekunden) : null);
    }

    /// <summary>
    /// Writes the same five fields that ParseMarker reads, so a valid entry parses back equal to
    /// itself.
    /// </summary>
    internal static string MarkerZeile(ListenEintrag e) => string.Concat(
        Marker,
        e.Art == ListenArt.Sperre ? "sperre" : "freigabe",
        " ",
        e.Id,
        " ",
        e.Bis is { } ende ? ende.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) : "0",
        " ",
        e.Kind == null ? "alle" : KindFeld(e.Kind),
        " ",
        e.Domain);

    /// <summary>
    /// Base64url without padding. Example: "ab" gives "YWI=", written as "kind:YWI".
    /// </summary>
    private static string KindFeld(string kind) =>
        "kind:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(kind)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Base64Url(string s)
    {
        // Rejects an empty string and any character outside the url alphabet before decoding.
        if (s.Length == 0 || s.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))) {
            throw new FormatException();
        }

        var b64 = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding. Example: length 3 gets one "=", length 4 gets none.
        return Convert.FromBase64String(b64 + new string('=', (4 - b64.Length % 4) % 4));
    }

    /// <summary>Die AdGuard-Regel eines Eintrags: <c>||domain^</c> für Sperren, <c>@@||domain^$important</c> für Freigaben.</summary>
    public static string Regel(ListenEintrag e)
    {
        // Accepts only an already normalized domain and throws otherwise.
        if (!BrowseDomain.TryNormalize(e.Domain, out var domain, out _) || domain != e.Domain) {
            throw new ArgumentException("Domain nicht kanonisch");
        }

        // Allow rules always carry important; a child adds the client option before it. Example:
        // child Tab with a block gives "||beispiel.de^$client='Tab'".
        var client = e.Kind == null ? null : "client=" + ClientWert(e.Kind);
        if (e.Art != ListenArt.Sperre) {
            return "@@||" + domain + "^$" + (client == null ? "important" : client + ",important");
        }

        return "||" + domain + "^" + (client == null ? "" : "$" + client);
    }

    /// <summary>Gerätename als maskierter <c>$client</c>-Wert in einfachen Anführungszeichen.</summary>
    public static string ClientWert(string geraetName)
    {
        // Allows 1 to 64 characters, no leading or trailing whitespace, and only letters, digits
        // and the listed punctuation.
        if (string.IsNullOrEmpty(geraetName) || geraetName.Length > 64 || geraetName != geraetName.Trim()
            || !geraetName.All(c => char.IsLetterOrDigit(c) || c is ' ' or '"' or '\'' or '(' or ')' or ',' or '-' or '.' or '_' or '|')) {
            throw new ArgumentException("Gerätename als $client nicht sicher verwendbar", nameof(geraetName));
        }

        var sb = new StringBuilder("'");
        foreach (var c in geraetName) {
            // Quotes, comma and pipe get a backslash. Example: O'Neil becomes 'O\'Neil'.
            if (c is '"' or '\'' or ',' or '|') {
                sb.Append('\\');
            }
            sb.Append(c);
        }
        return sb.Append('\'').ToString();
    }

    public static bool DomainEingabe(string? eingabe, out string domain, out string? fehler)
    {
        domain = "";
        fehler = null;
        // Checks run in order: empty, length, control characters, trimming, inner whitespace,
        // filter syntax characters, normalization, public suffix. The first failure sets the
        // message.
        if (string.IsNullOrWhiteSpace(eingabe)) {
            fehler = "Bitte eine Domain eingeben, z. B. beispiel.de.";
            return false;
        }

        if (eingabe.Length > 1024) {
            fehler = "Die Eingabe ist zu lang (höchstens 1024 Zeichen).";
            return false;
        }

        if (eingabe.Any(char.IsControl)) {
            fehler = "Zeilenumbrüche und Steuerzeichen sind nicht erlaubt.";
            return false;
        }

        // Only plain spaces are trimmed; any other whitespace is rejected afterwards.
        var getrimmt = eingabe.Trim(' ');
        if (getrimmt.Any(c => char.IsControl(c) || char.IsWhiteSpace(c))) {
            fehler = "Zeilenumbrüche, Tabulatoren und Leerzeichen sind nicht erlaubt.";
            return false;
        }

        // These characters have meaning in filter rules, so rejecting them keeps the input from
        // adding syntax to the generated rule.
        if (getrimmt.IndexOfAny(['$', '|', '^', ',', '\'', '"', '\\', '!', '*', '~', '@', ';', '[', ']', '{', '}', '<', '>', '`']) >= 0) {
            fehler = "Regelzeichen wie $, |, ^, ! oder Kommas sind nicht erlaubt – bitte nur eine Domain oder Webadresse eingeben.";
            return false;
        }

        if (!BrowseDomain.TryNormalize(getrimmt, out var normalisiert, out var grund)) {
            fehler = grund ?? "Das ist keine gültige Domain.";
            return false;
        }

        // A bare suffix such as co.uk is rejected because a rule on it would cover many unrelated
        // sites.
        if (BrowseDomain.IsPublicSuffix(normalisiert)) {
            fehler = "Das ist eine Domain-Endung (z. B. co.uk), keine einzelne Website.";
            return false;
        }

        domain = normalisiert;
        return true;
    }
}
