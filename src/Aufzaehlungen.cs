/*
 * Declares the shared enumerations. None of them sets explicit values, so each member takes its
 * declaration index starting at zero, and inserting or reordering members changes any stored
 * integer form.
 */
namespace FenvaRix;

public enum Action1Freshness {
  Live,
  Cached,
  Stale,
}

public enum Action1Region {
  Europe,
  NorthAmerica,
  NorthAmerica2,
  UnitedKingdom,
  Australia,
}

public enum Ampel {
  Gruen,
  Gelb,
  Rot,
  Grau,
}

public enum ApprovalOption {
  Minutes15,
  Hour1,
  RestOfDay,
}

public enum BlockReason {
  /// <summary>
  /// None is first, so an uninitialized BlockReason is None.
  /// </summary>
  None,
  Budget,
  Category,
  Downtime,
  Paused,
  Schedule,
  Program,
}

/// <summary>
/// This enum has the same members as ApprovalOption but is a distinct type. A cast between the two
/// maps by index, not by name.
/// </summary>
public enum BrowseApproval {
  Minutes15,
  Hour1,
  RestOfDay,
}

public enum DayKind {
  School,
  Weekend,
}

public enum DienstzugangErgebnis {
  /// <summary>
  /// Ok is the default value of a fresh DienstzugangErgebnis.
  /// </summary>
  Ok,
  Ungueltig,
  FalscheRolle,
  Gebremst,
  NichtErreichbar,
  KeinRelay,
  Format,
}

public enum GrantKind {
  ExtraMinutes,
  AllowUntil,
  UnlimitedToday,
  PauseUntil,
  OneMoreMinute,
}

public enum InfobereichEreignis {
  Linksklick,
  Doppelklick,
  MenueMeineZeit,
  MenueWebsite,
}

public enum ListenArt {
  Sperre,
  Freigabe,
}

public enum ProgrammZustand {
  Erlaubt,
  Gesperrt,
  Befristet,
  Unbekannt,
}

public enum RelayKanalLage {
  NichtGekoppelt,
  Verbindet,
  Verbunden,
  Offline,
  Widerrufen,
}

public enum RequestStatus {
  Pending,
  Approved,
  Denied,
  Expired,
}

public enum RoutenRolle {
  Oeffentlich,
  Agent,
  Admin,
  Superadmin,
}
