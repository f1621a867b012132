namespace FenvaRix;

/// <summary>Wann die erlaubte Zeit zuerst wieder beginnt – unmittelbar aus der Regel.</summary>
public sealed record WiederFrei(DateTimeOffset? Zeit, string? Uhrzeit, string? Tag) {
  /// <summary>Was die Sperrseite schreibt; ohne Uhrzeit nichts.</summary>
  public string? Text => Uhrzeit is null ? null : Tag is null ? Uhrzeit : $"{Tag} {Uhrzeit}";
  /// <summary>Ob der Zeitpunkt bekannt ist (unbekannt: alle drei Felder null).</summary>
  public bool Bekannt => Zeit is not null;
}

/// <summary>
/// Die nächste Stelle, an der Zeit wieder frei ist – gleich dieser
/// Regel, keine zweite Rechnung.
/// </summary>
/// <remarks>
/// Sie geht die Grenzen der Regel selbst durch, von heute über acht Tage, so wie die
/// Prüfung auch. Die erste Stelle, von der an nichts mehr sperrt, ist die Antwort; weiter weg
/// wird nicht geraten.
/// </remarks>
public static class ZeitAusblick {
  public const int TageVoraus = 8;

  /// <summary>
  /// Die Stelle, von der an wieder Zeit frei ist, je nachdem, worum es geht.
  /// </summary>
  public static DateTimeOffset? NaechsteErlaubteZeit(
      ScreenTimePolicy p, ScreenTimeLedger ledger,
      IReadOnlyList<ScreenTimeGrant> grants, DateTimeOffset now,
      string? app = null, long andereSekunden = 0) {
    // "Today" is the policy's local date of now, not of each candidate, so other apps' seconds
    // apply only on that date.
    DateOnly heute = p.LocalDate(now);
    bool Frei(DateTimeOffset t) {
      // Die Sekunden anderer Apps zählen nur am heutigen Tag.
      long e = p.LocalDate(t) == heute ? andereSekunden : 0;
      UsageDecision d = app is null
          ? ScreenTimeEngine.EvaluateUebersicht(p, ledger, grants, t, e)
          : ScreenTimeEngine.Evaluate(p, ledger, grants, t, app, false, e);
      return d.State != UsageState.Blocked;
    }
    // Already free returns now unchanged; WiederFreiFuer treats that as "nothing to show".
    if (Frei(now)) return now;
    foreach (DateTimeOffset k in Kandidaten(p, grants, now))
      if (Frei(k)) return p.ToLocal(k);
    // Null means nothing within the eight-day horizon frees the time.
    return null;
  }

  /// <summary>Was die Sperrseite schreibt, je nachdem, worum es geht.</summary>
  public static WiederFrei? WiederFreiFuer(
      ScreenTimePolicy p, ScreenTimeLedger ledger,
      IReadOnlyList<ScreenTimeGrant> grants, DateTimeOffset now,
      string? app = null, long andereSekunden = 0) {
    DateTimeOffset? wann = NaechsteErlaubteZeit(p, ledger, grants, now, app, andereSekunden);
    if (wann == now) return null;
    // Blocked with no known end still yields a record, with every field null, so the caller can
    // tell it apart from "not blocked".
    return wann is null ? new WiederFrei(null, null, null) : Beschreiben(p, now, wann.Value);
  }

  /// <summary>Wann es wieder frei wird, in Worten und Zahlen.</summary>
  public static WiederFrei Beschreiben(
      ScreenTimePolicy p, DateTimeOffset now, DateTimeOffset t) {
    DateTimeOffset zeit = p.ToLocal(t);
    // Day distance compares local calendar dates. Example: now Monday 22:00, free Tuesday 08:00
    // gives 1, which becomes "morgen 08:00".
    int tage = DateOnly.FromDateTime(zeit.DateTime).DayNumber - p.LocalDate(now).DayNumber;
    // Seven days or more gets the date too, since the weekday alone would repeat, e.g. "Montag,
    // 14.03.".
    string? tag = tage <= 0 ? null : tage == 1 ? "morgen"
        : tage < 7 ? Wochentage[(int)zeit.DayOfWeek]
        : Wochentage[(int)zeit.DayOfWeek] + ", " + zeit.ToString("dd.MM.", System.Globalization.CultureInfo.InvariantCulture);
    return new WiederFrei(t, zeit.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture), tag);
  }

  /// <summary>Das Fenster, in dem man gerade ist – auch eines, das gestern begann.</summary>
  public static ScheduleWindow? AktuellesFenster(ScreenTimePolicy p, DateTimeOffset now) {
    DateTimeOffset zeit = p.ToLocal(now);
    DateOnly heute = DateOnly.FromDateTime(zeit.DateTime);
    TimeOnly jetzt = TimeOnly.FromDateTime(zeit.DateTime);
    // A window that crosses midnight counts today from its start onward, and yesterday's only
    // until its end; windows with no allowed category are skipped.
    return p.ScheduleFor(heute)
        .Where(w => w.AllowedCategories.Count > 0
            && (w.End < w.Start ? jetzt >= w.Start : jetzt >= w.Start && jetzt < w.End))
        .Concat(p.ScheduleFor(heute.AddDays(-1))
            .Where(w => w.AllowedCategories.Count > 0 && w.End < w.Start && jetzt < w.End))
        .FirstOrDefault();
  }

  /// <summary>Ob ein Zeitplan überhaupt gilt – nur dann ist eine Stelle auszumachen.</summary>
  public static bool HatZeitplan(ScreenTimePolicy p, DateTimeOffset now) {
    DateOnly heute = p.LocalDate(now);
    return p.ScheduleFor(heute).Count > 0
        || p.ScheduleFor(heute.AddDays(-1)).Any(w => w.End < w.Start);
  }

  private static IEnumerable<DateTimeOffset> Kandidaten(
      ScreenTimePolicy p, IReadOnlyList<ScreenTimeGrant> grants, DateTimeOffset now) {
    TimeZoneInfo zone = p.Zone();
    DateOnly heute = p.LocalDate(now);
    // Horizon end is local midnight eight days on; Min picks the earlier instant when that time is
    // ambiguous.
    DateTimeOffset ende = Instants(heute.AddDays(TageVoraus).ToDateTime(TimeOnly.MinValue), zone).Min();
    var liste = new List<DateTimeOffset>();
    void Stelle(DateOnly d, TimeOnly t) => liste.AddRange(Instants(d.ToDateTime(t), zone));
    // Starts one day back so yesterday's windows that cross midnight still supply today's end
    // boundary.
    for (DateOnly d = heute.AddDays(-1); d < heute.AddDays(TageVoraus); d = d.AddDays(1)) {
      // Every local midnight is a candidate, because budgets and day rules can change at the day
      // boundary.
      Stelle(d.AddDays(1), TimeOnly.MinValue);
      foreach (ScheduleWindow w in p.ScheduleFor(d)) {
        Stelle(d, w.Start);
        Stelle(w.End < w.Start ? d.AddDays(1) : d, w.End);
      }
      foreach (TimeWindow w in p.RulesFor(d).Downtime) {
        Stelle(d, w.Start);
        Stelle(w.CrossesMidnight ? d.AddDays(1) : d, w.End);
      }
    }
    foreach (ScreenTimeGrant g in grants) {
      if (g.From is DateTimeOffset von) liste.Add(von);
      if (g.Until is DateTimeOffset bis) liste.Add(bis);
    }
    liste.AddRange(Umstellungen(now, ende, zone));
    // Only instants after now and up to the horizon are kept; sorting makes the caller's first hit
    // the earliest.
    return liste.Where(t => t > now && t <= ende).Distinct().Order();
  }

  /// <summary>
  /// Die Augenblicke zu einer lokalen Uhrzeit – eine ausgefallene Zeit rückt minutenweise
  /// vor, eine doppelte gibt beide.
  /// </summary>
  private static IEnumerable<DateTimeOffset> Instants(DateTime local, TimeZoneInfo zone) {
    // Time skipped by a clock change is truncated to the minute and moved forward to the first
    // valid minute.
    if (zone.IsInvalidTime(local)) {
      local = new DateTime(local.Year, local.Month, local.Day, local.Hour, local.Minute, 0);
      while (zone.IsInvalidTime(local))
        local = local.AddMinutes(1);
    }
    // A time that occurs twice yields both offsets, so both instants are tested.
    TimeSpan[] versaetze = zone.IsAmbiguousTime(local)
        ? zone.GetAmbiguousTimeOffsets(local)
        : [zone.GetUtcOffset(local)];
    return versaetze.Select(versatz => new DateTimeOffset(local, versatz));
  }

  /// <summary>
  /// Die Augenblicke, in denen die Zone ihren Versatz wechselt
  /// – stundenweise abgefragt, damit keine Umstellung übersehen wird.
  /// </summary>
  private static IEnumerable<DateTimeOffset> Umstellungen(
      DateTimeOffset from, DateTimeOffset to, TimeZoneInfo zone) {
    for (DateTimeOffset a = from; a < to;) {
      DateTimeOffset ende = a.AddHours(1) < to ? a.AddHours(1) : to;
      // Checked hourly; two changes within one hour would cancel out and go unnoticed.
      TimeSpan ab = zone.GetUtcOffset(a), bis = zone.GetUtcOffset(ende);
      if (ab != bis) {
        // Binär auf die erste Stelle mit dem neuen Versatz – auf den Tick genau.
        long lo = a.UtcTicks, hi = ende.UtcTicks;
        // Invariant: lo still has the old offset and hi already has the new one; hi is the first
        // tick of the change.
        while (hi - lo > 1) {
          long mittel = lo + (hi - lo) / 2;
          if (zone.GetUtcOffset(new DateTimeOffset(mittel, TimeSpan.Zero)) == ab)
            lo = mittel;
          else
            hi = mittel;
        }
        yield return new DateTimeOffset(hi, TimeSpan.Zero);
      }
      a = ende;
    }
  }

  private static readonly string[] Wochentage =
      ["Sonntag", "Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag"];
}
