using System.Globalization;

namespace FenvaRix;

public static partial class VorschauHost
{
    /// <summary>
    /// Die simulierte Familie der Vorschau: je Kind eine eigene Regel (aus der Cockpit-Vorlage),
    /// Zaehlung, Freigaben, Zeit-Bitten und Website-Anfragen, ausgewertet mit der echten
    /// Bildschirmzeit-Logik. Nur im Speicher; keine Geraetewirkung. Jede Aenderung ist atomar:
    /// eine abgelehnte laesst den Stand unveraendert. Rueckgabe der Aenderungen: Fehlertext oder null.
    /// </summary>
    public sealed class FamilySim
    {
        const string Eltern = "Eltern (Vorschau)";
        const string Browser = "chrome.exe";
        const string Spiel = "minecraft.exe";

        /// <summary>
        /// Regel is created once per child and never replaced. Resets clear usage and grants but
        /// leave the rule.
        /// </summary>
        sealed class Kind(string id, string name)
        {
            public string Id { get; } = id;
            public string Name { get; } = name;
            public ScreenTimePolicy Regel { get; } = CockpitRegel.Vorlage();
            public ScreenTimeLedger Zaehlung { get; set; } = new();
            public List<ScreenTimeGrant> Freigaben { get; } = [];
        }

        readonly Func<DateTimeOffset> uhr;
        /// <summary>
        /// One lock guards all state, and every public method takes it. KindStand is called only
        /// from inside Snapshot's lock.
        /// </summary>
        readonly Lock sync = new();
        readonly List<Kind> kinder =
            [new("olivia", "Olivia"), new("vinzent", "Vinzent"), new("welrovel", "Welrovel"), new("bratatra", "Bratatra")];
        readonly IReadOnlyList<string> hinweise = AppCategoryCatalog.LoadDefault().Hinweise;
        ScreenTimeRequests anfragen = new();
        BrowseRequests web = new();
        /// <summary>
        /// Only shown as uhr in the snapshot. The simulated time comes from versatz alone.
        /// </summary>
        string modus = "jetzt";
        TimeSpan versatz = TimeSpan.Zero;

        public FamilySim(Func<DateTimeOffset> jetzt) => uhr = jetzt;

        /// <summary>
        /// The simulated time is real time plus versatz, so after SetClock the clock keeps running
        /// from the chosen start.
        /// </summary>
        DateTimeOffset Jetzt => uhr() + versatz;
        Kind? Finden(string id) => kinder.FirstOrDefault(k => k.Id == id);

        public string? SetRule(string kind, RegelAenderung r)
        {
            lock (sync) return Finden(kind) is { } k ? RegelOps.Regel(k.Regel, r) : "Unbekanntes Kind";
        }

        public string? SetAppCategory(string kind, AppKategorieAenderung r)
        {
            lock (sync) return Finden(kind) is { } k ? RegelOps.AppKategorie(k.Regel, r) : "Unbekanntes Kind";
        }

        public string? SetSchedule(string kind, ZeitplanAenderung r)
        {
            // The current local date under the child's own rule is passed along for the schedule
            // change.
            lock (sync) return Finden(kind) is { } k ? RegelOps.Zeitplan(k.Regel, r, k.Regel.LocalDate(Jetzt)) : "Unbekanntes Kind";
        }

        /// <summary>
        /// Eltern- und Kind-Aktionen der Simulation. Simulierte Nutzung zaehlt ab jetzt, wie die
        /// Zaehlung des Waechters (Pausen und "heute unbegrenzt" zaehlen nicht). Ein Kind, das die
        /// Simulation nicht kennt, aendert nichts.
        /// </summary>
        public string? Action(string kind, string aktion)
        {
            lock (sync)
            {
                // An unknown child gives null, not an error, unlike SetRule.
                if (Finden(kind) is not { } k) return null;
                var jetzt = Jetzt;
                var p = k.Regel;
                switch (aktion)
                {
                    case "pause": k.Freigaben.Add(ScreenTimeGrant.PauseUntil(jetzt, jetzt.AddMinutes(30), Eltern)); break;
                    // Only pauses active now are removed. Expired or later pauses stay.
                    case "pause-ende": k.Freigaben.RemoveAll(g => g.Kind == GrantKind.PauseUntil && g.ActiveAt(jetzt)); break;
                    case "plus15": k.Freigaben.Add(ScreenTimeGrant.ExtraMinutes(p, jetzt, 15, Eltern)); break;
                    case "unbegrenzt": k.Freigaben.Add(ScreenTimeGrant.UnlimitedToday(p, jetzt, Eltern)); break;
                    // The usage runs from now to 30 minutes later. The simulated clock is not
                    // moved forward.
                    case "web30": k.Zaehlung.Add(p, jetzt, jetzt.AddMinutes(30), Browser, k.Freigaben); break;
                    case "spiel30": k.Zaehlung.Add(p, jetzt, jetzt.AddMinutes(30), Spiel, k.Freigaben); break;
                    case "eine-minute":
                        // Null means no minute was granted. The message is returned and nothing is
                        // added.
                        if (ScreenTimeEngine.TryOneMoreMinute(p, k.Zaehlung, k.Freigaben, jetzt, Browser) is not { } minute)
                            return "Noch eine Minute gibt es nur einmal am Tag und nur, wenn gesperrt ist.";
                        k.Freigaben.Add(minute);
                        break;
                    case "anfrage":
                        // The request records the reason the browser is limited right now.
                        var d = ScreenTimeEngine.Evaluate(p, k.Zaehlung, k.Freigaben, jetzt, Browser);
                        anfragen.Create(k.Id, d.Reason, Browser, null, jetzt);
                        break;
                    // Only this child's requests and web grants are removed. Its rule stays.
                    case "zuruecksetzen":
                        k.Zaehlung = new();
                        k.Freigaben.Clear();
                        anfragen.Items.RemoveAll(r => r.ChildId == k.Id);
                        web.Items.RemoveAll(r => r.ChildId == k.Id);
                        web.Grants.RemoveAll(g => g.ChildId == k.Id);
                        break;
                    default: return "Unbekannte Aktion";
                }
                return null;
            }
        }

        /// <summary>Entscheidet eine Zeit-Bitte: 15, 60, tag oder nein.</summary>
        public string? Decide(string id, string option)
        {
            lock (sync)
            {
                if (anfragen.Get(id) is not { } r || Finden(r.ChildId) is not { } k) return "Anfrage unbekannt";
                var jetzt = Jetzt;
                // Expiry runs first, at the same instant that the decision uses.
                anfragen.ExpireStale(k.Regel, jetzt);
                try
                {
                    // "nein" is handled before the option mapping, so it never reaches Approve.
                    if (option == "nein") { anfragen.Deny(id, Eltern, jetzt); return null; }
                    ApprovalOption? wahl = option switch
                    {
                        "15" => ApprovalOption.Minutes15,
                        "60" => ApprovalOption.Hour1,
                        "tag" => ApprovalOption.RestOfDay,
                        _ => null,
                    };
                    if (wahl is null) return "Unbekannte Option";
                    // The grant is added only if Approve returns. If it throws, Freigaben stays
                    // unchanged.
                    k.Freigaben.Add(anfragen.Approve(id, wahl.Value, Eltern, k.Regel, jetzt));
                    return null;
                }
                catch (InvalidOperationException e) { return e.Message; }
            }
        }

        /// <summary>
        /// Uhr der Simulation: jetzt (echte Zeit), nachmittag (Schultag 16:00) oder samstag (16:00).
        /// Setzt die Simulation zurueck (Nutzung, Freigaben, Anfragen, Websites); Regeln bleiben.
        /// </summary>
        public string? SetClock(string modus)
        {
            lock (sync)
            {
                var echt = uhr();
                // The local date and time zone come from the first child's rule, and all children
                // share this clock.
                var p = kinder[0].Regel;
                var heute = p.LocalDate(echt);
                // Null means real time. DateOnly.MinValue marks an unknown mode.
                DateOnly? tag = modus switch
                {
                    "jetzt" => null,
                    "nachmittag" => heute.DayOfWeek switch
                    {
                        DayOfWeek.Saturday => heute.AddDays(-1),
                        DayOfWeek.Sunday => heute.AddDays(-2),
                        _ => heute,
                    },
                    "samstag" => heute.AddDays(((int)DayOfWeek.Saturday - (int)heute.DayOfWeek + 7) % 7),
                    _ => DateOnly.MinValue,
                };
                // Checked before any state changes, so an unknown mode changes nothing.
                if (tag == DateOnly.MinValue) return "Unbekannter Uhrmodus";
                if (tag is { } t)
                {
                    var lokal = t.ToDateTime(new TimeOnly(16, 0));
                    // The offset is taken for 16:00 local time on the target day in the rule's
                    // zone, so that day's daylight-saving state applies. versatz is negative when
                    // the target lies in the past, such as nachmittag on a weekend.
                    versatz = new DateTimeOffset(lokal, p.Zone().GetUtcOffset(lokal)) - echt;
                }
                else versatz = TimeSpan.Zero;
                this.modus = modus;
                // Usage, grants and requests of all children start empty. Rules stay.
                foreach (var k in kinder) { k.Zaehlung = new(); k.Freigaben.Clear(); }
                anfragen = new();
                web = new();
                return null;
            }
        }

        public string? RequestBrowse(string kind, BrowseAnfrage a)
        {
            lock (sync)
            {
                if (Finden(kind) is not { } k) return "Unbekanntes Kind";
                var jetzt = Jetzt;
                web.ExpireStale(k.Regel, jetzt);
                // A missing note is stored as an empty string.
                try { web.Create(k.Id, a.Adresse, a.Notiz ?? "", jetzt); return null; }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException) { return e.Message; }
            }
        }

        /// <summary>Entscheidet eine Website-Anfrage: 15, 60, tag oder nein. Vortagsanfragen verfallen vorher.</summary>
        public string? DecideBrowse(string id, string option)
        {
            lock (sync)
            {
                if (web.Get(id) is not { } r || Finden(r.ChildId) is not { } k) return "Anfrage unbekannt";
                var jetzt = Jetzt;
                web.ExpireStale(k.Regel, jetzt);
                try
                {
                    if (option == "nein") { web.Deny(id, Eltern, jetzt); return null; }
                    BrowseApproval? wahl = option switch
                    {
                        "15" => BrowseApproval.Minutes15,
                        "60" => BrowseApproval.Hour1,
                        "tag" => BrowseApproval.RestOfDay,
                        _ => null,
                    };
                    if (wahl is null) return "Unbekannte Option";
                    web.Approve(id, wahl.Value, Eltern, k.Regel, jetzt);
                    return null;
                }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException) { return e.Message; }
            }
        }

        /// <summary>Beendet eine Website-Freigabe des Kindes sofort.</summary>
        public string? RevokeBrowse(string kind, string id)
        {
            lock (sync)
            {
                // The grant must belong to the named child, so another child's grant id is
                // refused.
                if (web.Grants.FirstOrDefault(g => g.Id == id && g.ChildId == kind) is null) return "Freigabe unbekannt";
                web.Revoke(id, Eltern, Jetzt);
                return null;
            }
        }

        /// <summary>
        /// Der ganze Stand fuer die Seite. Namen in camelCase und Aufzaehlungen als Text schon im
        /// Objekt selbst, unabhaengig von den JSON-Optionen des Aufrufers.
        /// </summary>
        public object Snapshot()
        {
            lock (sync)
            {
                var jetzt = Jetzt;
                var p0 = kinder[0].Regel;
                // Expiry in the snapshot uses the first child's rule for every child's requests.
                anfragen.ExpireStale(p0, jetzt);
                web.ExpireStale(p0, jetzt);
                return new
                {
                    zeit = p0.ToLocal(jetzt).ToString("ddd dd.MM. HH:mm", CultureInfo.GetCultureInfo("de-DE")),
                    uhr = modus,
                    kinder = kinder.Select(k => KindStand(k, jetzt)).ToList(),
                    kategorieKatalog = new { hinweise },
                    website = new
                    {
                        hinweis = "Simulation: Freigaben wirken nur hier als Fake-Regeln, nicht am Kinderfilter.",
                        regelnFake = web.DesiredRules(jetzt),
                    },
                };
            }
        }

        object KindStand(Kind k, DateTimeOffset jetzt)
        {
            var p = k.Regel;
            var heute = p.LocalDate(jetzt);
            var regeln = p.RulesFor(heute);
            var d = ScreenTimeEngine.Evaluate(p, k.Zaehlung, k.Freigaben, jetzt, Browser);
            var s = ScreenTimeEngine.Evaluate(p, k.Zaehlung, k.Freigaben, jetzt, Spiel);
            // Only the first downtime window of today is shown.
            var auszeit = regeln.Downtime.FirstOrDefault();
            // With no active pause, Max over the empty nullable sequence gives null, and pauseBis
            // stays null.
            var pause = k.Freigaben.Where(g => g.Kind == GrantKind.PauseUntil && g.ActiveAt(jetzt)).Select(g => g.Until).Max();
            string Zeit(TimeOnly t) => t.ToString("HH:mm", CultureInfo.InvariantCulture);
            object Plan(string tag, IReadOnlyList<ScheduleWindow> fenster) => new
            {
                tag,
                datum = tag == "heute" ? heute.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
                sonderplan = tag == "heute" && p.ScheduleOverrides.ContainsKey(heute),
                fenster = fenster.Select(w => new
                {
                    name = w.Name,
                    start = w.Start.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                    end = w.End.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                    allowedCategories = w.AllowedCategories.Order(StringComparer.Ordinal).ToList(),
                }).ToList(),
            };
            return new
            {
                id = k.Id,
                name = k.Name,
                tag = p.KindOf(heute) == DayKind.Weekend ? "Wochenende" : "Schultag",
                auszeit = auszeit is null ? null : Zeit(auszeit.Start) + "–" + Zeit(auszeit.End),
                status = d.State.ToString(),
                grund = d.Reason.ToString(),
                restSek = d.RemainingSeconds,
                warnung = d.Warning.ToString(),
                genutztMin = k.Zaehlung.UsedSeconds(heute) / 60,
                budgetMin = regeln.BudgetMinutes,
                extraMin = k.Freigaben.Where(g => g.Kind == GrantKind.ExtraMinutes && g.Day == heute).Sum(g => g.Minutes),
                spieleMin = k.Zaehlung.CategorySeconds(heute, "Spiele") / 60,
                spieleLimitMin = regeln.CategoryMinutes.TryGetValue("Spiele", out var spiele) ? spiele : (int?)null,
                spieleStatus = s.State.ToString(),
                spieleGrund = s.Reason.ToString(),
                pauseBis = pause is { } bis ? p.ToLocal(bis).ToString("HH:mm", CultureInfo.InvariantCulture) : null,
                anfragen = anfragen.Items.Where(r => r.ChildId == k.Id).Select(r => new
                {
                    id = r.Id,
                    status = r.Status.ToString(),
                    um = p.ToLocal(r.CreatedAt).ToString("HH:mm", CultureInfo.InvariantCulture),
                    notiz = r.Note,
                }).ToList(),
                regeln = new[] { ("schule", p.School), ("wochenende", p.Weekend) }.Select(x => new
                {
                    tag = x.Item1,
                    budget = x.Item2.BudgetMinutes,
                    kategorien = new SortedDictionary<string, int>(x.Item2.CategoryMinutes, StringComparer.Ordinal),
                    auszeitVon = x.Item2.Downtime.FirstOrDefault() is { } a ? Zeit(a.Start) : null,
                    auszeitBis = x.Item2.Downtime.FirstOrDefault() is { } b ? Zeit(b.End) : null,
                }).ToList(),
                zeitplaene = new[] { Plan("schule", p.School.Schedule), Plan("wochenende", p.Weekend.Schedule), Plan("heute", p.ScheduleFor(heute)) },
                appKategorien = new SortedDictionary<string, string>(p.AppCategories, StringComparer.Ordinal),
                immerErlaubt = p.AlwaysAllowed.Order(StringComparer.Ordinal).ToList(),
                webAnfragen = web.Items.Where(r => r.ChildId == k.Id).Select(r => new
                {
                    id = r.Id,
                    status = r.Status.ToString(),
                    domain = r.Domain,
                    erstellt = r.CreatedAt,
                    entschieden = r.DecidedAt,
                    notiz = r.Note,
                }).ToList(),
                webFreigaben = web.Grants.Where(g => g.ChildId == k.Id).Select(g => new
                {
                    id = g.Id,
                    domain = g.Domain,
                    bis = g.Until,
                    aktiv = g.IsActive(jetzt),
                    widerrufen = g.RevokedAt is not null,
                }).ToList(),
            };
        }
    }
}
