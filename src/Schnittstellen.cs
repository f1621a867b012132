/*
 * Declares the contracts that separate the program's logic from its outside dependencies: session
 * processes, token and secret storage, setup file, service and registry operations, the
 * notification area, user prompts and remote readers. Only signatures live here, so
 * implementations and callers agree solely on these shapes. A trailing delegate types an
 * asynchronous step that yields a RelayPolicyChannel.KopplungErgebnis.
 */
namespace FenvaRix;

public interface IAction1KritischQuelle {
  Task<IReadOnlyList<Action1Kritisch>> Lesen(CancellationToken ct);
}

public interface IAdGuardElternLesen {
  Task<KindStatus> ElternGeraet(ElternKonfig eltern, CancellationToken ct);
}

public interface IAdGuardLesen {
  Task<Server> KinderServer(CancellationToken ct);
  Task<List<Geraet>> Geraete(CancellationToken ct);
  Task<List<LogEintrag>> Protokoll(string geraetId, DateTimeOffset von, DateTimeOffset bis, bool nurGesperrt, CancellationToken ct);
}

public interface IAgentMetadata {
  AgentEnrollment? Read();
  void Write(AgentEnrollment enrollment);
}

public interface IAgentSecrets {
  string? Read(string target);
  void Write(string target, string value);
}

public interface IBenachrichtigungsQuellen {
  Task<Beobachtung> Lesen(CancellationToken ct);
}

public interface IBestaetigung {
  bool Fragen(string text);
}

public interface IDienstProzesse {
  IReadOnlyList<WaechterProzess> Sitzung(int sitzung);
  /// <summary>
  /// The caller passes the expected process name and session along with the pid, taking them from
  /// the entries returned by Sitzung.
  /// </summary>
  bool Beenden(int pid, string erwarteterName, int sitzung);
}

public interface IDienstStatusMelder {
  void Melden(DienstStatus s);
}

public interface IDienstVerbindung {
  DienstAntwort Senden(HelferMeldung m);
}

public interface IDienstzugangSpeicher {
  string? Lesen();
  void Schreiben(string token);
  /// <summary>
  /// Unlike Schreiben, Loeschen reports through its result whether anything was removed.
  /// </summary>
  bool Loeschen();
}

public interface IFensterOeffner {
  void Oeffnen(string url);
}

public interface IGeraeteTokenSpeicher {
  (string DeviceId, string Token)? Lesen();
  void Schreiben(string deviceId, string token);
  bool Loeschen();
  /// <summary>
  /// Beschreibung is a read-only text about the store, separate from the stored values.
  /// </summary>
  string Beschreibung { get; }
}

public interface IHelferStartNativ {
  /// <summary>
  /// The handles form a chain. Token yields a token, Umgebung needs that token, and Prozess needs
  /// both. Whoever obtained a handle must release it through UmgebungFreigeben or TokenFreigeben,
  /// environment before token, because it was built from the token.
  /// </summary>
  bool Token(int sitzung, out nint token);
  bool Umgebung(nint token, out nint umgebung);
  bool Prozess(nint token, string exe, string zeile, nint umgebung, string ordner);
  void UmgebungFreigeben(nint umgebung);
  void TokenFreigeben(nint token);
}

public interface IHelferStarter {
  bool Starten(int sitzung);
}

public interface IInfobereich {
  bool Anmelden(string text);
  bool TextSetzen(string text);
  void Entfernen();
}

/// <summary>
/// This is the only internal interface here. Password takes a repeat flag, so one member serves
/// both the first entry and the confirming entry.
/// </summary>
internal interface IOwnerSetup {
  bool Interactive { get; }
  string? Login();
  string? Password(bool repeat);
  bool Confirm();
  void Message(string message);
}

public interface IPersonenStore {
  FamilieDaten Lesen();
  FamilieDaten Aendern(PersonenAenderung a);
}

public interface ISchutzQuellen {
  string Rechner { get; }
  SchutzPsDaten PowerShell(TimeSpan zeitlimit);
  SchutzDienstInfo Dienst(string name);
  IReadOnlyList<string> AdminSids();
  SchutzSicherung Sicherung();
}

public interface ISetupSystem {
  bool IstAdmin { get; }
  string EigeneExe { get; }
  SetupKonto Konto(string name);
  bool DateiExistiert(string pfad);
  bool OrdnerExistiert(string pfad);
  void OrdnerAnlegen(string pfad);
  void DatenOrdnerSchuetzen(string pfad);
  void DateiKopieren(string von, string nach);
  void DateiSchreiben(string pfad, string inhalt);
  void DateiAnhaengen(string pfad, string text);
  void OrdnerLoeschen(string pfad);
  void LaufendeExeEntfernen(string exe);
  SetupDienst Dienst(string name);
  void DienstEinrichten(DienstDefinition d);
  void DienstStarten(string name);
  void DienstStoppen(string name);
  void DienstLoeschen(string name);
  int EigeneProzesseBeenden(string exe);
  /// <summary>
  /// RegistryWert returns an untyped object or null, so each caller must check the type itself.
  /// </summary>
  object? RegistryWert(string schluessel, string name);
  bool RegistrySchluesselExistiert(string schluessel);
  void RegistryWertSetzen(string schluessel, string name, object wert);
  void RegistryWertLoeschen(string schluessel, string name);
  void RegistrySchluesselLoeschen(string schluessel);
  void AuftragSchreiben(string pfad, string inhalt);
  string? DateiLesen(string pfad);
  /// <summary>
  /// DateiLesenBegrenzt adds a byte ceiling to the plain DateiLesen, for files whose size the
  /// caller does not control.
  /// </summary>
  string? DateiLesenBegrenzt(string pfad, int maxBytes);
  void VerknuepfungAnlegen(SetupVerknuepfung v);
  void DateiLoeschen(string pfad);
  bool OrdnerLeer(string pfad);
  bool ServerErreichbar();
  IReadOnlyList<string> RegistryUnterschluessel(string schluessel);
  void DateiSchreibenBytes(string pfad, byte[] inhalt);
  string? VerknuepfungZiel(string pfad);
  bool LinkImPfad(string wurzel, string pfad);
  bool AdminVertraut(string sid);
}

public interface ISitzungen {
  IReadOnlyList<WtsSitzung> Alle();
}

public interface ISperrseitenAktionen {
  SperrStatus Status(string? app);
  KindUebersicht Uebersicht();
  KindBereich Bereich();
  ProgrammBitte ProgrammBitten(string exe, string? notiz);
  bool NochEineMinute(string app);
  ScreenTimeRequest MehrZeitBitten(string? app, string? notiz);
  WebsiteAnsicht WebsiteAnfragen(string adresse, string? notiz);
  IReadOnlyList<WebsiteAnsicht> WebsiteStatus();
}

public interface IUpdateSystem {
  string UpdateOrdner { get; }
  void OrdnerVorbereiten();
  string? VersionAbfragen(string exe);
  void SetupStarten(string exe, IReadOnlyList<string> args);
}

/// <summary>
/// The token store is passed in as an argument, so each caller decides which IGeraeteTokenSpeicher
/// the step works with. The CancellationToken cancels the awaited task.
/// </summary>
public delegate Task<RelayPolicyChannel.KopplungErgebnis> KoppelFunktion(
    Uri relay, string datenordner, string code, string geraet,
    IGeraeteTokenSpeicher tokens, CancellationToken ct);
