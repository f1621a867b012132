/*
 * Enforces screen-time rules for the child account from inside the service, whether or not the
 * helper in the child's session is running. Meldung takes the helper's reports under the shared
 * lock, keeps the latest one as a snapshot and hands back the orders queued for that session. Takt
 * picks the child's session, checks against the service's own process list whether the helper is
 * alive, and loads Sicht with the helper's data, a checked copy or a helper-less view. It then
 * runs Waechter.Tick, whose callbacks queue orders or kill processes, counts unmonitored seconds
 * per day and reports the status.
 */
namespace FenvaRix;

// Kern des Windows-Dienstes: setzt die Zeitregeln fuer das Kinderkonto durch, auch wenn
// keine Oberflaeche offen ist. Der Helfer in der Sitzung des Kindes meldet Prozesse,
// Vordergrund und Leerlauf und holt sich Auftraege (Warnungen, Sperrseite, Beenden) ab.
// Fehlt der Helfer, sieht der Dienst die Prozesse der Sitzung selbst und zaehlt die
// unueberwachte Zeit.
public sealed partial class DienstKern
{
    private readonly WaechterKonfig konfig;
    private readonly ISitzungen sitzungen;
    private readonly IDienstStatusMelder melder;
    private readonly IDienstProzesse dienstProzesse;
    private readonly Func<DateTimeOffset> wall;
    private readonly Func<TimeSpan> mono;
    /// <summary>
    /// Falls back to the monotonic clock when no separate clock is passed in (see the constructor);
    /// snapshot freshness and kill deadlines are measured on this clock.
    /// </summary>
    private readonly Func<TimeSpan> wach;
    private readonly Sicht sicht;
    /// <summary>
    /// Latest helper snapshot; TaktKern drops it as soon as the child's active session differs from
    /// the session it came from.
    /// </summary>
    private Schnappschuss? letzte;
    /// <summary>
    /// wach value of the previous Takt, used to measure the span that is added to unmonitored time.
    /// </summary>
    private TimeSpan? letzterTakt;
    /// <summary>
    /// Child session seen in the last Takt; a change resets helferGesehen, lueckeSeit and
    /// letzterNeustart.
    /// </summary>
    private int? sitzungId;
    private bool helferGesehen;
    private TimeSpan? lueckeSeit;
    private TimeSpan? letzterNeustart;
    private DateTimeOffset? lueckeSeitWall;
    private bool lueckeGezaehlt;
    /// <summary>
    /// This counter and the ones below are reset together with unueberwacht when the rule's local
    /// day changes.
    /// </summary>
    private int luecken;
    private int neustarts;
    private long lueckeSekunden;
    private DateTimeOffset? letzteLuecke;
    private string? startFehler;
    private const string HelferExe = "VELVERIO-Waechter-Setup.exe";
    /// <summary>
    /// A report with more entries than this is rejected as a whole, not truncated.
    /// </summary>
    public const int MaxProzesse = 4096;
    /// <summary>
    /// When the queue is full, Auftrag drops the oldest order before adding a new one.
    /// </summary>
    public const int MaxAuftraege = 256;
    /// <summary>Wie lange die letzte Meldung des Helfers hoechstens zurueckliegen darf, damit er als laufend gilt.</summary>
    public static readonly TimeSpan HelferFrist = TimeSpan.FromSeconds(20);
    /// <summary>Wie lange der Helfer ein Programm selbst beenden darf, bevor der Dienst es beendet.</summary>
    public static readonly TimeSpan DienstBeendenFrist = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan HelferNeustartVerzug = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan HelferStartFrist = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan HelferErsterStart = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan HelferNeustartAbstand = TimeSpan.FromSeconds(30);
    private readonly IHelferStarter helferStarter;
    public TimeSpan ErsterStartNach { get; set; } = HelferStartFrist;
    /// <summary>
    /// The URL delegates are called on every request, so they can be replaced at runtime.
    /// </summary>
    public Func<string, string> SperrseitenUrl { get; set; } = _ => "";
    public Func<string> WebsiteSeitenUrl { get; set; } = () => "";
    public Func<string> KindSeitenUrl { get; set; } = () => "";
    /// <summary>
    /// Wach is the wach clock at the time of receipt and is compared against HelferFrist. Pid is
    /// the helper's own process id, or -1 when there is none or it could not be confirmed.
    /// </summary>
    private sealed record Schnappschuss(int Sitzung, int Pid, WaechterProzess Vordergrund,
        TimeSpan Leerlauf, List<WaechterProzess> Prozesse, TimeSpan Wach, DateTimeOffset Wall);

    /// <summary>
    /// Presents the current session and snapshot to Waechter as its system view; TaktKern sets both
    /// through Setzen before every Tick.
    /// </summary>
    sealed class Sicht : IWaechterSystem
    {
        DienstKern k;
        WtsSitzung? sitzung;
        Schnappschuss? schnapp;
        public Sicht(DienstKern k) => this.k = k;
        public int? Sitzung => sitzung?.Id;
        public void Setzen(WtsSitzung? s, Schnappschuss? sn)
        { sitzung = s; schnapp = sn; }
        public DateTimeOffset WallNow => k.wall();
        public TimeSpan Monotonic => k.mono();
        public TimeSpan WachZeit => k.wach();
        public int OwnSessionId => sitzung?.Id ?? -1;
        public int OwnPid => schnapp?.Pid ?? -1;
        public WaechterProzess? Foreground() => schnapp?.Vordergrund;
        /// <summary>
        /// Without a snapshot, idle time counts as unlimited; a helper-less snapshot from
        /// OhneHelfer carries zero idle time.
        /// </summary>
        public TimeSpan Idle() => schnapp?.Leerlauf ?? TimeSpan.MaxValue;
        /// <summary>
        /// With no session, the view counts as locked.
        /// </summary>
        public bool SessionLocked() => sitzung?.Gesperrt ?? true;
        public IReadOnlyList<WaechterProzess> Processes() =>
            schnapp?.Prozesse ?? new List<WaechterProzess>();
        /// <summary>
        /// Nothing is ended here directly. An end order is queued for the helper, and DienstBeenden
        /// starts or checks the service's own deadline. The method returns true in every case.
        /// </summary>
        public bool Kill(int pid, string expectedName)
        {
            k.Auftrag(new HelferAktion("beenden", ScreenTimePolicy.NormalizeApp(expectedName),
                Pid: pid));
            k.DienstBeenden(pid, expectedName);
            return true;
        }
        /// <summary>
        /// Queues a gentle close and backdates the deadline, so that the next Kill for the same pid
        /// and name ends the process at once.
        /// </summary>
        public bool Schliessen(int pid, string expectedName)
        {
            k.Auftrag(new HelferAktion("schliessen", ScreenTimePolicy.NormalizeApp(expectedName),
                Pid: pid));
            k.SanftVorgemerkt(pid, expectedName);
            return true;
        }
    }

    /// <summary>
    /// Turns Waechter's display callbacks into helper orders queued for the current session.
    /// </summary>
    sealed class AuftragsAnzeige : IWaechterAnzeige
    {
        DienstKern k;
        public AuftragsAnzeige(DienstKern k) => this.k = k;
        public void Warnung(UsageWarning warnung, string app, long restSekunden)
        {
            // Warning levels other than the three listed map to null and are not queued.
            var art = warnung switch
            {
                UsageWarning.FifteenMinutes => "warnung15",
                UsageWarning.FiveMinutes => "warnung5",
                UsageWarning.OneMinute => "warnung1",
                _ => null
            };
            // No warning is queued for LueckenApp, because no real program stands behind that
            // name.
            if (art != null && app != LueckenApp)
                k.Auftrag(new HelferAktion(art, app, RestSekunden: restSekunden));
        }
        public void Sperrseite(string app, BlockReason grund) =>
            Sperrseite(app, grund, null);
        public void Sperrseite(string app, BlockReason grund, SperrMeldung? meldung) =>
            k.Auftrag(new HelferAktion("sperrseite", app, Url: k.SperrseitenUrl(app),
                Grund: grund.ToString(), Meldung: meldung));
    }

    public Waechter Waechter { get; }

    public DienstKern(WaechterKonfig konfig, ISitzungen sitzungen, IPolicyChannel kanal,
        IDienstStatusMelder melder, WaechterStore store,
        Func<DateTimeOffset> wall, Func<TimeSpan> mono, IDienstProzesse dienstProzesse,
        WaechterOptionen? optionen = null, IHelferStarter? helferStarter = null,
        Func<TimeSpan>? wach = null)
    {
        this.wach = wach ?? mono;
        this.dienstProzesse = dienstProzesse;
        this.helferStarter = helferStarter!;
        this.konfig = konfig; this.sitzungen = sitzungen; this.melder = melder;
        this.wall = wall; this.mono = mono; this.store = store;
        sicht = new Sicht(this);
        // Waechter gets Sicht and AuftragsAnzeige, so its callbacks come back into this instance.
        // The default options use the child's id from the configuration.
        Waechter = new Waechter(sicht, kanal, new AuftragsAnzeige(this), store,
            optionen ?? new WaechterOptionen(false, null, konfig.KindId));
    }

    public void RegelzaehlerFuerRelayZuruecksetzen()
    {
        // Sets both rule versions to 0 and saves the state; store may be null, and then nothing is
        // saved.
        lock (sync)
        {
            Waechter.Zustand.RegelVersion = 0;
            Waechter.Zustand.BestaetigteRegelVersion = 0;
            store?.Speichern(Waechter.Zustand);
        }
    }

    /// <summary>Einziger Zugang fuer den Helfer einer Sitzung.</summary>
    public DienstAntwort Meldung(int clientSitzung, HelferMeldung m)
    {
        lock (sync)
        {
            // A question goes to Abfrage before the process list is checked, so a question needs
            // no process list.
            var frage = m?.Frage;
            if (frage != null) return Abfrage(clientSitzung, frage);
            // A null list, more than MaxProzesse entries or any null entry rejects the whole
            // report.
            if (m?.Prozesse == null || m.Prozesse.Count > MaxProzesse ||
                m.Prozesse.Any(p => p == null))
                return new DienstAntwort(false, "Meldung ungueltig", new List<HelferAktion>());
            // Absender ist die eingebaute Sitzungsnummer; nur das Kinderkonto zaehlt.
            var sitzung = sitzungen.Alle().FirstOrDefault(x => x.Id == clientSitzung);
            // The report is accepted only if the session exists and its SID matches the child's,
            // compared without regard to case.
            if (sitzung == null || !string.Equals(sitzung.BenutzerSid, konfig.KindSid,
                    StringComparison.OrdinalIgnoreCase))
                return new DienstAntwort(false, FehlerNichtKind, new List<HelferAktion>());

            // Processes and the foreground window from other sessions or with unusable names are
            // dropped; an unusable foreground becomes null.
            var prozesse = m.Prozesse.Where(p => p.SessionId == clientSitzung && NameOk(p.Name)).ToList();
            var vordergrund = m.Vordergrund is { } v && v.SessionId == clientSitzung && NameOk(v.Name) ? v : null;
            // Idle seconds are clamped to the range 0 to 86400, so -5 becomes 0 and 100000 becomes
            // 86400.
            letzte = new Schnappschuss(clientSitzung, m.Pid, vordergrund,
                TimeSpan.FromSeconds(Math.Clamp(m.LeerlaufSekunden, 0, 86400)), prozesse,
                wach(), wall());

            var antwort = auftraege.Where(a => a.Sitzung == clientSitzung).Select(a => a.Auftrag).ToList();
            // The whole queue is cleared, so each queued order is handed out at most once.
            auftraege.Clear();
            return new DienstAntwort(true, null, antwort);
        }
    }

    private DienstAntwort Abfrage(int clientSitzung, string frage)
    {
        // Checks the same session and SID as Meldung, because Meldung hands questions over before
        // its own check.
        var sitzung = sitzungen.Alle().FirstOrDefault(x => x.Id == clientSitzung);
        if (sitzung == null || !string.Equals(sitzung.BenutzerSid, konfig.KindSid,
                StringComparison.OrdinalIgnoreCase))
            return new DienstAntwort(false, FehlerNichtKind, new List<HelferAktion>());
        if (frage.StartsWith(MehrZeitFrage, StringComparison.Ordinal))
        {
            var app = ScreenTimePolicy.NormalizeApp(frage[MehrZeitFrage.Length..]);
            if (!NameOk(app)) return new DienstAntwort(false, "Programm ungueltig", new List<HelferAktion>());
            var status = Waechter.Status(app);
            // More time can be asked for only while the app is blocked and the block does not come
            // from a program rule.
            if (!status.Gesperrt)
                return new DienstAntwort(false, TextMehrZeitNichtGesperrt, new List<HelferAktion>());
            if (status.Grund == BlockReason.Program)
                return new DienstAntwort(false, TextMehrZeitProgrammGesperrt, new List<HelferAktion>());
            Waechter.MehrZeitVormerken(app);
            return new DienstAntwort(true, null,
                new List<HelferAktion>(1) { new HelferAktion("mehr-zeit", app) });
        }
        if (frage.StartsWith(FreigabeFrage, StringComparison.Ordinal))
        {
            var app = ScreenTimePolicy.NormalizeApp(frage[FreigabeFrage.Length..]);
            if (!NameOk(app)) return new DienstAntwort(false, "Programm ungueltig", new List<HelferAktion>());
            var bitte = Waechter.ProgrammBitten(app);
            // If a request is already waiting for the parents, that exact error text still counts
            // as success.
            if (bitte.Anfrage == null && bitte.Fehler != "Für dieses Programm wartet schon eine Anfrage auf deine Eltern.")
                return new DienstAntwort(false, bitte.Fehler, new List<HelferAktion>());
            return new DienstAntwort(true, null,
                new List<HelferAktion>(1) { new HelferAktion("freigabe", app) });
        }
        if (frage == Infobereich.Frage)
            return new DienstAntwort(true, null,
                new List<HelferAktion>(1) { Infobereich.Aktion(Waechter.InfobereichStand()) });
        if (frage == KinderEinstieg.Frage)
        {
            var adresse = KindSeitenUrl();
            if (!KinderEinstieg.AdresseGueltig(adresse))
                return new DienstAntwort(false, FehlerKeineSeite, new List<HelferAktion>());
            return new DienstAntwort(true, null,
                new List<HelferAktion>(1) { new HelferAktion(KinderEinstieg.Frage, "", Url: adresse) });
        }
        // Any remaining question other than the website entry is unknown.
        if (frage != WebsiteEinstieg.Frage)
            return new DienstAntwort(false, "Frage unbekannt", new List<HelferAktion>());
        var websiteAdresse = WebsiteSeitenUrl();
        if (!WebsiteEinstieg.AdresseGueltig(websiteAdresse))
            return new DienstAntwort(false, FehlerKeineSeite, new List<HelferAktion>());
        return new DienstAntwort(true, null,
            new List<HelferAktion>(1) { new HelferAktion(WebsiteEinstieg.Frage, "", Url: websiteAdresse) });
    }

    /// <summary>
    /// A name needs 1 to 260 characters and no control characters, so "", a 261-character name and
    /// "a\tb" all fail.
    /// </summary>
    static bool NameOk(string? n) =>
        n is { Length: > 0 and <= 260 } &&
        !n.Any(char.IsControl);

    /// <summary>Ein Durchlauf: Regel ueberwachen, unueberwachte Zeit feststellen, Status melden.</summary>
    public DienstStatus Takt()
    {
        // Any exception except cancellation and out-of-memory becomes the status "takt-fehler:"
        // plus the type name, with the offline flag set.
        try { return TaktKern(); }
        catch (Exception ex) when (ex is not OperationCanceledException
            and not OutOfMemoryException)
        {
            var fallback = new DienstStatus("takt-fehler:" + ex.GetType().Name, wall(),
                sicht.Sitzung, letzte?.Wall, unueberwacht, Waechter.Zustand.RegelVersion, true);
            try { melder.Melden(fallback); }
            catch (Exception melderFehler)
                when (melderFehler is not OutOfMemoryException)
            {
                // A failure of the reporter while sending the fallback is added to the status text
                // and not thrown again.
                fallback = fallback with { Zustand = fallback.Zustand + "+melder:" +
                                                     melderFehler.GetType().Name };
            }
            return fallback;
        }
    }

    private DienstStatus TaktKern()
    {
        lock (sync)
        {
            // Of several active sessions of the child, the one with the lowest id is used.
            var kind = sitzungen.Alle()
                .Where(x => string.Equals(x.BenutzerSid, konfig.KindSid, StringComparison.OrdinalIgnoreCase)
                            && x.Aktiv)
                .OrderBy(x => x.Id)
                .FirstOrDefault();

            if (kind == null || (letzte != null && letzte.Sitzung != kind.Id))
            {
                // Drops queued orders that are not for the current child session, and all of them
                // when no child is signed in.
                auftraege.RemoveAll(a => kind == null || a.Sitzung != kind.Id);
                if (letzte != null && letzte.Sitzung != kind?.Id) letzte = null;
            }
            var wach = this.wach();
            if (kind?.Id != sitzungId)
            { sitzungId = kind?.Id; helferGesehen = false; lueckeSeit = null; letzterNeustart = null; }
            // The service's own view of the session's processes; null means it could not be read.
            var echt = kind != null ? dienstProzesse.Sitzung(kind.Id) : null;
            // The helper counts as running only if its last report is at most 20 s old on the wach
            // clock. When the service can see processes, the reported pid must also belong to the
            // helper's exe. For example, a report at 100 s seen at 125 s is 25 s old, which is
            // more than 20 s, so the helper is not running.
            var helferLaeuft = kind != null && letzte != null && wach - letzte.Wach <= HelferFrist &&
                (echt == null || HelferLaeuft(echt, letzte.Pid));
            if (helferLaeuft) helferGesehen = true;
            prozesseUngeprueft = kind != null && echt == null;
            // There are three cases: the helper's report checked against the service's processes,
            // the report taken unchecked, or a helper-less view.
            sicht.Setzen(kind,
                helferLaeuft
                    ? (echt != null ? Geprueft(letzte!, echt) : letzte)
                    : (kind != null ? OhneHelfer(kind.Id, echt, wach) : null));

            // Vormerkungen fuer Prozesse, die nicht mehr laufen, verwerfen.
            if (echt != null)
                foreach (var schluessel in beendenSeit.Keys
                    .Where(x => !echt.Any(p => p != null && p.Pid == x.Pid)).ToList())
                    beendenSeit.Remove(schluessel);

            // Runs after Setzen, so Waechter sees this Takt's data, and its Kill or Schliessen
            // calls queue orders for the current session.
            var status = Waechter.Tick();
            // Tageszaehler zuruecksetzen, sobald der Ortstag der Regel wechselt.
            var tag = (Waechter.Zustand.Regel?.LocalDate(status.Zeit)
                       ?? DateOnly.FromDateTime(status.Zeit.Date));
            // The first Takt always resets, because unueberwachtTag starts at its default value.
            if (tag != unueberwachtTag)
                (unueberwachtTag, unueberwacht, luecken, lueckeSekunden, neustarts,
                    letzteLuecke, lueckeGezaehlt) =
                    (tag, 0, 0, 0, 0, (DateTimeOffset?)null, false);

            TimeSpan spanne;
            // The span is zero on the first Takt or when the clock did not move forward.
            if (letzterTakt is { } v && wach > v)
            {
                spanne = wach - v;
            }
            else
            {
                spanne = TimeSpan.Zero;
            }
            var spanneKlamm = spanne;
            // The span is capped at Waechter.MaxLuecke, so a long pause between two Takts adds at
            // most that much.
            if (spanneKlamm > Waechter.MaxLuecke)
            {
                spanneKlamm = Waechter.MaxLuecke;
            }
            // Unmonitored time grows only while the child's session is unlocked and either the
            // helper is missing or its processes cannot be checked. Whole seconds are taken, so
            // 2.9 s adds 2.
            if (kind is { Gesperrt: false } && (!helferLaeuft || prozesseUngeprueft))
                unueberwacht += (long)spanneKlamm.TotalSeconds;
            letzterTakt = wach;
            Helferschutz(kind, helferLaeuft, wach, spanneKlamm);

            // The order of the checks sets priority, so a locked session is reported as "gesperrt"
            // even when the helper is missing.
            var zustand = kind == null ? "kind-nicht-angemeldet"
                : kind.Gesperrt ? "gesperrt"
                : !helferLaeuft ? "helfer-fehlt"
                : prozesseUngeprueft ? "prozesse-ungeprueft"
                : Waechter.Zustand.Regel == null ? "keine-regel"
                : "ok";

            var ds = new DienstStatus(zustand, status.Zeit, kind?.Id, letzte?.Wall,
                unueberwacht, Waechter.Zustand.RegelVersion, status.Offline);
            // Only I/O and access errors are swallowed here; other reporter errors reach the
            // fallback in Takt.
            try { melder.Melden(ds); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return ds;
        }
    }
    private static bool HelferLaeuft(IReadOnlyList<WaechterProzess> echt, int pid) =>
        echt.Any(p => p != null && p.Pid == pid &&
            string.Equals(p.Name, HelferExe,
                StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Booking goes to a made-up foreground process with pid 0 named LueckenApp. The pid is -1 and
    /// idle time is zero. The process list comes from the service's own view, or is empty when that
    /// view is null.
    /// </summary>
    private Schnappschuss OhneHelfer(int sitzung,
        IReadOnlyList<WaechterProzess>? echt, TimeSpan jetzt)
    {
        var prozesse = echt?.Where(p => p != null && p.SessionId == sitzung && NameOk(p.Name)).ToList()
                       ?? new List<WaechterProzess>();
        return new Schnappschuss(sitzung, -1, new WaechterProzess(0, LueckenApp, sitzung),
            default, prozesse, jetzt, wall());
    }

    private static Schnappschuss Geprueft(Schnappschuss m, IReadOnlyList<WaechterProzess>? echt)
    {
        // The service's process list is taken as authoritative. The helper only adds its
        // HatFenster flags, matched by pid and normalized name, and processes only the helper
        // reported are dropped.
        if (echt == null) return m;
        // Fensterangaben des Helfers auf die vom Dienst selbst gesehenen Prozesse uebertragen.
        var fenster = new Dictionary<(int Pid, string Name), bool>();
        foreach (var p in m.Prozesse)
            if (p?.HatFenster is { } hat)
                fenster[(p.Pid, ScreenTimePolicy.NormalizeApp(p.Name))] = hat;
        var geprueft = echt
            .Where(p => p != null && p.SessionId == m.Sitzung && NameOk(p.Name))
            .Select(p => fenster.TryGetValue((p.Pid, ScreenTimePolicy.NormalizeApp(p.Name)), out var mitFenster)
                ? p with { HatFenster = mitFenster }
                : p)
            .ToList();
        var helferDabei = geprueft.Any(p => p.Pid == m.Pid &&
            string.Equals(p.Name, HelferExe, StringComparison.OrdinalIgnoreCase));
        // The helper's pid is kept only if the checked list contains its exe under that pid;
        // otherwise it is -1.
        return m with { Prozesse = geprueft, Pid = helferDabei ? m.Pid : -1 };
    }

    /// <summary>
    /// Platzhalter-Programm, auf das die Zeit ohne laufenden Helfer gebucht wird.
    /// </summary>
    public const string LueckenApp = "waechter-helfer-fehlt";

    public const string FehlerNichtKind = "Sitzung gehoert nicht zum Kinderkonto";
    public const string FehlerKeineSeite = "Seite nicht verfuegbar";
    /// <summary>
    /// Question prefix; the app name follows directly after the colon.
    /// </summary>
    public const string MehrZeitFrage = "mehr-zeit:";
    public const string FreigabeFrage = "freigabe:";
    public const string TextMehrZeitNichtGesperrt = "Dieses Programm ist gerade nicht gesperrt.";
    public const string TextMehrZeitProgrammGesperrt =
        "Dieses Programm haben deine Eltern gesperrt. Mehr Zeit hilft hier nicht.";

    /// <summary>Was der Helferschutz zuletzt festgestellt hat.</summary>
    public HelferSchutzStatus HelferSchutz
    {
        get
        {
            lock (sync)
            {
                // "fehlt" once the gap has been counted, "verzug" while a gap has begun but has
                // not been counted yet.
                var zustand = sitzungId == null ? "kein-kind"
                    : lueckeSeit == null ? "ok"
                    : lueckeGezaehlt ? "fehlt" : "verzug";
                var seit = lueckeSeit is { } l ? lueckeSeitWall : null;
                return new HelferSchutzStatus(zustand, seit, luecken, lueckeSekunden,
                    neustarts, letzteLuecke, startFehler);
            }
        }
    }
    /// <summary>
    /// Unmonitored seconds for the current local day.
    /// </summary>
    private long unueberwacht;
    private DateOnly unueberwachtTag;
    /// <summary>
    /// Meldung, TaktKern, HelferSchutz and RegelzaehlerFuerRelayZuruecksetzen take this lock.
    /// </summary>
    private readonly System.Threading.Lock sync = new();
    private bool prozesseUngeprueft;
    private readonly WaechterStore? store;
    /// <summary>
    /// Each order is tagged with the session that was current when it was queued.
    /// </summary>
    private readonly List<(int Sitzung, HelferAktion Auftrag)> auftraege = new();
    /// <summary>
    /// Keyed by pid and normalized name; the value is the wach time from which the end deadline is
    /// counted.
    /// </summary>
    private readonly Dictionary<(int Pid, string Name), TimeSpan> beendenSeit = new();

    /// <summary>
    /// The first call only records the time. Later calls end the process once DienstBeendenFrist
    /// has passed, for example recorded at 50 s, nothing at 58 s, ended at 60 s. The entry is
    /// removed only when ending succeeds, so a failed attempt is retried on the next call.
    /// </summary>
    private void DienstBeenden(int pid, string name)
    {
        if (sicht.Sitzung is not { } sitzung) return;
        var schluessel = (pid, ScreenTimePolicy.NormalizeApp(name));
        var jetzt = wach();
        if (!beendenSeit.TryGetValue(schluessel, out var seit))
        {
            beendenSeit[schluessel] = jetzt;
            return;
        }
        if (jetzt - seit >= DienstBeendenFrist &&
            dienstProzesse.Beenden(pid, name, sitzung))
            beendenSeit.Remove(schluessel);
    }

    private void SanftVorgemerkt(int pid, string name)
    {
        if (sicht.Sitzung == null) return;
        var schluessel = (pid, ScreenTimePolicy.NormalizeApp(name));
        // Backdated by the full deadline: at 100 s it records 90 s, so a Kill at 100 s ends the
        // process right away. TryAdd keeps an existing, earlier entry.
        beendenSeit.TryAdd(schluessel, wach() - DienstBeendenFrist);
    }

    private void Auftrag(HelferAktion a)
    {
        // Without a current session, orders are dropped.
        if (sicht.Sitzung is not { } sitzung) return;
        // Doppelte Beenden-Auftraege zusammenfassen.
        if (a.Art == "beenden" && auftraege.Any(x => x.Sitzung == sitzung && x.Auftrag == a)) return;
        if (auftraege.Count >= MaxAuftraege) auftraege.RemoveAt(0);
        auftraege.Add((sitzung, a));
    }
}
